/*
 * Gives an installer migration step handle-based access to a dedicated game folder through a
 * native directory tree type that is created by reflection from the engine assembly. The
 * operations cover validating the root, listing and probing relative paths, reading, hashing,
 * creating, renaming and deleting files. Every file open goes through Handle, which rejects files
 * whose link count is not exactly one. Move, DeleteExact and MoveDirectory first compare a SHA-256
 * digest or a volume/file-index identity with an expected value, then act on the same handle they
 * checked. WriteJournal chains records by embedding the previous record's hash. MigrationSettings
 * loads a settings helper assembly only after its size and digest match a MigrationPin.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Windows;
using Microsoft.Win32.SafeHandles;

namespace TallaLor.Installer.Migration;

internal sealed class MigrationTree : IDisposable
{
    /// <summary>
    /// Passing true to GetType makes a missing type throw during type initialization instead of
    /// leaving a null.
    /// </summary>
    private static readonly Type TreeType = typeof(SafeDestination).Assembly.GetType("TallaLor.Engine.Windows.NativeTree", true)!;
    private static readonly MethodInfo DeleteFile = typeof(NativeFileSystem).GetMethod("DeleteFile", BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly MethodInfo AssertDirectory = typeof(NativeFileSystem).GetMethod("AssertDirectory", BindingFlags.NonPublic | BindingFlags.Static)!;
    /// <summary>
    /// Per-async-flow callbacks, and null means nothing runs. BeforeMove fires just before the
    /// native rename call, and BeforeMigrationIdentity fires just before the root identity is read.
    /// </summary>
    internal static readonly AsyncLocal<Action?> BeforeMove = new();
    internal static readonly AsyncLocal<Action?> BeforeMigrationIdentity = new();
    /// <summary>
    /// The NativeTree instance owns the pinned root handle and a "directories" dictionary of cached
    /// directory handles that MoveDirectory prunes. It is released by Dispose.
    /// </summary>
    private readonly object tree;
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out NativeIdentity info);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);
    /// <summary>
    /// Returns an NTSTATUS, where a negative value means failure. Rename turns it into a Win32
    /// error through RtlNtStatusToDosError.
    /// </summary>
    [DllImport("ntdll.dll")] private static extern int NtSetInformationFile(SafeFileHandle file, out IoStatus status, nint data, uint length, int kind);
    [DllImport("ntdll.dll")] private static extern uint RtlNtStatusToDosError(int status);
    private struct IoStatus { public nint Status; public nint Information; }
    /// <summary>
    /// Follows the BY_HANDLE_FILE_INFORMATION layout: Volume is the volume serial number, IndexHigh
    /// and IndexLow form the file index, and Links is the hard-link count.
    /// </summary>
    private struct NativeIdentity { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
    public string Root { get; }
    /// <summary>
    /// The root's final path with the leading \\?\ removed, for example \\?\D:\Games\Ymir becomes
    /// D:\Games\Ymir. It stays null on instances built for inspection only.
    /// </summary>
    public string PhysicalRoot { get; }
    /// <summary>
    /// Volume as 8 hex digits, a colon, then 16 hex digits of file index. Volume 0x1A2B with index
    /// 0x10 gives 00001a2b:0000000000000010.
    /// </summary>
    public string Identity { get; }
    /// <summary>
    /// Reflection wraps thrown exceptions in TargetInvocationException. This rethrows the inner
    /// exception with its original type and stack, so callers can catch IOException and similar
    /// types directly. The trailing bare throw is never reached.
    /// </summary>
    internal static T Invoke<T>(Func<T> action)
    {
        try { return action(); } catch (TargetInvocationException error) when (error.InnerException != null) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
    }

    public MigrationTree(string root) : this(root, true) { }

    /// <summary>
    /// Builds an instance without capturing identity, so Identity and PhysicalRoot stay null. It
    /// still throws if a path component is ambiguous or has the wrong type.
    /// </summary>
    internal static bool HasActiveMigration(string root)
    {
        using var inspection = new MigrationTree(root, false);
        return inspection.Exists("TallaLorExt/Installer/Migration", true);
    }

    private MigrationTree(string root, bool requireMigrationIdentity)
    {
        // Trimming makes a drive root such as C:\ become C: (length 2), which the length check
        // rejects along with any other path of three characters or fewer.
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if (!Directory.Exists(root) || root.Length <= 3) throw new InstallerEngineException(ErrorCode.SafetyRejected, "Choose an available, dedicated game folder.");
        // Any listed special folder is rejected as an exact match. Subfolders are rejected only
        // under Windows and System, so a folder inside Program Files passes but Program Files
        // itself does not.
        foreach (var special in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Personal })
        {
            var protected_ = Environment.GetFolderPath(special).TrimEnd(Path.DirectorySeparatorChar);
            // GetFolderPath returns an empty string for folders that are unavailable on this
            // machine. An empty string would otherwise match every root through StartsWith.
            if (protected_.Length == 0) continue;
            if (root.Equals(protected_, StringComparison.OrdinalIgnoreCase) ||
                ((special == Environment.SpecialFolder.Windows || special == Environment.SpecialFolder.System) &&
                 root.StartsWith(protected_ + "\\", StringComparison.OrdinalIgnoreCase)))
                throw new InstallerEngineException(ErrorCode.SafetyRejected, "Choose a dedicated game folder instead of a system or personal root.");
        }
        // Activator wraps constructor exceptions, so the construction goes through Invoke to
        // unwrap them.
        tree = Invoke(() => Activator.CreateInstance(TreeType, [root])!);
        try
        {
            Root = (string)TreeType.GetProperty("RootPath")!.GetValue(tree)!;
            if (!requireMigrationIdentity) return;
            BeforeMigrationIdentity.Value?.Invoke();
            // The identity is read from the already-open root handle rather than from the path, so
            // it describes the directory the tree has pinned.
            if (!GetFileInformationByHandle((SafeFileHandle)TreeType.GetProperty("Root")!.GetValue(tree)!, out var identity))
                throw new IOException("Could not verify the existing game folder identity.", new Win32Exception(Marshal.GetLastWin32Error()));
            Identity = $"{identity.Volume:x8}:{identity.IndexHigh:x8}{identity.IndexLow:x8}";
            var target = new StringBuilder(32768);
            // On success the return value is the character count without the terminator. If the
            // buffer is too small it returns the required size, which is why a value at or above
            // capacity is treated as too long.
            var used = GetFinalPathNameByHandle((SafeFileHandle)TreeType.GetProperty("Root")!.GetValue(tree)!, target, (uint)target.Capacity, 0);
            if (used == 0) throw new IOException("Could not resolve the pinned migration folder.", new Win32Exception(Marshal.GetLastWin32Error()));
            if (used >= target.Capacity) throw new PathTooLongException("The pinned migration folder exceeds the supported path length.");
            var physical = target.ToString();
            // Only drive-letter forms such as \\?\C:\... pass, because index 5 must be the colon.
            // UNC results (\\?\UNC\...) and volume-GUID paths are rejected.
            if (!physical.StartsWith(@"\\?\", StringComparison.Ordinal) || physical.Length < 7 || physical[5] != ':')
                throw new InstallerEngineException(ErrorCode.SafetyRejected, "Choose a dedicated folder on a local drive.");
            PhysicalRoot = physical.Substring(4).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// With create set to true, missing directories are created. Callers in this class do not
    /// dispose the returned handle.
    /// </summary>
    private SafeFileHandle DirectoryHandle(string path, bool create) => Invoke(() => (SafeFileHandle)TreeType.GetMethod("DirectoryHandle")!.Invoke(tree, [path, create])!);
    internal SafeFileHandle Handle(string path, FileMode mode, FileAccess access, bool delete = false)
    {
        ManifestValidator.ValidateRelativePath(path);
        var handle = Invoke(() => (SafeFileHandle)TreeType.GetMethod("FileHandle")!.Invoke(tree, [path, mode, access, delete])!);
        try
        {
            // A link count other than one rejects hard-linked files, so a write or delete cannot
            // reach content that is also visible under another name. On success the caller owns
            // the handle.
            if (!GetFileInformationByHandle(handle, out var identity) || identity.Links != 1) throw new IOException("A linked or unidentified migration file was rejected.");
            return handle;
        }
        catch { handle.Dispose(); throw; }
    }

    /// <summary>
    /// Depth-first walk using a stack, with results in no sorted order. Opaque directories are
    /// listed but not descended into.
    /// </summary>
    public List<(string Path, bool Directory)> Entries()
    {
        var entries = new List<(string, bool)>(); var pending = new Stack<string>(); pending.Push("");
        var enumerate = typeof(NativeFileSystem).GetMethod("Entries", BindingFlags.NonPublic | BindingFlags.Static)!;
        while (pending.Count != 0)
        {
            var parent = pending.Pop();
            foreach (var (name, directory) in Invoke(() => (List<(string Name, bool Directory)>)enumerate.Invoke(null, [DirectoryHandle(parent, false)])!))
            {
                var relative = parent.Length == 0 ? name : parent + "/" + name;
                if (directory) ValidateDirectoryPath(relative); else ManifestValidator.ValidateRelativePath(relative);
                // Checked before adding, so at most 100000 entries are kept. A path with 32 or
                // more slashes (33 or more levels) aborts the whole listing.
                if (entries.Count >= 100000 || relative.Count(character => character == '/') >= 32) throw new IOException("The existing client inventory exceeds its bounded limits.");
                entries.Add((relative, directory));
                if (directory && !MigrationPolicy.OpaqueDirectory(relative)) pending.Push(relative);
            }
        }
        return entries;
    }

    /// <summary>
    /// Walks one component at a time with case-insensitive matching. Exists("a/b.txt") needs "a" to
    /// be a directory and "b.txt" to be a file. Two names that differ only in case, or a type
    /// mismatch, throw instead of returning false.
    /// </summary>
    public bool Exists(string path, bool directory = false)
    {
        if (directory) ValidateDirectoryPath(path); else ManifestValidator.ValidateRelativePath(path);
        var parent = "";
        var parts = path.Split('/');
        var enumerate = typeof(NativeFileSystem).GetMethod("Entries", BindingFlags.NonPublic | BindingFlags.Static)!;
        for (var index = 0; index < parts.Length; index++)
        {
            var entries = Invoke(() => (List<(string Name, bool Directory)>)enumerate.Invoke(null, [DirectoryHandle(parent, false)])!)
                .Where(entry => entry.Name.Equals(parts[index], StringComparison.OrdinalIgnoreCase)).ToArray();
            if (entries.Length == 0) return false;
            if (entries.Length != 1 || entries[0].Directory != (index < parts.Length - 1 || directory))
                throw new IOException("An existing migration path has the wrong type.");
            parent = parent.Length == 0 ? parts[index] : parent + "/" + parts[index];
        }
        return true;
    }

    /// <summary>
    /// Uses plain relative-path validation, so the .tallalor-install exemption does not apply here.
    /// </summary>
    public void CreateDirectory(string path) { ManifestValidator.ValidateRelativePath(path); DirectoryHandle(path, true); }
    public Stream Read(string path)
    {
        var handle = Handle(path, FileMode.Open, FileAccess.Read);
        // The FileStream takes ownership of the handle and closes it when the stream is disposed.
        return new FileStream(handle, FileAccess.Read, 65536, false);
    }

    public byte[] Read(string path, int limit)
    {
        using var stream = Read(path);
        using var result = new MemoryStream();
        // The limit is checked against the length at open time, and a file of exactly limit bytes
        // is accepted.
        if (stream.Length > limit) throw new InvalidDataException("Migration metadata exceeds its limit.");
        stream.CopyTo(result);
        return result.ToArray();
    }

    public Stream CreateNew(string path)
    {
        // CreateNew fails if the file already exists. The handle also carries delete access.
        var handle = Handle(path, FileMode.CreateNew, FileAccess.ReadWrite, true);
        return new FileStream(handle, FileAccess.ReadWrite, 65536, false);
    }

    public void WriteNew(string path, byte[] bytes)
    {
        using var stream = (FileStream)CreateNew(path);
        // Flush(true) forces the data to disk before the method returns.
        stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
    }

    /// <summary>
    /// Hashes from the stream's current position to the end and returns 64 lowercase hex
    /// characters.
    /// </summary>
    public static string Digest(Stream stream, CancellationToken cancellation = default)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var buffer = new byte[65536]; int read;
        // HashAlgorithm.ComputeHash(Stream) does not expose a cancellation point, so
        // cancellation is checked between digest blocks and again before finishing the digest.
        while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
        {
            cancellation.ThrowIfCancellationRequested();
            sha256.TransformBlock(buffer, 0, read, buffer, 0);
        }
        cancellation.ThrowIfCancellationRequested();
        sha256.TransformFinalBlock([], 0, 0);
        // BitConverter gives "AB-CD-..."; removing the dashes and lowering the case gives
        // "abcd...".
        return BitConverter.ToString(sha256.Hash!).Replace("-", "").ToLowerInvariant();
    }
    public string Digest(string path) { using var stream = Read(path); return Digest(stream); }
    /// <summary>
    /// The length is compared first, so the digest is skipped when sizes differ.
    /// </summary>
    public bool Matches(string path, long length, string sha256)
    { using var stream = Read(path); return stream.Length == length && Digest(stream) == sha256; }
    public MigrationPin Pin(string path)
    {
        using var stream = (FileStream)Read(path);
        // Size, digest and identity all come from one open handle, so they describe the same file.
        return new MigrationPin { Bytes = stream.Length, Sha256 = Digest(stream), Identity = IdentityOf(stream.SafeFileHandle) };
    }

    public string FileIdentity(string path)
    {
        using var handle = Handle(path, FileMode.Open, FileAccess.Read);
        return IdentityOf(handle);
    }

    private string IdentityOf(SafeFileHandle handle)
    {
        if (!GetFileInformationByHandle(handle, out var identity)) throw new IOException("Could not verify migration directory identity.");
        return $"{identity.Volume:x8}:{identity.IndexHigh:x8}{identity.IndexLow:x8}";
    }

    /// <summary>
    /// Opens the last path component relative to its parent's directory handle, with read/write
    /// access.
    /// </summary>
    private SafeFileHandle DirectoryForMove(string path)
    {
        ValidateDirectoryPath(path);
        var split = path.LastIndexOf('/');
        return Invoke(() => (SafeFileHandle)typeof(NativeFileSystem).GetMethod("Child", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(
            null, [DirectoryHandle(split < 0 ? "" : path.Substring(0, split), false), path.Substring(split + 1), true,
            1u, FileAccess.ReadWrite, true])!);
    }

    /// <summary>
    /// Only the exact single name .tallalor-install (in any case) bypasses ManifestValidator. Every
    /// other path, including paths below it, is validated.
    /// </summary>
    private static void ValidateDirectoryPath(string path)
    {
        if (!string.Equals(path, ".tallalor-install", StringComparison.OrdinalIgnoreCase)) ManifestValidator.ValidateRelativePath(path);
    }

    public string DirectoryIdentity(string path) { ValidateDirectoryPath(path); return IdentityOf(DirectoryHandle(path, false)); }

    /// <summary>
    /// After the cache is pruned, the directory is opened and its identity is checked on that
    /// handle, so the object renamed is the one that was verified.
    /// </summary>
    public void MoveDirectory(string from, string to, string expectedIdentity)
    {
        ValidateDirectoryPath(from);
        var cached = Invoke(() => (IDictionary<string, SafeFileHandle>)TreeType.GetField("directories",
            BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(tree)!);
        // Relative open handles must not outlive their NT name, so cached handles at or below
        // the moved directory are released before the rename.
        foreach (var stale in cached.Keys.Where(path => path.Equals(from, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(from + "/", StringComparison.OrdinalIgnoreCase)).OrderByDescending(path => path.Length).ToArray())
        { cached[stale].Dispose(); cached.Remove(stale); }
        using var handle = DirectoryForMove(from);
        if (IdentityOf(handle) != expectedIdentity) throw new IOException("The loose-data directory changed before quarantine.");
        Rename(handle, to, false, true);
    }

    /// <summary>
    /// Renames by handle. The target's parent directory handle is the root, and only the final name
    /// component is passed. The parent is created if missing and must be a real directory.
    /// </summary>
    private void Rename(SafeFileHandle file, string to, bool replace, bool directory = false)
    {
        if (directory) ValidateDirectoryPath(to); else ManifestValidator.ValidateRelativePath(to);
        var split = to.LastIndexOf('/');
        var parent = DirectoryHandle(split < 0 ? "" : to.Substring(0, split), true);
        Invoke<bool>(() => { AssertDirectory.Invoke(null, [parent]); return true; });
        var name = Encoding.Unicode.GetBytes(to.Substring(split + 1));
        // Buffer layout: a replace flag at byte 0, the parent handle at offset 8 on 64-bit (4 on
        // 32-bit), then the name length in bytes, then the UTF-16 name. On 64-bit, a.json (12
        // bytes) sits at offset 20, giving a 32-byte buffer with a 24-byte minimum.
        var rootOffset = IntPtr.Size == 8 ? 8 : 4;
        var lengthOffset = rootOffset + IntPtr.Size;
        var nameOffset = lengthOffset + 4;
        var bytes = new byte[Math.Max(IntPtr.Size == 8 ? 24 : 16, nameOffset + name.Length)];
        bytes[0] = replace ? (byte)1 : (byte)0;
        name.CopyTo(bytes, nameOffset);
        var data = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, data, bytes.Length);
            Marshal.WriteIntPtr(data, rootOffset, parent.DangerousGetHandle());
            Marshal.WriteInt32(data, lengthOffset, name.Length);
            BeforeMove.Value?.Invoke();
            var status = NtSetInformationFile(file, out _, data, (uint)bytes.Length, 10);
            // Keeps the SafeHandle from being finalized while its raw value is in use by the
            // native call.
            GC.KeepAlive(parent);
            if (status < 0) throw new IOException("A migration rename failed.", new Win32Exception((int)RtlNtStatusToDosError(status)));
        }
        finally { Marshal.FreeHGlobal(data); }
    }

    public static string JournalPath(string hash)
    {
        // Anything IsHash refuses is rejected before it is joined into the path.
        if (!ManifestValidator.IsHash(hash)) throw new InvalidDataException("Invalid migration journal identity.");
        return "TallaLorExt/Installer/Migration/journal/" + hash + ".json";
    }

    public string WriteJournal(byte[] bytes, string? previousHash)
    {
        if (previousHash != null && Digest(JournalPath(previousHash)) != previousHash)
            throw new IOException("The previous migration journal changed.");
        // The record is an ASCII header, the previous hash (or "-" for the first record), a
        // newline, then the payload. Its digest becomes both the file name and the value a later
        // call passes as previousHash.
        var prefix = Encoding.ASCII.GetBytes("Age of Ymir migration journal v1\n" + (previousHash ?? "-") + "\n");
        var record = new byte[prefix.Length + bytes.Length];
        prefix.CopyTo(record, 0); bytes.CopyTo(record, prefix.Length);
        using var stream = new MemoryStream(record, false);
        var hash = Digest(stream);
        // The complete record is written to a temporary file first and then activated
        // under its hash name with a create-only rename.
        var temporary = "TallaLorExt/Installer/Migration/journal/" + Guid.NewGuid().ToString("N") + ".tmp";
        WriteNew(temporary, record);
        // With replace set to false, the rename fails if a journal with the same hash already
        // exists.
        using (var file = Handle(temporary, FileMode.Open, FileAccess.ReadWrite, true)) Rename(file, JournalPath(hash), false);
        // The previous journal is checked again so that a change during the append is detected.
        if (previousHash != null && Digest(JournalPath(previousHash)) != previousHash)
            throw new IOException("The previous migration journal changed during append.");
        return hash;
    }

    public void Move(string from, string to, string expectedSha256, string? expectedIdentity = null)
    {
        // Delete access is needed because the same handle is renamed later.
        using var source = Handle(from, FileMode.Open, FileAccess.ReadWrite, true);
        if (expectedIdentity != null && IdentityOf(source) != expectedIdentity)
            throw new IOException("A migration file was replaced by another file.");
        // The digest is read through a duplicated handle, so disposing the guard stream leaves
        // source open for the rename.
        using (var guard = new FileStream(Invoke(() => (SafeFileHandle)typeof(NativeFileSystem).GetMethod("Duplicate",
            BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [source])!), FileAccess.Read))
            if (Digest(guard) != expectedSha256) throw new IOException("A migration file changed before activation.");
        // With replace set to false, the move fails if the destination already exists.
        Rename(source, to, false);
    }

    public void DeleteExact(string path, string expectedSha256)
    {
        using var handle = Handle(path, FileMode.Open, FileAccess.ReadWrite, true);
        using (var guard = new FileStream(Invoke(() => (SafeFileHandle)typeof(NativeFileSystem).GetMethod("Duplicate",
            BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [handle])!), FileAccess.Read))
            if (Digest(guard) != expectedSha256) throw new IOException("A migration cleanup file changed.");
        // The handle that was hashed is the one deleted, so the removed file is the one verified.
        Invoke(() => { DeleteFile.Invoke(null, [handle]); return true; });
    }
    /// <summary>
    /// Also reached from the constructor's failure path.
    /// </summary>
    public void Dispose() => (tree as IDisposable)?.Dispose();
}

/// <summary>
/// Expected size, lowercase hex SHA-256 and an optional identity string for one file.
/// </summary>
internal sealed class MigrationPin
{
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = "";
    public string? Identity { get; set; }
}

internal sealed class MigrationSettings
{
    private readonly object catalog;
    private readonly MethodInfo parse;
    internal MigrationSettings(byte[]? helper, MigrationPin? expected)
    {
        // A missing helper, a missing pin or a size mismatch all raise the same error before any
        // hashing.
        if (helper == null || expected == null || helper.Length != expected.Bytes)
            throw new InvalidDataException("The target settings helper is unavailable.");
        using (var stream = new MemoryStream(helper, false))
            if (MigrationTree.Digest(stream) != expected.Sha256)
                throw new InvalidDataException("The target settings helper changed.");
        // The assembly is loaded only after its size and digest have matched the pin.
        var assembly = Assembly.Load(helper);
        var schema = assembly.GetType("AgeOfYmir.TallaLorExtSettings.SettingsCatalog", true)!;
        catalog = schema.GetField("Instance", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        // Looks up Parse by its exact signature of a byte array and the catalog's type.
        parse = assembly.GetType("AgeOfYmir.TallaLorExtSettings.ConfigurationCodec", true)!
            .GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static, null, [typeof(byte[]), schema], null)!;
        if (catalog == null || parse == null) throw new InvalidDataException("The maintained settings codec is unavailable.");
    }

    internal object Parse(byte[] bytes)
    {
        // The limit is 1 << 20 = 1048576 bytes, and input of exactly that size is accepted.
        if (bytes == null || bytes.Length > (1 << 20)) throw new InvalidDataException("Player settings exceed their limit.");
        return MigrationTree.Invoke(() => parse.Invoke(null, [bytes, catalog])) ?? throw new InvalidDataException("The settings codec returned no configuration.");
    }
}

/// <summary>
/// Derives from IOException, so handlers for IOException also catch it. Its message tells the
/// player how to recover.
/// </summary>
public sealed class MigrationChibiEnabledException : IOException { public MigrationChibiEnabledException() : base("Close the game and turn off Chibi Mode in the launcher's Game Settings, then retry the installer. You can turn it on again after the update.") { } }
