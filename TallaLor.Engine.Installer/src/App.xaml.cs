/*
 * Starts the installer process by loading saved preferences, applying any culture override from
 * the command line, and building the release resolver, block downloader, assembler and session
 * store around one shared HttpClient. These are wired into an InstallCoordinator whose RunAsync
 * becomes the model's install callback. Normal runs just show the window. With --render-preview,
 * the same window is driven into a requested state, laid out off-screen, rendered to a PNG at the
 * given path, and the application shuts down. Preview runs use a temporary preferences file and a
 * scripted runtime prerequisite.
 */
namespace TallaLor.Engine.Installer;

using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Desktop;
using TallaLor.Engine.Installation;
using TallaLor.Engine.Windows;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

/// <summary>Owns the desktop process: shared networking, preferences, the installer model, and window lifetime.</summary>
public partial class App : Application
{
    /// <summary>
    /// Kept as a field so OnExit can dispose the one client shared by the resolver, downloader and
    /// runtime service.
    /// </summary>
    private HttpClient? client;

    /// <summary>Starts every dependency immediately and only then constructs the window.</summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // --render-preview needs a following argument, the PNG output path; when it is the last
        // argument, renderPreview stays false and a normal window opens.
        int preview = Array.IndexOf(e.Args, "--render-preview");
        bool renderPreview = preview >= 0 && preview + 1 < e.Args.Length;
        int previewState = Array.IndexOf(e.Args, "--preview-state");
        // The state defaults to "ready", which matches none of the scripted branches below, so the
        // window renders idle; for example "--preview-state paused" drives a download and then
        // pauses it.
        string state = previewState >= 0 && previewState + 1 < e.Args.Length ? e.Args[previewState + 1] : "ready";
        var settings = new UserSettings();
        // Loading runs on the thread pool so file reading stays off the UI thread.
        Preferences preferences = await Task.Run(settings.Load);
        int culture = Array.IndexOf(e.Args, "--culture");
        if (culture >= 0 && culture + 1 < e.Args.Length)
        {
            // The with-expression yields a copy of the record with the new culture, which the
            // localization service below is built from.
            preferences = preferences with { Culture = e.Args[culture + 1] };
        }
        var locale = new LocalizationService(preferences.Culture);
        this.client = HttpTransport.Create();
        var releaseSource = new Uri("https://dl.game-publisher.example/installer/");
        // The bytes read from the embedded resource are passed to both release resolution and the
        // session store.
        var anchor = Array.Empty<byte>();
        using (Stream? resource = typeof(App).Assembly.GetManifestResourceStream("TallaLor.Engine.Installer.Assets.publisher-public.der"))
        {
            if (resource is not null)
            {
                using var image = new MemoryStream();
                await resource.CopyToAsync(image);
                anchor = image.ToArray();
            }
        }

        var resolver = new ReleaseResolver(this.client, releaseSource, anchor);
        var blocks = new BlockDownloader(this.client, releaseSource);
        var assembler = new FileAssembler();
        var sessions = new SessionStore(anchor);
        // Preview transfer states below replace this coordinator callback with a scripted session.
        Func<string, int, IProgress<TransferProgress>, CancellationToken, Task> runSession =
            new InstallCoordinator(resolver, sessions, blocks, assembler).RunAsync;
        var previewEntered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The scripted session reports 2,700,000,000 of 7,600,000,000, waits 2.1 s, reports
        // 2,732,000,000 and signals previewEntered. Then "completed" returns, "failed" throws
        // NetworkFailed, and "downloading" and "paused" wait until the token is cancelled.
        if (renderPreview && state is "downloading" or "paused" or "completed" or "failed")
        {
            runSession = async (_, _, progress, ct) =>
            {
                progress.Report(new TransferProgress("download", 2_700_000_000, 7_600_000_000, null));
                await Task.Delay(2100, ct);
                progress.Report(new TransferProgress("download", 2_732_000_000, 7_600_000_000, null));
                previewEntered.TrySetResult();
                if (state == "completed")
                {
                    return;
                }
                if (state == "failed")
                {
                    throw new InstallerEngineException(ErrorCode.NetworkFailed);
                }
                await Task.Delay(Timeout.Infinite, ct);
            };
        }
        // A unique temporary path keeps preview runs away from the user's saved preferences; the
        // file is deleted at the end if it was created.
        string previewPreferences = Path.Combine(Path.GetTempPath(), $"TallaLor-preview-{Guid.NewGuid():N}.json");
        // Declared before the model so the runtime callback can capture it, and assigned once the
        // model exists.
        MainWindow? window = null;
        var model = new InstallerViewModel(
            runSession,
            root => Task.Run(() => ShortcutService.Create(root, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Age of Ymir.lnk"))),
            root => TallaLor.Installer.LauncherHandoff.ConfirmStarted(Process.Start(new ProcessStartInfo(Path.Combine(root, "TallaLor Launcher.exe")) { WorkingDirectory = root, UseShellExecute = true })),
            renderPreview ? new UserSettings(previewPreferences) : settings,
            preferences,
            locale,
            renderPreview ? null : cancellation =>
            {
                // Completes with true at once when the runtime is present, otherwise with the
                // prerequisite dialog's result; preview runs pass null instead of this callback,
                // so no runtime check happens.
                var runtime = new VisualCppRuntimeService(this.client);
                // The dialog is shown only when the runtime is missing, or with the error when the
                // check itself failed.
                string? checkFailed = null;
                try { if (runtime.IsInstalled()) return Task.FromResult(true); }
                catch (RuntimeSetupException exception) { checkFailed = exception.MessageKey; }
                // The window variable is assigned before StartAsync can reach this callback, so
                // the null-forgiving access holds in normal startup. The installer window owns the
                // dialog, so the theme styles it when it loads.
                return window!.Dispatcher.InvokeAsync(() => new RuntimePrerequisiteWindow(new RuntimePrerequisiteViewModel(runtime, locale, checkFailed)) { Owner = window }.ShowDialog().GetValueOrDefault()).Task;
            });
        window = new MainWindow(model);
        if (renderPreview)
        {
            // Keeps preview runs from writing a shortcut onto the real desktop. It is set after the
            // window, whose branding seeds the choice on a first run.
            model.CreateShortcut = false;
        }
        this.MainWindow = window;
        if (!renderPreview)
        {
            // Normal runs end here; everything below is the preview capture path.
            window.Show();
            return;
        }
        if (renderPreview && state is "downloading" or "paused" or "completed" or "failed")
        {
            Task installation = model.StartAsync();
            // Waits for the scripted session's second report, but at most 10 seconds, so a preview
            // cannot stall here if the session never reaches it.
            await Task.WhenAny(previewEntered.Task, Task.Delay(TimeSpan.FromSeconds(10)));
            if (state == "paused")
            {
                await model.PauseAsync();
            }
            else if (state is "completed" or "failed")
            {
                // Awaiting lets "completed" settle and "failed" surface its NetworkFailed
                // through the model before the capture.
                await installation;
            }
        }
        if (state is "language" or "location")
        {
            // Opens the named settings overlay over the disabled main surface.
            window.ShowSettings(state);
        }
        // The window is never shown in preview, so layout is forced by hand before rendering.
        window.Measure(new Size(window.Width, window.Height));
        window.Arrange(new Rect(0, 0, window.Width, window.Height));
        window.UpdateLayout();
        RuntimePrerequisiteViewModel? previewRuntime = null;
        FrameworkElement renderTarget = (FrameworkElement)window.Content;
        int renderWidth = (int)window.Width;
        int renderHeight = (int)window.Height;
        // Any state starting with "runtime" renders the prerequisite dialog's content instead of
        // the main window; plain "runtime" shows it before any install step is started.
        if (state.StartsWith("runtime", StringComparison.Ordinal))
        {
            previewRuntime = new RuntimePrerequisiteViewModel(new PreviewRuntime(state), locale);
            var runtimeWindow = new RuntimePrerequisiteWindow(previewRuntime);
            if (state != "runtime")
            {
                // Started without awaiting, because PreviewRuntime either finishes at once or
                // waits until cancelled, and awaiting could then never return.
                previewRuntime.StartAsync();
            }
            renderTarget = (FrameworkElement)runtimeWindow.Content;
            renderWidth = 374;
            // The content is capped 40 below the dialog's MaxHeight but never under 360 (a
            // MaxHeight of 640 gives 600), then measured with unbounded height so the bitmap takes
            // its natural height, rounded up.
            renderTarget.MaxHeight = Math.Max(360, runtimeWindow.MaxHeight - 40);
            renderTarget.Measure(new Size(renderWidth, double.PositiveInfinity));
            renderHeight = (int)Math.Ceiling(renderTarget.DesiredSize.Height);
        }
        renderTarget.Measure(new Size(renderWidth, renderHeight));
        renderTarget.Arrange(new Rect(0, 0, renderWidth, renderHeight));
        renderTarget.UpdateLayout();
        // At 96 DPI one bitmap pixel equals one device-independent unit, so the PNG is exactly
        // renderWidth by renderHeight.
        var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(renderWidth, renderHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rendered.Render(renderTarget);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
        // The output path is the argument that follows --render-preview.
        await using (FileStream output = File.Create(e.Args[preview + 1]))
        {
            encoder.Save(output);
        }
        // The runtime preview model is disposed and the install model paused before the temporary
        // preferences file is removed and the app shuts down.
        previewRuntime?.Dispose();
        await model.PauseAsync();
        if (File.Exists(previewPreferences))
        {
            File.Delete(previewPreferences);
        }
        Shutdown();
    }

    /// <summary>Disposes only resources owned by the shared desktop process.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // The client is null if the app exits before OnStartup created it.
        this.client?.Dispose();
        base.OnExit(e);
    }

    [System.STAThread]
    public static void Main()
    {
        // When the packaged-runtime check returns true, Main returns without running the
        // application.
        if (TallaLor.Installer.Compatibility.Runtime.VerifyPackagedRuntime())
        {
            return;
        }
        var app = new App();
        app.Run();
    }

    /// <summary>
    /// Always reports the runtime as missing, and the state string fixes the install outcome:
    /// "runtime-failed" throws and "runtime-restart" asks for a restart. Every other state reports
    /// a stage (Installing, Verifying, otherwise Downloading) and then waits.
    /// </summary>
    private sealed class PreviewRuntime(string state) : IRuntimePrerequisite
    {
        public bool IsInstalled() => false;

        public Task<RuntimeInstallResult> InstallAsync(IProgress<RuntimeSetupStage>? progress, CancellationToken ct)
        {
            if (state == "runtime-failed")
            {
                throw new RuntimeSetupException("runtimeDownloadFailed");
            }
            if (state == "runtime-restart")
            {
                return Task.FromResult(RuntimeInstallResult.RestartRequired);
            }
            progress?.Report(state == "runtime-installing" ? RuntimeSetupStage.Installing : state == "runtime-verifying" ? RuntimeSetupStage.Verifying : RuntimeSetupStage.Downloading);
            return WaitAsync(ct);
        }

        /// <summary>
        /// The infinite delay ends only through cancellation of ct, so the dialog stays on the
        /// reported stage until then.
        /// </summary>
        private static async Task<RuntimeInstallResult> WaitAsync(CancellationToken ct)
        {
            await Task.Delay(Timeout.Infinite, ct);
            return RuntimeInstallResult.Installed;
        }
    }
}
