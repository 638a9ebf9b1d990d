/*
 * Writes a small JSON failure report for the installer and adds a button that opens it.
 * InstallerSupport.CaptureFailure reads State and Destination from a view model by reflection and
 * hands them, with the exception, to InstallerDiagnostics.Record. Record builds the report through
 * BuildReport and saves it with TrySave, first into a primary log directory and then into a
 * fallback one. The saved path is kept per view model in a weak table. Attach adds a hidden button
 * to a window; the button refreshes on each property change and shows only when the state is
 * Failed and a report path exists. The report holds only allow-listed stage names, error codes and
 * type and method names, and describes the destination by kind, length and volume facts, never by
 * the path text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;

namespace TallaLor.Installer
{
    public static class InstallerDiagnostics
    {
        /// <summary>
        /// Serializes counting and creating report files within the process, so two concurrent
        /// failures cannot both pass the per-directory report cap in TrySave.
        /// </summary>
        private static readonly object WriteLock = new object();

        /// <summary>
        /// Replaceable provider for the first log directory, under the local application data
        /// folder; it yields null when that folder path is blank, and TrySave then skips it.
        /// </summary>
        internal static Func<string> PrimaryDirectory = () =>
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return string.IsNullOrWhiteSpace(local) ? null : Path.Combine(local, "Age of Ymir Installer", "Logs");
        };
        /// <summary>
        /// Replaceable provider for the second log directory, under the temp path; it is only tried
        /// when the primary save returns null.
        /// </summary>
        internal static Func<string> FallbackDirectory = () =>
        {
            var temp = Path.GetTempPath();
            return string.IsNullOrWhiteSpace(temp) ? null : Path.Combine(temp, "Age of Ymir Installer", "Logs");
        };
        /// <summary>
        /// Reports whose encoded size is over this many bytes are dropped rather than cut short, so
        /// a saved file is always complete JSON.
        /// </summary>
        internal const int MaximumReportBytes = 16 * 1024;
        /// <summary>
        /// TrySave refuses to write once it counts this many existing report-*.json files, so at
        /// most this many accumulate in one directory.
        /// </summary>
        internal const int MaximumReportsPerDirectory = 32;
        /// <summary>
        /// TrySave gives up on a directory holding more than this many entries of any kind, which
        /// bounds the enumeration cost.
        /// </summary>
        private const int MaximumDirectoryEntries = 256;
        /// <summary>
        /// Caps both the exceptions written in total and the children taken from a single
        /// AggregateException.
        /// </summary>
        private const int MaximumExceptions = 8;
        /// <summary>
        /// Caps the distinct Type.Method operations written for each exception.
        /// </summary>
        private const int MaximumOperations = 8;

        /// <summary>
        /// Opened by DirectoryLease only to hold a handle on each directory along the log path and
        /// to read its attributes.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
            string path,
            uint access,
            uint share,
            IntPtr security,
            uint creation,
            uint flags,
            IntPtr template);

        /// <summary>
        /// Fills HandleInfo so DirectoryLease can check that an opened path is a directory and not
        /// a reparse point.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(
            Microsoft.Win32.SafeHandles.SafeFileHandle handle,
            out HandleInfo info);

        /// <summary>
        /// Sequential layout that must match the Win32 BY_HANDLE_FILE_INFORMATION structure field
        /// for field; only Attributes is read.
        /// </summary>
        private struct HandleInfo
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Creation;
            public System.Runtime.InteropServices.ComTypes.FILETIME Access;
            public System.Runtime.InteropServices.ComTypes.FILETIME Write;
            public uint Volume;
            public uint SizeHigh;
            public uint SizeLow;
            public uint Links;
            public uint IndexHigh;
            public uint IndexLow;
        }

        /// <summary>
        /// Public entry point: it resolves both directories, treating a throwing provider as null,
        /// and turns any remaining failure into null so a caller's error path is never disturbed. A
        /// null or cancellation exception records nothing.
        /// </summary>
        public static string Record(Exception exception, string stage, string destination)
        {
            if (exception == null || exception is OperationCanceledException)
                return null;
            try
            {
                string primary = null;
                string fallback = null;
                try { primary = PrimaryDirectory(); } catch { }
                try { fallback = FallbackDirectory(); } catch { }
                return Record(exception, stage, destination, primary, fallback);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Takes the directories directly and returns the full path of the saved report, or null
        /// when nothing was written.
        /// </summary>
        internal static string Record(
            Exception exception,
            string stage,
            string destination,
            string primaryDirectory,
            string fallbackDirectory)
        {
            if (exception == null || exception is OperationCanceledException)
                return null;
            try
            {
                // Format N gives 32 hex digits with no hyphens, and the same id appears in the
                // report body and in the file name, which ties the two together.
                var id = Guid.NewGuid().ToString("N");
                var report = BuildReport(exception, stage, destination, id);
                // Dropping an oversize report, instead of trimming it, keeps every saved file
                // parseable.
                if (report.Length > MaximumReportBytes)
                    return null;
                // The name has the form report-yyyyMMdd-HHmmss-id.json in UTC; TrySave counts
                // files matching report-*.json, so this prefix and suffix are what the cap sees.
                var name = "report-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss",
                    CultureInfo.InvariantCulture) + "-" + id + ".json";
                lock (WriteLock)
                {
                    var path = TrySave(primaryDirectory, name, report);
                    if (path != null)
                        return path;
                    // Compares the two directories case-insensitively so the same directory is not
                    // attempted twice when both providers return it.
                    if (!string.Equals(primaryDirectory, fallbackDirectory,
                        StringComparison.OrdinalIgnoreCase))
                        return TrySave(fallbackDirectory, name, report);
                }
            }
            catch
            {
                // Diagnostics can never affect installation outcome.
            }
            return null;
        }

        /// <summary>
        /// Emits the JSON by hand through JsonString, so every value is escaped to printable ASCII.
        /// Exceptions are walked breadth-first from the outer one, following inner exceptions and
        /// aggregate children. The truncated flag records any limit that cut something off.
        /// </summary>
        private static byte[] BuildReport(
            Exception error,
            string stage,
            string destination,
            string id)
        {
            var text = new StringBuilder(4096);
            text.Append("{\n  \"schemaVersion\": 1,\n  \"reportId\": ");
            JsonString(text, id);
            text.Append(",\n  \"utc\": ");
            JsonString(text, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            text.Append(",\n  \"stage\": ");
            JsonString(text, SafeStage(stage));
            text.Append(",\n  \"runtime\": {\"osVersion\": ");
            JsonString(text, Environment.OSVersion.Version.ToString());
            text.Append(", \"clrVersion\": ");
            JsonString(text, Environment.Version.ToString());
            text.Append(", \"processArchitecture\": ");
            JsonString(text, IntPtr.Size == 8 ? "x64" : "x86");
            text.Append(", \"diagnosticsAssemblyMvid\": ");
            JsonString(text, typeof(InstallerDiagnostics).Assembly.ManifestModule.
                ModuleVersionId.ToString("D"));
            text.Append("},\n  \"destination\": ");
            Destination(text, destination);
            text.Append(",\n  \"exceptions\": [");

            // Taken together, queue and seen make the walk visit each exception object at most
            // once, so a cycle or a repeated inner exception cannot loop or duplicate output.
            var queue = new Queue<Exception>();
            var seen = new HashSet<Exception>();
            queue.Enqueue(error);
            int exceptions = 0;
            bool truncated = false;
            // The loop stops after MaximumExceptions written entries; nulls and already seen
            // objects are skipped without counting.
            while (queue.Count > 0 && exceptions < MaximumExceptions)
            {
                var current = queue.Dequeue();
                if (current == null || !seen.Add(current))
                    continue;
                // Writes a comma before every entry but the first, so the array never gets a
                // leading or trailing comma.
                if (exceptions++ > 0)
                    text.Append(',');
                text.Append("\n    {\"type\": ");
                JsonString(text, SafeType(current.GetType()));
                text.Append(", \"hresult\": ").Append(current.HResult.ToString(CultureInfo.InvariantCulture));
                var win32 = current as Win32Exception;
                if (win32 != null)
                    text.Append(", \"nativeErrorCode\": ").Append(
                        win32.NativeErrorCode.ToString(CultureInfo.InvariantCulture));
                var code = ErrorCode(current);
                if (code != null)
                {
                    text.Append(", \"errorCode\": ");
                    JsonString(text, code);
                }
                text.Append(", \"operations\": [");
                int operations = 0;
                try
                {
                    // StackTrace is built with file information turned off, so only method
                    // metadata is read and no source paths reach the report.
                    var frames = new StackTrace(current, false).GetFrames();
                    if (frames != null)
                    {
                        var operationsSeen = new HashSet<string>(StringComparer.Ordinal);
                        int seenFrames = 0;
                        foreach (var frame in frames)
                        {
                            // Examines at most 64 frames; a longer trace sets truncated even when
                            // fewer than MaximumOperations were written.
                            if (++seenFrames > 64)
                            {
                                truncated = true;
                                break;
                            }
                            var method = frame.GetMethod();
                            var typeName = method == null ? null : SafeType(method.DeclaringType);
                            var methodName = method == null ? null : Symbol(method.Name, 120);
                            // Frames whose declaring type falls outside System or TallaLor, or
                            // whose method name fails Symbol, are left out without marking
                            // truncation.
                            if (typeName == null || typeName == "OtherException" ||
                                methodName == null)
                                continue;
                            var operation = typeName + "." + methodName;
                            // A type name and a method name that each pass their own limits can
                            // still join to more than 180 characters; such an operation is skipped
                            // and counted as truncation.
                            if (operation.Length > 180)
                            {
                                truncated = true;
                                continue;
                            }
                            // Recursive or repeated frames produce the same operation text, and
                            // only its first occurrence is written.
                            if (!operationsSeen.Add(operation))
                                continue;
                            if (operations == MaximumOperations)
                            {
                                truncated = true;
                                break;
                            }
                            if (operations++ > 0)
                                text.Append(',');
                            JsonString(text, operation);
                        }
                    }
                }
                catch
                {
                    // Stack metadata is advisory; keep the operations written so far.
                }
                // Closes the operations array and the exception object even when stack reading
                // threw partway through.
                text.Append("]}");
                var aggregate = current as AggregateException;
                if (aggregate != null)
                {
                    int children = 0;
                    foreach (var item in aggregate.InnerExceptions)
                    {
                        // The check runs before the increment takes effect, so children 1 through
                        // MaximumExceptions are queued and the next one sets truncated; with 10
                        // children, 8 are queued.
                        if (children++ == MaximumExceptions)
                        {
                            truncated = true;
                            break;
                        }
                        queue.Enqueue(item);
                    }
                }
                else if (current.InnerException != null)
                {
                    queue.Enqueue(current.InnerException);
                }
            }
            // Anything still queued after the walk was never written, so the report says so.
            if (queue.Count > 0)
                truncated = true;

            text.Append("\n  ],\n  \"truncated\": ").Append(truncated ? "true" : "false");
            text.Append("\n}\n");
            // UTF8Encoding(false) writes no byte order mark; the text is already ASCII after
            // escaping.
            return new UTF8Encoding(false).GetBytes(text.ToString());
        }

        /// <summary>
        /// Any stage outside this fixed list becomes unknown, so free text from a caller never
        /// reaches the report; for example "failed" is stored as unknown.
        /// </summary>
        private static string SafeStage(string value)
        {
            switch (value)
            {
                case "prerequisite":
                case "preferences":
                case "downloading":
                case "preparing":
                case "verifying":
                case "completed":
                case "assembling":
                case "installing":
                case "finalizing":
                case "checking":
                case "startup":
                    return value;
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Reads Code only from the engine's InstallerEngineException, matched by full type name
        /// through reflection, and returns its enum member name only when that name is on the list
        /// below; otherwise, or on any reflection failure, it returns null.
        /// </summary>
        private static string ErrorCode(Exception error)
        {
            if (error.GetType().FullName != "TallaLor.Engine.Core.Protocol.InstallerEngineException")
                return null;
            try
            {
                var property = error.GetType().GetProperty(
                    "Code",
                    BindingFlags.Instance | BindingFlags.Public);
                if (property == null || !property.PropertyType.IsEnum)
                    return null;
                // Enum.GetName returns null for a value with no named member, which falls through
                // the switch and yields null.
                var value = Enum.GetName(property.PropertyType, property.GetValue(error, null));
                switch (value)
                {
                    case "InvalidRelease":
                    case "InvalidPath":
                    case "InvalidSignature":
                    case "SourceChanged":
                    case "NetworkFailed":
                    case "PublishLocked":
                    case "InstallLocked":
                    case "AccessDenied":
                    case "CorruptBlock":
                    case "DestinationNotEmpty":
                    case "InsufficientSpace":
                    case "PublishConflict":
                    case "UnknownPublishResult":
                    case "CredentialsUnavailable":
                        return value;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Returns a type's full name only when it starts with System. or TallaLor. and passes
        /// Symbol; null, other namespaces and rejected names all become OtherException.
        /// </summary>
        private static string SafeType(Type type)
        {
            if (type == null)
                return "OtherException";
            var name = type.FullName;
            // The check for "TallaLor." already includes "TallaLor.Engine.", so any type under System or TallaLor
            // is named and every other type becomes "OtherException".
            if (name == null || (!name.StartsWith("System.", StringComparison.Ordinal) &&
                !name.StartsWith("TallaLor.Engine.", StringComparison.Ordinal) &&
                !name.StartsWith("TallaLor.", StringComparison.Ordinal)))
                return "OtherException";
            // A generic instance such as System.Collections.Generic.List`1[[System.Int32, ...]]
            // contains brackets, commas and spaces, so Symbol rejects it and the result is
            // OtherException.
            return Symbol(name, 200) ?? "OtherException";
        }

        /// <summary>
        /// Returns the value unchanged only if it is non-empty, at most maximum characters long,
        /// and made solely of ASCII letters, digits and . _ + ` &lt; &gt;; otherwise null.
        /// Compiler-style names such as &lt;Main&gt;b__0 pass.
        /// </summary>
        private static string Symbol(string value, int maximum)
        {
            if (string.IsNullOrEmpty(value) || value.Length > maximum)
                return null;
            foreach (char ch in value)
            {
                if (!((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') ||
                    (ch >= '0' && ch <= '9') || ch == '.' || ch == '_' ||
                    ch == '+' || ch == '`' || ch == '<' || ch == '>'))
                    return null;
            }
            return value;
        }

        /// <summary>
        /// Writes the destination as a JSON object of kind, pathLength, exists, redirected,
        /// volumeKind and fileSystem, never the path text. Kind starts as invalid for any non-blank
        /// input and is raised only as the checks succeed, so an exception at any step leaves the
        /// most specific kind reached.
        /// </summary>
        private static void Destination(StringBuilder text, string destination)
        {
            var kind = "not-selected";
            var volume = "unknown";
            var filesystem = "unknown";
            bool? exists = null;
            bool? redirected = null;
            // The reported length is capped at 32768, so a longer string still reports 32768.
            int length = destination == null ? 0 : Math.Min(destination.Length, 32768);
            if (!string.IsNullOrWhiteSpace(destination))
            {
                kind = "invalid";
                try
                {
                    // A path starting with two backslashes is reported as network without touching
                    // the file system.
                    if (destination.StartsWith("\\\\", StringComparison.Ordinal))
                        kind = "network";
                    else if (!Path.IsPathRooted(destination))
                        kind = "relative";
                    else
                    {
                        // FullLocalPath throws for rooted forms other than a drive letter, a colon
                        // and a separator; "C:foo" is rooted but fails there, so the outer catch
                        // leaves kind as invalid.
                        var full = FullLocalPath(destination);
                        kind = "local";
                        try
                        {
                            var drive = new DriveInfo(Path.GetPathRoot(full));
                            switch (drive.DriveType)
                            {
                                case DriveType.Fixed: volume = "fixed"; break;
                                case DriveType.Removable: volume = "removable"; break;
                                case DriveType.Network: volume = "network"; break;
                                case DriveType.Ram: volume = "ram"; break;
                                case DriveType.CDRom: volume = "optical"; break;
                            }
                            // DriveFormat is read only for fixed, removable and RAM drives that
                            // report ready, which avoids querying network or optical media;
                            // otherwise fileSystem stays unknown.
                            if ((drive.DriveType == DriveType.Fixed ||
                                drive.DriveType == DriveType.Removable ||
                                drive.DriveType == DriveType.Ram) && drive.IsReady)
                            {
                                switch (drive.DriveFormat.ToUpperInvariant())
                                {
                                    case "NTFS": filesystem = "ntfs"; break;
                                    case "REFS": filesystem = "refs"; break;
                                    case "EXFAT": filesystem = "exfat"; break;
                                    case "FAT": case "FAT32": filesystem = "fat"; break;
                                    default: filesystem = "other"; break;
                                }
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            // The attributes tell existence, reparse-point status and file versus
                            // directory in a single query; a missing path gives exists false, and
                            // any other failure leaves exists and redirected null.
                            var attributes = File.GetAttributes(full);
                            exists = true;
                            redirected = (attributes & FileAttributes.ReparsePoint) != 0;
                            if ((attributes & FileAttributes.Directory) == 0)
                                kind = "local-file";
                        }
                        catch (FileNotFoundException)
                        {
                            exists = false;
                        }
                        catch (DirectoryNotFoundException)
                        {
                            exists = false;
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
            text.Append("{\"kind\": ");
            JsonString(text, kind);
            text.Append(", \"pathLength\": ").Append(length.ToString(CultureInfo.InvariantCulture));
            text.Append(", \"exists\": ").Append(exists.HasValue
                ? (exists.Value ? "true" : "false") : "null");
            text.Append(", \"redirected\": ").Append(redirected.HasValue
                ? (redirected.Value ? "true" : "false") : "null");
            text.Append(", \"volumeKind\": ");
            JsonString(text, volume);
            text.Append(", \"fileSystem\": ");
            JsonString(text, filesystem);
            text.Append('}');
        }

        private static void JsonString(StringBuilder text, string value)
        {
            text.Append('"');
            foreach (char ch in value ?? "")
            {
                if (ch == '"' || ch == '\\')
                    text.Append('\\').Append(ch);
                else if (ch < ' ' || ch > '~')
                    text.Append("\\u").Append(((int)ch).ToString("x4",
                        CultureInfo.InvariantCulture));
                else
                    text.Append(ch);
            }
            text.Append('"');
        }

        /// <summary>
        /// Holds an open handle on the drive root and on each directory below it along a path,
        /// creating missing directories on the way. Each opened directory is checked to be a real
        /// directory and not a reparse point, and the handles are kept until Dispose.
        /// </summary>
        private sealed class DirectoryLease : IDisposable
        {
            private readonly List<Microsoft.Win32.SafeHandles.SafeFileHandle> handles =
                new List<Microsoft.Win32.SafeHandles.SafeFileHandle>();

            internal DirectoryLease(string directory)
            {
                try
                {
                    // Walks from the root downward, so each component is checked before anything
                    // is created inside it.
                    var root = Path.GetPathRoot(directory);
                    var current = root;
                    Open(current, false);
                    foreach (var part in directory.Substring(root.Length).Split(
                        new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        current = Path.Combine(current, part);
                        Open(current, true);
                    }
                }
                catch
                {
                    // Releases any handles already taken before rethrowing, so a partial lease
                    // does not leave directories held.
                    Dispose();
                    throw;
                }
            }

            private void Open(string directory, bool create)
            {
                if (create && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                // The sharing mode omits delete sharing, so while the handle is open the directory
                // cannot be deleted or renamed by others. The flags open a directory handle on the
                // link itself rather than following a reparse point.
                var handle = CreateFileW(directory, 0x80u, 0x03u, IntPtr.Zero, 3u,
                    0x02000000u | 0x00200000u, IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    handle.Dispose();
                    throw new IOException();
                }
                HandleInfo info;
                // Attribute bit 0x10 is the directory flag and 0x400 is the reparse-point flag,
                // matching FileAttributes.Directory and FileAttributes.ReparsePoint; a failed
                // query, a non-directory or a link all throw.
                if (!GetFileInformationByHandle(handle, out info) ||
                    (info.Attributes & 0x10u) == 0 || (info.Attributes & 0x400u) != 0)
                {
                    handle.Dispose();
                    throw new IOException();
                }
                handles.Add(handle);
            }

            public void Dispose()
            {
                // Releases handles in reverse order of opening, deepest directory first.
                for (var i = handles.Count - 1; i >= 0; i--)
                    handles[i].Dispose();
                handles.Clear();
            }
        }

        /// <summary>
        /// Returns the written file's path, or null for a blank directory, an invalid or non-local
        /// path, a failed lease, an overfull directory, a name collision or any I/O error.
        /// </summary>
        private static string TrySave(string directory, string name, byte[] report)
        {
            if (string.IsNullOrWhiteSpace(directory))
                return null;
            try
            {
                directory = FullLocalPath(directory);
                // The lease stays held across counting and writing, so the directory chain checked
                // at the start is the one the file lands in.
                using (new DirectoryLease(directory))
                {
                int entries = 0;
                int reports = 0;
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    if (++entries > MaximumDirectoryEntries)
                        return null;
                    var entryName = Path.GetFileName(entry);
                    if (entryName.StartsWith("report-", StringComparison.OrdinalIgnoreCase) &&
                        entryName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        // The count includes the current entry, so the 32nd matching report stops
                        // the save; a directory holding 31 reports can still receive one more.
                        if (++reports >= MaximumReportsPerDirectory)
                            return null;
                    }
                }
                var path = Path.Combine(directory, name);
                // CreateNew fails instead of overwriting when the name already exists.
                // WriteThrough together with Flush(true) pushes the bytes to disk before the path
                // is returned.
                using (var file = new FileStream(path, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    file.Write(report, 0, report.Length);
                    file.Flush(true);
                }
                return path;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts only drive-letter paths of the form X:\ or X:/ up to 32767 characters and
        /// returns the normalized full path; anything else throws IOException, which callers turn
        /// into invalid or null.
        /// </summary>
        private static string FullLocalPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length > 32767 || path.Length < 3 ||
                ((path[0] < 'A' || path[0] > 'Z') && (path[0] < 'a' || path[0] > 'z')) ||
                path[1] != ':' || (path[2] != '\\' && path[2] != '/'))
                throw new IOException();
            var full = Path.GetFullPath(path);
            // After normalization the separator must be a backslash, and no colon may follow the
            // drive, which rejects stream suffixes such as C:\Logs:name.
            if (full.Length < 3 || full[1] != ':' || full[2] != '\\' || full.Substring(2).IndexOf(':') >= 0)
                throw new IOException();
            return full;
        }
    }

    public static class InstallerSupport
    {
        /// <summary>
        /// Mutable holder for the latest report path of one view model; null means no report to
        /// show.
        /// </summary>
        private sealed class Receipt
        {
            internal string Path;
        }

        /// <summary>
        /// ConditionalWeakTable does not keep its keys alive, so a receipt disappears with its view
        /// model and the table needs no cleanup.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Receipt>
            Reports = new System.Runtime.CompilerServices.ConditionalWeakTable<object, Receipt>();

        // Launches Notepad from the system directory and passes the report path as one quoted argument.
        internal static Action<string> OpenReport = path =>
        {
            var info = new System.Diagnostics.ProcessStartInfo();
            info.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "notepad.exe");
            info.Arguments = "\"" + path + "\"";
            // With shell execution off, FileName is started directly; the using block disposes the
            // Process object at once without waiting for the editor to exit.
            info.UseShellExecute = false;
            using (System.Diagnostics.Process.Start(info)) { }
        };

        /// <summary>
        /// Keeps at most one report path per view model. Every call clears the previous path first,
        /// so a null or cancelled error leaves no stale report behind.
        /// </summary>
        public static void CaptureFailure(Exception error, object viewModel)
        {
            try
            {
                if (viewModel == null)
                    return;
                var receipt = Reports.GetValue(viewModel, ignored => new Receipt());
                receipt.Path = null;
                if (error == null || error is OperationCanceledException)
                    return;
                // State is read by reflection and lowercased into a stage name; for example
                // Downloading becomes downloading, while a state outside the allowed list becomes
                // unknown inside Record.
                var stateText = Convert.ToString(viewModel.GetType().GetProperty("State")?.GetValue(viewModel));
                var destination = viewModel.GetType().GetProperty("Destination")?.GetValue(viewModel) as string;
                receipt.Path = InstallerDiagnostics.Record(
                    error,
                    (stateText ?? "unknown").ToLowerInvariant(),
                    destination);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null both for a view model that never had a failure captured and for one whose
        /// last capture produced no file.
        /// </summary>
        public static string GetReportPath(object viewModel)
        {
            Receipt receipt;
            return viewModel != null && Reports.TryGetValue(viewModel, out receipt)
                ? receipt.Path : null;
        }

        /// <summary>
        /// Finds the one TextBlock whose Text is bound to Destination and places a collapsed report
        /// button just before it in the same panel. Single throws when there is no such TextBlock
        /// or more than one, and a parent that is not a Panel throws too, so Attach fails loudly on
        /// an unexpected layout.
        /// </summary>
        public static void Attach(Window window, Grid root)
        {
            var model = window.DataContext;
            var block = LogicalNodes(root).OfType<TextBlock>().Single(t =>
                BindingOperations.GetBinding(t, TextBlock.TextProperty)?.Path?.Path == "Destination");
            var panel = block.Parent as Panel;
            if (panel == null)
                throw new InvalidOperationException("Original destination footer missing.");
            var button = new Button
            {
                Name = "TallaLorInstallerErrorReport",
                Visibility = Visibility.Collapsed,
                FontSize = 12,
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                MinHeight = 24
            };
            button.SetResourceReference(Control.ForegroundProperty, "TallaLor.Text");
            button.SetResourceReference(Control.BackgroundProperty, "TallaLor.Panel");
            panel.Children.Insert(panel.Children.IndexOf(block), button);
            // Captured by refresh so it can tell entering Checking apart from staying there across
            // other property changes.
            string previousState = null;
            Action refresh = () =>
            {
                var state = Convert.ToString(model.GetType().GetProperty("State")?.GetValue(model));
                Receipt receipt;
                // A report is cleared only on the transition into Checking, so a new attempt hides
                // the old failure's button while repeated notifications leave it alone.
                if (state == "Checking" && previousState != "Checking" &&
                    Reports.TryGetValue(model, out receipt))
                    receipt.Path = null;
                previousState = state;
                var culture = model.GetType().GetProperty("SelectedCulture")?.GetValue(model) as string;
                // The label follows the current culture on every refresh and falls back to English
                // text when the catalog lacks the key.
                var translations = LanguageCatalog.Resources(culture);
                string label;
                if (!translations.TryGetValue("openErrorReport", out label))
                    label = "Open error report";
                var path = GetReportPath(model);
                button.Content = label;
                AutomationProperties.SetName(button, label);
                button.ToolTip = path;
                AutomationProperties.SetHelpText(button, path ?? "");
                // The button is shown only when State is exactly Failed and a saved path exists.
                button.Visibility = state == "Failed" && path != null
                    ? Visibility.Visible : Visibility.Collapsed;
            };
            button.Click += (s, e) =>
            {
                var path = GetReportPath(model);
                if (path == null)
                    return;
                try
                {
                    // If the viewer cannot be started, the path is shown in a message box so the
                    // user can still find the file.
                    OpenReport(path);
                }
                catch
                {
                    MessageBox.Show(window, path, Convert.ToString(button.Content),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };
            var notifier = model as System.ComponentModel.INotifyPropertyChanged;
            if (notifier != null)
            {
                // Any property change, not only State, triggers a refresh, which also picks up
                // culture changes and newly captured paths.
                var handler = new System.ComponentModel.PropertyChangedEventHandler((s, e) => refresh());
                notifier.PropertyChanged += handler;
                // Unsubscribing when the window closes stops the model from keeping the window's
                // button and closures alive.
                window.Closed += (s, e) => notifier.PropertyChanged -= handler;
            }
            // Runs once at attach time so the button matches the model's state before any change
            // notification arrives.
            refresh();
        }

        /// <summary>
        /// Yields the logical tree below parent depth-first in preorder; children that are not
        /// DependencyObjects, such as plain string content, are skipped along with anything beneath
        /// them.
        /// </summary>
        private static IEnumerable<DependencyObject> LogicalNodes(DependencyObject parent)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                var node = child as DependencyObject;
                if (node == null)
                    continue;
                yield return node;
                foreach (var item in LogicalNodes(node))
                    yield return item;
            }
        }
    }
}
