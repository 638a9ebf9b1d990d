/*
 * Gives the installer a destination folder that refuses system folders. It accepts only an empty
 * folder or a resumable one with engine state kept under .tallalor-install. Payload files are
 * written to hashed staging files inside that folder first. CommitStaging then renames each one
 * into place through directory handles from NativeTree. Engine state files use a
 * temp-file-then-rename pattern. Dispose must run to release open stage handles and the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using TallaLor.Engine.Core.Protocol;
using System.Security.Cryptography;
using System.Runtime;
using TallaLor.Installer.Compatibility;

namespace TallaLor.Engine.Windows;

/// <summary>
/// Writes install files only through handles from NativeTree, stages them before commit, and keeps
/// engine state under .tallalor-install.
/// </summary>
public sealed class SafeDestination : IDestinationWriter, IDisposable
{
    private readonly NativeTree tree;
    public string RootPath => tree.RootPath;
    public string CanonicalRoot => tree.CanonicalRoot;
    /// <summary>
    /// Maps each manifest-relative path to the open handle of its staged temp file. Keys ignore
    /// case. An entry lives from CreateStaging until a successful CommitStaging or Dispose.
    /// </summary>
    private readonly Dictionary<string, SafeFileHandle> stages = new(StringComparer.OrdinalIgnoreCase);
    private SafeDestination(NativeTree tree) { this.tree = tree; }
    /// <summary>
    /// Trimming the trailing separator makes "C:\Windows\" compare equal to "C:\Windows". The
    /// Windows folder and everything below it are rejected. The two Program Files folders are
    /// rejected only as exact roots, so "C:\Program Files\Game" passes while "C:\Program Files"
    /// fails.
    /// </summary>
    internal static void ValidateRoot(string root)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (windows.Length > 0 && (full.Equals(windows, StringComparison.OrdinalIgnoreCase) || full.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) throw new InstallerEngineException(ErrorCode.PreconditionFailed);
        foreach (var denied in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }) if (denied.Length > 0 && full.Equals(denied, StringComparison.OrdinalIgnoreCase)) throw new InstallerEngineException(ErrorCode.PreconditionFailed);
    }
    public static SafeDestination Open(string root, bool allowOwnedResume)
    {
        ValidateRoot(root);
        var tree = new NativeTree(root);
        var result = new SafeDestination(tree);
        try
        {
            var entries = NativeFileSystem.Entries(tree.Root);
            // An empty folder is a fresh install and needs no state checks.
            if (entries.Count == 0) return result;
            // A non-empty folder is resumed only when the caller allows it and a .tallalor-install
            // directory is present.
            if (!allowOwnedResume || !entries.Any(entry => entry.Name.Equals(".tallalor-install", StringComparison.OrdinalIgnoreCase) && entry.IsDirectory)) throw new InstallerEngineException(ErrorCode.DestinationNotEmpty);
            // state.json marks committed state. Otherwise bootstrap.json is read, and its state
            // sits under a "state" property.
            var committed = result.InternalExists("state.json");
            if (!committed && !result.InternalExists("bootstrap.json"))
            {
                // With neither file present, resuming is allowed only if nothing exists except the
                // engine folder and leftover bootstrap temp files.
                if (result.IsUninitialized) return result;
                throw new InstallerEngineException(ErrorCode.IoFailure);
            }
            using var document = JsonDocument.Parse(result.ReadInternal(committed ? "state.json" : "bootstrap.json", 32 * 1024 * 1024));
            var state = committed ? document.RootElement : document.RootElement.GetProperty("state");
            // A resume is refused if the schema is not 1, the install already completed, or the
            // state names a different destination than this root.
            if (state.GetProperty("schemaVersion").GetInt32() != 1 || state.GetProperty("phase").GetString() == "Completed" || !string.Equals(state.GetProperty("destination").GetString(), tree.RootPath, StringComparison.OrdinalIgnoreCase)) throw new InstallerEngineException(ErrorCode.DestinationNotEmpty);
            return result;
        }
        catch (Exception exception)
        {
            // The half-opened destination is released on every failure. JSON parse errors and
            // missing properties are rethrown as IoFailure, while engine exceptions pass through
            // unchanged.
            result.Dispose();
            if (exception is InstallerEngineException) throw;
            throw new InstallerEngineException(ErrorCode.IoFailure, null, exception);
        }
    }
    /// <summary>
    /// Staged files are named by the lowercase hex SHA-256 of the UTF-8 relative path. This gives a
    /// fixed 64-character name under .tallalor-install/staging regardless of the target's depth.
    /// </summary>
    private static string StagePath(string path) => "staging/" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(path))).ToLowerInvariant() + ".tmp";
    public Stream CreateStaging(string relativePath)
    {
        ManifestValidator.ValidateRelativePath(relativePath);
        var slash = relativePath.LastIndexOf('/');
        // Opens the target's parent directory with the same flag CreateDirectory uses, before any
        // staged bytes are written.
        tree.DirectoryHandle(slash < 0 ? "" : relativePath.Substring(0, slash), true);
        // Staging the same path again drops the earlier handle, so each path keeps at most one
        // stage.
        if (stages.Remove(relativePath, out var old)) old.Dispose();
        var handle = tree.FileHandle(".tallalor-install/" + StagePath(relativePath), FileMode.OpenOrCreate, FileAccess.ReadWrite, true);
        stages.Add(relativePath, handle);
        // The stream wraps a duplicate of the handle. Closing the stream therefore leaves the
        // stored handle open for the later rename.
        var stream = new FileStream(NativeFileSystem.Duplicate(handle), FileAccess.ReadWrite, 64 * 1024, false);
        // OpenOrCreate may reopen an old stage file, so truncating discards any stale content.
        stream.SetLength(0); return stream;
    }
    public Stream OpenRead(string relativePath) { ManifestValidator.ValidateRelativePath(relativePath); return new FileStream(tree.FileHandle(relativePath, FileMode.Open, FileAccess.Read, false), FileAccess.Read, 64 * 1024, false); }
    public void CommitStaging(string relativePath)
    {
        ManifestValidator.ValidateRelativePath(relativePath);
        // Committing requires an earlier CreateStaging for this exact path (case ignored).
        if (!stages.TryGetValue(relativePath, out var handle)) throw new InstallerEngineException(ErrorCode.PreconditionFailed, relativePath);
        var slash = relativePath.LastIndexOf('/');
        var parent = tree.DirectoryHandle(slash < 0 ? "" : relativePath.Substring(0, slash), true);
        // The staged file is moved by handle into the parent under the final file name. If the
        // rename throws, the stage entry stays and Dispose closes it.
        NativeFileSystem.Rename(handle, parent, relativePath.Substring(slash + 1));
        handle.Dispose(); stages.Remove(relativePath);
    }
    public void CreateDirectory(string relativePath) { ManifestValidator.ValidateRelativePath(relativePath); tree.DirectoryHandle(relativePath, true); }
    /// <summary>
    /// Internal names are validated as if they sat under an "internal/" folder, then mapped into
    /// .tallalor-install.
    /// </summary>
    private static string Internal(string path) { ManifestValidator.ValidateRelativePath("internal/" + path); return ".tallalor-install/" + path; }
    /// <summary>
    /// Create truncates existing content and Append seeks to the end. Other modes leave the
    /// position at the start.
    /// </summary>
    public Stream OpenInternal(string path, FileMode mode, FileAccess access) { var stream = new FileStream(tree.FileHandle(Internal(path), mode, access, false), access, 64 * 1024, false); if (mode is FileMode.Create) stream.SetLength(0); if (mode is FileMode.Append) stream.Position = stream.Length; return stream; }
    /// <summary>
    /// The size is checked before copying and again after, so a file that grows while being read
    /// still cannot exceed maxBytes.
    /// </summary>
    public byte[] ReadInternal(string path, int maxBytes) { using var stream = OpenInternal(path, FileMode.Open, FileAccess.Read); if (stream.Length > maxBytes) throw new InstallerEngineException(ErrorCode.IoFailure); using var buffer = new MemoryStream(); stream.CopyTo(buffer); if (buffer.Length > maxBytes) throw new InstallerEngineException(ErrorCode.IoFailure); return buffer.ToArray(); }
    public void WriteInternalAtomic(string path, byte[] bytes)
    {
        // The temp name ends in a 32-hex-digit GUID. For bootstrap.json this matches the leftover
        // pattern that IsUninitialized accepts.
        var final = Internal(path); var temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using var tempHandle = tree.FileHandle(temp, FileMode.CreateNew, FileAccess.ReadWrite, true);
        // Flush(true) pushes the bytes to disk before the rename makes them visible under the
        // final name.
        using (var stream = new FileStream(NativeFileSystem.Duplicate(tempHandle), FileAccess.ReadWrite, 64 * 1024, false)) { stream.Write(bytes); stream.Flush(true); }
        var slash = final.LastIndexOf('/'); var parent = tree.DirectoryHandle(final.Substring(0, slash), true);
        Runtime.RetryMetadataRename(tempHandle, parent, final.Substring(slash + 1), NativeFileSystem.Rename);
    }
    /// <summary>
    /// Tree entries use full relative names, for example ".tallalor-install/state.json".
    /// </summary>
    public bool InternalExists(string path) => tree.AllEntries().Any(e => !e.IsDirectory && e.Name.Equals(Internal(path), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// An empty tree also counts as uninitialized, because All returns true for no entries.
    /// </summary>
    public bool IsUninitialized => tree.AllEntries().All(e => e.IsDirectory ? e.Name.Equals(".tallalor-install", StringComparison.OrdinalIgnoreCase) : Regex.IsMatch(e.Name, @"^\.tallalor-install/bootstrap\.json\.[0-9a-f]{32}\.tmp$", RegexOptions.IgnoreCase));
    public IReadOnlyList<(string Name, bool IsDirectory)> Entries() => tree.AllEntries();
    public void DeleteInternal(string path) { using var handle = tree.FileHandle(Internal(path), FileMode.Open, FileAccess.ReadWrite, true); NativeFileSystem.DeleteFile(handle); }
    /// <summary>
    /// Removing the engine folder is allowed only when no stages are open and state.json records
    /// phase Completed.
    /// </summary>
    public void CleanupCompletedInstall() { using var state = JsonDocument.Parse(ReadInternal("state.json", 32 * 1024 * 1024)); if (stages.Count != 0 || state.RootElement.GetProperty("phase").GetString() != "Completed") throw new InstallerEngineException(ErrorCode.IoFailure); tree.DeleteDirectoryTree(".tallalor-install"); }
    public void MoveInternal(string from, string to)
    {
        var final = Internal(to);
        using var source = tree.FileHandle(Internal(from), FileMode.Open, FileAccess.ReadWrite, true);
        // Moves by handle into the destination's parent directory without any retry, unlike
        // WriteInternalAtomic.
        var slash = final.LastIndexOf('/'); NativeFileSystem.Rename(source, tree.DirectoryHandle(final.Substring(0, slash), true), final.Substring(slash + 1));
    }
    /// <summary>
    /// Closes every uncommitted stage handle before the tree itself.
    /// </summary>
    public void Dispose() { foreach (var handle in stages.Values) handle.Dispose(); stages.Clear(); tree.Dispose(); }
}
