/*
 * Applies a light or dark color theme to an installer window and to its runtime-prerequisite
 * dialogs, and adds a header button that switches between the two modes. Each themed window gets
 * one InstallerAppearance, kept in a weak table so that dialogs can find their owner's instance.
 * Refresh fills a shared palette dictionary with brushes for the current mode. ApplySurface walks
 * the logical tree and points element properties at palette keys through dynamic resource
 * references, so later palette updates repaint the tree without walking it again. The chosen mode
 * is saved to a small file under the user's application-data folder and read back on construction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Shapes = System.Windows.Shapes;

namespace TallaLor.Installer;

internal sealed class InstallerAppearance {
    internal const string LightBackground = "#e8eef5";
    internal const string LightSurface = "#f8fbfd";
    internal const string LightSoft = "#ecf4fa";
    internal const string LightText = "#16263a";
    internal const string LightMuted = "#667a8e";
    internal const string LightAccent = "#1678b5";
    internal const string LightBorder = "#b8cfdf";
    internal const string LightActionStart = "#8de3fb";
    internal const string LightActionEnd = "#40b9df";
    internal const string LightActionHover = "#b5efff";
    internal const string LightActionInk = "#082e40";
    internal const string LightActionBorder = "#3199ba";
    /// <summary>
    /// Keyed weakly by window, so an entry does not keep a closed window alive; For returns null
    /// for windows that were never themed.
    /// </summary>
    static readonly ConditionalWeakTable<Window, InstallerAppearance> instances = new();
    /// <summary>
    /// Replaceable delegate. A missing file gives an empty string, and so does a file longer than
    /// 16 bytes, which is never read; the caller then treats either as no saved choice.
    /// </summary>
    internal static Func<string> ReadPreferences = () => {
        string path = PreferencePath;
        return File.Exists(path) && new FileInfo(path).Length <= 16 ? File.ReadAllText(path).Trim() : "";
    };
    /// <summary>
    /// Replaceable delegate; it creates the folder first, because the write goes through
    /// InstallerDesign.AtomicWrite into that folder.
    /// </summary>
    internal static Action<string> WritePreferences = value => {
        string path = PreferencePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        InstallerDesign.AtomicWrite(path, Encoding.UTF8.GetBytes(value));
    };
    static string PreferencePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Age of Ymir Installer", "color-mode.txt");
    /// <summary>
    /// Any mode other than exactly "light", including an unexpected design value, renders as dark.
    /// </summary>
    internal bool Light => Mode == "light";
    internal string Mode {
        get {
            // A saved choice counts only while the design allows choosing; otherwise the design's
            // color_mode text decides, even if a file holds a different value.
            if (!InstallerDesign.Current.Flag("allow_color_mode_choice") || savedMode == null)
                return InstallerDesign.Current.Text("color_mode");
            return savedMode;
        }
    }
    internal ResourceDictionary Palette => palette;
    internal static InstallerAppearance? For(Window window) =>
        instances.TryGetValue(window, out InstallerAppearance? appearance) ? appearance : null;
    internal static bool IsLight(Window window) => For(window)?.Light ?? false;
    internal static Brush Brush(string color) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    /// <summary>
    /// Depth-first, parent before children, over the logical tree only, so elements that exist only
    /// inside control templates are not visited.
    /// </summary>
    internal static IEnumerable<DependencyObject> Nodes(DependencyObject parent) {
        yield return parent;
        foreach (object? child in LogicalTreeHelper.GetChildren(parent))
            if (child is DependencyObject d)
                foreach (DependencyObject nested in Nodes(d)) yield return nested;
    }
    /// <summary>
    /// Starts at the node itself, so the branding canvas and everything beneath it are excluded
    /// from theming.
    /// </summary>
    static bool IsArtwork(DependencyObject node) {
        for (DependencyObject? current = node; current != null;
             current = LogicalTreeHelper.GetParent(current))
            if (current is Canvas { Name: "TallaLorBranding" }) return true;
        return false;
    }
    /// <summary>
    /// Starts at the parent, so a button's own node does not count as its parent button.
    /// </summary>
    static Button? ParentButton(DependencyObject node) {
        for (DependencyObject? cur = LogicalTreeHelper.GetParent(node); cur != null;
             cur = LogicalTreeHelper.GetParent(cur))
            if (cur is Button b) return b;
        return null;
    }
    /// <summary>
    /// Uses a dynamic resource reference, so replacing a "TallaLor." entry in the palette repaints
    /// every element that points at it.
    /// </summary>
    static void Resource(FrameworkElement element, DependencyProperty property, string key) =>
        element.SetResourceReference(property, "TallaLor." + key);
    readonly Window window;
    readonly Grid root;
    readonly ResourceDictionary palette;
    readonly Border[] statusCards;
    readonly Button toggle;
    readonly TextBlock glyph;
    readonly HashSet<Button> actions = new();
    readonly HashSet<Button> headers = new();
    string? savedMode;

    internal InstallerAppearance(Window window, Grid root) {
        this.window = window;
        this.root = root;
        try {
            // Only "light" or "dark" are accepted; unreadable or unexpected content leaves
            // savedMode null and falls back to the design mode.
            string preference = ReadPreferences();
            if (preference is "light" or "dark")
                savedMode = preference;
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        using Stream resourceStream = typeof(InstallerAppearance).Assembly
            .GetManifestResourceStream("TallaLor.Installer.Appearance.xaml")!;
        palette = (ResourceDictionary)XamlReader.Load(resourceStream);
        // Merged before any resource references are set, so the "TallaLor." keys resolve from the
        // start.
        window.Resources.MergedDictionaries.Add(palette);
        glyph = Branding.Symbol("\uF185", 17);
        glyph.Margin = new Thickness(0);
        toggle = new Button { Name = "TallaLorAppearanceToggle", Tag = this,
            Width = 34, Height = 36, Content = glyph, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Cursor = Cursors.Hand,
            Template = (ControlTemplate)palette["TallaLor.HeaderTemplate"] };
        AutomationProperties.SetAutomationId(toggle, "installer-appearance");
        // A transparent overlay canvas added to the root grid places the toggle at a fixed point,
        // 265 by 2, without changing the existing layout.
        var controls = new Canvas { Width = 404, Height = 632 };
        Canvas.SetLeft(toggle, 265);
        Canvas.SetTop(toggle, 2);
        controls.Children.Add(toggle);
        root.Children.Add(controls);
        toggle.Click += (_, _) => Select(Light ? "dark" : "light");
        if (window.DataContext is INotifyPropertyChanged model) {
            // Language and busy state come from the view model, so both the toggle text and the
            // status-card backgrounds are recomputed on any property change.
            PropertyChangedEventHandler changed = (_, _) => { UpdateLabel(); UpdateStatus(); };
            model.PropertyChanged += changed;
            // Unhooked on close so that the model does not keep this instance reachable.
            window.Closed += (_, _) => model.PropertyChanged -= changed;
        }
        // Registered before Refresh, so that dialogs loading later can find this instance through
        // their owner.
        instances.Add(window, this);
        // Status cards are the borders whose style reacts to a "State" binding; they are collected
        // once, before Refresh, because UpdateStatus iterates this array.
        statusCards = Nodes(root).OfType<Border>().Where(
            b => b.Style?.Triggers.OfType<DataTrigger>().Any(t =>
                ((t.Binding as Binding)?.Path?.Path) == "State") ?? false).ToArray();
        // The glyph follows the toggle's foreground, so it takes the header ink set in
        // StyleButton.
        glyph.SetBinding(TextBlock.ForegroundProperty,
            new Binding("Foreground") { Source = toggle });
        Refresh();
    }
    static InstallerAppearance() {
        // A class handler fires for every window that loads, so prerequisite dialogs opened after
        // construction are themed from their owner's palette.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => {
                if (sender is Window dialog
                    && dialog.GetType().FullName == "TallaLor.Engine.Installer.RuntimePrerequisiteWindow")
                    For(dialog.Owner)?.ApplyDialog(dialog);
            }));
    }
    internal void Select(string mode) {
        // Ignored when the design forbids choosing, or for any value other than "light" or "dark".
        if (!InstallerDesign.Current.Flag("allow_color_mode_choice")
            || mode is not ("light" or "dark")) return;
        savedMode = mode;
        // A failed save is swallowed: the choice still applies for this session but is not
        // remembered.
        try { WritePreferences(mode); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        Branding.Refresh(window);
    }
    /// <summary>
    /// Reads SelectedCulture from the data context by reflection, so the data context must expose a
    /// string property of that name.
    /// </summary>
    string T(string key) => LanguageCatalog.Resources(
        (string)window.DataContext.GetType().GetProperty("SelectedCulture")!.GetValue(window.DataContext)!
    )[key];
    void UpdateLabel() {
        // The label names the mode the toggle would switch to: "darkMode" while light is showing.
        string label = T(Light ? "darkMode" : "lightMode");
        glyph.Text = Light ? "\uF186" : "\uF185";
        // When the design forbids choosing, the toggle stays visible but disabled, and its tooltip,
        // shown on the disabled toggle too, explains that the theme is managed.
        toggle.IsEnabled = InstallerDesign.Current.Flag("allow_color_mode_choice");
        toggle.ToolTip = toggle.IsEnabled ? label : T("themeManaged");
        ToolTipService.SetShowOnDisabled(toggle, true);
        AutomationProperties.SetName(toggle, label);
    }
    internal void Refresh() {
        InstallerDesign design = InstallerDesign.Current;
        string accent = design.Text(Light ? "light_accent_color" : "accent_color");
        SetBrush("Text", design.Text(Light ? "light_text_color" : "text_color"));
        SetBrush("Panel", design.Text(Light ? "light_panel_color" : "panel_color"),
            Convert.ToDouble(design.Number("panel_opacity")) / 100);
        SetBrush("Background", Light ? LightBackground : "#101010");
        SetBrush("Soft", Light ? LightSoft : "#202020");
        SetBrush("Muted", Light ? LightMuted : "#beb8ad");
        SetBrush("Accent", accent);
        SetBrush("Border", Light ? LightBorder : "#494236");
        SetBrush("Track", Light ? "#dfeaf3" : "#262626");
        SetBrush("Thumb", Light ? "#7d9fb7" : "#92794e");
        SetBrush("Hover", Light ? "#dfedf7" : "#49371f");
        SetBrush("Pressed", Light ? "#c9e2f1" : "#664a23");
        SetBrush("Scrim", Light ? "#80e8eef5" : "#80181510");
        SetBrush("Error", Light ? "#b42b20" : "#ff9b8f");
        SetBrush("ActionInk", Light ? LightActionInk : "#211707");
        SetBrush("ActionBorder", Light ? LightActionBorder : "#020202");
        SetBrush("DisabledInk", Light ? LightMuted : "#242424");
        // In dark mode, an accent of exactly "#f3c147" gets a three-stop gradient; any other
        // accent gets a flat two-stop gradient of that accent. Light mode always uses the fixed
        // light colors.
        palette["TallaLor.Action"] = Light ? Gradient(LightActionStart, LightActionEnd)
            : design.Text("accent_color") == "#f3c147"
                ? Gradient("#e5af3d", "#df9502", "#e8ab02")
                : Gradient(accent, accent);
        palette["TallaLor.ActionHover"] = Light ? Gradient(LightActionHover, LightActionStart)
            : design.Text("accent_color") == "#f3c147"
                ? Gradient("#ffe29b", "#ffd15c", "#ffdc5d")
                : Gradient(accent, accent);
        palette["TallaLor.ActionDisabled"] = Light ? Gradient("#dfeaf3", "#c5d6e4")
            : Gradient("#979797", "#787878", "#808080");
        // Runs on every refresh, so title and font follow the current design.
        window.Title = design.Text("window_title");
        window.FontFamily = new FontFamily(design.Text("body_font"));
        // Each Refresh re-applies the whole surface, because new elements may have appeared and
        // control templates are set directly rather than by reference.
        ApplySurface(root);
        foreach (string name in new[] { "LanguagePanel", "LocationPanel" })
            if (window.FindName(name) is Panel panel)
                Resource(panel, Panel.BackgroundProperty, "Scrim");
        // Only rectangles that are direct children of the root are affected.
        foreach (Shapes.Rectangle shade in root.Children.OfType<Shapes.Rectangle>()) {
            var start = (Color)ColorConverter.ConvertFromString(
                Light ? "#d9e8eef5" : "#c018140f");
            // Same tint with zero alpha; at angle 90 the gradient runs from transparent at the top
            // to the tint at the bottom.
            var end = start; end.A = 0;
            shade.Fill = new LinearGradientBrush(end, start, 90);
        }
        // Dialogs that are already open are re-themed here, because their Loaded event has already
        // fired.
        foreach (Window dialog in window.OwnedWindows)
            if (dialog.GetType().FullName == "TallaLor.Engine.Installer.RuntimePrerequisiteWindow")
                ApplyDialog(dialog);
        UpdateLabel();
        UpdateStatus();
    }
    void UpdateStatus() {
        // Reads Busy by reflection, so the data context must expose a bool property of that name.
        // While busy, the cards lose their panel fill.
        bool busy = (bool)window.DataContext.GetType().GetProperty("Busy")!.GetValue(window.DataContext)!;
        foreach (Border border in statusCards) {
            if (busy) border.Background = Brushes.Transparent;
            else Resource(border, Border.BackgroundProperty, "Panel");
        }
    }
    internal void ApplyDialog(Window dialog) {
        // The check keeps repeated Loaded and Refresh calls from merging the same dictionary
        // twice.
        if (!dialog.Resources.MergedDictionaries.Contains(palette))
            dialog.Resources.MergedDictionaries.Add(palette);
        Resource(dialog, Control.BackgroundProperty, "Background");
        Resource(dialog, Control.ForegroundProperty, "Text");
        ApplySurface(dialog.Content as DependencyObject);
    }
    internal void ApplySurface(DependencyObject? surface) {
        if (surface == null) return;
        // Walks a snapshot of the tree, so styling changes made inside the loop do not affect the
        // walk.
        foreach (DependencyObject node in Nodes(surface).Where(n => !IsArtwork(n)).ToArray()) {
            if (node is Control control) Resource(control, Control.ForegroundProperty, "Text");
            if (node is TextBlock text) {
                Button? parent = ParentButton(text);
                // Text inside a button takes the button's foreground, so it follows action and
                // header ink instead of the general text color.
                if (parent != null)
                    text.SetBinding(TextBlock.ForegroundProperty,
                        new Binding("Foreground") { Source = parent });
                else {
                    // The binding path picks the color: for example, text bound to "ErrorText"
                    // turns red-toned, "Detail" turns muted, and unbound text uses Text.
                    string? source = BindingOperations.GetBinding(text, TextBlock.TextProperty)?.Path?.Path;
                    Resource(text, TextBlock.ForegroundProperty,
                        source == "ErrorText" ? "Error"
                        : source is "SpeedText" or "Destination" or "Detail" ? "Muted"
                        : source == "PercentText" ? "Accent"
                        : "Text");
                }
            }
            // Borders with a fully transparent or non-solid background are left as they are; only
            // visibly filled ones become panels.
            if (node is Border border && border.Background is SolidColorBrush backgroundBrush
                && backgroundBrush.Color.A > 0) {
                Resource(border, Border.BackgroundProperty, "Panel");
                Resource(border, Border.BorderBrushProperty, "Border");
            }
            if (node is Grid grid && grid.Background is SolidColorBrush panelBrush && panelBrush.Color.A > 0)
                Resource(grid, Panel.BackgroundProperty,
                    grid.Name == "TallaLorBackgroundPanel" ? "Scrim" : "Background");
            // Button comes first in the chain; CheckBox is not a Button, so it still reaches its
            // own branch.
            if (node is Button button) StyleButton(button);
            else if (node is TextBox box) {
                Resource(box, Control.BackgroundProperty, "Soft");
                Resource(box, Control.BorderBrushProperty, "Border");
                Resource(box, TextBoxBase.CaretBrushProperty, "Accent");
                Resource(box, TextBoxBase.SelectionBrushProperty, "Accent");
            } else if (node is ListBox list)
                list.ItemContainerStyle = (Style)palette["TallaLor.LanguageChoice"];
            else if (node is CheckBox check) {
                check.Template = (ControlTemplate)palette["TallaLor.CheckTemplate"];
                check.ContentTemplate = (DataTemplate)palette["TallaLor.CheckContent"];
            } else if (node is ProgressBar progress) {
                Resource(progress, Control.ForegroundProperty, "Accent");
                Resource(progress, Control.BackgroundProperty, "Track");
            } else if (node is Slider slider)
                slider.Template = (ControlTemplate)palette["TallaLor.SliderTemplate"];
            else if (node is Shapes.Path strokePath && strokePath.Stroke != null)
                Resource(strokePath, Shapes.Shape.StrokeProperty, "Text");
        }
    }
    void StyleButton(Button button) {
        string? command = BindingOperations
            .GetBinding(button, ButtonBase.CommandProperty)?.Path?.Path;
        // Action status wins over header status, because templateKey checks action first.
        bool action = command is "PrimaryCommand" or "OpenGameCommand";
        string? tooltip = BindingOperations.GetBinding(button,
            ToolTipService.ToolTipProperty)?.Path?.Path;
        // "[minimize]" and "[close]" are indexer binding paths on the tooltip; an icon-only button
        // with a tooltip also counts as a header button.
        bool header = tooltip is "[minimize]" or "[close]" || button == toggle
            || button.Name == "TallaLorSoundControls" || button.Name == "TallaLorBackgrounds"
            || (button.ToolTip != null && button.Content is Shapes.Path);
        string templateKey = action ? "TallaLor.ActionTemplate"
            : header ? "TallaLor.HeaderTemplate" : "TallaLor.ButtonTemplate";
        button.Template = (ControlTemplate)palette[templateKey];
        if (action) {
            Resource(button, Control.ForegroundProperty,
                button.IsEnabled ? "ActionInk" : "DisabledInk");
            Resource(button, Control.BackgroundProperty, "Action");
            Resource(button, Control.BorderBrushProperty, "ActionBorder");
            // The set ensures the handlers are attached once per button, even though Refresh
            // restyles the same buttons again.
            if (actions.Add(button)) {
                button.MouseEnter += (_, _) => Shine(button);
                button.IsKeyboardFocusWithinChanged += (_, _) => {
                    if (button.IsKeyboardFocusWithin) Shine(button);
                };
                button.IsEnabledChanged += (_, _) => {
                    Resource(button, Control.ForegroundProperty,
                        button.IsEnabled ? "ActionInk" : "DisabledInk");
                    if (!button.IsEnabled) StopShine(button);
                };
            }
        } else {
            if (!header) {
                Resource(button, Control.BackgroundProperty, "Soft");
                Resource(button, Control.BorderBrushProperty, "Border");
            } else if (headers.Add(button)) {
                // Header ink turns to the accent only while the button is enabled and hovered or
                // focused; otherwise it uses Text.
                void SyncHeaderInk() => Resource(button, Control.ForegroundProperty,
                    button.IsEnabled && (button.IsMouseOver || button.IsKeyboardFocusWithin)
                        ? "Accent" : "Text");
                button.MouseEnter += (_, _) => SyncHeaderInk();
                button.MouseLeave += (_, _) => SyncHeaderInk();
                button.IsKeyboardFocusWithinChanged += (_, _) => SyncHeaderInk();
                button.IsEnabledChanged += (_, _) => SyncHeaderInk();
            }
            // Clears any effect for non-action buttons; action buttons keep theirs.
            button.Effect = null;
        }
    }
    static void StopShine(Button button) {
        // Buttons whose template lacks a ShineOffset transform are left alone.
        if (button.Template.FindName("ShineOffset", button)
            is TranslateTransform offset) {
            // Passing null removes the running animation before the resting position is set;
            // without it, the animated value would hide the assignment.
            offset.BeginAnimation(TranslateTransform.XProperty, null);
            offset.X = -1.4;
        }
    }
    static void Shine(Button button) {
        // Disabled buttons, and systems with client-area animation turned off, get the resting
        // position instead of a sweep.
        if (!button.IsEnabled || !SystemParameters.ClientAreaAnimation) {
            StopShine(button);
            return;
        }
        if (button.Template.FindName("ShineOffset", button)
            is TranslateTransform offset) {
            // With FillBehavior.Stop, the offset drops back to its non-animated value, such as the
            // -1.4 resting point, once the 600 ms sweep ends.
            var animation = new DoubleAnimationUsingKeyFrames {
                Duration = TimeSpan.FromMilliseconds(600),
                FillBehavior = FillBehavior.Stop
            };
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(-1.4,
                KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // Eases from -1.4 to 1.5 using a fast-start spline, so most of the travel happens
            // early in the 600 ms.
            animation.KeyFrames.Add(new SplineDoubleKeyFrame(1.5,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600)),
                new KeySpline(0.2, 0.7, 0.2, 1)));
            offset.BeginAnimation(TranslateTransform.XProperty, animation);
        }
    }
    void SetBrush(string key, string value, double opacity = 1) {
        // A new brush on every call, so replacing the palette entry triggers the dynamic
        // references.
        var brush = Brush(value);
        brush.Opacity = opacity;
        palette["TallaLor." + key] = brush;
    }
    LinearGradientBrush Gradient(params string[] colors) {
        // Light gradients run diagonally from top-left to bottom-right; dark gradients run
        // straight down.
        var result = new LinearGradientBrush {
            StartPoint = new Point(0, 0), EndPoint = new Point(Light ? 1 : 0, 1)
        };
        // Stops are spaced evenly: three colors sit at 0, 0.5 and 1, and two colors at 0 and 1.
        for (int i = 0; i < colors.Length; i++)
            result.GradientStops.Add(new GradientStop(
                (Color)ColorConverter.ConvertFromString(colors[i]),
                (double)i / (colors.Length - 1)));
        return result;
    }
}
