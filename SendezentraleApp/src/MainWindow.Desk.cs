using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Twitch;

namespace Sendezentrale.App;

/// <summary>
/// Fanglinien, Zahlenfelder eines Bausteins, Chatbox, Clan und kleine Bausteine der Oberfläche.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Zeichnet eine Fanglinie im Spiegel.
    /// Senkrecht → vertikale Linie bei x = <paramref name="lage"/>; sonst horizontale
    /// Linie bei y = <paramref name="lage"/>, jeweils über die ganze Bühne (960 × 540).
    /// Tag = <see cref="FanglinieTag"/>. Über dem Spiegel (zIndex 1500).
    /// </summary>
    private void FanglinieZeigen(bool senkrecht, double lage)
    {
        // The guide must not catch mouse input, otherwise it would get in the way of the drag that
        // draws it.
        var linie = new Border
        {
            Tag = FanglinieTag,
            IsHitTestVisible = false,
            Background = OverlayGewaehlt is { } overlay
                ? Pinsel(overlay.Akzent, "#8B7CF6")
                : Brushes.White,
            Width = senkrecht ? 1 : 960,
            Height = senkrecht ? 540 : 1,
        };
        Canvas.SetLeft(linie, senkrecht ? lage : 0);
        Canvas.SetTop(linie, senkrecht ? 0 : lage);
        // 1500 keeps the guide above the tiles in the preview.
        Panel.SetZIndex(linie, 1500);
        BuehneBausteine.Children.Add(linie);
    }

    /// <summary>Entfernt alle Fanglinien aus dem Spiegel (nach dem Ziehen).</summary>
    private void FanglinienWeg()
    {
        // ToList takes a copy first, because removing items while enumerating Children would
        // throw.
        foreach (var alt in BuehneBausteine.Children.OfType<Border>()
                     .Where(b => b.Tag is string t && t == FanglinieTag)
                     .ToList())
            BuehneBausteine.Children.Remove(alt);
    }

    /// <summary>
    /// Numerische Feinjustierung eines Bausteins als Zeile: vier Felder (X, Y,
    /// Breite, Höhe in Prozent der Bühne; 1 % = 9,6 px waagrecht bzw. 5,4 px
    /// senkrecht). Wirksam auf Enter bzw. Verlassen des Feldes.
    /// Die Geometrie kommt aus <see cref="Layoutrechner.RechteckVon"/>, sonst aus
    /// der Kachel im Spiegel. Ohne rechenbare Geometrie keine Zeile; bei einem
    /// gesperrten Element sind die Felder nicht bedienbar.
    /// </summary>
    private void ZahlenfelderZeile(Overlaydesign d, Designelement el,
                                   Designlayout l, Grid grid)
    {
        // Geometrie: deklariert oder im Spiegel abgeleitet (Leinwand = Bühne)
        Rechteck? jetzt = Layoutrechner.RechteckVon(d, el, BuehnenSzeneOderNull());
        // The fallback needs a tile with both Left and Top set. A tile without a position (NaN)
        // gives no row.
        if (jetzt is null && BuehneBausteine is { } bb &&
            bb.Children.OfType<Border>()
              .FirstOrDefault(b => b.Tag is string s && s == el.Kennung) is { } stueck &&
            !double.IsNaN(Canvas.GetLeft(stueck)) && !double.IsNaN(Canvas.GetTop(stueck)))
        {
            // Maße der Kachel im Spiegel
            var (sb, sh) = Kachelmass(stueck);
            // Positions in the preview are in pixels. Dividing by the stage scale gives percent,
            // for example 192 px / 9.6 = 20 % from the left.
            jetzt = new Rechteck(Canvas.GetLeft(stueck) / BuehneX,
                Canvas.GetTop(stueck) / BuehneY, sb / BuehneX, sh / BuehneY);
        }
        if (jetzt is not { } rechteck) return;
        // These rounded values are captured once when the row is built and go to ZielWerte as the
        // baseline for every later entry.
        var angezeigt = new[] { rechteck.X, rechteck.Y, rechteck.Breite, rechteck.Hoehe }
            .Select(w => Math.Round(w, 1)).ToArray();

        var felder = new UniformGrid { Columns = 4, IsEnabled = !IstGesperrt(d, el) };
        var textfelder = new List<TextBox>();
        foreach (var (kopf, wert, tipp) in new[]
        {
            ("X", rechteck.X, "Linke Kante in % der Breite"),
            ("Y", rechteck.Y, "Obere Kante in % der Höhe"),
            ("B", rechteck.Breite, "Breite in %"),
            ("H", rechteck.Hoehe, "Höhe in %"),
        })
        {
            var feld = new TextBox
            {
                Text = Math.Round(wert, 1).ToString(System.Globalization.CultureInfo.CurrentCulture),
                Margin = new Thickness(0, 0, 4, 0),
                ToolTip = Sprache.T(tipp) + Sprache.T(
                    " — Enter übernimmt, das Element liegt dann frei im Layout"),
            };
            textfelder.Add(feld);
            felder.Children.Add(feld);
        }
        foreach (var feld in textfelder)
        {
            // Enter and leaving the field both apply the values. After Enter, the later focus loss
            // applies them once more.
            feld.KeyDown += (quelle, ev) =>
            {
                if (ev.Key != System.Windows.Input.Key.Enter) return;
                ZielWerte(EntwurfsBauFuer(), el, angezeigt,
                    out double x, out double y, out double b, out double h);
                FreiUebernehmenEntwurf(x, y, b, h);
                // The text is selected so the next value can be typed straight over it.
                if (quelle is TextBox eingabe) eingabe.SelectAll();
                ev.Handled = true;
            };
            feld.LostFocus += (_, _) =>
            {
                ZielWerte(EntwurfsBauFuer(), el, angezeigt,
                    out double x, out double y, out double b, out double h);
                FreiUebernehmenEntwurf(x, y, b, h);
            };
        }
        Zeile(grid, "X Y B H", felder);

        // Der Entwurf aus den vier Feldern: je Feld die eingetippte Zahl, ohne lesbare Zahl null.
        double?[] EntwurfsBauFuer() => textfelder
            .Select(f => double.TryParse(f.Text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out var w) ? w : (double?)null)
            .ToArray();

        // Die Zielwerte: ein Feld, das noch den angezeigten (gerundeten) Wert trägt oder keine Zahl,
        // behält die genaue Geometrie des Elements — nur was eingetippt wurde, gilt.
        void ZielWerte(double?[] entwurf, Designelement element, double[] gezeigt,
                       out double x, out double y, out double b, out double h)
        {
            var genau = Layoutrechner.RechteckVon(d, element, BuehnenSzeneOderNull()) ?? rechteck;
            double Wert(int i, double sonst) => entwurf[i] is { } w && w != gezeigt[i] ? w : sonst;
            x = Wert(0, genau.X);
            y = Wert(1, genau.Y);
            b = Wert(2, genau.Breite);
            h = Wert(3, genau.Hoehe);
        }

        // Legt das Element mit diesen Werten frei ins Layout, speichert und zeichnet die Bühne neu.
        // Stimmen sie mit der Lage überein, bleibt alles, wie es ist — ein blosses Verlassen des
        // Feldes löst das Element nicht aus seiner Zone.
        void FreiUebernehmenEntwurf(double x, double y, double b, double h)
        {
            var neu = new Rechteck(x, y, b, h);
            if (Layoutrechner.RechteckVon(d, el, BuehnenSzeneOderNull()) == neu) return;
            Layoutrechner.FreiLegen(el, l, neu);
            // When the game element moves, the game zone of the design follows it.
            if (el.Typ == "spiel")
                Layoutrechner.SpielzoneNachziehen(d);
            OverlayDesignSpeichern(d);
            BuehneZeigen();
        }
    }

    /// <summary>Startet den Takt, der die Chatbox öffnet, schließt und füllt.</summary>
    private void ChatboxEinrichten()
    {
        // The first tick runs at once, so the box does not wait one interval before it opens.
        _chatboxTakt.Tick += (_, _) => ChatboxTakt();
        _chatboxTakt.Start();
        ChatboxTakt();
    }

    /// <summary>
    /// Öffnet die Chatbox an ihrem gespeicherten, auf die Bildschirme eingepassten Platz.
    /// <paramref name="vonSelbst"/>: von der Live‑Szene geöffnet, schließt mit der Sendung.
    /// </summary>
    private void ChatboxOeffnen(bool vonSelbst)
    {
        if (_chatbox is not null) return;
        ChatSicherstellen();
        // An automatic open without a chat stays silent and keeps the setting. The live check runs
        // again on every tick. Only a manual request reports the problem and clears the checkbox.
        if (_twitchchat is null)
        {
            if (!vonSelbst)
            {
                Melden("Chatbox: kein Twitch-Kanal — unter ⚙ Kanäle anmelden oder im Auftritt den Kanal eintragen.");
                _einstellungen.ChatboxAn = false;
                ChatboxHakenNachziehen();
            }
            return;
        }
        var e = _einstellungen;
        var bildschirme = new Chatbox.Platz(SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
        Rect arbeitsflaeche = SystemParameters.WorkArea;
        // The saved place is fitted to the virtual screen with a margin of 24 and the work area,
        // so a box saved on a monitor that has since been removed still opens where it can be
        // seen.
        var platz = Chatbox.Einpassen(
            new Chatbox.Platz(e.ChatboxLinks, e.ChatboxOben, e.ChatboxBreite, e.ChatboxHoehe),
            bildschirme, 24,
            new Chatbox.Platz(arbeitsflaeche.Left, arbeitsflaeche.Top,
                arbeitsflaeche.Width, arbeitsflaeche.Height));
        var fenster = new Chatboxfenster(platz, Chatbox.Deckkraft(e.ChatboxDeckkraft),
            Chatbox.Schriftgroesse(e.ChatboxSchrift), e.ChatboxStil,
            e.ChatboxGesperrt, e.ChatboxDurchklicken);
        // A move or resize only updates the settings in memory. It is saved with the next lock or
        // close change, or with any other save.
        fenster.PlatzGeaendert += p =>
        {
            e.ChatboxLinks = p.Links;
            e.ChatboxOben = p.Oben;
            e.ChatboxBreite = p.Breite;
            e.ChatboxHoehe = p.Hoehe;
        };
        fenster.GesperrtGeaendert += an =>
        {
            e.ChatboxGesperrt = an;
            ChatboxHakenNachziehen();
            ChatboxEinstellungenSichern();
        };
        fenster.DurchklickenGeaendert += an =>
        {
            e.ChatboxDurchklicken = an;
            ChatboxHakenNachziehen();
            ChatboxEinstellungenSichern();
        };
        fenster.Closed += (_, _) =>
        {
            // Closing the old window during a style rebuild must not switch the setting off for
            // the new one. ChatboxSchliessen clears _chatbox before calling Close, so a stale
            // window's Closed event returns here and leaves ChatboxAn and the checkbox alone.
            if (_chatbox != fenster) return;
            _chatbox = null;
            _chatboxVonSelbst = false;
            e.ChatboxAn = false;
            ChatboxHakenNachziehen();
            ChatboxEinstellungenSichern();
        };
        // These are set before Show so the Closed handler recognises this window even if it closes
        // while being shown.
        _chatbox = fenster;
        _chatboxVonSelbst = vonSelbst;
        e.ChatboxAn = true;
        try
        {
            fenster.Show();
        }
        catch (Exception ex)
        {
            // If Show fails, the state is rolled back so the next tick can try again. The checkbox
            // is not touched here.
            _chatbox = null;
            e.ChatboxAn = false;
            Fehler("Chatbox", ex);
            return;
        }
        ChatboxHakenNachziehen();
        ChatboxNachrichtenZeigen();
        RegieMelden(vonSelbst ? "Chatbox geöffnet (Live-Szene)." : "Chatbox geöffnet.");
    }

    /// <summary>Schließt die Chatbox und hält den Haken aus.</summary>
    private void ChatboxSchliessen()
    {
        var fenster = _chatbox;
        if (fenster is null) return;
        // The fields are cleared before Close so the Closed handler sees a different window and
        // does not save on top of this path.
        _chatbox = null;
        _chatboxVonSelbst = false;
        _einstellungen.ChatboxAn = false;
        try
        {
            fenster.Close();
        }
        catch (InvalidOperationException)
        {
        }
        ChatboxHakenNachziehen();
    }

    /// <summary>Hält den Takt an und schließt die Chatbox, ohne die Einstellung zu ändern.</summary>
    private void ChatboxBeenden()
    {
        _chatboxTakt.Stop();
        var fenster = _chatbox;
        // _chatbox is cleared first, so the Closed handler skips its reset. ChatboxAn keeps its
        // value and the box can reopen on the next start.
        _chatbox = null;
        try
        {
            fenster?.Close();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Ein Takt der Chatbox: öffnet sie bei laufender Sendung in der Live‑Szene,
    /// schließt die selbst geöffnete nach der Sendung, folgt dem Haken und den
    /// Einstellungen und zeigt die letzten Nachrichten.
    /// </summary>
    private void ChatboxTakt()
    {
        var e = _einstellungen;
        // The box opens automatically only while a broadcast runs, OBS is connected and the
        // overlay mode for the current scene is "live". It does not open if the user already has
        // the box on or open.
        if (e.ChatboxBeimSenden && _chatbox is null && !e.ChatboxAn && _sendung is not null
            && (_obs?.Verbunden ?? false))
        {
            var stil = AktuellerStil;
            if (Overlaymodus.Bestimmen(DesignFuer(_sendung) ?? OverlayGewaehlt, true,
                    _aktiveSzene ?? string.Empty, stil) == "live")
                ChatboxOeffnen(true);
        }
        // Only a box that opened by itself closes when the broadcast ends. A box the user opened
        // stays. The save records ChatboxAn = false.
        if (_chatbox is not null && _chatboxVonSelbst && _sendung is null)
        {
            RegieMelden("Chatbox geschlossen (Sendung zu Ende).");
            ChatboxSchliessen();
            ChatboxEinstellungenSichern();
        }
        // This follows the checkbox in both directions, so a change on the settings page takes
        // effect within one tick.
        if (e.ChatboxAn && _chatbox is null)
            ChatboxOeffnen(false);
        else if (!e.ChatboxAn && _chatbox is not null)
            ChatboxSchliessen();
        if (_chatbox is not null)
        {
            if (_chatbox.Gesperrt != e.ChatboxGesperrt)
                _chatbox.GesperrtSetzen(e.ChatboxGesperrt);
            if (_chatbox.Durchklicken != e.ChatboxDurchklicken)
                _chatbox.DurchklickenSetzen(e.ChatboxDurchklicken);
            // Lock and click-through can change on the open window. A different style needs a new
            // window.
            if (_chatbox.Entwurf != Chatstile.Normieren(e.ChatboxStil))
            {
                // Neuer Stil: Fenster neu aufbauen
                bool vonSelbst = _chatboxVonSelbst;
                ChatboxSchliessen();
                // ChatboxSchliessen has just set ChatboxAn to false. It is set back so the rebuilt
                // window counts as switched on. The return skips ChatboxNachrichtenZeigen because
                // ChatboxOeffnen already filled the new window.
                e.ChatboxAn = true;
                ChatboxOeffnen(vonSelbst);
                return;
            }
        }
        ChatboxNachrichtenZeigen();
    }

    /// <summary>Zeigt die sichtbaren letzten Nachrichten des Twitch‑Chats in der Chatbox.</summary>
    private void ChatboxNachrichtenZeigen()
    {
        if (_chatbox is null || _twitchchat is null) return;
        string kopf = _twitchchat.Verbunden
            ? "💬 #" + _twitchchat.Kanal
            : Sprache.T("💬 #{0} — verbindet …", _twitchchat.Kanal);
        // The age limit is passed on every tick, so a changed setting reaches the open window
        // without a rebuild.
        _chatbox.SekundenSetzen(_einstellungen.ChatboxSekunden);
        // Only the last 100 messages are read. Sichtbar narrows them by row count and age in
        // seconds against the current time.
        var sichtbar = Chatbox.Sichtbar(_twitchchat.Letzte(100), _einstellungen.ChatboxZeilen,
            _einstellungen.ChatboxSekunden, DateTime.Now);
        _chatbox.Zeigen(sichtbar, kopf);
    }

    /// <summary>Zieht die Chatbox‑Haken der Einstellungsseite auf die Einstellungen nach.</summary>
    private void ChatboxHakenNachziehen()
    {
        void Haken(string kennung, bool wert)
        {
            // The value is set only when it differs, so unchanged boxes raise no Checked or
            // Unchecked events.
            if (_felder.TryGetValue(kennung, out var element) && element is CheckBox haken
                && haken.IsChecked != wert)
                haken.IsChecked = wert;
        }
        Haken("ChatboxAn", _einstellungen.ChatboxAn);
        Haken("ChatboxGesperrt", _einstellungen.ChatboxGesperrt);
        Haken("ChatboxDurchklicken", _einstellungen.ChatboxDurchklicken);
    }

    /// <summary>Speichert die Einstellungen nach einer Änderung an der Chatbox, sofern erlaubt.</summary>
    private void ChatboxEinstellungenSichern()
    {
        // When saving is not allowed, changes stay in memory only.
        if (!_stand.DarfSpeichern) return;
        try
        {
            EinstellungenSpeicher.Speichern(_einstellungen);
        }
        catch (Exception ex)
        {
            RegieMelden(Sprache.T("Chatbox: Einstellungen nicht gespeichert — {0}", ex.Message));
        }
    }

    /// <summary>Merkt sich den gelesenen Clan‑Plan und zeigt den Clan neu, wenn er offen ist.</summary>
    private void ClanPlanGelesen(string plan)
    {
        _clanPlan = plan;
        _clanPlanGelesen = DateTime.Now;
        // ClanZeigen is queued on the dispatcher rather than run inside the read callback. It only
        // runs while the Clan section is open.
        if (_gebiet == Sachgebiet.Clan)
            Dispatcher.BeginInvoke(new Action(ClanZeigen));
    }

    private Clanprofil Clan => _einstellungen.Clan;

    /// <summary>Speichert die Einstellungen mit dem Clan‑Profil, sofern erlaubt.</summary>
    private void ClanSpeichern()
    {
        if (!_stand.DarfSpeichern) return;
        try
        {
            EinstellungenSpeicher.Speichern(_einstellungen);
        }
        catch (Exception ex)
        {
            // A failed save is reported and the profile stays in memory.
            Melden(Sprache.T("Die Einstellungen liessen sich nicht sichern: {0}", ex.Message));
        }
    }

    /// <summary>Kachel mit Titelzeile, rechts daneben Knöpfe, darunter der Inhalt.</summary>
    private Border Kasten(string titel, UIElement inhalt, params UIElement[] knoepfe)
    {
        var kopf = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var knopfleiste = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var knopf in knoepfe)
            knopfleiste.Children.Add(knopf);
        // The button bar is docked right and added first, so the title, added last, fills the rest
        // of the header.
        DockPanel.SetDock(knopfleiste, Dock.Right);
        kopf.Children.Add(knopfleiste);
        kopf.Children.Add(new TextBlock
        {
            Text = Sprache.T(titel).ToUpperInvariant(),
            Style = (Style)FindResource("Feldname"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var stapel = new StackPanel();
        stapel.Children.Add(kopf);
        stapel.Children.Add(inhalt);
        return new Border
        {
            Background = Pinsel("TileBrush"),
            CornerRadius = (CornerRadius)FindResource("SmallCorner"),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12),
            Child = stapel,
        };
    }

    /// <summary>Knopf mit übersetztem Text, optionalem Tipp und optional im Hauptknopf‑Stil.</summary>
    private static Button Knopf(string text, Action klick, string tipp = "", bool haupt = false)
    {
        var knopf = new Button
        {
            Content = Sprache.T(text),
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(12, 5, 12, 5),
        };
        if (tipp.Length > 0)
            knopf.ToolTip = Sprache.T(tipp);
        // If the style resource is missing, the button falls back to the default style.
        if (haupt && Application.Current.TryFindResource("Hauptknopf") is Style stil)
            knopf.Style = stil;
        knopf.Click += (_, _) => klick();
        return knopf;
    }

    /// <summary>Zweispaltiges Raster: links die Beschriftung (170 px), rechts das Element.</summary>
    private Grid Raster(params (string Titel, UIElement Element)[] reihen)
    {
        var raster = new Grid();
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var (titel, element) in reihen)
        {
            // The index is read before the row is added, so it matches the new row.
            int zeile = raster.RowDefinitions.Count;
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var beschriftung = new TextBlock
            {
                Text = Sprache.T(titel),
                Foreground = Pinsel("TextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 12, 4),
            };
            Grid.SetRow(beschriftung, zeile);
            Grid.SetRow(element, zeile);
            Grid.SetColumn(element, 1);
            // Any margin the caller set on the element is overwritten.
            if (element is FrameworkElement fe)
                fe.Margin = new Thickness(0, 4, 0, 4);
            raster.Children.Add(beschriftung);
            raster.Children.Add(element);
        }
        return raster;
    }

    /// <summary>Kleiner, umbrechender Hinweistext.</summary>
    private TextBlock Klein(string text, string pinsel = "MutedBrush") => new()
    {
        Text = text,
        Foreground = Pinsel(pinsel),
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0),
    };

    /// <summary>Textfeld, das beim Verlassen den getrimmten Text übergibt.</summary>
    private static TextBox Feld(string wert, double breite, Action<string> setzen)
    {
        var feld = new TextBox
        {
            Text = wert,
            Width = breite,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The trimmed text is passed on every focus loss, even when it did not change.
        feld.LostFocus += (_, _) => setzen(feld.Text.Trim());
        return feld;
    }
}
