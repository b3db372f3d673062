using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Sendezentrale.Hilfe;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Die Hilfe im Programm: links die Kapitel des <see cref="Hilfebuch"/>s mit Suche, rechts das
/// gewählte Kapitel mit seinen Abschnitten und Erklärvideos. Es gibt sie einmal; ein weiterer
/// Aufruf blättert im offenen Fenster.
/// </summary>
public sealed class Hilfefenster : Window
{
    /// <summary>Das offene Fenster, solange es offen ist.</summary>
    private static Hilfefenster? _offen;

    private readonly ListBox _kapitel = new() { Width = 230, Margin = new Thickness(0, 8, 16, 0) };
    private readonly TextBox _suche = new() { Width = 230, ToolTip = Sprache.T("Suchen — in Titeln und Texten aller Kapitel") };
    private readonly StackPanel _seite = new();
    private readonly ScrollViewer _blaetter;
    private readonly TextBlock _stand = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    /// <summary>Die Hilfe zur Seite <paramref name="schritt"/> (die Nummer am Streamfaden); ohne eigenes Kapitel das erste.</summary>
    public static void Zeigen(Window besitzer, int schritt)
    {
        var fenster = Oeffnen(besitzer);
        fenster.KapitelZeigen(Hilfebuch.FuerSchritt(schritt) ?? Hilfebuch.Kapitel.FirstOrDefault(), null);
    }

    /// <summary>Ein Abschnitt eines Kapitels — das Kapitel nach seiner Kennung, der Abschnitt nach seinem Titel.</summary>
    public static void ZeigenAbschnitt(Window besitzer, string kapitel, string abschnitt)
    {
        var fenster = Oeffnen(besitzer);
        fenster.KapitelZeigen(Hilfebuch.Finden(kapitel) ?? Hilfebuch.Kapitel.FirstOrDefault(), abschnitt);
    }

    /// <summary>Das offene Fenster nach vorn, sonst ein neues.</summary>
    private static Hilfefenster Oeffnen(Window besitzer)
    {
        if (_offen is null)
        {
            _offen = new Hilfefenster { Owner = besitzer };
            _offen.Closed += (_, _) => _offen = null;
            _offen.Show();
        }
        if (_offen.WindowState == WindowState.Minimized) _offen.WindowState = WindowState.Normal;
        _offen.Activate();
        return _offen;
    }

    private Hilfefenster()
    {
        Title = Sprache.T("Sendezentrale — Hilfe");
        Width = 980; Height = 720; MinWidth = 640; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Anleitungsbausteine.Pinsel("BgBrush");
        Foreground = Anleitungsbausteine.Pinsel("TextBrush");

        _blaetter = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _seite };
        _stand.Style = (Style)FindResource("Klein");

        var links = new DockPanel();
        DockPanel.SetDock(_suche, Dock.Top);
        links.Children.Add(_suche);
        links.Children.Add(_kapitel);
        _kapitel.DisplayMemberPath = nameof(Hilfekapitel.Titel);
        _kapitel.SelectionChanged += (_, _) =>
        {
            if (_kapitel.SelectedItem is Hilfekapitel k) Blatt(k, null);
        };
        _suche.TextChanged += (_, _) => Liste();

        var markdown = new Button { Content = Sprache.T("Als Text kopieren"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0),
            ToolTip = Sprache.T("Das ganze Buch als Markdown in die Zwischenablage — zum Einfügen, Drucken, Weitergeben") };
        markdown.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(Hilfebuch.AlsMarkdown());
                _stand.Text = Sprache.T("Das ganze Buch liegt als Markdown in der Zwischenablage.");
            }
            catch (System.Runtime.InteropServices.COMException ex) { _stand.Text = ex.Message; }
        };
        var html = new Button { Content = Sprache.T("Als Seite sichern …"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0),
            ToolTip = Sprache.T("Das ganze Buch als HTML-Seite — im Browser lesen und drucken") };
        html.Click += (_, _) => AlsSeiteSichern();
        var zu = new Button { Content = Sprache.T("Schliessen"), IsCancel = true, MinWidth = 100, Style = (Style)FindResource("Hauptknopf") };
        zu.Click += (_, _) => Close();
        var fuss = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal };
        knoepfe.Children.Add(markdown);
        knoepfe.Children.Add(html);
        knoepfe.Children.Add(zu);
        DockPanel.SetDock(knoepfe, Dock.Right);
        fuss.Children.Add(knoepfe);
        fuss.Children.Add(_stand);

        var wurzel = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(fuss, Dock.Bottom);
        wurzel.Children.Add(fuss);
        DockPanel.SetDock(links, Dock.Left);
        wurzel.Children.Add(links);
        wurzel.Children.Add(_blaetter);
        Content = wurzel;
        Liste();
    }

    /// <summary>Die Kapitelliste — bei einer Suche nur die Kapitel, in denen das Wort vorkommt.</summary>
    private void Liste()
    {
        var wort = _suche.Text.Trim();
        var gewaehlt = _kapitel.SelectedItem as Hilfekapitel;
        var kapitel = Hilfebuch.Kapitel.Where(k => wort.Length == 0 || Enthaelt(k, wort)).ToList();
        _kapitel.ItemsSource = kapitel;
        // The chapter on show stays selected while it still matches; otherwise the first match
        // is shown, so the page always follows the search.
        var bleibt = gewaehlt is null ? null : kapitel.FirstOrDefault(k => k.Kennung == gewaehlt.Kennung);
        _kapitel.SelectedItem = bleibt ?? kapitel.FirstOrDefault();
        if (bleibt is not null) Blatt(bleibt, null);
        _stand.Text = wort.Length > 0 && kapitel.Count == 0 ? Sprache.T("«{0}» steht nirgends in der Hilfe.", wort) : string.Empty;
    }

    private static bool Enthaelt(Hilfekapitel k, string wort)
    {
        bool Drin(string t) => t.Contains(wort, StringComparison.CurrentCultureIgnoreCase);
        return Drin(k.Titel) || Drin(k.Kurz) || k.Abschnitte.Any(a =>
            Drin(a.Titel) || a.Absaetze.Any(Drin) || a.Punkte.Any(Drin));
    }

    /// <summary>Wählt das Kapitel in der Liste (die Suche wird dafür geleert) und zeigt es, auf Wunsch ab einem Abschnitt.</summary>
    private void KapitelZeigen(Hilfekapitel? kapitel, string? abschnitt)
    {
        if (kapitel is null) return;
        if (_suche.Text.Length > 0) _suche.Text = string.Empty;
        var eintrag = Hilfebuch.Kapitel.FirstOrDefault(k => k.Kennung == kapitel.Kennung);
        _kapitel.SelectedItem = eintrag;
        _kapitel.ScrollIntoView(eintrag);
        Blatt(kapitel, abschnitt);
    }

    /// <summary>Baut die Seite eines Kapitels; ein genannter Abschnitt wird nach oben geholt.</summary>
    private void Blatt(Hilfekapitel kapitel, string? abschnitt)
    {
        _seite.Children.Clear();
        _seite.Children.Add(new TextBlock { Text = kapitel.Titel, Style = (Style)FindResource("Titel"), Margin = new Thickness(0, 0, 0, 4) });
        _seite.Children.Add(new TextBlock { Text = kapitel.Kurz, Style = (Style)FindResource("Klein"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        FrameworkElement? ziel = null;
        foreach (var a in kapitel.Abschnitte)
        {
            var kopf = new TextBlock { Text = a.Titel, Style = (Style)FindResource("Ueberschrift"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 4) };
            _seite.Children.Add(kopf);
            // The section is found by its title as the book writes it, or by the German title
            // the caller knows when the book is shown in English.
            if (abschnitt is not null && (a.Titel == abschnitt || a.Titel == Sprache.T(abschnitt))) ziel = kopf;
            foreach (var absatz in a.Absaetze)
                _seite.Children.Add(new TextBlock { Text = absatz, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            foreach (var punkt in a.Punkte)
                _seite.Children.Add(new TextBlock { Text = "•  " + punkt, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 0, 0, 3) });
            foreach (var video in a.Videos)
            {
                var link = new Hyperlink(new Run($"▶ {video.Titel} ({video.Dauer})")) { Foreground = Anleitungsbausteine.Pinsel("AccentBrush") };
                link.Click += (_, _) => Oeffnen(video.Adresse);
                _seite.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 4, 0, 4), ToolTip = Sprache.T("Erklärvideo öffnen") });
            }
        }
        _blaetter.ScrollToTop();
        // The heading can only be brought into view once the page is laid out.
        if (ziel is not null)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                _blaetter.ScrollToVerticalOffset(ziel.TranslatePoint(new Point(0, 0), _seite).Y));
    }

    /// <summary>Das ganze Buch als HTML-Datei, danach im Browser geöffnet.</summary>
    private void AlsSeiteSichern()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Sprache.T("Hilfe als Seite sichern"),
            FileName = "Sendezentrale-Hilfe.html",
            Filter = Sprache.T("HTML-Seite (*.html)") + "|*.html",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var seite = "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>"
                + System.Net.WebUtility.HtmlEncode(Title) + "</title></head><body>\n"
                + Hilfebuch.AlsHtml() + "</body></html>\n";
            File.WriteAllText(dlg.FileName, seite, new System.Text.UTF8Encoding(false));
            _stand.Text = Sprache.T("Gesichert: {0}", dlg.FileName);
            Oeffnen(dlg.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _stand.Text = Sprache.T("Nicht gesichert: {0}", ex.Message);
        }
    }

    private void Oeffnen(string adresse)
    {
        try { Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true }); }
        catch (Exception ex) { _stand.Text = Sprache.T("Öffnen ging nicht: {0}", ex.Message); }
    }
}
