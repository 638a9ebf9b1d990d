/*
 * Exercises InstallerViewModel and RuntimePrerequisiteViewModel with scripted sessions and
 * runtimes, checking state flow, texts, commands, saved preferences and the language catalogs.
 * Model builds a view model whose shortcut and launch callbacks append to shortcuts and launches.
 * Its settings file lives in a fresh temporary folder that is deleted on dispose, and its
 * preferences fix culture en, concurrency 4, a destination path and the shortcut choice. Texts are
 * compared through En, so the assertions follow the English catalog rather than literal strings.
 */
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Desktop;
using TallaLor.Engine.Installation;
using TallaLor.Engine.Windows;
using TallaLor.Installer;

namespace TallaLor.Tests;

public sealed class DesktopTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and settings
    /// files never carry over.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("tallalor-desktop-").FullName;
    readonly List<string> shortcuts = [], launches = [];

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Reads the English catalog directly, independent of any view model's culture.
    /// </summary>
    static string En(string key) => LanguageCatalog.Resources("en")[key];

    /// <summary>
    /// The runtime check defaults to none, so a run goes straight to the session.
    /// </summary>
    InstallerViewModel Model(Func<string, int, IProgress<TransferProgress>, CancellationToken, Task> session, bool shortcut = true, Func<CancellationToken, Task<bool>>? runtime = null) =>
        new(session, root => { shortcuts.Add(root); return Task.CompletedTask; }, launches.Add,
            new UserSettings(Path.Combine(folder, "settings.json")), new Preferences("en", 4, @"C:\Games\Age of Ymir", shortcut),
            new LocalizationService("en"), runtime);

    [Fact]
    public async Task An_install_reports_progress_then_completes_with_shortcut_and_launch()
    {
        var seen = new List<(InstallerState, string, string)>();
        InstallerViewModel model = null!;
        // The session reads the model, hence the declaration above. Each read comes right after a
        // report, to capture the state that report produced.
        model = Model(async (destination, connections, progress, ct) =>
        {
            // The session receives TransferPerformance.DownloadConnections, not the preference
            // value 4, so Run chooses the connection count.
            Assert.Equal((@"C:\Games\Age of Ymir", TransferPerformance.DownloadConnections), (destination, connections));
            progress.Report(new TransferProgress("verify", 0, 10, "a"));
            seen.Add((model.State, model.PercentText, model.Detail));
            // 2,700,000,000 of 7,600,000,000 bytes is 35.526 percent, shown as "35.5%".
            progress.Report(new TransferProgress("download", 2_700_000_000, 7_600_000_000));
            seen.Add((model.State, model.PercentText, model.Detail));
            // "install" is neither a checking nor a download stage, so it maps to Assembling; 3 of
            // 4 gives "75.0%".
            progress.Report(new TransferProgress("install", 3, 4, "a"));
            seen.Add((model.State, model.PercentText, model.Detail));
            await Task.Yield();
        });
        Assert.Equal(En("install"), model.PrimaryText);
        await model.StartAsync();
        Assert.Equal([(InstallerState.Checking, "0.0%", En("Checking")), (InstallerState.Downloading, "35.5%", En("Downloading")), (InstallerState.Assembling, "75.0%", En("Assembling"))], seen);
        Assert.Equal(InstallerState.Completed, model.State);
        Assert.Equal([@"C:\Games\Age of Ymir"], shortcuts);
        Assert.Equal([@"C:\Games\Age of Ymir"], launches);
        // Once Completed, the primary command stays off and only opening the game remains.
        Assert.False(model.PrimaryCommand.CanExecute(null));
        Assert.True(model.OpenGameCommand.CanExecute(null));

        // With the shortcut preference off the run still completes, but nothing is added to
        // shortcuts, which keeps its single entry.
        var quiet = Model((_, _, _, _) => Task.CompletedTask, shortcut: false);
        await quiet.StartAsync();
        Assert.Equal(InstallerState.Completed, quiet.State);
        Assert.Single(shortcuts);
    }

    [Fact]
    public async Task A_failure_shows_its_error_text_and_offers_retry()
    {
        // Each exception type is paired with the catalog key that RunAsync maps it to.
        var errors = new (Exception Error, string Key)[]
        {
            (new InstallerEngineException(ErrorCode.InsufficientSpace), "InsufficientSpace"),
            (new RuntimeSetupException("runtimeCheckFailed"), "runtimeCheckFailed"),
            (new TransferException("ab", new HttpRequestException()), "NetworkFailed"),
            (new UnauthorizedAccessException(), "destinationAccessDenied"),
            (new InvalidOperationException(), "unexpected"),
        };
        foreach (var (error, key) in errors)
        {
            int runs = 0;
            // Only the first run throws, so the second StartAsync shows that retry works and that
            // the error text is cleared.
            var model = Model((_, _, _, _) => ++runs == 1 ? Task.FromException(error) : Task.CompletedTask);
            await model.StartAsync();
            Assert.Equal((InstallerState.Failed, En(key), En("retry")), (model.State, model.ErrorText, model.PrimaryText));
            await model.StartAsync();
            Assert.Equal((InstallerState.Completed, ""), (model.State, model.ErrorText));
        }
    }

    [Fact]
    public async Task Pause_cancels_the_session_and_start_resumes_it()
    {
        var calls = 0;
        var entered = new TaskCompletionSource();
        var model = Model(async (_, _, progress, ct) =>
        {
            // The resumed call returns at once, so the second start completes.
            if (++calls > 1) return;
            // One of two bytes gives "50.0%", which must survive the pause.
            progress.Report(new TransferProgress("download", 1, 2));
            entered.SetResult();
            // Waits until PauseAsync cancels the token; the resulting cancellation turns the run
            // into Paused.
            await Task.Delay(Timeout.Infinite, ct);
        });
        var run = model.StartAsync();
        await entered.Task;
        Assert.True(model.Busy && model.PauseCommand.CanExecute(null));
        // PauseAsync awaits the run, so the state is final once it returns.
        await model.PauseAsync();
        await run;
        Assert.Equal((InstallerState.Paused, En("resume"), "50.0%"), (model.State, model.PrimaryText, model.PercentText));
        await model.StartAsync();
        Assert.Equal((InstallerState.Completed, 2), (model.State, calls));

        // The runtime check declines, so the session must never be reached and the model falls
        // back to Ready.
        var declined = Model((_, _, _, _) => throw new InvalidOperationException("must not run"), runtime: _ => Task.FromResult(false));
        await declined.StartAsync();
        Assert.Equal(InstallerState.Ready, declined.State);
    }

    [Fact]
    public async Task The_language_choice_switches_every_text_and_preferences_round_trip()
    {
        var model = Model((_, _, _, _) => Task.CompletedTask);
        // The underscore form is normalized to the catalog culture "nl".
        model.SelectedCulture = "nl_NL";
        Assert.Equal(("nl", LanguageCatalog.Resources("nl")["install"]), (model.SelectedCulture, model["install"]));
        Assert.NotEqual(En("install"), model["install"]);
        model.Destination = @"D:\Ymir";
        model.CreateShortcut = false;
        await model.SavePreferencesAsync();
        // The saved file keeps the normalized culture together with the new destination and
        // shortcut choice.
        Assert.Equal(new Preferences("nl", 4, @"D:\Ymir", false), new UserSettings(Path.Combine(folder, "settings.json")).Load());

        var broken = Path.Combine(folder, "broken.json");
        // A missing file yields the defaults, and every unreadable file below must yield the same.
        var defaults = new UserSettings(Path.Combine(folder, "missing.json")).Load();
        Assert.Equal((4, @"C:\Games\Age of Ymir", true), (defaults.Concurrency, defaults.Destination, defaults.CreateShortcut));
        // Truncated JSON, a JSON null, an object lacking CreateShortcut and one holding only
        // Concurrency all fall back to the defaults.
        foreach (var content in new[] { "{", "null", "{\"Culture\":\"en\",\"Concurrency\":2,\"Destination\":\"x\"}", "{\"Concurrency\":4}" })
        {
            File.WriteAllText(broken, content);
            Assert.Equal(defaults, new UserSettings(broken).Load());
        }
    }

    /// <summary>Every key the installer, its model and the uninstaller read from a catalog.</summary>
    internal static readonly string[] Keys =
    [
        "title", "install", "resume", "retry", "installing", "pause", "open", "Ready", "Checking", "Downloading", "Assembling", "Pausing", "Paused",
        "Failed", "Completed", "destination", "browse", "done", "language", "installLocation", "location", "minimize", "close", "shortcut",
        "unexpected", "destinationAccessDenied", "audioTitle", "audioAll", "audioBgm", "audioSfx", "audioPosition", "audioVolume", "audioOn",
        "audioOff", "audioMixed", "audioMusicOff", "audioUnavailable", "audioBeforeInteraction", "audioLoading", "audioPlaying", "audioReady",
        "darkMode", "lightMode", "themeManaged", "backgrounds", "backgroundManaged", "backgroundAfternoon", "backgroundEvening", "migrationTitle",
        "migrationDescription", "migrationContinue", "cancel", "openErrorReport", "runtimeDescription", "runtimeInstall", "runtimeContinue",
        "runtimeContinueInstalled", "runtimeDownloading", "runtimeVerifying", "runtimeInstalling", "runtimeRestartRequired", "runtimeInstallFailed",
        "runtimeDownloadFailed", "runtimeUntrusted", "runtimeCheckFailed",
    ];

    [Fact]
    public void Fifteen_languages_hold_every_key_and_cultures_normalize()
    {
        Assert.Equal(15, LanguageCatalog.Languages.Count);
        // Error codes are looked up by their enum names, the same keys RunAsync uses for engine
        // failures.
        var keys = Keys.Concat(Enum.GetNames<ErrorCode>()).ToArray();
        foreach (var language in LanguageCatalog.Languages)
            Assert.All(keys, key => Assert.False(string.IsNullOrWhiteSpace(LanguageCatalog.Resources(language.Culture)[key]), language.Culture + " " + key));
        // Regional variants fall back to their language or to a mapped culture, and case and
        // surrounding spaces are ignored. Unknown or null input becomes "en".
        foreach (var (input, expected) in new[] { ("de-AT", "de"), ("pt_PT", "pt-BR"), ("tl-PH", "fil-PH"), ("FIL-ph", "fil-PH"), ("xx-YY", "en"), (null!, "en"), (" NL ", "nl") })
            Assert.Equal(expected, LanguageCatalog.NormalizeCulture(input));
    }

    /// <summary>
    /// Always reports the runtime as missing and hands installation to the given delegate.
    /// </summary>
    sealed class ScriptedRuntime(Func<IProgress<RuntimeSetupStage>, CancellationToken, Task<RuntimeInstallResult>> install) : IRuntimePrerequisite
    {
        public bool IsInstalled() => false;
        public Task<RuntimeInstallResult> InstallAsync(IProgress<RuntimeSetupStage> progress, CancellationToken ct) => install(progress, ct);
    }

    [Fact]
    public async Task The_prerequisite_dialog_cancels_only_before_installing_and_shows_restart_and_errors()
    {
        var stage = new TaskCompletionSource<IProgress<RuntimeSetupStage>>();
        // The install hands its progress sink out through stage, then waits until it is cancelled.
        var model = new RuntimePrerequisiteViewModel(new ScriptedRuntime(async (progress, ct) =>
        {
            stage.SetResult(progress);
            await Task.Delay(Timeout.Infinite, ct);
            return RuntimeInstallResult.Installed;
        }), new LocalizationService("en"));
        var results = new List<bool>();
        model.Completed += results.Add;
        Assert.Equal((En("runtimeDescription"), En("runtimeInstall")), (model.Message, model.PrimaryText));
        _ = model.StartAsync();
        var progress = await stage.Task;
        progress.Report(RuntimeSetupStage.Verifying);
        // Cancelling is still allowed while verifying.
        Assert.Equal((true, En("runtimeVerifying")), (model.CanCancel, model.Message));
        progress.Report(RuntimeSetupStage.Installing);
        // Once installing has begun, the cancel command is off.
        Assert.False(model.CancelCommand.CanExecute(null));
        progress.Report(RuntimeSetupStage.Downloading);
        // Back at Downloading, cancelling is possible again, and the Completed event reports
        // false.
        await model.CancelAsync();
        Assert.Equal([false], results);

        var restart = new RuntimePrerequisiteViewModel(new ScriptedRuntime((_, _) => Task.FromResult(RuntimeInstallResult.RestartRequired)), new LocalizationService("en"));
        await restart.StartAsync();
        // A restart result shows its message and continue text, turns cancel into close and
        // disables the primary command.
        Assert.Equal((En("runtimeRestartRequired"), En("runtimeContinueInstalled"), En("close"), false), (restart.Message, restart.ContinueText, restart.CancelText, restart.PrimaryCommand.CanExecute(null)));

        var failed = new RuntimePrerequisiteViewModel(new ScriptedRuntime((_, _) => throw new RuntimeSetupException("runtimeUntrusted")), new LocalizationService("en"));
        await failed.StartAsync();
        // A setup exception's key becomes the message, and the primary button offers retry.
        Assert.Equal((En("runtimeUntrusted"), En("retry"), true), (failed.Message, failed.PrimaryText, failed.HasStatus));
    }
}
