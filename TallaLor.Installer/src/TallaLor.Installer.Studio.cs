/*
 * Loads the installer's presentation design (text, numbers, flags, colors, choices, media assets
 * and translations), checking every value against an embedded schema, and keeps it up to date from
 * a website. InstallerDesign starts from an embedded snapshot whose media files are hash-checked
 * and copied into a local cache. InstallerStudioConnection then reloads the last cached
 * presentation for its configured origin and polls that origin on a timer. Each poll downloads the
 * presentation and skips it when its SHA-256 is unchanged. Otherwise it fetches or reuses each
 * referenced media file by content hash, swaps the design into the shared static Current, calls
 * the window's refresh callback and saves it for the next start. A failed reload or poll leaves
 * the previous design in place.
 */
namespace TallaLor.Installer;

using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

internal sealed partial class InstallerDesign {
    internal static readonly JsonElement Schema = Resource("Schema.json");
    internal readonly Dictionary<string, JsonElement> Values;
    internal readonly Dictionary<string, string> Media;
    internal readonly JsonElement Envelope;
    /// <summary>
    /// This is initialized after Schema because static initializers run in textual order, and
    /// Embedded validates against Schema. An invalid bundled snapshot or missing bundled media
    /// therefore fails type initialization instead of falling back.
    /// </summary>
    internal static InstallerDesign Current { get; private set; } = Embedded();
    internal string Text(string key) => this.Values[key].GetString()!;
    internal int Number(string key) => this.Values[key].GetInt32();
    internal bool Flag(string key) => this.Values[key].GetBoolean();
    /// <summary>
    /// Returns the cached local path of the asset a field names, or null when the field is empty or
    /// its file was never loaded into Media.
    /// </summary>
    internal string? FileFor(string key) => Media.TryGetValue(Text(key), out var file) ? file : null;
    internal int Revision => Envelope.GetProperty("revision").GetInt32();
    /// <summary>
    /// Icon fields are select fields whose schema options map each choice to a Font Awesome code
    /// point in hex, for example "f019".
    /// </summary>
    internal string Glyph(string key) => char.ConvertFromUtf32(Convert.ToInt32(Schema.GetProperty("fields").GetProperty(key).GetProperty("options").GetProperty(Text(key)).GetString(), 16));
    /// <summary>Asset fields name media files; every other value is a setting.</summary>
    internal static bool IsAsset(string key) => Schema.GetProperty("fields").TryGetProperty(key, out var field) && field.GetProperty("type").GetString() == "asset";
    internal static void Use(InstallerDesign value) => Current = value;
    static JsonElement Resource(string name) {
        using var stream = typeof(InstallerDesign).Assembly.GetManifestResourceStream("TallaLor.Installer.Studio." + name)!;
        using var document = JsonDocument.Parse(stream);
        return document.RootElement.Clone();
    }
    internal static JsonElement Connection => Resource("Connection.json");
    internal InstallerDesign(JsonElement envelope) {
        Media = new();
        // Only envelope format 1 with a non-negative revision is accepted; a missing schema,
        // revision or design property throws KeyNotFoundException from GetProperty.
        if (envelope.GetProperty("schema").GetInt32() != 1 || envelope.GetProperty("revision").GetInt32() < 0) throw new InvalidDataException("Unsupported presentation.");
        Envelope = envelope.Clone();
        Values = new();
        var fields = Schema.GetProperty("fields");
        var design = envelope.GetProperty("design");
        // Every key the design supplies must be a schema field, except translations, which is
        // checked separately below.
        foreach (var property in design.EnumerateObject())
            if (property.Name != "translations" && !fields.TryGetProperty(property.Name, out _)) throw new InvalidDataException("Unknown presentation setting.");
        // Every schema field ends up in Values, either as the supplied value or as the schema
        // default, and defaults pass the same checks.
        foreach (var property in fields.EnumerateObject()) {
            var description = property.Value;
            var value = design.TryGetProperty(property.Name, out var supplied) ? supplied : description.GetProperty("default");
            var type = description.GetProperty("type").GetString();
            // Numbers must fit Int32 within the inclusive min and max. Colors need exactly six hex
            // digits after '#', so '#1a2B3c' passes and '#123' fails. Select values must be an
            // option key. Assets are empty, or a lowercase 64-digit hash plus one of the field's
            // extensions. Any other type is text of at most max characters with no control
            // characters except newline and tab.
            var valid = type switch {
                "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                "number" => value.TryGetInt32(out var number) && number >= description.GetProperty("min").GetInt32() && number <= description.GetProperty("max").GetInt32(),
                _ => value.ValueKind == JsonValueKind.String && (
                    type == "color" ? Regex.IsMatch(value.GetString()!, "^#[0-9a-fA-F]{6}$") :
                    type == "select" ? description.GetProperty("options").TryGetProperty(value.GetString()!, out _) :
                    type == "asset" ? value.GetString() == "" || Regex.IsMatch(value.GetString()!, "^[0-9a-f]{64}\\." + "(" + string.Join("|", description.GetProperty("extensions").EnumerateArray().Select(x => x.GetString())) + ")$") :
                    value.GetString()!.Length <= description.GetProperty("max").GetInt32() && !value.GetString()!.Any(c => char.IsControl(c) && c != '\n' && c != '\t')),
            };
            if (!valid) throw new InvalidDataException("Invalid presentation setting: " + property.Name);
            Values.Add(property.Name, value.Clone());
        }
        // Translations may be an object keyed by locale or an empty array; a non-empty array or
        // any other kind is rejected.
        if (design.TryGetProperty("translations", out var translations)) {
            if (translations.ValueKind != JsonValueKind.Object && (translations.ValueKind != JsonValueKind.Array || translations.GetArrayLength() != 0)) throw new InvalidDataException("Invalid translations.");
            if (translations.ValueKind == JsonValueKind.Object) foreach (var locale in translations.EnumerateObject()) {
                // Locales match on SiteCode; SingleOrDefault also throws if two catalog languages
                // share a code.
                var language = LanguageCatalog.Languages.SingleOrDefault(l => l.SiteCode == locale.Name);
                if (language == null || locale.Value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid translation language.");
                foreach (var entry in locale.Value.EnumerateObject()) {
                    // Each entry must be a string of at most 500 characters whose key exists in
                    // that language's base resources, which supply the original text.
                    if (entry.Value.ValueKind != JsonValueKind.String || entry.Value.GetString()!.Length > 500 || !LanguageCatalog.BaseResources(language.Culture).TryGetValue(entry.Name, out var original)) throw new InvalidDataException("Invalid translation.");
                    var text = entry.Value.GetString()!;
                    // A non-empty translation must carry the same placeholders as the original,
                    // and both lists are sorted, so order is free. No stray brace may remain once
                    // they are removed. For 'Copied {0} of {1}', '{1} / {0}' passes, while '{0}
                    // only' and '{0} of {1} {' fail.
                    if (text != "" && (!Placeholders(original).SequenceEqual(Placeholders(text)) || Regex.IsMatch(Regex.Replace(text, @"\{[0-9]+(?:[^{}]*)\}", ""), "[{}]"))) throw new InvalidDataException("Translation placeholders changed.");
                }
            }
            // This key is not a schema field, so IsAsset is false for it and RequestedMedia
            // ignores it.
            Values["translations"] = translations.Clone();
        }
    }
    internal static InstallerDesign Parse(byte[] bytes) {
        if (bytes.Length > 262144) throw new InvalidDataException("Presentation exceeds limit.");
        using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 32 });
        return new(document.RootElement);
    }
    static InstallerDesign Embedded() {
        var design = new InstallerDesign(Resource("Snapshot.json"));
        // Every non-empty asset value is a bundled media name, so it must exist as a resource or
        // loading fails; Distinct avoids verifying the same file twice.
        foreach (var name in design.Values.Where(v => IsAsset(v.Key) && v.Value.GetString() != "").Select(v => v.Value.GetString()!).Distinct()) {
            using var stream = typeof(InstallerDesign).Assembly.GetManifestResourceStream("TallaLor.Installer.Studio.Media." + name)
                ?? throw new InvalidDataException("Bundled studio media missing.");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            design.Media[name] = VerifiedMedia(name, memory.ToArray(), CacheFolder(false));
        }
        return design;
    }
    internal static string CacheFolder(bool preview) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Age of Ymir Installer", preview ? "studio-preview" : "studio");
    internal static string VerifiedMedia(string name, byte[] bytes, string folder) {
        // The name must be the lowercase hex SHA-256 of the bytes plus an allowed extension, so a
        // name identifies its content. Empty or oversized data is rejected before hashing.
        if (bytes.Length == 0 || bytes.Length > 25165824 || !Regex.IsMatch(name, "^[0-9a-f]{64}\\.(png|jpg|webp|mp4|mp3|ogg|m4a)$") || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != name[..64]) throw new InvalidDataException("Media verification failed.");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        // An existing file is reused only when both its length and its hash match; a truncated or
        // corrupt copy is overwritten.
        if (File.Exists(path) && new FileInfo(path).Length == bytes.Length) {
            using var existing = File.OpenRead(path);
            if (Convert.ToHexString(SHA256.HashData(existing)).ToLowerInvariant() == name[..64]) return path;
        }
        AtomicWrite(path, bytes);
        return path;
    }
    internal static void AtomicWrite(string path, byte[] data) {
        var pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        // The final path is only ever replaced by a fully written file. When the write or the move
        // fails, the finally removes the leftover pending file.
        try { File.WriteAllBytes(pending, data); File.Move(pending, path, true); }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }
    internal static BitmapSource Bitmap(string path) {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the image during EndInit so the cached file is not kept open, and Freeze
        // lets the bitmap be used from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Matches placeholders such as {0}, {1:N2} or {2,5} and sorts them, so order differences
    /// between original and translation do not matter.
    /// </summary>
    static string[] Placeholders(string value) => Regex.Matches(value, @"\{[0-9]+(?:[^{}]*)\}").Select(m => m.Value).OrderBy(x => x).ToArray();
}

internal sealed partial class InstallerStudioConnection : IDisposable {
    private readonly Window window;
    private readonly Action refresh;
    private readonly CancellationTokenSource stop = new();
    private readonly HttpClient client;
    private readonly DispatcherTimer timer;
    private readonly Uri? origin;
    private readonly string folder;
    /// <summary>
    /// busy prevents overlapping polls, because Tick is async and the timer keeps firing while it
    /// awaits.
    /// </summary>
    private bool busy, closed;
    internal static bool Enabled = true;
    private string? currentIdentity;
    internal InstallerStudioConnection(Window window, Action refresh) {
        // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of
        // leaving the origin. No cookies are kept, and requests time out after 15 seconds.
        client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) {
            Timeout = TimeSpan.FromSeconds(15),
        };
        this.window = window;
        this.refresh = refresh;
        var descriptor = InstallerDesign.Connection;
        var baseUri = descriptor.GetProperty("baseUri").GetString();
        // When disabled, unconfigured or rendering a preview, the client and token are disposed at
        // once, the connection counts as closed so Dispose has nothing left to release, and origin
        // stays null, which makes Tick return immediately.
        if (!Enabled || baseUri == "" || Environment.GetCommandLineArgs().Contains("--render-preview")) {
            client.Dispose();
            stop.Dispose();
            closed = true;
            return;
        }
        this.origin = ValidateOrigin(baseUri!, descriptor.GetProperty("preview").GetBoolean());
        // Each origin gets its own cache subfolder, named by the first 16 hex digits of the
        // SHA-256 of its absolute URI, so different sites never share files.
        this.folder = Path.Combine(InstallerDesign.CacheFolder(descriptor.GetProperty("preview").GetBoolean()), Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(origin.AbsoluteUri))).Substring(0, 16));
        Directory.CreateDirectory(this.folder);
        try {
            var cached = Path.Combine(folder, "presentation.json");
            // The saved presentation is reused only if every media file it uses is present with
            // its listed length and a valid hash. A missing file or any other failure silently
            // keeps the embedded design.
            if (File.Exists(cached)) {
                var design = InstallerDesign.Parse(File.ReadAllBytes(cached));
                foreach (var media in RequestedMedia(design)) {
                    var cachedFile = Path.Combine(folder, media.Name);
                    if (new FileInfo(cachedFile).Length != media.Value.GetProperty("bytes").GetInt64()) throw new InvalidDataException();
                    design.Media[media.Name] = InstallerDesign.VerifiedMedia(media.Name, File.ReadAllBytes(cachedFile), folder);
                }
                InstallerDesign.Use(design);
                refresh();
            }
        } catch (Exception) {}
        // Previews poll every 3 seconds and published designs every 30; Loaded triggers a first
        // poll when the window appears.
        this.timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(descriptor.GetProperty("preview").GetBoolean() ? 3 : 30) };
        this.timer.Tick += Tick;
        this.window.Closed += OnClosed;
        this.window.Loaded += Tick;
        this.timer.Start();
    }
    internal static Uri ValidateOrigin(string value, bool preview) {
        // The origin must end in '/' so that relative requests resolve beneath its path, and it
        // carries no user info, query or fragment. Plain HTTP is allowed only for loopback hosts
        // in preview mode.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" || !value.EndsWith("/")
            || (uri.Scheme != "https" && !(preview && uri.Scheme == "http" && uri.IsLoopback)))
            throw new InvalidDataException("Use HTTPS, or loopback HTTP for a local preview.");
        return uri;
    }
    private async Task<byte[]> Read(Uri uri, int limit) {
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, stop.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Content-Length can be absent or wrong, so the streamed byte count is also checked
        // against the limit.
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Response too large.");
        using var stream = await response.Content.ReadAsStreamAsync(stop.Token).ConfigureAwait(false);
        using var bytes = new MemoryStream();
        var buffer = new byte[65536];
        int count;
        while ((count = await stream.ReadAsync(buffer, stop.Token).ConfigureAwait(false)) > 0) {
            if (bytes.Length + count > limit) throw new InvalidDataException("Response too large.");
            bytes.Write(buffer, 0, count);
        }
        return bytes.ToArray();
    }
    private async void Tick(object? sender, EventArgs args) {
        // Skipped when inactive or disposed, while minimized, or while the previous poll is still
        // running.
        if (this.closed || this.busy || origin == null || window.WindowState == WindowState.Minimized) return;
        this.busy = true;
        try {
            var bytes = await Read(new(origin, "?module=installer&action=presentation"), 262144);
            var identity = Convert.ToHexString(SHA256.HashData(bytes));
            // Identical bytes need no work. The identity is recorded only after a successful
            // apply, so a rejected presentation is fetched and checked again on every poll.
            if (identity == currentIdentity) return;
            var design = InstallerDesign.Parse(bytes);
            foreach (var media in RequestedMedia(design)) {
                var uri = new Uri(origin, media.Value.GetProperty("url").GetString()!);
                // Media URLs may be relative, but they must resolve to the origin's scheme and
                // authority and to a path beneath the origin's path.
                if (uri.Scheme != origin.Scheme || uri.Authority != origin.Authority || uri.UserInfo != "" || uri.Fragment != "" || !uri.AbsolutePath.StartsWith(origin.AbsolutePath, StringComparison.Ordinal))
                    throw new InvalidDataException("Media must stay on the configured website.");
                var cachedFile = Path.Combine(folder, media.Name);
                byte[]? file = null;
                if (File.Exists(cachedFile)) {
                    if (new FileInfo(cachedFile).Length == media.Value.GetProperty("bytes").GetInt64()) {
                        var cachedBytes = File.ReadAllBytes(cachedFile);
                        if (Convert.ToHexString(SHA256.HashData(cachedBytes)).ToLowerInvariant() == media.Name[..64]) file = cachedBytes;
                    }
                }
                file ??= await Read(uri, 25165824);
                // The listed length must match; VerifiedMedia then checks the hash against the
                // file name.
                if (file.Length != media.Value.GetProperty("bytes").GetInt64())
                    throw new InvalidDataException("Media length changed.");
                design.Media[media.Name] = InstallerDesign.VerifiedMedia(media.Name, file, folder);
            }
            if (closed) return;
            var presentation = InstallerDesign.Current;
            // If the refresh fails, the previous design is restored and redrawn, and the error
            // reaches the outer catch with currentIdentity unchanged.
            try { InstallerDesign.Use(design); refresh(); }
            catch { InstallerDesign.Use(presentation); refresh(); throw; }
            currentIdentity = identity;
            // The presentation is saved only after its media are in the folder, so the startup
            // reload can find them.
            InstallerDesign.AtomicWrite(Path.Combine(folder, "presentation.json"), bytes);
            InstallerDesign.AtomicWrite(Path.Combine(folder, "status.json"), JsonSerializer.SerializeToUtf8Bytes(new {
                schema = 1, revision = design.Revision, appliedUtc = DateTime.UtcNow, state = "applied",
            }));
            // Removes hash-named files the new design does not use. Media holds paths built from
            // this same folder, so they compare equal to the enumerated paths; a file that cannot
            // be deleted is skipped.
            foreach (var file in Directory.EnumerateFiles(folder))
                if (Regex.IsMatch(Path.GetFileName(file), "^[0-9a-f]{64}\\.(png|jpg|webp|mp4|mp3|ogg|m4a)$") && !design.Media.ContainsValue(file)) {
                    try { File.Delete(file); } catch (IOException) {}
                }
        } catch (Exception) {
        } finally { this.busy = false; }
    }
    /// <summary>
    /// The presentation lists its media as "media": {"&lt;sha256&gt;.&lt;ext&gt;": {"url", "bytes"}}; only the
    /// files that the design's asset fields name are fetched.
    /// </summary>
    private static IEnumerable<JsonProperty> RequestedMedia(InstallerDesign design) {
        if (!design.Envelope.TryGetProperty("media", out var media)) return [];
        var used = design.Values.Where(v => InstallerDesign.IsAsset(v.Key)).Select(v => v.Value.GetString()).ToHashSet();
        return media.EnumerateObject().Where(item => used.Contains(item.Name)).ToArray();
    }
    private void OnClosed(object? sender, EventArgs args) => Dispose();
    public void Dispose() {
        // Runs once, so the later call from Closed after an explicit Dispose returns at once.
        // Cancelling stop aborts any in-flight read.
        if (this.closed) return;
        this.closed = true;
        this.timer?.Stop(); stop.Cancel(); window.Closed -= OnClosed; window.Loaded -= Tick; client.Dispose();
    }
}
