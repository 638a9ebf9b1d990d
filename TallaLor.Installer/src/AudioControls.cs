/*
 * Adds a sound-control button and a popup menu, built on first use, to an installer window: it
 * switches background music and click sound effects on and off, and offers a seek slider and a
 * volume slider. Settings start from InstallerDesign defaults, saved JSON preferences override
 * them, and they are written back when changed. Music waits until the user clicks something in the
 * window; Apply then decides whether to pause, play or open the track, and OpenMusic prepares a
 * verified local file before loading it into a MediaPlayer. Playback commands go through Emit and
 * click sounds through Effect, so an assigned Output delegate can take over both. Render refreshes
 * text and sliders from the shared fields after most state changes, and on a half-second timer
 * while the menu is open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace TallaLor.Installer
{
    public sealed class AudioControls : IDisposable
    {
        /// <summary>
        /// Lowercase hex SHA-256 that the bundled track must match; it also names the cached copy
        /// in the media folder.
        /// </summary>
        const string MusicHash = "dbc0c8f7b38029e7566fde3f7a4e81c5d1e0324add71481cab6d7d10173c03a8";
        readonly Window owner;
        readonly Grid surface;
        readonly INotifyPropertyChanged? model;
        readonly string folder;
        readonly DispatcherTimer timer;
        MediaPlayer? player;
        System.Media.SoundPlayer? click, enabled;
        Popup? popup;
        Button? button;
        TextBlock? glyph, status, elapsed;
        Slider? seek, volumeSlider;
        /// <summary>
        /// Status text blocks of the "all", "bgm" and "sfx" rows, keyed by row key; the dictionary
        /// stays empty until BuildMenu runs, so Render and UpdateAppearance touch nothing before
        /// then.
        /// </summary>
        readonly Dictionary<string, TextBlock> states = [];
        /// <summary>
        /// interacted gates the start of music; ready, loading and failed follow the player's
        /// lifecycle; stopped marks disposal; updating mutes slider handlers while Render sets
        /// values; hasPreferences records that a saved file was accepted.
        /// </summary>
        bool bgm = true, sfx = true, interacted, ready, loading, failed, stopped, updating, hasPreferences;
        string studioTrack = "";
        int volume = 30;
        /// <summary>
        /// Playback position in seconds, held here so it survives a new player and is written with
        /// the preferences.
        /// </summary>
        double duration, position = 7;
        /// <summary>
        /// When set, it receives every playback command and effect name in place of the local
        /// MediaPlayer and SoundPlayer, and OpenMusic only sends "music-open".
        /// </summary>
        internal Action<string, double>? Output;
        /// <summary>
        /// Replaceable preference storage; the defaults use audio.json in the installer folder, and
        /// Load treats an empty string as no saved settings.
        /// </summary>
        internal Func<string> ReadPreferences;
        internal Action<string> WritePreferences;
        public AudioControls(Window owner, Grid root)
        {
            this.owner = owner;
            surface = root;
            // Null when the DataContext raises no property changes; then only timer ticks and
            // local actions re-render.
            model = owner.DataContext as INotifyPropertyChanged;
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Age of Ymir Installer");
            ReadPreferences = delegate
            {
                string path = Path.Combine(folder, "audio.json");
                return File.Exists(path) ? File.ReadAllText(path) : "";
            };
            WritePreferences = delegate(string text)
            {
                Directory.CreateDirectory(folder);
                // The text goes to a side file first and is then moved over audio.json with
                // overwrite, so the target is replaced in one step rather than written in place.
                string path = Path.Combine(folder, "audio.json.pending");
                File.WriteAllText(path, text);
                File.Move(path, Path.Combine(folder, "audio.json"), true);
            };
            // Design defaults are set before Load runs, so valid saved values override them; if
            // Load rejects the file, these defaults stay.
            var design = InstallerDesign.Current;
            bgm = design.Flag("bgm_default");
            sfx = design.Flag("sfx_default");
            volume = design.Number("audio_volume");
            position = design.Number("audio_start");
            studioTrack = design.Text("audio_track");
            Load();
            // Every 500 ms the tick copies the player position once media is ready, and redraws
            // only while the popup is open.
            timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += delegate
            {
                if (ready && player is not null) position = player.Position.TotalSeconds;
                if (popup is not null && popup.IsOpen) Render();
            };

            var controlGlyph = new TextBlock
            {
                FontFamily = new FontFamily(new Uri("pack://application:,,,/TallaLor.Engine.Application;component/assets/"), "./#Font Awesome 5 Free Solid"),
                FontSize = 17,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            glyph = controlGlyph;
            button = new Button
            {
                Name = "TallaLorSoundControls",
                Content = controlGlyph,
                Tag = this,
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Width = 34,
                Height = 36,
                Cursor = Cursors.Hand,
                ToolTip = "Sound Controls"
            };
            AutomationProperties.SetName(button, "Sound Controls");
            var surfaceFactory = new FrameworkElementFactory(typeof(Border));
            surfaceFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            surfaceFactory.AppendChild(presenterFactory);
            // Replaces the default button chrome with a transparent border around the content, so
            // only the glyph shows.
            button.Template = new ControlTemplate(typeof(Button)) { VisualTree = surfaceFactory };
            // The glyph follows the button's Foreground, so colors applied to the button through
            // ApplySurface also recolor the icon.
            controlGlyph.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = button });
            // The menu is built on the first click; each click then flips its open state.
            button.Click += delegate
            {
                if (popup is null) BuildMenu();
                popup!.IsOpen = !popup.IsOpen;
                Render();
            };
            // A fixed-size canvas is laid over the root's other children and holds the button at
            // (299, 2).
            var overlay = new Canvas { Width = 404, Height = 632 };
            Canvas.SetLeft(button, 299);
            Canvas.SetTop(button, 2);
            overlay.Children.Add(button);
            root.Children.Add(overlay);
            // With handledEventsToo set to true, every button click in the window reaches
            // OnAction, even one another handler already marked handled.
            owner.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnAction), true);
            owner.PreviewKeyDown += OnKey;
            owner.StateChanged += OnState;
            // Closing the window disposes this object, which saves settings and detaches the
            // window handlers.
            owner.Closed += delegate { Dispose(); };
            if (model is not null) model.PropertyChanged += OnModelChanged;
            // Music stays paused here because interacted is still false, so Apply only pauses and
            // renders.
            UpdateDesign();
            Render();
        }
        /// <summary>
        /// Re-reads the current design: visibility, defaults, track, popup placement and
        /// appearance, then calls Apply.
        /// </summary>
        internal void UpdateDesign()
        {
            var design = InstallerDesign.Current;
            button!.Visibility = design.Flag("audio_enabled") ? Visibility.Visible : Visibility.Hidden;
            // Design defaults replace the settings only when no saved file was accepted and the
            // user has not acted, so a design change never overrides a user's choice.
            if (!hasPreferences && !interacted)
            {
                bgm = design.Flag("bgm_default");
                sfx = design.Flag("sfx_default");
                volume = design.Number("audio_volume");
                position = design.Number("audio_start");
            }
            // A different track name discards the player and clears ready, loading and failed, so
            // the following Apply opens the new track.
            if (studioTrack != design.Text("audio_track"))
            {
                player?.Close();
                player = null;
                ready = loading = failed = false;
                studioTrack = design.Text("audio_track");
            }
            if (popup is not null)
            {
                // Places the popup just under the button, in surface coordinates, plus the
                // design's gap.
                popup.VerticalOffset = button!.TranslatePoint(new Point(0, button.ActualHeight), surface).Y + design.Number("audio_popup_gap");
                if (!design.Flag("audio_enabled")) popup.IsOpen = false;
            }
            UpdateAppearance();
            Apply();
        }
        /// <summary>
        /// Returns early when the window has no appearance. The palette is merged only once, since
        /// UpdateDesign may call this again and again.
        /// </summary>
        internal void UpdateAppearance()
        {
            var appearance = InstallerAppearance.For(owner);
            if (appearance is null) return;
            appearance.ApplySurface(button);
            var content = popup?.Child as FrameworkElement;
            if (content is null) return;
            if (!content.Resources.MergedDictionaries.Contains(appearance.Palette))
                content.Resources.MergedDictionaries.Add(appearance.Palette);
            appearance.ApplySurface(content);
            // Resource references replace the fixed gold brush from BuildMenu with the palette's
            // accent and muted colors, and follow later palette changes.
            foreach (var value in states.Values) value.SetResourceReference(TextBlock.ForegroundProperty, "TallaLor.Accent");
            elapsed?.SetResourceReference(TextBlock.ForegroundProperty, "TallaLor.Muted");
        }
        internal void CloseMenu()
        {
            if (popup is not null) popup.IsOpen = false;
        }
        /// <summary>
        /// Window-wide click handler that plays the click sound and marks user interaction. It
        /// ignores clicks after disposal, while audio is disabled, and from sources that are not
        /// enabled ButtonBase instances.
        /// </summary>
        void OnAction(object? sender, RoutedEventArgs args)
        {
            if (stopped || !InstallerDesign.Current.Flag("audio_enabled")) return;
            var source = args.OriginalSource as ButtonBase;
            if (source is null || !source.IsEnabled) return;
            // Walks up the visual tree from the clicked element; any button inside a Slider, such
            // as the repeat buttons in its track, is skipped, so paging a slider neither clicks
            // nor counts as interaction.
            for (DependencyObject? cursor = source; cursor is not null; cursor = VisualTreeHelper.GetParent(cursor))
                if (cursor is Slider) return;
            if (sfx) Effect(false);
            // The first accepted click sets interacted, which lets Apply start the music.
            interacted = true;
            Apply();
        }
        void OnKey(object? sender, KeyEventArgs args)
        {
            // Escape closes an open menu and returns focus to the sound button; the handler sits
            // on both the window and the popup, so it works wherever focus is.
            if (args.Key == Key.Escape && popup is not null && popup.IsOpen)
            {
                popup.IsOpen = false;
                button!.Focus();
                args.Handled = true;
            }
        }
        void OnState(object? sender, EventArgs args)
        {
            if (owner.WindowState == WindowState.Minimized && popup is not null) popup.IsOpen = false;
        }
        void OnModelChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (!stopped) Render();
        }
        /// <summary>
        /// Reads SelectedCulture from the DataContext by reflection on each call and looks the key
        /// up in that culture's LanguageCatalog resources, so Render always uses the current
        /// language.
        /// </summary>
        string T(string key)
        {
            var data = owner.DataContext!;
            return LanguageCatalog.Resources((string)data.GetType().GetProperty("SelectedCulture")!.GetValue(data)!)[key];
        }
        static Brush Brush(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;
        static TextBlock Text(string value, double size, bool bold = false) => new()
        {
            Text = value,
            FontSize = size,
            Foreground = Brushes.White,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
        };
        /// <summary>
        /// Binds Text to the DataContext indexer with the key, for example "[audioTitle]", so the
        /// label comes from the binding and is not set once.
        /// </summary>
        TextBlock LocalizedText(string key, double size, bool bold = false)
        {
            var value = Text("", size, bold);
            value.SetBinding(TextBlock.TextProperty, new Binding($"[{key}]") { Source = owner.DataContext });
            return value;
        }
        void LocalizedName(DependencyObject target, string key)
        {
            BindingOperations.SetBinding(target, AutomationProperties.NameProperty, new Binding($"[{key}]") { Source = owner.DataContext });
        }
        /// <summary>
        /// Builds the menu in this order: heading, three toggle rows, the seek slider and time text
        /// after the bgm row, the volume label and slider, then the status line. Tab cycles inside
        /// the panel.
        /// </summary>
        void BuildMenu()
        {
            var panel = new StackPanel { Margin = new Thickness(14) };
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            var heading = new StackPanel { Name = "TallaLorSoundHeading", Orientation = Orientation.Horizontal };
            heading.Children.Add(Branding.Symbol("\uF028", 16));
            heading.Children.Add(LocalizedText("audioTitle", 16, true));
            panel.Children.Add(heading);
            string[] keys = ["all", "bgm", "sfx"];
            foreach (string key in keys)
            {
                // Maps the row key to its resource key: "all" to "audioAll", "bgm" to "audioBgm",
                // anything else to "audioSfx".
                string GetResource() => key == "all" ? "audioAll" : key == "bgm" ? "audioBgm" : "audioSfx";
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(LocalizedText(GetResource(), 12));
                var state = Text("", 11, true);
                state.Foreground = Brush("#F3C147");
                Grid.SetColumn(state, 1);
                row.Children.Add(state);
                states[key] = state;
                var item = new Button
                {
                    Content = row,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Height = 34,
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 6, 0, 0),
                    Background = Brush("#33272727"),
                    Foreground = Brushes.White,
                    BorderBrush = Brush("#575757"),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand
                };
                LocalizedName(item, GetResource());
                Style(item);
                // The click sound uses the setting as it was before the toggle, so turning effects
                // off still clicks, and turning them on plays the enable tone from Toggle instead.
                item.Click += delegate
                {
                    if (sfx) Effect(false);
                    Toggle(key);
                };
                panel.Children.Add(item);
                if (key == "bgm")
                {
                    seek = new Slider { Minimum = 0, Maximum = 1, IsEnabled = false, Margin = new Thickness(0, 8, 0, 0) };
                    LocalizedName(seek, "audioPosition");
                    // Seeking acts only when media is ready and Render is not setting the value;
                    // the new position goes to the player and is saved.
                    seek.ValueChanged += delegate { if (!updating && ready) { position = seek.Value; Emit("music-seek", position); Save(); } };
                    panel.Children.Add(seek);
                    elapsed = Text("0:00 / 0:00", 10);
                    panel.Children.Add(elapsed);
                }
            }
            var label = LocalizedText("audioVolume", 11);
            label.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(label);
            volumeSlider = new Slider { Minimum = 0, Maximum = 100, Value = volume };
            LocalizedName(volumeSlider, "audioVolume");
            // Volume is rounded to an integer and saved at once, and it is sent as a fraction only
            // when media is ready: 37.6 becomes 38, sent as 0.38. Otherwise Apply sends it before
            // playing.
            volumeSlider.ValueChanged += delegate
            {
                if (updating) return;
                volume = (int)Math.Round(volumeSlider.Value);
                Save();
                if (ready) Emit("music-volume", volume / 100.0);
            };
            panel.Children.Add(volumeSlider);
            status = new TextBlock
            {
                FontSize = 11,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0)
            };
            panel.Children.Add(status);
            // The popup sits relative to the surface, centered across it: a surface 404 wide gives
            // an offset of 52. StaysOpen false closes it on an outside click.
            popup = new Popup
            {
                PlacementTarget = surface,
                Placement = PlacementMode.Relative,
                Width = 300,
                HorizontalOffset = (surface.Width - 300) / 2,
                VerticalOffset = button!.TranslatePoint(new Point(0, button.ActualHeight), surface).Y + InstallerDesign.Current.Number("audio_popup_gap"),
                AllowsTransparency = true,
                StaysOpen = false,
                Child = new Border
                {
                    Width = 300,
                    Background = Brush(InstallerDesign.Current.Text("panel_color")),
                    BorderBrush = Brush("#575757"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Child = panel
                }
            };
            popup.PreviewKeyDown += OnKey;
            // On opening, focus moves to the first Button in the panel, the "all" row, since the
            // heading is a StackPanel.
            popup.Opened += delegate
            {
                foreach (var child in panel.Children.OfType<UIElement>())
                {
                    if (child is Button)
                    {
                        child.Focus();
                        break;
                    }
                }
            };
            UpdateAppearance();
        }
        /// <summary>
        /// Parses the template from XAML on each call; triggers change the face's background and
        /// border on hover, keyboard focus and press, and halve its opacity when disabled.
        /// </summary>
        static void Style(Button control)
        {
            control.Template = (ControlTemplate)XamlReader.Parse("""
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
  <Border x:Name='AudioMenuFace' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='6'>
    <ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}' RecognizesAccessKey='True' />
  </Border>
  <ControlTemplate.Triggers>
    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='AudioMenuFace' Property='Background' Value='#49371F' /><Setter TargetName='AudioMenuFace' Property='BorderBrush' Value='#F3C147' /></Trigger>
    <Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='AudioMenuFace' Property='BorderBrush' Value='#F3C147' /></Trigger>
    <Trigger Property='IsPressed' Value='True'><Setter TargetName='AudioMenuFace' Property='Background' Value='#664A23' /></Trigger>
    <Trigger Property='IsEnabled' Value='False'><Setter TargetName='AudioMenuFace' Property='Opacity' Value='0.5' /></Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>
""");
        }
        /// <summary>
        /// For "all", both channels turn on unless both are already on: bgm on and sfx off gives
        /// both on, while both on gives both off. Clearing failed lets a track that failed be tried
        /// again by Apply.
        /// </summary>
        void Toggle(string key)
        {
            if (stopped) return;
            bool wasSfx = sfx;
            if (key == "all")
            {
                bool value = !bgm || !sfx;
                bgm = value;
                sfx = value;
            }
            else if (key == "bgm") bgm = !bgm;
            else if (key == "sfx") sfx = !sfx;
            // The enable tone plays only when effects go from off to on.
            if (sfx && !wasSfx) Effect(true);
            interacted = true;
            failed = false;
            Save();
            Apply();
        }
        /// <summary>
        /// Music runs only when the design enables audio, bgm is on and the user has interacted;
        /// otherwise it pauses and the timer stops. When ready, volume and play are sent each time;
        /// otherwise the track is opened, unless it is already loading or has failed.
        /// </summary>
        void Apply()
        {
            if (stopped) return;
            bool audioEnabled = InstallerDesign.Current.Flag("audio_enabled");
            if (!audioEnabled || !bgm || !interacted)
            {
                Emit("music-pause", 0);
                timer.Stop();
                Render();
                return;
            }
            if (ready)
            {
                Emit("music-volume", volume / 100.0);
                Emit("music-play", 0);
                timer.Start();
            }
            else if (!loading && !failed) OpenMusic();
            Render();
        }
        void OpenMusic()
        {
            // Set first, so that repeated Apply calls do not open again; on the Output path it
            // stays true and no local player is made.
            loading = true;
            if (Output is not null)
            {
                Output("music-open", 0);
                return;
            }
            try
            {
                // A studio file from the design is used as is; otherwise the cached copy in the
                // media folder, named by the hash, is used.
                string? studio = InstallerDesign.Current.FileFor("audio_track");
                string path = studio ?? Path.Combine(folder, "media", MusicHash + ".m4a");
                // The cached copy is reused only if its length matches this exact byte count and
                // its full SHA-256 then matches, so files of the wrong size are not hashed.
                bool reuse = studio is not null || (File.Exists(path) && new FileInfo(path).Length == 56792595);
                if (reuse && studio is null)
                {
                    using var stream = File.OpenRead(path);
                    reuse = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() == MusicHash;
                }
                // Extracts the embedded track to a uniquely named pending file, checks its hash
                // and moves it over the target; a mismatch throws before the move, and the catch
                // marks failure.
                if (!reuse)
                {
                    using var source = typeof(AudioControls).Assembly.GetManifestResourceStream("TallaLor.Installer.Music.m4a");
                    if (source is null) throw new IOException("Bundled music missing");
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    string pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
                    using (var output = File.Create(pending)) source.CopyTo(output);
                    using (var stream = File.OpenRead(pending))
                        if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != MusicHash)
                            throw new IOException("Bundled music identity mismatch");
                    File.Move(pending, path, true);
                }
                // Each open makes a new player; the handlers compare player with the captured
                // current, so events from a replaced player are ignored.
                player?.Close();
                var current = new MediaPlayer();
                player = current;
                player.MediaOpened += delegate
                {
                    if (stopped || player != current) return;
                    duration = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds : 0;
                    ready = true;
                    loading = false;
                    // Keeps the saved position inside the track: position 7 with duration 5 gives
                    // 4.9, and duration 0 gives 0.
                    position = Math.Min(position, Math.Max(0, duration - .1));
                    Emit("music-seek", position);
                    Apply();
                };
                player.MediaEnded += delegate
                {
                    if (stopped || player != current) return;
                    // At the end it rewinds to 7 seconds, or to duration minus 0.1 if the track is
                    // shorter, and plays again while music is on, which loops the track.
                    position = Math.Min(7, Math.Max(0, duration - .1));
                    Emit("music-seek", position);
                    if (bgm) Emit("music-play", 0);
                };
                player.MediaFailed += delegate
                {
                    if (stopped || player != current) return;
                    ready = loading = false;
                    failed = true;
                    timer.Stop();
                    Render();
                };
                player.Open(new Uri(path));
            }
            catch (Exception)
            {
                loading = ready = false;
                failed = true;
                Render();
            }
        }
        /// <summary>
        /// Output takes every command when set; with no player, nothing happens. Volume is clamped
        /// to 0..1 and a negative seek becomes 0. A thrown exception marks failure without
        /// rendering.
        /// </summary>
        void Emit(string operation, double value)
        {
            if (Output is not null) { Output(operation, value); return; }
            if (player is null) return;
            try
            {
                if (operation == "music-play") player.Play();
                else if (operation == "music-pause") player.Pause();
                else if (operation == "music-volume") player.Volume = Math.Clamp(value, 0, 1);
                else if (operation == "music-seek") player.Position = TimeSpan.FromSeconds(Math.Max(0, value));
            }
            catch (Exception) { ready = loading = false; failed = true; timer.Stop(); }
        }
        /// <summary>
        /// Sound players are built on first use from a generated WAV and cached per kind; every
        /// exception is ignored, so a sound failure never interrupts click handling.
        /// </summary>
        void Effect(bool turningOn)
        {
            if (Output is not null) { Output(turningOn ? "effect-enabled" : "effect-click", 0); return; }
            try
            {
                var effect = turningOn ? enabled : click;
                if (effect is null)
                {
                    var bytes = EffectWave(turningOn);
                    var stream = new MemoryStream(bytes, false);
                    effect = new System.Media.SoundPlayer(stream);
                    effect.Load();
                    if (turningOn) enabled = effect;
                    else click = effect;
                }
                effect.Play();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Writes a mono 16-bit PCM WAV at 48 kHz in memory: a 44-byte header, then samples. The
        /// enable tone is 0.15 s, so 7200 samples, 14400 data bytes and a RIFF size of 14436; the
        /// click is 4800 samples.
        /// </summary>
        static byte[] EffectWave(bool enabled)
        {
            const int rate = 48000;
            int count = (int)(rate * (enabled ? 0.15 : 0.1));
            using var memory = new MemoryStream();
            using (var writer = new BinaryWriter(memory))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + count * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(rate);
                // Byte rate is rate × 2 because each mono 16-bit frame is 2 bytes, which is also
                // the block align below.
                writer.Write(rate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(count * 2);
                for (int index = 0; index < count; index++)
                {
                    double time = index / (double)rate;
                    // The enable tone is a steady 523.25 Hz sine; the click adds a sine sweeping
                    // from 1200 to 800 Hz and a triangle from 600 to 400 Hz that starts at 10 ms.
                    double sample = enabled
                        ? Tone(time, 0, .15, .15, 523.25, 523.25, .1, false)
                        : Tone(time, 0, .03, .06, 1200, 800, .06, false) + Tone(time, .01, .07, .1, 600, 400, .04, true);
                    // Clamping to [-1, 1] before scaling keeps the summed tones within short
                    // range.
                    writer.Write((short)Math.Round(Math.Max(-1, Math.Min(1, sample)) * short.MaxValue));
                }
                writer.Flush();
                return memory.ToArray();
            }
        }
        /// <summary>
        /// Returns one sample of a tone sounding in [start, end): its frequency moves exponentially
        /// from "from" to "to" until rampEnd and then holds at "to", while its amplitude decays
        /// exponentially.
        /// </summary>
        static double Tone(double time, double start, double rampEnd, double end, double from, double to, double gain, bool triangle)
        {
            if (time < start || time >= end) return 0;
            double local = time - start;
            double ramp = rampEnd - start;
            // Exponential frequency sweep: sweepRate is the log-rate at which frequency moves from
            // "from" to "to" over the ramp; equal frequencies give 0 and a constant tone.
            double sweepRate = from == to ? 0 : Math.Log(to / from) / ramp;
            // Phase is the integral of frequency: from·(e^(k·t)−1)/k during the ramp, then it
            // grows linearly at "to". A sweep from 1200 to 800 Hz over 0.03 s gives k =
            // ln(2/3)/0.03 ≈ −13.5.
            double phase = 2 * Math.PI * (sweepRate == 0
                ? from * local
                : from * (Math.Exp(sweepRate * Math.Min(local, ramp)) - 1) / sweepRate + to * Math.Max(0, local - ramp));
            // 2/π·asin(sin(phase)) turns the same phase into a triangle wave in [-1, 1].
            double wave = triangle ? 2 / Math.PI * Math.Asin(Math.Sin(phase)) : Math.Sin(phase);
            // Envelope: at local 0 the factor is 1, giving gain; at local = end − start it is
            // 0.001/gain, so the amplitude ends at 0.001.
            return wave * gain * Math.Exp(Math.Log(0.001 / gain) * local / (end - start));
        }
        /// <summary>
        /// Floors to whole seconds, with negatives shown as 0: 125.7 gives "2:05", and minutes do
        /// not wrap, so 3725 gives "62:05".
        /// </summary>
        static string Clock(double seconds)
        {
            int total = (int)Math.Max(0, Math.Floor(seconds));
            return (total / 60).ToString(string.Empty, System.Globalization.CultureInfo.InvariantCulture) + ":" + (total % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }
        void Render()
        {
            // Tooltip, automation name, glyph and row states are redrawn on every call. The "all"
            // row reads on when both channels are on, mixed when one is, and off when neither is.
            button!.ToolTip = T("audioTitle");
            AutomationProperties.SetName(button, T("audioTitle"));
            glyph!.Text = bgm || sfx ? "\uF028" : "\uF6A9";
            foreach (var item in states) item.Value.Text = T(item.Key == "all" ? bgm && sfx ? "audioOn" : bgm || sfx ? "audioMixed" : "audioOff" : (item.Key == "bgm" ? bgm : sfx) ? "audioOn" : "audioOff");
            // Before the menu exists, only the button is updated.
            if (status is null) return;
            // Status takes the first case that matches: music off, failed, before interaction,
            // loading, playing, and otherwise ready.
            status.Text = T(!bgm ? "audioMusicOff" : failed ? "audioUnavailable" : !interacted ? "audioBeforeInteraction" : loading ? "audioLoading" : ready ? "audioPlaying" : "audioReady");
            // While updating is true, setting slider values does not run their handlers, so
            // rendering never seeks or saves.
            updating = true;
            try
            {
                seek!.IsEnabled = ready && duration > 0;
                // A Maximum of at least 1 gives the slider a range before the duration is known.
                seek.Maximum = Math.Max(1, duration);
                seek.Value = Math.Min(seek.Maximum, Math.Max(0, position));
                elapsed!.Text = Clock(position) + " / " + Clock(duration);
                volumeSlider!.Value = volume;
            }
            finally { updating = false; }
        }
        /// <summary>
        /// Text that is empty or over 1024 characters, invalid JSON, a missing or mistyped
        /// property, a schema other than 1, volume outside 0–100, or a position that is not finite
        /// or outside [0, 86400) leaves the settings unchanged and hasPreferences false.
        /// </summary>
        void Load()
        {
            try
            {
                string text = ReadPreferences();
                if (text.Length == 0 || text.Length > 1024) return;
                using var document = System.Text.Json.JsonDocument.Parse(text);
                var root = document.RootElement;
                if (root.GetProperty("schema").GetInt32() != 1) return;
                bool music = root.GetProperty("bgm").GetBoolean();
                bool effects = root.GetProperty("sfx").GetBoolean();
                int level = root.GetProperty("volume").GetInt32();
                double start = root.GetProperty("position").GetDouble();
                if (level < 0 || level > 100 || !double.IsFinite(start) || start < 0 || start >= 86400) return;
                bgm = music;
                sfx = effects;
                volume = level;
                position = start;
                hasPreferences = true;
            }
            catch (Exception) { }
        }
        void Save()
        {
            // Only IO and access errors are swallowed, so a disk that cannot be written does not
            // interrupt the menu.
            try { WritePreferences(System.Text.Json.JsonSerializer.Serialize(new { schema = 1, bgm, sfx, volume, position })); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Runs only once. The final save happens only if the user interacted, and stopped is set
        /// before the player closes, so later player events, Apply and Toggle do nothing.
        /// </summary>
        public void Dispose()
        {
            if (stopped) return;
            if (interacted) Save();
            stopped = true;
            timer.Stop();
            if (popup is not null) popup.IsOpen = false;
            if (player is not null) player.Close();
            click?.Dispose();
            enabled?.Dispose();
            if (model is not null) model.PropertyChanged -= OnModelChanged;
            // A new delegate for the same method and target equals the one added, so this removes
            // the registered handler.
            owner.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnAction));
            owner.PreviewKeyDown -= OnKey;
            owner.StateChanged -= OnState;
        }
    }
}
