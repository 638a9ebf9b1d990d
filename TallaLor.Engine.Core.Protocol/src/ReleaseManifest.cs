namespace TallaLor.Engine.Core.Protocol;
/// <summary>
/// Lengths are int and capped by validation at 64 MiB per block. ObjectPath is where the stored
/// object lies on the release host, an absolute path starting with "/".
/// </summary>
public sealed record BlockRef(string ObjectSha256,int StoredLength,string RawSha256,int RawLength,string Codec,string ObjectPath);
/// <summary>
/// Blocks stays nullable so a missing list is caught by validation, not by deserialization.
/// </summary>
public sealed record FileEntry(string Path,long Length,string Sha256,IReadOnlyList<BlockRef>? Blocks);
public sealed record ReleaseManifest(int SchemaVersion,string ReleaseId,DateTimeOffset CreatedUtc,string? EntryPoint,IReadOnlyList<string>? Directories,IReadOnlyList<FileEntry>? Files);
