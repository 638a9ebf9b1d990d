/*
 * Builds the installer's language list and translated strings from embedded resources and wires
 * them into the window's language picker. The static constructor reads the language list, loads
 * each language's base string table from the engine desktop assembly, and overlays per-language
 * strings. NormalizeCulture maps any input onto one of those cultures, and Resources adds the
 * current design's translations on a copy. Apply rebuilds the window's existing picker with flag
 * and native-name items while its selection binding is detached, then reattaches it. WebsiteFlags
 * turns the symbols of an embedded SVG into frozen drawings keyed by flag name.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Xml;
using System.Xml.Linq;
using System.Reflection;

namespace TallaLor.Installer
{
    /// <summary>
    /// One entry from the languages array; Flag is the key used to look up its picture in
    /// WebsiteFlags.
    /// </summary>
    public sealed class LanguageOption
    {
        public string SiteCode { get; set; }
        public string Culture { get; set; }
        public string NativeName { get; set; }
        public string Flag { get; set; }
    }

    public static class LanguageCatalog
    {
        /// <summary>
        /// Maps each culture to its string table and is filled once by the static constructor;
        /// Resources copies from it, so the cached tables stay unchanged.
        /// </summary>
        private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> catalogs =
            new Dictionary<string, IReadOnlyDictionary<string, string>>();

        public static IReadOnlyList<LanguageOption> Languages { get; }

        /// <summary>
        /// A missing property, a missing resource or a duplicate culture throws here, so the type
        /// initializer fails and every later use of LanguageCatalog throws
        /// TypeInitializationException.
        /// </summary>
        static LanguageCatalog()
        {
            using (var input = typeof(LanguageCatalog).Assembly
                .GetManifestResourceStream("TallaLor.Installer.Localization.json"))
            using (var document = JsonDocument.Parse(input))
            {
                // The base string tables live in the engine desktop assembly, which is loaded by
                // name.
                Assembly resourceAssembly = Assembly.Load("TallaLor.Engine.Desktop");
                var items = new List<LanguageOption>();
                foreach (JsonElement entry in document.RootElement.GetProperty("languages").EnumerateArray())
                {
                    var item = new LanguageOption
                    {
                        SiteCode = entry.GetProperty("siteCode").GetString(),
                        Culture = entry.GetProperty("culture").GetString(),
                        NativeName = entry.GetProperty("nativeName").GetString(),
                        Flag = entry.GetProperty("flag").GetString(),
                    };
                    using (Stream strings = resourceAssembly.GetManifestResourceStream(
                        "TallaLor.Engine.Desktop.Resources." + entry.GetProperty("baseResource").GetString() + ".json"))
                    {
                        Dictionary<string, string> values = JsonSerializer
                            .Deserialize<Dictionary<string, string>>(strings);
                        // Per-language strings from the installer's own list overwrite or add to
                        // the base entries with the same key.
                        foreach (JsonProperty property in entry.GetProperty("strings").EnumerateObject())
                            values[property.Name] = property.Value.GetString();
                        catalogs.Add(item.Culture, values);
                    }
                    items.Add(item);
                }
                Languages = items.AsReadOnly();
            }
        }

        /// <summary>
        /// Resolves input in three steps: an exact match on Culture or on SiteCode with underscores
        /// turned into hyphens; then the tl special case; then the first listed culture with the
        /// same language prefix, else "en". For example "pt_BR" becomes "pt-BR" and matches
        /// directly if that culture is listed, while "pt-AO" with no exact match falls to prefix
        /// "pt". Null becomes "en".
        /// </summary>
        public static string NormalizeCulture(string value)
        {
            string culture = (value ?? "en").Trim().Replace('_', '-');
            foreach (LanguageOption language in Languages)
                if (culture.Equals(language.Culture, StringComparison.OrdinalIgnoreCase) ||
                    culture.Equals(language.SiteCode.Replace('_', '-'), StringComparison.OrdinalIgnoreCase))
                    return language.Culture;
            string prefix = culture.Split('-')[0];
            // The tl prefix maps straight to fil-PH without checking the list.
            if (prefix.Equals("tl", StringComparison.OrdinalIgnoreCase)) return "fil-PH";
            return Languages.FirstOrDefault(language =>
                language.Culture.Split('-')[0].Equals(prefix, StringComparison.OrdinalIgnoreCase))
                ?.Culture ?? "en";
        }

        /// <summary>
        /// Returns the cached table itself, without design translations; a normalized culture that
        /// has no table throws KeyNotFoundException.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> BaseResources(string culture)
        {
            return catalogs[NormalizeCulture(culture)];
        }

        public static IReadOnlyDictionary<string, string> Resources(string culture)
        {
            string normalized = NormalizeCulture(culture);
            // Copied so that design overrides do not leak into the shared cache.
            var resources = new Dictionary<string, string>(catalogs[normalized]);
            // Apply the design's translations on top of the engine catalogue.
            // Empty values are ignored so the base text stays.
            InstallerDesign design = InstallerDesign.Current;
            JsonElement translations;
            // Translations are looked up by the language's SiteCode, not its culture; a missing
            // design, a non-object value or an absent site code leaves the base text.
            if (design != null && design.Values.TryGetValue("translations", out translations) &&
                translations.ValueKind == JsonValueKind.Object &&
                translations.TryGetProperty(
                    Languages.First(l => l.Culture == normalized).SiteCode,
                    out JsonElement values))
                foreach (JsonProperty property in values.EnumerateObject())
                    if (property.Value.GetString() != "") resources[property.Name] = property.Value.GetString();
            return resources;
        }

        /// <summary>
        /// Reads and writes the public SelectedCulture string of the DataContext by reflection; if
        /// that property is missing, GetProperty returns null and the next call throws
        /// NullReferenceException.
        /// </summary>
        internal static void Refresh(System.Windows.Window window)
        {
            System.Reflection.PropertyInfo property = window.DataContext.GetType()
                .GetProperty("SelectedCulture");
            string current = (string)property.GetValue(window.DataContext);
            // Toggle through a different value so the bindings reload.
            property.SetValue(window.DataContext, current == "en" ? "nl" : "en");
            property.SetValue(window.DataContext, current);
        }

        /// <summary>
        /// Replaces the items of the window's LanguageChoices list with one entry per catalog
        /// language and sets the starting selection; throws if the list is absent.
        /// </summary>
        public static void Apply(System.Windows.Window window)
        {
            var picker = window.FindName("LanguageChoices") as System.Windows.Controls.ListBox;
            if (picker == null) throw new InvalidOperationException("Original language selector missing.");
            var binding = System.Windows.Data.BindingOperations.GetBinding(
                picker, System.Windows.Controls.Primitives.Selector.SelectedValueProperty);
            var culture = (string)window.DataContext.GetType().GetProperty("SelectedCulture")
                .GetValue(window.DataContext);
            System.Type contextType = window.DataContext.GetType();
            // The private settings object and its file path are read by reflection; if either
            // field is missing, settingsFile stays null and the design's default language is not
            // applied.
            object settings = contextType.GetField("settings",
                BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(window.DataContext);
            string settingsFile = settings?.GetType().GetField("file",
                BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(settings) as string;
            // The design's default_language is applied only when it is not "auto" and the settings
            // file does not exist yet.
            if (InstallerDesign.Current.Text("default_language") != "auto" &&
                settingsFile != null && !File.Exists(settingsFile))
            {
                culture = NormalizeCulture(InstallerDesign.Current.Text("default_language"));
                contextType.GetProperty("SelectedCulture").SetValue(window.DataContext, culture);
            }
            // The SelectedValue binding is two-way by default, so it is removed while items are
            // cleared and the selection is set; this keeps those changes from being written into
            // SelectedCulture, and the saved binding is put back at the end.
            System.Windows.Data.BindingOperations.ClearBinding(
                picker, System.Windows.Controls.Primitives.Selector.SelectedValueProperty);
            picker.Items.Clear();
            foreach (LanguageOption language in Languages)
            {
                var panel = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                };
                panel.Children.Add(WebsiteFlags.Create(language.Flag));
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = language.NativeName,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                });
                var item = new System.Windows.Controls.ListBoxItem
                {
                    Tag = language.Culture,
                    Content = panel,
                };
                // The item content is a panel rather than text, so the native name is given to
                // automation clients explicitly.
                System.Windows.Automation.AutomationProperties.SetName(item, language.NativeName);
                picker.Items.Add(item);
            }
            using (Stream style = typeof(LanguageCatalog).Assembly
                .GetManifestResourceStream("TallaLor.Installer.LanguageScrollbar.xaml"))
            {
                // Stored under the ScrollBar type, the loaded style becomes the implicit style for
                // scroll bars inside the picker; the list scrolls vertically once it is taller
                // than 360 px.
                picker.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] =
                    (System.Windows.Style)System.Windows.Markup.XamlReader.Load(style);
                picker.MaxHeight = 360;
                System.Windows.Controls.ScrollViewer.SetVerticalScrollBarVisibility(
                    picker, System.Windows.Controls.ScrollBarVisibility.Auto);
                System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(
                    picker, System.Windows.Controls.ScrollBarVisibility.Disabled);
                // Normalized so the value matches one of the Culture strings stored in the item
                // Tags.
                picker.SelectedValue = NormalizeCulture(culture);
                picker.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, binding);
            }
        }
    }

    // Flag images drawn from bundled SVG symbols.
    internal static class WebsiteFlags
    {
        /// <summary>
        /// Built by Load the first time the class is used; a malformed SVG makes the type
        /// initializer throw.
        /// </summary>
        private static readonly Dictionary<string, System.Windows.Media.DrawingImage> images = Load();
        /// <summary>
        /// Parses with the invariant culture; a missing or unparsable attribute returns the
        /// fallback, so a rect with no y attribute is placed at 0.
        /// </summary>
        private static double Number(XElement element, string attribute, double fallback = 0)
        {
            return double.TryParse((string)element.Attribute(attribute),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double value) ? value : fallback;
        }
        /// <summary>
        /// A missing attribute inherits the parent's brush, "none" gives null so nothing is
        /// painted, and any other value is parsed by BrushConverter, which throws on text it cannot
        /// read.
        /// </summary>
        private static System.Windows.Media.Brush Paint(string value, System.Windows.Media.Brush inherited)
        {
            if (value == null) return inherited;
            return value == "none" ? null : (System.Windows.Media.Brush)
                new System.Windows.Media.BrushConverter().ConvertFromInvariantString(value);
        }
        /// <summary>
        /// Walks one SVG element. symbol and g only pass their resolved fill, stroke and width down
        /// to their children. rect, circle and path each add one GeometryDrawing in document order,
        /// so later shapes paint over earlier ones; any other element name throws.
        /// </summary>
        private static void Draw(XElement element, System.Windows.Media.DrawingGroup group,
            System.Windows.Media.Brush inheritedFill, System.Windows.Media.Brush inheritedStroke, double inheritedWidth)
        {
            System.Windows.Media.Brush fill = Paint((string)element.Attribute("fill"), inheritedFill);
            System.Windows.Media.Brush stroke = Paint((string)element.Attribute("stroke"), inheritedStroke);
            double strokeWidth = Number(element, "stroke-width", inheritedWidth);
            if (element.Name.LocalName == "symbol" || element.Name.LocalName == "g")
            {
                foreach (XElement child in element.Elements()) Draw(child, group, fill, stroke, strokeWidth);
                return;
            }
            System.Windows.Media.Geometry geometry;
            switch (element.Name.LocalName)
            {
                case "rect":
                    // ry defaults to rx when only rx is given.
                    double radiusX = Number(element, "rx");
                    geometry = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(
                        Number(element, "x"), Number(element, "y"),
                        Number(element, "width"), Number(element, "height")), radiusX, Number(element, "ry", radiusX));
                    break;
                case "circle":
                    double radius = Number(element, "r");
                    geometry = new System.Windows.Media.EllipseGeometry(new System.Windows.Point(
                        Number(element, "cx"), Number(element, "cy")), radius, radius);
                    break;
                case "path":
                    // Clone gives a modifiable copy so that the fill rule can be set; every path
                    // is filled even-odd.
                    geometry = System.Windows.Media.Geometry.Parse((string)element.Attribute("d")).Clone();
                    if (geometry is System.Windows.Media.StreamGeometry stream)
                        stream.FillRule = System.Windows.Media.FillRule.EvenOdd;
                    else if (geometry is System.Windows.Media.PathGeometry path)
                        path.FillRule = System.Windows.Media.FillRule.EvenOdd;
                    break;
                default:
                    throw new InvalidOperationException("Unsupported website flag shape: " + element.Name.LocalName);
            }
            // A pen is created only when a stroke brush resolved.
            group.Children.Add(new System.Windows.Media.GeometryDrawing(
                fill, stroke == null ? null : new System.Windows.Media.Pen(stroke, strokeWidth), geometry));
        }
        private static Dictionary<string, System.Windows.Media.DrawingImage> Load()
        {
            // DTDs are prohibited and no resolver is set, so loading never fetches external
            // content.
            using (Stream resource = typeof(WebsiteFlags).Assembly
                .GetManifestResourceStream("TallaLor.Installer.LanguageFlags.svg"))
            using (XmlReader input = XmlReader.Create(resource, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            }))
            {
                XDocument document = XDocument.Load(input);
                var result = new Dictionary<string, System.Windows.Media.DrawingImage>();
                foreach (XElement symbol in document.Root.Elements().Where(element => element.Name.LocalName == "symbol"))
                {
                    string id = (string)symbol.Attribute("id");
                    // Every symbol must have a flag- id and a 64x40 viewBox, or loading stops;
                    // root children other than symbols are ignored.
                    if (id == null || !id.StartsWith("flag-", StringComparison.Ordinal) ||
                        (string)symbol.Attribute("viewBox") != "0 0 64 40")
                        throw new InvalidOperationException("Unexpected website flag symbol.");
                    // Clips each flag to the 64x40 viewBox with corners rounded by 3 units.
                    var group = new System.Windows.Media.DrawingGroup
                    {
                        ClipGeometry = new System.Windows.Media.RectangleGeometry(
                            new System.Windows.Rect(0, 0, 64, 40), 3, 3),
                    };
                    // Drawing starts from a black fill, no stroke and a stroke width of 1.
                    Draw(symbol, group, System.Windows.Media.Brushes.Black, null, 1);
                    var image = new System.Windows.Media.DrawingImage(group);
                    image.Freeze();
                    // The key is the id without its prefix, so "flag-xx" is stored as "xx"; a
                    // duplicate id throws on Add.
                    result.Add(id.Substring("flag-".Length), image);
                }
                return result;
            }
        }
        /// <summary>
        /// Each call returns a new Image sharing the frozen drawing; an unknown flag key throws
        /// KeyNotFoundException.
        /// </summary>
        public static System.Windows.Controls.Image Create(string flag)
        {
            return new System.Windows.Controls.Image
            {
                Source = images[flag],
                Width = 26,
                Height = 17,
                Stretch = System.Windows.Media.Stretch.Fill,
                Margin = new System.Windows.Thickness(0, 0, 10, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                IsHitTestVisible = false,
                Tag = flag,
            };
        }
    }
}
