/*
 * Holds a machine-wide named mutex, derived from the destination's canonical root, for as long as
 * the lease lives. A dedicated thread owns it because a mutex must be released by its owning
 * thread. The thread signals ready once it owns the mutex, blocks until release is set, then
 * signals stopped. DisposeAsync sets release and awaits stopped.
 */
using System.Security.Cryptography;
using System.Text;
using TallaLor.Engine.Core.Protocol;

namespace TallaLor.Engine.Windows;

public sealed class DestinationLease : IAsyncDisposable
{
    readonly NativeTree tree;
    readonly ManualResetEventSlim release = new();
    readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

    DestinationLease(NativeTree tree) { this.tree = tree; }

    public static async Task<DestinationLease> AcquireAsync(string destination)
    {
        SafeDestination.ValidateRoot(destination);
        var lease = new DestinationLease(new NativeTree(destination));
        // Upper-casing before hashing makes roots that differ only in letter case share one mutex.
        string name = @"Global\TallaLor.Installer." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lease.tree.CanonicalRoot.ToUpperInvariant())));
        var thread = new Thread(() =>
        {
            bool acquired = false;
            try
            {
                using var mutex = new Mutex(false, name);
                try { acquired = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) throw new InstallerEngineException(ErrorCode.InstallLocked);
                lease.ready.TrySetResult();
                lease.release.Wait();
                if (acquired) { mutex.ReleaseMutex(); acquired = false; }
            }
            catch (Exception ex) { lease.ready.TrySetException(ex is UnauthorizedAccessException ? new InstallerEngineException(ErrorCode.AccessDenied, innerException: ex) : ex); }
            finally { lease.stopped.TrySetResult(); }
        }) { IsBackground = true, Name = "Age of Ymir destination mutex" };
        thread.Start();
        try
        {
            await lease.ready.Task;
            return lease;
        }
        catch
        {
            // On failure, wait for the thread to exit before disposing what it uses.
            await lease.stopped.Task;
            lease.tree.Dispose();
            lease.release.Dispose();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        release.Set();
        await stopped.Task;
        release.Dispose();
        tree.Dispose();
    }
}
