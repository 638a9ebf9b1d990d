/*
 * Checks whether the 32-bit Visual C++ runtime meets MinimumVersion and, if not, downloads,
 * verifies and runs its installer. InstallAsync drives the flow: DownloadAsync streams the file
 * into a fresh cache folder, the file is renamed from .part to .exe, checked with the trust
 * delegate, then launched with elevation by ExecuteAsync. The constructor's delegates replace the
 * registry read, trust check and process launch, and its client and folder arguments replace the
 * default ones. Every failure surfaces as a RuntimeSetupException with a short code, while user
 * cancellation is reported as a result value.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TallaLor.Engine.Core.Protocol;
using Microsoft.Win32;

namespace TallaLor.Engine.Windows
{
    public enum RuntimeSetupStage { Downloading, Verifying, Installing }
    public enum RuntimeInstallResult { Installed, Cancelled, RestartRequired }

    public interface IRuntimePrerequisite
    {
        bool IsInstalled();
        Task<RuntimeInstallResult> InstallAsync(IProgress<RuntimeSetupStage> progress, CancellationToken ct);
    }

    public sealed class VisualCppRuntimeService : IRuntimePrerequisite
    {
        private HttpClient client;
        private Func<Version> readInstalled;
        private Func<string, bool> trust;
        private Func<string, Task<int>> execute;
        private string cacheRoot;
        public static Version MinimumVersion { get; } = new Version(14, 16, 27012, 6);
        /// <summary>
        /// 128 MiB, the largest download accepted, whether or not a Content-Length is announced.
        /// </summary>
        private const long MaximumBytes = 134217728L;

        public VisualCppRuntimeService(HttpClient client = null, Func<Version> readInstalled = null, Func<string, bool> trust = null, Func<string, Task<int>> execute = null, string cacheRoot = null)
        {
            this.client = client;
            this.readInstalled = readInstalled;
            this.trust = trust;
            this.execute = execute;
            this.cacheRoot = cacheRoot;
        }

        internal static Version ParseInstalledVersion(object installed, object version)
        {
            if (!(installed is int) || (int)installed != 1)
            {
                return null;
            }

            var text = version as string;
            Version parsed;
            if (text == null || !Version.TryParse(text.Trim().TrimStart('v', 'V'), out parsed))
            {
                return null;
            }

            return parsed;
        }

        private static Version ReadInstalled()
        {
            try
            {
                // The 32-bit registry view is opened explicitly so the same key is read from
                // 32-bit and 64-bit processes.
                using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var runtime = machine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86"))
                {
                    // A missing key makes both values null, so the result is null rather than an
                    // exception.
                    return ParseInstalledVersion(runtime?.GetValue("Installed"), runtime?.GetValue("Version"));
                }
            }
            catch (Exception exception) when (exception is System.IO.IOException || exception is UnauthorizedAccessException || exception is SecurityException)
            {
                throw new RuntimeSetupException("runtimeCheckFailed", exception);
            }
        }

        public bool IsInstalled()
        {
            // A null version from either reader compares below MinimumVersion, so IsInstalled
            // returns false.
            var read = this.readInstalled ?? ReadInstalled;
            return read() >= MinimumVersion;
        }

        public async Task<RuntimeInstallResult> InstallAsync(IProgress<RuntimeSetupStage> progress, CancellationToken ct)
        {
            if (IsInstalled()) return RuntimeInstallResult.Installed;

            string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A GUID folder per attempt keeps concurrent or leftover runs from sharing files.
            string root = Path.Combine(this.cacheRoot ?? Path.Combine(applicationData, "Example Saga Setup", "Prerequisites"), Guid.NewGuid().ToString("N"));
            using (var directory = new OwnedDirectory(root))
            {
                try
                {
                    progress?.Report(RuntimeSetupStage.Downloading);
                    HttpClient created = null;
                    if (this.client == null)
                    {
                        // Redirects are handled manually so DownloadAsync can check every hop's
                        // host. The infinite client timeout leaves all time limits to the
                        // cancellation tokens in DownloadAsync.
                        var handler = new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(15) };
                        created = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
                    }
                    // Disposes only a client created here; an injected client stays owned by the
                    // caller, and a null in using is skipped.
                    using (var ownClient = created)
                    {
                        try { await DownloadAsync(this.client ?? ownClient, directory, "vc_redist.x86.part", ct); }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch (Exception exception) when (exception is HttpRequestException || exception is System.IO.IOException || exception is OperationCanceledException)
                        {
                            throw new RuntimeSetupException("runtimeDownloadFailed", exception);
                        }
                        // The installer name appears only after a complete, size-checked download,
                        // so a partial file is never executed.
                        directory.Move("vc_redist.x86.part", "vc_redist.x86.exe");
                        var installer = Path.Combine(root, "vc_redist.x86.exe");
                        // Holding this read handle with FileShare.Read refuses other opens for
                        // writing or deletion until installation ends, so the verified file is the
                        // one that runs.
                        using (new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            progress?.Report(RuntimeSetupStage.Verifying);
                            var trusted = this.trust ?? MicrosoftInstallerTrust.IsTrusted;
                            // The trust check runs on the thread pool because it is synchronous.
                            var success = await Task.Run(() => trusted(installer), ct);
                            if (!success) throw new RuntimeSetupException("runtimeUntrusted");
                            ct.ThrowIfCancellationRequested();
                            progress?.Report(RuntimeSetupStage.Installing);
                            int exitCode;
                            try
                            {
                                var execute = this.execute ?? ExecuteAsync;
                                exitCode = await execute(installer);
                            }
                            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223) { return RuntimeInstallResult.Cancelled; }
                            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception || exception is InvalidOperationException)
                            {
                                throw new RuntimeSetupException("runtimeInstallFailed", exception);
                            }
                            // Exit codes are mapped in order: the two cancel codes first, then 0,
                            // 1638 and 3010 count as installed, and 0x80070666 is tolerated
                            // without counting as installed. Any other code fails immediately.
                            if (exitCode == 1602 || exitCode == unchecked((int)0x80070642)) return RuntimeInstallResult.Cancelled;
                            bool runtimeInstalled = exitCode == 0 || exitCode == 1638 || exitCode == 3010;
                            if (!runtimeInstalled && exitCode != unchecked((int)0x80070666))
                            {
                                throw new RuntimeSetupException("runtimeInstallFailed");
                            }
                            // The registry is checked again whatever the exit code said; for
                            // example, exit 0x80070666 returns Installed only if this check
                            // passes.
                            if (!IsInstalled()) throw new RuntimeSetupException("runtimeInstallFailed");
                            // Because the installer runs with /norestart, exit 3010 is passed on
                            // as RestartRequired.
                            return exitCode == 3010 ? RuntimeInstallResult.RestartRequired : RuntimeInstallResult.Installed;
                        }
                    }
                }
                finally
                {
                    // Cleanup errors are swallowed so they never hide the result or the exception
                    // from the try block; both names are deleted since the rename may not have
                    // happened.
                    try
                    {
                        directory.Delete("vc_redist.x86.part");
                        directory.Delete("vc_redist.x86.exe");
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (InstallerEngineException exception) when (exception.Code == ErrorCode.Cancelled) { }
                }
            }
        }

        /// <summary>
        /// Accepts only HTTPS on port 443 without credentials and one of three exact host names;
        /// subdomains of them do not match.
        /// </summary>
        private static bool Official(Uri uri)
        {
            return uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443 && uri.UserInfo.Length == 0 && (uri.Host == "aka.ms" || uri.Host == "download.visualstudio.microsoft.com" || uri.Host == "download.microsoft.com");
        }

        private static async Task DownloadAsync(HttpClient http, OwnedDirectory directory, string name, CancellationToken ct)
        {
            var uri = new Uri("https://aka.ms/vc14/vc_redist.x86.exe");
            int redirects = 0;
            // Six requests at most: the start address plus five redirects. A sixth redirect leaves
            // the loop and fails at the end.
            while (redirects <= 5)
            {
                if (!Official(uri)) throw new RuntimeSetupException("runtimeDownloadFailed");
                // The 30-second limit covers sending the request and receiving the response
                // headers.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                    using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                    {
                        var final = response.RequestMessage?.RequestUri;
                        // Checks the address the handler actually used, in case an injected client
                        // followed redirects on its own.
                        if (final != null && !Official(final)) throw new RuntimeSetupException("runtimeDownloadFailed");
                        int status = (int)response.StatusCode;
                        if (status == 301 || status == 302 || status == 303 || status == 307 || status == 308)
                        {
                            var location = response.Headers.Location;
                            if (location == null) throw new RuntimeSetupException("runtimeDownloadFailed");
                            // A relative Location is resolved against the current address, and the
                            // result is checked by Official on the next pass.
                            uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
                            redirects += 1;
                            continue;
                        }
                        // Any Content-Encoding is refused so the byte count matches both
                        // Content-Length and the file written.
                        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count != 0)
                            throw new RuntimeSetupException("runtimeDownloadFailed");
                        long? length = response.Content.Headers.ContentLength;
                        // An announced length must be between 1 and MaximumBytes; a missing length
                        // is allowed and checked after streaming.
                        if (length.HasValue && (length.Value <= 0 || length.Value > MaximumBytes))
                            throw new RuntimeSetupException("runtimeDownloadFailed");
                        var input = await response.Content.ReadAsStreamAsync(ct);
                        try
                        {
                            // CreateNew fails if the staging file already exists instead of
                            // overwriting it.
                            using (var output = directory.Open(name, FileMode.CreateNew, FileAccess.Write))
                            {
                                var buffer = new byte[65536];
                                long total = 0;
                                for (;;)
                                {
                                    using (var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                                    {
                                        // Each read gets its own 120-second limit, so a stalled
                                        // connection fails while a slow but steady one can run on.
                                        readTimeout.CancelAfter(TimeSpan.FromSeconds(120));
                                        int count = await input.ReadAsync(buffer, readTimeout.Token);
                                        if (count == 0) break;
                                        total += count;
                                        // The cap is checked before writing, so at most one buffer
                                        // past MaximumBytes is ever read and none of it is stored.
                                        if (total > MaximumBytes) throw new RuntimeSetupException("runtimeDownloadFailed");
                                        await output.WriteAsync(new ReadOnlyMemory<byte>(buffer, 0, count), ct);
                                    }
                                }
                                // Catches empty bodies when no length was sent and truncated or
                                // overlong bodies when one was; for example, 1000 announced and
                                // 900 received fails.
                                if (total == 0 || (length.HasValue && total != length.Value))
                                    throw new RuntimeSetupException("runtimeDownloadFailed");
                                output.Flush();
                            }
                        }
                        finally
                        {
                            if (input != null) await input.DisposeAsync();
                        }
                        return;
                    }
                }
            }
            throw new RuntimeSetupException("runtimeDownloadFailed");
        }

        private static async Task<int> ExecuteAsync(string path)
        {
            // The runas verb with shell execute asks for elevation; /norestart leaves any restart
            // to the caller.
            var startInformation = new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = "/install /norestart",
                WorkingDirectory = Path.GetDirectoryName(path)
            };
            using (var process = Process.Start(startInformation) ?? throw new RuntimeSetupException("runtimeInstallFailed"))
            {
                // Waits without a token, so once the installer has started it is always awaited to
                // completion and not abandoned.
                await process.WaitForExitAsync(CancellationToken.None);
                return process.ExitCode;
            }
        }
    }
}
