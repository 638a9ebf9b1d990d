/*
 * Installs a pinned release into a destination folder in phases, saving an InstallSession after
 * each phase so a later run can resume. Existing files are hashed first, and only blocks of the
 * files that fail that check are downloaded into a block cache under the destination, with a limit
 * on concurrent downloads. The cached blocks are then assembled into files. Each file is
 * checkpointed as it is done, and the whole manifest is checked again at the end. On caller
 * cancellation the session is saved as Paused, on any other failure as Failed, and IO and access
 * errors are mapped to InstallerEngineException codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Windows;
using TallaLor.Installer.Compatibility;
using TallaLor.Installer.Migration;

namespace TallaLor.Engine.Installation;

public sealed class InstallCoordinator
{
    private readonly ReleaseResolver _resolver;
    private readonly SessionStore _sessions;
    private readonly BlockDownloader _downloader;
    private readonly FileAssembler _assembler;
    /// <summary>
    /// Gets the destination and the value true; when it is null, SafeDestination.Open is used with
    /// the same arguments.
    /// </summary>
    private readonly Func<string, bool, IDestinationWriter>? _writerFactory;
    /// <summary>
    /// When this is null, free space is checked with SpacePlanner instead, against the
    /// SafeDestination writer if there is one or else against the destination path.
    /// </summary>
    private readonly Action<string, long>? _checkSpace;

    public InstallCoordinator(ReleaseResolver resolver, SessionStore sessions, BlockDownloader downloader, FileAssembler assembler,
        Func<string, bool, IDestinationWriter>? factory = null, Action<string, long>? checkSpace = null)
    { _resolver = resolver; _sessions = sessions; _downloader = downloader; _assembler = assembler;
        _writerFactory = factory; _checkSpace = checkSpace; }

    public async Task RunFreshAsync(string destination, int concurrency, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        if (concurrency is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(concurrency));
        // The lease stays held for the whole run, because await using disposes it only when the
        // method exits.
        await using var lease=await DestinationLease.AcquireAsync(destination);
        InstallSession? state = null;
        try
        {
        // A saved session is reused as it is; otherwise the release is resolved once and saved at
        // once, so a rerun keeps the same release.
        state = _sessions.Load(destination);
        if (state is null)
        {
            var pinned = await _resolver.ResolveAsync(ct);
            state = new InstallSession(1, Path.GetFullPath(destination), pinned, "Preparing", Array.Empty<string>());
            _sessions.Save(state);
        }
        progress?.Report(new TransferProgress("preparing", 0, 1));
        ct.ThrowIfCancellationRequested();
        using var writer = _writerFactory?.Invoke(destination, true) ?? SafeDestination.Open(destination, true);
        var manifest = state.Release.Manifest;
        var verifiedFiles = await VerifyFiles(manifest, writer, progress, ct);
        var cache = Path.Combine(Path.GetFullPath(destination), ".tallalor-install", "blocks");
        // Only blocks of files that failed verification are needed, and DistinctBy keeps one entry
        // per object hash, so a block shared by two files is fetched once.
        var allBlocks = manifest.Files.Where(f => !verifiedFiles.Contains(f.Path)).SelectMany(f => f.Blocks).DistinctBy(b => b.ObjectSha256).ToArray();
        var verifiedBlocks = new HashSet<string>(StringComparer.Ordinal);
        var partialBytes = new Dictionary<string, long>(StringComparer.Ordinal);
        using (var blockCache = new OwnedDirectory(cache))
        foreach (var b in allBlocks)
        {
            var finalName = b.ObjectSha256 + ".bin"; var partName = b.ObjectSha256 + ".part";
            if (blockCache.Exists(finalName))
            { using (var s=blockCache.Open(finalName,FileMode.Open,FileAccess.Read)) if(s.Length==b.StoredLength && Convert.ToHexString(await SHA256.HashDataAsync(s,ct)).ToLowerInvariant()==b.ObjectSha256) verifiedBlocks.Add(b.ObjectSha256); if(!verifiedBlocks.Contains(b.ObjectSha256)) blockCache.Delete(finalName); }
            // Partial bytes are capped at the stored length, e.g. a 5000-byte .part for a
            // 4096-byte block counts as 4096.
            if(!verifiedBlocks.Contains(b.ObjectSha256) && blockCache.Exists(partName)) { using var s=blockCache.Open(partName,FileMode.Open,FileAccess.Read); partialBytes[b.ObjectSha256]=Math.Min(s.Length,b.StoredLength); }
        }
        // Leftover staging files are deleted, and the path passed on has the ".tallalor-install/"
        // prefix removed, e.g. "staging/x".
        if(writer is SafeDestination safe) foreach(var (path,isDirectory) in safe.Entries()) if(!isDirectory && path.StartsWith(".tallalor-install/staging/",StringComparison.OrdinalIgnoreCase)) safe.DeleteInternal(path.Substring(".tallalor-install/".Length));
        var required=SpacePlanner.RequiredAdditionalBytes(manifest,verifiedBlocks,verifiedFiles,partialBytes);
        if(_checkSpace is not null) _checkSpace(destination,required); else if(writer is SafeDestination sd) SpacePlanner.Check(sd,required); else SpacePlanner.Check(destination,required);
        state=state with { Phase="Downloading", CompletedFiles=verifiedFiles.Order(StringComparer.Ordinal).ToArray()}; _sessions.Save(state);
        // A linked source lets one failed download cancel the others without cancelling the
        // caller's token.
        using var runCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var gate=new SemaphoreSlim(concurrency);
        // Holds bytes done per block: a full StoredLength for verified blocks and the partial
        // count otherwise, so progress starts above zero, e.g. one verified 100-byte block and 30
        // partial bytes of another 100 give 130 of 200.
        var flight=allBlocks.ToDictionary(b=>b.ObjectSha256,b=>verifiedBlocks.Contains(b.ObjectSha256)?b.StoredLength:partialBytes.GetValueOrDefault(b.ObjectSha256)); var total=allBlocks.Sum(b=>(long)b.StoredLength);
        progress?.Report(new TransferProgress("download",flight.Values.Sum(),total));
        ct.ThrowIfCancellationRequested();
        // The gate is awaited before try, so a wait that is cancelled never releases a slot it did
        // not take; the flight updates and sums happen under a lock so concurrent reports see a
        // consistent total.
        var tasks=allBlocks.Where(b=>!verifiedBlocks.Contains(b.ObjectSha256)).Select(async b=>{await gate.WaitAsync(runCancel.Token);try{var p=new DirectProgress<TransferProgress>(v=>{lock(flight){flight[b.ObjectSha256]=v.CompletedBytes;progress?.Report(new TransferProgress("download",flight.Values.Sum(),total,b.ObjectSha256));}});await _downloader.DownloadAsync(b,cache,p,runCancel.Token);lock(flight){flight[b.ObjectSha256]=b.StoredLength;progress?.Report(new TransferProgress("block-ready",flight.Values.Sum(),total,b.ObjectSha256));}}catch{runCancel.Cancel();throw;}finally{gate.Release();}}).ToArray();
        // Caller cancellation surfaces as OperationCanceledException; otherwise the first fault
        // that is not a cancellation is rethrown with its original stack, and NetworkFailed is
        // thrown only when every fault was a cancellation.
        try { await Task.WhenAll(tasks); }
        catch { if(ct.IsCancellationRequested) throw new OperationCanceledException(ct); var first=tasks.Where(t=>t.IsFaulted).SelectMany(t=>t.Exception!.InnerExceptions).FirstOrDefault(e=>e is not OperationCanceledException); if(first is not null) ExceptionDispatchInfo.Capture(first).Throw(); throw new InstallerEngineException(ErrorCode.NetworkFailed); }
        ct.ThrowIfCancellationRequested();
        // The file checkpoint is reset before the Installing phase is saved.
        state=state with { Phase="Installing"}; Runtime.ResetFileCheckpoint(writer); _sessions.Save(state);
        foreach(var d in manifest.Directories) writer.CreateDirectory(d);
        // The starting count includes files that already verified, so install progress matches
        // what is already on disk.
        var completedBytes=manifest.Files.Where(f=>verifiedFiles.Contains(f.Path)).Sum(f=>f.Length); var totalBytes=manifest.Files.Sum(f=>f.Length);
        foreach(var f in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            if(verifiedFiles.Contains(f.Path)) continue;
            progress?.Report(new TransferProgress("install",completedBytes,totalBytes,f.Path));
            // checked makes an overflowing byte total throw instead of wrapping.
            await _assembler.AssembleAsync(f,cache,writer,ct); verifiedFiles.Add(f.Path); completedBytes=checked(completedBytes+f.Length);
            // Saving after each file lets an interrupted run skip the files already assembled.
            state=state with { CompletedFiles=verifiedFiles.Order(StringComparer.Ordinal).ToArray()}; Runtime.SaveFileCheckpoint(_sessions,state,writer);
            progress?.Report(new TransferProgress("install",completedBytes,totalBytes,f.Path));
        }
        // Every file is hashed again; a count short of the manifest's means some file did not
        // verify.
        verifiedFiles=await VerifyFiles(manifest,writer,progress,ct);
        if(verifiedFiles.Count!=manifest.Files.Count) throw new InstallerEngineException(ErrorCode.VerificationFailure);
        ct.ThrowIfCancellationRequested();
        state=state with { Phase="Completed", CompletedFiles=verifiedFiles.Order(StringComparer.Ordinal).ToArray()}; _sessions.Save(state);
        // Cleanup errors are ignored because the session has already been saved as Completed.
        if(writer is SafeDestination done) try { done.CleanupCompletedInstall(); } catch(InstallerEngineException) { }
        progress?.Report(new TransferProgress("completed",totalBytes,totalBytes));
        }
        catch(OperationCanceledException) when (ct.IsCancellationRequested) { if(state is not null && state.Phase!="Completed") TrySave(state with{Phase="Paused"}); throw; }
        catch(Exception ex) { if(state is not null && state.Phase!="Completed") TrySave(state with{Phase="Failed"}); if(ex is InstallerEngineException) throw;
            // Win32 codes 39 and 112 in the low 16 bits of the HResult both mean the disk is full,
            // so they map to InsufficientSpace. Any other IOException maps to DestinationFailure.
            if(ex is IOException io){int code=io.HResult&0xffff; throw new InstallerEngineException(code is 39 or 112?ErrorCode.InsufficientSpace:ErrorCode.DestinationFailure,innerException:ex);}                 if(ex is UnauthorizedAccessException) throw new InstallerEngineException(ErrorCode.DestinationFailure,innerException:ex); throw; }
    }
    /// <summary>
    /// Only IO, access and engine errors are swallowed, so the exception that triggered the save is
    /// still the one that propagates.
    /// </summary>
    private void TrySave(InstallSession state){ try{_sessions.Save(state);}catch(Exception ex) when(ex is IOException or InstallerEngineException or UnauthorizedAccessException) {} }
    /// <summary>
    /// Calls the action at once on the reporting thread, unlike Progress&lt;T&gt;, which posts to a
    /// captured context, so the counts in flight are read while the lock is held.
    /// </summary>
    private sealed class DirectProgress<T>(Action<T> action):IProgress<T>{public void Report(T value)=>action(value);}
    /// <summary>
    /// A file that is missing, or whose length or hash doesn't match, is just left out of the set.
    /// Only other read or access errors throw.
    /// </summary>
    private static async Task<HashSet<string>> VerifyFiles(ReleaseManifest manifest,IDestinationWriter writer,IProgress<TransferProgress>? progress,CancellationToken ct){var verified=new HashSet<string>(StringComparer.Ordinal);foreach(var f in manifest.Files){ct.ThrowIfCancellationRequested();progress?.Report(new TransferProgress("verify",0,f.Length,f.Path));
        // A length mismatch skips the file before any hashing; otherwise the file is read in
        // CopyBufferSize chunks and hashed incrementally, with progress reported after each chunk.
        try{using var stream=writer.OpenRead(f.Path);if(stream.Length!=f.Length)continue;using var sha=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var b=new byte[Cryptography.CopyBufferSize];long done=0;while(true){var n=await stream.ReadAsync(b,0,b.Length,ct);if(n==0)break;sha.AppendData(b,0,n);done+=n;progress?.Report(new TransferProgress("verify",done,f.Length,f.Path));}
        // Native codes 2 and 3 are the Win32 file-not-found and path-not-found errors, so they
        // count as a missing file; a checksum mismatch becomes VerificationFailure, and other IO
        // or access errors become DestinationFailure.
        if(Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant()==f.Sha256)verified.Add(f.Path);}catch(InstallerEngineException ex) when(ex.InnerException is System.ComponentModel.Win32Exception{NativeErrorCode:2 or 3}){}catch(ChecksumMismatchException ex){throw new InstallerEngineException(ErrorCode.VerificationFailure,innerException:ex);}catch(IOException ex){throw new InstallerEngineException(ErrorCode.DestinationFailure,innerException:ex);}catch(UnauthorizedAccessException ex){throw new InstallerEngineException(ErrorCode.DestinationFailure,innerException:ex);}}
        return verified;
    }
    /// <summary>
    /// MigrationEntry.Run gets RunFreshAsync as a delegate, together with the shared resolver,
    /// downloader and assembler.
    /// </summary>
    public Task RunAsync(string destination,int concurrency,IProgress<TransferProgress>? progress,CancellationToken ct)=>MigrationEntry.Run(_resolver,_downloader,_assembler,RunFreshAsync,destination,concurrency,progress,ct);
}
