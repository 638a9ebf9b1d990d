namespace TallaLor.Engine.Installation;

/// <summary>A block that still failed after every download attempt.</summary>
public sealed class TransferException(string objectSha256, Exception inner)
    : Exception("Block " + objectSha256 + " could not be downloaded.", inner)
{
    public string ObjectSha256 { get; } = objectSha256;
}

/// <summary>A throttled or failed response that asks for another attempt after Wait.</summary>
public sealed class TransferRetryException(TimeSpan wait) : Exception("The server asked to retry later.")
{
    public TimeSpan Wait { get; } = wait;
}

/// <summary>A read whose bytes do not match the checksum they were stored with.</summary>
public sealed class ChecksumMismatchException() : IOException("The file content does not match its checksum.");
