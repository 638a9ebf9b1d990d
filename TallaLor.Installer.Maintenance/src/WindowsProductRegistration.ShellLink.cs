using System.Runtime.InteropServices;

namespace TallaLor.Installer.Maintenance;

public sealed partial class WindowsProductRegistration
{
    /// <summary>CLSID_ShellLink, created through COM and used as IShellLinkW and IPersistFile.</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }
}
