/*
 * Shows a background picture in the installer window and, when allowed, replaces it with a looping
 * video. The constructor picks the theme, builds a frozen poster bitmap, fits it into the top
 * canvas, and subscribes to load, window state, close and system animation events. Each of those
 * events leads to UpdateMotion, which creates the video on first use and plays or pauses it. If
 * anything throws or the media fails, UsePoster falls back to the poster for good. Dispose also
 * runs when the owner closes; it unhooks every handler and closes the video.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace TallaLor.Installer
{
    // Background artwork in a 404x632 frame with an optional looping video over the still poster.
    internal sealed class BackgroundVideo : Grid, IDisposable
    {
        internal const string VideoHash = "4d80fd8be2671f282a420af526606f38998a8a241d6b8bd1fbea6dca0255e261";
        private readonly Window owner;
        private readonly Canvas surface;
        private readonly Image poster;
        private readonly string theme;
        private VideoFrameImage video;
        /// <summary>
        /// closed makes every later handler do nothing once Dispose has run; failed is set by
        /// UsePoster and stops UpdateMotion from ever retrying the video.
        /// </summary>
        private bool closed, failed;
        /// <summary>
        /// True when there are no BackgroundControls for the owner; when set, poster and video
        /// files supplied by the design take precedence over the bundled theme art.
        /// </summary>
        private readonly bool studioMedia;
        /// <summary>
        /// When the process was started with --render-preview, UpdateMotion never starts a video,
        /// so only the still poster is drawn.
        /// </summary>
        private readonly bool preview =
            Environment.GetCommandLineArgs().Contains("--render-preview");
        /// <summary>
        /// Extracted videos are cached here under their hash, so later runs verify the existing
        /// file instead of copying it again.
        /// </summary>
        internal static string CacheDirectory = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Age of Ymir Installer", "media");

        internal BackgroundVideo(Window owner)
        {
            this.owner = owner;
            BackgroundControls controls = BackgroundControls.For(owner);
            // With no controls for this window, the theme falls back to the design's
            // default_background text.
            theme = controls?.Selected ?? InstallerDesign.Current.Text("default_background");
            studioMedia = controls?.UsesStudioMedia ?? true;
            Name = "TallaLorAfternoonBackground";
            Tag = theme;
            Width = 404;
            Height = 632;
            IsHitTestVisible = false;
            ClipToBounds = true;
            Background = new SolidColorBrush(InstallerAppearance.IsLight(owner)
                ? Color.FromRgb(243, 248, 252) : Color.FromRgb(0x15, 0x10, 0x0C));
            // Artwork is drawn only in this 404x420 top region; the rest of the 632 px grid shows
            // the plain background colour.
            surface = new Canvas
            {
                Width = 404,
                Height = 420,
                ClipToBounds = true,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            };
            Children.Add(surface);
            string studioPoster = studioMedia
                ? InstallerDesign.Current.FileFor("background_poster") : null;
            System.Windows.Media.Imaging.BitmapSource background = studioPoster != null
                ? InstallerDesign.Bitmap(studioPoster) : BackgroundControls.Poster(theme);
            background.Freeze();
            poster = new Image { Source = background, Stretch = System.Windows.Media.Stretch.Uniform };
            // Only the bundled theme poster counts as stock, so only it gets the 320 px crop and
            // the fade.
            Fit(poster, background.PixelWidth, background.PixelHeight, studioPoster == null);
            // Mirrored variants are flipped horizontally about the image centre; studio artwork is
            // never flipped.
            if (studioPoster == null && BackgroundControls.Variant(theme).GetProperty("mirrored").GetBoolean())
            {
                poster.RenderTransformOrigin = new Point(0.5, 0.5);
                poster.RenderTransform = new ScaleTransform(-1, 1);
            }
            surface.Children.Add(poster);
            Loaded += OnState;
            owner.StateChanged += OnState;
            owner.Closed += OnClosed;
            SystemParameters.StaticPropertyChanged += OnSystemSetting;
        }
        // Stock art fills the top 320 px; custom artwork fills the whole surface.
        private void Fit(Image image, int width, int height, bool stock)
        {
            double canvasHeight = stock ? 320 : surface.Height;
            // The larger ratio is used so the image covers the whole area. For example, a
            // 1920x1080 stock image gives max(404/1920, 320/1080) ≈ 0.296, so it becomes about
            // 569x320 with a left offset of (404-569)*0.5 ≈ -82, or about -115 for evening.
            double scale = Math.Max(surface.Width / width, canvasHeight / height);
            image.Width = width * scale;
            image.Height = height * scale;
            // The evening stock art is shifted horizontally; everything else is centred.
            double horizontal = stock && theme == "evening" ? 0.7 : 0.5;
            Canvas.SetLeft(image, (surface.Width - image.Width) * horizontal);
            Canvas.SetTop(image, (canvasHeight - image.Height) / 2);
            // Stock art fades out towards the bottom.
            if (stock)
            {
                var fade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
                fade.GradientStops.Add(new GradientStop(Colors.White, 0));
                fade.GradientStops.Add(new GradientStop(Colors.White, .82));
                fade.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
                image.OpacityMask = fade;
            }
        }

        /// <summary>
        /// Returns a cached copy of the theme's bundled video, keyed and checked by the sha256 of
        /// the theme variant. A cached file whose hash still matches is reused. Otherwise the
        /// embedded resource is copied to a pending file, hashed, and moved into place only on a
        /// match, replacing any stale file.
        /// </summary>
        private static string ExtractVideo(string theme)
        {
            string sha256 = BackgroundControls.Variant(theme).GetProperty("sha256").GetString(), path;
            Directory.CreateDirectory(CacheDirectory);
            path = Path.Combine(CacheDirectory, sha256 + ".mp4");
            if (File.Exists(path))
                using (FileStream input = File.OpenRead(path))
                    if (Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant() == sha256) return path;
            // The GUID suffix keeps parallel extractions from writing the same temporary file.
            string partial = path + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                // A missing resource gives a null stream, so CopyTo throws; the exception reaches
                // the catch in UpdateMotion, which falls back to the poster.
                using (Stream source = typeof(BackgroundVideo).Assembly.GetManifestResourceStream(
                    "TallaLor.Installer.Backgrounds." + theme + ".mp4"))
                using (var destination = File.Create(partial)) source.CopyTo(destination);
                using (FileStream candidate = File.OpenRead(partial))
                    if (Convert.ToHexString(SHA256.HashData(candidate)).ToLowerInvariant() != sha256)
                        throw new IOException("Bundled background video identity mismatch.");
                File.Move(partial, path, true);
            }
            finally
            {
                // After a successful move the pending file is already gone; after a copy error or
                // hash mismatch this removes the leftover.
                if (File.Exists(partial)) File.Delete(partial);
            }
            return path;
        }

        private void OnState(object sender, EventArgs args) { UpdateMotion(); }
        private void OnSystemSetting(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only animation setting changes matter, and the update is queued on this control's
            // dispatcher instead of running inside the static event.
            if (args.PropertyName == "ClientAreaAnimation" && !closed)
                Dispatcher.BeginInvoke(new Action(UpdateMotion));
        }
        private void OnClosed(object sender, EventArgs args) { Dispose(); }

        /// <summary>
        /// Minimising only pauses the video and leaves the visible layer as it is. Turning off
        /// client area animation also pauses it and shows the poster again. Restoring the window or
        /// re-enabling animation calls Play on the existing video.
        /// </summary>
        private void UpdateMotion()
        {
            if (closed || failed || !IsLoaded || preview || !InstallerDesign.Current.Flag("video_enabled")) return;
            if (!SystemParameters.ClientAreaAnimation || owner.WindowState == WindowState.Minimized)
            {
                if (video != null) video.Pause();
                if (!SystemParameters.ClientAreaAnimation) poster.Visibility = Visibility.Visible;
                return;
            }
            try
            {
                if (video == null)
                {
                    // A design video file is used as it is; otherwise the bundled video is
                    // extracted and verified first.
                    string custom = studioMedia ? InstallerDesign.Current.FileFor("background_video") : null;
                    video = new VideoFrameImage(new System.Uri(custom ?? ExtractVideo(theme)))
                    {
                        Stretch = System.Windows.Media.Stretch.Uniform,
                    };
                    if (custom == null &&
                        BackgroundControls.Variant(theme).GetProperty("mirrored").GetBoolean())
                    {
                        video.RenderTransformOrigin = new Point(0.5, 0.5);
                        video.RenderTransform = new ScaleTransform(-1, 1);
                    }
                    // Stock video uses the stock crop; studio media fills the surface.
                    video.MediaOpened += delegate
                    {
                        // Media can open after Dispose or UsePoster has cleared the field, so the
                        // handler checks before touching it.
                        if (closed || video == null) return;
                        Fit(video, video.NaturalVideoWidth, video.NaturalVideoHeight, custom == null);
                        if (SystemParameters.ClientAreaAnimation) poster.Visibility = Visibility.Hidden;
                    };
                    video.MediaFailed += delegate { UsePoster(); };
                    // Inserted at index 0 so the video sits beneath the poster and stays covered
                    // until the poster is hidden.
                    surface.Children.Insert(0, video);
                }
                // A video that opened earlier, for example before the window was minimised, raises
                // no new MediaOpened, so its known size is used to hide the poster here.
                if (video.NaturalVideoWidth > 0) poster.Visibility = Visibility.Hidden;
                video.Play();
            }
            catch (Exception) { UsePoster(); }
        }

        /// <summary>
        /// Permanent fallback: sets failed so UpdateMotion stops trying, shows the poster, and
        /// closes and removes the video.
        /// </summary>
        private void UsePoster()
        {
            failed = true;
            poster.Visibility = Visibility.Visible;
            if (video != null)
            {
                video.Close();
                surface.Children.Remove(video);
                video = null;
            }
        }
        /// <summary>
        /// Guarded by closed so a second call does nothing. Removing the handler from the static
        /// StaticPropertyChanged event matters because a static event otherwise keeps this control
        /// referenced after the window is gone.
        /// </summary>
        public void Dispose()
        {
            if (closed) return;
            closed = true;
            Loaded -= OnState;
            owner.StateChanged -= OnState;
            owner.Closed -= OnClosed;
            SystemParameters.StaticPropertyChanged -= OnSystemSetting;
            if (video != null) video.Close();
        }
    }
}
