/*
 * Code-behind for the installer window: it binds the window to an InstallerViewModel and handles
 * the folder picker, dragging, minimize and close. It also toggles two settings overlays, language
 * and location, which disable the main surface while open. Closing a panel returns focus to the
 * button that opened it and saves preferences, ignoring I/O and access errors. A window close is
 * cancelled once so the model can pause and save first, after which the flag is set and a deferred
 * close is requested.
 */
using TallaLor.Engine.Desktop;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace TallaLor.Engine.Installer;

public partial class MainWindow
{
    /// <summary>
    /// Set only after pause and save finish, so the next Closing event passes through instead of
    /// being cancelled again.
    /// </summary>
    private bool closing;

    public MainWindow(InstallerViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        // Branding runs after DataContext is set; App relies on this to seed the shortcut choice
        // before preview code overrides it.
        TallaLor.Installer.Branding.Apply(this);
    }

    private void Browse(object sender, RoutedEventArgs e)
    {
        // The dialog title reuses the model's localized "destination" string.
        var dialog = new Microsoft.Win32.OpenFolderDialog { Multiselect = false, Title = ((InstallerViewModel)DataContext)["destination"] };
        if (dialog.ShowDialog(this).GetValueOrDefault()) ((InstallerViewModel)DataContext).Destination = dialog.FolderName;
    }

    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        // Presses that start on a button are left to that button, so clicking minimize or close
        // does not start a drag.
        if (e.ChangedButton == MouseButton.Left && e.OriginalSource is not System.Windows.Controls.Primitives.ButtonBase)
        {
            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
                // The press was released before WPF entered its modal drag loop.
            }
        }
    }

    private void MinimizeWindow(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    private void ShowLanguage(object sender, RoutedEventArgs e) => ShowSettings("language");

    private void ShowLocation(object sender, RoutedEventArgs e) => ShowSettings("location");

    internal void ShowSettings(string panel)
    {
        // Disabling the main surface keeps input inside the open panel, and focus then moves to
        // that panel's first control.
        MainSurface.IsEnabled = false;
        LanguagePanel.Visibility = panel == "language" ? Visibility.Visible : Visibility.Collapsed;
        LocationPanel.Visibility = panel == "location" ? Visibility.Visible : Visibility.Collapsed;
        if (panel == "language") LanguageChoices.Focus();
        else DestinationBox.Focus();
    }

    private async void ClosePanels(object sender, RoutedEventArgs e)
    {
        HidePanels();
        // Disk and permission errors from saving are swallowed so they cannot escape this async
        // void handler.
        try { await ((InstallerViewModel)DataContext).SavePreferencesAsync(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>The one panel closer (close button, backdrop click, Escape).</summary>
    private void HidePanels()
    {
        // Read before collapsing, so focus can return to whichever button opened the panel.
        bool languageOpen = LanguagePanel.Visibility == Visibility.Visible;
        LanguagePanel.Visibility = LocationPanel.Visibility = Visibility.Collapsed;
        MainSurface.IsEnabled = true;
        if (languageOpen) LanguageButton.Focus();
        else LocationButton.Focus();
    }

    /// <summary>Mouse backdrop only: input inside the card bubbles here as well, so only an OriginalSource equal to the backdrop is an outside click.</summary>
    private void ClosePanelBackground(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource == sender) HidePanels();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && (LanguagePanel.Visibility == Visibility.Visible || LocationPanel.Visibility == Visibility.Visible))
        {
            HidePanels();
            e.Handled = true;
        }
    }

    private async void OnClosing(object sender, CancelEventArgs e)
    {
        if (closing) return;
        // This close is cancelled because an async void handler cannot make the window wait for
        // the pause and save that follow.
        e.Cancel = true;
        var model = (InstallerViewModel)DataContext;
        await model.PauseAsync();
        try { await model.SavePreferencesAsync(); }
        catch (Exception) { }
        closing = true;
        TallaLor.Installer.Compatibility.Runtime.CloseInstallerWindowDeferred(this);
    }
}
