/*
 * Checks the service that installs the Visual C++ runtime: it downloads the redistributable
 * through a scripted HTTP handler, verifies it, runs it and maps the exit code, and leaves no
 * files in its cache whether it succeeds, fails or is cancelled. Create wires the service to fakes
 * that share state: the runner records each file it runs and, on a success code, flips the
 * installed flag that the version reader returns. The trust check accepts only the exact test
 * bytes. Each test gets its own temporary cache directory, which Dispose deletes.
 */
using System.Net;
using TallaLor.Engine.Windows;

namespace TallaLor.Tests;

public sealed class RuntimePrerequisiteTests : IDisposable
{
    readonly string cache = Directory.CreateTempSubdirectory("tallalor-vc-").FullName;

    public void Dispose() => Directory.Delete(cache, true);

    /// <summary>Answers like the download server: each request gets the next scripted response.</summary>
    sealed class Server(params Func<HttpRequestMessage, HttpResponseMessage>[] answers) : HttpMessageHandler
    {
        /// <summary>
        /// Every URI the service requested, in order; its count also picks the next answer.
        /// </summary>
        public readonly List<Uri> Requests = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request.RequestUri!);
            // Yields so the answer never completes synchronously.
            await Task.Yield();
            ct.ThrowIfCancellationRequested();
            // The n-th request gets the n-th answer, so a request beyond the script throws
            // IndexOutOfRangeException.
            var response = answers[Requests.Count - 1](request);
            // Links the response to its request, as a real handler does.
            response.RequestMessage = request;
            return response;
        }
    }

    static HttpResponseMessage Redirect(string location) => new(HttpStatusCode.Found) { Headers = { Location = new Uri(location) } };
    static HttpResponseMessage Body(byte[] bytes) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };

    (VisualCppRuntimeService Service, List<string> Runs) Create(Server server, int exitCode, bool trusted = true)
    {
        bool installed = false;
        var runs = new List<string>();
        var service = new VisualCppRuntimeService(new HttpClient(server),
            () => installed ? VisualCppRuntimeService.MinimumVersion : null,
            file => trusted && File.ReadAllBytes(file).SequenceEqual("MZ installer"u8.ToArray()),
            file => { runs.Add(file); installed = exitCode is 0 or 1638 or 3010; return Task.FromResult(exitCode); },
            cache);
        return (service, runs);
    }

    string[] Leftovers() => Directory.EnumerateFiles(cache, "*", SearchOption.AllDirectories).ToArray();

    [Fact]
    public async Task A_verified_download_runs_the_installer_and_maps_its_exit_code()
    {
        // Windows installer exit codes: 0 means success, 1638 means another version is already
        // installed, 3010 means success with a restart needed, and 1602 means the user cancelled.
        foreach (var (code, expected) in new[] { (0, RuntimeInstallResult.Installed), (1638, RuntimeInstallResult.Installed), (3010, RuntimeInstallResult.RestartRequired), (1602, RuntimeInstallResult.Cancelled) })
        {
            var server = new Server(_ => Redirect("https://download.visualstudio.microsoft.com/vc/vc_redist.x86.exe"), _ => Body("MZ installer"u8.ToArray()));
            var (service, runs) = Create(server, code);
            var stages = new List<RuntimeSetupStage>();
            Assert.Equal(expected, await service.InstallAsync(new SyncProgress(stages.Add), CancellationToken.None));
            // The first request goes to the short link, and the second follows its redirect to the
            // download host.
            Assert.Equal([new Uri("https://aka.ms/vc14/vc_redist.x86.exe"), new Uri("https://download.visualstudio.microsoft.com/vc/vc_redist.x86.exe")], server.Requests);
            Assert.Equal([RuntimeSetupStage.Downloading, RuntimeSetupStage.Verifying, RuntimeSetupStage.Installing], stages);
            Assert.EndsWith("vc_redist.x86.exe", Assert.Single(runs));
            // The downloaded file is removed after the run.
            Assert.Empty(Leftovers());
        }
        var failing = Create(new Server(_ => Body("MZ installer"u8.ToArray())), 1603).Service;
        // Exit code 1603 maps to runtimeInstallFailed; the progress argument may be null.
        Assert.Equal("runtimeInstallFailed", (await Assert.ThrowsAsync<RuntimeSetupException>(() => failing.InstallAsync(null!, CancellationToken.None))).MessageKey);
    }

    [Fact]
    public async Task Bad_hosts_bodies_and_signatures_end_in_their_error_key()
    {
        var oversized = new ByteArrayContent([1]);
        // 134217729 is 128 MiB (134217728) plus one byte, so the declared length alone goes over
        // that size.
        oversized.Headers.ContentLength = 134217729;
        // Refused: a redirect to a host outside the allowed ones, plain http, an empty body, an
        // oversized length, a 404, and a file the trust check rejects.
        var cases = new (Server Server, bool Trusted, string Key)[]
        {
            (new Server(_ => Redirect("https://downloads.example.com/vc_redist.x86.exe")), true, "runtimeDownloadFailed"),
            (new Server(_ => Redirect("http://download.microsoft.com/vc_redist.x86.exe")), true, "runtimeDownloadFailed"),
            (new Server(_ => Body([])), true, "runtimeDownloadFailed"),
            (new Server(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = oversized }), true, "runtimeDownloadFailed"),
            (new Server(_ => new HttpResponseMessage(HttpStatusCode.NotFound)), true, "runtimeDownloadFailed"),
            (new Server(_ => Body("MZ installer"u8.ToArray())), false, "runtimeUntrusted"),
        };
        foreach (var (server, trusted, key) in cases)
        {
            var (service, runs) = Create(server, 0, trusted);
            Assert.Equal(key, (await Assert.ThrowsAsync<RuntimeSetupException>(() => service.InstallAsync(null!, CancellationToken.None))).MessageKey);
            Assert.Empty(runs);
            Assert.Empty(Leftovers());
        }
        var hops = Enumerable.Repeat<Func<HttpRequestMessage, HttpResponseMessage>>(_ => Redirect("https://aka.ms/again"), 7).ToArray();
        var loop = new Server(hops);
        await Assert.ThrowsAsync<RuntimeSetupException>(() => Create(loop, 0).Service.InstallAsync(null!, CancellationToken.None));
        // Only six requests are made: the sixth redirect ends the download and is not followed.
        Assert.Equal(6, loop.Requests.Count);
    }

    [Fact]
    public async Task Cancellation_propagates_and_leaves_no_files()
    {
        using var cancel = new CancellationTokenSource();
        // The token is cancelled while the body is being served, so the service sees the
        // cancellation after the response arrives.
        var server = new Server(_ => { cancel.Cancel(); return Body("MZ installer"u8.ToArray()); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Create(server, 0).Service.InstallAsync(null!, cancel.Token));
        Assert.Empty(Leftovers());
        // A service given only a version reader that already reports 14.40 returns Installed.
        var installed = new VisualCppRuntimeService(readInstalled: () => new Version(14, 40));
        Assert.Equal(RuntimeInstallResult.Installed, await installed.InstallAsync(null!, CancellationToken.None));
    }

    [Fact]
    public void Installed_version_is_read_only_from_a_DWORD_flag_and_a_version_text()
    {
        // A leading v and surrounding spaces are dropped, and "06" reads as 6.
        Assert.Equal(new Version(14, 16, 27012, 6), VisualCppRuntimeService.ParseInstalledVersion(1, "v14.16.27012.06"));
        Assert.Equal(new Version(14, 40, 33810, 0), VisualCppRuntimeService.ParseInstalledVersion(1, " 14.40.33810.0 "));
        // A flag of 0, a flag given as text, a version that is not text, or text that is not a
        // version each give null.
        Assert.Null(VisualCppRuntimeService.ParseInstalledVersion(0, "14.40.33810.0"));
        Assert.Null(VisualCppRuntimeService.ParseInstalledVersion("1", "14.40.33810.0"));
        Assert.Null(VisualCppRuntimeService.ParseInstalledVersion(1, 14));
        Assert.Null(VisualCppRuntimeService.ParseInstalledVersion(1, "fourteen"));
    }

    sealed class SyncProgress(Action<RuntimeSetupStage> report) : IProgress<RuntimeSetupStage>
    {
        public void Report(RuntimeSetupStage value) => report(value);
    }
}
