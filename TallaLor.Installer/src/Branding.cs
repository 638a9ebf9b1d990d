/*
 * Restyles an already built installer window in place and lets it be rebuilt when the design
 * changes. Apply checks that the root grid is the expected 404x632 layout and, when the settings
 * file does not exist yet, seeds destination and shortcut values by reflection. It then adds icons
 * to buttons and headings, shifts the footer group, and inserts a branding canvas from CreateLayer
 * as the root's second child before attaching the other control helpers. A refresh closure is
 * stored per window, so Refresh and the studio connection can rebuild that canvas and re-run the
 * icon and appearance steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TallaLor.Installer.Compatibility;

namespace TallaLor.Installer;

public static class Branding
{
    /// <summary>
    /// Keyed weakly by window, so an entry does not keep a closed window alive; Add throws if the
    /// same window is registered twice, so Apply must run once per window.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Action> refreshers = new();

    /// <summary>
    /// The flag check is ordinal, so only the exact lowercase "--render-preview" argument
    /// suppresses the launch.
    /// </summary>
    public static bool ShouldOpenLauncher() =>
        Runtime.AllowAutomaticLaunch() && !Environment.GetCommandLineArgs().Contains("--render-preview", StringComparer.Ordinal);

    internal static void Refresh(Window window)
    {
        // Windows that never went through Apply have no entry, and the call does nothing.
        if(refreshers.TryGetValue(window, out var refresh)) refresh();
    }

    /// <summary>
    /// Z-order follows call order: each placed element is drawn above those placed before it on the
    /// same canvas.
    /// </summary>
    private static void Place(Canvas parent, UIElement element, double x, double y)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        parent.Children.Add(element);
    }

    /// <summary>
    /// Crops a pixel rectangle from the source and stretches it to the requested size, ignoring
    /// aspect ratio; hit-testing is off so clicks reach the controls below.
    /// </summary>
    private static Image OriginalArtRegion(BitmapSource source, string name,
        Int32Rect region, double width, double height)
    {
        var cropped = new CroppedBitmap(source, region);
        cropped.Freeze();
        var image = new Image
        {
            Name = name, Source = cropped, Width = width, Height = height,
            Stretch = Stretch.Fill, IsHitTestVisible = false
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    private static Border LauncherHoneycomb(Window window)
    {
        // One 56x100 tile: a closed hexagon in the top 66 units, plus a vertical stem and two
        // diagonals below it that meet the next tile.
        const string Hexagon =
            "M28,66 L0,50 0,16 28,0 56,16 56,50 Z M28,66 L28,100 M28,100 L0,84 M28,100 L56,84";
            // The transparent rectangle spans the whole 56x100 cell, so the drawing's bounds match
            // the tile even where no line reaches.
            var bounds = new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new Rect(0, 0, 56, 100)));
            // The stroke colour comes from the light or dark accent design key, drawn 2 units
            // wide.
            var lines = new GeometryDrawing(null,
                new Pen(InstallerAppearance.Brush(InstallerDesign.Current.Text(
                    InstallerAppearance.IsLight(window) ? "light_accent_color" : "accent_color")), 2),
                Geometry.Parse(Hexagon));
            var art = new DrawingGroup();
            art.Children.Add(bounds);
            art.Children.Add(lines);
        // Viewport and viewbox are both an absolute 56x100, so each tile is drawn at 1:1 and
        // repeats across the border.
        var pattern = new DrawingBrush(art)
        {
            TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 56, 100), ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 56, 100), Stretch = Stretch.Fill
        };
        pattern.Freeze();
        // The mask is opaque at both edges and fully transparent between 45% and 55%, so on a
        // 404-wide border the pattern vanishes from about x=182 to x=222.
        var horizontalMask = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 0)
        };
        horizontalMask.GradientStops.Add(new GradientStop(Colors.White, 0));
        horizontalMask.GradientStops.Add(new GradientStop(Colors.Transparent, 0.45));
        horizontalMask.GradientStops.Add(new GradientStop(Colors.Transparent, 0.55));
        horizontalMask.GradientStops.Add(new GradientStop(Colors.White, 1));
        horizontalMask.Freeze();
        // CreateLayer overwrites this opacity with the design's honeycomb value.
        return new Border
        {
            Name = "TallaLorLauncherHoneycomb", Width = 404, Height = 632, Background = pattern,
            Opacity = 0.06, OpacityMask = horizontalMask, IsHitTestVisible = false
        };
    }

    /// <summary>
    /// Builds an opacity mask from the divider's pixels: brighter red means more opaque, faded
    /// toward the left and right edges. For example, red 90 gives (90-45)/45 = 1 (fully opaque),
    /// red 67 gives about 0.49, and red 45 or less gives 0.
    /// </summary>
    private static Brush GoldOnLight(BitmapSource source)
    {
        var argb = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        // Bgra32 is 4 bytes per pixel, and the stride is taken as width*4 with no row padding.
        int width = argb.PixelWidth, height = argb.PixelHeight, stride = width * 4;
        var bytes = new byte[stride * height];
        argb.CopyPixels(bytes, stride, 0);
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        {
            int index = y * stride + x * 4;
            // In BGRA byte order, index+2 is the red channel.
            double amber = Math.Clamp((bytes[index + 2] - 45) / 45.0, 0, 1);
            // The fade rises from 0 at each edge to 1 over 6% of the width; for the 512-pixel
            // divider crop that is about 31 pixels, so x=15 gets roughly 0.49.
            var horizontalFade = Math.Min(1, Math.Min(x / (width * 0.06),
                (width - 1 - x) / (width * 0.06)));
            // The colour channels are forced to white because only alpha matters when the result
            // is used as an OpacityMask.
            bytes[index] = bytes[index + 1] = bytes[index + 2] = 255;
            bytes[index + 3] = (byte)Math.Round(255 * amber * horizontalFade);
        }
        var mask = BitmapSource.Create(width, height, 96, 96,
            PixelFormats.Bgra32, null, bytes, stride);
        mask.Freeze();
        var brush = new ImageBrush(mask) { Stretch = Stretch.Fill };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Depth-first search of the logical tree for the first button whose Command is bound to the
    /// path "PrimaryCommand"; returns null when none is found.
    /// </summary>
    private static Button? FindInstallButton(DependencyObject element)
    {
        if(element is Button button &&
            BindingOperations.GetBindingExpression(button, ButtonBase.CommandProperty)?
                .ParentBinding.Path?.Path == "PrimaryCommand") return button;
        foreach(var child in LogicalTreeHelper.GetChildren(element))
            if(child is DependencyObject node && FindInstallButton(node) is { } found) return found;
        return null;
    }

    /// <summary>
    /// The right margin of 10 separates the glyph from whatever follows it in a horizontal row.
    /// </summary>
    internal static TextBlock Symbol(string glyph, double size) => new()
    {
        Text = glyph,
        FontFamily = new FontFamily(new Uri("pack://application:,,,/TallaLor.Engine.Application;component/assets/"),
            "./#Font Awesome 5 Free Solid"),
        FontSize = size, Margin = new Thickness(0, 0, 10, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Lazy, pre-order and recursive; children that are not DependencyObjects, such as plain string
    /// content, are skipped. Callers snapshot the result with ToArray before changing the tree.
    /// </summary>
    private static IEnumerable<DependencyObject> LogicalDescendants(DependencyObject parent)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(parent))
            if (child is DependencyObject node)
            {
                yield return node;
                foreach (var descendant in LogicalDescendants(node)) yield return descendant;
            }
    }

    /// <summary>
    /// Replaces the button's ContentTemplate with an icon followed by a label. Calling it again
    /// swaps the template, so repeated calls never stack icons.
    /// </summary>
    private static void AddButtonIcon(Button button, string glyph, string name, double size)
    {
        var template = new FrameworkElementFactory(typeof(StackPanel));
        template.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        template.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        template.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var icon = new FrameworkElementFactory(typeof(TextBlock), name + "Icon");
        icon.SetValue(TextBlock.TextProperty, glyph);
        icon.SetValue(TextBlock.FontFamilyProperty, new FontFamily(
            new Uri("pack://application:,,,/TallaLor.Engine.Application;component/assets/"),
            "./#Font Awesome 5 Free Solid"));
        icon.SetValue(TextBlock.FontSizeProperty, size);
        icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        template.AppendChild(icon);
        var label = new FrameworkElementFactory(typeof(TextBlock), name + "Label");
        // An empty Binding binds the label to the data context itself, which in a content template
        // is the button's content, so the existing text is kept.
        label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        template.AppendChild(label);
        button.ContentTemplate = new DataTemplate { VisualTree = template };
    }

    private static void AddControlIcons(Grid root)
    {
        // The install button is required here; a missing one stops branding with an exception.
        var install = FindInstallButton(root)
            ?? throw new InvalidOperationException("Original install button missing.");
        AddButtonIcon(install, InstallerDesign.Current.Glyph("install_icon"), "TallaLorInstall", 17);
        // Browse and done buttons are recognised by the path their Content is bound to, not by
        // name.
        foreach (var button in LogicalDescendants(root).OfType<Button>().ToArray())
        {
            var text = BindingOperations.GetBinding(button, ContentControl.ContentProperty)?.Path?.Path;
            if (text == "[browse]")
                AddButtonIcon(button, InstallerDesign.Current.Glyph("browse_icon"), "TallaLorBrowse", 13);
            else if (text == "[done]")
                AddButtonIcon(button, InstallerDesign.Current.Glyph("done_icon"), "TallaLorDone", 13);
        }

        // The array snapshot matters because the loop below removes and re-inserts heading blocks.
        foreach (var block in LogicalDescendants(root).OfType<TextBlock>().ToArray())
        {
            var binding = BindingOperations.GetBinding(block, TextBlock.TextProperty)?.Path?.Path;
            string? symbol = binding == "[language]"
                ? InstallerDesign.Current.Glyph("language_icon")
                : binding == "[installLocation]"
                    ? InstallerDesign.Current.Glyph("location_icon")
                    : null;
            // Only bound headings of at least 18pt that sit directly in a Panel get an icon.
            if (symbol is null || block.FontSize < 18 || block.Parent is not Panel panel) continue;
            // On a refresh the heading is already wrapped, so only the glyph in the row's first
            // child is updated; this keeps repeated calls from nesting rows.
            if (panel is StackPanel existing && (existing.Name == "TallaLorLanguageHeading" ||
                existing.Name == "TallaLorLocationHeading"))
            {
                ((TextBlock)existing.Children[0]).Text = symbol;
                continue;
            }
            int index = panel.Children.IndexOf(block);
            var row = new StackPanel
            {
                Name = binding == "[language]" ? "TallaLorLanguageHeading" : "TallaLorLocationHeading",
                Orientation = Orientation.Horizontal,
                Margin = block.Margin
            };
            // The grid placement and margin move from the block to the new row, so the row takes
            // the block's cell and spacing.
            Grid.SetRow(row, Grid.GetRow(block));
            Grid.SetColumn(row, Grid.GetColumn(block));
            Grid.SetColumnSpan(row, Grid.GetColumnSpan(block));
            // The block must leave its panel before being added to the row, since an element can
            // have only one logical parent.
            panel.Children.RemoveAt(index);
            block.Margin = new Thickness(0);
            // The icon is 2 points smaller than the heading, e.g. 18 for a 20pt heading.
            row.Children.Add(Symbol(symbol, block.FontSize - 2));
            row.Children.Add(block);
            panel.Children.Insert(index, row);
        }
    }

    /// <summary>
    /// Walks up from the install button's parent, stopping before the root, and shifts the first
    /// ancestor that also contains both the language and location buttons. The returned transform
    /// lets refresh change the offset later without stacking another transform.
    /// </summary>
    private static TranslateTransform PositionFooter(Window window, Grid root)
    {
        var install = FindInstallButton(root);
        var languageButton = window.FindName("LanguageButton") as Button;
        var locationButton = window.FindName("LocationButton") as Button;
        for(var candidate = LogicalTreeHelper.GetParent(install) as FrameworkElement;
            candidate != null && candidate != root;
            candidate = LogicalTreeHelper.GetParent(candidate) as FrameworkElement)
        {
            var contents = LogicalDescendants(candidate).ToArray();
            if(!contents.Contains(languageButton) || !contents.Contains(locationButton)) continue;
            var shift = new TranslateTransform(0, InstallerDesign.Current.Number("content_offset"));
            // The group keeps any existing render transform and applies the shift after it.
            candidate.RenderTransform = new TransformGroup
            {
                Children =
                {
                    candidate.RenderTransform,
                    shift
                }
            };
            return shift;
        }
        throw new InvalidOperationException("Original installer footer group missing.");
    }

    public static void Apply(Window window)
    {
        // The root grid may sit inside a Viewbox or be the window content directly.
        var root = (window.Content as Viewbox)?.Child as Grid
            ?? window.Content as Grid;
        if (root is null || root.Width != 404 || root.Height != 632)
        {
            throw new InvalidOperationException("Unexpected reference installer layout.");
        }

        // Reads the private field "settings" from the data context, then its "file" field; if
        // either is absent the path is null and seeding is skipped.
        var modelType = window.DataContext.GetType();
        var settings = modelType.GetField("settings",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(window.DataContext);
        var settingsFile = settings?.GetType().GetField("file",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(settings) as string;
        // A known path with no file on disk means no saved settings yet, so defaults come from the
        // design's connection data.
        if(settingsFile != null && !File.Exists(settingsFile))
        {
            var connection = InstallerDesign.Connection;
            modelType.GetProperty("Destination")!.SetValue(window.DataContext,
                connection.GetProperty("installDestination").GetString());
            modelType.GetProperty("CreateShortcut")!.SetValue(window.DataContext,
                connection.GetProperty("desktopShortcut").GetBoolean());
        }

        AddControlIcons(root);
        LanguageCatalog.Apply(window);
        var offset = PositionFooter(window, root);
        var appearance = new InstallerAppearance(window, root);
        var backgrounds = new BackgroundControls(window, root);
        var layer = CreateLayer(window);
        // Index 1 places the branding canvas above the root's first child and below every other
        // root child.
        root.Children.Insert(1, layer);
        var audio = new AudioControls(window, root);
        InstallerSupport.Attach(window, root);
        MigrationDisclosure.Attach(window, root);
        // Lets the background controls close the audio menu.
        backgrounds.CloseAudio = audio.CloseMenu;
        appearance.Refresh();
        audio.UpdateAppearance();
        // The closure captures the layer variable and reassigns it, so each refresh replaces the
        // canvas inserted last. The new canvas is built before the old one's disposable children
        // are disposed and it is removed.
        Action refresh = () =>
        {
            var replacement = CreateLayer(window);
            foreach (var disposable in layer.Children.OfType<System.IDisposable>()) disposable.Dispose();
            root.Children.Remove(layer);
            layer = replacement;
            root.Children.Insert(1, layer);
            // The offset updates the same TranslateTransform PositionFooter installed, rather than
            // adding another.
            offset.Y = InstallerDesign.Current.Number("content_offset");
            AddControlIcons(root);
            appearance.Refresh();
            audio.UpdateDesign();
            backgrounds.UpdateDesign();
            LanguageCatalog.Refresh(window);
        };
        refreshers.Add(window, refresh);
        new InstallerStudioConnection(window, refresh);
    }

    /// <summary>
    /// Children are placed bottom to top: video, gradient apron, black dim, caption, footer art,
    /// optional light blend, honeycomb, optional logo, divider.
    /// </summary>
    private static Canvas CreateLayer(Window window)
    {
        var design = InstallerDesign.Current;
        bool light = InstallerAppearance.IsLight(window);
        // The shade is pale in light mode and dark otherwise; only its alpha varies between stops.
        Color Shade(byte alpha) => light
            ? Color.FromArgb(alpha, 243, 248, 252)
            : Color.FromArgb(alpha, 21, 16, 12);
        // Rounded clipping with radius 12 trims all layers to the window shape; hit-testing is off
        // so the canvas never blocks clicks.
        var layer = new Canvas
        {
            Name = "TallaLorBranding", Width = 404, Height = 632, IsHitTestVisible = false,
            ClipToBounds = true,
            Clip = new RectangleGeometry(new Rect(0, 0, 404, 632), 12, 12)
        };
        Place(layer, new BackgroundVideo(window), 0, 0);

        // Alpha in the vertical apron goes 120 at the top, 0 at 20% (y≈126), 30 at 40% (y≈253),
        // 190 at 56% (y≈354), and is fully opaque from y=420 down.
        var apron = new LinearGradientBrush { StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1) };
        apron.GradientStops.Add(new GradientStop(Shade(120), 0));
        apron.GradientStops.Add(new GradientStop(Shade(0), .20));
        apron.GradientStops.Add(new GradientStop(Shade(30), .40));
        apron.GradientStops.Add(new GradientStop(Shade(190), .56));
        apron.GradientStops.Add(new GradientStop(Shade(255), 420d / 632));
        apron.GradientStops.Add(new GradientStop(Shade(255), 1));
        apron.Freeze();
        Place(layer, new Border { Width = 404, Height = 632, Background = apron }, 0, 0);
        // background_dim is a percentage; 35 gives a black overlay at 0.35 opacity.
        Place(layer, new Border
        {
            Width = 404, Height = 632, Background = Brushes.Black,
            Opacity = design.Number("background_dim") / 100d
        }, 0, 0);

        // MaxWidth 211 together with CharacterEllipsis trims long captions instead of letting them
        // run under other controls.
        var caption = new StackPanel { Orientation = Orientation.Horizontal, MaxWidth = 211 };
        caption.Children.Add(Symbol(design.Glyph("caption_icon"), 12));
        caption.Children.Add(new TextBlock { Name = "TallaLorStudioCaption",
            Text = design.Text("caption"), FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis });
        // The icon and the caption text both get the same light or dark text colour.
        foreach(var block in caption.Children.OfType<TextBlock>())
            block.Foreground = InstallerAppearance.Brush(design.Text(
                light ? "light_text_color" : "text_color"));
        Place(layer, caption, 14, 13);
        var reference = new BitmapImage(new Uri("pack://application:,,,/TallaLor.Engine.Application;component/assets/original-signature-art.png"));
        reference.Freeze();

        Image footer;
        // The footer runs from footer_top to the bottom edge; for example, footer_top 400 gives a
        // height of 232. Without a custom image, a 1002x424 region of the reference art is used.
        if (design.FileFor("footer_image") is not null)
        {
            footer = new Image { Name = "TallaLorEarthyFooter",
                Source = InstallerDesign.Bitmap(design.FileFor("footer_image")!),
                Width = 404, Height = 632 - design.Number("footer_top"),
                Stretch = Stretch.Fill };
        }
        else
        {
            footer = OriginalArtRegion(reference, "TallaLorEarthyFooter",
                new Int32Rect(0, 1145, 1002, 424), 404,
                632 - design.Number("footer_top"));
        }
        // A disabled footer is kept but made fully transparent; its height and mask still feed the
        // light blend below.
        footer.Opacity = design.Flag("footer_enabled")
            ? design.Number("footer_opacity") / 100d : 0;
        // The footer fades in from transparent at its top to opaque at 36% of its height.
        var footerFade = new LinearGradientBrush { StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1) };
        footerFade.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
        footerFade.GradientStops.Add(new GradientStop(Colors.White, .36));
        footerFade.GradientStops.Add(new GradientStop(Colors.White, 1));
        footer.OpacityMask = footerFade;
        Place(layer, footer, 0, design.Number("footer_top"));
        // In light mode the same mask is applied to a light backdrop at 0.88 opacity laid over the
        // art, washing it out.
        if(light) Place(layer, new Border
        {
            Name = "TallaLorLightEarthBlend", Width = 404, Height = footer.Height,
            Background = InstallerAppearance.Brush(InstallerAppearance.LightBackground),
            Opacity = .88, OpacityMask = footer.OpacityMask, IsHitTestVisible = false
        }, 0, design.Number("footer_top"));

        var pattern = LauncherHoneycomb(window);
        pattern.Opacity = design.Flag("honeycomb_enabled")
            ? design.Number("honeycomb_opacity") / 100d : 0;
        Place(layer, pattern, 0, 0);

        if(design.Flag("logo_enabled"))
        {
            // An uploaded image is used only when the mode is "image" and a file exists; otherwise
            // the built-in hero is shown.
            FrameworkElement logo = design.Text("logo_mode") == "image" && design.FileFor("logo_image") is not null
                ? new Image { Source = InstallerDesign.Bitmap(design.FileFor("logo_image")!),
                    Stretch = Stretch.Uniform }
                : new LauncherHero(window);
            logo.Width = design.Number("logo_width");
            // Height keeps a 520:176 ratio; a width of 260 gives a height of 88.
            logo.Height = logo.Width * 176d / 520d;
            Place(layer, logo, design.Number("logo_x"), design.Number("logo_y"));
        }

        // The 512x62 source crop is scaled by 0.578125 to 296 x 35.84375.
        var divider = OriginalArtRegion(reference, "TallaLorOriginalDiamondDivider",
            new Int32Rect(240, 1083, 512, 62), 512 * 0.578125, 62 * .578125);
        // The clip is drawn in the crop's 512x62 pixel space: a 7-pixel band at y 27–34 plus a
        // central diamond and two small side diamonds. It is then scaled to the displayed size,
        // and Nonzero fill joins the overlapping shapes.
        var goldLine = new GeometryGroup { FillRule = FillRule.Nonzero };
        goldLine.Children.Add(new RectangleGeometry(new Rect(0, 27, 512, 7)));
        goldLine.Children.Add(Geometry.Parse("M256,0 L269,18 287,31 269,44 256,62 243,44 225,31 243,18 Z M221,21 L230,30 221,39 212,30 Z M292,21 L301,30 292,39 283,30 Z"));
        goldLine.Transform = new ScaleTransform(296.0 / 512, 35.84375 / 62);
        goldLine.Freeze();
        divider.Clip = goldLine;

        // Fades the divider in and out over the outer 6% at each end.
        var dividerFalloff = new LinearGradientBrush { StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0) };
        dividerFalloff.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
        dividerFalloff.GradientStops.Add(new GradientStop(Colors.White, .06));
        dividerFalloff.GradientStops.Add(new GradientStop(Colors.White, .94));
        dividerFalloff.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        divider.OpacityMask = dividerFalloff;
        if (light)
        {
            // In light mode the pixel-derived mask replaces the falloff; it contains its own 6%
            // edge fade.
            divider.OpacityMask = GoldOnLight((BitmapSource)divider.Source);
        }
        divider.Visibility = design.Flag("divider_enabled")
            ? Visibility.Visible : Visibility.Hidden;
        // x=54 centres the 296-wide divider: (404 − 296) / 2 = 54.
        Place(layer, divider, 54, design.Number("divider_y"));

        return layer;
    }
}
