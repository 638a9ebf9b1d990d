/*
 * Lets an optional migration assembly ask the user whether to continue with an existing client
 * path, answered through an overlay inside the installer window. Attach finds that assembly's
 * static delegate property by reflection and assigns a delegate that runs Show on the window's
 * dispatcher. Show adds the overlay to the given root grid and disables the grid's other children.
 * It then pumps a nested dispatcher frame until Continue, Cancel or window closing ends it. The
 * finally block always removes the overlay and restores the children.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TallaLor.Installer;

internal static class MigrationDisclosure
{
    internal static void Attach(Window window, Grid root)
    {
        // Passing false makes a missing migration assembly or type return null instead of
        // throwing, so nothing is hooked.
        var contractType = Type.GetType("TallaLor.Installer.Migration.MigrationEntry, TallaLor.Installer.Migration", false);
        if (contractType == null)
        {
            return;
        }

        var property = contractType.GetProperty(
            "ConfirmExistingClient",
            BindingFlags.Public | BindingFlags.Static);
        // A property that exists with a different shape is treated as an incompatible contract and
        // fails loudly instead of being skipped.
        if (property == null || property.PropertyType != typeof(Func<string, bool>))
        {
            throw new InvalidOperationException("The existing-client confirmation contract changed.");
        }

        // Invoke marshals onto the UI thread and blocks the caller until Show returns. Once
        // dispatcher shutdown has begun, the delegate answers false without showing anything.
        Func<string, bool> confirm = path =>
            !window.Dispatcher.HasShutdownStarted
            && window.Dispatcher.Invoke(() => Show(window, root, path));
        property.SetValue(null, confirm);
        window.Closed += (sender, args) =>
        {
            // The property is cleared only if it still holds this delegate, so a later assignment
            // by someone else is left in place.
            if (ReferenceEquals(property.GetValue(null), confirm))
            {
                property.SetValue(null, null);
            }
        };
    }

    internal static bool Show(Window window, Grid root, string path)
    {
        // If the data context has no string SelectedCulture, selected is null and is passed on as
        // is.
        var selected = window.DataContext.GetType().GetProperty("SelectedCulture")
            ?.GetValue(window.DataContext) as string;
        var text = LanguageCatalog.Resources(selected);

        // Dialogs are siblings in the existing root grid; no new child window, page, or installer state.
        var scrim = new Border
        {
            Name = "TallaLorMigrationConfirmation",
            Padding = new Thickness(28),
        };
        scrim.SetResourceReference(Border.BackgroundProperty, "TallaLor.Scrim");
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18),
            VerticalAlignment = VerticalAlignment.Center,
        };
        card.SetResourceReference(Border.BackgroundProperty, "TallaLor.Panel");
        card.SetResourceReference(Border.BorderBrushProperty, "TallaLor.Border");
        var stack = new StackPanel();
        foreach (var key in new[] { "migrationTitle", "migrationDescription" })
        {
            var paragraph = new TextBlock
            {
                Text = text[key],
                TextWrapping = TextWrapping.Wrap,
                FontSize = key == "migrationTitle" ? 17 : 13,
                Margin = new Thickness(0, 0, 0, 14),
            };
            if (key == "migrationTitle")
            {
                paragraph.FontWeight = System.Windows.FontWeights.Bold;
            }
            paragraph.SetResourceReference(TextBlock.ForegroundProperty, "TallaLor.Text");
            stack.Children.Add(paragraph);
        }
        // Long paths are cut with an ellipsis, and the tooltip keeps the full text readable.
        var pathText = new TextBlock
        {
            Text = path,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = path,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 16),
        };
        pathText.SetResourceReference(TextBlock.ForegroundProperty, "TallaLor.Muted");
        stack.Children.Add(pathText);

        var actions = new Grid();
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        var continueButton = new Button
        {
            Name = "TallaLorMigrationContinue",
            Content = text["migrationContinue"],
            MinHeight = 36,
            Margin = new Thickness(0, 0, 5, 0),
        };
        var cancelButton = new Button
        {
            Name = "TallaLorMigrationCancel",
            Content = text["cancel"],
            MinHeight = 36,
            Margin = new Thickness(5, 0, 0, 0),
        };
        foreach (var button in new[] { continueButton, cancelButton })
        {
            // Reuse the installer's token-driven template; no dialog-local colors.
            button.SetResourceReference(Control.TemplateProperty, "TallaLor.ButtonTemplate");
            button.SetResourceReference(Control.BackgroundProperty, "TallaLor.Soft");
            button.SetResourceReference(Control.ForegroundProperty, "TallaLor.Text");
            // Screen readers get the same localized label that the button shows.
            AutomationProperties.SetName(button, Convert.ToString(button.Content));
            actions.Children.Add(button);
        }
        // Continue stays in column 0 by default.
        Grid.SetColumn(cancelButton, 1);
        stack.Children.Add(actions);
        card.Child = stack;
        scrim.Child = card;
        // The maximum z-index keeps the scrim drawn above every sibling in the grid.
        Panel.SetZIndex(scrim, int.MaxValue);

        // SetCurrentValue disables the children without replacing any bindings. The recorded flags
        // let children that were already disabled stay disabled afterwards.
        var restored = new List<Tuple<UIElement, bool>>();
        foreach (UIElement child in root.Children)
        {
            restored.Add(Tuple.Create(child, child.IsEnabled));
            child.SetCurrentValue(UIElement.IsEnabledProperty, false);
        }

        var result = false;
        // PushFrame runs a nested message loop that keeps the UI responsive until Continue is set
        // false. This lets Show return the answer synchronously.
        var frame = new DispatcherFrame();
        continueButton.Click += (sender, args) =>
        {
            result = true;
            frame.Continue = false;
        };
        cancelButton.Click += (sender, args) => frame.Continue = false;
        // Closing does not cancel the close. It only ends the frame with a false answer.
        CancelEventHandler closing = (sender, args) =>
        {
            result = false;
            frame.Continue = false;
        };
        window.Closing += closing;
        root.Children.Add(scrim);
        // Initial focus on Cancel means a stray Enter or Space declines rather than proceeds.
        cancelButton.Focus();
        try
        {
            Dispatcher.PushFrame(frame);
            return result;
        }
        finally
        {
            window.Closing -= closing;
            root.Children.Remove(scrim);
            foreach (var entry in restored)
            {
                entry.Item1.SetCurrentValue(UIElement.IsEnabledProperty, entry.Item2);
            }
        }
    }
}
