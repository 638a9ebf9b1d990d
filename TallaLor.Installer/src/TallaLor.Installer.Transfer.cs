/*
 * Runs an installer transfer with eight connections instead of the four its caller was configured
 * for, and throttles its progress. A report is forwarded at once when a stage begins, otherwise at
 * most once per tenth of a second. The newest held value is flushed when the transfer ends.
 */
namespace TallaLor.Installer;

using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

public static class TransferPerformance
{
    public const int DownloadConnections = 8;

    public static async Task Run<T>(Func<string, int, IProgress<T>?, CancellationToken, Task> run, string destination, int originalConnections, IProgress<T>? progress, CancellationToken cancellation)
    {
        if (originalConnections != 4) throw new InvalidOperationException("Unexpected installer transfer configuration.");
        var gate = progress == null ? null : new ProgressGate<T>(progress);
        try
        {
            await run(destination, DownloadConnections, gate, cancellation).ConfigureAwait(false);
        }
        catch
        {
            try
            {
                // Errors from Flush are swallowed so that the transfer's own exception is the one
                // rethrown.
                gate?.Flush();
            }
            catch
            {
            }
            throw;
        }
        gate?.Flush();
    }

    private sealed class ProgressGate<T>(IProgress<T> target) : IProgress<T>
    {
        private static readonly PropertyInfo StageProperty = typeof(T).GetProperty("Stage")
            ?? throw new InvalidOperationException("Installer progress stage is missing.");
        private string? stage;
        private long lastSent;
        private T pending = default!;
        private bool hasPending;
        private bool sent;
        private readonly object sync = new();

        public void Report(T value)
        {
            var currentStage = (string)StageProperty.GetValue(value)!;
            lock (sync)
            {
                var now = Stopwatch.GetTimestamp();
                // On a stage change, the held value of the old stage is sent first, so that
                // stage's last report is not lost.
                if (this.sent && !string.Equals(this.stage, currentStage, StringComparison.Ordinal)) SendPending();

                this.pending = value;
                this.hasPending = true;
                // For example, same-stage reports at 0, 40, 80 and 120 ms send only 0 and 120,
                // because each held value is replaced by the next.
                if (!this.sent || !string.Equals(this.stage, currentStage, StringComparison.Ordinal)
                    || now - this.lastSent >= Stopwatch.Frequency / 10)
                {
                    this.stage = currentStage;
                    SendPending();
                    this.lastSent = now;
                    this.sent = true;
                }
            }
        }

        public void Flush()
        {
            lock (sync) SendPending();
        }

        private void SendPending()
        {
            if (!this.hasPending) return;
            this.hasPending = false;
            target.Report(pending);
            pending = default!;
        }
    }
}
