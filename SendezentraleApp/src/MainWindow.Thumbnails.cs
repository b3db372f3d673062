using System.IO;
using Sendezentrale.Einrichtung;
using Sendezentrale.Betrieb;
using Sendezentrale.Erkennung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Storage;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Brush = System.Windows.Media.Brush;
using Cursors = System.Windows.Input.Cursors;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    async Task<string> ThumbnailErzeugenAsync(Streamtermin t)
    {
        var schluessel = Settings.EinstellungenSpeicher.Lesen(_einstellungen.KiSchluesselGeschuetzt);
        if (_einstellungen.KiAnbieter != Kianbieter.Gemini || schluessel.Length == 0)
            throw new InvalidOperationException(Kiwahl.Fehlt(Kiaufgabe.Bilderzeugung));
        var kidienst = Kiwahl.Fuer(_einstellungen, Kiaufgabe.Bilderzeugung);
        if (kidienst is not null)
        {
            // A non-empty suffix is only reported when the service has one to add.
            var ersatz = KiErsatzZusatz(kidienst, Kiaufgabe.Bilderzeugung);
            if (ersatz is { Length: > 0 })
                RegieMelden(Sprache.T("Thumbnail: gemalt von {0}", kidienst.Name) + ersatz);
        }
        // Referenzbild relativ zum Streaming-Ordner
        var stil = StilFuer(t);
        var stilpfad = Pfadhilfe.Voll(stil.Referenzbild, _einstellungen.StreamingOrdner);
        // The style is copied before the path is changed, so the stored style keeps its relative
        // path.
        if (!string.Equals(stilpfad, stil.Referenzbild, StringComparison.Ordinal))
        { stil = stil.Kopie(); stil.Referenzbild = stilpfad; }
        var logo = ThumbnailLogoPfad;
        if (logo is null)
            RegieMelden(Sprache.T("Thumbnail: kein Logo hinterlegt (⚙ Einstellungen → Nach der Sendung → Thumbnail-Logo) — Bild kommt ohne."));
        // Stil mit Figur, aber ohne vorhandenes Referenzbild: das Logo dient als Referenz.
        var sprache = Bildsprachen.Finden(_einstellungen.Bildsprachen, stil.Bildstil);
        // A reference counts as missing when it is blank or the file does not exist; only then,
        // and only with a logo, does the logo stand in.
        if (sprache.MitFigur && (stil.Referenzbild.Trim().Length == 0 || !File.Exists(stil.Referenzbild))
            && logo is not null)
        { stil = stil.Kopie(); stil.Referenzbild = logo; }
        // Das Werbebild für dieses Bild: das am Termin gewählte, sonst der Vorrat.
        var werbung = WerbebildFuer(t);
        // A term that asks for an ad window but finds no ad picture still gets a picture, without
        // the ad.
        if (t.Werbung && werbung is null)
            RegieMelden(Sprache.T("Thumbnail: Werbefenster gewünscht, aber kein Werbebild da (⚙ Einstellungen → Werbefenster)."));
        RegieMelden(werbung is null
            ? $"Thumbnail ({stil.Name}/{sprache.Name}): {Startbild.Prompt(t, stil, sprache)}"
            : Sprache.T("Thumbnail ({0}/{1}, mit Werbefenster): {2}",
                stil.Name, sprache.Name, Startbild.Prompt(t, stil, sprache)));
        // Generation runs off the UI thread so the window stays responsive.
        return await Task.Run(() => Startbild.ErzeugenAsync(schluessel, _einstellungen.StartbildModell,
            t, stil, Startbildordner, logo, werbung, sprache: sprache));
    }

    /// <summary>
    /// Das nächste Werbebild des Vorrats nach der gewählten Ablage-Folge — bleibt es leer,
    /// wird nichts eingeblendet. <paramref name="design"/> sagt, für welches Design der
    /// Werbeplan gilt.
    /// </summary>
    string? NaechstesWerbebild(Overlaydesign? design = null)
    {
        var plan = Werbeplan.Fuer(design, _einstellungen);
        var vorrat = plan.Ordnen(Werbevorrat.Lesen(_einstellungen.WerbebildDatei));
        if (vorrat.Count == 0) return null;
        // The last index only counts while it still lies inside the current list; after the list
        // shrinks, -1 means there is no previous pick.
        var letzterNr = _werbeNr < vorrat.Count ? _werbeNr : -1;
        _werbeNr = Werbevorrat.Naechster(vorrat.Count, plan.Folge, letzterNr, _werbeWurf.NextDouble());
        // A negative result from Naechster means nothing is shown.
        return _werbeNr < 0 ? null : vorrat[_werbeNr].Bild;
    }

    /// <summary>
    /// Das Werbebild eines Termins: ohne Werbefenster keines; sonst eines der am Termin
    /// gewählten Werbebilder — ist keines davon da, das nächste aus dem Vorrat.
    /// </summary>
    string? WerbebildFuer(Streamtermin t)
    {
        if (!t.Werbung) return null;
        var design = DesignFuer(t);
        var gewaehlt = t.WerbebilderListe;
        if (gewaehlt.Count > 0)
        {
            var plan = Werbeplan.Fuer(design, _einstellungen);
            var vorrat = Werbevorrat.Lesen(_einstellungen.WerbebildDatei);
            var termin = Werbevorrat.FuerTermin(plan.Ordnen(vorrat), vorrat, gewaehlt);
            if (termin.Count > 0)
            {
                // The same index field serves both the term's own choice and the general stock, so
                // the bounds check is repeated against this shorter list.
                var letzterNr = _werbeNr < termin.Count ? _werbeNr : -1;
                _werbeNr = Werbevorrat.Naechster(termin.Count, plan.Folge, letzterNr, _werbeWurf.NextDouble());
                return _werbeNr < 0 ? null : termin[_werbeNr].Bild;
            }
            // Reached when the term names ad pictures but none of them is in the stock; the
            // general stock takes over.
            RegieMelden(Sprache.T("Thumbnail: keines der am Termin gewählten Werbebilder ist (noch) da — es kommt das nächste aus dem Vorrat."));
        }
        return NaechstesWerbebild(design);
    }

    /// <summary>Neuauflage des fertigen Bildes ohne KI: gleiches Rohbild, nur das Zusammensetzen neu.</summary>
    void StartbildNeuAuflegen_Click(object sender, RoutedEventArgs e)
    {
        var aufndchfl = RegieGewaehlterTermin;
        if (aufndchfl is null) { Melden("Erst einen Termin wählen."); return; }
        // Recomposing needs the stored raw image; without it only a new AI run can help.
        var rohbild = Startbild.RohbildZu(aufndchfl.Bild);
        if (rohbild is null)
        { Melden("Zu diesem Thumbnail gibt es kein Rohbild — «Thumbnail neu erzeugen (KI)» nehmen."); return; }
        try
        {
            // Ein Werbebild liegt obendrauf.
            var werbung = WerbebildFuer(aufndchfl);
            // A new ad picture is chosen each time, so recomposing can change the ad shown.
            aufndchfl.Bild = Startbild.Zusammensetzen(rohbild, aufndchfl, ThumbnailLogoPfad, werbung);
            _datenbank.StreamSpeichern(aufndchfl);
            StreamsLaden();
            RegieTermineLaden();
            StartbildZeigen(aufndchfl.Bild);
            RegieMelden(Sprache.T("Thumbnail neu aufgelegt (ohne KI): {0}", aufndchfl.Bild));
            Melden("Thumbnail neu aufgelegt — Text unten, Bild frei.");
        }
        catch (Exception ex) { Fehler("Thumbnail neu auflegen", ex); }
    }

    string? ThumbnailLogoPfad
    {
        get
        {
            var frei = _einstellungen.ThumbnailLogo.Trim();
            if (frei.Length > 0 && File.Exists(frei)) return frei;
            // Sonst das Logo eines eingerichteten Designs (bevorzugt ohne Spielbezug).
            return _overlayAblage.Laden(_einstellungen).Where(d => d.LogoDatei.Trim().Length > 0
                        && File.Exists(d.LogoDatei))
                    .OrderBy(d => d.Spiel.Trim().Length > 0 ? 1 : 0).FirstOrDefault()?.LogoDatei;
        }
    }

    async Task ThumbnailSicherstellenAsync(Streamtermin t)
    {
        // Cancelled terms and terms that already have a picture are left alone.
        if (t.HatBild || t.Abgesagt) return;
        // Erst ein Bild aus dem Plan, dann die KI.
        if (await BildFuerTerminAsync(t)) return;
        // Checked after the plan picture, so a picture from the plan is used even when AI
        // generation is not possible.
        if (!ThumbnailMoeglich) return;
        try
        {
            Melden(Sprache.T("Thumbnail für «{0}» wird erzeugt …", t.Titel));
            var pfad = await ThumbnailErzeugenAsync(t);
            // Generation is awaited, so the term is read again from the database; another path may
            // have set a picture meanwhile.
            var aktuell = _datenbank.Streams().FirstOrDefault(x => x.Kennung == t.Kennung) ?? t;
            if (aktuell.HatBild) return;                    // inzwischen woanders gesetzt — nichts überschreiben
            aktuell.Bild = pfad;
            _datenbank.StreamSpeichern(aktuell);
            StreamsLaden();
            RegieTermineLaden();
            Melden(Sprache.T("Thumbnail für «{0}» ist da.", t.Titel));
        }
        catch (Exception ex) { Melden("Thumbnail: " + ex.Message); RegieMelden("Thumbnail: " + ex.Message); }
    }

    /// <summary>
    /// Stellt die Thumbnails dieser Liste als JPG im Streamquellordner bereit und spiegelt sie
    /// in die Web-Quelle, sofern es die gibt. Pro Bild entsteht eine Änderung.
    /// </summary>
    List<Aenderung> ThumbnailsBereitstellen(IEnumerable<Streamtermin> termine)
    {
        var aufnahmen = new List<Aenderung>();
        foreach (var t in termine.Where(t => t.HatBild))
        {
            try
            {
                var relativ = Streamplan.Bildpfad(t).Replace('/', Path.DirectorySeparatorChar);
                var voll = Path.Combine(_einstellungen.Streamquellordner(), relativ);
                // The JPEG is made again only when it is missing or older than the source picture.
                // Otherwise it is left as is and reported as unchanged.
                var neu = !File.Exists(voll) || File.GetLastWriteTime(voll) < File.GetLastWriteTime(t.Bild);
                if (neu) Vorschaubild.AlsJpeg(t.Bild, voll);
                // … und der Spiegel in der Web-Quelle
                if (Directory.Exists(_einstellungen.WebQuelle))
                {
                    var ziel = Path.Combine(_einstellungen.WebQuelle, relativ);
                    // The mirror is also written when the JPEG itself stayed but the copy in the
                    // web source is missing.
                    if (neu || !File.Exists(ziel))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                        // The mirror gets the converted JPEG, not the original picture, so both
                        // places hold the same file.
                        File.Copy(voll, ziel, overwrite: true);
                    }
                }
                aufnahmen.Add(new Aenderung
                {
                    Pfad = Streamplan.Bildpfad(t),
                    Voll = voll,
                    Groesse = new FileInfo(voll).Length,
                    Art = neu ? Aenderungsart.Neu : Aenderungsart.Unveraendert,
                    Grund = "Thumbnail " + t.Titel,
                });
            }
            catch (Exception ex) { Melden(Sprache.T("Thumbnail von «{0}» liess sich nicht bereitstellen: {1}", t.Titel, ex.Message)); }
        }
        return aufnahmen;
    }

    void TonpegelZeigen()
    {
        if (Tonpegelliste is null) return;
        _tonpegel.Clear();
        foreach (var p in _einstellungen.Tonpegel) _tonpegel.Add(p);
        // Added rows are stored at once so the settings keep them.
        if (Einrichtung.Tonpegelzeilen.Ergaenzen(_tonpegel, Designs))
            TonpegelMerken();
        // Kameras nennt der OBS-Mixer nicht — sie kommen aus den Einstellungen dazu.
        if (Einrichtung.Tonpegelzeilen.KamerasErgaenzen(_tonpegel, _einstellungen))
            TonpegelMerken();
        TonlisteBauen();
        if (_tonpegel.Count == 0)
            TonpegelStand.Text = "Noch keine Quelle eingetragen — «Aus OBS holen» liest den Mixer.";
    }

    /// <summary>
    /// Die Liste aus <see cref="_tonpegel"/>: ab zwei Quellen erst der Sammelregler über alle
    /// Quellen, dann je Gruppe ein Kopf und — ist die Gruppe offen — ihre Quellen.
    /// </summary>
    void TonlisteBauen()
    {
        Tonpegelliste.Items.Clear();
        _tonzeilen.Clear();
        _tonkoepfe.Clear();
        if (_tonpegel.Count == 0) return;
        // With a single source the collective slider would repeat its only row, so it appears from
        // two sources on.
        if (_tonpegel.Count > 1)
            Tonpegelliste.Items.Add(Sammelzeile("Alle zusammen", null, _tonpegel, null));
        foreach (var (gruppe, zeilen) in Einrichtung.Tonpegelzeilen.Gruppieren(_tonpegel, _einstellungen, Designs))
        {
            // A head the user opened or closed keeps that state across rebuilds; otherwise the
            // group's default applies.
            var offen = _tongruppeOffen.TryGetValue(gruppe, out var wahl) ? wahl : Einrichtung.Tonpegelzeilen.Offen(gruppe);
            Tonpegelliste.Items.Add(Sammelzeile(Einrichtung.Tonpegelzeilen.Titel(gruppe), gruppe, zeilen, offen));
            if (!offen) continue;
            foreach (var p in zeilen) Tonpegelliste.Items.Add(Tonzeile(p));
        }
    }

    /// <param name="gruppe">
    /// Die Gruppe dieses Kopfes — ein Klick auf den Titel klappt sie auf oder zu;
    /// <c>null</c> ist der Sammelregler über alle Quellen.
    /// </param>
    UIElement Sammelzeile(string titel, Einrichtung.Tonpegelzeilen.Tongruppe? gruppe, List<Tonpegel> zeilen, bool? offen)
    {
        // Only the collective row gets extra space below it, setting it apart from the groups.
        var zeile = new Grid { Margin = new Thickness(0, 0, 0, gruppe is null ? 10 : 0) };
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var bez = new TextBlock { Text = gruppe is null ? titel : $"{(offen == true ? "▾" : "▸")}  {titel} ({zeilen.Count})",
                        Foreground = (Brush)FindResource(gruppe is null ? "AccentBrush" : "TextBrush"),
                        VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        ToolTip = gruppe is null
                            ? "Verschiebt alle Pegel um denselben Betrag — die Mischung zwischen den Quellen bleibt."
                            : gruppe == Einrichtung.Tonpegelzeilen.Tongruppe.Alt
                                ? "Quellen, die kein Design, keine Einstellung und kein Stil mehr nennt und die beim letzten «Aus OBS holen» nicht im Mixer standen. Klick klappt auf oder zu."
                                : "Klick klappt auf oder zu. Der Regler verschiebt alle Quellen dieser Gruppe um denselben Betrag.",
                        Cursor = gruppe is null ? null : Cursors.Hand };
        Grid.SetColumn(bez, 0);

        // The effective level may lie outside the slider range, so it is clamped to -60..0 dB.
        var regler = new Slider { Minimum = -60, Maximum = 0, Value = Math.Clamp(EffektivDb(zeilen), -60, 0),
                                  TickFrequency = 1, IsSnapToTickEnabled = true,
                                  VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        Grid.SetColumn(regler, 1);
        var wert = new TextBlock { Text = Sprache.T("Mittel {0}", Dezibeltext(EffektivDb(zeilen))),
                                   Foreground = (Brush)FindResource("MutedBrush"), VerticalAlignment = VerticalAlignment.Center,
                                   MinWidth = 96, TextAlignment = TextAlignment.Right };
        Grid.SetColumn(wert, 2);

        FrameworkElement weitere;
        // The group of no longer known sources gets a remove button instead of a mute switch.
        if (gruppe == Einrichtung.Tonpegelzeilen.Tongruppe.Alt)
        {
            var entfernen = new Button { Content = "Entfernen", Margin = new Thickness(14, 0, 0, 0),
                                         Padding = new Thickness(10, 2, 10, 2), ToolTip = "Nimmt diese Zeilen aus der Liste. In OBS ändert sich nichts." };
            entfernen.Click += (_, _) => VereinsfremdeEntfernen(zeilen);
            weitere = entfernen;
        }
        else
        {
            var stumm = new CheckBox { Content = "stumm", IsChecked = zeilen.All(p => p.Stumm), Tag = zeilen,
                                       VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0),
                                       ToolTip = gruppe is null ? "Schaltet alle Quellen stumm — oder alle wieder an." : "Schaltet die ganze Gruppe stumm — oder wieder an." };
            stumm.Checked += TonStummAendern;   stumm.Unchecked += TonStummAendern;
            // Each mute head is checked only when every row of its group is muted.
            _tonkoepfe.Add(() => stumm.IsChecked = zeilen.All(p => p.Stumm));
            weitere = stumm;
        }
        Grid.SetColumn(weitere, 3);

        // The slider tracks its own last value, so each change yields only the step since then:
        // moving from -20 to -17 gives a step of +3 dB, applied to every source under this head.
        var vorher = regler.Value;
        regler.ValueChanged += (_, _) =>
        {
            // Values set by code (refreshing heads or source rows) must not count as a user move
            // and must not be sent on again.
            if (_tonWirdGesetzt) return;
            var schritt = regler.Value - vorher;
            vorher = regler.Value;
            ZeilenNachziehen();       // die Ziffern in den Quellen-Zeilen folgen mit
            TonSammelnachVorgabe = null;
            wert.Text = Sprache.T("Mittel {0}", Dezibeltext(EffektivDb(zeilen)));
            if (_tonKopf is null) return;
            // An empty shift with an active head still sends the head's target state.
            var verschiebung = _tonKopf.Verschieben(schritt);
            if (verschiebung.Count > 0) TonAnwenden(verschiebung, _tonKopf.Bezeichnung);
            else if (_tonKopf.Aktiv) TonAnwenden(_tonKopf.Ziel(), _tonKopf.Bezeichnung);
        };
        // Grabbing the slider makes this head the one being moved: its steps go to the sources below it.
        regler.PreviewMouseLeftButtonDown += (_, _) => _tonKopf = new Tonkopf(titel, zeilen);
        regler.GotKeyboardFocus += (_, _) => _tonKopf = new Tonkopf(titel, zeilen);
        // This refresh action re-reads the effective level from the rows and sets the slider under
        // the guard flag, so the ValueChanged handler above treats it as no step.
        _tonkoepfe.Add(() => { var d = EffektivDb(zeilen); _tonWirdGesetzt = true; regler.Value = d; wert.Text = Sprache.T("Mittel {0}", Dezibeltext(d)); _tonWirdGesetzt = false; });

        if (gruppe is { } g)
        {
            bez.MouseLeftButtonUp += (_, _) =>
            {
                // The toggle uses the state the row was built with; the rebuild then draws it
                // anew.
                _tongruppeOffen[g] = offen != true;
                TonlisteBauen();
            };
        }
        zeile.Children.Add(bez); zeile.Children.Add(regler); zeile.Children.Add(wert); zeile.Children.Add(weitere);
        // Group heads are wrapped in a tile; the collective row stays plain.
        if (gruppe is null) return zeile;
        return new Border { Background = (Brush)FindResource("TileBrush"), CornerRadius = new CornerRadius(6),
                            Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 6, 0, 6), Child = zeile };
    }

    /// <summary>Der mittlere Pegel einer Gruppe: der Durchschnitt ihrer Quellen in dB, ohne Quellen -60 («aus»).</summary>
    static double EffektivDb(IReadOnlyCollection<Tonpegel> zeilen)
        => zeilen.Count == 0 ? -60 : Math.Round(zeilen.Average(p => p.Dezibel), 1);

    /// <summary>Übernimmt die Pegel dieser Quellen: Zeilen und Köpfe nachziehen, merken und an OBS geben.</summary>
    void TonAnwenden(IEnumerable<Tonpegel> welche, string wofuer)
    {
        var liste = welche.ToList();
        if (liste.Count == 0) return;
        TonGeaendert(liste);
        ZeilenNachziehen();
        TonpegelStand.Text = Sprache.T("{0}: {1} Quelle(n) nachgezogen.", wofuer, liste.Count);
    }

    /// <summary>«stumm» am Kopf: schaltet alle Quellen der Gruppe stumm — oder alle wieder an.</summary>
    void TonStummAendern(object sender, RoutedEventArgs e)
    {
        // The head's box carries its rows; values set from code are not sent on.
        if (_tonWirdGesetzt || sender is not CheckBox { Tag: List<Tonpegel> zeilen } box) return;
        var stumm = box.IsChecked == true;
        foreach (var p in zeilen) p.Stumm = stumm;
        TonGeaendert(zeilen);
        ZeilenNachziehen();
    }

    /// <summary>«Entfernen» bei den nicht mehr verwendeten Quellen: die Zeilen gehen aus der Liste, in OBS ändert sich nichts.</summary>
    void VereinsfremdeEntfernen(List<Tonpegel> zeilen)
    {
        var weg = zeilen.ToList();
        _tonpegel.RemoveAll(p => weg.Contains(p));
        TonpegelMerken();
        EinstellungenSichern();
        TonlisteBauen();
        TonpegelStand.Text = Sprache.T("{0} Zeile(n) entfernt — in OBS ändert sich nichts.", weg.Count);
    }

    /// <summary>Alle Quellenzeilen auf die Stände der Zusammenfassungen ziehen — ohne Aufzeichnung.</summary>
    void ZeilenNachziehen()
    {
        // The flag stays set while rows are updated, and finally clears it even when an update
        // throws.
        _tonWirdGesetzt = true;
        try
        {
            foreach (var (p, (regler, wert, stumm)) in _tonzeilen)
            {
                // The row's slider shows the level clamped to its range, while the text shows the
                // real value.
                regler.Value = Math.Clamp(p.Dezibel, -60, 0);
                wert.Text = Dezibeltext(p.Dezibel);
                stumm.IsChecked = p.Stumm;
            }
            foreach (var stand in _tonkoepfe) stand();
        }
        finally { _tonWirdGesetzt = false; }
    }

    /// <summary>Die Köpfe nachziehen — Quellenzeilen werden nicht berührt.</summary>
    void KoepfeNachziehen() { _tonWirdGesetzt = true; try { foreach (var stand in _tonkoepfe) stand(); } finally { _tonWirdGesetzt = false; } }
}
