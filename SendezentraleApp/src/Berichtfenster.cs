/*
 * Shows a list of result lines in a modal, read-only window styled with the application's shared
 * resources. It lays out a title, an introductory text, a scrollable text box and a close button,
 * then blocks until the window is closed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Sendezentrale.App;

/// <summary>
/// Öffnet Ergebnislisten in einem echten Fenster.
/// </summary>
public static class Berichtfenster
{
    /// <summary>
    /// With an owner the window centres over it and stays off the taskbar; without one it centres
    /// on the screen and gets its own taskbar entry.
    /// </summary>
    public static void Zeigen(string titel, string einleitung, IReadOnlyList<string> zeilen, Window? besitzer = null)
    {
        // FindResource throws if any of these keys is missing from the application resources, so
        // the window is never shown in that case.
        Brush textfarbe = (Brush)Application.Current.FindResource("TextBrush");
        Brush gedämpftFarbe = (Brush)Application.Current.FindResource("MutedBrush");
        var fenster = new Window
        {
            Title = titel,
            Width = 640,
            Height = 460,
            MinWidth = 480,
            MinHeight = 320,
            WindowStartupLocation = besitzer is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = besitzer,
            ShowInTaskbar = besitzer is null,
            Background = (Brush)Application.Current.FindResource("BgBrush"),
        };

        var inhalt = new DockPanel { Margin = new Thickness(20) };

        var überschrift = new TextBlock
        {
            Text = titel,
            Style = (Style)Application.Current.FindResource("Ueberschrift"),
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(überschrift, Dock.Top);
        inhalt.Children.Add(überschrift);

        var einführung = new TextBlock
        {
            Text = einleitung,
            Foreground = gedämpftFarbe,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };
        DockPanel.SetDock(einführung, Dock.Top);
        inhalt.Children.Add(einführung);

        // Being both default and cancel button, Enter and Escape each trigger Click and close the
        // window.
        var knopf = new Button
        {
            Content = "Weiter",
            Style = (Style)Application.Current.FindResource("Hauptknopf"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            IsDefault = true,
            IsCancel = true,
            Padding = new Thickness(20, 8, 20, 8),
        };
        knopf.Click += (_, _) => fenster.Close();
        DockPanel.SetDock(knopf, Dock.Bottom);
        inhalt.Children.Add(knopf);

        // The lines are joined into one text, so an empty list gives an empty box rather than an
        // error.
        var liste = new TextBox
        {
            Text = string.Join(Environment.NewLine, zeilen),
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Foreground = textfarbe,
        };
        // Added last, so the DockPanel fills the space left between the top and bottom children
        // with this box.
        inhalt.Children.Add(liste);

        fenster.Content = inhalt;
        // ShowDialog returns only after the window closes, making the call blocking for the
        // caller.
        fenster.ShowDialog();
    }
}
