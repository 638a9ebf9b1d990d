using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using TallaLor.Engine.Installation;
using TallaLor.Engine.Windows;

namespace TallaLor.Installer.Compatibility;

internal static class Runtime
{
    /// <summary>Paths already appended to each open destination's file checkpoint.</summary>
    private static readonly ConditionalWeakTable<IDestinationWriter, HashSet<string>> checkpoints = new();

    /// <summary>Empties the file checkpoint of a destination before a new install phase records into it.</summary>
    public static void ResetFileCheckpoint(IDestinationWriter writer)
    {
        checkpoints.Remove(writer);
        if (writer is SafeDestination destination && destination.InternalExists(SessionStore.Checkpoint))
            destination.DeleteInternal(SessionStore.Checkpoint);
    }

    /// <summary>
    /// Records the completed files after each assembled file. A safe destination appends the new
    /// paths to its file checkpoint, which SessionStore.Load joins to the saved list; any other
    /// writer has the whole session saved.
    /// </summary>
    public static void SaveFileCheckpoint(SessionStore sessions, InstallSession state, IDestinationWriter writer)
    {
        if (writer is not SafeDestination destination)
        {
            sessions.Save(state);
            return;
        }
        var written = checkpoints.GetValue(writer, _ => new HashSet<string>(StringComparer.Ordinal));
        var added = state.CompletedFiles.Where(written.Add).ToArray();
        using var log = (FileStream)destination.OpenInternal(SessionStore.Checkpoint, FileMode.Append, FileAccess.Write);
        log.Write(Encoding.UTF8.GetBytes(string.Concat(added.Select(path => path + "\n"))));
        log.Flush(true);
    }

    /// <summary>
    /// Registers a completed install with the product maintenance part, which references this
    /// assembly and is therefore reached by name.
    /// </summary>
    public static void CompleteInstallation(InstallSession session)
    {
        var maintenance = Assembly.Load("TallaLor.Installer.Maintenance").GetType("TallaLor.Installer.Maintenance.ProductMaintenance", true)!;
        TallaLor.Installer.Migration.MigrationTree.Invoke(() => maintenance.GetMethod("InstallCompleted", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, [session]));
    }

    /// <summary>Room for what registration writes: the embedded uninstaller and a product record of at most 16 MiB.</summary>
    public static long RequiredUninstallerSpace()
    {
        using var uninstaller = Assembly.Load("TallaLor.Engine.Application").GetManifestResourceStream("TallaLor.Installer.Uninstall.exe")
            ?? throw new InvalidDataException("Uninstaller is unavailable.");
        return uninstaller.Length + 16 * 1024 * 1024;
    }
}

/// <summary>The read buffer of the installed-file check, the size that Stream.CopyTo uses.</summary>
internal static class Cryptography
{
    public const int CopyBufferSize = 81920;
}
