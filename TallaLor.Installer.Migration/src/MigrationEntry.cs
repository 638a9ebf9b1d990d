/*
 * Migrates an existing game client folder in place to a signed release. Empty or missing
 * destinations, and folders left only with an earlier installer session, go to the supplied
 * original install routine instead. Run first resumes any journaled transaction: it finishes and
 * cleans it, or rolls it back and executes the same plan again. It then plans a new transaction
 * when the latest manifest hash differs from what was just completed. Execute downloads blocks,
 * stages every changed file, and journals each step. It activates the launcher, then the
 * uninstaller, then the other files, registers maintenance, and activates the epoch files last.
 * Rollback undoes activations in reverse order, checking identity and hash, and the static hooks
 * let callers replace the maintenance and cache location or observe each step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Installation;
using TallaLor.Engine.Windows;

namespace TallaLor.Installer.Migration;

public static class MigrationEntry
{
    /// <summary>
    /// Run calls this factory once, so the recovery phase and the new-transaction phase share one
    /// maintenance object.
    /// </summary>
    internal static Func<IMigrationMaintenance> MaintenanceFactory = () => new MigrationMaintenance();
    /// <summary>
    /// Base folder for the profile cache that ValidateTargetProfile builds, with one subfolder per
    /// signed manifest hash.
    /// </summary>
    internal static Func<string> ProfileCacheBase = () =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    /// <summary>
    /// Optional observer called with a step name and a change index, or -1 when the step concerns
    /// no single change. An exception thrown here propagates like a failure of that step. After the
    /// commit entry it leads to rollback whenever the journal reports one is needed.
    /// </summary>
    internal static Action<string, int>? Checkpoint;
    /// <summary>
    /// Configuration and Cursor are the two epoch files. They are read with 64 KiB and 4-byte
    /// limits, compared with the planned bytes, and activated only after registration.
    /// </summary>
    private const string Configuration = "TallaLor Updater.ini";
    private const string Cursor = "apatch.inf";
    private const string SettingsHelper = "TallaLorExt/Tools/TallaLorExtSettings.exe";
    private const string ResourceHelper = "TallaLorExt/Tools/TallaLorToggleChibi.exe";
    private const string Uninstaller = "TallaLorExt/Tools/Uninstall.exe";
    /// <summary>
    /// Used only by NoClientProcesses to turn each process id into its full executable path.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int id);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref int length);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// Must be set and return true for the resolved root. Otherwise Run throws
    /// OperationCanceledException before any journal is opened or file is touched.
    /// </summary>
    public static Func<string, bool>? ConfirmExistingClient {get;set;}
    /// <summary>
    /// Used for ordering: Plan sorts these paths after all others, and Execute and VerifyAll treat
    /// them separately.
    /// </summary>
    private static bool Epoch(string path) => path.Equals(Configuration,StringComparison.OrdinalIgnoreCase) || path.Equals(Cursor,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Reads the resolver's non-public byte-array field by reflection; exactly one field with one
    /// of the two listed names must exist. ToArray returns a copy, so the journal and session store
    /// cannot alter the resolver's own key.
    /// </summary>
    private static byte[] Publisher(ReleaseResolver resolver)
    {
        var fields=typeof(ReleaseResolver).GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Where(f=>f.FieldType==typeof(byte[])&&(f.Name=="spki"||f.Name=="<spki>P")).ToArray();
        if(fields.Length!=1) throw new InvalidDataException("The reviewed publisher binding is unavailable.");
        return((byte[])fields[0].GetValue(resolver)!).ToArray();
    }
    /// <summary>
    /// Destinations that are missing or hold no entries at all are plain installs, not migrations.
    /// </summary>
    private static bool OriginalDestination(string root)
        => !Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any();
    /// <summary>
    /// Checks the real filesystem for the game executable plus both epoch files; HasMigrationSource
    /// makes the same check through the tree.
    /// </summary>
    private static bool ExistingClient(string root)
        => File.Exists(Path.Combine(root,"Age of Ymir.exe")) && File.Exists(
            Path.Combine(root,Configuration)) && File.Exists(Path.Combine(root,Cursor));
    private static bool HasMigrationSource(MigrationTree tree)
        => tree.Exists("Age of Ymir.exe") && tree.Exists(Configuration)
            && tree.Exists(Cursor);
    /// <summary>
    /// Either marker file means an earlier installer session used this folder.
    /// </summary>
    private static bool OriginalSession(string root)
        => File.Exists(Path.Combine(root,".tallalor-install","state.json"))||File.Exists(Path.Combine(root,".tallalor-install","bootstrap.json"));
    private static bool ActiveMigration(string root)=>MigrationTree.HasActiveMigration(root);
    public static async Task Run(ReleaseResolver resolver,BlockDownloader downloader,
        FileAssembler assembler,Func<string,int,IProgress<TransferProgress>?,CancellationToken,
            Task> original,string destination,int concurrency,
            IProgress<TransferProgress>? progress,CancellationToken cancellation)
    {
        // Nothing to migrate, so the original routine does the whole install and Run ends.
        if(OriginalDestination(destination))
        {
            await original(destination,concurrency,progress,cancellation);
            return;
        }
        PinnedRelease? latest=null;
        // Applies when no migration is active and no complete client is present yet, but an
        // earlier session exists. The previous session is loaded before the original routine runs,
        // so the comparison uses the session as it was. If the routine still leaves no complete
        // client, Run stops. If the session already pinned the latest manifest hash, Run also
        // stops. Otherwise latest is kept so it is not resolved a second time at the end of
        // recovery.
        if(!ActiveMigration(destination)&&!ExistingClient(destination)&&OriginalSession(destination))
        {
            var previous=new SessionStore(Publisher(resolver)).Load(destination);
            await original(destination,concurrency,progress,cancellation);
            if(!ExistingClient(destination)) return;
            latest=await resolver.ResolveAsync(cancellation);
            if(previous!=null&&previous.Release.Payload.ManifestSha256==latest.Payload.ManifestSha256)
                return;
        }
        using var tree=new MigrationTree(destination);
        // Roots longer than 149 characters are rejected before any lease is taken.
        if(tree.Root.Length>149)
            throw new InstallerEngineException(ErrorCode.InvalidPath);
        var publicKey=Publisher(resolver);
        // The lease is held until Run returns, covering both the recovery and the new-transaction
        // phases.
        await using var lease=await DestinationLease.AcquireAsync(tree.Root);
        // A migration work folder allows resuming even when the client files are incomplete.
        // Without one, a full client must be present.
        if(!tree.Exists("TallaLorExt/Installer/Migration",true)&&!HasMigrationSource(tree))
            throw new InstallerEngineException(ErrorCode.ContentUnavailable);
        NoClientProcesses(tree.Root);
        if(ConfirmExistingClient==null||!ConfirmExistingClient(tree.Root))
            throw new OperationCanceledException(cancellation);
        // recoveredManifest and recoveredTransaction carry the outcome of the recovery phase into
        // the decision below.
        var maintenance=MaintenanceFactory();
        string? recoveredManifest=null;string? recoveredTransaction=null;
        {
        // The extra block scope ends the journal's lifetime before ArchiveWork moves the folder
        // that holds it.
        var journal=new MigrationJournal(tree);
        try
        {
            MigrationMaintenanceState? recovered=null;
            // The callback receives the journaled plan. It prepares maintenance in recovery mode
            // against the journal's own pinned envelope and returns the pins the journal checks.
            // Recovery continues only when Load returns true.
            if(journal.Load(publicKey,plan=>
            {
                // Authenticate the signed latest envelope already pinned in
                // this journal, never the later current release.
                recovered=maintenance.Prepare(Authenticated(plan,publicKey),
                    tree.Root,plan.ProductId,plan.PreviousProductRecord,true);
                return recovered.Pins;
            }))
            {
                // The resource profile is skipped here (false); only the signed epoch inputs are
                // rechecked.
                await ValidateTargetProfile(tree,journal.Release,downloader,assembler,
                    progress,cancellation,false);
                // After a complete or cleanup entry, every manifest file, including the epoch
                // files, must verify before maintenance is completed again and leftovers are
                // cleaned.
                if(journal.LastKind=="complete"||journal.LastKind=="cleanup")
                {
                    // A complete journal may postdate authenticated registration
                    // or private cleanup. Verify before finishing; never resume
                    // Execute's quarantine, stage, or activation checkpoints.
                    var locks=new VerifiedFiles(tree,progress);
                    try{await locks.VerifyAll(journal.Release,journal.Plan.Preserved,cancellation,false);
                        maintenance.Complete(recovered!);}
                    finally{locks.Dispose();}
                    // Cleanup retention and deletion are one append boundary.
                    // Replaying a cleanup completion must not move receipts twice.
                    RetainAndClean(tree,journal);
                }
                else
                {
                    // An interrupted commit is rolled back first. Execute then reruns the same
                    // journaled plan with fresh locks, and its ready-file checks let it skip
                    // stages that already verify.
                    if(journal.NeedsRollback)
                    {
                        Rollback(tree,journal,maintenance,recovered);
                    }
                    await Execute(tree,journal,downloader,assembler,maintenance,recovered!,concurrency,progress,cancellation);
                }
                recoveredManifest=journal.Release.Payload.ManifestSha256;
                recoveredTransaction=journal.Plan.TransactionId;
            }
        }
        finally{journal.Dispose();}
        }
        // Explicit cleanup closes journal.Dispose -- and its shared journal --
        // before archiving the transaction's work folder.
        if(recoveredTransaction!=null) ArchiveWork(tree,recoveredTransaction);
        // Reuses the release resolved during the original-session check when there was one.
        var release = latest ?? await resolver.ResolveAsync(cancellation);
        MigrationPolicy.Target(release.Manifest);
        // A recovered transaction that already installed this exact manifest leaves nothing to do,
        // because its work folder has just been archived.
        if(recoveredManifest==release.Payload.ManifestSha256)
            return;
        // New migrations need a complete client again, even after recovery.
        if(!HasMigrationSource(tree))
            throw new InstallerEngineException(ErrorCode.ContentUnavailable);
        {
        var journal=new MigrationJournal(tree);
        try
        {
            // When DATA.INI exists, a read stream on it stays open for the whole new transaction.
            using(tree.Exists("DATA.INI") ? tree.Read("DATA.INI") : null)
            {
                await ValidateTargetProfile(tree,release,downloader,assembler,progress,cancellation);
                // A new transaction gets a fresh product id, no previous record, and non-recovery
                // preparation.
                var artifacts=maintenance.Prepare(release,tree.Root,Guid.NewGuid().ToString("N"),null,false);
                // The same locks go to Execute, so files inspected and held during planning stay
                // held through activation.
                using var locks=new VerifiedFiles(tree,progress);
                var plan=await Plan(tree,release,artifacts,locks,cancellation);
                // The plan and pins are journaled before any block is downloaded or staged.
                journal.Begin(plan,publicKey,artifacts.Pins);
                await Execute(tree,journal,downloader,assembler,maintenance,artifacts,concurrency,progress,cancellation,locks);
                recoveredTransaction=plan.TransactionId;
            }
        }
        finally{journal.Dispose();}
        }
        if(recoveredTransaction!=null) ArchiveWork(tree,recoveredTransaction);
    }
    /// <summary>
    /// Verifies the envelope signature with the publisher key and requires the stored manifest
    /// bytes to hash to the signed value. It then parses and validates the manifest. Any mismatch
    /// throws, so a tampered journal cannot supply a different manifest.
    /// </summary>
    private static PinnedRelease Authenticated(MigrationPlan plan,byte[] key)
    {
        var payload=LatestSigner.Verify(plan.Envelope,key);
        if(MigrationJournal.Hash(plan.ManifestBytes)!=payload.ManifestSha256)
            throw new InstallerEngineException(ErrorCode.InvalidSignature);
        var manifest=ProtocolJson.Read<ReleaseManifest>(plan.ManifestBytes);
        ManifestValidator.Validate(manifest,payload);
        return new PinnedRelease(plan.Envelope,payload,plan.ManifestBytes,manifest);
    }
    private static async Task<MigrationPlan> Plan(MigrationTree tree,PinnedRelease release,MigrationMaintenanceState maintenance,
        VerifiedFiles locks,CancellationToken cancellation)
    {
        // Snapshots the root, its identity and the source epoch bytes, which later steps compare
        // byte for byte.
        var plan=new MigrationPlan{Root=tree.Root,RootIdentity=tree.Identity,
            TransactionId=Guid.NewGuid().ToString("N"),
            ProductId=maintenance.ProductId,Envelope=release.Envelope,
            ManifestBytes=release.ManifestBytes,PreviousProductRecord=maintenance.PreviousRecord,
            SourceConfiguration=tree.Read(Configuration,64*1024),SourceCursor=tree.Read(Cursor,4)};
        // Main-channel sources with a cursor above 141 are rejected before any file is inspected.
        var channel=MigrationPolicy.Channel(plan.SourceConfiguration,false);
        var sourceCursor=MigrationPolicy.Cursor(plan.SourceCursor);
        if(channel=="/patch/main/"&&sourceCursor>141)
            throw new InvalidDataException("This legacy history is newer than the reviewed migration.");
        // Any file outside the manifest, the maintenance artifacts and the migration work folder
        // is handed to MigrationPolicy.Extra.
        var entries=new HashSet<string>(release.Manifest.Files.Select(file=>file.Path),
            StringComparer.OrdinalIgnoreCase);
        foreach(var path in maintenance.Files.Keys) entries.Add(path);
        foreach(var entry in tree.Entries())
            if(!entry.Directory&&!entries.Contains(entry.Path)
                &&!entry.Path.StartsWith("TallaLorExt/Installer/Migration/",StringComparison.OrdinalIgnoreCase))
                MigrationPolicy.Extra(entry.Path);
        // A loose data folder is allowed only when the manifest's game executable has the
        // ProductionGame hash. Its identity is recorded so Execute can move exactly that folder
        // aside. Single also throws if the manifest lists the executable zero or several times.
        if(tree.Exists("data",true))
        {
            if(release.Manifest.Files.Single(file=>file.Path.Equals("Age of Ymir.exe",
                StringComparison.OrdinalIgnoreCase)).Sha256!=
                MigrationPolicy.ProductionGame)
                throw new InvalidDataException("Loose-data migration requires the reviewed production game profile.");
            plan.DataDirectoryIdentity=tree.DirectoryIdentity("data");
        }
        if(tree.Exists(".tallalor-install",true))
            plan.OriginalStateDirectoryIdentity=tree.DirectoryIdentity(".tallalor-install");
        // Existing mutable files are preserved and held, never changed. Other existing files are
        // hashed, and matching ones are skipped. The entry point is an exception: it is not held
        // and always becomes a change, even when it matches. Missing files become changes with
        // Before left null.
        foreach(var file in release.Manifest.Files)
        {
            cancellation.ThrowIfCancellationRequested();
            MigrationPin? before=null;
            if(tree.Exists(file.Path))
            {
                if(MigrationPolicy.Mutable(file.Path))
                {
                    before=locks.Preserve(file.Path);
                    plan.Preserved.Add(new MigrationPreserved{Path=file.Path,Pin=before});
                    continue;
                }
                var isLauncherGate=file.Path.Equals(release.Manifest.EntryPoint,StringComparison.OrdinalIgnoreCase);
                before=await locks.Inspect(file,cancellation,!isLauncherGate);
                if(!isLauncherGate&&before.Bytes==file.Length&&before.Sha256==file.Sha256)
                    continue;
            }
            plan.Changes.Add(new MigrationChange{Path=file.Path,Before=before,
                After=new MigrationPin{Bytes=file.Length,Sha256=file.Sha256}});
        }
        // Maintenance artifacts become changes when absent or when size or hash differ from their
        // pins.
        foreach(var entry in maintenance.Files)
        {
            var after=maintenance.Pins[entry.Key];
            var before=tree.Exists(entry.Key)?tree.Pin(entry.Key):null;
            if(before==null||before.Bytes!=after.Bytes||before.Sha256!=after.Sha256)
                plan.Changes.Add(new MigrationChange{Path=entry.Key,Before=before,After=after});
        }
        // Epoch paths sort last, the cursor after the configuration, and ties sort by ordinal
        // path. For example, apatch.inf, TallaLor Updater.ini, b.dll and a.exe become a.exe,
        // b.dll, TallaLor Updater.ini, apatch.inf.
        plan.Changes=plan.Changes.OrderBy(change=>Epoch(change.Path)?1:0).ThenBy(
            change=>change.Path.Equals(Cursor,StringComparison.OrdinalIgnoreCase)?1:0)
            .ThenBy(change=>change.Path,StringComparer.Ordinal).ToList();
        return plan;
    }
    private static async Task Execute(MigrationTree tree,MigrationJournal journal,
        BlockDownloader downloader,FileAssembler assembler,IMigrationMaintenance maintenance,
        MigrationMaintenanceState artifacts,int concurrency,IProgress<TransferProgress>? progress,
        CancellationToken cancellation,VerifiedFiles? existingLocks=null)
    {
        var release=journal.Release;
        // Only locks created here are disposed in the finally block; Dispose clears its table, so
        // a second call does nothing.
        var ownLocks=existingLocks==null;
        var locks=existingLocks??new VerifiedFiles(tree,progress);
        try
        {
        ValidateSourceEpoch(tree,journal.Plan);
        // On recovery the locks are new, so preserved files are reopened and must match the
        // journaled size, hash and identity.
        foreach(var preserved in journal.Plan.Preserved)
            if(!locks.Holds(preserved.Path))
            {
                var held=locks.Preserve(preserved.Path);
                if(held.Bytes!=preserved.Pin.Bytes||held.Sha256!=preserved.Pin.Sha256
                    ||held.Identity!=preserved.Pin.Identity)
                    throw new IOException("Player settings changed before migration recovery.");
            }
        await ValidateTargetProfile(tree,journal.Release,downloader,assembler,progress,cancellation);
        // Besides planned changes, the epoch files, DATA.INI, dinput.ini and the settings helper
        // are staged whenever the manifest lists them, because the checks below read their staged
        // copies.
        var manifest=journal.Release.Manifest.Files.ToDictionary(file=>file.Path,StringComparer.OrdinalIgnoreCase);
        var changed=new HashSet<string>(journal.Plan.Changes.Where(change=>manifest.ContainsKey(change.Path))
            .Select(change=>change.Path),StringComparer.OrdinalIgnoreCase);
        foreach(var path in new[]{Configuration,Cursor,"DATA.INI","dinput.ini",SettingsHelper})
            if(manifest.ContainsKey(path)) changed.Add(path);
        var files=changed.Select(path=>manifest[path]).ToArray();
        // Free space must cover all staged files, the artifacts, each distinct block's stored
        // length once, plus 256 MiB. For example, 100 MiB of files, 1 MiB of artifacts and 60 MiB
        // of blocks require 417 MiB. The checked sum throws OverflowException instead of wrapping.
        long requestedLength=checked(files.Sum(file=>file.Length)+artifacts.Files.Sum(file=>file.Value.Length)
            +files.SelectMany(file=>file.Blocks).GroupBy(block=>block.ObjectSha256)
            .Sum(group=>group.First().StoredLength)+256*1024*1024);
        if(NativeFileSystem.AvailableBytes(tree.Root)<requestedLength)
            throw new InstallerEngineException(ErrorCode.InsufficientSpace);
        var cache=Path.Combine(tree.Root,"TallaLorExt/Installer/Migration/blocks".Replace('/',Path.DirectorySeparatorChar));
        tree.CreateDirectory("TallaLorExt/Installer/Migration/blocks");
        // Blocks are deduplicated by object hash. Downloads run with concurrency clamped to 1–8,
        // so 0 becomes 1 and 20 becomes 8.
        var blocks=files.SelectMany(file=>file.Blocks).GroupBy(block=>block.ObjectSha256)
            .Select(group=>group.First()).ToArray();
        using(var gate=new SemaphoreSlim(Math.Max(1,Math.Min(concurrency,8))))
            await Task.WhenAll(blocks.Select(async block=>
            {await gate.WaitAsync(cancellation);try{await downloader.DownloadAsync(block,cache,progress,cancellation);}finally{gate.Release();}}));
        using var writer=new StageWriter(tree,manifest,journal);
        // A ready stage left by an earlier attempt is reused only when its length and hash still
        // match; a mismatch aborts.
        foreach(var file in files)
        {
            cancellation.ThrowIfCancellationRequested();
            if(tree.Exists(journal.Ready(file.Path),false))
            {if(!tree.Matches(journal.Ready(file.Path),file.Length,file.Sha256))
                throw new InvalidDataException("A verified migration stage changed.");continue;}
            await assembler.AssembleAsync(file,cache,writer,cancellation);
        }
        // Artifacts are written only for paths the plan changes and only when no ready copy exists
        // yet.
        foreach(var entry in artifacts.Files.Where(item=>journal.Plan.Changes.Any(change=>change.Path.Equals(item.Key,StringComparison.OrdinalIgnoreCase))))
            if(!tree.Exists(journal.Ready(entry.Key),false)) tree.WriteNew(journal.Ready(entry.Key),entry.Value);
        // Each staged change is checked against the plan, and its file identity is journaled.
        // ActivateFile and RollbackFile later require that identity.
        for(var index=0;index<journal.Plan.Changes.Count;index++)
        {
            var change=journal.Plan.Changes[index];
            var ready=journal.Ready(change.Path);
            if(!tree.Matches(ready,change.After.Bytes,change.After.Sha256))
                throw new InvalidDataException("A staged target differs from the authenticated plan.");
            journal.Append("staged",index,tree.FileIdentity(ready));Checkpoint?.Invoke("staged",index);
        }
        // The staged target channel and epoch must pass policy. A target cursor of 0 is rejected.
        // Off the main channel, a source cursor other than 141 may not exceed the target. For
        // example, source 150 with target 145 throws, while source 141 passes.
        var configurationBytes=tree.Read(journal.Ready(Configuration),64*1024);
        MigrationPolicy.Channel(configurationBytes,true);
        var cursorBytes=tree.Read(journal.Ready(Cursor),4);
        MigrationPolicy.TargetEpoch(configurationBytes,cursorBytes);
        var targetCursor=MigrationPolicy.Cursor(cursorBytes);
        var sourceCursor=MigrationPolicy.Cursor(journal.Plan.SourceCursor);
        if(targetCursor==0||(MigrationPolicy.Channel(
            journal.Plan.SourceConfiguration,false)!="/patch/main/"&&sourceCursor!=141
            &&sourceCursor>targetCursor))
            throw new InvalidDataException("The source patch history is newer than this target.");
        // The settings helper is read from its stage and pinned to the manifest's size and hash.
        var settingsEntry=manifest[SettingsHelper];
        var toggles=new MigrationSettings(tree.Read(journal.Ready(SettingsHelper),16*1024*1024),
            new MigrationPin{Bytes=settingsEntry.Length,Sha256=settingsEntry.Sha256});
        // Preserved files must still match their pins. The extension ini feeds the toggles, and
        // DATA.INI and dinput.ini are compared with their staged targets through
        // MigrationPolicy.Preserved.
        foreach(var preserved in journal.Plan.Preserved)
        {
            if(!tree.Matches(preserved.Path,preserved.Pin.Bytes,preserved.Pin.Sha256))
                throw new IOException("Player settings changed during migration.");
            if(preserved.Path.Equals("TallaLorExt/TallaLorExt.ini",StringComparison.OrdinalIgnoreCase))
                toggles.Parse(tree.Read(preserved.Path,1024*1024));
            else if(preserved.Path.Equals("DATA.INI",StringComparison.OrdinalIgnoreCase)
                ||preserved.Path.Equals("dinput.ini",StringComparison.OrdinalIgnoreCase))
                MigrationPolicy.Preserved(preserved.Path,tree.Read(preserved.Path,1024*1024),
                    tree.Read(journal.Ready(preserved.Path),1024*1024));
        }
        // These are the last process and epoch checks before the commit entry.
        journal.Append("prepared",-1);NoClientProcesses(tree.Root);ValidateSourceEpoch(tree,journal.Plan);
        cancellation.ThrowIfCancellationRequested();Checkpoint?.Invoke("prepared",-1);
        // committing turns true only after the commit entry is journaled. A failure before that
        // disposes the locks and rethrows without rollback; later failures roll back when the
        // journal requires it.
        var committing=false;
        try
        {
            journal.Append("commit",-1);committing=true;
            // The entry point is activated first and must be among the changes, since Plan always
            // adds it.
            var launcher = journal.Plan.Changes.FindIndex(change =>
                change.Path.Equals(release.Manifest.EntryPoint,StringComparison.OrdinalIgnoreCase));
            if(launcher<0) throw new InvalidDataException("The migration launcher gate is missing.");
            Activate(tree,journal,launcher);journal.Append("file",launcher);
            Checkpoint?.Invoke("launcher",launcher);NoClientProcesses(tree.Root);
            // The uninstaller is activated next, but only when the plan changes it. The
            // running-process check is repeated after each of these two.
            var uninstaller = journal.Plan.Changes.FindIndex(change=>change.Path.Equals(Uninstaller,StringComparison.OrdinalIgnoreCase));
            if(uninstaller>=0)
            {
                Activate(tree,journal,uninstaller);journal.Append("file",uninstaller);
                Checkpoint?.Invoke("uninstaller",uninstaller);NoClientProcesses(tree.Root);
            }
            // A data folder that appeared after planning aborts. A planned one is moved to
            // RetainedData by identity and journaled as quarantined.
            if(journal.Plan.DataDirectoryIdentity==null&&tree.Exists("data",true))
                throw new IOException("A loose-data folder appeared after migration planning.");
            if(journal.Plan.DataDirectoryIdentity!=null)
            {tree.MoveDirectory("data",journal.Plan.RetainedData,
                    journal.Plan.DataDirectoryIdentity);
                journal.Append("quarantined",-1);Checkpoint?.Invoke("quarantined",-1);}
            if(journal.Plan.OriginalStateDirectoryIdentity!=null)
            {tree.MoveDirectory(".tallalor-install",journal.Plan.RetainedOriginalState,
                    journal.Plan.OriginalStateDirectoryIdentity);
                Checkpoint?.Invoke("original-state-retained",-1);}
            // All remaining changes except the launcher, the uninstaller and the epoch files are
            // activated in plan order.
            for(var index=0;index<journal.Plan.Changes.Count;index++)
                if(index!=launcher&&index!=uninstaller&&!Epoch(journal.Plan.Changes[index].Path))
                {Activate(tree,journal,index);journal.Append("file",index);
                    Checkpoint?.Invoke("file",index);}
            // Epoch files are skipped because they are not active yet. Cancellation is ignored so
            // verification cannot stop halfway after commit.
            await locks.VerifyAll(release,journal.Plan.Preserved,CancellationToken.None,true);
            if(tree.Exists("data",true))
                throw new IOException("Loose data reappeared before target verification completed.");
            NoClientProcesses(tree.Root);
            // registering and registered bracket maintenance.Complete, which lets Rollback tell
            // whether registration had started.
            journal.Append("registering",-1);maintenance.Complete(artifacts);
            journal.Append("registered",-1);Checkpoint?.Invoke("registered",-1);
            // Epoch files are activated after registration in plan order, so the configuration
            // lands before the cursor. They are then checked against the manifest before complete
            // is journaled.
            for(var index=0;index<journal.Plan.Changes.Count;index++)
                if(Epoch(journal.Plan.Changes[index].Path))
                {Activate(tree,journal,index);journal.Append("epoch",index);
                    Checkpoint?.Invoke("epoch",index);}
            foreach(var file in release.Manifest.Files.Where(file=>Epoch(file.Path)))
                if(!tree.Matches(file.Path,file.Length,file.Sha256))
                    throw new InvalidDataException("The final patch epoch is incomplete.");
            journal.Append("complete",-1);Checkpoint?.Invoke("complete",-1);
        }
        catch
        {locks.Dispose();if(committing&&journal.NeedsRollback)Rollback(tree,journal,maintenance,artifacts);throw;}
        // Held streams are closed before cleanup moves backups and deletes stages.
        locks.Dispose();RetainAndClean(tree,journal);
        }
        finally{if(ownLocks)locks.Dispose();}
    }
    /// <summary>
    /// Compares the live epoch files byte for byte with the bytes captured in the plan.
    /// </summary>
    private static void ValidateSourceEpoch(MigrationTree tree,MigrationPlan plan)
    {
        if(!tree.Read(Configuration,64*1024).SequenceEqual(plan.SourceConfiguration)
            ||!tree.Read(Cursor,4).SequenceEqual(plan.SourceCursor))
            throw new IOException("The client patch channel or cursor changed during migration.");
    }
    /// <summary>
    /// Builds the signed target profile in the per-manifest cache. It always covers the two epoch
    /// files, and when requested and DATA.INI exists it also covers the resource helper and
    /// DATA.INI. It checks the target epoch and, for the larger profile, validates resources
    /// against the client.
    /// </summary>
    private static async Task ValidateTargetProfile(MigrationTree tree,PinnedRelease release,
        BlockDownloader downloader,FileAssembler assembler,IProgress<TransferProgress>? progress,
        CancellationToken cancellation,bool includeResourceProfile=true)
    {
        MigrationPolicy.Target(release.Manifest);
        var sourceProfile=includeResourceProfile&&tree.Exists("DATA.INI");
        var names=sourceProfile
            ?new[]{Configuration,Cursor,ResourceHelper,"DATA.INI"}
            :new[]{Configuration,Cursor};
        var files=names.Select(path=>release.Manifest.Files.Single(file=>
            file.Path.Equals(path,StringComparison.OrdinalIgnoreCase))).ToArray();
        // Every input must be 1 byte to 16 MiB. The configuration may be at most 64 KiB, the
        // cursor exactly 4 bytes, and DATA.INI at most 1 MiB. The indexes follow the order of
        // names.
        if(files.Any(file=>file.Length<=0||file.Length>16*1024*1024)||files[0].Length>64*1024
            ||files[1].Length!=4||(sourceProfile&&files[3].Length>1024*1024))
            throw new InvalidDataException("The signed target-profile inputs exceed their limits.");
        using var cacheParent=new MigrationTree(ProfileCacheBase());
        var root="Age of Ymir Installer/Profiles/"+release.Payload.ManifestSha256;
        cacheParent.CreateDirectory(root);
        using var profileCache=new MigrationTree(Path.Combine(cacheParent.Root,root.Replace('/',Path.DirectorySeparatorChar)));
        using var source=sourceProfile?tree.Read("DATA.INI"):null;
        var blocks=Path.Combine(profileCache.Root,"blocks");profileCache.CreateDirectory("blocks");
        foreach(var block in files.SelectMany(file=>file.Blocks).GroupBy(block=>block.ObjectSha256)
            .Select(group=>group.First()))await downloader.DownloadAsync(block,blocks,progress,cancellation);
        var expectedByPath=files.ToDictionary(file=>file.Path,StringComparer.OrdinalIgnoreCase);
        // Cache file names come from the content hash, so later runs for the same manifest reuse
        // verified files.
        Func<string,string> ready=path=>expectedByPath[path].Sha256+".ready";
        Func<string,string> partial=path=>expectedByPath[path].Sha256+".part";
        using var stage=new StageWriter(profileCache,expectedByPath,ready,partial);
        foreach(var file in files)
        {
            // A cached ready file is reused only when it still matches; any change aborts instead
            // of rebuilding.
            if(profileCache.Exists(ready(file.Path),false))
            {
                if(!profileCache.Matches(ready(file.Path),file.Length,file.Sha256))
                    throw new InvalidDataException("A resource-profile cache file changed.");
                continue;
            }
            await assembler.AssembleAsync(file,blocks,stage,cancellation);
        }
        using(profileCache.Read(ready(Configuration)))
        using(profileCache.Read(ready(Cursor)))
            MigrationPolicy.TargetEpoch(profileCache.Read(ready(Configuration),64*1024),
                profileCache.Read(ready(Cursor),4));
        // Without a source DATA.INI, only the epoch check applies.
        if(!sourceProfile)return;
        using(profileCache.Read(ready(ResourceHelper)))
        using(profileCache.Read(ready("DATA.INI")))
            MigrationResources.Validate(tree.Root,
                profileCache.Read(ready(ResourceHelper),16*1024*1024),
                new MigrationPin{Bytes=files[2].Length,Sha256=files[2].Sha256},
                Path.Combine(profileCache.Root,ready("DATA.INI")),
                tree.Read("DATA.INI",1024*1024),
                profileCache.Read(ready("DATA.INI"),1024*1024));
    }
    /// <summary>
    /// Adapts the assembler's writer interface to the staging area. Each path must be a manifest
    /// key, bytes go to its partial name, and committing flushes and moves the partial onto its
    /// ready name.
    /// </summary>
    private sealed class StageWriter:IDestinationWriter,IDisposable
    {
        private readonly MigrationTree tree; private readonly IReadOnlyDictionary<string,FileEntry> files;
        private readonly Func<string,string> ready,partial;
        public StageWriter(MigrationTree tree,IReadOnlyDictionary<string,FileEntry> files,
            MigrationJournal journal):this(tree,files,journal.Ready,journal.Partial)
        {}
        public StageWriter(MigrationTree tree,IReadOnlyDictionary<string,FileEntry> files,
            Func<string,string> ready,Func<string,string> partial)
        {this.tree=tree;this.files=files;this.ready=ready;this.partial=partial;}
        public Stream CreateStaging(string path)
        {if(!files.ContainsKey(path))throw new InvalidDataException("An unsigned staging path was rejected.");
            // SetLength(0) discards anything left in a partial file by an earlier attempt.
            var stream=new FileStream(tree.Handle(partial(path),FileMode.OpenOrCreate,FileAccess.ReadWrite,true),
                FileAccess.ReadWrite,64*1024,false);stream.SetLength(0);return stream;}
        public Stream OpenRead(string path)=>tree.Read(ready(path));
        /// <summary>
        /// The partial is flushed to disk before the move, which is checked against the signed
        /// hash.
        /// </summary>
        public void CommitStaging(string path)
        {var file=files[path];using(var flush=new FileStream(tree.Handle(partial(path),FileMode.Open,
            FileAccess.ReadWrite),FileAccess.ReadWrite))
        flush.Flush(true);tree.Move(partial(path),ready(path),file.Sha256,null);}
        /// <summary>
        /// Only validates the relative path; nothing is created.
        /// </summary>
        public void CreateDirectory(string path)=>ManifestValidator.ValidateRelativePath(path);
        // Assemblers own per-file/hash disposal; a migration stage is retained
        // until recovery either activates or privately archives it.
        public void Dispose(){}
    }
    /// <summary>
    /// Keeps read streams open on preserved and verified files, keyed case-insensitively. The
    /// verified counter feeds progress reports.
    /// </summary>
    private sealed class VerifiedFiles:IDisposable
    {
        private readonly MigrationTree tree;
        private readonly IProgress<TransferProgress>? progress;
        private long verified;
        private readonly Dictionary<string,Stream> held=new(StringComparer.OrdinalIgnoreCase);
        public VerifiedFiles(MigrationTree tree,IProgress<TransferProgress>? progress)
        {this.tree=tree;this.progress=progress;}
        public bool Holds(string path)=>held.ContainsKey(path);
        /// <summary>
        /// Hashes the file, records its identity and holds the stream. On any failure, including a
        /// duplicate path in Add, the stream is closed and the exception rethrown.
        /// </summary>
        public MigrationPin Preserve(string path)
        {var stream=tree.Read(path);
            try
            {var pin=new MigrationPin{Bytes=stream.Length,
                Sha256=MigrationTree.Digest(stream)};pin.Identity=tree.FileIdentity(path);
            held.Add(path,stream);return pin;}
            catch{stream.Dispose();throw;}
        }
        /// <summary>
        /// Returns a pin whether or not the file matches. Only a match is counted toward progress
        /// and, when hold is true, kept open; every other stream is closed by finally.
        /// </summary>
        public async Task<MigrationPin> Inspect(FileEntry file,
            CancellationToken cancellation,bool hold=true)
        {
            cancellation.ThrowIfCancellationRequested();var stream=tree.Read(file.Path);
            try
            {var pin=new MigrationPin{Bytes=stream.Length,Sha256=MigrationTree.Digest(stream,cancellation),
                    Identity=tree.FileIdentity(file.Path)};
                if(pin.Bytes==file.Length&&pin.Sha256==file.Sha256)
                {if(hold){held.Add(file.Path,stream);stream=null;}verified+=file.Length;}
                progress?.Report(new TransferProgress("verify",verified,0,file.Path));
                await Task.CompletedTask;return pin;
            }
            finally{stream?.Dispose();}
        }
        /// <summary>
        /// Inspects every manifest file that is not preserved, not already held and, when skipEpoch
        /// is set, not an epoch file. Any mismatch throws, and every match stays held.
        /// </summary>
        public async Task VerifyAll(PinnedRelease release,IReadOnlyList<MigrationPreserved> preserved,
            CancellationToken cancellation,bool skipEpoch=false)
        {
            var preservedPaths=new HashSet<string>(preserved.Select(item=>item.Path),StringComparer.OrdinalIgnoreCase);
            foreach(var file in release.Manifest.Files)
                if(!preservedPaths.Contains(file.Path)&&!(skipEpoch&&MigrationEntry.Epoch(file.Path))&&!held.ContainsKey(file.Path))
            {
                var pin=await Inspect(file,cancellation);
                if(pin.Bytes!=file.Length||pin.Sha256!=file.Sha256)
                    throw new InvalidDataException("The complete production target has not been verified.");
            }
        }
        public void Dispose(){foreach(var stream in held.Values)stream.Dispose();held.Clear();}
    }
    private static void Activate(MigrationTree tree,MigrationJournal journal,int index)
    {var change=journal.Plan.Changes[index];ActivateFile(tree,journal,change,index);}
    /// <summary>
    /// A file that already existed is first moved to its backup, and that move must match the
    /// original hash and identity. A path planned as new must still be absent. The ready file then
    /// moves into place only under the journaled staged identity.
    /// </summary>
    private static void ActivateFile(MigrationTree tree,MigrationJournal journal,MigrationChange change,int index)
    {
        if(change.Before!=null)
        {tree.Move(change.Path,journal.Backup(change.Path),
            change.Before.Sha256,change.Before.Identity);Checkpoint?.Invoke("backup:"+change.Path,index);}
        else if(tree.Exists(change.Path,false))
            throw new IOException("A new destination file appeared during migration.");
        tree.Move(journal.Ready(change.Path),change.Path,change.After.Sha256,
            journal.StagedIdentity(index)??throw new InvalidDataException("A staged-file identity receipt is missing."));
        Checkpoint?.Invoke("activated:"+change.Path,index);
    }
    /// <summary>
    /// Undoes changes in reverse order, leaving the launcher and uninstaller in place, and collects
    /// failures instead of stopping. It then restores the two moved folders and rolls back
    /// maintenance if registration began. Any collected failure aborts before the final steps.
    /// Otherwise the source epoch, preserved files, reused files and folder identities are checked,
    /// and only then are the uninstaller and, last of all, the launcher restored.
    /// </summary>
    private static void Rollback(MigrationTree tree,MigrationJournal journal,IMigrationMaintenance maintenance,
        MigrationMaintenanceState? artifacts)
    {
        journal.Append("rollback",-1);var failures=new List<Exception>();
        for(var index=journal.Plan.Changes.Count-1;index>=0;index--)
        {
            if(Entrypoint(journal,journal.Plan.Changes[index].Path)) continue;
            try{RollbackFile(tree,journal,index);}
            catch(Exception exn) when(exn is IOException or InvalidDataException or InstallerEngineException)
            {failures.Add(exn);}
        }
        try
        {if(journal.Plan.DataDirectoryIdentity!=null
                &&tree.Exists(journal.Plan.RetainedData,true))
            {if(tree.Exists("data",true))
                    throw new IOException("A new loose-data folder prevented safe rollback.");
                tree.MoveDirectory(journal.Plan.RetainedData,"data",
                    journal.Plan.DataDirectoryIdentity);}
        if(journal.Plan.OriginalStateDirectoryIdentity!=null
                &&tree.Exists(journal.Plan.RetainedOriginalState,true))
            {if(tree.Exists(".tallalor-install",true))
                    throw new IOException("A new installation-state folder prevented safe rollback.");
                tree.MoveDirectory(journal.Plan.RetainedOriginalState,".tallalor-install",
                journal.Plan.OriginalStateDirectoryIdentity);}
        }catch(Exception exn) when(exn is IOException or InvalidDataException or InstallerEngineException){failures.Add(exn);}
        // Registration is rolled back only once the journal shows it started. Errors of any type
        // are collected here.
        if(journal.RegistrationStarted)
        {
            try{maintenance.Rollback(artifacts!);}catch(Exception exn){failures.Add(exn);}
        }
        if(failures.Count!=0)
            throw new IOException("Migration recovery preserved a conflicting file; review is required.",
                new AggregateException(failures));
        ValidateSourceEpoch(tree,journal.Plan);
        foreach(var preserved in journal.Plan.Preserved)
            if(tree.FileIdentity(preserved.Path)!=preserved.Pin.Identity
                ||!tree.Matches(preserved.Path,preserved.Pin.Bytes,preserved.Pin.Sha256))
                throw new IOException("A source preference changed before recovery completed.");
        // A transactional reconciliation may have already advanced an unchanged
        // manifest file. Recovery may finish the original target, but must never
        // return such a reused source file to its original hash.
        var changed=new HashSet<string>(journal.Plan.Changes.Select(change=>change.Path),StringComparer.OrdinalIgnoreCase);
        foreach(var file in journal.Release.Manifest.Files.Where(file=>!changed.Contains(file.Path)
            &&!MigrationPolicy.Mutable(file.Path)))
            if(!tree.Matches(file.Path,file.Length,file.Sha256))
                throw new IOException("A reused source file changed before recovery completed.");
        // Both moved folders must be back under their original identities before the entry points
        // are restored.
        if(journal.Plan.DataDirectoryIdentity!=null&&tree.DirectoryIdentity("data")!=journal.Plan.DataDirectoryIdentity)
            throw new IOException("The original loose-data folder has not been restored.");
        if(journal.Plan.OriginalStateDirectoryIdentity!=null
            &&tree.DirectoryIdentity(".tallalor-install")!=journal.Plan.OriginalStateDirectoryIdentity)
            throw new IOException("The original installer state has not been restored.");
        Checkpoint?.Invoke("rollback-ready",-1);
        foreach(var path in new[]{Uninstaller,journal.Release.Manifest.EntryPoint})
        {
            var index=journal.Plan.Changes.FindIndex(change=>
                change.Path.Equals(path,StringComparison.OrdinalIgnoreCase));
            if(index>=0){RollbackFile(tree,journal,index);
                Checkpoint?.Invoke(path==Uninstaller?"rollback-uninstaller":"rollback-launcher",index);}
        }
        journal.Append("rolledback",-1);
    }
    private static bool Entrypoint(MigrationJournal journal,string path)
        =>path.Equals(Uninstaller,StringComparison.OrdinalIgnoreCase)
            ||path.Equals(journal.Release.Manifest.EntryPoint,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// If a backup exists, or the file was new, an active copy must be the staged file by identity
    /// and hash. That copy moves back to its ready name, which must be free, and the backup then
    /// returns. If no backup exists for a file that existed before, the original must still be in
    /// place and unchanged.
    /// </summary>
    private static void RollbackFile(MigrationTree tree,MigrationJournal journal,int index)
    {var change=journal.Plan.Changes[index];
        var stagedIdentity=journal.StagedIdentity(index);
        var backup=journal.Backup(change.Path);var ready=journal.Ready(change.Path);
        var backupExists=tree.Exists(backup,false);var active=tree.Exists(change.Path,false);
        if(backupExists||change.Before==null)
        {if(active)
            {if(stagedIdentity==null||tree.FileIdentity(change.Path)!=stagedIdentity)
                    throw new IOException("A foreign destination file was preserved during recovery.");
                if(!tree.Matches(change.Path,change.After.Bytes,change.After.Sha256))
                    throw new IOException("A changed active file prevented safe rollback.");
                if(tree.Exists(ready,false))
                    throw new IOException("A recovery staging collision requires review.");
                tree.Move(change.Path,ready,change.After.Sha256,stagedIdentity);}
            if(backupExists)
                tree.Move(backup,change.Path,change.Before!.Sha256,change.Before.Identity);}
        else if(!active||tree.FileIdentity(change.Path)!=change.Before.Identity
                ||!tree.Matches(change.Path,change.Before.Bytes,change.Before.Sha256))
            throw new IOException("An original file changed before rollback.");
    }
    /// <summary>
    /// Moves each remaining backup to Retained/&lt;transaction&gt;/files/&lt;key&gt;.old. It then
    /// deletes ready stages and cached blocks whose hashes match. cleanup is journaled at most
    /// once, so replaying a cleanup does not append it again.
    /// </summary>
    private static void RetainAndClean(MigrationTree tree,MigrationJournal journal)
    {
        foreach(var change in journal.Plan.Changes)
        {
            var backup=journal.Backup(change.Path);
            if(tree.Exists(backup,false))tree.Move(backup,"TallaLorExt/Installer/Retained/"+journal.Plan.TransactionId
                +"/files/"+MigrationJournal.Key(change.Path)+".old",change.Before!.Sha256,change.Before.Identity);
        }
        foreach(var file in journal.Release.Manifest.Files)
        {
            var ready=journal.Ready(file.Path);
            if(tree.Exists(ready,false))tree.DeleteExact(ready,file.Sha256);
        }
        foreach(var block in journal.Release.Manifest.Files.SelectMany(file=>file.Blocks)
            .GroupBy(block=>block.ObjectSha256).Select(group=>group.First()))
        {
            var path="TallaLorExt/Installer/Migration/blocks/"+block.ObjectSha256+".bin";
            if(tree.Exists(path,false))tree.DeleteExact(path,block.ObjectSha256);
        }
        if(journal.LastKind!="cleanup") journal.Append("cleanup",-1);
    }
    /// <summary>Move a completed transaction's private work folder out.
    /// The caller must have closed the journal first.</summary>
    private static void ArchiveWork(MigrationTree tree,string transaction)
    {
        // The work folder is moved by its current identity into Retained/<transaction>/receipt.
        tree.MoveDirectory("TallaLorExt/Installer/Migration",
            "TallaLorExt/Installer/Retained/"+transaction+"/receipt",
            tree.DirectoryIdentity("TallaLorExt/Installer/Migration")!);
    }
    /// <summary>
    /// Matches an Uninstall.exe whose folder is a 32-digit hex GUID, under either &lt;local&gt;\Age
    /// of Ymir Installer\Uninstall or &lt;local&gt;\Packages\&lt;name&gt;\LocalCache\Local\Age of
    /// Ymir Installer\Uninstall. For example, ...\Age of Ymir
    /// Installer\Uninstall\&lt;guid&gt;\Uninstall.exe returns true.
    /// </summary>
    private static bool TemporaryUninstaller(string executable,string local,string physicalLocal)
    {
        if(!Path.GetFileName(executable).Equals("Uninstall.exe",StringComparison.OrdinalIgnoreCase))
            return false;
        var sessionDirectory=Path.GetDirectoryName(executable)!;
        if(!Guid.TryParseExact(Path.GetFileName(sessionDirectory),"N",out _))return false;
        var parent=Path.GetDirectoryName(sessionDirectory)!;
        foreach(var root in new[]{local,physicalLocal})
        {
            if(string.Equals(parent,Path.Combine(root,"Age of Ymir Installer","Uninstall"),
                StringComparison.OrdinalIgnoreCase))return true;
            if(parent.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase))
            {
                var suffix=parent.Substring(root.Length+1).Split('\\');
                if(suffix.Length==6&&suffix[0].Equals("Packages",StringComparison.OrdinalIgnoreCase)
                    &&suffix[1].Length!=0
                    &&suffix[2].Equals("LocalCache",StringComparison.OrdinalIgnoreCase)
                    &&suffix[3].Equals("Local",StringComparison.OrdinalIgnoreCase)
                    &&suffix[4].Equals("Age of Ymir Installer",StringComparison.OrdinalIgnoreCase)
                    &&suffix[5].Equals("Uninstall",StringComparison.OrdinalIgnoreCase))return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Throws MigrationProcessBlockedException when any process runs from the root, from its
    /// physical root, or as a temporary uninstaller. Processes whose names match the listed client
    /// and installer names also block when their handle or path cannot be read, unless they have
    /// exited. Other processes whose path cannot be read are skipped.
    /// </summary>
    private static void NoClientProcesses(string root)
    {
        var local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        using var gameTree=new MigrationTree(root);using var localTree=new MigrationTree(local);
        foreach(var process in Process.GetProcesses())
        using(process)
        {
            string name;try{name=process.ProcessName;}catch(InvalidOperationException){continue;}
            var mutableInstaller=name.StartsWith("TallaLor",StringComparison.OrdinalIgnoreCase)
                ||name.Equals("Age of Ymir",StringComparison.OrdinalIgnoreCase)
                ||name.Equals("Setup",StringComparison.OrdinalIgnoreCase)
                ||name.Equals("OpenSetup",StringComparison.OrdinalIgnoreCase)
                ||name.Equals("Uninstall",StringComparison.OrdinalIgnoreCase);
            var handle=OpenProcess(0x1000,false,process.Id);
            if(handle==IntPtr.Zero)
            {if(!mutableInstaller)continue;try{if(process.HasExited)continue;}catch(InvalidOperationException){continue;}
                throw new MigrationProcessBlockedException();}
            try
            {
                // The buffer holds 32768 characters, and length passes that capacity in.
                var capacity=32768;var path=new StringBuilder(capacity);var length=capacity;
                if(!QueryFullProcessImageName(handle,0,path,ref length))
                {if(!mutableInstaller)continue;throw new MigrationProcessBlockedException();}
                var executable=path.ToString();
                if(executable.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase)
                    ||executable.StartsWith(gameTree.PhysicalRoot+"\\",StringComparison.OrdinalIgnoreCase)
                    ||TemporaryUninstaller(
                        executable,local,localTree.PhysicalRoot))
                    throw new MigrationProcessBlockedException();
            }
            finally{CloseHandle(handle);}
        }
    }
}
