/*
 * Hands off from the installer to a launcher process it has started, and closes the installer
 * window only after the launcher shows a main window that stays the same for half a second.
 * ConfirmStarted passes the process to WatchAsync, which runs the watch loop on the installer's
 * dispatcher; the loop polls every 100 ms through FindLauncherWindow. If the launcher exits, or
 * the timeout passes first, ReportFailure marks the installer's view model. A weak per-window
 * table lets a newer watch cancel an older one, and each watch disposes its process when it ends.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace TallaLor.Installer;

public static class LauncherHandoff
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const uint GW_OWNER = 4;

    private delegate bool WindowCallback(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(WindowCallback callback, IntPtr parameter);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder name, int count);

    [DllImport("user32.dll", EntryPoint = "GetWindow")]
    private static extern IntPtr GetWindow(IntPtr window, uint command);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr window, int index);

    /// <summary>
    /// Keys are held weakly, so an entry does not keep a closed window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, CancellationTokenSource> attempts = new();

    /// <summary>
    /// Must run on the installer's UI thread, or VerifyAccess throws. After a successful call, the
    /// watcher owns the process and disposes it.
    /// </summary>
    public static void ConfirmStarted(Process process)
    {
        if (process is null) throw new InvalidOperationException("Launcher process was not created.");
        var installer = Application.Current?.MainWindow;
        if (installer is null)
        {
            process.Dispose();
            throw new InvalidOperationException("Installer window is unavailable.");
        }
        installer.Dispatcher.VerifyAccess();
        _ = WatchAsync(installer, process, TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Returns the first top-level window that is visible, not a tool window, unowned, and not the
    /// installer. It must also belong to processId and have a class name starting with
    /// "HwndWrapper[". Returns IntPtr.Zero when no window matches.
    /// </summary>
    internal static IntPtr FindLauncherWindow(int processId, IntPtr installerHandle)
    {
        var found = IntPtr.Zero;
        EnumWindows((window, _) =>
        {
            if (window == installerHandle || !IsWindowVisible(window) || (WS_EX_TOOLWINDOW & GetWindowLong(window, GWL_EXSTYLE)) != 0 || GetWindow(window, GW_OWNER) != IntPtr.Zero) return true;
            GetWindowThreadProcessId(window, out var owner);
            if (owner != processId) return true;
            var className = new StringBuilder(256);
            if (GetClassName(window, className, className.Capacity) == 0 || !className.ToString().StartsWith("HwndWrapper[", StringComparison.Ordinal)) return true;
            found = window;
            // Returning false stops the enumeration at the first match.
            return false;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Acts only when the DataContext's State reads "Completed". It then sets the private errorKey
    /// field to "unexpected" and calls the non-public Changed method, found by reflection. If any
    /// member is missing, that step is skipped.
    /// </summary>
    private static void ReportFailure(Window installer)
    {
        var model = installer.DataContext;
        if (model is null) return;
        var type = model.GetType();
        if (type.GetProperty("State")?.GetValue(model)?.ToString() != "Completed") return;
        type.GetField("errorKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(model, "unexpected");
        type.GetMethod("Changed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(model, null);
    }

    internal static Task WatchAsync(Window installer, Process process, TimeSpan timeout)
    {
        // InvokeAsync yields a DispatcherOperation wrapping the loop's Task, and Unwrap completes
        // only when the loop itself finishes.
        return installer.Dispatcher.InvokeAsync(() => WatchOnDispatcherAsync(installer, process, timeout)).Task.Unwrap();
    }

    private static async Task WatchOnDispatcherAsync(Window installer, Process process, TimeSpan timeout)
    {
        // ConditionalWeakTable.Add throws on an existing key, so the older entry is cancelled and
        // removed first.
        if (attempts.TryGetValue(installer, out var previous)) previous.Cancel();
        attempts.Remove(installer);
        var cancellation = new CancellationTokenSource();
        attempts.Add(installer, cancellation);
        // Closing the window cancels the watch, which ends the delay or pending close through the
        // filtered catch.
        EventHandler closed = (_, _) => cancellation.Cancel();
        installer.Closed += closed;
        try
        {
            var timer = Stopwatch.StartNew();
            var installerHandle = new WindowInteropHelper(installer).Handle;
            var observed = IntPtr.Zero;
            var visibleSince = TimeSpan.Zero;
            while (timer.Elapsed < timeout)
            {
                await Task.Delay(100, cancellation.Token);
                process.Refresh();
                if (process.HasExited) { ReportFailure(installer); return; }
                var visible = FindLauncherWindow(process.Id, installerHandle);
                // A window must be seen on consecutive polls. For example, first seen at 1.0 s, it
                // resets visibleSince to 1.0. At 1.5 s, 1.5 − 1.0 is not under 0.5, so the
                // installer closes.
                if (visible == IntPtr.Zero || visible != observed)
                {
                    observed = visible;
                    visibleSince = timer.Elapsed;
                    continue;
                }
                if (timer.Elapsed - visibleSince < TimeSpan.FromMilliseconds(500)) continue;
                // Runs at Background priority. It rechecks cancellation so a superseded or
                // already-closing attempt does not close the window.
                await installer.Dispatcher.InvokeAsync(
                    () => { if (!cancellation.IsCancellationRequested) installer.Close(); },
                    DispatcherPriority.Background,
                    cancellation.Token
                );
                return;
            }
            // The timeout ran out before any window stayed stable.
            ReportFailure(installer);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception)
        {
            if (!cancellation.IsCancellationRequested) ReportFailure(installer);
        }
        finally
        {
            installer.Closed -= closed;
            // A newer watch may have replaced the entry, so only this attempt's own entry is
            // removed.
            if (attempts.TryGetValue(installer, out var active) && ReferenceEquals(active, cancellation))
                attempts.Remove(installer);
            cancellation.Dispose();
            process.Dispose();
        }
    }
}
