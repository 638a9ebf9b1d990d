/*
 * Creates and reads Windows shortcut files through the COM ShellLink object, using the IShellLinkW
 * and IPersistFile interfaces. Both operations run through OnSta, so the COM calls always happen
 * on a single-threaded apartment thread. ShortcutInfo carries back the stored target and working
 * directory.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using System.IO;

namespace TallaLor.Engine.Windows;
public sealed record ShortcutInfo(string Target, string WorkingDirectory);
public static partial class ShortcutService
{
    /// <summary>
    /// The link always points at "TallaLor Launcher.exe" in root, with root as working directory
    /// and no arguments.
    /// </summary>
    public static void Create(string root, string shortcutPath) => OnSta(() => {
        var target = Path.Combine(Path.GetFullPath(root), "TallaLor Launcher.exe");
        // The check happens before any COM object is created, so an over-long target throws
        // without touching the shortcut file.
        if (target.Length >= 260) throw new PathTooLongException("Shortcut target exceeds the ShellLink path limit.");
        var link = new ShellLink();
        try {
            var shellLink = (IShellLinkW)link;
            // Arguments are set to an empty string, so the link launches the target bare.
            shellLink.SetPath(target); shellLink.SetWorkingDirectory(Path.GetFullPath(root)); shellLink.SetArguments("");
            shellLink.SetDescription("TallaLor Launcher"); shellLink.SetIconLocation(target, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(Path.GetFullPath(shortcutPath), true);
            // The dummy return value lets this action fit the generic OnSta signature.
            return 0;
        } finally { Marshal.FinalReleaseComObject(link); }
    });
    public static ShortcutInfo Read(string shortcutPath) => OnSta(() => {
        var link = new ShellLink();
        try {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(Path.GetFullPath(shortcutPath), 0);
            var shellLink = (IShellLinkW)link;
            var path = new StringBuilder(260); var directory = new StringBuilder(260);
            // We deliberately read the stored absolute path; no shell resolution, UI, or path re-binding occurs.
            Marshal.ThrowExceptionForHR(shellLink.GetPath(path, path.Capacity, IntPtr.Zero, 4u));
            shellLink.GetWorkingDirectory(directory, directory.Capacity);
            return new ShortcutInfo(path.ToString(), directory.ToString());
        } finally { Marshal.FinalReleaseComObject(link); }
    });
    /// <summary>
    /// Runs the action inline when the caller is already STA. Otherwise it blocks on a new STA
    /// thread and rethrows any exception with its original stack trace preserved.
    /// </summary>
    private static T OnSta<T>(Func<T> action) {
        if (Thread.CurrentThread.GetApartmentState() is ApartmentState.STA) return action();
        var result = default(T); Exception failure = null;
        var thread = new Thread(() => { try { result = action(); } catch (Exception exception) { failure = exception; } });
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); thread.Join();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }
    // Only CLSID_ShellLink/IShellLinkW are used; no shell UI or LNK resolution step can block.
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW { [PreserveSig] int GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int count, nint data, uint flags); void GetIDList(out nint value); void SetIDList(nint value); void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int count); void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string value); void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int count); void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string value); void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int count); void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string value); void GetHotkey(out ushort value); void SetHotkey(ushort value); void GetShowCmd(out int value); void SetShowCmd(int value); void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int count, out int index); void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string value, int index); void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string value, uint reserved); void Resolve(nint window, uint flags); void SetPath([MarshalAs(UnmanagedType.LPWStr)] string value); }
}
