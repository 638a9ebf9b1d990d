/*
 * Removes an installed product in two stages and reuses the installer's window to show the
 * removal. Started with no arguments from TallaLorExt/Tools, UninstallHost.Run checks its own
 * location and hash against the product record. It then copies the uninstaller into a fresh
 * per-session temporary folder and relaunches that copy with the root, product id, its own process
 * id, its start ticks and the session nonce. The copy checks these values again, waits for the
 * parent to exit, and shows the window built by UninstallWindow.Create, whose primary action runs
 * ProductMaintenance.Remove. ScheduleCleanup receives the session folder if the relaunch fails,
 * and again when the second stage ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Desktop;
using TallaLor.Engine.Installer;

namespace TallaLor.Installer.Maintenance;

/// <summary>
/// Turns the installer's MainWindow into an uninstaller. It overwrites the installer's localized
/// strings and design values through reflection, then adjusts controls found in the window's
/// logical tree.
/// </summary>
public static class UninstallWindow
{
    /// <summary>
    /// Yields the parent first and then every descendant in depth-first order. Only the logical
    /// tree is walked, so elements that exist solely inside templates are not visited.
    /// </summary>
    private static IEnumerable<DependencyObject> Nodes(DependencyObject parent)
    {
        yield return parent;
        foreach (object child in LogicalTreeHelper.GetChildren(parent))
            if (child is DependencyObject dependency)
                foreach (DependencyObject node in Nodes(dependency))
                    yield return node;
    }
    /// <summary>
    /// Loaded once, on first use of the class. A malformed resource throws from the type
    /// initializer, so every later access to the class fails as well.
    /// </summary>
    private static readonly Dictionary<string, string[]> Texts = LoadTexts();
    /// <summary>
    /// UninstallHost.VerifyBundle compares this against a fixed count.
    /// </summary>
    public static int LanguageCount => Texts.Count;
    /// <summary>
    /// Each culture maps to ten strings, indexed by position. ConfigureCatalog reads indexes 0 to 7
    /// and 9, and Create uses index 8 when files remain after removal.
    /// </summary>
    private static Dictionary<string, string[]> LoadTexts()
    {
        using Stream stream = typeof(UninstallWindow).Assembly.GetManifestResourceStream("TallaLor.Installer.Uninstall.Localization.json")!;
        Dictionary<string, string[]> parsed = JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream)!;
        // The resource must have exactly one entry per LanguageCatalog language, each with ten
        // non-blank strings. For example, a resource missing one culture, or with a culture
        // holding nine strings, throws here instead of showing blank text later.
        if (parsed.Count != LanguageCatalog.Languages.Count || LanguageCatalog.Languages.Any(l => !parsed.ContainsKey(l.Culture) || parsed[l.Culture].Length != 10 || parsed[l.Culture].Any(string.IsNullOrWhiteSpace)))
            throw new InvalidDataException("Uninstall language catalog is incomplete.");
        return parsed;
    }
    /// <summary>
    /// Changes process-wide installer state, so it has to run before MainWindow is built and binds
    /// to these catalog keys and design values.
    /// </summary>
    private static void ConfigureCatalog()
    {
        Assembly installer = typeof(Branding).Assembly;
        // Reads the private static catalogs field, a per-culture string dictionary keyed by the
        // same culture names as Texts.
        IDictionary catalogs = (IDictionary)typeof(LanguageCatalog).GetField("catalogs", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        foreach (KeyValuePair<string, string[]> item in Texts)
        {
            IDictionary<string, string> target = (IDictionary<string, string>)catalogs[item.Key]!;
            string[] value = item.Value;
            // Several installer keys map to one uninstall string, so the action button reads the
            // same whether the state would have been install, resume or retry.
            foreach (string key in new[] { "install", "resume", "retry" }) target[key] = value[0];
            // All progress states show the same index 1 text.
            foreach (string key in new[] { "installing", "Checking", "Downloading", "Assembling", "Pausing" }) target[key] = value[1];
            target["Ready"] = value[2];
            target["Completed"] = value[3];
            target["Failed"] = value[4];
            target["title"] = "Age of Ymir | " + value[0];
            target["location"] = value[5];
            target["installLocation"] = value[5];
            target["shortcut"] = value[6];
            // Copies the catalog's existing done text, so the finish button uses the same wording
            // as the location panel's done button.
            target["open"] = target["done"];
            foreach (string key in new[] { "unexpected", "AccessDenied", "destinationAccessDenied" }) target[key] = value[7];
            target["InstallLocked"] = value[9];
        }
        // Sets the private static Enabled field to false before any window exists.
        installer.GetType("TallaLor.Installer.InstallerStudioConnection", true)!
            .GetField("Enabled", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, false);
        // Current is read through a non-public static property, and its private Values map holds
        // JsonElement values by key.
        object instance = installer.GetType("TallaLor.Installer.InstallerDesign", true)!
            .GetProperty("Current", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        IDictionary<string, JsonElement> values = (IDictionary<string, JsonElement>)instance.GetType()
            .GetField("Values", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(instance)!;
        // Clone is needed because the element must outlive the JsonDocument that is disposed when
        // the using ends. The empty object replaces any existing translations entry.
        using (JsonDocument empty = JsonDocument.Parse("{}"))
            values["translations"] = empty.RootElement.Clone();
        Dictionary<string, string> strings = new()
        {
            ["window_title"] = "Age of Ymir Uninstaller",
            ["caption"] = "AGE OF YMIR UNINSTALLER"
        };
        // Each string is serialized to a JSON string literal and parsed back, which gives a
        // String-kind JsonElement to match the element type of Values.
        foreach (KeyValuePair<string, string> item in strings)
            using (JsonDocument document = JsonDocument.Parse(JsonSerializer.Serialize(item.Value)))
                values[item.Key] = document.RootElement.Clone();
    }
    /// <summary>
    /// Builds the window without showing it. When remove is null, ProductMaintenance.Remove runs on
    /// the thread pool. When preferencesPath is null, a file under local application data is used.
    /// </summary>
    public static MainWindow Create(string root, ProductRecord product, byte[] key, IProductRegistration registration,
        Func<bool, IProgress<TransferProgress>, CancellationToken, Task<RemovalResult>>? remove = null, string? preferencesPath = null)
    {
        ConfigureCatalog();
        // Sets an AppDomain flag that AppDomain.GetData reports as true for the rest of the
        // process.
        AppDomain.CurrentDomain.SetData("TallaLor.UninstallMode", true);
        // The lambdas below capture window and model before they are assigned, so both start as
        // null and are read only when the delegates are invoked.
        MainWindow? window = null;
        InstallerViewModel? model = null;
        UserSettings settings = new(preferencesPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Age of Ymir Installer", "uninstall-preferences.json"));
        Preferences preferences = settings.Load();
        // Only the saved culture is kept from the preferences; the other values are fixed and the
        // destination is root. The remaining handlers are inert: one completes at once, one closes
        // the window, and one always yields true.
        model = new InstallerViewModel(async (destination, workers, progress, cancellation) =>
        {
            // The destination must equal root, compared case-insensitively the way Windows
            // compares paths.
            if (!string.Equals(destination, root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The installed folder cannot be changed during removal.");
            // The CreateShortcut value is passed as the all flag. The relabelled checkbox presents
            // this as removing personal files.
            RemovalResult result = await (remove ?? ((all, updates, ct) => Task.Run(() =>
                ProductMaintenance.Remove(root, product.ProductId, key, all, registration, updates, ct))))(
                    model!.CreateShortcut, progress, cancellation);
            // If any file remains, every culture's Completed text is replaced with index 8, so the
            // final state shows that wording instead of index 3.
            if (result.RemainingFiles.Length != 0)
                foreach (KeyValuePair<string, string[]> item in Texts)
                    ((IDictionary<string, string>)((IDictionary)typeof(LanguageCatalog).GetField("catalogs", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!)[item.Key])["Completed"] = item.Value[8];
        }, _ => Task.CompletedTask, path => window?.Close(), settings,
            new Preferences(preferences.Culture, 4, root), new LocalizationService(preferences.Culture),
            _ => Task.FromResult(true));
        window = new MainWindow(model);
        AutomationProperties.SetAutomationId(window, "TallaLorUninstaller");
        // Binds a delegate to MainWindow's own non-public OnClosing so it can be detached and
        // invoked conditionally. Delegate equality by target and method lets this freshly created
        // delegate remove the handler MainWindow attached.
        CancelEventHandler inheritedClose = (CancelEventHandler)Delegate.CreateDelegate(typeof(CancelEventHandler), window,
            typeof(MainWindow).GetMethod("OnClosing", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(object), typeof(CancelEventArgs) }, null)!);
        window.Closing -= inheritedClose;
        // While a removal is busy, closing is cancelled; otherwise MainWindow's original handling
        // runs.
        window.Closing += (s, e) =>
        {
            if (model!.Busy) e.Cancel = true; else inheritedClose(s, e);
        };
        model.Destination = root;
        // Personal files are kept unless the user ticks the box.
        model.CreateShortcut = false;
        foreach (TextBox source in Nodes(window).OfType<TextBox>()) source.IsReadOnly = true;
        // Finds the checkbox by its binding path, not by name. Its content becomes a wrapping
        // TextBlock, capped at 275 wide, bound to the catalog's shortcut entry.
        foreach (CheckBox shortcut in Nodes(window).OfType<CheckBox>())
            if (BindingOperations.GetBinding(shortcut, ToggleButton.IsCheckedProperty)?.Path?.Path == "CreateShortcut")
            {
                AutomationProperties.SetAutomationId(shortcut, "TallaLorRemovePersonalFiles");
                TextBlock content = new TextBlock { MaxWidth = 275, TextWrapping = TextWrapping.Wrap };
                content.SetBinding(TextBlock.TextProperty, new Binding("[shortcut]"));
                shortcut.Content = content;
            }
        // Every button bound to PrimaryCommand gets the uninstall icon. If none exists, the window
        // is rejected.
        Button[] actions = Nodes(window).OfType<Button>()
            .Where(b => BindingOperations.GetBinding(b, ButtonBase.CommandProperty)?.Path?.Path == "PrimaryCommand").ToArray();
        if (actions.Length == 0) throw new InvalidDataException("The installer action button is unavailable.");
        foreach (Button button in actions)
        {
            AutomationProperties.SetAutomationId(button, "TallaLorUninstallAction");
            // Guards against re-entry: if AddButtonIcon itself changes ContentTemplate, the
            // resulting notification returns at once instead of recursing.
            bool changing = false;
            EventHandler refresh = (_, _) =>
            {
                if (changing) return;
                changing = true;
                try { typeof(Branding).GetMethod("AddButtonIcon", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { button, "\uF2ED", "TallaLorUninstall", 17.0 }); }
                finally { changing = false; }
            };
            // Reapplies the icon whenever the button's ContentTemplate changes, so a swapped
            // template does not lose it. The handler is removed on Closed because AddValueChanged
            // keeps a reference to the button.
            DependencyPropertyDescriptor descriptor = DependencyPropertyDescriptor.FromProperty(ContentControl.ContentTemplateProperty, typeof(Button));
            descriptor.AddValueChanged(button, refresh);
            window.Closed += (_, _) => descriptor.RemoveValueChanged(button, refresh);
            // Applies the icon once now for the current template.
            refresh(null, EventArgs.Empty);
        }
        // Assigns automation ids by binding path and hides the pause and browse buttons.
        foreach (Button button in Nodes(window).OfType<Button>())
        {
            string? command = BindingOperations.GetBinding(button, ButtonBase.CommandProperty)?.Path?.Path;
            string? content = BindingOperations.GetBinding(button, ContentControl.ContentProperty)?.Path?.Path;
            if (command == "OpenGameCommand") AutomationProperties.SetAutomationId(button, "TallaLorUninstallDone");
            if (content == "[location]") AutomationProperties.SetAutomationId(button, "TallaLorUninstallOptions");
            if (command == "PauseCommand" || content == "[browse]") button.Visibility = Visibility.Collapsed;
        }
        // Done buttons inside LocationPanel get their own id, separate from the finish button
        // found above.
        FrameworkElement location = (FrameworkElement)window.FindName("LocationPanel");
        foreach (Button button in Nodes(location).OfType<Button>())
            if (BindingOperations.GetBinding(button, ContentControl.ContentProperty)?.Path?.Path == "[done]")
                AutomationProperties.SetAutomationId(button, "TallaLorUninstallOptionsDone");
        return window;
    }
}
public static class UninstallHost
{
    /// <summary>
    /// Throws unless the publisher key hash matches exactly, the language count is 15, and the
    /// notices resource contains both required phrases.
    /// </summary>
    public static void VerifyBundle()
    {
        if (ProductMaintenance.Hash(ProductMaintenance.PublisherKey()) != "938d96b6e485427e6d873da0dd095d76552c0c25ef81b976fdd646b3d2dfaff6" || UninstallWindow.LanguageCount != 15)
            throw new InvalidDataException("Uninstall publisher or language catalog changed.");
        using (Stream stream = typeof(UninstallHost).Assembly.GetManifestResourceStream("TallaLor.Installer.ThirdPartyNotices.txt")!)
        using (StreamReader reader = new(stream ?? throw new InvalidDataException("Dependency notices are missing.")))
        {
            string notices = reader.ReadToEnd();
            if (!notices.Contains(".NET Foundation and Contributors") || !notices.Contains("Brotli Authors"))
                throw new InvalidDataException("Dependency notices changed.");
        }
    }
    private static string TemporaryRoot => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Age of Ymir Installer", "Uninstall");
    private static string TemporaryFolder(string nonce)
    {
        // Only a 32-digit hex GUID in N format passes, so the nonce cannot hold separators and the
        // folder stays one level below TemporaryRoot.
        if (!Guid.TryParseExact(nonce, "N", out _)) throw new InvalidDataException("Invalid uninstall session.");
        return Path.Combine(TemporaryRoot, nonce);
    }
    private static void WriteTemporary(string folder, byte[] bytes)
    {
        // Each session folder must be new, so a nonce is used once.
        if (Directory.Exists(folder)) throw new IOException("Choose a new uninstall session.");
        // A NativeTree instance for folder is created inside ProductTree.Invoke and disposed at
        // once, before ProductTree opens the folder and writes the copy with WriteNew.
        Type nativeTree = typeof(TallaLor.Engine.Windows.SafeDestination).Assembly.GetType("TallaLor.Engine.Windows.NativeTree", true)!;
        using ((IDisposable)ProductTree.Invoke<object>(() => Activator.CreateInstance(nativeTree, folder)!))
        {
        }
        using (ProductTree temporary = new(folder))
            temporary.WriteNew("Uninstall.exe", bytes);
    }
    /// <summary>
    /// Hashes the running file with SHA-256 as lowercase hex without dashes, and requires it to
    /// equal the record's UninstallerSha256. FileShare.Read allows opening the image while it runs.
    /// </summary>
    private static void VerifySelf(string executable, ProductRecord product)
    {
        using FileStream stream = new(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
        using System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create();
        if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != product.UninstallerSha256)
            throw new InvalidDataException("The uninstaller does not match this installed product.");
    }
    /// <summary>
    /// With no arguments this is the first stage and returns 0 once the copy has started. With six
    /// arguments it is the second stage and returns the WPF application's exit code.
    /// </summary>
    public static int Run(string executable, string[] arguments)
    {
        executable = Path.GetFullPath(executable);
        byte[] key = ProductMaintenance.PublisherKey();
        if (arguments.Length == 0)
        {
            // For example, C:\Games\Ymir\TallaLorExt\Tools\Uninstall.exe passes with root
            // C:\Games\Ymir. An executable in any other folder throws.
            DirectoryInfo directory = new(Path.GetDirectoryName(executable)!);
            if (!directory.Name.Equals("Tools", StringComparison.OrdinalIgnoreCase) ||
                directory.Parent == null || !directory.Parent.Name.Equals("TallaLorExt", StringComparison.OrdinalIgnoreCase) ||
                directory.Parent.Parent == null)
                throw new InvalidDataException("Run the registered uninstaller inside TallaLorExt/Tools.");
            // Root is two levels above Tools, the folder that contains TallaLorExt.
            string root = directory.Parent.Parent.FullName;
            // Beyond the folder shape, the path must equal the one ProductMaintenance gives for
            // root.
            if (!executable.Equals(ProductMaintenance.InstalledExecutable(root), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The installed uninstall path changed.");
            ProductRecord product = ProductMaintenance.Read(root, key);
            VerifySelf(executable, product);
            // The nonce names the session folder and is passed to the copy, which rebuilds and
            // checks the same path from it.
            string nonce = Guid.NewGuid().ToString("N"), temporaryFolder = TemporaryFolder(nonce);
            // The copy is read from UninstallerPath through ProductTree rather than from
            // executable, and the second stage rehashes it with VerifySelf.
            using (ProductTree installed = new(root))
                WriteTemporary(temporaryFolder, installed.Read(ProductMaintenance.UninstallerPath, 268435456));
            using Process current = Process.GetCurrentProcess();
            // Under Windows argument parsing, a trailing backslash would escape the closing quote,
            // so it is doubled: root C:\ is sent as "C:\\".
            string quotedRoot = root.EndsWith("\\", StringComparison.Ordinal) ? root + "\\" : root;
            // The argument order is the six-part contract the second stage checks: flag, root,
            // product id, parent id, parent start ticks in UTC, and nonce, with numbers in
            // invariant culture.
            ProcessStartInfo startInfo = new()
            {
                UseShellExecute = false,
                WorkingDirectory = temporaryFolder,
                Arguments = "--uninstall-session \"" + quotedRoot + "\" " + product.ProductId + " " +
                    current.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
                    current.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + nonce
            };
            startInfo.FileName = Path.Combine(temporaryFolder, "Uninstall.exe");
            // Both branches delete the temporary copy: the success path
            // schedules it once the dialog closes, the failure path (no
            // dialog ever ran) cleans up immediately.
            try
            {
                using Process? child = Process.Start(startInfo);
                if (child == null) throw new IOException("The uninstall window could not start.");
            }
            catch
            {
                ScheduleCleanup(temporaryFolder);
                throw;
            }
            return 0;
        }
        // Second stage: anything other than the exact six-argument form is rejected.
        if (arguments.Length != 6 || arguments[0] != "--uninstall-session")
            throw new InvalidDataException("Unsupported uninstall arguments.");
        // Rebuilding the folder from the nonce also validates the nonce. The running executable
        // must then be that folder's Uninstall.exe.
        string originalRoot = Path.GetFullPath(arguments[1]), temporary = TemporaryFolder(arguments[5]);
        if (!string.Equals(executable, Path.Combine(temporary, "Uninstall.exe"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The temporary uninstall host changed.");
        // The finally schedules cleanup even when a check below throws.
        try
        {
            ProductRecord product = ProductMaintenance.Read(originalRoot, key);
            if (product.ProductId != arguments[2]) throw new InvalidDataException("The installed product changed.");
            VerifySelf(executable, product);
            // NumberStyles.None accepts digits only, so signs, spaces and group separators fail.
            if (!int.TryParse(arguments[3], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int parentId) ||
                !long.TryParse(arguments[4], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out long parentStart))
                throw new InvalidDataException("Invalid parent identity.");
            // GetProcessById throws ArgumentException when no process has that id, and StartTime
            // or WaitForExit can throw InvalidOperationException once it has exited. Both cases
            // are treated as the parent being gone, and removal continues.
            try
            {
                using Process parent = Process.GetProcessById(parentId);
                // The start-time ticks must match as well as the id, so a new process that reused
                // the same id is not mistaken for the parent, which has then already exited. The
                // parent gets up to 15 seconds to exit and release the installed copy.
                if (parent.StartTime.ToUniversalTime().Ticks == parentStart && !parent.WaitForExit(15000))
                    throw new IOException("The original uninstall process has not closed.");
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
            }
            return ShowRemoval(originalRoot, product, key);
        }
        finally { ScheduleCleanup(temporary); }
    }
    /// <summary>The removal window lives in its own method, so Run's checks need no WPF assembly.</summary>
    private static int ShowRemoval(string originalRoot, ProductRecord product, byte[] key)
    {
        // The application ends when the window closes. Run blocks until then and returns the exit
        // code.
        Application application = new() { ShutdownMode = ShutdownMode.OnMainWindowClose };
        MainWindow window = UninstallWindow.Create(originalRoot, product, key, new WindowsProductRegistration());
        application.MainWindow = window;
        // OnLoad decodes the whole icon before the stream is disposed.
        using (Stream icon = typeof(UninstallHost).Assembly.GetManifestResourceStream("TallaLor.Installer.Uninstall.ico")!)
            window.Icon = BitmapFrame.Create(icon, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        return application.Run(window);
    }
    private static void ScheduleCleanup(string folder)
    {
        // Rejects any folder that is not exactly TemporaryRoot joined with a valid nonce.
        if (!string.Equals(folder, TemporaryFolder(Path.GetFileName(folder)), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid temporary cleanup scope.");
        byte[] script;
        // The embedded script is buffered and written into the session folder as cleanup.cmd.
        using (Stream stream = typeof(UninstallHost).Assembly.GetManifestResourceStream("TallaLor.Installer.Uninstall.Cleanup.cmd")!)
        using (MemoryStream buffer = new())
        {
            stream.CopyTo(buffer);
            script = buffer.ToArray();
        }
        using (ProductTree temporary = new(folder))
            temporary.WriteNew("cleanup.cmd", script);
        string environmentExe = Path.Combine(folder, "Uninstall.exe");
        // Runs cmd.exe from the system directory, hidden. /d skips AutoRun commands, and /s strips
        // the outer quotes around the script path. The working directory is TemporaryRoot, which
        // keeps cmd.exe's current directory outside the folder being removed.
        ProcessStartInfo startInfo = new(Path.Combine(Environment.SystemDirectory, "cmd.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(folder)!,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            Arguments = "/d /v:off /s /c \"\"" + Path.Combine(folder, "cleanup.cmd") + "\"\""
        };
        // The script receives the copy's path and its folder through environment variables, not
        // arguments.
        startInfo.EnvironmentVariables["TALLALOR_UNINSTALL_TEMP_EXE"] = environmentExe;
        startInfo.EnvironmentVariables["TALLALOR_UNINSTALL_TEMP_DIRECTORY"] = folder;
        using Process? process = Process.Start(startInfo);
        if (process == null) throw new IOException("Temporary uninstall cleanup could not start.");
    }
}
