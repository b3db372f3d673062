/*
 * Shows a form dialog for creating or changing one recognition event, always working on a copy.
 * Zeigen and Bearbeiten both lead into Formular, which fills the controls from the copy. It wires
 * Sichtbar so that only the fields used by the chosen role are enabled, and on OK it checks the
 * input and writes the control values back into the copy. New events can be prefilled from a
 * template, which also shapes their key. Existing events can take in another event with a
 * compatible role, whose key is returned alongside the edited event.
 */
namespace Sendezentrale.App;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Erkennung;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;
using static Planformular;

/// <summary>
/// Ein Ereignis der Erkennung anlegen oder bearbeiten: Name, Rolle, Worte, Namensseite, Farbe und
/// wie es im Zähler steht. Gearbeitet wird auf einer Kopie — <c>null</c> heisst abgebrochen.
/// </summary>
public static class Erkennungsereignisfenster
{
    /// <summary>Was «Bearbeiten» zurückgibt: das geänderte Ereignis und, falls gewählt, die Kennung
    /// eines anderen, das in dieses gelegt werden soll (sonst leer).</summary>
    public sealed record Bearbeitung(Erkennungsereignis Ereignis, string Hineinlegen);

    /// <summary>Die festen Ereignisse: ihre Rolle hängt an der Kennung und bleibt.</summary>
    private static readonly string[] Feste =
    [
        Ereigniskennung.Kill, Ereigniskennung.Tod, Ereigniskennung.Rundenbeginn,
        Ereigniskennung.Rundenende, Ereigniskennung.Sieg, Ereigniskennung.Niederlage,
    ];

    /// <summary>Der Pinsel zu einer Ereignisfarbe <c>#RRGGBB</c>; ein unlesbarer Code gibt die Standardfarbe.</summary>
    public static Brush Pinsel(string farbe)
    {
        // A null colour is passed on as an empty string; the returned brush is frozen, so it
        // cannot be changed afterwards.
        var (r, g, b) = Ereignisart.Rgb(farbe ?? string.Empty);
        var pinsel = new SolidColorBrush(Color.FromRgb(r, g, b));
        pinsel.Freeze();
        return pinsel;
    }

    /// <summary>Ein neues Ereignis für das Spiel — leer oder nach <paramref name="vorlage"/>.</summary>
    public static Erkennungsereignis? Zeigen(Window besitzer, string spiel, Erkennungsereignis? vorlage,
        IReadOnlyList<Erkennungsereignis> alle)
        => Formular(besitzer, spiel, vorlage?.Kopie() ?? new Erkennungsereignis(), alle, neu: true)?.Ereignis;

    /// <summary>Ein vorhandenes Ereignis ändern; die Kennung bleibt.</summary>
    public static Bearbeitung? Bearbeiten(Window besitzer, string spiel, Erkennungsereignis ereignis,
        IReadOnlyList<Erkennungsereignis> alle)
        => Formular(besitzer, spiel, ereignis.Kopie(), alle, neu: false);

    /// <summary>
    /// The OK callback returns an error text to keep the dialog open, or null to accept. The result
    /// is a Bearbeitung only when the dialog is accepted.
    /// </summary>
    private static Bearbeitung? Formular(Window besitzer, string spiel, Erkennungsereignis e,
        IReadOnlyList<Erkennungsereignis> alle, bool neu)
    {
        var f = new Planformular(besitzer, neu
            ? Sprache.T("Neues Ereignis · {0}", spiel)
            : Sprache.T("Ereignis «{0}» · {1}", Sprache.T(e.Name), spiel), 560);
        // Only applies to editing; a new event receives a fresh key on OK in any case.
        bool fest = !neu && Feste.Contains(e.Kennung);

        var name = Feld(e.Name);
        // The first element of each pair is the value that Wert reads back, and the switches below
        // compare against it.
        var rolle = Auswahl(
        [
            ("moment", "Moment — eine Stelle im Spiel"),
            ("beginn", "Rundenbeginn"),
            ("ende", "Rundenende"),
            ("ausgang", "Rundenausgang — Sieg, Niederlage …"),
        ], Rollenwert(e), 300);
        rolle.IsEnabled = !fest;
        // The words are shown one per line; on OK the text is split at line breaks and commas.
        var woerter = Mehrzeilig(string.Join(Environment.NewLine, e.Woerter), 80);
        woerter.ToolTip = Sprache.T("Ein Wort oder eine Wendung je Zeile — woran das Ereignis im Bild zu lesen ist");
        var mitNamen = Haken(Sprache.T("nur, wenn dein Spielername in derselben Zeile steht"), e.MitNamen);
        var seite = Auswahl(
        [
            ("egal", "nicht am Namen"),
            ("links", "dein Name links (wie beim Kill)"),
            ("rechts", "dein Name rechts (wie beim Tod)"),
        ], e.Namensseite switch { Namensseite.Links => "links", Namensseite.Rechts => "rechts", _ => "egal" }, 300);

        // The colour lives in this local variable, is changed by the picker and by templates, and
        // is written into the event only on OK.
        string farbe = e.Farbe;
        var fleck = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 8, 0), Background = Pinsel(farbe) };
        var farbname = new TextBlock { Text = farbe, VerticalAlignment = VerticalAlignment.Center };
        var farbknopf = new Button
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { fleck, farbname } },
            Padding = new Thickness(8, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = Sprache.T("Farbe der Marke auf dem Zeitstrahl"),
        };
        farbknopf.Click += (_, _) =>
        {
            // The handler returns early when the picker gives no colour, so the current one stays.
            if (Farbwaehler.Waehlen(f.Fenster, farbe) is not { } neueFarbe) return;
            farbe = neueFarbe;
            fleck.Background = Pinsel(farbe);
            farbname.Text = farbe;
        };

        var imZaehler = Haken(Sprache.T("im Zähler der Videos"), e.ImZaehler);
        var anzeige = Feld(e.Anzeige, 160);
        anzeige.ToolTip = Sprache.T("Wie es im Zähler heisst, z. B. «Kills» — leer nimmt den Namen");
        var wert = Auswahl([("gezaehlt", "gezählt"), ("abgelesen", "abgelesen (die Zahl steht im Bild)")],
            e.Wert == Zaehlwert.Abgelesen ? "abgelesen" : "gezaehlt", 260);
        var gesamt = Haken(Sprache.T("mit Gesamtzahl"), e.GesamtZeigen);

        // Only the events with the same role (and side) can be merged into this one; the list is
        // built from the role the event has when the window opens and checked again on OK.
        var andere = alle.Where(a => a.Kennung != e.Kennung && Erkennungsumzug.Zusammenlegbar(e, a)).ToList();
        // There is no merge choice for new events or when nothing is compatible; the section is
        // then left out and the result carries an empty key.
        var hineinlegen = neu || andere.Count == 0 ? null
            : Auswahl([(string.Empty, "— nichts —"), .. andere.Select(a => (a.Kennung, Sprache.T(a.Name)))], string.Empty, 300);

        // Choosing a template fills every field from it; the name can then still be changed.
        var vorlagen = neu ? Erkennungsumzug.Vorlagen(alle) : [];
        Erkennungsereignis? gewaehlteVorlage = null;
        ComboBox? vorlagewahl = null;
        if (vorlagen.Count > 0)
        {
            // The item values are list indices as text; the empty "no template" value fails
            // TryParse, so choosing it returns early and changes nothing.
            vorlagewahl = Auswahl([(string.Empty, "— ohne Vorlage —"), .. vorlagen.Select((v, i) => (i.ToString(), v.Name))], string.Empty, 300);
            vorlagewahl.SelectionChanged += (_, _) =>
            {
                if (!int.TryParse(Wert(vorlagewahl), out var i) || i < 0 || i >= vorlagen.Count) return;
                var v = vorlagen[i].Ereignis;
                gewaehlteVorlage = v;
                name.Text = v.Name;
                rolle.SelectedValue = Rollenwert(v);
                woerter.Text = string.Join(Environment.NewLine, v.Woerter);
                mitNamen.IsChecked = v.MitNamen;
                seite.SelectedValue = v.Namensseite switch { Namensseite.Links => "links", Namensseite.Rechts => "rechts", _ => "egal" };
                // The local colour is updated along with the swatch, so OK saves the template's
                // colour.
                farbe = v.Farbe;
                fleck.Background = Pinsel(farbe);
                farbname.Text = farbe;
                imZaehler.IsChecked = v.ImZaehler;
                anzeige.Text = v.Anzeige;
                wert.SelectedValue = v.Wert == Zaehlwert.Abgelesen ? "abgelesen" : "gezaehlt";
                gesamt.IsChecked = v.GesamtZeigen;
            };
        }

        // Name side and counter make sense only for the roles that use them.
        void Sichtbar()
        {
            // Example: with role "ausgang" and the counter checked, the counter name is enabled,
            // but value, total, name side and name check are disabled.
            var r = Wert(rolle);
            seite.IsEnabled = mitNamen.IsEnabled = r == "moment";
            bool zaehlbar = r is "moment" or "ausgang";
            imZaehler.IsEnabled = zaehlbar;
            anzeige.IsEnabled = zaehlbar && imZaehler.IsChecked == true;
            wert.IsEnabled = r == "moment" && imZaehler.IsChecked == true;
            gesamt.IsEnabled = wert.IsEnabled && Wert(wert) == "abgelesen";
        }
        rolle.SelectionChanged += (_, _) => Sichtbar();
        imZaehler.Click += (_, _) => Sichtbar();
        wert.SelectionChanged += (_, _) => Sichtbar();
        // Runs once so the enabled states match the loaded values before the dialog is shown.
        Sichtbar();

        if (vorlagewahl is not null) f.Zeile(Sprache.T("Vorlage"), vorlagewahl);
        f.Zeile(Sprache.T("Name"), name);
        f.Zeile(Sprache.T("Rolle"), rolle, fest ? Sprache.T("Die Rolle gehört zu diesem festen Ereignis.") : null);
        f.Zeile(Sprache.T("Worte"), woerter);
        f.Zeile(string.Empty, mitNamen);
        f.Zeile(Sprache.T("Namensseite"), seite);
        f.Zeile(Sprache.T("Farbe"), farbknopf);
        f.Abschnitt("Zähler");
        f.Zeile(string.Empty, f.Reihe(imZaehler, anzeige));
        f.Zeile(Sprache.T("Wert"), f.Reihe(wert, gesamt));
        if (hineinlegen is not null)
        {
            f.Abschnitt("Zusammenlegen");
            f.Zeile(Sprache.T("Hineinlegen"), hineinlegen,
                Sprache.T("Ein anderes Ereignis, das dasselbe meint: seine Beispiele und Worte kommen hierher, es selbst verschwindet."));
        }

        return f.Zeigen(() =>
        {
            var n = name.Text.Trim();
            if (n.Length == 0) return Sprache.T("Ein Name fehlt.");
            // Names are compared trimmed and case-insensitive, skipping the event itself; "kills"
            // clashes with an existing "Kills ".
            if (alle.Any(a => a.Kennung != e.Kennung && string.Equals(a.Name.Trim(), n, StringComparison.CurrentCultureIgnoreCase)))
                return Sprache.T("Ein Ereignis «{0}» gibt es schon.", n);

            (e.Rolle, e.Seite) = Wert(rolle) switch
            {
                "beginn" => (Ereignisrolle.Rundengrenze, Rundenseite.Beginn),
                "ende" => (Ereignisrolle.Rundengrenze, Rundenseite.Ende),
                "ausgang" => (Ereignisrolle.Rundenausgang, Rundenseite.Beginn),
                _ => (Ereignisrolle.Moment, Rundenseite.Beginn),
            };
            if (hineinlegen is not null && Wert(hineinlegen) is { Length: > 0 } k
                && alle.FirstOrDefault(a => a.Kennung == k) is { } anderes
                && !Erkennungsumzug.Zusammenlegbar(e, anderes))
                return Sprache.T("«{0}» hat eine andere Rolle und lässt sich nicht hineinlegen.", Sprache.T(anderes.Name));

            e.Name = n;
            // Example: "Kill, Eliminiert\r\nkill" gives Kill and Eliminiert. TrimEntries removes
            // the \r, and Distinct drops the second kill regardless of case.
            e.Woerter = woerter.Text.Split(['\n', ','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Name check and name side are reset for any role other than Moment, even if they were
            // set earlier.
            e.MitNamen = e.Rolle == Ereignisrolle.Moment && mitNamen.IsChecked == true;
            e.Namensseite = e.Rolle != Ereignisrolle.Moment ? Namensseite.Egal : Wert(seite) switch
            {
                "links" => Namensseite.Links,
                "rechts" => Namensseite.Rechts,
                _ => Namensseite.Egal,
            };
            e.Farbe = farbe;
            e.ImZaehler = imZaehler.IsChecked == true;
            // Disabled counter fields are saved as they stand, so their values survive a later
            // role change.
            e.Anzeige = anzeige.Text.Trim();
            e.Wert = Wert(wert) == "abgelesen" ? Zaehlwert.Abgelesen : Zaehlwert.Gezaehlt;
            e.GesamtZeigen = gesamt.IsChecked == true;
            // A new event takes the template's own short key when it is free, else one from the name.
            if (neu)
                e.Kennung = gewaehlteVorlage is not null
                    ? Erkennungsumzug.KennungNeu(gewaehlteVorlage, n, alle)
                    : Ereigniskennung.Neu(n, alle);
            return null;
        }, neu ? "Anlegen" : "Übernehmen", name)
            ? new Bearbeitung(e, hineinlegen is null ? string.Empty : Wert(hineinlegen))
            : null;
    }

    /// <summary>
    /// Reverses the role mapping used on OK; an outcome ignores the side, and any other role shows
    /// as "moment".
    /// </summary>
    private static string Rollenwert(Erkennungsereignis e) => e.Rolle switch
    {
        Ereignisrolle.Rundengrenze => e.Seite == Rundenseite.Ende ? "ende" : "beginn",
        Ereignisrolle.Rundenausgang => "ausgang",
        _ => "moment",
    };
}
