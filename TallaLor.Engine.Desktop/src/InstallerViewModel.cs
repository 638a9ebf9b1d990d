/*
 * Drives the installer window. StartAsync runs an optional runtime check and then the download
 * session through TransferPerformance.Run, and PauseAsync cancels that run and waits for it to
 * settle. Engine progress arrives through SessionProgress. Report maps it onto InstallerState, a
 * percentage and a sampled download rate. Every change goes through Changed, which refreshes all
 * bindings and the enabled state of the three commands. State, the cancellation source and the
 * active task are shared by these paths, and SessionProgress posts reports back to the thread that
 * started the run. Preferences are read once in the constructor and written back by
 * SavePreferencesAsync.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Installation;
using TallaLor.Engine.Windows;
using TallaLor.Installer;

namespace TallaLor.Engine.Desktop;

/// <summary>
/// The installer window's data context. The branding, diagnostics and uninstaller parts reach the
/// private fields settings and errorKey and the method Changed by name, so those names are fixed.
/// </summary>
public sealed class InstallerViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Session entry point, given the destination, a connection count, a progress sink and a token;
    /// RunAsync never calls it directly but hands it to TransferPerformance.Run.
    /// </summary>
    private readonly Func<string, int, IProgress<TransferProgress>, CancellationToken, Task> runSession;
    private readonly Func<string, Task> createShortcut;
    private readonly Action<string> launch;
    private readonly UserSettings settings;
    private readonly LocalizationService locale;
    /// <summary>
    /// Optional prerequisite step. A false result ends the run and restores the state from before
    /// it, without touching errorKey.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>>? ensureRuntime;
    private readonly int concurrency;
    /// <summary>
    /// Catalog key of the last error, shown through ErrorText. It is cleared only after the runtime
    /// check has passed, so a declined check keeps the previous message.
    /// </summary>
    private string? errorKey;
    /// <summary>
    /// A new source is made for each run. PauseAsync cancels it, and RunAsync treats a cancellation
    /// as a pause only when it comes from this token.
    /// </summary>
    private CancellationTokenSource? cancel;
    /// <summary>
    /// The current run, returned to repeat StartAsync calls and awaited by PauseAsync.
    /// </summary>
    private Task active = Task.CompletedTask;
    private double percent;
    /// <summary>
    /// Bytes per second over the last full sample window, reset at each run so an old rate is not
    /// shown.
    /// </summary>
    private double speed;
    /// <summary>
    /// Completed bytes and Stopwatch timestamp at the start of the open sample window; a sampleTime
    /// of zero means no window is open.
    /// </summary>
    private long sampleBytes;
    private long sampleTime;
    private string destination;
    private bool shortcut;

    public InstallerViewModel(Func<string, int, IProgress<TransferProgress>, CancellationToken, Task> runSession,
        Func<string, Task> createShortcut, Action<string> launch, UserSettings settings, Preferences preferences,
        LocalizationService locale, Func<CancellationToken, Task<bool>>? ensureRuntime)
    {
        this.runSession = runSession;
        this.createShortcut = createShortcut;
        this.launch = launch;
        this.settings = settings;
        this.locale = locale;
        this.ensureRuntime = ensureRuntime;
        concurrency = preferences.Concurrency;
        destination = preferences.Destination;
        shortcut = preferences.CreateShortcut;
        // The culture is set before any binding reads text, so the first render already uses the
        // saved language.
        locale.Culture = LanguageCatalog.NormalizeCulture(preferences.Culture);
        // Enabled whenever nothing runs and the install has not finished, so the same command
        // starts, resumes or retries.
        PrimaryCommand = new AsyncCommand(StartAsync, () => !Busy && State != InstallerState.Completed);
        // Off during Pausing, so a second pause cannot be requested while the first one settles.
        PauseCommand = new AsyncCommand(PauseAsync, () => State is InstallerState.Checking or InstallerState.Downloading or InstallerState.Assembling);
        OpenGameCommand = new AsyncCommand(() =>
        {
            Launch();
            return Task.CompletedTask;
        }, () => State == InstallerState.Completed);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => locale.Text(key);
    public InstallerState State { get; private set; }
    /// <summary>
    /// Pausing counts as busy, so StartAsync cannot begin a new run until the cancelled one has
    /// ended.
    /// </summary>
    public bool Busy => State is InstallerState.Checking or InstallerState.Downloading or InstallerState.Assembling or InstallerState.Pausing;

    public string SelectedCulture
    {
        get => locale.Culture;
        set
        {
            // Every [key] binding re-reads on the change, so the whole window switches at once.
            locale.Culture = LanguageCatalog.NormalizeCulture(value);
            Changed();
        }
    }

    public string Destination
    {
        get => destination;
        set
        {
            destination = value;
            Changed();
        }
    }

    public bool CreateShortcut
    {
        get => shortcut;
        set
        {
            shortcut = value;
            Changed();
        }
    }

    public double Progress => percent;
    /// <summary>
    /// Formatting uses the invariant culture whatever language is chosen; 2.7 GB of 7.6 GB gives
    /// 35.526 and shows as "35.5%".
    /// </summary>
    public string PercentText => State is InstallerState.Ready ? "" : percent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// speed is in bytes per second, so 25,000,000 shows as "25.0 MB/s". The text stays hidden
    /// outside Downloading and before the first sample window closes.
    /// </summary>
    public string SpeedText => State == InstallerState.Downloading && speed > 0 ? (speed / 1_000_000).ToString("0.0", CultureInfo.InvariantCulture) + " MB/s" : "";
    /// <summary>
    /// The state's enum name doubles as its catalog key, such as "Checking".
    /// </summary>
    public string Detail => this[State.ToString()];
    public string ErrorText => errorKey is null ? "" : this[errorKey];
    /// <summary>
    /// Completed reuses its state key, while every running state, Pausing included, reads
    /// "installing".
    /// </summary>
    public string PrimaryText => this[State switch
    {
        InstallerState.Ready => "install",
        InstallerState.Paused => "resume",
        InstallerState.Failed => "retry",
        InstallerState.Completed => "Completed",
        _ => "installing"
    }];

    public AsyncCommand PrimaryCommand { get; }
    public AsyncCommand PauseCommand { get; }
    public AsyncCommand OpenGameCommand { get; }

    /// <summary>Starts, resumes or retries the session; a repeat call while it runs returns the running task.</summary>
    public Task StartAsync()
    {
        if (Busy || State == InstallerState.Completed) return active;
        active = RunAsync();
        return active;
    }

    private async Task RunAsync()
    {
        // Kept so that a declined runtime check can return to Ready, Paused or Failed as before.
        var previous = State;
        cancel?.Dispose();
        cancel = new CancellationTokenSource();
        var token = cancel.Token;
        // Clearing speed and sampleTime makes the rate start afresh after a pause instead of
        // spanning the idle gap.
        speed = 0;
        sampleTime = 0;
        State = InstallerState.Checking;
        Changed();
        try
        {
            if (ensureRuntime is not null && !await ensureRuntime(token))
            {
                State = previous;
                return;
            }
            errorKey = null;
            // SynchronizationContext.Current is read here, on the caller's thread, so later
            // reports are posted back to that thread.
            await TransferPerformance.Run(runSession, Destination, concurrency, new SessionProgress(Report, SynchronizationContext.Current), token);
            percent = 100;
            State = InstallerState.Completed;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            State = InstallerState.Paused;
            return;
        }
        catch (Exception exception)
        {
            // The report is captured while State still names the stage that failed.
            InstallerSupport.CaptureFailure(exception, this);
            // Known failures map to catalog keys; an engine error code's name is its own key, as
            // in "InsufficientSpace".
            errorKey = exception switch
            {
                InstallerEngineException engine => engine.Code.ToString(),
                RuntimeSetupException runtime => runtime.MessageKey,
                TransferException => nameof(ErrorCode.NetworkFailed),
                UnauthorizedAccessException => "destinationAccessDenied",
                _ => "unexpected"
            };
            State = InstallerState.Failed;
            return;
        }
        finally { Changed(); }
        // Shortcut and launch run only after a completed session. A failure here keeps State at
        // Completed and only shows the "unexpected" text.
        try
        {
            if (CreateShortcut) await createShortcut(Destination);
            if (Branding.ShouldOpenLauncher()) launch(Destination);
        }
        catch (Exception) { errorKey = "unexpected"; }
        Changed();
    }

    private void Launch()
    {
        try { launch(Destination); }
        catch (Exception) { errorKey = "unexpected"; }
        Changed();
    }

    /// <summary>Cancels a running session and waits until it has saved its Paused state.</summary>
    public async Task PauseAsync()
    {
        // Returns at once when nothing runs, so it can be called from any state.
        if (!Busy || cancel is null) return;
        // Pausing makes Report drop further progress, so the state cannot jump back to Downloading
        // before the run reaches its catch.
        State = InstallerState.Pausing;
        Changed();
        cancel.Cancel();
        // Awaiting the run means that on return the caller sees Paused, or Completed or Failed if
        // the session ended another way first.
        await active;
    }

    public Task SavePreferencesAsync()
    {
        var value = new Preferences(SelectedCulture, concurrency, Destination, CreateShortcut);
        // The Preferences value is built on the caller's thread; only the write runs on the thread
        // pool.
        return Task.Run(() => settings.Save(value));
    }

    private void Report(TransferProgress progress)
    {
        // Reports that arrive after the run has ended, or while pausing, are dropped.
        if (!Busy || State == InstallerState.Pausing) return;
        State = progress.Stage switch
        {
            "preparing" or "verify" => InstallerState.Checking,
            "download" or "block-ready" => InstallerState.Downloading,
            _ => InstallerState.Assembling
        };
        // A zero total reads as 0 percent rather than dividing by zero.
        percent = progress.TotalBytes > 0 ? 100d * progress.CompletedBytes / progress.TotalBytes : 0;
        // The rate is measured over at least a second of download reports, so it stays steady.
        long now = Stopwatch.GetTimestamp();
        // A non-download report closes the window and the first download report opens it. A later
        // report at least Stopwatch.Frequency ticks on sets the rate and opens a new window:
        // 50,000,000 bytes over two seconds gives 25,000,000 bytes per second.
        if (State != InstallerState.Downloading) sampleTime = 0;
        else if (sampleTime == 0) (sampleBytes, sampleTime) = (progress.CompletedBytes, now);
        else if (now - sampleTime >= Stopwatch.Frequency)
        {
            speed = (progress.CompletedBytes - sampleBytes) * (double)Stopwatch.Frequency / (now - sampleTime);
            (sampleBytes, sampleTime) = (progress.CompletedBytes, now);
        }
        Changed();
    }

    private void Changed()
    {
        // An empty property name tells bindings that every property, the indexer included, may
        // have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        // Every command's enabled state depends on State, so all three are refreshed with each
        // change.
        PrimaryCommand.RaiseCanExecuteChanged();
        PauseCommand.RaiseCanExecuteChanged();
        OpenGameCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Engine reports arrive on worker threads and are posted to the window's thread.</summary>
    private sealed class SessionProgress(Action<TransferProgress> update, SynchronizationContext? context) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value)
        {
            // Calls straight through when there is no context or the caller is already on it.
            // Reports then stay in order, and the caller sees the new state as soon as Report
            // returns.
            if (context == null || SynchronizationContext.Current == context) update(value);
            else context.Post(_ => update(value), null);
        }
    }
}
