namespace TallaLor.Engine.Installation;

using System;
using System.Linq;
using System.Text;
using TallaLor.Engine.Core.Protocol;

public sealed partial class SessionStore
{
    /// <summary>File checkpoint under .tallalor-install: one completed relative path per line.</summary>
    internal const string Checkpoint = "checkpoint";

    /// <summary>
    /// Reads back what Save wrote: state.json with latest.json and manifest.json, or bootstrap.json
    /// before the first state was committed. The envelope and manifest pass the same checks as on
    /// Save, and paths from the file checkpoint join the completed list. Returns null when the
    /// folder holds no session.
    /// </summary>
    public InstallSession? Load(string destination)
    {
        using var store = Open(destination);
        bool committed = store.InternalExists("state.json");
        if (!committed && !store.InternalExists("bootstrap.json")) return null;
        SessionState state;
        SignedLatest envelope;
        byte[] manifestBytes;
        if (committed)
        {
            state = ProtocolJson.Read<SessionState>(store.ReadInternal("state.json", 32 * 1024 * 1024));
            envelope = ProtocolJson.Read<SignedLatest>(store.ReadInternal("latest.json", ProtocolLimits.LatestBytes));
            manifestBytes = store.ReadInternal("manifest.json", ProtocolLimits.ManifestBytes);
        }
        else
        {
            var bootstrap = ProtocolJson.Read<SessionBootstrap>(store.ReadInternal("bootstrap.json", 32 * 1024 * 1024));
            (state, envelope, manifestBytes) = (bootstrap.State, bootstrap.Envelope, bootstrap.ManifestBytes);
        }
        var release = Verify(envelope, LatestSigner.Verify(envelope, _spki), manifestBytes);
        if (state.SchemaVersion != 1 || state.ReleaseId != release.Payload.ReleaseId || state.CompletedFiles is null
            || !string.Equals(state.Destination, store.RootPath, StringComparison.OrdinalIgnoreCase))
            throw new InstallerEngineException(ErrorCode.InvalidRelease);
        var completed = state.CompletedFiles.ToHashSet(StringComparer.Ordinal);
        if (store.InternalExists(Checkpoint))
            completed.UnionWith(Encoding.UTF8.GetString(store.ReadInternal(Checkpoint, 32 * 1024 * 1024)).Split('\n')
                .Intersect(release.Manifest.Files.Select(file => file.Path), StringComparer.Ordinal));
        return new InstallSession(1, state.Destination, release, state.Phase, completed.Order(StringComparer.Ordinal).ToArray());
    }
}
