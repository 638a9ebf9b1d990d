namespace TallaLor.Installer.Compatibility;

internal static class Runtime
{
    /// <summary>The uninstaller marks its process with the app-domain flag "TallaLor.UninstallMode"; it never opens the game.</summary>
    public static bool AllowAutomaticLaunch() => AppDomain.CurrentDomain.GetData("TallaLor.UninstallMode") is not true;
}
