/*
 * Downloads a signed release pointer and the manifest it names, checks the signature and the
 * manifest's SHA-256 against the pointer, and returns both raw and parsed forms as a
 * PinnedRelease. ResolveAsync fetches through FetchAsync and then calls Verify. SessionStore.Save
 * receives a PinnedRelease inside an InstallSession, repeats the same checks with its own key, and
 * writes the release files and a small state record into the destination. Bad content becomes
 * InvalidRelease, and transport failures in the resolver become NetworkFailed.
 */
namespace TallaLor.Engine.Installation;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Installer.Compatibility;

/// <summary>
/// The raw manifest bytes are kept beside the parsed manifest so the payload hash can be checked
/// again later, as Save does.
/// </summary>
public sealed record PinnedRelease(
    SignedLatest Envelope,
    LatestPayload Payload,
    byte[] ManifestBytes,
    ReleaseManifest Manifest);

public sealed record InstallSession(
    int SchemaVersion,
    string Destination,
    PinnedRelease Release,
    string Phase,
    IReadOnlyList<string> CompletedFiles);

/// <summary>
/// In the persisted form the release is reduced to its ReleaseId, and the envelope and manifest go
/// to their own files.
/// </summary>
public sealed record SessionState(
    int SchemaVersion,
    string Destination,
    string ReleaseId,
    string Phase,
    IReadOnlyList<string> CompletedFiles);

/// <summary>
/// Save writes this only when it finds no earlier session at the destination.
/// </summary>
public sealed record SessionBootstrap(
    SessionState State,
    SignedLatest Envelope,
    byte[] ManifestBytes);

public sealed class ReleaseResolver
{
    private HttpClient _client;
    /// <summary>
    /// A pointer that fails LatestSigner.Verify with this key never leads to a manifest download.
    /// </summary>
    private byte[] spki;
    private readonly Uri origin;

    public ReleaseResolver(HttpClient client, Uri baseUri, byte[] spki, bool allowLoopbackHttp = false)
    {
        _client = client;
        this.spki = spki;
        origin = HttpTransport.Origin(baseUri, allowLoopbackHttp);
    }

    public async Task<PinnedRelease> ResolveAsync(CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 30-second budget covers both downloads together, not each one separately.
        deadline.CancelAfter(TimeSpan.FromSeconds(30));

        try
        {
            // The pointer file is capped at 1 MiB. The manifest is capped at 16 MiB.
            var latestBytes = await FetchAsync(_client, new Uri(origin, "latest.json"), ProtocolLimits.LatestBytes, deadline.Token);
            var envelope = ProtocolJson.Read<SignedLatest>(latestBytes);
            var payload = LatestSigner.Verify(envelope, spki);
            var manifestBytes = await FetchAsync(_client, new Uri(origin, payload.ManifestPath), ProtocolLimits.ManifestBytes, deadline.Token);
            return Verify(envelope, payload, manifestBytes);
        }
        catch (JsonException exception) { throw new InstallerEngineException(ErrorCode.InvalidRelease, innerException: exception); }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested) { throw new InstallerEngineException(ErrorCode.NetworkFailed, innerException: exception); }
    }

    private PinnedRelease Verify(SignedLatest envelope, LatestPayload payload, byte[] bytes)
    {
        // The hash is compared as lowercase hex, so payload.ManifestSha256 must also be lowercase
        // to match.
        if (bytes.Length > ProtocolLimits.ManifestBytes
            || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != payload.ManifestSha256)
            throw new InstallerEngineException(ErrorCode.InvalidRelease);

        try
        {
            var manifest = ProtocolJson.Read<ReleaseManifest>(bytes);
            // The manifest must also pass validation against the signed payload before it is
            // pinned; parsing alone is not enough.
            ManifestValidator.Validate(manifest, payload);
            return new PinnedRelease(envelope, payload, bytes, manifest);
        }
        catch (JsonException exception) { throw new InstallerEngineException(ErrorCode.InvalidRelease, innerException: exception); }
    }

    internal static async Task<byte[]> FetchAsync(HttpClient client, Uri uri, int limit, CancellationToken ct)
    {
        try
        {
            // Because only the headers are read first, an oversized declared Content-Length can be
            // refused before any of the body is read.
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            HttpTransport.CheckResponse(response, uri);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length compares as false here, so those responses rely on the
            // running count in the loop.
            if (response.Content.Headers.ContentLength > limit)
                throw new InstallerEngineException(ErrorCode.InvalidRelease);
            var input = await response.Content.ReadAsStreamAsync(ct);
            try
            {
                using var result = new MemoryStream();
                var buffer = new byte[64 * 1024];
                while (true)
                {
                    var read = await input.ReadAsync(buffer, ct);
                    if (read == 0) break;
                    // The count is checked before each write, so a body exactly at the limit is
                    // accepted. With the 1 MiB cap, sixteen full 64 KiB reads reach 1,048,576
                    // bytes, and any further byte throws.
                    if (result.Length + read > limit) throw new InstallerEngineException(ErrorCode.InvalidRelease);
                    result.Write(buffer, 0, read);
                }
                return result.ToArray();
            }
            finally
            {
                if (input != null)
                    await input.DisposeAsync();
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        { throw new InstallerEngineException(ErrorCode.NetworkFailed, innerException: exception); }
    }
}

public sealed partial class SessionStore
{
    private byte[] _spki;
    private readonly Func<string, bool, Windows.SafeDestination>? _factory;

    public SessionStore(byte[] spki, Func<string, bool, Windows.SafeDestination>? factory = null)
    {
        _spki = spki;
        _factory = factory;
    }

    private Windows.SafeDestination Open(string root) =>
        _factory?.Invoke(root, true) ?? Windows.SafeDestination.Open(root, true);

    public void Save(InstallSession session)
    {
        // Before anything is written, the envelope signature and manifest hash are checked again
        // with this store's key.
        var payload = LatestSigner.Verify(session.Release.Envelope, _spki);
        var release = Verify(session.Release.Envelope, payload, session.Release.ManifestBytes);
        // Each completed file must be a path listed in the manifest, so an empty list passes. The
        // phase must be one of the six names.
        if (payload != session.Release.Payload || session.SchemaVersion != 1
            || session.Phase is not ("Preparing" or "Downloading" or "Installing" or "Paused" or "Failed" or "Completed")
            || session.CompletedFiles is null
            || session.CompletedFiles.Any(p => !release.Manifest.Files.Any(f => f.Path == p)))
            throw new InstallerEngineException(ErrorCode.InvalidRelease);
        // If the destination already holds a session, Save only proceeds when that session's
        // envelope compares equal to the new one.
        var existing = Load(session.Destination);
        if (existing is not null && existing.Release.Envelope != session.Release.Envelope)
            throw new InstallerEngineException(ErrorCode.InvalidRelease);

        using var destination = Open(session.Destination);
        // The state records the opened root's RootPath, not the string the caller passed.
        var state = new SessionState(1, destination.RootPath, payload.ReleaseId, session.Phase, session.CompletedFiles);
        if (existing is null)
            destination.WriteInternalAtomic("bootstrap.json", ProtocolJson.Write(new SessionBootstrap(state, session.Release.Envelope, session.Release.ManifestBytes)));
        // The pointer and manifest are rewritten on every save. state.json is written last, after
        // CompleteInstallation runs.
        destination.WriteInternalAtomic("latest.json", ProtocolJson.Write(session.Release.Envelope));
        destination.WriteInternalAtomic("manifest.json", session.Release.ManifestBytes);
        var stateBytes = ProtocolJson.Write(state);
        Runtime.CompleteInstallation(session);
        destination.WriteInternalAtomic("state.json", stateBytes);
    }

    private static PinnedRelease Verify(SignedLatest envelope, LatestPayload payload, byte[] bytes)
    {
        // These are the same checks as ReleaseResolver.Verify, but a JsonException from parsing is
        // not wrapped here.
        if (bytes.Length > ProtocolLimits.ManifestBytes
            || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != payload.ManifestSha256)
            throw new InstallerEngineException(ErrorCode.InvalidRelease);
        var manifest = ProtocolJson.Read<ReleaseManifest>(bytes);
        ManifestValidator.Validate(manifest, payload);
        return new PinnedRelease(envelope, payload, bytes, manifest);
    }
}
