using System.Reflection;
using TallaLor.Engine.Installer;

namespace TallaLor.Installer.Compatibility;

internal static class Runtime
{
    /// <summary>The installer program's assembly, which embeds the uninstaller that registration writes.</summary>
    public static Assembly InstallerApplication() => typeof(MainWindow).Assembly;
}
