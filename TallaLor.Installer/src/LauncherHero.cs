/*
 * Draws a scalable, optionally animated logo banner for an installer window. A 520 by 176 canvas
 * holds a glow, a rotating ring emblem, a hammer image, outlined lettering and particle effects,
 * all scaled into a 384-wide Viewbox. The constructor subscribes to window and system events and
 * calls Rebuild, which merges design settings into a default logo description and hands it to
 * HeroComposition; that method calls the drawing helpers back to front, so the order of Place and
 * Children.Add calls sets the stacking. Motion is decided once per build, and a change in that
 * decision stops the animations in the old tree and builds a new one. Hover is read from the
 * window's own mouse events and replayed as synthetic MouseEnter and MouseLeave events on the
 * composition, where the shine sweeps listen; Dispose, also run on window close, detaches the
 * window and system handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace TallaLor.Installer
{
    /// <summary>
    /// A Viewbox that owns and rebuilds the composition. It is IDisposable because it subscribes to
    /// a static system event, which would otherwise keep the instance reachable after its window is
    /// gone.
    /// </summary>
    internal sealed class LauncherHero : Viewbox, IDisposable
    {
        /// <summary>
        /// Window whose state, mouse and close events drive rebuilds, hover tracking and disposal.
        /// </summary>
        private readonly Window owner;
        /// <summary>
        /// Bitmap cache keyed by asset file name, so each packed image is decoded once per instance
        /// and reused across rebuilds.
        /// </summary>
        private readonly Dictionary<string, BitmapSource> images = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Outlines traced from a bitmap's alpha channel, keyed by the bitmap object and stored in
        /// unscaled pixel coordinates; the whole map is emptied once it holds 32 entries.
        /// </summary>
        private readonly Dictionary<BitmapSource, Geometry> heroSilhouettes = new Dictionary<BitmapSource, Geometry>();
        /// <summary>
        /// Root canvas of the current build; null only until the first Rebuild finishes.
        /// </summary>
        private Canvas composition;
        /// <summary>
        /// Motion decision used for the current composition; Rebuild compares a fresh decision
        /// against it to skip needless rebuilds.
        /// </summary>
        private bool motion;
        private bool disposed;
        /// <summary>
        /// Last hover state sent to the composition, so enter and leave events are raised only on a
        /// change.
        /// </summary>
        private bool hovering;

        internal Canvas Composition { get { return this.composition; } }
        internal bool MotionEnabled { get { return this.motion && !this.disposed; } }

        internal LauncherHero(Window window)
        {
            this.owner = window;
            this.Name = "TallaLorLauncherHero";
            this.Width = 384;
            // 384 * 176 / 520 is about 129.97, which keeps the 520:176 aspect of the composition
            // canvas so the uniform stretch fills the box without bars.
            this.Height = 384.0 * 176 / 520;
            this.Stretch = Stretch.Uniform;
            this.ClipToBounds = false;
            // With hit testing off the element never receives mouse events itself, so hover is
            // derived from the owner's PreviewMouseMove plus a bounds check instead.
            this.IsHitTestVisible = false;
            this.owner.StateChanged += this.OnStateChanged;
            this.owner.PreviewMouseMove += this.OnPointerMove;
            this.owner.MouseLeave += this.OnPointerLeave;
            this.owner.Closed += this.OnClosed;
            // Static event: it must be removed in Dispose, or the system keeps a reference to this
            // instance.
            SystemParameters.StaticPropertyChanged += this.OnSystemChanged;
            // Builds the first composition right away; the composition field is null until this
            // returns.
            this.Rebuild();
        }

        /// <summary>
        /// Same test as MotionEnabled; the drawing helpers call it during a build, after Rebuild
        /// has already stored the new motion value.
        /// </summary>
        private bool HeroMotionAllowed()
        {
            return this.motion && !this.disposed;
        }

        private void OnStateChanged(object sender, EventArgs args) { this.Rebuild(); }

        /// <summary>
        /// Only the client-area animation setting matters here; every other system parameter change
        /// is ignored.
        /// </summary>
        private void OnSystemChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "ClientAreaAnimation")
            {
                // Invoke runs Rebuild on the window's dispatcher thread, which owns the visuals,
                // and blocks until it finishes.
                this.owner.Dispatcher.Invoke(new Action(this.Rebuild));
            }
        }

        /// <summary>
        /// Recreates the composition when none exists yet or when the motion decision has changed.
        /// A call that reaches the same decision returns early, so window state changes other than
        /// entering or leaving minimized leave the current tree and its running clocks alone.
        /// </summary>
        private void Rebuild()
        {
            if (this.disposed)
            {
                return;
            }
            // Motion needs all three: the design flag, the system's client-area animation setting,
            // and a window that is not minimized. Minimizing therefore rebuilds a still version,
            // and restoring rebuilds an animated one.
            var motion = InstallerDesign.Current.Flag("logo_motion") && SystemParameters.ClientAreaAnimation && this.owner.WindowState != WindowState.Minimized;
            if (this.composition != null && this.motion == motion)
            {
                return;
            }
            if (this.composition != null)
            {
                // Stops the animations in the old tree first; the new tree then replaces it as
                // Child below.
                StopClocks(this.composition, new HashSet<DependencyObject>());
            }
            this.motion = motion;
            // Reset so the next pointer move raises MouseEnter again on the new composition, whose
            // shine handlers start out unhovered.
            this.hovering = false;
            // Starts from the built-in description and overwrites titles, colors and effect
            // switches with the current design values; effect keys not overwritten keep their
            // defaults.
            var logo = DefaultHeroLogo();
            var design = InstallerDesign.Current;
            logo.title = design.Text("logo_title");
            logo.accent_title = design.Text("logo_accent_title");
            logo.main_color = design.Text("logo_color");
            logo.highlight = design.Text("logo_highlight");
            logo.accent_color = design.Text("logo_accent");
            logo.outline = design.Text("logo_outline");
            // The design flag logo_ring is stored under hero_ring_enabled, the key that
            // HeroComposition reads.
            logo.effects["hero_ring_enabled"] = design.Flag("logo_ring");
            // These four flags use the same key in the design and in the effects map.
            foreach (var key in new[] { "logo_motion", "logo_fireflies", "logo_frost", "logo_sparkles" })
            {
                logo.effects[key] = design.Flag(key);
            }
            // The field is set before Child, so SetHover already has the new canvas as its target.
            this.composition = this.HeroComposition(logo);
            this.Child = this.composition;
        }

        /// <summary>
        /// The position is relative to this Viewbox, so the inside test compares it against the
        /// element's own rendered size; a hidden hero never counts as hovered.
        /// </summary>
        private void OnPointerMove(object sender, MouseEventArgs args)
        {
            var position = args.GetPosition(this);
            this.SetHover(this.IsVisible && position.X >= 0 && position.Y >= 0 && position.X < this.ActualWidth && position.Y < this.ActualHeight);
        }

        private void OnPointerLeave(object sender, MouseEventArgs args) { this.SetHover(false); }

        /// <summary>
        /// Raises synthetic enter and leave events on the root canvas, where HeroLetters and
        /// NavWebsiteEmblem attach their shine handlers. Returns early when the state is unchanged
        /// or after disposal.
        /// </summary>
        private void SetHover(bool value)
        {
            if (this.hovering == value || this.disposed)
            {
                return;
            }
            this.hovering = value;
            // The primary mouse device and a zero timestamp are enough here, because the attached
            // handlers ignore their arguments.
            this.composition.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = value ? Mouse.MouseEnterEvent : Mouse.MouseLeaveEvent });
        }

        private void OnClosed(object sender, EventArgs args) { this.Dispose(); }

        /// <summary>
        /// Idempotent: a second call returns at the first check.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }
            // SetHover returns early once disposed is set, so leave is raised first to hide any
            // shine in progress.
            this.SetHover(false);
            this.disposed = true;
            this.owner.StateChanged -= this.OnStateChanged;
            this.owner.PreviewMouseMove -= this.OnPointerMove;
            this.owner.MouseLeave -= this.OnPointerLeave;
            this.owner.Closed -= this.OnClosed;
            // Removing the static handler drops the system's reference to this instance.
            SystemParameters.StaticPropertyChanged -= this.OnSystemChanged;
            // Stops the running animations; the composition itself stays in place as Child.
            StopClocks(this.composition, new HashSet<DependencyObject>());
        }
        /// <summary>
        /// Built-in description of the hero: lettering titles with a hammer mascot and a ring
        /// emblem. The ring's own description, navLogo, is nested under the hero_ring_logo effect
        /// key. Rebuild overwrites the titles, main colors and several effect flags after this
        /// returns.
        /// </summary>
        private static StudioLogo DefaultHeroLogo()
        {
            var navLogo = new StudioLogo { shared = true, source = "website_nav", mode = "image", font = "fugaz", accent_font = "fugaz", font_weight = 400, title = "TallaLor", accent_title = "", rim = "#fff1b1", main_color = "#efb84f", highlight = "#fff1b1", accent_color = "#ffffff", accent_highlight = "#ffffff", outline = "#1e0a01", outline_width = 3, scale_percent = 100, imagecenter_scale_percent = 100, mascot_size = 75, mascot_x = 50, mascot_y = 50, effects = new Dictionary<string, object> { { "nav_center_mode", "none" }, { "nav_palette", "original" } } };
            return new StudioLogo { shared = true, source = "website_hero", mode = "lettering", font = "trajan", accent_font = "trajan", font_weight = 700, title = "Age of", accent_title = "Ymir", main_color = "#e2993e", highlight = "#fff266", accent_color = "#d9f4ff", accent_highlight = "#ffffff", outline = "#10344a", outline_width = 8, rim = "#fff266", glow = 11, mascot_enabled = true, mascot = "themes/default/includes/img/tallalor/mascots/ymir-hammer.png", mascot_size = 23, mascot_x = 46, mascot_y = 48, effects = new Dictionary<string, object> { { "hero_ring_enabled", true }, { "hero_ring_size_percent", 74 }, { "hero_ring_offset_x", 0 }, { "hero_ring_offset_y", 0 }, { "hero_ring_logo", navLogo }, { "logo_motion", true }, { "logo_shine", true }, { "logo_shine_color", "#ffffff" }, { "logo_snow", false }, { "logo_snow_color", "#ffffff" }, { "logo_fireflies", true }, { "logo_fireflies_color", "#9edff0" }, { "logo_frost", true }, { "logo_frost_color", "#c9f3ff" }, { "logo_frost_strength", 50 }, { "logo_sparkles", true }, { "logo_sparkles_color", "#ffe6a3" }, { "logo_sparkles_size", 12 }, { "logo_sparkles_amount", 6 } } };
        }

        /// <summary>
        /// Returns the nested ring description, or null when the key is missing or holds something
        /// other than a StudioLogo.
        /// </summary>
        private static StudioLogo HeroRingLogo(StudioLogo logo)
        {
            object value;
            return logo.effects != null && logo.effects.TryGetValue("hero_ring_logo", out value) ? value as StudioLogo : null;
        }
        /// <summary>
        /// Loads a packed image by asset file name. A null or empty name returns null, and a name
        /// seen before returns the cached bitmap. New bitmaps are frozen before caching, so they
        /// are read-only and can be shared by elements across rebuilds.
        /// </summary>
        private BitmapSource HeroArtwork(string url, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            BitmapSource result;
            if (this.images.TryGetValue(name, out result))
            {
                return result;
            }
            result = new BitmapImage(new Uri("pack://application:,,,/TallaLor.Engine.Application;component/assets/" + name));
            result.Freeze();
            this.images.Add(name, result);
            return result;
        }
        /// <summary>
        /// Resolves the family by name among the fonts embedded in the assets folder of the engine
        /// application package, using the pack base URI plus a "./#" family reference.
        /// </summary>
        private static FontFamily StudioFont(string key)
        {
            return new FontFamily(new Uri("pack://application:,,,/TallaLor.Engine.Application;component/assets/"), "./#Trajan Pro");
        }
        /// <summary>
        /// The string must be one ColorConverter accepts, such as #rrggbb; otherwise the conversion
        /// throws.
        /// </summary>
        private static Brush ColorBrush(string value) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); }
        /// <summary>
        /// Accepts exactly # followed by six hex digits; short forms, forms with alpha and named
        /// colors all fail.
        /// </summary>
        private static bool HexColor(string value) { return value != null && Regex.IsMatch(value, "^#[0-9a-fA-F]{6}$"); }
        /// <summary>
        /// The positions are set as attached properties before the add; children added later draw
        /// above earlier ones.
        /// </summary>
        private static void Place(Canvas parent, UIElement child, double x, double y)
        {
            Canvas.SetLeft(child, x);
            Canvas.SetTop(child, y);
            parent.Children.Add(child);
        }
        /// <summary>
        /// Vertical gradient from the top color at 0 to the bottom color at 1. Primary segments get
        /// a mid stop at 0.5 that is 78% top and 22% bottom, keeping the light color longer. For
        /// example, a channel with top 255 and bottom 100 gives 255*.78 + 100*.22 = 220.9, rounded
        /// to 221.
        /// </summary>
        private static LinearGradientBrush HeroGradient(Color top, Color bottom, bool primary)
        {
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            brush.GradientStops.Add(new GradientStop(top, 0));
            if (primary)
            {
                brush.GradientStops.Add(new GradientStop(MixStudioColor(bottom, top, .78), .5));
            }
            brush.GradientStops.Add(new GradientStop(bottom, 1));
            return brush;
        }
        /// <summary>
        /// Radial falloff of one color: fully opaque at the center, alpha 179 at a quarter radius,
        /// 71 at half, 15 at 0.68, and transparent from 0.84 outwards.
        /// </summary>
        private static RadialGradientBrush HeroGlowBrush(Color color)
        {
            var brush = new RadialGradientBrush();
            var stops = new[] { 0.0, .25, .5, .68, .84, 1.0 };
            var alphas = new byte[] { 255, 179, 71, 15, 0, 0 };
            for (var index = 0; index < stops.Length; index++)
            {
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(alphas[index], color.R, color.G, color.B), stops[index]));
            }
            return brush;
        }
        /// <summary>
        /// Returns a path that traces the opaque pixels of a bitmap, fitted to a width by height
        /// box. The untransformed outline is computed once per bitmap and cached. Each call clones
        /// it and attaches its own scale and centering transform, so callers can share one source
        /// at different sizes.
        /// </summary>
        private Geometry HeroSilhouette(BitmapSource source, double width, double height, bool uniform = false)
        {
            Geometry silhouette;
            if (!this.heroSilhouettes.TryGetValue(source, out silhouette))
            {
                var imageWidth = source.PixelWidth;
                var imageHeight = source.PixelHeight;
                // Bgra32 uses four bytes per pixel, so the alpha of pixel (row, column) sits at
                // index (row * width + column) * 4 + 3. The conversion ensures that layout
                // whatever the source format is.
                var pixelBytes = new byte[imageWidth * imageHeight * 4];
                new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0).CopyPixels(pixelBytes, imageWidth * 4, 0);
                var runs = new StreamGeometry { FillRule = FillRule.Nonzero };
                using (var context = runs.Open())
                {
                    for (var row = 0; row < imageHeight; row++)
                    {
                        for (var column = 0; column < imageWidth; column++)
                        {
                            // Pixels with alpha below 16 of 255 count as empty.
                            if (pixelBytes[(row * imageWidth + column) * 4 + 3] < 16)
                            {
                                continue;
                            }
                            // Extends end to the first empty pixel or the row edge; the pixels
                            // from column up to end - 1 form one run.
                            var end = column;
                            while (end < imageWidth && pixelBytes[(row * imageWidth + end) * 4 + 3] >= 16)
                            {
                                end++;
                            }
                            // Each run becomes a filled, closed rectangle one pixel high, from
                            // column to end. For example, opaque pixels 3 to 7 on row 2 give a box
                            // from (3,2) to (8,3).
                            context.BeginFigure(new Point(column, row), true, true);
                            context.LineTo(new Point(end, row), false, false);
                            context.LineTo(new Point(end, row + 1), false, false);
                            context.LineTo(new Point(column, row + 1), false, false);
                            // Jumps to end, which is empty or past the row, and the loop increment
                            // then moves on to the next pixel.
                            column = end;
                        }
                    }
                }
                // Outlining merges the touching run rectangles into one outline, which is what a
                // stroke around the mascot needs; it is frozen so it can be shared.
                silhouette = runs.GetOutlinedPathGeometry();
                silhouette.Freeze();
                // Bounds the cache: the whole map is emptied once it holds 32 silhouettes, and
                // then the new one is added.
                if (this.heroSilhouettes.Count >= 32)
                {
                    this.heroSilhouettes.Clear();
                }
                this.heroSilhouettes[source] = silhouette;
            }
            // Cloned so the cached geometry keeps no transform and each caller gets its own copy.
            var result = silhouette.Clone();
            var scaleX = width / source.PixelWidth;
            var scaleY = height / source.PixelHeight;
            if (uniform)
            {
                // Uniform keeps the aspect ratio. For example, a 200x100 bitmap fitted to 100x100
                // scales both axes by 0.5, to 100x50.
                scaleX = scaleY = Math.Min(scaleX, scaleY);
            }
            // Centers the scaled outline in the box; in that example the offset is ((100-100)/2,
            // (100-50)/2) = (0, 25). This lines the outline up with a uniformly stretched Image of
            // the same bitmap placed at the same spot.
            result.Transform = new TransformGroup { Children = { new ScaleTransform(scaleX, scaleY), new TranslateTransform((width - source.PixelWidth * scaleX) / 2, (height - source.PixelHeight * scaleY) / 2) } };
            return result;
        }
        /// <summary>
        /// Caps the desired frame rate of a timeline at 30 and returns the same timeline, so it can
        /// wrap animations inline.
        /// </summary>
        private static T PacedLogo<T>(T animation) where T : Timeline
        {
            Timeline.SetDesiredFrameRate(animation, 30);
            return animation;
        }
        /// <summary>
        /// Builds the 520 by 176 canvas from a logo description. Children are added back to front:
        /// glow, ring emblem with its sparkles, rear mascot, lettering or image, snow, fireflies,
        /// letter sparkles, and front mascot. The logo offset and bitmap caching are applied last.
        /// </summary>
        private Canvas HeroComposition(StudioLogo logo)
        {
            // Read once. Helpers that call HeroMotionAllowed themselves see the same value during
            // this build.
            var motion = this.HeroMotionAllowed();
            var area = new Canvas { Width = 520, Height = 176, Tag = "website-hero-frame", ClipToBounds = false, Background = Brushes.Transparent };
            var glow = HeroGlowBrush((Color)ColorConverter.ConvertFromString(logo.main_color));
            // 447.2 and 165.44 are 86% and 94% of the canvas. Opacity comes from glow read as a
            // percent, so 11 gives 0.11.
            var glowEllipse = new Ellipse { Width = 447.2, Height = 165.44, Fill = glow, Opacity = logo.glow / 100.0, Tag = "hero-glow" };
            Place(area, glowEllipse, (520 - 447.2) / 2, (176 - 165.44) / 2);
            if (motion && LogoFlag(logo, "logo_motion"))
            {
                // Pulses from 65% of the set opacity up to the full value and back, six seconds
                // per round trip; glow 11 swings between 0.0715 and 0.11.
                glowEllipse.BeginAnimation(OpacityProperty, PacedLogo(new DoubleAnimation(logo.glow * .0065, logo.glow / 100.0, TimeSpan.FromSeconds(3)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }));
            }
            var backLogo = HeroRingLogo(logo);
            if (LogoFlag(logo, "hero_ring_enabled") && backLogo != null)
            {
                // Ring height is a percent of the canvas height, so 74% gives 130.24. The width
                // follows the emblem's 136:124 ratio, about 142.84.
                var size = 176 * LogoNumber(logo, "hero_ring_size_percent", 74) / 100.0;
                var ringWidth = size * 136 / 124;
                var emblem = new Canvas { Width = ringWidth, Height = size, Tag = "hero-ring" };
                var back = this.NavWebsiteEmblem(backLogo, null, true, logo, area);
                back.Width = ringWidth;
                back.Height = size;
                emblem.Children.Add(back);
                // Centers the ring on the mascot anchor, using the same point and 3-unit lift as
                // the hammer, then shifts it by offsets given as percents of the ring size. With
                // the defaults, x = 239.2 - 71.42 = 167.78 and y = 84.48 - 3 - 65.12 = 16.36.
                Place(area, emblem, 520 * logo.mascot_x / 100.0 - ringWidth / 2 + ringWidth * LogoNumber(logo, "hero_ring_offset_x", 0) / 100.0, 176 * logo.mascot_y / 100.0 - 3 - size / 2 + size * LogoNumber(logo, "hero_ring_offset_y", 0) / 100.0);
                if (LogoFlag(logo, "logo_sparkles"))
                {
                    // Each row gives the x percent, y percent and phase in seconds of one ring
                    // sparkle.
                    var anchors = new double[,] { { 17, 20, 0 }, { 82, 25, 2 }, { 76, 80, 4 }, { 22, 76, 6 }, { 50, 4, 1 }, { 96, 52, 3 }, { 49, 96, 5 }, { 5, 50, 7 } };
                    // At most 8 anchors exist. The cast to int drops fractions, and a zero or
                    // negative amount adds no sparkles.
                    var amount = (int)Math.Min(8, LogoNumber(logo, "logo_sparkles_amount", 6));
                    for (var index = 0; index < amount; index++)
                    {
                        // Ring sparkles are 90% of the configured size, capped at 16, and share a
                        // 7.5-second cycle offset by each phase.
                        HeroSparkle(emblem, logo, anchors[index, 0], anchors[index, 1], Math.Min(16, LogoNumber(logo, "logo_sparkles_size", 12) * .9), anchors[index, 2], 7.5, "hero-ring-sparkle");
                    }
                }
            }
            // Places the mascot on one side of the lettering. It is called with false before the
            // letters and true after them, and it draws only when mascot_front matches, so the
            // mascot appears once.
            Action<bool> placeHammer = front =>
            {
                if (!logo.mascot_enabled || logo.mascot_front != front)
                {
                    return;
                }
                // Only a mascot path ending in /ymir-hammer.png maps to a packed asset; any other
                // path gives a null name, so no mascot is drawn.
                var source = this.HeroArtwork(logo.mascot, logo.mascot != null && logo.mascot.EndsWith("/ymir-hammer.png", StringComparison.Ordinal) ? "hero-hammer.png" : null);
                if (source == null)
                {
                    return;
                }
                // Mascot width is a percent of 520, so 23% gives 119.6. Height follows the
                // bitmap's aspect but never exceeds 149.6, which is 85% of the canvas height.
                var width = 520.0 * logo.mascot_size / 100;
                var height = Math.Min(149.6, width * source.PixelHeight / source.PixelWidth);
                var x = 520.0 * logo.mascot_x / 100 - width / 2;
                // Centers the mascot on its anchor with the same 3-unit lift the ring uses, so at
                // 46% across, x = 239.2 - 59.8 = 179.4.
                var y = 176.0 * logo.mascot_y / 100 - 3 - height / 2;
                var rotation = new RotateTransform(logo.mascot_rotation);
                // The outline path is added before the image, so the inner half of its centered
                // stroke is covered by the picture and the visible rim is about mascot_stroke
                // wide. Both elements share one rotation about their centers.
                if (logo.mascot_stroke > 0)
                {
                    Place(area, new Path { Data = this.HeroSilhouette(source, width, height, true), Width = width, Height = height, Stroke = ColorBrush(logo.outline), StrokeThickness = logo.mascot_stroke * 2, StrokeLineJoin = PenLineJoin.Round, Tag = "hero-hammer-outline", RenderTransformOrigin = new Point(.5, .5), RenderTransform = rotation }, x, y);
                }
                var image = new Image { Source = source, Width = width, Height = height, Stretch = Stretch.Uniform, Tag = "hero-hammer", RenderTransformOrigin = new Point(.5, .5), RenderTransform = rotation };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                Place(area, image, x, y);
            };
            // The rear mascot goes in before the lettering.
            placeHammer(false);
            if (logo.mode == "image")
            {
                var image = this.HeroArtwork(logo.image, null);
                if (image != null)
                {
                    area.Children.Add(new Image { Source = image, Width = 520, Height = 176, Stretch = Stretch.Uniform, Tag = "hero-artwork" });
                }
            }
            else
            {
                this.HeroLetters(area, logo, 520, 176, motion);
            }
            if (LogoFlag(logo, "logo_snow"))
            {
                HeroSnow(area, logo, 520, 176, motion);
            }
            if (LogoFlag(logo, "logo_fireflies"))
            {
                HeroFireflies(area, logo, 520, 176, motion);
            }
            if (LogoFlag(logo, "logo_sparkles"))
            {
                // Each row gives the x and y percents of one lettering sparkle on the 520 by 176
                // canvas.
                var anchors = new double[,] { { 38, 17 }, { 55, 10 }, { 64, 35 }, { 57, 76 }, { 36, 80 }, { 29, 45 }, { 49, 17 }, { 70, 58 }, { 23, 32 }, { 52, 67 }, { 13, 58 }, { 79, 24 } };
                var amount = (int)Math.Min(12, LogoNumber(logo, "logo_sparkles_amount", 6));
                for (var index = 0; index < amount; index++)
                {
                    // Phases step by 0.71 s, and peaks cycle through 0.7, 0.83, 0.96 and 1.09
                    // every four sparkles, so neighbours twinkle at different times and sizes.
                    HeroSparkle(area, logo, anchors[index, 0], anchors[index, 1], LogoNumber(logo, "logo_sparkles_size", 12), index * .71, 6.4, "hero-letter-sparkle", 0.7 + index % 4 * .13);
                }
            }
            // The front mascot is added last and overlaps everything else.
            placeHammer(true);
            // Offsets are percents of the canvas, applied as a render transform so layout is
            // unaffected.
            area.RenderTransform = new TranslateTransform(520.0 * logo.offset_x / 100, 176.0 * logo.offset_y / 100);
            // Caching runs after the tree is complete, so every shape and image added above is
            // reached.
            CacheHeroArtwork(area);
            return area;
        }

        /// <summary>
        /// Gives shapes and images a bitmap cache, so their static vector content is not
        /// re-rendered while transforms or opacity animate. Shine paths are skipped because their
        /// brushes move every frame and a cache would be redrawn each tick. The hammer caches at
        /// twice resolution. The method recurses into panels and Viewbox children.
        /// </summary>
        private static void CacheHeroArtwork(FrameworkElement element)
        {
            if ((element is Shape || element is Image) && !(element.Tag as string ?? string.Empty).EndsWith("-shine", StringComparison.Ordinal))
            {
                element.CacheMode = new BitmapCache((element.Tag as string == "hero-hammer" ? 2 : 1));
            }
            var panel = element as Panel;
            if (panel != null)
            {
                foreach (var item in panel.Children.OfType<FrameworkElement>())
                {
                    CacheHeroArtwork(item);
                }
            }
            // A Viewbox is handled separately because it is not a Panel; the ring emblem is
            // wrapped in one.
            var decorator = element as Viewbox;
            if (decorator != null && decorator.Child is FrameworkElement)
            {
                CacheHeroArtwork((FrameworkElement)decorator.Child);
            }
        }

        /// <summary>
        /// Lays out the title and accent title as outlined vector text in their own canvas, scaled
        /// to fit the frame. Each segment gets a stacked shadow, outline, colored stroke and
        /// gradient fill, plus optional frost and an optional hover shine.
        /// </summary>
        private void HeroLetters(Canvas frame, StudioLogo logo, double width, double height, bool motion)
        {
            var weight = FontWeight.FromOpenTypeWeight(logo.font_weight);
            // Uses a 136-unit font size. The brush is irrelevant because only geometry is built
            // from the text.
            var primaryText = new FormattedText(logo.title, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(StudioFont(logo.font), FontStyles.Normal, weight, FontStretches.Normal), 136, Brushes.White, 1.0);
            var accentText = new FormattedText(logo.accent_title, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(StudioFont(logo.accent_font), FontStyles.Normal, weight, FontStretches.Normal), 136, Brushes.White, 1.0);
            // Both baselines sit at y = 160, so mixed fonts share one baseline.
            var primary = primaryText.BuildGeometry(new Point(0, 160 - primaryText.Baseline));
            // The accent starts 8 units after the primary's advance width, trailing spaces
            // included.
            var accent = accentText.BuildGeometry(new Point(primaryText.WidthIncludingTrailingWhitespace + 8, 160 - accentText.Baseline));
            var bounds = Rect.Union(primary.Bounds, accent.Bounds);
            // When both titles are empty the union is empty; a fixed 600 by 136 box is used so the
            // scale below stays finite.
            if (bounds.IsEmpty)
            {
                bounds = new Rect(0, 0, 600, 136);
            }
            // The shapes are shifted so the text bounds start at (18,18). The extra width gives 18
            // units on each side, and the extra height also covers the 10-unit shadow drop below.
            var extraHorizontal = 36.0;
            var extraVertical = 48.0;
            var contentWidth = bounds.Width + extraHorizontal;
            var contentHeight = bounds.Height + extraVertical;
            // Fits the text uniformly into the frame. For example, text bounds of 900 by 140 give
            // 936 by 188, a scale of min(520/936, 176/188) = 0.5556, and a canvas placed at (0,
            // 35.8).
            var scale = Math.Min(width / contentWidth, height / contentHeight);
            var letters = new Canvas { Width = contentWidth, Height = contentHeight, RenderTransform = new ScaleTransform(scale, scale), Tag = "hero-lettering" };
            Place(frame, letters, (width - contentWidth * scale) / 2.0, (height - contentHeight * scale) / 2.0);
            var shines = new List<Path>();
            var shineBrushes = new List<LinearGradientBrush>();
            // Adds the layers for one segment. Children added later draw on top, so the order is
            // shadow, outline, stroke, fill, frost, then shine.
            Action<Geometry, string, string, bool> drawSegment = (original, color, highlight, primarySegment) =>
            {
                var shape = original.Clone();
                // Moves the glyphs so their combined bounds start at (18,18) in the letters
                // canvas; the shadow and frost reuse this offset.
                shape.Transform = new TranslateTransform(18 - bounds.X, 18 - bounds.Y);
                var shadow = shape.Clone();
                // The shadow is the same outline shifted 10 units down.
                shadow.Transform = new TransformGroup { Children = { shape.Transform, new TranslateTransform(0, 10) } };
                var identifier = primarySegment ? "hero-primary" : "hero-secondary";
                // The outline fill plus a stroke of outline_width widen the letters into a solid
                // backing behind the colored layers.
                letters.Children.Add(new Path { Data = shadow, Fill = ColorBrush(logo.outline), Stroke = ColorBrush(logo.outline), StrokeThickness = logo.outline_width, StrokeLineJoin = PenLineJoin.Round, Tag = identifier + "-shadow" });
                letters.Children.Add(new Path { Data = shape, Fill = ColorBrush(logo.outline), Stroke = ColorBrush(logo.outline), StrokeThickness = logo.outline_width, StrokeLineJoin = PenLineJoin.Round, Tag = identifier + "-outline" });
                // The colored stroke thickens with font weight: 2 at weight 400, 3.8 at 700.
                letters.Children.Add(new Path { Data = shape, Fill = ColorBrush(color), Stroke = ColorBrush(color), StrokeThickness = 2 + (logo.font_weight - 400) * .006, StrokeLineJoin = PenLineJoin.Round, Tag = identifier + "-stroke" });
                // The gradient runs from the highlight at the top to the segment color at the
                // bottom.
                letters.Children.Add(new Path { Data = shape, Fill = HeroGradient((Color)ColorConverter.ConvertFromString(highlight), (Color)ColorConverter.ConvertFromString(color), primarySegment), Tag = identifier + "-fill" });
                if (LogoFlag(logo, "logo_frost"))
                {
                    // Frost gets the same offset as the glyphs, so its tile pattern lines up with
                    // them.
                    HeroFrost(letters, shape, logo, primarySegment, 18 - bounds.X, 18 - bounds.Y);
                }
                if (LogoFlag(logo, "logo_shine"))
                {
                    // Band width is 36% of the text width, kept between 120 and 340; text 900 wide
                    // gives 324.
                    var shineWidth = Math.Max(120, Math.Min(340, bounds.Width * .36));
                    // Absolute mapping places the bright band from -shineWidth to 0, left of the
                    // letters, until its transform moves it.
                    var shineBrush = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(-shineWidth, 0), EndPoint = new Point(0, 0) };
                    var shineColor = LogoColor(logo, "logo_shine_color", "#ffffff");
                    shineBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, shineColor.R, shineColor.G, shineColor.B), 0));
                    shineBrush.GradientStops.Add(new GradientStop(Color.FromArgb(46, shineColor.R, shineColor.G, shineColor.B), .25));
                    shineBrush.GradientStops.Add(new GradientStop(Color.FromArgb(245, shineColor.R, shineColor.G, shineColor.B), .5));
                    shineBrush.GradientStops.Add(new GradientStop(Color.FromArgb(46, shineColor.R, shineColor.G, shineColor.B), .75));
                    shineBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, shineColor.R, shineColor.G, shineColor.B), 1));
                    // Starts invisible and shows only during a hover sweep.
                    var shine = new Path { Data = shape, Fill = shineBrush, Opacity = 0, Tag = identifier + "-shine" };
                    letters.Children.Add(shine);
                    shines.Add(shine);
                    shineBrushes.Add(shineBrush);
                }
            };
            drawSegment(primary, logo.main_color, logo.highlight, true);
            drawSegment(accent, logo.accent_color, logo.accent_highlight, false);
            // Without motion or without any shine, no hover handlers are attached.
            if (motion && shines.Count > 0)
            {
                // Runs on the synthetic MouseEnter raised by SetHover. Each enter restarts the
                // sweep with a fresh transform.
                frame.MouseEnter += delegate
                {
                    for (var index = 0; index < shines.Count; index++)
                    {
                        shines[index].Opacity = 1;
                        var translate = new TranslateTransform();
                        shineBrushes[index].Transform = translate;
                        // Slides the band from 0 to contentWidth + 680 in 3.8 s, far enough to
                        // leave the right edge.
                        var animation = PacedLogo(new DoubleAnimation(0, contentWidth + 680, TimeSpan.FromSeconds(3.8)));
                        var path = shines[index];
                        // The loop copies the path into a local, so each completion handler hides
                        // its own shine.
                        animation.Completed += delegate { path.Opacity = 0; };
                        translate.BeginAnimation(TranslateTransform.XProperty, animation);
                    }
                };
                // Leaving hides the shines at once, while the sweep animation itself keeps running
                // out of sight.
                frame.MouseLeave += delegate { foreach (var shine in shines) { shine.Opacity = 0; } };
            }
        }
        /// <summary>
        /// Overlays a frosted glaze gradient and a tiled pattern of translucent facets on one
        /// segment. Both are clipped to the glyph shape and faded by the frost strength.
        /// </summary>
        private void HeroFrost(Canvas letters, Geometry shape, StudioLogo logo, bool primary, double x, double y)
        {
            var tint = LogoColor(logo, "logo_frost_color", "#c9f3ff");
            // Strength is a percent and is reduced to 62% for the title: the default 50 gives 0.31
            // on the title and 0.5 on the accent.
            var amount = LogoNumber(logo, "logo_frost_strength", 50) / 100 * (primary ? .62 : 1);
            var glaze = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            var stops = new[] { 0.0, .18, .43, .76, 1 };
            var alphas = new[] { .96, .72, .2, .04, .2 };
            for (var index = 0; index < stops.Length; index++)
            {
                var color = index == 0 ? MixStudioColor(Colors.White, tint, .38) : tint;
                // Alphas convert to bytes by rounding: 0.96 becomes 245, 0.72 becomes 184, 0.2
                // becomes 51 and 0.04 becomes 10. The top stop uses the tint blended with 62%
                // white.
                glaze.GradientStops.Add(new GradientStop(Color.FromArgb((byte)Math.Round(alphas[index] * 255), color.R, color.G, color.B), stops[index]));
            }
            letters.Children.Add(new Path { Data = shape, Fill = glaze, Stroke = new SolidColorBrush(MixStudioColor(Colors.White, tint, .48)), StrokeThickness = 2.2, Opacity = amount, Tag = "hero-frost-glaze" });
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(MixStudioColor(Colors.White, tint, .35)) { Opacity = .72 }, null, Geometry.Parse("M4 25L8 5 31 2 19 18Z M49 28L60 8 80 0 73 17Z M89 59L97 38 107 31 107 54Z M27 62L45 51 51 73 38 73Z")));
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(MixStudioColor((Color)ColorConverter.ConvertFromString("#17445d"), tint, .34)) { Opacity = .52 }, null, Geometry.Parse("M19 18L31 2 38 12 25 34Z M73 17L80 0 91 13 67 32Z M91 56L107 43 107 61 100 69Z M45 51L62 45 51 73Z")));
            group.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(MixStudioColor(Colors.White, tint, .35)) { Opacity = .88 }, 1.25), Geometry.Parse("M8 5L19 18 31 2 M49 28L73 17 80 0 M89 59L107 54 M27 62L45 51 38 73 M38 12L25 34 M67 32L91 13")));
            // The 107 by 73 tile starts at the glyph offset (x, y), so the pattern is anchored to
            // the letters rather than to the canvas.
            var tile = new DrawingBrush(group) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(x, y, 107, 73), ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, 107, 73), Stretch = Stretch.Fill };
            letters.Children.Add(new Path { Data = shape, Fill = tile, Opacity = amount, Tag = "hero-frost-facets" });
        }
        /// <summary>
        /// Adds one sparkle: a soft glow ellipse and a four-pointed star, centered at x and y given
        /// as percents of the parent's Width and Height, so the parent must have both set. With
        /// motion, both twinkle on a repeating keyframe cycle that starts phase seconds in.
        /// </summary>
        private void HeroSparkle(Canvas parent, StudioLogo logo, double x, double y, double size, double phase, double duration, string tag, double peak = 1)
        {
            var fill = LogoColor(logo, "logo_sparkles_color", "#ffe6a3");
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#fffdf0"), 0));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#fffdf0"), .09));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#fff2be"), .20));
            brush.GradientStops.Add(new GradientStop(fill, .48));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, fill.R, fill.G, fill.B), .8));
            // Glow and star share one scale and one rotation, so they pulse and turn together
            // around their own centers. Without motion, peak is also their resting scale.
            var scale = new ScaleTransform(peak, peak);
            var rotate = new RotateTransform();
            var transforms = new TransformGroup { Children = { scale, rotate } };
            var glow = new Ellipse { Width = size + 8, Height = size + 8, Fill = HeroGlowBrush(fill), Opacity = .30, Tag = "hero-sparkle-glow", RenderTransformOrigin = new Point(.5, .5), RenderTransform = transforms };
            // The glow is 8 units larger than the star and centered on the same point.
            Place(parent, glow, parent.Width * x / 100 - (size + 8) / 2, parent.Height * y / 100 - (size + 8) / 2);
            var star = new Path { Data = Geometry.Parse("M50 0L58 42 100 50 58 58 50 100 42 58 0 50 42 42Z"), Width = size, Height = size, Stretch = Stretch.Fill, Fill = brush, Opacity = .55, Tag = tag, RenderTransformOrigin = new Point(.5, .5), RenderTransform = transforms };
            Place(parent, star, parent.Width * x / 100 - size / 2, parent.Height * y / 100 - size / 2);
            if (!this.HeroMotionAllowed())
            {
                return;
            }
            // Builds a repeating keyframe track over the given duration: six values at 0, 18, 38,
            // 53, 70 and 100% of the cycle, all eased with the same spline.
            Func<double[], DoubleAnimationUsingKeyFrames> animation = (values) =>
            {
                var keyframes = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(duration), RepeatBehavior = RepeatBehavior.Forever };
                var fractions = new[] { 0.0, .18, .38, .53, .7, 1.0 };
                for (var index = 0; index < fractions.Length; index++)
                {
                    keyframes.KeyFrames.Add(new SplineDoubleKeyFrame(values[index], KeyTime.FromPercent(fractions[index]), new KeySpline(.42, 0, .58, 1)));
                }
                return PacedLogo(keyframes);
            };
            // The clock is applied and then seeked phase seconds forward, so sparkles that share a
            // duration are out of step. For example, phase 2 on a 7.5 s cycle starts about 27% in,
            // just short of the opacity peak at 38%.
            var opacity = animation(new[] { 0.0, 0, .95, .55, 0, 0 }).CreateClock();
            star.ApplyAnimationClock(OpacityProperty, opacity);
            opacity.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(phase), TimeSeekOrigin.BeginTime);
            var haloOpacity = animation(new[] { 0.0, 0, .5, .3, 0, 0 }).CreateClock();
            glow.ApplyAnimationClock(OpacityProperty, haloOpacity);
            haloOpacity.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(phase), TimeSeekOrigin.BeginTime);
            // One clock drives both scale axes, so the star stays square while it grows from 0.12
            // to peak.
            var scaleAnimation = animation(new[] { .12, .12, peak, .6, .12, .12 }).CreateClock();
            scale.ApplyAnimationClock(ScaleTransform.ScaleXProperty, scaleAnimation);
            scale.ApplyAnimationClock(ScaleTransform.ScaleYProperty, scaleAnimation);
            scaleAnimation.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(phase), TimeSeekOrigin.BeginTime);
            // Sways from -12 to 10 degrees and back within each cycle.
            var rotation = animation(new[] { -12.0, -12, 0, 10, -12, -12 }).CreateClock();
            rotate.ApplyAnimationClock(RotateTransform.AngleProperty, rotation);
            rotation.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(phase), TimeSeekOrigin.BeginTime);
        }
        /// <summary>
        /// Draws seven soft dots in two drifting layers: the first holds anchors 0 to 3 and the
        /// second anchors 4 to 6. Each anchor row gives the x percent, y percent and radius of one
        /// dot.
        /// </summary>
        private void HeroFireflies(Canvas parent, StudioLogo logo, double width, double height, bool motion)
        {
            var color = LogoColor(logo, "logo_fireflies_color", "#9edff0");
            var anchors = new double[,] { { 7, 62, 9 }, { 24, 18, 8 }, { 73, 68, 9 }, { 94, 26, 8 }, { 15, 36, 7 }, { 57, 16, 9 }, { 85, 79, 8 } };
            for (var layer = 0; layer < 2; layer++)
            {
                // Each layer is 6% wider and 18% taller than the frame and offset by half of that,
                // so it stays centered and dots near the edges can drift past them.
                var group = new Canvas { Width = width * 1.06, Height = height * 1.18, Opacity = .35, Tag = "hero-fireflies" };
                Place(parent, group, -width * .03, -height * .09);
                for (var firefly = layer == 0 ? 0 : 4; firefly < (layer == 0 ? 4 : 7); firefly++)
                {
                    var radius = anchors[firefly, 2];
                    // Fades from the full color at the center to transparent, with an extra stop
                    // at alpha 90 at 35% of the radius.
                    var halo = new RadialGradientBrush(color, Colors.Transparent);
                    halo.GradientStops.Add(new GradientStop(Color.FromArgb(90, color.R, color.G, color.B), .35));
                    var dot = new Ellipse { Width = radius * 2, Height = radius * 2, Fill = halo };
                    Place(group, dot, group.Width * anchors[firefly, 0] / 100 - radius, group.Height * anchors[firefly, 1] / 100 - radius);
                }
                if (motion)
                {
                    // Different durations keep the two layers from moving in step.
                    var duration = layer == 0 ? 5.6 : 6.7;
                    var transform = new TranslateTransform();
                    group.RenderTransform = transform;
                    // Horizontal drift spans 2% of the group width each way, in opposite
                    // directions per layer: about ±11.0 for the 551.2-wide group.
                    transform.BeginAnimation(TranslateTransform.XProperty, PacedLogo(new DoubleAnimation((layer == 0 ? -1 : 1) * group.Width * .02, (layer == 0 ? 1 : -1) * group.Width * .02, TimeSpan.FromSeconds(duration)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }));
                    transform.BeginAnimation(TranslateTransform.YProperty, PacedLogo(new DoubleAnimation((layer == 0 ? 3 : -3) * group.Height / 100, (layer == 0 ? -4 : 3) * group.Height / 100, TimeSpan.FromSeconds(duration)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }));
                    // The layer's opacity follows these keyframes, which replace the 0.35 start
                    // value while motion runs.
                    var fade = PacedLogo(new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(duration), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                    fade.KeyFrames.Add(new LinearDoubleKeyFrame(layer == 0 ? .26 : .62, KeyTime.FromPercent(0)));
                    fade.KeyFrames.Add(new LinearDoubleKeyFrame(layer == 0 ? .76 : .2, KeyTime.FromPercent(.5)));
                    fade.KeyFrames.Add(new LinearDoubleKeyFrame(layer == 0 ? .4 : .82, KeyTime.FromPercent(1)));
                    group.BeginAnimation(OpacityProperty, fade);
                }
            }
        }
        /// <summary>
        /// Draws four layers of snow grids in a clipped band whose top and bottom fade out; with
        /// motion on, each layer falls continuously.
        /// </summary>
        private void HeroSnow(Canvas parent, StudioLogo logo, double width, double height, bool motion)
        {
            // The band is 98% by 84% of the frame, placed 1% in from the left and 9% down.
            var group = new Canvas { Width = width * .98, Height = height * .84, Opacity = .62, Tag = "hero-snow", ClipToBounds = true };
            var mask = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            mask.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
            mask.GradientStops.Add(new GradientStop(Colors.White, .15));
            mask.GradientStops.Add(new GradientStop(Colors.White, .75));
            mask.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            // The mask fades in from transparent over the top 15% and fades out from 75% down to
            // the bottom.
            group.OpacityMask = mask;
            Place(parent, group, width * .01, height * .09);
            // Each row gives the column spacing, row spacing and flake radius of one layer; for
            // example, the first layer has columns 76 apart, rows 94 apart and flakes 2.4 across.
            var layers = new double[,] { { 76, 94, 1.20 }, { 104, 116, 1.50 }, { 88, 102, 1.10 }, { 118, 130, 1.40 } };
            var offsets = new double[] { .18, .54, .78, .32 };
            for (var layer = 0; layer < 4; layer++)
            {
                var flakes = new Canvas();
                group.Children.Add(flakes);
                // The grid reaches one spacing beyond the right and bottom edges and starts one
                // row above the top, so the falling shift never exposes a gap.
                for (double x = 0; x < group.Width + layers[layer, 0]; x += layers[layer, 0])
                {
                    for (double y = -layers[layer, 1]; y < group.Height + layers[layer, 1]; y += layers[layer, 1])
                    {
                        var diameter = layers[layer, 2] * 2;
                        var flake = new Ellipse { Width = diameter, Height = diameter, Fill = new SolidColorBrush(LogoColor(logo, "logo_snow_color", "#ffffff")) };
                        // Per-layer fractions of the spacing shift each grid, so the layers don't
                        // line up with each other.
                        Place(flakes, flake, x + layers[layer, 0] * offsets[layer], y + layers[layer, 1] * (new double[] { .12, .06, .18, .24 })[layer]);
                    }
                }
                if (motion)
                {
                    var transform = new TranslateTransform();
                    flakes.RenderTransform = transform;
                    // Each cycle moves the grid down by exactly one row spacing and then jumps
                    // back, which leaves the same pattern, so the fall looks continuous. Every
                    // layer takes 10.8 s, so layers with wider row spacing fall faster.
                    transform.BeginAnimation(TranslateTransform.YProperty, PacedLogo(new DoubleAnimation(-layers[layer, 1], 0, TimeSpan.FromSeconds(10.8)) { RepeatBehavior = RepeatBehavior.Forever }));
                }
            }
        }

        /// <summary>
        /// Returns the effect value only when it is a string; a missing key, another type or a null
        /// effects map gives fallback.
        /// </summary>
        private static string NavText(StudioLogo logo, string key, string fallback)
        {
            object value;
            return logo.effects != null && logo.effects.TryGetValue(key, out value) && value is string ? (string)value : fallback;
        }

        /// <summary>
        /// Keeps the value only if it is #rrggbb; otherwise it returns fallback, which callers pass
        /// in that form.
        /// </summary>
        private static string NavColor(StudioLogo logo, string key, string fallback)
        {
            var value = NavText(logo, key, fallback);
            return HexColor(value) ? value : fallback;
        }

        /// <summary>
        /// Draws the image stretched to the box. When tint is given, it adds a color rectangle
        /// above, masked by the same image, so the color lands only where the image is opaque, at
        /// the given opacity.
        /// </summary>
        private void NavImage(Canvas parent, BitmapSource source, double x, double y, double width, double height, string tint, double opacity, string tag)
        {
            if (source == null)
            {
                return;
            }
            Place(parent, new Image { Source = source, Width = width, Height = height, Stretch = Stretch.Fill, Tag = tag }, x, y);
            if (tint != null)
            {
                var tinted = new Rectangle { Width = width, Height = height, Fill = ColorBrush(tint), Opacity = opacity, OpacityMask = new ImageBrush(source) { Stretch = Stretch.Fill }, Tag = tag + "-tint" };
                Place(parent, tinted, x, y);
            }
        }

        /// <summary>
        /// Builds the 136 by 124 ring emblem: a clipped base picture, an optional tinted band, and
        /// two ring pictures that rotate in opposite directions. In hero use, with a hover target
        /// and shine enabled on heroLogo, each ring also gets a shine sweep. The result is wrapped
        /// in a Viewbox so callers can size it freely.
        /// </summary>
        private FrameworkElement NavWebsiteEmblem(StudioLogo logo, BitmapSource suppliedCenter = null, bool hero = false, StudioLogo heroLogo = null, FrameworkElement hover = null)
        {
            var emblem = new Canvas { Width = 136, Height = 124, Tag = "website-nav-emblem", ClipToBounds = false };
            var customPalette = NavText(logo, "nav_palette", "original") == "custom";
            var baseMask = new Canvas { Width = 136, Height = 124, ClipToBounds = true, Tag = "nav-base" };
            emblem.Children.Add(baseMask);
            var baseImage = NavText(logo, "nav_base_image", "themes/default/includes/img/tallalor/img_menuLogo0.png");
            var baseSource = this.HeroArtwork(baseImage, "hero-ring-base.png");
            if (baseSource != null)
            {
                // The base picture is about 225 wide, larger than the emblem, and offset by fixed
                // fractions of the size difference; the clipping canvas cuts it to the emblem. For
                // example, x = (136 - 224.9984) * .6011 ≈ -53.5.
                var width = 224.9984;
                var height = width * baseSource.PixelHeight / baseSource.PixelWidth;
                this.NavImage(baseMask, baseSource, (emblem.Width - width) * .6011, (emblem.Height - height) * -.2826, width, height, null, 0, "nav-base-image");
            }
            if (customPalette)
            {
                // Ring-shaped mask: clear inside 58% of the radius, opaque from 64% to 94%, then
                // fading out at the edge. Its center matches the ring centers placed below.
                var bandMask = new RadialGradientBrush
                {
                    Center = new Point(0.5, 0.496),
                    GradientOrigin = new Point(0.5, 0.496),
                    RadiusX = 0.3309,
                    RadiusY = 0.363,
                };
                bandMask.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
                bandMask.GradientStops.Add(new GradientStop(Colors.Transparent, .58));
                bandMask.GradientStops.Add(new GradientStop(Colors.White, .64));
                bandMask.GradientStops.Add(new GradientStop(Colors.White, .94));
                bandMask.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
                baseMask.Children.Add(new Rectangle { Width = emblem.Width, Height = emblem.Height, Fill = ColorBrush(NavColor(logo, "nav_base_color", "#2984b9")), Opacity = .82, OpacityMask = bandMask, Tag = "nav-base-tint" });
            }
            var rings = new List<RotateTransform>();
            // The outer ring comes first, so rings[0] is the outer ring and rings[1] the inner one
            // in the spin loop below.
            foreach (var ring in new[] { "outer", "inner" })
            {
                var artwork = new Canvas { Width = 90.0048, Height = 90.0048, Tag = "nav-ring-" + ring };
                // Rotates about the center of the 90.0048 square.
                var spin = new RotateTransform(0, artwork.Width / 2, artwork.Height / 2);
                artwork.RenderTransform = spin;
                rings.Add(spin);
                var image = NavText(logo, "nav_" + ring + "_image", "themes/default/includes/img/tallalor/img_menuLogo" + (ring == "outer" ? "1" : "2") + ".png");
                var source = this.HeroArtwork(image, "hero-ring-" + ring + ".png");
                this.NavImage(artwork, source, 0, 0, artwork.Width, artwork.Height, customPalette ? NavColor(logo, "nav_" + ring + "_color", ring == "outer" ? "#398ac1" : "#d5a64c") : null, .82, "nav-ring-image-" + ring);
                // The ring center lands at (68, 61.5068): the emblem's horizontal center and about
                // 49.6% of its height, matching the band mask center.
                Place(emblem, artwork, 22.9976, 16.5044);
                // The shine is added only when motion is allowed, so still builds attach no hover
                // handler.
                if (hero && hover != null && source != null && this.HeroMotionAllowed() && LogoFlag(heroLogo, "logo_shine"))
                {
                    var color = LogoColor(heroLogo, "logo_shine_color", "#ffffff");
                    // In relative units the gradient spans -2.3 to 0.7, so its peak at the
                    // midpoint sits at -0.8, left of the ring. Translating by 2.3 moves the peak
                    // to 1.5, past the right edge.
                    var brush = new LinearGradientBrush { StartPoint = new Point(-2.3, 0), EndPoint = new Point(.7, 0) };
                    brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), .35));
                    brush.GradientStops.Add(new GradientStop(color, .5));
                    brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), .65));
                    // The shine path uses the ring bitmap's silhouette, so the highlight covers
                    // only opaque ring pixels.
                    var shine = new Path { Data = this.HeroSilhouette(source, artwork.Width, artwork.Height), Width = artwork.Width, Height = artwork.Height, Fill = brush, Opacity = 0, Tag = "hero-ring-shine" };
                    artwork.Children.Add(shine);
                    // Listens on the hero canvas, where SetHover raises the synthetic events.
                    hover.MouseEnter += delegate
                    {
                        shine.Opacity = .62;
                        var translate = new TranslateTransform();
                        brush.RelativeTransform = translate;
                        var animation = PacedLogo(new DoubleAnimation(0, 2.3, TimeSpan.FromSeconds(3.8)));
                        animation.Completed += delegate { shine.Opacity = 0; };
                        translate.BeginAnimation(TranslateTransform.XProperty, animation);
                    };
                    hover.MouseLeave += delegate { shine.Opacity = 0; };
                }
            }
            if (this.HeroMotionAllowed())
            {
                for (var index = 0; index < rings.Count; index++)
                {
                    // The outer ring turns clockwise once every 24 s and the inner ring
                    // counter-clockwise once every 29 s, repeating forever.
                    rings[index].BeginAnimation(RotateTransform.AngleProperty, PacedLogo(new DoubleAnimation(0, index == 0 ? 360 : -360, TimeSpan.FromSeconds(index == 0 ? 24 : 29)) { RepeatBehavior = RepeatBehavior.Forever }));
                }
            }
            var result = new Viewbox { Stretch = Stretch.Uniform };
            result.Child = emblem;
            return result;
        }
        /// <summary>
        /// Blends each channel linearly: amount 0 gives low and 1 gives high. For example, 200 and
        /// 100 at .25 give 175. The result is always opaque.
        /// </summary>
        private static Color MixStudioColor(Color low, Color high, double amount)
        {
            return Color.FromRgb((byte)Math.Round(low.R * (1 - amount) + high.R * amount), (byte)Math.Round(low.G * (1 - amount) + high.G * amount), (byte)Math.Round(low.B * (1 - amount) + high.B * amount));
        }
        /// <summary>
        /// True only for a stored boxed bool that is true; strings such as "true" count as false.
        /// </summary>
        private static bool LogoFlag(StudioLogo logo, string key)
        {
            object value;
            return logo.effects != null && logo.effects.TryGetValue(key, out value) && value is bool && (bool)value;
        }
        /// <summary>
        /// Accepts any value whose invariant-culture string parses as a number, such as the string
        /// "74" or the int 74. NaN and infinities give fallback, and other values are clamped to
        /// -1000..1000, so 5000 reads as 1000.
        /// </summary>
        private static double LogoNumber(StudioLogo logo, string key, double fallback)
        {
            object value;
            double number;
            return logo.effects != null && logo.effects.TryGetValue(key, out value) && double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out number) && !double.IsNaN(number) && !double.IsInfinity(number) ? Math.Max(-1000, Math.Min(1000, number)) : fallback;
        }
        /// <summary>
        /// Uses the stored value only if it is a #rrggbb string, otherwise fallback; a fallback
        /// that ColorConverter cannot parse would throw.
        /// </summary>
        private static Color LogoColor(StudioLogo logo, string key, string fallback)
        {
            object value;
            return (Color)ColorConverter.ConvertFromString(logo.effects != null && logo.effects.TryGetValue(key, out value) && HexColor(value as string) ? (string)value : fallback);
        }
        /// <summary>
        /// Walks an element tree and removes animations on element opacity, rotation angle, both
        /// scale axes and both translation axes. It follows local property values such as
        /// transforms and brushes, transform group children, panel children and Viewbox children.
        /// The visited set stops repeats and cycles, for example the TransformGroup shared by a
        /// sparkle's glow and star.
        /// </summary>
        private static void StopClocks(DependencyObject value, HashSet<DependencyObject> visited)
        {
            if (value == null || !visited.Add(value))
            {
                return;
            }
            var element = value as UIElement;
            // Opacity is the only element-level property this class animates, so it is the only
            // one cleared here.
            if (element != null && element.HasAnimatedProperties)
            {
                element.BeginAnimation(OpacityProperty, null);
            }
            var rotation = value as RotateTransform;
            // Frozen transforms cannot be changed, so they are skipped.
            if (rotation != null && !rotation.IsFrozen && rotation.HasAnimatedProperties)
            {
                rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            }
            var scale = value as ScaleTransform;
            if (scale != null && !scale.IsFrozen && scale.HasAnimatedProperties)
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            }
            var translate = value as TranslateTransform;
            if (translate != null && !translate.IsFrozen && translate.HasAnimatedProperties)
            {
                translate.BeginAnimation(TranslateTransform.XProperty, null);
                translate.BeginAnimation(TranslateTransform.YProperty, null);
            }
            // Local values reach RenderTransform and brush Transform or RelativeTransform, so the
            // shine and snow translations are found here.
            var properties = value.GetLocalValueEnumerator();
            while (properties.MoveNext())
            {
                StopClocks(properties.Current.Value as DependencyObject, visited);
            }
            var transforms = value as TransformGroup;
            if (transforms != null)
            {
                foreach (var transform in transforms.Children)
                {
                    StopClocks(transform, visited);
                }
            }
            var panel = value as Panel;
            if (panel != null)
            {
                foreach (var child in panel.Children)
                {
                    // Every child of a Panel is a UIElement, so the cast holds.
                    StopClocks((UIElement)child, visited);
                }
            }
            var artwork = value as Viewbox;
            if (artwork != null)
            {
                StopClocks(artwork.Child, visited);
            }
        }
    }
}
