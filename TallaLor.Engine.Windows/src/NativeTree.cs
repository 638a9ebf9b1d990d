using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using TallaLor.Engine.Core.Protocol;

namespace TallaLor.Engine.Windows;

/// <summary>
/// One destination root opened as a directory handle. Every path below it is reached one
/// component at a time through NativeFileSystem.Child, so no reparse point is ever followed.
/// </summary>
internal sealed class NativeTree : IDisposable
{
    /// <summary>
    /// Directory handles opened by DirectoryHandle, keyed by relative path. The tree owns them;
    /// callers that rename or delete a cached directory dispose and remove its entry first.
    /// </summary>
    private readonly Dictionary<string, SafeFileHandle> directories = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>NT create dispositions.</summary>
    private const uint FileOpen = 1, FileCreate = 2, FileOpenIf = 3, FileOverwrite = 4, FileOverwriteIf = 5;
    public string RootPath { get; }
    public string CanonicalRoot { get; }
    public SafeFileHandle Root { get; }
    public NativeTree(string root)
    {
        RootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!Directory.Exists(RootPath)) NativeFileSystem.CreateDirectories(RootPath);
        Root = NativeFileSystem.OpenDirectoryWithoutFollowingLinks(RootPath);
        try { CanonicalRoot = NativeFileSystem.FinalPath(Root); }
        catch { Root.Dispose(); throw; }
    }
    public SafeFileHandle DirectoryHandle(string relativePath, bool create)
    {
        if (relativePath.Length == 0) return Root;
        if (directories.TryGetValue(relativePath, out var cached)) return cached;
        var slash = relativePath.LastIndexOf('/');
        var parent = DirectoryHandle(slash < 0 ? "" : relativePath.Substring(0, slash), create);
        var handle = NativeFileSystem.Child(parent, relativePath.Substring(slash + 1), true, create ? FileOpenIf : FileOpen, FileAccess.Read, false);
        directories.Add(relativePath, handle);
        return handle;
    }
    public SafeFileHandle FileHandle(string relativePath, FileMode mode, FileAccess access, bool delete)
    {
        // Append opens or creates like OpenOrCreate; the caller moves the stream to the end.
        var disposition = mode switch
        {
            FileMode.Open => FileOpen,
            FileMode.CreateNew => FileCreate,
            FileMode.OpenOrCreate or FileMode.Append => FileOpenIf,
            FileMode.Truncate => FileOverwrite,
            FileMode.Create => FileOverwriteIf,
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
        var slash = relativePath.LastIndexOf('/');
        var parent = DirectoryHandle(slash < 0 ? "" : relativePath.Substring(0, slash), disposition is FileCreate or FileOpenIf or FileOverwriteIf);
        return NativeFileSystem.Child(parent, relativePath.Substring(slash + 1), false, disposition, access, delete);
    }
    public IReadOnlyList<(string Name, bool IsDirectory)> AllEntries() { var entries = new List<(string Name, bool IsDirectory)>(); Collect(Root, "", entries); return entries; }
    /// <summary>
    /// Subdirectories are opened only for the walk and closed after it, so listing does not fill
    /// the directory cache. Reparse points are listed as non-directories and never entered.
    /// </summary>
    private static void Collect(SafeFileHandle directory, string prefix, List<(string Name, bool IsDirectory)> entries)
    {
        foreach (var (name, isDirectory) in NativeFileSystem.Entries(directory))
        {
            entries.Add((prefix + name, isDirectory));
            if (!isDirectory) continue;
            using var child = NativeFileSystem.Child(directory, name, true, FileOpen, FileAccess.Read, false);
            Collect(child, prefix + name + "/", entries);
        }
    }
    public void DeleteDirectoryTree(string relativePath)
    {
        // Open handles at or below the directory would keep it from being removed.
        foreach (var stale in directories.Keys.Where(path => path.Equals(relativePath, StringComparison.OrdinalIgnoreCase) || path.StartsWith(relativePath + "/", StringComparison.OrdinalIgnoreCase)).ToArray()) { directories[stale].Dispose(); directories.Remove(stale); }
        var slash = relativePath.LastIndexOf('/');
        using var directory = NativeFileSystem.Child(DirectoryHandle(slash < 0 ? "" : relativePath.Substring(0, slash), false), relativePath.Substring(slash + 1), true, FileOpen, FileAccess.Read, true);
        DeleteContents(directory);
        NativeFileSystem.DeleteFile(directory);
    }
    private static void DeleteContents(SafeFileHandle directory)
    {
        foreach (var (name, isDirectory) in NativeFileSystem.Entries(directory))
        {
            using var child = NativeFileSystem.Child(directory, name, isDirectory, FileOpen, FileAccess.Read, true);
            if (isDirectory) DeleteContents(child);
            NativeFileSystem.DeleteFile(child);
        }
    }
    public void Dispose() { foreach (var handle in directories.Values) handle.Dispose(); directories.Clear(); Root.Dispose(); }
}

/// <summary>
/// Handle-relative Win32 and NT file calls. Failures are InstallerEngineException carrying the
/// Win32 error as a Win32Exception.
/// </summary>
public static class NativeFileSystem
{
    private const uint FileGenericRead = 0x120089, FileGenericWrite = 0x120116, FileReadAttributes = 0x80, FileWriteAttributes = 0x100, Delete = 0x10000;
    private const uint ShareRead = 1, ShareAll = 7;
    private const uint DirectoryFile = 0x1, SynchronousIoNonAlert = 0x20, NonDirectoryFile = 0x40, OpenReparsePoint = 0x200000;
    private const uint AttributeDirectory = 0x10, AttributeReparsePoint = 0x400;
    private const int ErrorInvalidFunction = 1, ErrorPathNotFound = 3, ErrorAccessDenied = 5, ErrorNoMoreFiles = 18, ErrorNotSupported = 50, ErrorInvalidParameter = 87;
    private const int ErrorInvalidName = 123, ErrorBadPathname = 161, ErrorAlreadyExists = 183, ErrorDirectory = 267, ErrorStoppedOnSymlink = 681;
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")] private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateDirectoryW")] private static extern bool CreateDirectory(string path, IntPtr security);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetDiskFreeSpaceExW")] private static extern bool GetDiskFreeSpaceEx(string path, out ulong available, out ulong total, out ulong free);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFinalPathNameByHandleW")] private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, [Out] char[] path, uint length, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int kind, [Out] byte[] buffer, uint length);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, ref uint info, uint length);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool DuplicateHandle(IntPtr sourceProcess, SafeFileHandle source, IntPtr targetProcess, out IntPtr target, uint access, bool inherit, uint options);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("ntdll.dll")] private static extern int NtCreateFile(out IntPtr handle, uint access, ref ObjectAttributes attributes, out IoStatus status, IntPtr allocationSize, uint fileAttributes, uint share, uint disposition, uint options, IntPtr eaBuffer, uint eaLength);
    [DllImport("ntdll.dll")] private static extern int NtSetInformationFile(SafeFileHandle file, out IoStatus status, IntPtr data, uint length, int kind);
    [DllImport("ntdll.dll")] private static extern int RtlNtStatusToDosError(int status);
    private struct IoStatus { public IntPtr Status; public IntPtr Information; }
    [StructLayout(LayoutKind.Sequential)] private struct UnicodeString { public ushort Length; public ushort MaximumLength; public IntPtr Buffer; }
    [StructLayout(LayoutKind.Sequential)] private struct ObjectAttributes { public int Length; public IntPtr RootDirectory; public IntPtr ObjectName; public uint Attributes; public IntPtr SecurityDescriptor; public IntPtr SecurityQualityOfService; }

    private static InstallerEngineException Failure(int error, string? detail) => new(error == ErrorAccessDenied ? ErrorCode.AccessDenied : error == ErrorDirectory ? ErrorCode.InvalidPath : ErrorCode.IoFailure, detail, new Win32Exception(error));
    private static InstallerEngineException Refused(int error, string? detail) => new(ErrorCode.InvalidPath, detail, new Win32Exception(error));
    /// <summary>
    /// A name handed to a handle-relative call must be one component: a separator would walk
    /// through intermediate directories (following their links), and ':' would open a stream.
    /// </summary>
    private static void RequireComponent(string name)
    {
        if (name.Length == 0 || name.Length > 255 || name is "." or ".." || name.IndexOfAny(['\\', '/', ':', '\0']) >= 0) throw Refused(ErrorInvalidName, name);
    }
    private static uint Attributes(SafeFileHandle handle)
    {
        // FileAttributeTagInfo: FileAttributes, then ReparseTag.
        var info = new byte[8];
        if (!GetFileInformationByHandleEx(handle, 9, info, (uint)info.Length)) throw Failure(Marshal.GetLastWin32Error(), null);
        return BitConverter.ToUInt32(info, 0);
    }

    public static long AvailableBytes(string path)
    {
        if (!GetDiskFreeSpaceEx(path.EndsWith('\\') ? path : path + "\\", out var available, out _, out _)) throw Failure(Marshal.GetLastWin32Error(), path);
        return (long)Math.Min(available, long.MaxValue);
    }
    public static SafeFileHandle OpenDirectoryWithoutFollowingLinks(string path)
    {
        // FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, OPEN_EXISTING.
        var handle = CreateFile(path, FileGenericRead, ShareAll, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
        if (handle.IsInvalid) { var error = Marshal.GetLastWin32Error(); handle.Dispose(); throw Failure(error, path); }
        try { AssertDirectory(handle); return handle; }
        catch { handle.Dispose(); throw; }
    }
    /// <summary>
    /// Creates the directory and any missing ancestors. An existing name is left to the caller,
    /// which opens it and refuses anything that is not a real directory.
    /// </summary>
    internal static void CreateDirectories(string path)
    {
        if (CreateDirectory(path, IntPtr.Zero)) return;
        var error = Marshal.GetLastWin32Error();
        if (error == ErrorPathNotFound && Path.GetDirectoryName(path) is { } parent)
        {
            CreateDirectories(parent);
            if (CreateDirectory(path, IntPtr.Zero)) return;
            error = Marshal.GetLastWin32Error();
        }
        if (error != ErrorAlreadyExists) throw Failure(error, path);
    }
    /// <summary>
    /// The handle's final path as a drive path: "\\?\C:\Games\" becomes "C:\Games", and
    /// "\\?\UNC\server\share" becomes "\\server\share".
    /// </summary>
    internal static string FinalPath(SafeFileHandle handle)
    {
        var buffer = new char[260];
        while (true)
        {
            var used = GetFinalPathNameByHandle(handle, buffer, (uint)buffer.Length, 0);
            if (used == 0) throw Failure(Marshal.GetLastWin32Error(), null);
            // A result at least as long as the buffer is the size needed, including the terminator.
            if (used >= buffer.Length) { buffer = new char[used]; continue; }
            var path = new string(buffer, 0, (int)used);
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) path = @"\\" + path.Substring(8);
            else if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) path = path.Substring(4);
            return path.TrimEnd('\\');
        }
    }
    /// <summary>
    /// A reparse point is reported as a non-directory, so no caller walks into it.
    /// </summary>
    internal static List<(string Name, bool IsDirectory)> Entries(SafeFileHandle directory)
    {
        var entries = new List<(string Name, bool IsDirectory)>();
        var buffer = new byte[64 * 1024];
        // FileFullDirectoryRestartInfo starts from the first entry; FileFullDirectoryInfo continues.
        for (var kind = 15; ; kind = 14)
        {
            if (!GetFileInformationByHandleEx(directory, kind, buffer, (uint)buffer.Length))
            {
                var error = Marshal.GetLastWin32Error();
                if (error == ErrorNoMoreFiles) return entries;
                throw Failure(error, null);
            }
            // FILE_FULL_DIR_INFO: NextEntryOffset at 0, FileAttributes at 56, FileNameLength (bytes)
            // at 60, FileName at 68.
            var offset = 0;
            while (true)
            {
                var attributes = BitConverter.ToUInt32(buffer, offset + 56);
                var name = Encoding.Unicode.GetString(buffer, offset + 68, BitConverter.ToInt32(buffer, offset + 60));
                if (name is not "." and not "..") entries.Add((name, (attributes & AttributeDirectory) != 0 && (attributes & AttributeReparsePoint) == 0));
                var next = BitConverter.ToInt32(buffer, offset);
                if (next == 0) break;
                offset += next;
            }
        }
    }
    internal static SafeFileHandle Duplicate(SafeFileHandle handle)
    {
        // DUPLICATE_SAME_ACCESS.
        if (!DuplicateHandle(GetCurrentProcess(), handle, GetCurrentProcess(), out var duplicate, 0, false, 2)) throw Failure(Marshal.GetLastWin32Error(), null);
        return new SafeFileHandle(duplicate, true);
    }
    /// <summary>
    /// Renames the open file to newName inside parentDirectory, replacing an existing file of that
    /// name.
    /// </summary>
    internal static void Rename(SafeFileHandle file, SafeFileHandle parentDirectory, string newName)
    {
        RequireComponent(newName);
        var name = Encoding.Unicode.GetBytes(newName);
        // FILE_RENAME_INFORMATION: ReplaceIfExists at 0, RootDirectory at pointer alignment, a
        // 4-byte FileNameLength, then the UTF-16 name.
        var rootOffset = IntPtr.Size;
        var lengthOffset = rootOffset + IntPtr.Size;
        var nameOffset = lengthOffset + 4;
        var size = Math.Max(IntPtr.Size == 8 ? 24 : 16, nameOffset + name.Length);
        var data = Marshal.AllocHGlobal(size);
        var added = false;
        try
        {
            parentDirectory.DangerousAddRef(ref added);
            Marshal.Copy(new byte[size], 0, data, size);
            Marshal.WriteByte(data, 0, 1);
            Marshal.WriteIntPtr(data, rootOffset, parentDirectory.DangerousGetHandle());
            Marshal.WriteInt32(data, lengthOffset, name.Length);
            Marshal.Copy(name, 0, data + nameOffset, name.Length);
            // Information class 10 is FileRenameInformation.
            var status = NtSetInformationFile(file, out _, data, (uint)size, 10);
            if (status < 0) throw Failure(RtlNtStatusToDosError(status), newName);
        }
        finally { if (added) parentDirectory.DangerousRelease(); Marshal.FreeHGlobal(data); }
    }
    /// <summary>
    /// POSIX semantics remove the name at once even while another process still holds the file
    /// open, so the parent directory can be removed right after. Volumes and systems without
    /// FileDispositionInfoEx fall back to the classic delete-on-close disposition.
    /// </summary>
    internal static void DeleteFile(SafeFileHandle handle)
    {
        // FILE_DISPOSITION_FLAG_DELETE | FILE_DISPOSITION_FLAG_POSIX_SEMANTICS.
        var flags = 3u;
        if (SetFileInformationByHandle(handle, 21, ref flags, 4)) return;
        var error = Marshal.GetLastWin32Error();
        if (error is ErrorInvalidFunction or ErrorNotSupported or ErrorInvalidParameter)
        {
            var deleteFile = 1u;
            if (SetFileInformationByHandle(handle, 4, ref deleteFile, 4)) return;
            error = Marshal.GetLastWin32Error();
        }
        throw Failure(error, null);
    }
    internal static void AssertDirectory(SafeFileHandle handle)
    {
        var attributes = Attributes(handle);
        if ((attributes & AttributeReparsePoint) != 0) throw Refused(ErrorStoppedOnSymlink, null);
        if ((attributes & AttributeDirectory) == 0) throw Refused(ErrorDirectory, null);
    }
    internal static void AssertContained(SafeFileHandle handle, string canonicalRoot)
    {
        var path = FinalPath(handle);
        if (!path.Equals(canonicalRoot, StringComparison.OrdinalIgnoreCase) && !path.StartsWith(canonicalRoot + "\\", StringComparison.OrdinalIgnoreCase)) throw Refused(ErrorBadPathname, path);
    }
    /// <summary>
    /// Opens one component relative to parent with NtCreateFile. disposition is the NT create
    /// disposition (1 = FILE_OPEN, 2 = FILE_CREATE, 3 = FILE_OPEN_IF, 4 = FILE_OVERWRITE,
    /// 5 = FILE_OVERWRITE_IF). Files share only read; directories share everything, since
    /// the tree keeps them open while their contents are written, renamed and deleted.
    /// </summary>
    internal static SafeFileHandle Child(SafeFileHandle parent, string name, bool directory, uint disposition, FileAccess access, bool delete)
    {
        RequireComponent(name);
        // A handle opened for deletion may also clear a read-only attribute that would block it.
        var rights = FileReadAttributes | (access.HasFlag(FileAccess.Read) ? FileGenericRead : 0) | (access.HasFlag(FileAccess.Write) ? FileGenericWrite : 0) | (delete ? Delete | FileWriteAttributes : 0);
        var options = (directory ? DirectoryFile : NonDirectoryFile) | SynchronousIoNonAlert | OpenReparsePoint;
        var buffer = Marshal.StringToHGlobalUni(name);
        var unicode = Marshal.AllocHGlobal(Marshal.SizeOf<UnicodeString>());
        var added = false;
        IntPtr raw;
        int status;
        try
        {
            Marshal.StructureToPtr(new UnicodeString { Length = (ushort)(name.Length * 2), MaximumLength = (ushort)(name.Length * 2), Buffer = buffer }, unicode, false);
            parent.DangerousAddRef(ref added);
            // OBJ_CASE_INSENSITIVE, as Win32 path opens use.
            var attributes = new ObjectAttributes { Length = Marshal.SizeOf<ObjectAttributes>(), RootDirectory = parent.DangerousGetHandle(), ObjectName = unicode, Attributes = 0x40 };
            status = NtCreateFile(out raw, rights, ref attributes, out _, IntPtr.Zero, 0, directory ? ShareAll : ShareRead, disposition, options, IntPtr.Zero, 0);
        }
        finally { if (added) parent.DangerousRelease(); Marshal.FreeHGlobal(unicode); Marshal.FreeHGlobal(buffer); }
        if (status < 0) throw Failure(RtlNtStatusToDosError(status), name);
        var handle = new SafeFileHandle(raw, true);
        try
        {
            if ((Attributes(handle) & AttributeReparsePoint) != 0) throw Refused(ErrorStoppedOnSymlink, name);
            return handle;
        }
        catch { handle.Dispose(); throw; }
    }
}
