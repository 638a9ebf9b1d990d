using TallaLor.Installer.Maintenance;

/// <summary>The uninstaller's start: it checks its bundle, then runs the removal from its own path.</summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        UninstallHost.VerifyBundle();
        return UninstallHost.Run(Environment.ProcessPath!, args);
    }
}
