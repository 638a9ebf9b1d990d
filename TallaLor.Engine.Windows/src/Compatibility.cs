using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
using TallaLor.Engine.Core.Protocol;

namespace TallaLor.Installer.Compatibility;

internal static class Runtime
{
    /// <summary>
    /// Retries a handle-relative rename while another process (an indexer or a virus scanner)
    /// briefly holds the file: access denied, sharing and lock violations.
    /// </summary>
    public static void RetryMetadataRename(SafeFileHandle file, SafeFileHandle parent, string name, Action<SafeFileHandle, SafeFileHandle, string> rename)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                rename(file, parent, name);
                return;
            }
            catch (InstallerEngineException exception) when (attempt < 10 && exception.InnerException is Win32Exception { NativeErrorCode: 5 or 32 or 33 })
            {
                Thread.Sleep(50 * attempt);
            }
        }
    }
}
