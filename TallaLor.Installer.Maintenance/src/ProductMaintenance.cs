/*
 * Records, verifies, registers and removes an installed product through a signed product record
 * and an uninstaller kept inside the product folder. ValidateRelease is the shared gate: it checks
 * the publisher signature, the manifest hash and the ownership paths. ReadSnapshot adds a check
 * that a record belongs to the tree it was read from. Register writes the uninstaller and then the
 * record. The migration methods build MigrationArtifacts without writing files, and
 * CompleteMigration or RollbackMigration then settles the registration. Remove holds a destination
 * lease while it opens every selected file before deleting any, then prunes empty directories and
 * finally tries to remove the root.
 */
using TallaLor.Engine.Application;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Installation;
using TallaLor.Engine.Windows;
using TallaLor.Installer.Compatibility;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace TallaLor.Installer.Maintenance
{
    /// <summary>
    /// Stored as camelCase JSON at RecordPath. ReadSnapshot rejects it unless SchemaVersion is 1,
    /// ProductId parses as an "N" GUID, Root and RootIdentity match the tree, and UninstallerSha256
    /// passes ManifestValidator.IsHash.
    /// </summary>
    public sealed class ProductRecord
    {
        public int SchemaVersion { get; set; }
        public string ProductId { get; set; }
        public string Root { get; set; }
        /// <summary>
        /// Compared with ordinal equality against tree.Identity, while Root is compared ignoring
        /// case.
        /// </summary>
        public string RootIdentity { get; set; }
        public SignedLatest Envelope { get; set; }
        /// <summary>
        /// Raw manifest bytes, whose SHA-256 must equal the envelope's ManifestSha256 each time the
        /// record is read.
        /// </summary>
        public byte[] ManifestBytes { get; set; }
        /// <summary>
        /// Lowercase hex from Hash, compared as a plain string with the output of later Hash calls.
        /// </summary>
        public string UninstallerSha256 { get; set; }
    }
    public sealed class RemovalResult
    {
        public int RemovedFiles { get; internal set; }
        /// <summary>
        /// Lists files still present, plus RetainedMigrationPath if that entry survives.
        /// </summary>
        public string[] RemainingFiles { get; internal set; }
        public bool FolderRemoved { get; internal set; }
    }
    /// <summary>
    /// Built by PrepareMigration or PrepareMigrationRecovery and consumed by CompleteMigration or
    /// RollbackMigration. A null Previous means there was no earlier record, and rollback then
    /// removes the registration instead of restoring one.
    /// </summary>
    public sealed class MigrationArtifacts
    {
        public ProductRecord Record { get; internal set; }
        public ProductRecord Previous { get; internal set; }
        /// <summary>
        /// The exact serialized record, which CompleteMigration compares by hash with the file
        /// found on disk.
        /// </summary>
        public byte[] RecordBytes { get; internal set; }
        public byte[] PreviousBytes { get; internal set; }
        public byte[] Uninstaller { get; internal set; }
        /// <summary>
        /// Payload installed size plus uninstaller length, for example 1,000,000 + 200,000 =
        /// 1,200,000 bytes passed to registration.
        /// </summary>
        public long InstalledBytes { get; internal set; }
    }
    public static class ProductMaintenance
    {
        /// <summary>
        /// These paths are forward-slash and relative to the product root, while
        /// InstalledExecutable builds the same uninstaller location as an absolute path.
        /// </summary>
        public const string RecordPath = "TallaLorExt/Installer/product.json", UninstallerName = "Uninstall.exe", UninstallerPath = "TallaLorExt/Tools/" + UninstallerName;
        public const string RetainedMigrationPath = "TallaLorExt/Installer/Retained";
        /// <summary>
        /// Settable within the assembly, and every method here except Register and Remove uses
        /// whatever registration it currently returns.
        /// </summary>
        internal static Func<IProductRegistration> RegistrationFactory = () => new WindowsProductRegistration();
        const int MaxRecord = 16 * 1024 * 1024;
        /// <summary>
        /// MaxDepth 32 limits nesting while a record is deserialized, and camelCase keeps written
        /// and read property names consistent.
        /// </summary>
        static readonly System.Text.Json.JsonSerializerOptions Json = new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, MaxDepth = 32 };
        public static string InstalledExecutable(string root) => Path.Combine(root, "TallaLorExt", "Tools", UninstallerName);
        /// <summary>
        /// Produces 64 lowercase hex characters with no dashes, for example "AB-01-…" becomes
        /// "ab01…". Equality checks against stored hashes depend on this exact form.
        /// </summary>
        public static string Hash(byte[] bytes)
        {
            using var sha256 = SHA256.Create();
            return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Reads the embedded DER resource anew on each call and throws if the resource is absent.
        /// </summary>
        public static byte[] PublisherKey()
        {
            using var input = typeof(ProductMaintenance).Assembly.GetManifestResourceStream("TallaLor.Installer.Publisher.der");
            using var copy = new MemoryStream();
            if (input == null) throw new InvalidDataException("Publisher identity is unavailable.");
            input.CopyTo(copy); return copy.ToArray();
        }
        /// <summary>
        /// Loaded from the installer application assembly, not from this one.
        /// </summary>
        static byte[] UninstallerBytes()
        {
            using var input = Runtime.InstallerApplication().GetManifestResourceStream("TallaLor.Installer.Uninstall.exe");
            using var output = new MemoryStream();
            if (input == null) throw new InvalidDataException("Uninstaller is unavailable.");
            input.CopyTo(output); return output.ToArray();
        }
        /// <summary>
        /// Throws for any value that is not an InstallSession. Sessions in phases other than
        /// "Completed" are ignored without error.
        /// </summary>
        public static void InstallCompleted(object value)
        {
            var session = value as InstallSession;
            if (session == null) throw new InvalidDataException("Unexpected installation session.");
            if (session.Phase != "Completed") return;
            Register(session, UninstallerBytes(), PublisherKey(), RegistrationFactory());
        }
        /// <summary>
        /// When a valid record exists, adds the record, the uninstaller and their three directories
        /// to the ownership sets. With no record nothing is added. Any mismatch with this release
        /// or with the embedded uninstaller throws rather than leaving those files unclaimed.
        /// </summary>
        public static void IncludeOwnedPaths(string root, object value, object files, object directories)
        {
            var release = value as PinnedRelease;
            var owned = files as HashSet<string>; var ownedDirectories = directories as HashSet<string>;
            if (release == null || owned == null || ownedDirectories == null) throw new InvalidDataException("Unexpected installation ownership plan.");
            using var tree = new ProductTree(root);
            if (!tree.Exists(RecordPath)) return;
            var record = Read(tree, PublisherKey()); var uninstaller = Hash(UninstallerBytes());
            // Checks three things: the recorded manifest equals this release's, the recorded
            // uninstaller hash equals the embedded uninstaller's, and the file on disk hashes the
            // same.
            if (!record.ManifestBytes.SequenceEqual(release.ManifestBytes) || record.UninstallerSha256 != uninstaller || Hash(tree.Read(UninstallerPath, 256 * 1024 * 1024)) != uninstaller) throw new InvalidDataException("Registered maintenance files do not match this signed installation.");
            owned.Add(RecordPath); owned.Add(UninstallerPath);
            ownedDirectories.Add("TallaLorExt"); ownedDirectories.Add("TallaLorExt/Tools"); ownedDirectories.Add("TallaLorExt/Installer");
        }
        /// <summary>
        /// Needs a completed session and an uninstaller of 1 byte to 256 MiB. A matching existing
        /// record is re-registered unchanged, otherwise a new record with a fresh ProductId is
        /// created.
        /// </summary>
        public static ProductRecord Register(InstallSession session, byte[] uninstaller, byte[] publicKey, IProductRegistration registration)
        {
            if (session == null || session.Phase != "Completed" || uninstaller == null || uninstaller.Length == 0 || uninstaller.Length > 256 * 1024 * 1024)
                throw new InvalidDataException("Only a completed verified installation can be registered.");
            // The release is verified before the tree is opened, so an unsigned or altered
            // manifest never leads to a write.
            ValidateRelease(session.Release.Envelope, session.Release.ManifestBytes, publicKey);
            using var tree = new ProductTree(session.Destination);
            ProductRecord record;
            if (tree.Exists(RecordPath)) { record = Read(tree, publicKey); if (record.UninstallerSha256 != Hash(uninstaller) || !record.ManifestBytes.SequenceEqual(session.Release.ManifestBytes) || Hash(tree.Read(UninstallerPath, 256 * 1024 * 1024)) != record.UninstallerSha256) throw new InvalidDataException("Existing product differs from this installation."); }
            else
            {
                // With no record, an existing file at the uninstaller path is refused rather than
                // overwritten.
                if (tree.Exists(UninstallerPath)) throw new IOException("The uninstaller path already belongs to another file.");
                record = new ProductRecord { SchemaVersion = 1, ProductId = Guid.NewGuid().ToString("N"), Root = tree.Root, RootIdentity = tree.Identity, Envelope = session.Release.Envelope, ManifestBytes = session.Release.ManifestBytes, UninstallerSha256 = Hash(uninstaller) };
                // The uninstaller is written before the record, and a failed record write deletes
                // it again and rethrows, so no record is left pointing at a missing uninstaller.
                tree.WriteNew(UninstallerPath, uninstaller);
                try { tree.WriteNew(RecordPath, JsonSerializer.SerializeToUtf8Bytes(record, Json)); }
                catch { using (var handle = tree.OpenDelete(UninstallerPath)) tree.Delete(handle); throw; }
            }
            // Registration runs for both new and existing records, using the payload size plus the
            // uninstaller length.
            registration.Register(record, session.Release.Payload.InstalledBytes + uninstaller.Length); return record;
        }
        /// <summary>
        /// Computes the record and bytes for a migration without writing anything. The ProductId of
        /// an existing record wins, and proposedProductId is only used when no record exists,
        /// though it must still parse as an "N" GUID.
        /// </summary>
        public static MigrationArtifacts PrepareMigration(object value, string proposedProductId)
        {
            var session = value as InstallSession;
            if (session == null || session.Phase != "Completed" || !Guid.TryParseExact(proposedProductId, "N", out _)) throw new InvalidDataException("Invalid migration registration request.");
            var key = PublisherKey(); var uninstaller = UninstallerBytes(); ValidateRelease(session.Release.Envelope, session.Release.ManifestBytes, key);
            using (var tree = new ProductTree(session.Destination))
            {
                ProductRecord previous = null; byte[] previousBytes = null;
                // The previous record is kept as raw bytes as well as parsed, its uninstaller on
                // disk must still match it, and the current registration must accept it.
                if (tree.Exists(RecordPath)) { previousBytes = tree.Read(RecordPath, MaxRecord); previous = ReadSnapshot(tree, key, previousBytes); if (Hash(tree.Read(UninstallerPath, 256 * 1024 * 1024)) != previous.UninstallerSha256) throw new InvalidDataException("The existing uninstaller changed."); RegistrationFactory().Validate(previous); }
                else if (tree.Exists(UninstallerPath)) throw new InvalidDataException("An unrecognized existing uninstaller requires review.");
                var record = new ProductRecord { SchemaVersion = 1, ProductId = previous?.ProductId ?? proposedProductId, Root = tree.Root, RootIdentity = tree.Identity, Envelope = session.Release.Envelope, ManifestBytes = session.Release.ManifestBytes, UninstallerSha256 = Hash(uninstaller) };
                return new MigrationArtifacts { Record = record, Previous = previous, PreviousBytes = previousBytes, RecordBytes = JsonSerializer.SerializeToUtf8Bytes(record, Json), Uninstaller = uninstaller, InstalledBytes = session.Release.Payload.InstalledBytes + uninstaller.Length };
            }
        }
        /// <summary>
        /// Does not write files. It expects the prepared record and uninstaller to already be on
        /// disk at Record.Root, and registers only if the ProductId, the record bytes and the
        /// uninstaller hash all match.
        /// </summary>
        public static void CompleteMigration(object value)
        {
            var artifacts = value as MigrationArtifacts; if (artifacts == null) throw new InvalidDataException("Missing migration registration.");
            using (var tree = new ProductTree(artifacts.Record.Root))
            {
                var loaded = Read(tree, PublisherKey());
                if (loaded.ProductId != artifacts.Record.ProductId || Hash(tree.Read(RecordPath, MaxRecord)) != Hash(artifacts.RecordBytes) || Hash(tree.Read(UninstallerPath, 256 * 1024 * 1024)) != loaded.UninstallerSha256) throw new InvalidDataException("Migration maintenance files are incomplete.");
                RegistrationFactory().Register(loaded, artifacts.InstalledBytes);
            }
        }
        /// <summary>
        /// Like PrepareMigration, but the ProductId and previous snapshot come from the caller
        /// instead of disk. The snapshot is still checked against this tree's root and identity and
        /// its signed release, and null previousBytes means no previous record.
        /// </summary>
        public static MigrationArtifacts PrepareMigrationRecovery(object value, string productId, byte[] previousBytes)
        {
            var session = value as InstallSession;
            if (session == null || session.Phase != "Completed" || !Guid.TryParseExact(productId, "N", out _)) throw new InvalidDataException("Invalid migration recovery registration.");
            var key = PublisherKey(); var uninstaller = UninstallerBytes(); ValidateRelease(session.Release.Envelope, session.Release.ManifestBytes, key);
            using (var tree = new ProductTree(session.Destination))
            {
                var previous = previousBytes == null ? null : ReadSnapshot(tree, key, previousBytes);
                if (previous != null && previous.ProductId != productId) throw new InvalidDataException("The previous installed product identity changed.");
                var record = new ProductRecord { SchemaVersion = 1, ProductId = productId, Root = tree.Root, RootIdentity = tree.Identity, Envelope = session.Release.Envelope, ManifestBytes = session.Release.ManifestBytes, UninstallerSha256 = Hash(uninstaller) };
                return new MigrationArtifacts { Record = record, Previous = previous, PreviousBytes = previousBytes, RecordBytes = JsonSerializer.SerializeToUtf8Bytes(record, Json), Uninstaller = uninstaller, InstalledBytes = session.Release.Payload.InstalledBytes + uninstaller.Length };
            }
        }
        /// <summary>
        /// With no previous record the registration is removed, using the Windows-specific
        /// migration removal when that type is in use. Otherwise the previous record is
        /// re-registered, sized from its signed payload plus the current length of the uninstaller
        /// file under its root.
        /// </summary>
        public static void RollbackMigration(object value)
        {
            var artifacts = value as MigrationArtifacts; if (artifacts == null) throw new InvalidDataException("Missing migration rollback authority.");
            var registration = RegistrationFactory();
            if (artifacts.Previous == null) { if (registration is WindowsProductRegistration windows) windows.RemoveMigrationRegistration(artifacts.Record); else registration.Remove(artifacts.Record); }
            else { var payload = LatestSigner.Verify(artifacts.Previous.Envelope, PublisherKey()); registration.Register(artifacts.Previous, payload.InstalledBytes + new FileInfo(InstalledExecutable(artifacts.Previous.Root)).Length); }
        }
        /// <summary>
        /// Accepts manifests of 1 byte to 8 MiB. It verifies the signature, the manifest hash and
        /// ManifestValidator, requires the launcher entry point, and returns the parsed manifest
        /// for callers that need its file list.
        /// </summary>
        static ReleaseManifest ValidateRelease(SignedLatest envelope, byte[] bytes, byte[] publicKey)
        {
            if (bytes == null || bytes.Length <= 0 || bytes.Length > 8 * 1024 * 1024) throw new InvalidDataException("Invalid removal manifest.");
            var payload = LatestSigner.Verify(envelope, publicKey); if (Hash(bytes) != payload.ManifestSha256) throw new InvalidDataException("Removal manifest hash changed.");
            var manifest = ProtocolJson.Read<ReleaseManifest>(bytes); ManifestValidator.Validate(manifest, payload);
            // The manifest may not list the uninstaller or anything under TallaLorExt/Installer/,
            // compared ignoring case, because those paths are claimed separately by
            // IncludeOwnedPaths and Remove.
            if (manifest.EntryPoint != "TallaLor Launcher.exe" || manifest.Files.Any(f => f.Path.Equals(UninstallerPath, StringComparison.OrdinalIgnoreCase) || f.Path.StartsWith("TallaLorExt/Installer/", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Unexpected product ownership paths.");
            return manifest;
        }
        static ProductRecord Read(ProductTree tree, byte[] publicKey) => ReadSnapshot(tree, publicKey, tree.Read(RecordPath, MaxRecord));
        /// <summary>
        /// Parses bytes supplied by the caller but checks root and identity against the given tree.
        /// Every structural mismatch produces the same error.
        /// </summary>
        static ProductRecord ReadSnapshot(ProductTree tree, byte[] publicKey, byte[] bytes)
        {
            var record = JsonSerializer.Deserialize<ProductRecord>(bytes, Json);
            if (record == null || record.SchemaVersion != 1 || !Guid.TryParseExact(record.ProductId, "N", out _) || !string.Equals(record.Root, tree.Root, StringComparison.OrdinalIgnoreCase) || record.RootIdentity != tree.Identity || !ManifestValidator.IsHash(record.UninstallerSha256)) throw new InvalidDataException("This folder does not match its installed product record.");
            ValidateRelease(record.Envelope, record.ManifestBytes, publicKey); return record;
        }
        public static ProductRecord Read(string root, byte[] publicKey) { using var tree = new ProductTree(root); return Read(tree, publicKey); }

        /// <summary>
        /// Deletes the recorded product's files, or every file when removePersonalFiles is set. The
        /// system registration is removed before the first maintenance file is deleted.
        /// </summary>
        public static RemovalResult Remove(string root, string productId, byte[] publicKey, bool removePersonalFiles, IProductRegistration registration, IProgress<TransferProgress> progress, CancellationToken cancellation)
        {
            // The lease covers all checks and deletions and is released in the finally before the
            // root folder itself is removed.
            var lease = DestinationLease.AcquireAsync(root).GetAwaiter().GetResult();
            RemovalResult removalResult; ProductRecord record;
            try
            {
                using (var tree = new ProductTree(root))
                {
                    // Any entry under the migration directory blocks removal.
                    if (tree.AnyExists("TallaLorExt/Installer/Migration")) throw new InstallerEngineException(ErrorCode.MaintenanceFailed);
                    record = Read(tree, publicKey);
                    if (record.ProductId != productId) throw new InvalidDataException("The selected product changed.");
                    registration.Validate(record);
                    var manifest = ValidateRelease(record.Envelope, record.ManifestBytes, publicKey);
                    var entries = tree.Entries();
                    // Known paths are the manifest files plus the record and uninstaller, matched
                    // ignoring case.
                    var known = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase) { RecordPath, UninstallerPath };
                    // Entries whose Item2 is false are files. They are ordered with other files
                    // first, then the uninstaller, then the record, ties in ordinal order. For
                    // example, "b.dll", the record, "a.exe" and the uninstaller become a.exe,
                    // b.dll, uninstaller, record.
                    var selected = entries.Where(e => !e.Item2 && (removePersonalFiles || known.Contains(e.Item1))).Select(e => e.Item1).OrderBy(p => p.Equals(RecordPath, StringComparison.OrdinalIgnoreCase) ? 2 : p.Equals(UninstallerPath, StringComparison.OrdinalIgnoreCase) ? 1 : 0).ThenBy(p => p, StringComparer.Ordinal).ToArray();
                    var handles = new List<SafeFileHandle>(); var sizes = new List<long>(); long total = 0, removed = 0;
                    try
                    {
                        foreach (var path in selected)
                        {
                            // Every handle is opened before any deletion, so a file that cannot be
                            // opened stops removal with nothing deleted. The total size is summed
                            // with overflow checking.
                            cancellation.ThrowIfCancellationRequested(); handles.Add(tree.OpenDelete(path)); long length = RemovalFile.Length(handles[handles.Count - 1]); sizes.Add(length); total = checked(total + length);
                        }
                        cancellation.ThrowIfCancellationRequested(); bool recordRemoved = false;
                        // The registration is removed once, just before the uninstaller or record
                        // goes. If an earlier deletion throws, the registration and both
                        // maintenance files remain. Progress reports cumulative bytes against the
                        // total.
                        for (int i = 0; i < handles.Count; i++) { if (!recordRemoved && (selected[i].Equals(UninstallerPath, StringComparison.OrdinalIgnoreCase) || selected[i].Equals(RecordPath, StringComparison.OrdinalIgnoreCase))) { registration.Remove(record); recordRemoved = true; } tree.Delete(handles[i]); handles[i].Dispose(); removed = checked(removed + sizes[i]); progress?.Report(new TransferProgress("assemble", removed, total, selected[i])); }
                    }
                    finally { foreach (var handle in handles) handle.Dispose(); }
                    // Directories are tried longest path first, so children are handled before
                    // their parents, and only empty ones are removed.
                    foreach (var directory in entries.Where(e => e.Item2).OrderByDescending(e => e.Item1.Length)) tree.RemoveEmptyDirectory(directory.Item1);
                    // Only files count as remaining, plus the retained migration directory if it
                    // still exists.
                    var remaining = tree.Entries().Where(e => !e.Item2 || e.Item1.Equals(RetainedMigrationPath, StringComparison.OrdinalIgnoreCase)).Select(e => e.Item1).ToArray();
                    removalResult = new RemovalResult { RemovedFiles = selected.Length, RemainingFiles = remaining, FolderRemoved = false };
                }
            }
            finally { lease.DisposeAsync().GetAwaiter().GetResult(); }
            // The root is removed only when nothing remains, and its recorded identity is passed
            // along with its path.
            if (removalResult.RemainingFiles.Length == 0) removalResult.FolderRemoved = ProductTree.RemoveRootIfEmpty(record.Root, record.RootIdentity);
            return removalResult;
        }
    }
}
