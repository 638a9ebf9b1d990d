/*
 * Runs a modal dialog over a view model: the model's Completed result becomes the DialogResult,
 * and a close attempted while the model is busy becomes a cancel request instead.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using TallaLor.Engine.Desktop;

namespace TallaLor.Engine.Installer;

public partial class RuntimePrerequisiteWindow : Window
{
    private readonly RuntimePrerequisiteViewModel model;
    /// <summary>
    /// Set by Finish so that OnClosing lets through the close caused by assigning DialogResult.
    /// </summary>
    private bool closing;

    public RuntimePrerequisiteWindow(RuntimePrerequisiteViewModel model)
    {
        this.model = model;
        InitializeComponent();
        DataContext = model;
        model.Completed += Finish;
        Loaded += (_, _) => InstallButton.Focus();
        Closed += (_, _) =>
        {
            model.Completed -= Finish;
            // The window disposes the model once closed, so the caller must not reuse it.
            model.Dispose();
        };
    }

    private void Finish(bool accepted)
    {
        closing = true;
        DialogResult = accepted;
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (closing || !model.Busy)
        {
            return;
        }

        // The close is refused whenever the model is busy, even when cancelling is not allowed.
        e.Cancel = true;
        if (model.CanCancel)
        {
            await model.CancelAsync();
        }
    }

    private async void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape)
        {
            e.Handled = true;
            await model.CancelAsync();
        }
    }
}
