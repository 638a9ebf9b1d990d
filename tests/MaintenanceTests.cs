/*
 * Checks the maintenance side: where the uninstaller may be started from and which session
 * arguments it accepts, that its language catalog matches the installer's, and how the free-space
 * planner totals what an install still needs. Message captures the text of the
 * InvalidDataException that each refused case throws, so the exact wording is asserted.
 */
using System.Reflection;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Installation;
using TallaLor.Installer;
using TallaLor.Installer.Maintenance;

namespace TallaLor.Tests;

public class MaintenanceTests
{
    static string Message(Action action) => Assert.Throws<InvalidDataException>(action).Message;

    [Fact]
    public void The_uninstaller_starts_only_from_TallaLorExt_Tools_or_a_well_formed_session()
    {
        var root = Path.Combine(Path.GetTempPath(), "Age of Ymir");
        // A path outside TallaLorExt/Tools is refused whatever the arguments; the right folder
        // with another file name gets a different message.
        Assert.Equal("Run the registered uninstaller inside TallaLorExt/Tools.", Message(() => UninstallHost.Run(Path.Combine(root, "Uninstall.exe"), [])));
        Assert.Equal("Run the registered uninstaller inside TallaLorExt/Tools.", Message(() => UninstallHost.Run(Path.Combine(root, "Other", "Tools", "Uninstall.exe"), [])));
        Assert.Equal("The installed uninstall path changed.", Message(() => UninstallHost.Run(Path.Combine(root, "TallaLorExt", "Tools", "Remove.exe"), [])));
        var nonce = Guid.NewGuid().ToString("N");
        // A session is the flag followed by five values: install root, a GUID, a number, a tick
        // count and a nonce.
        var session = new[] { "--uninstall-session", root, Guid.NewGuid().ToString("N"), "42", "638000000000000000", nonce };
        // Five items or a different flag are refused on argument shape alone; a sixth value that
        // is not a well-formed nonce is refused as an invalid session.
        Assert.Equal("Unsupported uninstall arguments.", Message(() => UninstallHost.Run("Uninstall.exe", session[..5])));
        Assert.Equal("Unsupported uninstall arguments.", Message(() => UninstallHost.Run("Uninstall.exe", ["--session", .. session[1..]])));
        Assert.Equal("Invalid uninstall session.", Message(() => UninstallHost.Run("Uninstall.exe", [.. session[..5], "../escape"])));
        // A well-formed session run from the install root rather than from the temporary host is
        // refused.
        Assert.Equal("The temporary uninstall host changed.", Message(() => UninstallHost.Run(Path.Combine(root, "Uninstall.exe"), session)));
    }

    [Fact]
    public void The_uninstall_catalog_covers_the_installer_languages_and_the_stand_in_key_is_refused()
    {
        Assert.Equal(15, UninstallWindow.LanguageCount);
        Assert.Equal(LanguageCatalog.Languages.Count, UninstallWindow.LanguageCount);
        // VerifyBundle is expected to refuse the bundled publisher and catalog with this message.
        Assert.Equal("Uninstall publisher or language catalog changed.", Message(UninstallHost.VerifyBundle));
    }

    [Fact]
    public void Free_space_counts_a_shared_block_once_less_partial_bytes_plus_the_uninstaller()
    {
        // Both hashes of a block are the given character repeated 64 times, so blocks built with
        // the same character are the same block.
        static BlockRef Block(char c, int length) => new(new string(c, 64), length, new string(c, 64), length, "raw", "/o");
        var shared = Block('a', 100);
        var manifest = new ReleaseManifest(1, new string('0', 32), DateTimeOffset.UnixEpoch, ManifestValidator.EntryPoint, [],
            [new FileEntry("x", 300, "", [shared, Block('b', 200)]), new FileEntry("y", 100, "", [shared]), new FileEntry("z", 50, "", [Block('c', 50)])]);
        using var payload = Assembly.Load("TallaLor.Engine.Application").GetManifestResourceStream("TallaLor.Installer.Uninstall.exe")!;
        // Space for the uninstaller is its embedded size plus 16 MiB.
        long uninstaller = payload.Length + 16 * 1024 * 1024;
        var partial = new Dictionary<string, long> { [new string('b', 64)] = 40, [new string('a', 64)] = 500 };
        // With 100 taken from both sides, the result is Margin + 400 + 160 + uninstaller: 400 for
        // files x and y with z skipped, 160 for block b's 200 less its 40 partial bytes, and
        // nothing for shared block a, whose 500 partial bytes exceed its 100.
        Assert.Equal(SpacePlanner.Margin + 400 + 100 + 160 + uninstaller,
            SpacePlanner.RequiredAdditionalBytes(manifest, new HashSet<string>(), new HashSet<string> { "z" }, partial) + 100);
        // With block a already present and no partial bytes, the figure is Margin + 400 + 200 +
        // uninstaller, and block b counts in full.
        Assert.Equal(SpacePlanner.Margin + 400 + 200 + uninstaller,
            SpacePlanner.RequiredAdditionalBytes(manifest, new HashSet<string> { new string('a', 64) }, new HashSet<string> { "z" }));
        // With the figures 10 and 9 the check fails with InsufficientSpace.
        Assert.Equal(ErrorCode.InsufficientSpace, Assert.Throws<InstallerEngineException>(() => SpacePlanner.EnsureAvailable(10, 9)).Code);
    }
}
