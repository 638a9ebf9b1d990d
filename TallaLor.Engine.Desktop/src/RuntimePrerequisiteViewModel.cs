/*
 * Drives a dialog that installs a runtime prerequisite, continues without it or cancels, and
 * reports one outcome through Completed. StartAsync launches RunAsync, which awaits the service
 * and feeds stage updates back through a progress object tied to the starting thread's
 * synchronization context. Busy, stage, errorKey, RestartRequired and completed are the state that
 * every text and command predicate reads. Each change to that state goes through Changed, which
 * refreshes bindings and command availability.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TallaLor.Engine.Windows;

namespace TallaLor.Engine.Desktop;

public sealed class RuntimePrerequisiteViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IRuntimePrerequisite service;
    private readonly LocalizationService locale;
    private CancellationTokenSource? cancel;
    private RuntimeSetupStage stage;
    private string? errorKey;
    private bool completed;
    private Task active = Task.CompletedTask;

    public RuntimePrerequisiteViewModel(IRuntimePrerequisite service, LocalizationService locale,
        string? initialError = null)
    {
        this.service = service;
        this.locale = locale;
        errorKey = initialError;
        PrimaryCommand = new AsyncCommand(StartAsync, () => !Busy && !RestartRequired && !completed);
        ContinueCommand = new AsyncCommand(() =>
        {
            ContinueWithoutInstalling();
            return Task.CompletedTask;
        }, () => !Busy && !completed);
        CancelCommand = new AsyncCommand(CancelAsync, () => CanCancel && !completed);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<bool>? Completed;

    public bool Busy { get; private set; }
    /// <summary>
    /// Cancel is blocked only while busy in the Installing stage; downloading and verifying can
    /// still be cancelled.
    /// </summary>
    public bool CanCancel => !Busy ||
                             stage != RuntimeSetupStage.Installing;

    public bool RestartRequired { get; private set; }
    public bool HasStatus => Busy || RestartRequired || errorKey != null;
    public bool ShowInstall => !RestartRequired;
    public string this[string key] => locale.Text(key);

    /// <summary>
    /// Precedence: restart notice, then any error, then the current stage while busy, else the
    /// description.
    /// </summary>
    public string Message => locale.Text(RestartRequired
        ? "runtimeRestartRequired"
        : errorKey ?? (Busy
            ? stage switch
            {
                RuntimeSetupStage.Downloading => "runtimeDownloading",
                RuntimeSetupStage.Verifying => "runtimeVerifying",
                _ => "runtimeInstalling"
            }
            : "runtimeDescription"));

    public string PrimaryText => locale.Text(errorKey == null ? "runtimeInstall" : "retry");
    public string ContinueText => locale.Text(RestartRequired ? "runtimeContinueInstalled" : "runtimeContinue");
    public string CancelText => locale.Text(RestartRequired ? "close" : "cancel");
    public AsyncCommand PrimaryCommand { get; }
    public AsyncCommand ContinueCommand { get; }
    public AsyncCommand CancelCommand { get; }

    public Task StartAsync()
    {
        // A repeat call returns the running or last task instead of starting a second install.
        if (Busy || RestartRequired || completed) return active;
        cancel?.Dispose();
        cancel = new CancellationTokenSource();
        Busy = true;
        stage = RuntimeSetupStage.Downloading;
        errorKey = null;
        Changed();
        active = RunAsync(cancel.Token);
        return active;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // The progress object captures the context of the thread that calls StartAsync, so stage
        // changes and Changed run there.
        var progress = new StageProgress(value =>
        {
            stage = value;
            Changed();
        }, SynchronizationContext.Current);
        // Null means the dialog stays open: restart required, or an error shown with a retry
        // button.
        bool? result = null;
        try
        {
            var install = await service.InstallAsync(progress, ct);
            if (install == RuntimeInstallResult.RestartRequired) RestartRequired = true;
            else result = install == RuntimeInstallResult.Installed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter means only cancellation of this token counts as a cancel; any other
            // OperationCanceledException falls to the generic failure.
            result = false;
        }
        catch (RuntimeSetupException exception)
        {
            errorKey = exception.MessageKey;
        }
        catch (Exception)
        {
            errorKey = "runtimeInstallFailed";
        }
        finally
        {
            Busy = false;
            Changed();
        }

        // This runs after finally, so Busy is already false when Completed fires; any
        // non-Installed result completes with false.
        if (result is { } value) Complete(value);
    }

    public void ContinueWithoutInstalling()
    {
        if (!Busy) Complete(true);
    }

    public async Task CancelAsync()
    {
        if (!CanCancel || completed) return;
        cancel?.Cancel();
        // Waiting lets the install wind down before completing with false; if RunAsync already
        // completed, Complete does nothing.
        await active;
        Complete(false);
    }

    private void Complete(bool value)
    {
        // Completion is one-shot, so later cancels or continues cannot raise Completed again.
        if (completed) return;
        completed = true;
        Changed();
        Completed?.Invoke(value);
    }

    private void Changed()
    {
        // An empty property name tells bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        PrimaryCommand.RaiseCanExecuteChanged();
        ContinueCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
    }

    public void Dispose() { cancel?.Dispose(); }

    private sealed class StageProgress(Action<RuntimeSetupStage> update, SynchronizationContext? context) : IProgress<RuntimeSetupStage>
    {
        public void Report(RuntimeSetupStage value)
        {
            // Send blocks until the update has run on the captured context.
            if (context == null || SynchronizationContext.Current == context) update(value);
            else context.Send(_ => update(value), null);
        }
    }
}
