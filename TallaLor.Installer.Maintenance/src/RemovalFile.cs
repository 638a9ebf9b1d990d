using System.IO;
using System.Reflection;
using Microsoft.Win32.SafeHandles;
using TallaLor.Engine.Windows;

namespace TallaLor.Engine.Application;

/// <summary>Files opened for removal through their parent folder's handle, without following links.</summary>
internal static class RemovalFile
{
    private static readonly MethodInfo Child = typeof(NativeFileSystem).GetMethod("Child", BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// Opens an existing file for deletion, sharing only reads, so a file that another program
    /// holds open for writing or deletion fails here before anything is removed.
    /// </summary>
    public static SafeFileHandle Open(SafeFileHandle parentDirectory, string name)
    {
        return TallaLor.Installer.Maintenance.ProductTree.Invoke(() => (SafeFileHandle)Child.Invoke(null, [parentDirectory, name, false, 1u, FileAccess.Read, true])!);
    }

    public static long Length(SafeFileHandle handle) => RandomAccess.GetLength(handle);

    /// <summary>A read-only file or folder is made writable first, so the delete by handle can remove it.</summary>
    public static void Delete(SafeFileHandle handle, Action delete)
    {
        var attributes = File.GetAttributes(handle);
        if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(handle, attributes == FileAttributes.ReadOnly ? FileAttributes.Normal : attributes & ~FileAttributes.ReadOnly);
        delete();
    }
}
