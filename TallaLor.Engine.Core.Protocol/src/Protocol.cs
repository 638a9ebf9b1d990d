/*
 * Holds the protocol's size caps, the release record and its signed envelope, progress reports, a
 * coded exception, and JSON helpers that read and write these records with one strict option set.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TallaLor.Engine.Core.Protocol;

public static class ProtocolLimits
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// 64 MiB (64 × 1024 × 1024); LatestBytes is 1 MiB and ManifestBytes 16 MiB.
    /// </summary>
    public const int BlockBytes = 67_108_864;
    public const int LatestBytes = 1_048_576;
    public const int ManifestBytes = 16_777_216;
    public const int MaxEntries = 100_000;
}

public sealed record LatestPayload(
    int SchemaVersion,
    string ReleaseId,
    string ManifestPath,
    string ManifestSha256,
    long InstalledBytes);

public sealed record SignedLatest(
    int SchemaVersion,
    string KeyId,
    string PayloadBase64,
    string SignatureBase64);

public sealed record TransferProgress(
    string Stage,
    long CompletedBytes,
    long TotalBytes,
    string? CurrentPath = null);

public sealed class InstallerEngineException : Exception
{
    public InstallerEngineException(ErrorCode code, string? detail = null, Exception? innerException = null)
        : base(detail is null ? code.ToString() : code + ": " + detail, innerException)
    {
        Code = code;
        Detail = detail!;
    }

    public ErrorCode Code { get; }

    public string Detail { get; }
}

public static class ProtocolJson
{
    /// <summary>
    /// Names must match exactly in camelCase, and any JSON member without a matching property
    /// throws, so adding a field breaks readers lacking it.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32
    };

    public static byte[] Write<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    /// <summary>
    /// A literal null document throws instead of yielding null, so callers get a value or an
    /// exception.
    /// </summary>
    public static T Read<T>(ReadOnlySpan<byte> bytes) =>
        JsonSerializer.Deserialize<T>(bytes, Options)
        ?? throw new JsonException("null document");
}
