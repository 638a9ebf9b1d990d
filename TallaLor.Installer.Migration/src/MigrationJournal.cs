/*
 * Keeps a hash-linked, append-only chain of checkpoint events for one migration transaction,
 * together with the signed plan that every event names by hash. Begin authenticates and validates
 * a new plan, stores it under its own hash, and appends the first "begin" event. Load instead
 * finds the journal files, rebuilds the single chain from newest to oldest, rereads and
 * re-authenticates the plan, and replays each event through ValidateEvent, CheckOrder and Accept.
 * Append runs the same checks before writing, so a live session and a replayed one share one state
 * machine. Begin or Load must run before Append or the staging path helpers, which read Plan and
 * PlanHash.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Installation;
using System.Linq;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TallaLor.Installer.Migration;
/// <summary>
/// A Before pin, when present, must carry a valid identity; for a manifest path that
/// MigrationPolicy calls mutable, Validate requires Before to be null.
/// </summary>
internal sealed class MigrationChange { public string Path { get; set; } public MigrationPin? Before { get; set; } public MigrationPin After { get; set; } }
/// <summary>
/// Validate requires each preserved path to be mutable under MigrationPolicy, to carry a pin with
/// an identity, and not to appear among the Changes.
/// </summary>
internal sealed class MigrationPreserved { public string Path { get; set; } public MigrationPin Pin { get; set; } }
/// <summary>
/// Serialized as camelCase JSON whose hash names the stored plan file and is carried by every
/// event, so a plan edited after Begin fails the hash check in Load.
/// </summary>
internal sealed class MigrationPlan {
    public int SchemaVersion { get; set; } = 1;
    public string Root { get; set; }
    public string RootIdentity { get; set; }
    public string TransactionId { get; set; }
    public string ProductId { get; set; }
    public SignedLatest Envelope { get; set; }
    public byte[] ManifestBytes { get; set; }
    public byte[] PreviousProductRecord { get; set; }
    public byte[] SourceConfiguration { get; set; }
    public byte[] SourceCursor { get; set; }
    public List<MigrationChange> Changes { get; set; } = new();
    public List<MigrationPreserved> Preserved { get; set; } = new();
    /// <summary>
    /// When set, this must match eight hex digits, a colon and sixteen hex digits; a value that is
    /// present makes ActivationAllowed hold ordinary files back until a "quarantined" event.
    /// </summary>
    public string? DataDirectoryIdentity { get; set; }
    public string? OriginalStateDirectoryIdentity { get; set; }
    /// <summary>
    /// TransactionId has to parse as a 32-digit "N" GUID in Validate, so this folder name has no
    /// separators or braces.
    /// </summary>
    public string RetainedData => "TallaLorExt/Installer/Retained/" + TransactionId + "/data";
    public string RetainedOriginalState => "TallaLorExt/Installer/Retained/" + TransactionId + "/original-install-state";
}
/// <summary>
/// Index is -1 for plan-level events and a position in Plan.Changes for "file", "epoch" and
/// "staged". Only "staged" carries an Identity.
/// </summary>
internal sealed class MigrationEvent {
    public int SchemaVersion { get; set; } = 1;
    public string PlanHash { get; set; }
    public string Kind { get; set; }
    public int Index { get; set; } = -1;
    public string? Identity { get; set; }
}
/// <summary>
/// Previous is null for the first event. On disk, that case is written as "-" on the predecessor
/// line.
/// </summary>
internal sealed class MigrationRecord {
    public string Hash; public string? Previous; public MigrationEvent Event;
}

internal sealed class MigrationJournal : IDisposable {
    /// <summary>
    /// Every journal file must begin with these bytes, followed by the predecessor line and then
    /// the event JSON.
    /// </summary>
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("Age of Ymir migration journal v1\n");
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, MaxDepth = 32 };
    readonly MigrationTree tree;
    public List<MigrationRecord> Records { get; } = new();
    /// <summary>
    /// Streams opened by Hold stay open here until Dispose.
    /// </summary>
    readonly List<Stream> held = new();
    /// <summary>
    /// Kind of the last accepted event, or null before "begin". CheckOrder decides the next allowed
    /// kind from this value.
    /// </summary>
    string state;
    bool quarantined;
    /// <summary>
    /// These three index sets and quarantined are filled by Accept and reset by "rolledback", so a
    /// retry after rollback starts again from staging.
    /// </summary>
    readonly HashSet<int> staged = new();
    readonly HashSet<int> activated = new();
    readonly HashSet<int> epochs = new();
    public MigrationPlan Plan { get; private set; }
    public PinnedRelease Release { get; private set; }
    public string PlanHash { get; private set; }
    public string Head { get; private set; }
    public string? LastKind => Records.Count == 0 ? null : Records[Records.Count - 1].Event.Kind;
    /// <summary>
    /// FindLastIndex gives -1 when a kind is absent. For example, begin, staged, prepared, commit,
    /// file yields commit 3 &gt; -1, which is true. Adding rollback and rolledback makes
    /// rolledback's index exceed commit's, which is false. A chain ending in complete or cleanup is
    /// also false.
    /// </summary>
    public bool NeedsRollback => Records.FindLastIndex(record => record.Event.Kind == "commit") >
        Records.FindLastIndex(record => record.Event.Kind == "rolledback") &&
        LastKind is not ("complete" or "cleanup");
    /// <summary>
    /// True while a "registering" event follows the latest rollback, or while one exists and no
    /// rollback has happened.
    /// </summary>
    public bool RegistrationStarted => Records.FindLastIndex(record => record.Event.Kind == "registering") >
        Records.FindLastIndex(record => record.Event.Kind == "rolledback");
    public MigrationJournal(MigrationTree tree) => this.tree = tree;
    public static string Hash(byte[] bytes) => MigrationTree.Digest(new MemoryStream(bytes, false));
    /// <summary>
    /// Lowercasing first makes paths that differ only in case share one staging and backup name,
    /// matching the case-insensitive path checks in Validate.
    /// </summary>
    public static string Key(string path) => Hash(Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
    public string Ready(string path) => "TallaLorExt/Installer/Migration/stage/" + Plan.TransactionId + "/" + Key(path) + ".ready";
    public string Partial(string path) => "TallaLorExt/Installer/Migration/stage/" + Plan.TransactionId + "/" + Key(path) + ".part";
    public string Backup(string path) => "TallaLorExt/Installer/Migration/backup/" + Plan.TransactionId + "/" + Key(path) + ".old";
    /// <summary>
    /// Takes the newest "staged" event for the index, so a restage after rollback wins over older
    /// ones. Returns null if the index was never staged.
    /// </summary>
    public string StagedIdentity(int index) => Records.LastOrDefault(record => record.Event.Kind == "staged" && record.Event.Index == index)?.Event.Identity;
    /// <summary>
    /// Rejects anything that is not a hash before it becomes part of a path.
    /// </summary>
    static string PlanPath(string hash) { if (!ManifestValidator.IsHash(hash)) throw new InvalidDataException("Invalid migration plan identity."); return "TallaLorExt/Installer/Migration/plans/" + hash + ".json"; }
    /// <summary>
    /// Checks the stream's Length before copying the whole file into memory. On success the stream
    /// is kept in held; on any failure it is disposed and the exception rethrown.
    /// </summary>
    byte[] Hold(string path, int limit) {
        Stream stream = tree.Read(path);
        try {
            if (stream.Length > limit) throw new InvalidDataException("Migration recovery metadata exceeds its limit.");
            using var copy = new MemoryStream();
            stream.CopyTo(copy); held.Add(stream); return copy.ToArray();
        } catch { stream.Dispose(); throw; }
    }
    /// <summary>
    /// The manifest size is checked before hashing. The envelope signature is verified first, then
    /// the manifest bytes must hash to the signed value before they are parsed, validated and
    /// checked against the migration target policy.
    /// </summary>
    static PinnedRelease Authenticate(MigrationPlan plan, byte[] publicKey) {
        if (plan?.Envelope is null || plan.ManifestBytes is null || plan.ManifestBytes.Length > ProtocolLimits.ManifestBytes) throw new InvalidDataException("Missing signed full-client migration target.");
        LatestPayload payload = LatestSigner.Verify(plan.Envelope, publicKey);
        if (Hash(plan.ManifestBytes) != payload.ManifestSha256) throw new InvalidDataException("The migration manifest changed.");
        ReleaseManifest manifest = ProtocolJson.Read<ReleaseManifest>(plan.ManifestBytes);
        ManifestValidator.Validate(manifest, payload); MigrationPolicy.Target(manifest);
        return new(plan.Envelope, payload, plan.ManifestBytes, manifest);
    }
    /// <summary>
    /// Head is still null here, so the "begin" event is written with no predecessor.
    /// </summary>
    public void Begin(MigrationPlan plan, byte[] publicKey, IReadOnlyDictionary<string, MigrationPin> maintenance) {
        if (Head is not null || Plan is not null) throw new InvalidOperationException("A migration journal is already active.");
        Release = Authenticate(plan, publicKey);
        Validate(plan, Release, maintenance);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(plan, Json); PlanHash = Hash(bytes);
        tree.WriteNew(PlanPath(PlanHash), bytes);
        // Reads the stored plan back through Hold and compares hashes, so Plan is set only after
        // the file on disk matches what was serialized.
        if (Hash(Hold(PlanPath(PlanHash), 24 * 1024 * 1024)) != PlanHash) throw new IOException("The new migration plan changed.");
        Plan = plan;
        Append("begin");
    }
    /// <summary>
    /// Returns false when no journal files exist. The maintenance callback receives the loaded
    /// plan, because the pins it checks are only known after the plan is read.
    /// </summary>
    public bool Load(byte[] publicKey, Func<MigrationPlan, IReadOnlyDictionary<string, MigrationPin>> maintenance) {
        if (Plan is not null) throw new InvalidOperationException("A migration journal is already active.");
        const string prefix = "TallaLorExt/Installer/Migration/journal/";
        (string Path, bool Directory)[] names = tree.Entries().Where(entry => !entry.Directory && entry.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && entry.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (names.Length == 0) return false;
        // Caps the number of event files read in one load.
        if (names.Length > 20000) throw new InvalidDataException("The migration event chain exceeds its bounded limit.");
        var byHash = new Dictionary<string, MigrationRecord>(StringComparer.Ordinal);
        foreach ((string item, _) in names) {
            // The name between prefix and ".json" (five characters) is the expected hash.
            // Rebuilding it with JournalPath rejects names in another case or with extra segments.
            string hash = item.Substring(prefix.Length, item.Length - prefix.Length - 5); if (MigrationTree.JournalPath(hash) != item) throw new InvalidDataException("Unexpected migration event filename.");
            // The content hash must equal the name, and the file must be longer than the header
            // and start with it.
            byte[] data = Hold(item, 64 * 1024); if (Hash(data) != hash || data.Length <= Magic.Length || !data.Take(Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException("A migration event changed.");
            // The predecessor text sits between the header and the first newline and may be at
            // most 64 bytes long; a full hash fills exactly that, and "-" uses one byte.
            int newline = Array.IndexOf(data, (byte)'\n', Magic.Length); if (newline < Magic.Length || newline - Magic.Length > 64) throw new InvalidDataException("Invalid migration chain link.");
            string previous = Encoding.ASCII.GetString(data, Magic.Length, newline - Magic.Length); if (previous != "-" && !ManifestValidator.IsHash(previous)) throw new InvalidDataException("Invalid migration predecessor.");
            MigrationEvent parsed = JsonSerializer.Deserialize<MigrationEvent>(data.AsSpan(newline + 1), Json); if (parsed is null || parsed.SchemaVersion != 1 || !ManifestValidator.IsHash(parsed.PlanHash)) throw new InvalidDataException("Invalid migration event.");
            byHash.Add(hash, new() { Hash = hash, Previous = previous == "-" ? null : previous, Event = parsed });
        }
        // The head is the one record that no other record names as its predecessor. Two heads mean
        // a fork; none means every record is someone's predecessor, which indicates a cycle.
        HashSet<string> predecessors = new(byHash.Values.Where(record => record.Previous is not null).Select(record => record.Previous), StringComparer.Ordinal);
        string[] heads = byHash.Keys.Where(hash => !predecessors.Contains(hash)).ToArray();
        if (heads.Length != 1) throw new InvalidDataException("A forked or incomplete migration chain requires review.");
        // Walks backwards from the head, and seen catches a loop or a link to a missing file.
        string next = heads[0]; HashSet<string> seen = new(StringComparer.Ordinal);
        while (next is not null) {
            if (!seen.Add(next) || !byHash.TryGetValue(next, out MigrationRecord item)) throw new InvalidDataException("A migration predecessor is missing or cyclic.");
            Records.Add(item); next = item.Previous;
        }
        // Any record not reached from the head is left over and rejected.
        if (Records.Count != byHash.Count) throw new InvalidDataException("Unattached migration events require review.");
        // Reversing puts the records in write order, so Records[0] is the oldest event.
        Records.Reverse(); Head = heads[0];
        PlanHash = Records[0].Event.PlanHash;
        // All events must name the plan of the first event, and that first event must be "begin".
        if (Records[0].Event.Kind != "begin" || Records.Any(record => record.Event.PlanHash != PlanHash)) throw new InvalidDataException("The migration plan changed mid-transaction.");
        byte[] planBytes = Hold(PlanPath(PlanHash), 24 * 1024 * 1024); if (Hash(planBytes) != PlanHash) throw new InvalidDataException("The migration plan changed.");
        Plan = JsonSerializer.Deserialize<MigrationPlan>(planBytes, Json);
        Release = Authenticate(Plan, publicKey); Validate(Plan, Release, maintenance(Plan));
        // Replaying through the same checks as Append rebuilds state, staged, activated, epochs
        // and quarantined exactly as they stood after the last write.
        foreach (MigrationRecord record in Records) { ValidateEvent(record.Event); CheckOrder(record.Event); Accept(record.Event); }
        return true;
    }
    /// <summary>
    /// When maintenance is null, any change whose path is not in the manifest is rejected.
    /// </summary>
    void Validate(MigrationPlan plan, PinnedRelease release, IReadOnlyDictionary<string, MigrationPin>? maintenance) {
        if (plan.SchemaVersion != 1 || !string.Equals(plan.Root, tree.Root, StringComparison.OrdinalIgnoreCase) || plan.RootIdentity != tree.Identity || !Guid.TryParseExact(plan.TransactionId, "N", out _) || !Guid.TryParseExact(plan.ProductId, "N", out _) || plan.Changes is null || plan.Preserved is null || plan.Changes.Count > release.Manifest.Files.Count + 2 || plan.Preserved.Count > 10000) throw new InvalidDataException("Migration ownership metadata is invalid.");
        MigrationPolicy.Channel(plan.SourceConfiguration, false); MigrationPolicy.Cursor(plan.SourceCursor);
        if (plan.DataDirectoryIdentity is not null && !Regex.IsMatch(plan.DataDirectoryIdentity, "^[0-9a-f]{8}:[0-9a-f]{16}$")) throw new InvalidDataException("Invalid loose-data directory identity.");
        if (plan.OriginalStateDirectoryIdentity is not null && !IdentityValid(plan.OriginalStateDirectoryIdentity)) throw new InvalidDataException("Invalid retained installation-state directory identity.");
        // ToDictionary throws if the manifest lists two paths that differ only in case.
        Dictionary<string, FileEntry> targets = release.Manifest.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
        // Shared by Changes and Preserved, so a path may appear in only one of them, and only
        // once.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (MigrationChange change in plan.Changes) {
            ManifestValidator.ValidateRelativePath(change.Path);
            if (!seen.Add(change.Path) || !PinValid(change.After) || (change.Before is not null && (!PinValid(change.Before) || !IdentityValid(change.Before.Identity)))) throw new InvalidDataException("An invalid or duplicate migration change was rejected.");
            if (targets.TryGetValue(change.Path, out FileEntry? file)) {
                // A manifest path must end exactly at the signed length and hash. A mutable
                // preference file may only be created, never replace an existing one.
                if (change.After.Bytes != file.Length || change.After.Sha256 != file.Sha256 || (MigrationPolicy.Mutable(change.Path) && change.Before is not null)) throw new InvalidDataException("A migration change differs from the authenticated target or overwrites a preference.");
            } else if (maintenance is null || !maintenance.TryGetValue(change.Path, out MigrationPin? maintained) || change.After.Bytes != maintained.Bytes || change.After.Sha256 != maintained.Sha256) throw new InvalidDataException("An unrecognized maintenance change was rejected.");
        }
        foreach (MigrationPreserved preserved in plan.Preserved) { ManifestValidator.ValidateRelativePath(preserved.Path); if (!seen.Add(preserved.Path) || !PinValid(preserved.Pin) || !IdentityValid(preserved.Pin.Identity) || !MigrationPolicy.Mutable(preserved.Path)) throw new InvalidDataException("An invalid preference preservation record was rejected."); }
    }
    static bool PinValid(MigrationPin pin) => pin is not null && pin.Bytes >= 0 && ManifestValidator.IsHash(pin.Sha256);
    static bool IdentityValid(string identity) => identity is not null && Regex.IsMatch(identity, "^[0-9a-f]{8}:[0-9a-f]{16}$");
    /// <summary>
    /// These two paths are applied only as "epoch" events after registration, never as ordinary
    /// "file" events.
    /// </summary>
    static bool Epoch(string path) => path.Equals("TallaLor Updater.ini", StringComparison.OrdinalIgnoreCase) || path.Equals("apatch.inf", StringComparison.OrdinalIgnoreCase);
    bool Protector(int index) => Plan.Changes[index].Path.Equals(Release.Manifest.EntryPoint, StringComparison.OrdinalIgnoreCase) || Plan.Changes[index].Path.Equals("TallaLorExt/Tools/Uninstall.exe", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Example for changes [entry point, Uninstall.exe, a.dat] with DataDirectoryIdentity set: file
    /// 0 must come first, then file 1, then a "quarantined" event, then file 2. Without the
    /// identity, file 2 may follow file 1 directly.
    /// </summary>
    bool ActivationAllowed(int index) {
        if (activated.Count == 0) return Plan.Changes[index].Path.Equals(Release.Manifest.EntryPoint, StringComparison.OrdinalIgnoreCase);
        int uninstaller = Plan.Changes.FindIndex(change => change.Path.Equals("TallaLorExt/Tools/Uninstall.exe", StringComparison.OrdinalIgnoreCase));
        if (uninstaller >= 0 && !activated.Contains(uninstaller)) return index == uninstaller;
        return Plan.DataDirectoryIdentity is null || quarantined;
    }
    void ValidateEvent(MigrationEvent item) {
        // File-level kinds need an index inside Plan.Changes. Every other kind needs -1, and only
        // "staged" may carry an identity.
        bool file = item.Kind is "file" or "epoch" or "staged";
        if (item.SchemaVersion != 1 || item.PlanHash != PlanHash || (!file && !new[] { "begin", "prepared", "quarantined", "registering", "registered", "commit", "complete", "rollback", "rolledback", "cleanup" }.Contains(item.Kind)) || (file ? item.Index < 0 || item.Index >= Plan.Changes.Count : item.Index != -1) || (item.Kind == "staged" ? !IdentityValid(item.Identity) : item.Identity is not null)) throw new InvalidDataException("Invalid migration checkpoint event.");
    }
    /// <summary>
    /// "prepared" needs every change staged. "quarantined" needs exactly the protector entries
    /// activated. "registering" needs every non-epoch change activated, and "complete" needs every
    /// epoch change. Staging may restart after "rolledback", and "rollback" may repeat.
    /// </summary>
    void CheckOrder(MigrationEvent item) {
        bool ok = item.Kind switch {
            "begin" => state is null,
            "staged" or "prepared" => (state is "begin" or "staged" or "prepared" or "rolledback") && (item.Kind != "prepared" || staged.Count == Plan.Changes.Count),
            "commit" => state == "prepared",
            "quarantined" => state == "file" && activated.Count == Enumerable.Range(0, Plan.Changes.Count).Count(Protector) && activated.All(Protector) && Plan.DataDirectoryIdentity is not null && !quarantined,
            "file" => state is "commit" or "quarantined" or "file" && !Epoch(Plan.Changes[item.Index].Path) && !activated.Contains(item.Index) && ActivationAllowed(item.Index),
            "registering" => state is "commit" or "quarantined" or "file" && activated.Count == Plan.Changes.Count(change => !Epoch(change.Path)),
            "registered" => state == "registering",
            "epoch" => state is "registered" or "epoch" && Epoch(Plan.Changes[item.Index].Path) && !epochs.Contains(item.Index),
            "complete" => state is "registered" or "epoch" && epochs.Count == Plan.Changes.Count(change => Epoch(change.Path)),
            "cleanup" => state == "complete",
            "rollback" => new[] { "commit", "quarantined", "file", "registering", "registered", "epoch", "rollback" }.Contains(state),
            "rolledback" => state == "rollback",
            _ => false
        };
        if (!ok) throw new InvalidDataException("An out-of-order migration checkpoint was rejected.");
    }
    void Accept(MigrationEvent item) {
        if (item.Kind == "staged") staged.Add(item.Index);
        if (item.Kind == "file") activated.Add(item.Index);
        if (item.Kind == "quarantined") quarantined = true;
        if (item.Kind == "epoch") epochs.Add(item.Index);
        if (item.Kind == "rolledback") { staged.Clear(); activated.Clear(); epochs.Clear(); quarantined = false; }
        state = item.Kind;
    }
    /// <summary>
    /// The event is checked before it is written, so a rejected event never reaches disk. Records,
    /// Head and state change only after the write and the read-back through Hold both succeed.
    /// </summary>
    public void Append(string kind, int index = -1, string? identity = null) {
        MigrationEvent item = new() { PlanHash = PlanHash, Kind = kind, Index = index, Identity = identity }; ValidateEvent(item); CheckOrder(item);
        string hash = tree.WriteJournal(JsonSerializer.SerializeToUtf8Bytes(item, Json), Head);
        Hold(MigrationTree.JournalPath(hash), 64 * 1024);
        Records.Add(new() { Hash = hash, Previous = Head, Event = item }); Head = hash; Accept(item);
    }
    public void Dispose() { foreach (Stream stream in held) stream.Dispose(); held.Clear(); }
}
