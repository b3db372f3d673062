/*
 * Builds the calendar-image row of the plan form: a preview, buttons to choose and remove the
 * image, and a status line. Choosing an image shrinks it in the background and stores it in the
 * event's folder; the stored name is recorded in _neu and becomes Datei. Pruefen lets the form
 * hold off while that work is running, and Abschliessen must be called when the form ends, to
 * delete the images stored here that are no longer needed. Without an image folder, choosing is
 * disabled and Abschliessen does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Der Kalenderbildteil des Sendeplanformulars — Vorschau des gewählten Bildes,
/// Bildwahl und das unter der Kennung des Events abgelegte Kalenderbild.
/// </summary>
internal sealed class Kalenderbildteil
{
    private readonly Planformular _f;
    /// <summary>
    /// The event's own image folder, or null when no image folder was given.
    /// </summary>
    private readonly string? _ordner;
    /// <summary>
    /// The image name at the start; Abschliessen never deletes it.
    /// </summary>
    private readonly string _vorher;
    private readonly Border _vorschau;
    private readonly TextBlock _stand;
    /// <summary>
    /// The most recently started store task; Pruefen only looks at this one.
    /// </summary>
    private Task? _arbeit;

    /// <summary>Die gewählte Bilddatei (leer ohne Bild).</summary>
    public string Datei { get; private set; }

    /// <summary>Die von diesem Formular abgelegten Bilder.</summary>
    private readonly List<string> _neu = [];

    public StackPanel Zeile { get; } = new()
    {
        Orientation = Orientation.Horizontal,
    };

    public Kalenderbildteil(Planformular f, Window besitzer, Planevent ev, string? bilderordner)
    {
        _f = f;
        _ordner = bilderordner is null ? null : Eventbilder.Eventordner(bilderordner, ev.Kennung);
        // A null image becomes empty, and surrounding spaces are trimmed.
        _vorher = Datei = (ev.Bild ?? string.Empty).Trim();
        _vorschau = new Border
        {
            Width = 240,
            Height = 135,
            CornerRadius = (CornerRadius)besitzer.FindResource("SmallCorner"),
            Background = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        _stand = new TextBlock
        {
            Foreground = (Brush)besitzer.FindResource("MutedBrush"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 260,
        };

        Button waehlen = new()
        {
            Content = "Bild wählen …",
            Padding = new Thickness(10, 6, 10, 6),
            IsEnabled = _ordner is not null,
            ToolTip = "Das Bild des Events im Stream-Kalender der Webseite, in Discord und bei Stream-Fenstern "
                      + "ohne eigenes Thumbnail",
        };
        waehlen.Click += (_, _) => Waehlen();

        Button entfernen = new()
        {
            Content = "Entfernen",
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 6, 0, 0),
            ToolTip = "Kein Kalenderbild",
        };
        // Only clears the choice; the stored files are left until Abschliessen.
        entfernen.Click += (_, _) =>
        {
            Datei = string.Empty;
            Zeigen();
        };

        StackPanel aktionen = new()
        {
            Margin = new Thickness(12, 0, 0, 0),
            Children = { waehlen, entfernen },
        };

        _stand.Margin = new Thickness(0, 6, 0, 0);
        aktionen.Children.Add(_stand);

        Zeile.Children.Add(_vorschau);
        Zeile.Children.Add(aktionen);
        Zeigen();
    }

    private void Zeigen()
    {
        // Only the file-name part of Datei is used and looked for in the event folder, e.g.
        // "a/bild.jpg" becomes "bild.jpg" there.
        string? datei = _ordner is not null && Datei.Length > 0
            ? Path.Combine(_ordner, Path.GetFileName(Datei))
            : null;
        BitmapSource? bild = datei is null ? null : Rueckblickteil.Vorschaubild(datei, 480);

        // Clearing Child removes the "…" placeholder set by Waehlen.
        _vorschau.Child = null;
        _vorschau.Background = bild is not null
            ? new ImageBrush(bild) { Stretch = Stretch.UniformToFill }
            : Brushes.Black;
        // Empty without an image, an error text if the file cannot be read, otherwise the file
        // name.
        _stand.Text = Datei.Length == 0
            ? string.Empty
            : bild is null
                ? Sprache.T("Bild nicht lesbar: {0}", Datei)
                : Datei;
    }

    private void Waehlen()
    {
        if (_ordner is null)
            return;

        string endungen = string.Join(";", Eventbilder.Endungen.Select(e => "*" + e));
        OpenFileDialog dialog = new()
        {
            Title = Sprache.T("Kalenderbild wählen"),
            Filter = $"{Sprache.T("Bilder")} ({endungen})|{endungen}|{Sprache.T("Alle Dateien")}|*.*",
            InitialDirectory = Dateiordner.Start("eventbild"),
        };

        // If the dialog is cancelled, nothing changes.
        if (dialog.ShowDialog(_f.Fenster) != true)
            return;

        Dateiordner.Merken("eventbild", dialog.FileName);

        /*
         * Platzhalter, solange das Bild im Hintergrund verkleinert und abgelegt wird.
         */
        _vorschau.Child = new TextBlock
        {
            Text = "…",
            Foreground = Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Not awaited; the task is kept so that Pruefen can see whether it is still running.
        _arbeit = AblegenAsync(dialog.FileName, _ordner);
    }

    private async Task AblegenAsync(string datei, string ordner)
    {
        try
        {
            // The shrinking and storing run off the UI thread; after the await, execution
            // continues on the UI thread, so the UI elements may be touched again.
            string neu = await Task.Run(() => Rueckblickteil.Ablegen(datei, d =>
                Eventbilder.KalenderbildAblegen(d, ordner, null)));

            // Recorded in _neu before becoming Datei, so that Abschliessen can clean up every
            // stored draft.
            _neu.Add(neu);
            Datei = neu;
        }
        catch (Exception ex)
        {
            // On failure Datei keeps its previous value and the message goes into the form's hint
            // line.
            _f.Hinweis.Text = Sprache.T("Das Bild «{0}» liess sich nicht übernehmen: {1}", Path.GetFileName(datei), ex.Message);
        }

        // Runs on success and on failure, so the placeholder always goes away.
        Zeigen();
    }

    /// <summary>Ein Hinweis, solange noch ein Bild verkleinert wird; sonst null.</summary>
    public string? Pruefen()
        => _arbeit is null || _arbeit.IsCompleted
            ? null
            : Sprache.T("Die Bilder werden noch verkleinert — gleich noch einmal.");

    /// <summary>
    /// Räumt die abgelegten Entwürfe auf: beim Übernehmen bleibt die gewählte Datei;
    /// das zuvor gültige Bild bleibt immer.
    /// </summary>
    public void Abschliessen(bool uebernommen)
    {
        // Without a folder nothing was stored, so there is nothing to delete.
        if (_ordner is null)
            return;

        foreach (string n in _neu)
        {
            // Example: _neu holds a and b and Datei is b; when the form is applied, only a is
            // deleted; when it is not, both are deleted, unless one equals _vorher.
            if (uebernommen && string.Equals(n, Datei, StringComparison.OrdinalIgnoreCase))
                continue;

            /*
             * Nicht löschen, was schon zuvor unter dieser Kennung lag.
             */
            if (!string.Equals(n, _vorher, StringComparison.OrdinalIgnoreCase))
                Rueckblickteil.Loeschen(Path.Combine(_ordner, n));
        }
    }
}
