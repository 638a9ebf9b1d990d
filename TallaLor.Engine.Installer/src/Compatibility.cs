using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace TallaLor.Installer.Compatibility;

internal static class Runtime
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);

    /// <summary>
    /// Checks that the assemblies the installer loads by name sit beside it. When one is missing,
    /// a plain message box says so and the process ends before any WPF application exists.
    /// </summary>
    public static bool VerifyPackagedRuntime()
    {
        foreach (var name in new[] { "TallaLor.Installer.Maintenance", "TallaLor.Installer.Migration", "TallaLor.Engine.Desktop" })
        {
            try { Assembly.Load(name); }
            catch (Exception exception) when (exception is FileNotFoundException or FileLoadException or BadImageFormatException)
            {
                MessageBoxW(IntPtr.Zero, "The installer is incomplete (" + name + " is missing). Download it again.", "Age of Ymir Installer", 0x10);
                return true;
            }
        }
        return false;
    }

    /// <summary>Closes the window once the current Closing handler has returned.</summary>
    public static void CloseInstallerWindowDeferred(Window window) => window.Dispatcher.BeginInvoke(window.Close);
}
