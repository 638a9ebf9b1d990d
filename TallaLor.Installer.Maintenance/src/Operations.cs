/*
 * Removes an installed product folder and its per-user Windows uninstall entry. ProductTree
 * reaches the engine's NativeTree and NativeFileSystem internals through reflection, so that every
 * file and folder is opened relative to a root directory handle rather than by full path. The
 * root's volume serial and file index form an identity string, which the static RemoveRootIfEmpty
 * compares before it deletes the folder itself. WindowsProductRegistration writes, checks and
 * deletes the uninstall key under the 32-bit view of the current-user hive. It refuses any
 * existing key whose install location or uninstall command differ from the record's, and on
 * production removal also deletes shortcuts that resolve into the installed folder.
 */
using TallaLor.Engine.Application;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Installation;
using TallaLor.Engine.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace TallaLor.Installer.Maintenance;

/// <summary>
/// Holds one NativeTree instance for its whole lifetime; paths passed in are relative, use '/'
/// separators and are checked by ManifestValidator before or while being opened.
/// </summary>
internal sealed class ProductTree : IDisposable
{
    private static readonly Type TreeType = typeof(SafeDestination).Assembly.GetType("TallaLor.Engine.Windows.NativeTree", true)!;
    private static readonly MethodInfo Child = typeof(NativeFileSystem).GetMethod("Child", BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly MethodInfo DeleteFile = typeof(NativeFileSystem).GetMethod("DeleteFile", BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly MethodInfo Enumerate = typeof(NativeFileSystem).GetMethod("Entries", BindingFlags.NonPublic | BindingFlags.Static)!;
    /// <summary>
    /// Only this lookup is checked eagerly, so a missing containment guard makes the type fail to
    /// initialize instead of allowing deletions without the check.
    /// </summary>
    private static readonly MethodInfo AssertContained = typeof(NativeFileSystem).GetMethod("AssertContained", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
        ?? throw new InvalidDataException("The native containment guard is unavailable.");
    /// <summary>
    /// Typed as object because NativeTree is only reachable by reflection; all calls on it go
    /// through TreeType.
    /// </summary>
    private readonly object tree;
    private readonly string canonicalRoot;

    /// <summary>
    /// NativeIdentity follows the BY_HANDLE_FILE_INFORMATION layout, in which Volume is the volume
    /// serial number and IndexHigh/IndexLow form the file index.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out NativeIdentity info);
    [StructLayout(LayoutKind.Sequential)] private struct NativeIdentity { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
    public string Root { get; }
    /// <summary>
    /// Formatted as volume, colon, then high and low index; volume 0x1A2B3C4D with index 0x10 gives
    /// "1a2b3c4d:0000000000000010".
    /// </summary>
    public string Identity { get; }
    public ProductTree(string path)
    {
        // Trimming makes "D:\Games\" and "D:\Games" compare equal, and "C:\" becomes "C:" (length
        // 2), so the length check rejects drive roots.
        path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        if (!Directory.Exists(path) || path.Length <= 3) throw new IOException("The installed folder is unavailable.");
        // The folder may not equal any listed special folder, and may not lie anywhere beneath
        // Windows or System; for the others only an exact match is refused, so a subfolder of
        // Program Files passes. Special folders that resolve to an empty string are skipped.
        foreach (var protectedFolder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Personal })
        { var special = Environment.GetFolderPath(protectedFolder).TrimEnd(Path.DirectorySeparatorChar); if (special.Length != 0 && (path.Equals(special, StringComparison.OrdinalIgnoreCase) || ((protectedFolder is Environment.SpecialFolder.Windows or Environment.SpecialFolder.System) && path.StartsWith(special + "\\", StringComparison.OrdinalIgnoreCase)))) throw new IOException("A system or personal root cannot be used for removal."); }
        // If reading the properties or the identity fails, the catch disposes the native tree
        // before rethrowing, so the root handle is not leaked.
        tree = Invoke(() => Activator.CreateInstance(TreeType, path)!); try
        {
            Root = (string)TreeType.GetProperty("RootPath")!.GetValue(tree)!;
            canonicalRoot = (string)TreeType.GetProperty("CanonicalRoot")!.GetValue(tree)!;
            var handle = (SafeFileHandle)TreeType.GetProperty("Root")!.GetValue(tree)!;
            // The identity comes from the handle the tree already holds, so it describes the
            // directory actually opened, not whatever the path names later.
            if (!GetFileInformationByHandle(handle, out var info)) throw new IOException("Could not verify the installed folder identity.");
            Identity = info.Volume.ToString("x8") + ":" + info.IndexHigh.ToString("x8") + info.IndexLow.ToString("x8");
        }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Reflection wraps exceptions from the invoked member in TargetInvocationException; this
    /// rethrows the inner exception with its original stack, so callers can catch engine exception
    /// types directly. The trailing throw is unreachable and only closes the catch.
    /// </summary>
    internal static T Invoke<T>(Func<T> action) { try { return action(); } catch (TargetInvocationException exception) when (exception.InnerException is not null) { ExceptionDispatchInfo.Capture(exception.InnerException).Throw(); throw; } }
    private SafeFileHandle DirectoryHandle(string path, bool create) => Invoke(() => (SafeFileHandle)TreeType.GetMethod("DirectoryHandle")!.Invoke(tree, [path, create])!);
    /// <summary>
    /// FileHandle validates the relative path itself, while DirectoryHandle relies on its callers
    /// having done so.
    /// </summary>
    private SafeFileHandle FileHandle(string path, FileMode mode, FileAccess access, bool delete) { ManifestValidator.ValidateRelativePath(path); return Invoke(() => (SafeFileHandle)TreeType.GetMethod("FileHandle")!.Invoke(tree, [path, mode, access, delete])!); }
    /// <summary>
    /// Walks depth-first from the root (""), adding each entry when its parent is enumerated, so a
    /// folder is always listed before its contents, for example "bin" before "bin/a.dll". The
    /// retained migration folder is listed but not descended into.
    /// </summary>
    public List<(string path, bool directory)> Entries()
    {
        var results = new List<(string, bool)>(); var pending = new Stack<string>(); pending.Push("");
        while (pending.Count != 0)
        {
            var parent = pending.Pop();
            foreach (var entry in Invoke(() => (List<(string, bool)>)Enumerate.Invoke(null, [DirectoryHandle(parent, false)])!))
            {
                var path = parent.Length == 0 ? entry.Item1 : parent + "/" + entry.Item1; ManifestValidator.ValidateRelativePath(path); results.Add((path, entry.Item2));
                if (entry.Item2 && !path.Equals(ProductMaintenance.RetainedMigrationPath, StringComparison.OrdinalIgnoreCase)) pending.Push(path);
            }
        }
        return results;
    }
    public bool Exists(string path) => Exists(path, false);
    public bool AnyExists(string path) => Exists(path, null);
    /// <summary>
    /// Enumerates each parent folder and matches the next component case-insensitively. More than
    /// one match, or a non-folder in the middle of the path, throws; for "data/x.pak" with "data"
    /// being a file, the method throws rather than returning false. The final entry's type is
    /// checked only when directory has a value: Exists requires a file, while AnyExists accepts
    /// either kind.
    /// </summary>
    private bool Exists(string path, bool? directory)
    {
        ManifestValidator.ValidateRelativePath(path); var parent = ""; var parts = path.Split('/');
        for (var index = 0; index < parts.Length; index++)
        {
            var part = parts[index];
            var items = Invoke(() => (List<(string, bool)>)Enumerate.Invoke(null, [DirectoryHandle(parent, false)])!).Where(item => item.Item1.Equals(part, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (items.Length == 0) return false;
            if (items.Length != 1 || (index != parts.Length - 1 ? !items[0].Item2 : directory.HasValue && items[0].Item2 != directory.Value)) throw new IOException("An ownership path has the wrong type.");
            parent = parent.Length == 0 ? part : parent + "/" + part;
        }
        return true;
    }
    public byte[] Read(string path, int max)
    {
        // Length is taken from the opened handle, so the limit in bytes is enforced before any
        // data is copied.
        using var stream = new FileStream(FileHandle(path, FileMode.Open, FileAccess.Read, false), FileAccess.Read); using var buffer = new MemoryStream();
        if (stream.Length > max) throw new InvalidDataException("Installed product metadata exceeds its limit.");
        stream.CopyTo(buffer); return buffer.ToArray();
    }
    public void WriteNew(string path, byte[] bytes)
    {
        // CreateNew fails when the file already exists; delete access is requested so a partially
        // written file can be removed through the same handle if the write or the flush to disk
        // fails.
        using var handle = FileHandle(path, FileMode.CreateNew, FileAccess.ReadWrite, true); using var stream = new FileStream(handle, FileAccess.ReadWrite);
        try { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        catch { Delete(handle); throw; }
    }
    /// <summary>
    /// Opens the leaf name relative to its parent's handle, then checks the opened handle against
    /// the canonical root. On failure the handle is disposed; on success the caller owns it and
    /// passes it to Delete.
    /// </summary>
    public SafeFileHandle OpenDelete(string path) { ManifestValidator.ValidateRelativePath(path); var split = path.LastIndexOf('/'); var handle = RemovalFile.Open(DirectoryHandle(split < 0 ? "" : path.Substring(0, split), false), path.Substring(split + 1)); try { Invoke(() => { AssertContained.Invoke(null, [handle, canonicalRoot]); return true; }); return handle; } catch { handle.Dispose(); throw; } }
    /// <summary>
    /// The native delete runs as a callback handed to RemovalFile.Delete, on the handle obtained
    /// from OpenDelete.
    /// </summary>
    public void Delete(SafeFileHandle handle) => RemovalFile.Delete(handle, () => Invoke(() => { DeleteFile.Invoke(null, [handle]); return true; }));
    public void RemoveEmptyDirectory(string path)
    {
        // A folder that still has entries is left in place without error.
        var handle = DirectoryHandle(path, false); if (Invoke(() => (List<(string, bool)>)Enumerate.Invoke(null, [handle])!).Count != 0) return;
        // The tree caches directory handles by relative path in its private "directories" field;
        // the handle for this path is closed and its cache entry dropped, so later lookups for the
        // path do not receive a closed handle.
        var cache = (IDictionary<string, SafeFileHandle>)TreeType.GetField("directories", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tree)!;
        handle.Dispose(); cache.Remove(path);
        var split = path.LastIndexOf('/');
        // Reopens the folder by name through its parent's handle with read-write access, and
        // deletes that handle.
        using var final = Invoke(() => (SafeFileHandle)Child.Invoke(null, [DirectoryHandle(split < 0 ? "" : path.Substring(0, split), false), path.Substring(split + 1), true, 1U, FileAccess.ReadWrite, true])!);
        // An InstallerEngineException wrapping native error 0x91 is swallowed, leaving the folder
        // in place; any other failure propagates.
        try { Delete(final); }
        catch (InstallerEngineException exception) when (exception.InnerException is Win32Exception win && win.NativeErrorCode == 0x91) { }
    }
    /// <summary>
    /// Static, so it needs only the root path and the identity recorded earlier. The parent is
    /// opened without following links, and the root is reopened by name beneath it. A changed
    /// identity throws, a non-empty root returns false, and true is returned only after the delete
    /// succeeds.
    /// </summary>
    public static bool RemoveRootIfEmpty(string root, string identity)
    {
        var parent = Path.GetDirectoryName(root)!; var name = Path.GetFileName(root);
        using var containing = NativeFileSystem.OpenDirectoryWithoutFollowingLinks(parent);
        using var handle = Invoke(() => (SafeFileHandle)Child.Invoke(null, [containing, name, true, 1U, FileAccess.ReadWrite, true])!);
        if (!GetFileInformationByHandle(handle, out var info) || identity != info.Volume.ToString("x8") + ":" + info.IndexHigh.ToString("x8") + info.IndexLow.ToString("x8"))
            throw new IOException("The installed folder identity changed during removal.");
        if (Invoke(() => (List<(string, bool)>)Enumerate.Invoke(null, [handle])!).Count != 0) return false;
        try { Invoke(() => { DeleteFile.Invoke(null, [handle]); return true; }); return true; }
        catch (InstallerEngineException exception) when (exception.InnerException is Win32Exception win && win.NativeErrorCode == 0x91) { return false; }
    }
    public void Dispose() => (tree as IDisposable)?.Dispose();
}

public sealed partial class WindowsProductRegistration : IProductRegistration
{
    /// <summary>
    /// Entries are written under the current-user hive in its 32-bit view, so they apply to the
    /// current user only.
    /// </summary>
    private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private readonly string prefix;
    private readonly bool test;
    public WindowsProductRegistration() { prefix = UninstallRoot; }
    /// <summary>
    /// testId must be exactly 32 hex digits with no hyphens (the "N" format); test keys live under
    /// a separate namespace instead of the uninstall root.
    /// </summary>
    public WindowsProductRegistration(string testId)
    {
        // Private tests never replace or alter the production Windows entry.
        if (!Guid.TryParseExact(testId, "N", out _)) throw new ArgumentException("Use an exact private test identifier.");
        prefix = @"Software\AgeOfYmir\InstallerTests\" + testId; test = true;
    }
    /// <summary>
    /// The product id must also be in the "N" format; the key name is a fixed prefix followed by
    /// that id.
    /// </summary>
    private static string Key(ProductRecord record)
    {
        if (record is null || !Guid.TryParseExact(record.ProductId, "N", out _)) throw new InvalidDataException("Invalid installed product identifier.");
        return "AgeOfYmir." + record.ProductId;
    }
    private static string Command(ProductRecord record) => "\"" + ProductMaintenance.InstalledExecutable(record.Root) + "\"";
    /// <summary>
    /// InstallLocation and UninstallString are compared case-insensitively; a missing or non-string
    /// value reads as null and fails the match.
    /// </summary>
    private static void Match(RegistryKey key, ProductRecord record)
    {
        if (!string.Equals(key.GetValue("InstallLocation") as string, record.Root, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(key.GetValue("UninstallString") as string, Command(record), StringComparison.OrdinalIgnoreCase))
            throw new IOException("The Windows uninstall entry belongs to a different installation.");
    }
    public void Register(ProductRecord record, long installedBytes)
    {
        var keyName = prefix + "\\" + Key(record);
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
        // An existing key is matched before anything is written, so another installation's entry
        // is never overwritten.
        using (var existing = root.OpenSubKey(keyName)) if (existing is not null) Match(existing, record);
        using var key = root.CreateSubKey(keyName) ?? throw new IOException("The Windows uninstall entry could not be created.");
        key.SetValue("DisplayName", "Age of Ymir", RegistryValueKind.String);
        key.SetValue("Publisher", "Northwind Interactive", RegistryValueKind.String);
        key.SetValue("InstallLocation", record.Root, RegistryValueKind.String);
        key.SetValue("UninstallString", Command(record), RegistryValueKind.String);
        key.SetValue("DisplayIcon", ProductMaintenance.InstalledExecutable(record.Root), RegistryValueKind.String);
        // Reported in KiB, rounded up and capped at int.MaxValue: 1025 bytes gives (1025 + 1023) /
        // 1024 = 2.
        key.SetValue("EstimatedSize", checked((int)Math.Min(int.MaxValue, (installedBytes + 1023) / 1024)), RegistryValueKind.DWord);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.Flush();
    }
    /// <summary>
    /// A missing key is accepted; only an existing key that names a different installation throws.
    /// </summary>
    public void Validate(ProductRecord record)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
        using var key = root.OpenSubKey(prefix + "\\" + Key(record), true);
        if (key is not null) Match(key, record);
    }
    /// <summary>
    /// Shortcuts are removed only by the production instance; RemoveMigrationRegistration never
    /// removes them.
    /// </summary>
    public void Remove(ProductRecord record) => Remove(record, !test);
    public void RemoveMigrationRegistration(ProductRecord record) => Remove(record, false);
    private void Remove(ProductRecord record, bool removeShortcuts)
    {
        var keyName = prefix + "\\" + Key(record);
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
        // Ownership is checked before shortcuts or the key are touched, and deleting an absent key
        // does not throw.
        using (var key = root.OpenSubKey(keyName)) if (key is not null) Match(key, record);
        if (removeShortcuts) RemoveShortcuts(record);
        root.DeleteSubKey(keyName, false);
        // In test mode the per-test namespace is deleted too, but only once it has no subkeys and
        // no values.
        if (!test) return;
        using (var namespaceKey = root.OpenSubKey(prefix)) if (namespaceKey is not null && (namespaceKey.SubKeyCount != 0 || namespaceKey.ValueCount != 0)) return;
        root.DeleteSubKey(prefix, false);
    }
    /// <summary>
    /// Checks two shortcut names in the per-user and common desktop and Programs folders. A
    /// shortcut is deleted only when its resolved target's full path equals the installed launcher
    /// path; shortcuts pointing elsewhere are kept, and a reparse-point shortcut throws.
    /// </summary>
    private static void RemoveShortcuts(ProductRecord record)
    {
        var target = Path.Combine(record.Root, "TallaLor Launcher.exe");
        foreach (var folderKind in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms })
        {
            var folder = Environment.GetFolderPath(folderKind); if (folder.Length == 0) continue;
            foreach (var name in new[] { "Age of Ymir.lnk", "TallaLor Launcher.lnk" })
            {
                var path = Path.Combine(folder, name); if (!File.Exists(path)) continue;
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("A game shortcut was redirected.");
                var link = new ShellLink(); try
                {
                    ((IPersistFile)link).Load(path, 0); var pathValue = new StringBuilder(32768); ((IShellLinkW)link).GetPath(pathValue, pathValue.Capacity, IntPtr.Zero, 4);
                    if (pathValue.Length == 0 || !string.Equals(Path.GetFullPath(pathValue.ToString()), target, StringComparison.OrdinalIgnoreCase)) continue;
                    File.Delete(path);
                }
                finally { Marshal.FinalReleaseComObject(link); }
            }
        }
    }
    /// <summary>
    /// COM calls through the vtable by slot, so every method before SetPath is declared in order,
    /// even though only GetPath is used.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    { void GetPath([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, IntPtr data, uint flags); void GetIDList(out IntPtr list); void SetIDList(IntPtr list); void GetDescription([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int count); void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string value); void GetWorkingDirectory([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int count); void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string value); void GetArguments([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int count); void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string value); void GetHotkey(out short value); void SetHotkey(short value); void GetShowCmd(out int value); void SetShowCmd(int value); void GetIconLocation([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int count, out int index); void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string value, int index); void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string value, uint reserved); void Resolve(IntPtr window, uint flags); void SetPath([MarshalAs(UnmanagedType.LPWStr)] string value); }
}
