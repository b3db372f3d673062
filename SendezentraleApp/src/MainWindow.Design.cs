/*
 * Runs the design tab's step-by-step workflow and keeps the selected Overlaydesign in step with
 * its input fields, its summary lines and OBS. Every text box, check box, combo box and slider
 * under DesignAblauf reports edits to DesignGeaendert. That method copies the fields into the
 * design, redraws the stage and summaries, and restarts a save timer; the timer's single tick
 * writes the design only if its file identifier has not changed. Step navigation walks Ablauf,
 * extended by Erweitert in advanced mode, and DesignSchrittZeigen switches panels and buttons and
 * starts each step's refresh work. Two OBS reconciliations, one for the camera format and one for
 * the whole design, are guarded by flags so that runs never overlap. An explicit save handles
 * renames by removing the old file and moving references and history to the new name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Wpf = System.Windows.Controls;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public partial class MainWindow
{
    /// <summary>
    /// Walks the visual tree as it stands when called, so only controls already present get the
    /// edit handlers. It ends by restoring the saved advanced mode and opening the first step.
    /// </summary>
    private void DesignAblaufEinrichten()
    {
        _designSpeicherTakt.Tick += (_, _) =>
        {
            // Stopping inside the tick makes the timer fire once per pause in typing, not
            // repeatedly.
            _designSpeicherTakt.Stop();
            Overlaydesign? gewaehlt = OverlayGewaehlt;
            if (gewaehlt is null) return;
            // A rename typed into the fields changes the file identifier away from
            // _designDateiname, so the autosave skips it. Renames are written only by
            // DesignDateiSpeichern, which also cleans up the old file.
            if (!string.Equals(Overlaydesign.Dateikennung(gewaehlt.Name), _designDateiname, StringComparison.Ordinal))
                return;
            OverlayDesignSpeichern(gewaehlt);
        };

        foreach (TextBox eingabe in Nachkommen<TextBox>(DesignAblauf))
            eingabe.TextChanged += (_, _) => DesignGeaendert();
        foreach (CheckBox kasten in Nachkommen<CheckBox>(DesignAblauf))
        {
            kasten.Checked += (_, _) => DesignGeaendert();
            kasten.Unchecked += (_, _) => DesignGeaendert();
        }

        foreach (ComboBox liste in Nachkommen<ComboBox>(DesignAblauf))
        {
            liste.SelectionChanged += (_, _) => DesignGeaendert();
            // Typing into an editable combo box changes its text without changing the selection,
            // so the inner text box's routed TextChanged is handled as well.
            if (liste.IsEditable)   // freies Feld
                liste.AddHandler(TextBoxBase.TextChangedEvent,
                    new TextChangedEventHandler((_, _) => DesignGeaendert()));
        }

        foreach (Slider regler in Nachkommen<Slider>(DesignAblauf))
            regler.ValueChanged += (_, _) => DesignGeaendert();

        DesignErweitert.IsChecked = _einstellungen.ErweiterterModus;
        ErweiterteSchritteZeigen();
        DesignSchrittZeigen(1);
    }

    /// <summary>Der erweiterte Modus an der Ablaufleiste — und wer ihn aus
    /// einem weiterführenden Schritt ausschaltet, fällt auf den ersten
    /// Schritt des Ablaufs zurück.</summary>
    private void DesignErweitert_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable; only an explicit true turns advanced mode on.
        _einstellungen.ErweiterterModus = DesignErweitert.IsChecked == true;
        // The preference is written to disk only while the current state allows saving. The
        // in-memory setting changes either way.
        if (_stand.DarfSpeichern) EinstellungenSpeicher.Speichern(_einstellungen);
        ErweiterteSchritteZeigen();
        // Without this, the user would stay on a step whose button bar has just been collapsed.
        if (!_einstellungen.ErweiterterModus && Erweitert.Contains(_designSchritt))
            DesignSchrittZeigen(Ablauf[0]);
    }

    /// <summary>Die Leiste der weiterführenden Schritte steht nur im erweiterten Modus da.</summary>
    private void ErweiterteSchritteZeigen()
    {
        DesignSchritteErweitert.Visibility = _einstellungen.ErweiterterModus ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Gleicht das Kameraformat des gewählten Designs mit OBS ab —
    /// über die offene Verbindung der Bühne oder eine eigene, kurze.</summary>
    private async Task KameraAbgleichAsync()
    {
        // Returns at once if a camera sync is already running or nothing is selected; the pattern
        // also captures the selection for the whole run.
        if (_kameraAbgleichLaeuft || OverlayGewaehlt is not { } gewaehlt) return;
        _kameraAbgleichLaeuft = true;
        try
        {
            // Zwölf Sekunden als Obergrenze für eine lokale Verbindung.
            using CancellationTokenSource abbruch = new(TimeSpan.FromSeconds(12));
            // Reusing the stage's connection avoids a second login. The return still passes
            // through finally, so the running flag is cleared.
            if (_obs?.Verbunden == true)
            {
                // Die Bühne ist verbunden — ihre Verbindung mitnutzen.
                await KameraformatAusObsAsync(_obs, gewaehlt, abbruch.Token);
                return;
            }

            // Not detected or not running ends the sync silently: no message and no connection
            // attempt.
            Obsbefund befund = Obserkennung.Erkennen(null);
            bool laeuft = befund.Bereit && Obserkennung.Laeuft();

            if (!laeuft) return;

            ObsVerbindung obs = new(befund.Adresse,
                befund.KennwortNoetig ? befund.Kennwort : string.Empty);
            try
            {
                await obs.VerbindenAsync(abbruch.Token);
                await KameraformatAusObsAsync(obs, gewaehlt, abbruch.Token);
            }
            finally { await obs.DisposeAsync(); }
        }
        catch (Exception ex)
        {
            // Any failure, including the 12-second timeout cancelling the token, is reported to
            // the control-room log and not rethrown.
            RegieMelden(Sprache.T("Kamera aus OBS: {0}", ex.Message));
        }
        finally { _kameraAbgleichLaeuft = false; }
    }

    /// <summary>Alle Nachkommen eines Typs unterhalb eines Knotens.</summary>
    private static IEnumerable<T> Nachkommen<T>(DependencyObject wurzel)
        where T : DependencyObject
    {
        // Depth-first, parent before children: for a panel holding a text box whose template
        // contains another text box, the outer one is yielded first, then the inner one.
        int anzahl = VisualTreeHelper.GetChildrenCount(wurzel);
        for (int i = 0; i < anzahl; i++)
        {
            DependencyObject kind = VisualTreeHelper.GetChild(wurzel, i);
            if (kind is T gewuenscht) yield return gewuenscht;
            foreach (T weiter in Nachkommen<T>(kind)) yield return weiter;
        }
    }

    /// <summary>Ein Feld im Design-Ablauf ist verändert — Design, Bühne,
    /// Stand und Kameraformat rechnen neu; gespeichert wird erst nach einer
    /// Pause im Tippen.</summary>
    private void DesignGeaendert()
    {
        // These flags are set while code fills the fields itself, so programmatic filling is not
        // treated as a user edit and does not write back into the design.
        if (_overlayWirdGesetzt || _hintergrundWirdGesetzt ||
            _ebeneWirdGesetzt || _elementWirdGesetzt || _szeneWirdGesetzt) return;
        if (OverlayGewaehlt is not { } gewaehlt) return;
        OverlayAusFeldern(gewaehlt);
        BuehneZeigen();
        DesignStandZeigen();
        // The game follow-up view only matters on step 1, so other steps skip that work.
        if (_designSchritt == 1) DesignSpielFolgenZeigen();
        KameraformatZeigen(gewaehlt);
        // Stop then Start restarts the interval, so each keystroke pushes the save later. Only a
        // pause as long as the interval lets the tick fire.
        _designSpeicherTakt.Stop();
        _designSpeicherTakt.Start();
    }
    /// <summary>Eine Auswahl im Design-Fenster — Dateikennung, Verlauf,
    /// Arbeitsszene, Stand und der sichtbare Schritt folgen ihr.</summary>
    private void DesignGewaehlt(Overlaydesign d)
    {
        // These two values are the baseline that the autosave tick and DesignDateiSpeichern
        // compare against to notice a rename.
        _designDateiname = Overlaydesign.Dateikennung(d.Name);
        _designAnzeigename = d.Name;
        VerlaufKennen(d);

        // Gibt es die Arbeitsszene in diesem Design nicht, eine gleichnamige
        // Szene nehmen, sonst die Live-Szene, sonst die erste.
        if (Szenenliste.Finden(d.Szenen, _buehnenSzene) is null)
        {
            // _buehnenSzene holds a scene identifier. Its display name is looked up across all
            // designs in the template list, then matched in this design trimmed and
            // case-insensitively.
            string? name = _buehnenSzene.Length > 0
                ? OverlayListeSzenenname(_buehnenSzene) : null;
            Designszene? szene = d.Szenen.FirstOrDefault(
                    s => name is not null && string.Equals(s.Name.Trim(), name,
                        StringComparison.OrdinalIgnoreCase))
                ?? Szenenliste.Gueltige(d.Szenen, "live")
                ?? d.Szenen.FirstOrDefault();
            // A design with no scenes at all leaves no working scene, so the identifier is
            // cleared.
            if (szene is not null) ArbeitsszeneSetzen(szene);
            else _buehnenSzene = string.Empty;
        }
        DesignStandZeigen();
        switch (_designSchritt)
        {
            case 1: DesignSpielZeigen(); break;
            case 6: SzenenZeigen(); break;
            // While history is loading, the OBS reconciliation is not started; otherwise it runs
            // without being awaited.
            case 7: ElementeZeigen(); if (!_verlaufLaedt) _ = DesignAbgleichAsync(); break;
            case 8: AnlegenZeigen(); if (!_verlaufLaedt) _ = DesignAbgleichAsync(); break;
        }
        // With an empty collection list and a live stage connection, the collections are read
        // first; that path shows the hint itself once reading ends.
        if (_sammlungen.Count == 0 && _obs?.Verbunden == true)
            _ = SammlungenNachlesenAsync();
        else
            SammlungshinweisZeigen();     // hält sich an den Stand, der jetzt gilt
        // Beim Wählen wirkt auch das gesicherte Kameraformat.
        if (d.KameraImBild && _obs?.Verbunden == true)
            _ = KameraAbgleichAsync();
    }
    /// <summary>Der Szenenname in der Vorlagenliste zur Kennung.</summary>
    private string? OverlayListeSzenenname(string kennung) =>
        OverlayListe.Items.OfType<Overlaydesign>().SelectMany(x => x.Szenen)
            .FirstOrDefault(s => s.Kennung == kennung)?.Name.Trim();

    /// <summary>Die Szenensammlungen über die Verbindung der Bühne
    /// nachlesen und danach den Sammlungshinweis zeigen.</summary>
    private async Task SammlungenNachlesenAsync()
    {
        // Does nothing if the stage has no connection object, but the hint is still shown
        // afterwards.
        try
        {
            if (_obs is { } obs)
                await SammlungenLesenAsync(obs, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A read failure is logged only; the hint below then reflects whatever collections are
            // known.
            RegieMelden(Sprache.T("Sammlungen lesen: {0}", ex.Message));
        }
        SammlungshinweisZeigen();
    }

    /// <summary>Ein Schrittknopf der Ablaufleiste wurde gewählt.</summary>
    private void DesignSchritt_Checked(object sender, RoutedEventArgs e)
    {
        // A Tag that is missing or not an integer leaves the step unchanged.
        if (sender is RadioButton { Tag: string wert } && int.TryParse(wert, out int jetzt) &&
            DesignSchritt2 is not null)                       // noch vor der Fertigstellung
            DesignSchrittZeigen(jetzt);
    }

    private void DesignZurueck_Click(object sender, RoutedEventArgs e) => DesignSchrittZeigen(Vorheriger(_designSchritt));
    private void DesignWeiter_Click(object sender, RoutedEventArgs e) => DesignSchrittZeigen(Naechster(_designSchritt));
    /// <summary>Überspringen geht wie «Weiter» zum nächsten Schritt.</summary>
    private void DesignUeberspringen_Click(object sender, RoutedEventArgs e) => DesignSchrittZeigen(Naechster(_designSchritt));

    /// <summary>Der nächste Schritt auf der Ablaufleiste — sind die
    /// weiterführenden Schritte sichtbar, reicht er über sie hinaus, sonst
    /// ist am Ende der Leiste Schluss.</summary>
    private int Naechster(int jetzt)
    {
        // In a hypothetical sequence {1,2,3} extended by {4}, step 3 leads to 4 only while the
        // advanced bar is visible, otherwise it stays 3. A step not in the sequence gives index -1
        // and also stays.
        int[] folge = DesignSchritteErweitert is { } erweitert &&
            erweitert.Visibility == Visibility.Visible
                ? Ablauf.Concat(Erweitert).ToArray() : Ablauf;
        int stelle = Array.IndexOf(folge, jetzt);
        return stelle >= 0 && stelle + 1 < folge.Length ? folge[stelle + 1] : jetzt;
    }

    /// <summary>Der vorherige Schritt derselben Leiste.</summary>
    private int Vorheriger(int jetzt)
    {
        int[] folge = DesignSchritteErweitert is { } erweitert &&
            erweitert.Visibility == Visibility.Visible
                ? Ablauf.Concat(Erweitert).ToArray() : Ablauf;
        int stelle = Array.IndexOf(folge, jetzt);
        // The first step, or a step not found in the sequence, has no predecessor and is returned
        // unchanged.
        return stelle > 0 ? folge[stelle - 1] : jetzt;
    }

    /// <summary>Welcher Teil im Design-Reiter noch gezeigt wird.</summary>
    private void DesignSchrittZeigen(int nummer)
    {
        if (DesignSchritt1 is null) return;            // Designer-Lauf vor der Fertigstellung
        _designSchritt = nummer;
        // Exactly one step panel is visible: the one whose number equals the new step.
        Visibility Sicht(int nr) => nr == _designSchritt ? Visibility.Visible : Visibility.Collapsed;
        DesignSchritt1.Visibility = Sicht(1);
        DesignSchritt2.Visibility = Sicht(2);
        DesignSchritt3.Visibility = Sicht(3);
        DesignSchritt4.Visibility = Sicht(4);
        DesignSchritt5.Visibility = Sicht(5);
        DesignSchrittSzenen.Visibility = Sicht(6);
        DesignSchrittElemente.Visibility = Sicht(7);
        // The element list tile belongs to step 7 and appears and disappears with it.
        ElementListeKachel.Visibility = Sicht(7);
        DesignSchrittAnlegen.Visibility = Sicht(8);
        // IsChecked is assigned only when it differs. Checking a radio button raises Checked,
        // which calls back into this method, so redundant sets would only repeat the work.
        foreach ((RadioButton knopf, int nr) in new (RadioButton, int)[]
        {
            (DesignSchrittKnopf1, 1), (DesignSchrittKnopf2, 2), (DesignSchrittKnopf3, 3),
            (DesignSchrittKnopf4, 4), (DesignSchrittKnopf5, 5), (DesignSchrittKnopfSzenen, 6),
            (DesignSchrittKnopfElemente, 7), (DesignSchrittKnopfAnlegen, 8)
        })
            if (knopf.IsChecked != (nr == _designSchritt)) knopf.IsChecked = nr == _designSchritt;
        // The same sequence rule as Naechster and Vorheriger decides which navigation buttons are
        // enabled.
        int[] folge = DesignSchritteErweitert.Visibility == Visibility.Visible
            ? Ablauf.Concat(Erweitert).ToArray() : Ablauf;
        // For a step outside the sequence the index is -1, so Back is disabled and Forward stays
        // enabled.
        DesignZurueck.IsEnabled = Array.IndexOf(folge, _designSchritt) > 0;
        DesignWeiter.IsEnabled = Array.IndexOf(folge, _designSchritt) < folge.Length - 1;
        // Skipping is offered on every step except the first of the basic sequence.
        DesignUeberspringen.IsEnabled = _designSchritt != Ablauf[0];
        DesignWeiter.Content = "Weiter";
        switch (_designSchritt)
        {
            // The async refreshes are started without awaiting; the running flag makes a
            // reconciliation started while another runs return immediately.
            case 1: DesignSpielZeigen(); DesignSammlungenPruefenAsync(); break;
            case 5: DesignAbgleichAsync(); break;
            case 6: SzenenZeigen(); break;
            case 7: ElementeZeigen(); DesignAbgleichAsync(); break;
            case 8: AnlegenZeigen(); DesignAbgleichAsync(); break;
        }
        AuswahlHervorheben();
    }

    /// <summary>Die Standzeilen im Design-Reiter — eine kurze Übersicht je
    /// Schritt; ist nichts gewählt, steht überall ein Strich.</summary>
    private void DesignStandZeigen()
    {
        // Every field must be checked for null because the form may still be loading, as in the
        // earlier step guards.
        if (DesignStand1 is null) return;        // Designer-Lauf vor der Fertigstellung
        Overlaydesign? d = OverlayGewaehlt;
        if (d is null)
        {
            // With no design selected, all five basic summary lines show a dash and the extended
            // ones are left as they are.
            DesignStand1.Text = DesignStand2.Text = DesignStand3.Text =
                DesignStand4.Text = DesignStand5.Text = "—";
            return;
        }

        // Game name or an all-games label, followed by the collection name or a warning that none
        // is set.
        DesignStand1.Text = (d.Spiel.Trim().Length == 0 ? Sprache.T("Alle Spiele") : d.Spiel.Trim()) +
            (d.Szenensammlung.Trim().Length == 0 ? Sprache.T(" · ⚠ keine Sammlung") : " · " + d.Szenensammlung.Trim());
        // Only the first word of the look's text is translated and shown, followed by the font or
        // a note that the style picks it.
        DesignStand2.Text = Sprache.T(Anmutungen.Text(d.Anmutung).Split(' ')[0]) + " · " +
            (d.Schriftart.Trim().Length > 0 ? d.Schriftart.Trim() : Sprache.T("Schrift nach Stil"));
        // Counts enabled layers and the frame building blocks for which the design defines a
        // frame.
        int ebenen = d.Ebenen.Count(x => x.An),
            rahmen = Rahmenbausteine.Alle.Count(b => d.RahmenFuer(b.Item1) is not null);
        string layout = Layoutvorlagen.Passend(d);
        DesignStand3.Text = (layout.Length == 0
                ? Sprache.T("Layout frei") : Sprache.T(Layoutvorlagen.Finden(layout)?.Text ?? "Vollbild")) +
            (ebenen > 0 ? Sprache.T(" · {0} Ebenen", ebenen) : Sprache.T(" · keine Ebenen")) +
            (rahmen > 0 ? Sprache.T(" · {0} Rahmen an Elementen", rahmen) : string.Empty);
        // Social channels count only when the "sozial" block is on, and only those with a
        // non-blank name. For example, 2 named channels and 1 active foreign overlay give "2
        // Kanäle · 1 Overlays".
        int kanaele = d.BausteinAn("sozial")
                ? d.Sozial.Count(s => s.Name.Trim().Length > 0) : 0,
            overlays = d.Fremdoverlays.Count(f => f.An);
        DesignStand4.Text = kanaele + overlays == 0 ? "keine" :
            (kanaele > 0 ? Sprache.T("{0} Kanäle", kanaele) : string.Empty) +
            (kanaele > 0 && overlays > 0 ? " · " : string.Empty) +
            (overlays > 0 ? Sprache.T("{0} Overlays", overlays) : string.Empty);

        // Szenenzahl, Bildquellen und Discord in einer Zeile.
        Designhintergrund hg = d.Hintergrund;
        // With no image sources, the line warns if no game source is set, says "Spiel" if a game
        // window is set, and otherwise "Spiel ohne Fenster". One source shows its description;
        // more show a count.
        List<string> hgTeile = new() { Sprache.T("{0} Szenen", Szenenauskunft.Namen(d).Count) };
        IReadOnlyList<Designelement> quellen = Bildquellen.Alle(d);
        hgTeile.Add(quellen.Count == 0
            ? hg.Spielquelle.Trim().Length == 0 ? Sprache.T("⚠ keine Bildquelle")
                : hg.Spielfenster.Trim().Length > 0 ? Sprache.T("Spiel") : Sprache.T("Spiel ohne Fenster")
            : quellen.Count == 1 ? Bildquellen.Beschreibung(quellen[0]) : Sprache.T("{0} Bildquellen", quellen.Count));
        if (hg.DiscordAn(_einstellungen)) hgTeile.Add("Discord");
        DesignStand5.Text = string.Join(" · ", hgTeile);
        if (DesignStandSzenen is not null)
        {
            // Counts roles that occur more than once; scenes with roles live, live and pause give
            // 1.
            int bildvarianten = d.Szenen.GroupBy(s => s.Rolle).Count(g => g.Count() > 1);
            DesignStandSzenen.Text = Sprache.T("{0} Szenen", d.Szenen.Count) +
                (bildvarianten > 0 ? Sprache.T(" · {0} mit Varianten", bildvarianten) : string.Empty);
            Designszene? einrichten = Arbeitsszene(d);
            DesignStandElemente.Text = einrichten is null ? "—"
                : Sprache.T("{0} in «{1}»", Elementliste.InSzene(d.Elemente, einrichten.Kennung).Count, einrichten.Name);
            // Counts scenes other than "bild" that hold no elements, plus roles the scene list
            // lacks. One empty scene and two missing roles show "⚠ 3 offen".
            int leer = d.Szenen.Count(s => s.Rolle != "bild" &&
                    Elementliste.InSzene(d.Elemente, s.Kennung).Count == 0),
                fehlende = Szenenliste.FehlendeRollen(d.Szenen).Count;
            DesignStandAnlegen.Text = leer + fehlende == 0 ? "vollständig"
                : Sprache.T("⚠ {0} offen", leer + fehlende);
        }
    }

    /// <summary>Was OBS für das gewählte Design hält, nicht was eine
    /// Absicht verspricht. Wirft nicht: läuft OBS nicht, wird nur Discord
    /// abgeglichen und die Anzeige sagt das offen, statt OBS zu starten.</summary>
    private async Task DesignAbgleichAsync()
    {
        // Returns at once when a reconciliation is already running, nothing is selected, or OBS is
        // switching collections.
        if (_designAbgleichLaeuft || OverlayGewaehlt is not { } gewaehlt) return;
        if (ObsVerbindung.SammlungWechseltGerade) return;   // OBS wechselt gerade die Sammlung
        _designAbgleichLaeuft = true;
        try
        {
            // The game window check runs first, whether or not OBS is reachable.
            SpielfensterAbgleich();
            Obsbefund befund = Obserkennung.Erkennen(null);
            bool laeuft = befund.Bereit && Obserkennung.Laeuft();
            if (laeuft)
            {
                try
                {
                    // Unlike the camera sync, this always opens its own connection. The 15-second
                    // limit covers all five steps together, not each step.
                    ObsVerbindung obs = new(befund.Adresse,
                        befund.KennwortNoetig ? befund.Kennwort : string.Empty);
                    try
                    {
                        using CancellationTokenSource abbruch = new(TimeSpan.FromSeconds(15));
                        await obs.VerbindenAsync(abbruch.Token);
                        await SammlungenLesenAsync(obs, abbruch.Token);
                        await SpielquelleAusObsAsync(obs, gewaehlt, abbruch.Token);
                        await KameraformatAusObsAsync(obs, gewaehlt, abbruch.Token);
                        await DiscordAbgleichAsync(obs, abbruch.Token);
                        // The message names the collection that SammlungenLesenAsync recorded as
                        // active.
                        _standVerbindung = Sprache.T("Mit OBS abgeglichen — offen ist die Sammlung «{0}».", _sammlungAktiv);
                        DesignStatusZeigen();
                    }
                    finally { await obs.DisposeAsync(); }
                }
                catch (Exception ex)
                {
                    // A connection or read failure goes both to the control-room log and into the
                    // visible status text.
                    RegieMelden(Sprache.T("Abgleich mit OBS: {0}", ex.Message));
                    _standVerbindung = Sprache.T("OBS läuft, antwortet aber nicht: {0}", ex.Message);
                    DesignStatusZeigen();
                }
            }
            else
            {
                // Ohne OBS nur Discord abgleichen.
                await DiscordAbgleichAsync(null, CancellationToken.None);
                // Without OBS, only Discord is reconciled, using no connection and no time limit.
                _standVerbindung = Sprache.T("OBS läuft gerade nicht — Spielquelle, Kameraformat und Sammlungen kommen, sobald es läuft. «Erstellen» startet es.");
                DesignStatusZeigen();
            }
            // The summary lines are refreshed after either branch, since the reconciliation may
            // have changed the design.
            DesignStandZeigen();
        }
        finally { _designAbgleichLaeuft = false; }
    }

    /// <summary>Das gewählte Design aus den Feldern übernehmen und in der
    /// Ablage sichern — bei einem Umbenennen samt Aufräumen der alten Datei,
    /// der Verweise und des Verlaufs.</summary>
    private Overlaydesign? DesignDateiSpeichern()
    {
        // Returns null after a message when nothing is selected; callers treat null as "not
        // saved".
        if (OverlayGewaehlt is not { } d) { Melden("Erst ein Design wählen."); return null; }
        ElementJetztSpeichern();      // das offene Element zuerst sichern
        // Stopping the timer keeps a pending autosave from writing in the middle of this save.
        _designSpeicherTakt.Stop();
        // The old names are captured before OverlayAusFeldern can overwrite d.Name with a renamed
        // value.
        string alteDatei = _designDateiname, alterAnzeigename = _designAnzeigename;

        OverlayAusFeldern(d);

        // Fehlt die Szenensammlung, kommt ein vorgeschlagener Name.
        string sammlung = OverlaySammlung.Text.Trim();
        if (sammlung.Length == 0)
        {
            // The suggested name is also written back into the field, so the form shows what gets
            // saved.
            sammlung = Sammlungsplan.Vorschlag(d.Name);
            OverlaySammlung.Text = sammlung;
        }
        d.Szenensammlung = sammlung;

        // Ein Umbenennen räumt die alte Datei auf.
        if (!string.Equals(Overlaydesign.Dateikennung(d.Name), alteDatei, StringComparison.Ordinal) &&
            alteDatei.Length > 0)
        {
            // Runs only when there was an old file identifier and the new name maps to a different
            // one. The store gets a design object whose Name is the old identifier, then is told
            // about the rename.
            _overlayAblage.Loeschen(new Overlaydesign { Name = alteDatei });
            _overlayAblage.Umbenannt(alteDatei, d.Name);
        }

        // The design is written under its current name after the old file has been handled.
        _overlayAblage.Speichern(d);

        // Verweise, die noch den alten Namen zeigen, folgen dem Umbenennen.
        if (alterAnzeigename.Length > 0 && !string.Equals(alterAnzeigename, d.Name, StringComparison.Ordinal))
        {
            // References are compared by display name, while history is moved by file identifier,
            // so both kinds of key follow the rename.
            int umgezogen = DesignVerweiseUmbenennen(alterAnzeigename, d.Name);
            if (umgezogen > 0)
                Melden(Sprache.T("{0} Termin(e) zeigen jetzt auf «{1}».", umgezogen, d.Name));
            _verlauf.Umbenennen(alteDatei, Overlaydesign.Dateikennung(d.Name));
        }

        OverlayEinstellungenMerken();
        // Reloading may replace the selected instance, so the selection is read again and the
        // baseline names are taken from it.
        OverlaysLaden(d.Name);                  // passt die Liste dem Umbenannten an
        Overlaydesign? d2 = OverlayGewaehlt;
        // If the reload left nothing selected, null is returned even though the file was written.
        if (d2 is null) return null;
        _designDateiname = Overlaydesign.Dateikennung(d2.Name);
        _designAnzeigename = d2.Name;
        return d2;
    }

    /// <summary>«Speichern» im Design-Reiter: das gewählte Design sichern
    /// und Stand und Status neu zeigen.</summary>
    private void DesignSpeichern_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button blocks a second click during the save; finally re-enables it even
        // when saving throws.
        DesignSpeichernKnopf.IsEnabled = false;
        try
        {
            // Null means nothing was selected or the reload lost the selection; in both cases no
            // success message is shown.
            if (DesignDateiSpeichern() is not { } d) return;
            Melden(Sprache.T("Design „{0}“ gespeichert.", d.Name));
            _standVerbindung = Sprache.T("Design «{0}» gespeichert. «Erstellen» baut daraus die Szenensammlung «{1}» in OBS.",
                d.Name, d.Szenensammlung);
            DesignStatusZeigen();
            DesignStandZeigen();
        }
        catch (Exception ex) { Fehler("Design speichern", ex); }
        finally { DesignSpeichernKnopf.IsEnabled = true; }
    }

}
