/*
 * Provides three modal dialogs for a ranking read from a recording: marking the ranking area in a
 * still image, checking the entries read from it, and choosing the run they belong to.
 * BereichWaehlen turns a dragged rectangle into a zone measured in fractions of the image. Pruefen
 * shows one editable row per entry and rebuilds every row after each change, so typed values are
 * first copied back into the entries. Its answer either carries the result with its run, or only
 * asks the caller to drag a new area and read again. IndexVon is shared by both list dialogs to
 * preselect a run.
 */
namespace Sendezentrale.App;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sendezentrale.Highlights;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;
using static Planformular;

/// <summary>
/// Die Rangliste aus der Aufnahme: den Bereich im Bild wählen, die gelesenen Plätze prüfen und
/// einem Lauf zuordnen. Jedes Fenster gibt <c>null</c> zurück, wenn es abgebrochen wird.
/// </summary>
public static class Ranglistenfenster
{
    /// <summary>Was die Prüfung ergab: das Ergebnis und sein Lauf (null: später wählen) — oder
    /// der Wunsch, den Bereich neu aufzuziehen.</summary>
    public sealed record Antwort(Rennergebnis? Ergebnis, Laufwahl? Lauf, bool BereichNeu);

    /// <summary>
    /// The first value of each pair is what Einlesen stores in the entry's Status; the second is
    /// only the text shown in the drop-down.
    /// </summary>
    private static IEnumerable<(string Wert, string Anzeige)> Stati() =>
    [
        ("ziel", "im Ziel"), ("dnf", "Ausfall"), ("dsq", "disqualifiziert"), ("dns", "nicht gestartet"),
    ];

    /// <summary>Der Bereich der Rangliste im Standbild, als Anteile des Bildes.</summary>
    public static Filmabtastung.Feedzone? BereichWaehlen(Window besitzer, BitmapSource bild,
        Filmabtastung.Feedzone? bisher, string titel)
    {
        // A previous zone is offered as the starting rectangle only when it is valid; otherwise
        // the user drags from scratch.
        Rect? anfang = bisher is { Gueltig: true } z ? new Rect(z.X, z.Y, z.Breite, z.Hoehe) : null;
        var r = Ausschnittwahl.Aufziehen(besitzer, titel,
            Sprache.T("Ziehe ein Rechteck um die Rangliste — Platz, Name und Status, ohne Kopfzeile ist es am sichersten. Der Bereich gilt danach für dieses Spiel."),
            bild, anfang, null);
        // A null rectangle from Aufziehen means the user cancelled, so the caller gets null and
        // keeps its old zone.
        if (r is not { } bereich) return null;
        // Four places are enough; the zone allows exactly that much overhang.
        return new Filmabtastung.Feedzone(Math.Round(bereich.X, 4), Math.Round(bereich.Y, 4),
            Math.Round(bereich.Width, 4), Math.Round(bereich.Height, 4));
    }

    /// <summary>
    /// Die gelesenen Plätze prüfen: Namen (mit den anderen Lesarten und dem Vorschlag aus den
    /// bekannten Fahrern), Status, Startnummer, Reihenfolge — und den Lauf, zu dem sie gehören.
    /// </summary>
    public static Antwort? Pruefen(Window besitzer, Ranglistenlesung lesung, IReadOnlyList<Laufwahl> laeufe,
        Laufwahl? voreingestellt, Func<Laufwahl?, IReadOnlyList<string>> bekannte, string datei)
    {
        var f = new Planformular(besitzer, Sprache.T("Rangliste prüfen · {0}", datei), 760);
        var eintraege = lesung.Eintraege.ToList();
        // The empty key comes first and means "choose the run later"; every run is keyed by its
        // list index as text. If voreingestellt sits at position 2, the preselected key is "2"; if
        // it is not found, IndexVon gives -1, the pattern fails and the empty key is preselected.
        var laufwahl = Auswahl([(string.Empty, "— Lauf später wählen —"), .. laeufe.Select((l, i) => (i.ToString(), l.Anzeige))],
            voreingestellt is not null && IndexVon(laeufe, voreingestellt) is >= 0 and var v ? v.ToString() : string.Empty, 520);
        // Reads the run back from the selected key: the empty key fails TryParse and yields null,
        // and an index outside the list also yields null.
        Laufwahl? Lauf() => int.TryParse(Wert(laufwahl), out var i) && i >= 0 && i < laeufe.Count ? laeufe[i] : null;

        var liste = new StackPanel();
        // One tuple per visible row, pairing each entry with its input controls; Liste refills it
        // on every rebuild, so it always matches the rows on screen.
        var zeilen = new List<(Ranglisteneintrag Eintrag, ComboBox Name, ComboBox Status, TextBox Nummer)>();

        // Whatever was typed goes back into the entries before the list is rebuilt or read.
        void Einlesen()
        {
            // Copies every field of every row back in one pass, so it must run before any rebuild,
            // or whatever was typed would be lost.
            foreach (var (e, name, status, nummer) in zeilen)
            {
                e.Name = (name.Text ?? string.Empty).Trim();
                e.Status = Wert(status);
                e.Startnummer = nummer.Text.Trim();
            }
        }

        // Throws away all rows and builds them again from eintraege; the number shown on each row
        // is always its current position plus one.
        void Liste()
        {
            liste.Children.Clear();
            zeilen.Clear();
            for (int i = 0; i < eintraege.Count; i++)
            {
                var e = eintraege[i];
                // The loop variable is copied so each button's lambda keeps its own row index
                // rather than the final value of i.
                int nr = i;
                var reihe = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                Button Taste(string text, string tipp, Action tu)
                {
                    var t = new Button { Content = text, Padding = new Thickness(4, 0, 4, 0), FontSize = 10, ToolTip = Sprache.T(tipp), Margin = new Thickness(0, 0, 2, 0) };
                    // Order on click: save the typed values, apply the change to eintraege, then
                    // rebuild the rows so the numbers and arrows match the new order.
                    t.Click += (_, _) => { Einlesen(); tu(); Liste(); };
                    return t;
                }
                var vorn = new StackPanel { Orientation = Orientation.Horizontal };
                vorn.Children.Add(new TextBlock { Text = (i + 1).ToString(), Width = 26, Foreground = f.Text, VerticalAlignment = VerticalAlignment.Center });
                // On the first row nr - 1 is -1 and on the last row nr + 1 equals Count; Tauschen
                // ignores both, so those arrows do nothing.
                vorn.Children.Add(Taste("▲", "einen Platz nach vorn", () => Tauschen(nr, nr - 1)));
                vorn.Children.Add(Taste("▼", "einen Platz nach hinten", () => Tauschen(nr, nr + 1)));
                DockPanel.SetDock(vorn, Dock.Left);
                reihe.Children.Add(vorn);

                // Removes the entry itself; the list is then rebuilt, so the rows below move up
                // one place.
                var weg = Taste("✕", "diesen Platz streichen", () => eintraege.RemoveAt(nr));
                weg.Margin = new Thickness(6, 0, 0, 0);
                DockPanel.SetDock(weg, Dock.Right);
                reihe.Children.Add(weg);
                var nummer = new TextBox { Text = e.Startnummer, Width = 50, Margin = new Thickness(6, 0, 0, 0), ToolTip = Sprache.T("Startnummer") };
                DockPanel.SetDock(nummer, Dock.Right);
                reihe.Children.Add(nummer);
                var status = Auswahl(Stati(), e.Status, 130);
                status.Margin = new Thickness(6, 0, 0, 0);
                DockPanel.SetDock(status, Dock.Right);
                reihe.Children.Add(status);

                // The mark says how sure the reading is: known driver, a suggestion, or to check.
                var zeichen = new TextBlock { Width = 160, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                // Only the first matching case is shown: a known driver wins over a suggestion,
                // and a suggestion wins over the uncertain or duplicate warning. An entry that
                // matches none of them gets no mark text.
                if (e.Bekannt) { zeichen.Text = "✓ " + Sprache.T("bekannt"); zeichen.Foreground = Hinterlegtzeichen.Gruen; }
                else if (e.Vorschlag.Length > 0) { zeichen.Text = "→ " + e.Vorschlag; zeichen.Foreground = f.Akzent; zeichen.ToolTip = Sprache.T("Vorschlag aus den bekannten Fahrern — in der Auswahl am Namen"); }
                else if (e.Unsicher) { zeichen.Text = "⚠ " + Sprache.T(e.Doppelt ? "doppelt" : "unsicher"); zeichen.Foreground = (Brush)besitzer.FindResource("WarnBrush"); }
                // Only fills the tooltip when none is set yet, so the suggestion keeps its own
                // hint, while known, warned and unmarked entries show the vote count.
                zeichen.ToolTip ??= Sprache.T("{0} von {1} Bildern lasen diesen Namen", e.Stimmen, e.Bilder);
                DockPanel.SetDock(zeichen, Dock.Right);
                reihe.Children.Add(zeichen);

                // The choices are all readings plus the suggestion, with blanks dropped and
                // case-insensitive duplicates merged; the box stays editable, so any other name
                // can be typed.
                var name = new ComboBox
                {
                    IsEditable = true,
                    ItemsSource = e.Lesarten.Append(e.Vorschlag).Where(n => n.Trim().Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    Text = e.Name,
                };
                // Added last and without a dock side, so the DockPanel lets the name box fill the
                // width left between the left and right controls.
                reihe.Children.Add(name);
                liste.Children.Add(reihe);
                zeilen.Add((e, name, status, nummer));
            }
            if (eintraege.Count == 0)
                liste.Children.Add(f.Leisetext(Sprache.T("Keine Plätze gelesen — «Neuer Bereich …» und den Bereich enger um die Liste ziehen.")));
        }

        void Tauschen(int a, int b)
        {
            // Only b is checked, because a is always a valid row index taken from the row that was
            // clicked.
            if (b < 0 || b >= eintraege.Count) return;
            (eintraege[a], eintraege[b]) = (eintraege[b], eintraege[a]);
        }

        // The known names depend on the run (its series and game), so changing the run checks
        // the names again.
        void Abgleichen()
        {
            // Matches the entries against the known names for the currently selected run (null
            // when none is chosen), then shows the updated marks.
            Ranglistenleser.Abgleichen(eintraege, bekannte(Lauf()));
            Liste();
        }
        // The typed values are saved first, because Abgleichen rebuilds the rows.
        laufwahl.SelectionChanged += (_, _) => { Einlesen(); Abgleichen(); };

        f.Zeile(Sprache.T("Lauf"), laufwahl);
        // The counts are taken once, when the dialog is built; removing or editing rows does not
        // update this line.
        f.Breit(f.Leisetext(Sprache.T("{0} Plätze aus {1} von {2} Bildern · {3} unsicher",
            eintraege.Count, lesung.Gelesen, lesung.Bilder, eintraege.Count(e => e.Unsicher))));
        if (lesung.ErstesBild.Length > 0 && Rundenbeispielfenster.BildLaden(lesung.ErstesBild) is { } bild)
            f.Breit(new Image { Source = bild, MaxHeight = 260, MaxWidth = 760, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 8) });
        f.Breit(liste);
        // This first call also builds the rows for the first time.
        Abgleichen();

        bool bereichNeu = false;
        var neuerBereich = new Button { Content = Sprache.T("Neuer Bereich …"), Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0),
            ToolTip = Sprache.T("Den Bereich im Bild neu aufziehen und noch einmal lesen") };
        // Closes the dialog at once with a positive result; the flag then makes the answer carry
        // only the request for a new area, with no result.
        neuerBereich.Click += (_, _) => { bereichNeu = true; f.Fenster.DialogResult = true; };
        f.Knoepfe.Children.Add(neuerBereich);

        Rennergebnis? ergebnis = null;
        bool ok = f.Zeigen(() =>
        {
            Einlesen();
            // Rejects the list only when no row has a name at all; rows with an empty name are
            // allowed as long as one row is named.
            if (eintraege.All(e => e.Name.Length == 0)) return Sprache.T("Kein Platz hat einen Namen.");
            // Empty names are left out, and names are compared without case: "Müller" and "müller"
            // count as the same name and block the list.
            var doppelt = eintraege.Where(e => e.Name.Length > 0).GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (doppelt is not null) return Sprache.T("«{0}» steht zweimal in der Liste.", doppelt.Key);
            // The result is built only after both checks pass, so ergebnis stays null whenever the
            // dialog shows an error.
            ergebnis = Ranglistenleser.Ergebnis(eintraege, true, datei);
            return null;
        }, "Übernehmen");
        if (!ok) return null;
        // Lauf() is read after the dialog closes and can still be null, in which case the caller
        // picks the run later.
        return bereichNeu ? new Antwort(null, null, true) : new Antwort(ergebnis, Lauf(), false);
    }

    /// <summary>Einen Lauf wählen, zu dem ein Ergebnis gehört.</summary>
    public static Laufwahl? LaufWaehlen(Window besitzer, IReadOnlyList<Laufwahl> laeufe, Laufwahl? vorauswahl)
    {
        var f = new Planformular(besitzer, Sprache.T("Zu welchem Lauf?"), 520);
        var liste = new ListBox { ItemsSource = laeufe, Height = 260, MinWidth = 520 };
        // With no preselection the first run is chosen; a preselection that is not in the list
        // gives -1 from IndexVon, and Math.Max turns that into 0.
        liste.SelectedIndex = vorauswahl is null ? 0 : Math.Max(0, IndexVon(laeufe, vorauswahl));
        // A double-click accepts only when a run is selected; otherwise the dialog stays open.
        liste.MouseDoubleClick += (_, _) => { if (liste.SelectedItem is not null) f.Fenster.DialogResult = true; };
        f.Breit(f.Leisetext(Sprache.T("Offene Läufe stehen oben, dann der zeitlich nächste.")));
        f.Breit(liste);
        return f.Zeigen(() => liste.SelectedItem is null ? Sprache.T("Erst einen Lauf wählen.") : null, "Übernehmen", liste)
            ? liste.SelectedItem as Laufwahl
            : null;
    }

    /// <summary>Die Stelle eines Laufs in der Liste — gleich, wenn Serie und Lauf dieselben sind.</summary>
    private static int IndexVon(IReadOnlyList<Laufwahl> laeufe, Laufwahl gesucht)
    {
        // Returns the first match, either by the same Lauf object or by == on the Laufwahl itself;
        // -1 when nothing matches.
        for (int i = 0; i < laeufe.Count; i++)
            if (ReferenceEquals(laeufe[i].Lauf, gesucht.Lauf) || laeufe[i] == gesucht) return i;
        return -1;
    }
}
