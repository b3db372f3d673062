/*
 * The quality page of the main window keeps the canvas, stream and recording choices in the
 * settings. It compares them with computed suggestions and with the OBS profile state held in
 * _qualitaetsstand and _qualitaetsbefund, and shows the result as marks, status lines and a
 * colored summary line. Every change of a choice goes through QualitaetMerken, which saves if
 * allowed and queues a refill of the fields. QualitaetSoll builds the full target setup; the
 * summary line and the "set everything right" button both use it, so they always agree on what
 * counts as a deviation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public partial class MainWindow
{
    private void QualitaetLeinwand_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Returns early while _qualitaetFuellt is set, when the selected item carries no
        // Bildformat tag, or when the format equals the current Leinwand, so selecting the same
        // canvas again neither saves nor resets output sizes.
        if (_qualitaetFuellt || QualitaetLeinwandWahl.SelectedItem is not ComboBoxItem { Tag: Bildformat neu }
            || neu == Leinwand)
            return;
        // The loop that follows empties a saved output size that equals the new canvas, is wider
        // or taller than it, or is missing from Qualitaetsplan.Groessen(neu). For example, a
        // 1920x1080 stream against a new 1280x720 canvas fails on width and becomes "". Sizes that
        // Bildformat.Lesen cannot parse are left as they are.
        Wahl.Leinwand = Qualitaetsplan.Text(neu);
        // Nur die Ausgaben, die nicht mehr in die Leinwand passen, gehen zurück auf «gleich» —
        // die anderen behalten ihre Wahl.
        foreach (var w in new[] { Wahl.Stream, Wahl.Aufnahme })
            if (Bildformat.Lesen(w.Groesse) is { } bisher
                && (bisher == neu || bisher.Breite > neu.Breite || bisher.Hoehe > neu.Hoehe || !Qualitaetsplan.Groessen(neu).Contains(bisher)))
                w.Groesse = "";
        QualitaetMerken();
        // Compares against the canvas last read from the OBS profile, so the text points to the
        // write command only when the two differ.
        QualitaetStand.Text = _qualitaetsstand is { } altStand && altStand.Leinwand != neu
            ? Sprache.T("Leinwand {0} gewählt, in OBS steht {1} — «⋯ → In OBS übernehmen» setzt sie.", neu, altStand.Leinwand)
            : Sprache.T("Leinwand {0}.", neu);
        LeinwandWarnungZeigen();
    }

    private void LeinwandWarnungZeigen()
    {
        // Without the warning element there is nothing to update, and the hint and warning texts
        // below are not touched.
        if (QualitaetLeinwandWarnung is null)
            return;
        var (schirm, attribut) = Leinwandbezug();
        // The hint is only computed when Leinwandbezug found a game size or monitor; an empty hint
        // collapses its text block.
        var hinweis = schirm is { } s ? Breitbild.Leinwandhinweis(s, attribut) : "";
        QualitaetLeinwandHinweis.Text = Sprache.T(hinweis);
        QualitaetLeinwandHinweis.Visibility = hinweis.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        var warnung = Breitbild.Leinwandwarnung(Leinwand, schirm, attribut);
        // When Breitbild reports nothing, a usable canvas that is still in OBS and is not 16:9
        // becomes the warning instead.
        if (warnung.Length == 0 && _qualitaetsstand is { Leinwand.Taugt: true } geschrieben
            && !Breitbild.IstSechzehnNeuntel(geschrieben.Leinwand))
            warnung = Sprache.T("⚠ In OBS steht noch {0} — «Alles richtig einstellen» setzt die passende Leinwand.", geschrieben.Leinwand);
        QualitaetLeinwandWarnung.Text = Sprache.T(warnung);
        QualitaetLeinwandWarnung.Visibility = warnung.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Spielgrösse zuerst, danach der massgebliche Bildschirm.
    private (Bildformat? Aufloesung, string Attribut) Leinwandbezug()
        => _spielgroesse is { Taugt: true } spiel ? (spiel, "Spiel")
        : Bildschirme.Massgeblich() is { } monitor ? (monitor.Aufloesung, "Monitor") : (null, "");

    private void QualitaetMarkenZeigen()
    {
        var vorschlag = QualitaetVorschlagJetzt();
        // A field whose Vorschlag delegate is null, or yields null, gets no mark. The comparison
        // ignores case, and Hidden keeps the mark's layout space so the row does not shift.
        foreach (var feld in _qfelder)
        {
            var soll = feld.Vorschlag?.Invoke(vorschlag);
            var anders = soll is not null && !string.Equals(soll, feld.Lesen(Wahl), StringComparison.OrdinalIgnoreCase);
            feld.Marke.Visibility = anders ? Visibility.Visible : Visibility.Hidden;
            feld.Marke.ToolTip = anders ? Sprache.T("Vorschlag: {0}", Sprache.T(feld.Anzeige(soll!))) : null;
        }
        QualitaetRichtigZeigen();
    }

    private Qualitaetswahl QualitaetVorschlagJetzt()
        => Qualitaetsplan.Vorschlag(Leinwand, Bildrate, Wahl.Ziel, Wahl.Aufnahme.Videocodec, Wahl);

    /// <summary>
    /// Tries AV1, then HEVC, then H264, and takes the first codec for which the encoder report has
    /// an encoder. With an empty report only H264 qualifies, and if nothing matches the default is
    /// H264 as well.
    /// </summary>
    private Videocodec BesterCodec() => new Videocodec[]
    {
        Videocodec.Av1,
        Videocodec.Hevc,
        Videocodec.H264,
    }.FirstOrDefault(c => _qualitaetsKodierer.Count == 0
        ? c is Videocodec.H264
        : Obsbericht.KodiererFuer(_qualitaetsKodierer, c) is not null, Videocodec.H264);

    private void QualitaetMerken()
    {
        // Marks the choice as set by the user before saving, so the flag is stored with it.
        Wahl.Festgelegt = true;
        if (_stand.DarfSpeichern)
        {
            // A failing save does not stop the method; the error message goes into the status
            // line.
            try { EinstellungenSpeicher.Speichern(_einstellungen); }
            catch (Exception ex) { QualitaetStand.Text = Sprache.T("Die Einstellungen liessen sich nicht sichern: {0}", ex.Message); }
        }
        // Background priority runs the refill after the current event handling has finished,
        // instead of inside the selection change that triggered it.
        Dispatcher.BeginInvoke(QualitaetFelderFuellen, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void QualitaetStandZeigen()
    {
        // Without profile state every status text is cleared and the method returns before
        // QualitaetRichtigZeigen runs.
        if (_qualitaetsstand is not { } stand)
        {
            QualitaetLeinwand.Text = "";
            QualitaetStand.Text = "Kein OBS-Profil gefunden.";
            if (_qStreamStand is not null) _qStreamStand.Text = "";
            if (_qAufnahmeStand is not null) _qAufnahmeStand.Text = "";
            return;
        }
        // The sample rate is in Hz: 48000 shows as "48 kHz" and 44100 as "44.1 kHz" in the current
        // culture's number format. A rate of 0 adds nothing.
        QualitaetLeinwand.Text = Sprache.T("{0} Bilder", stand.Fps) + (stand.Abtastrate > 0 ? $" · {stand.Abtastrate / 1000.0:0.#} kHz" : "");
        var befund = _qualitaetsbefund;
        if (_qStreamStand is not null)
            _qStreamStand.Text = befund?.Stream is { } s ? Laufzeile(s, befund.Fps, Wahl.Sendeweg, befund.StreamTonbitrate) : "Noch nicht gesendet.";
        if (_qAufnahmeStand is not null)
            _qAufnahmeStand.Text = befund?.Aufnahme is { } a ? Laufzeile(a, befund.Fps, Sendeweg.Aufnahme, befund.AufnahmeTonbitrate) : "Noch nicht aufgenommen.";
        var spiel = new List<string> { Sprache.T("Profil «{0}»", stand.Profilname), Sprache.T(ObsProgramm.Laeuft() ? "OBS läuft" : "OBS ist beendet") };
        if (befund is { Leistungsproblem: true })
            spiel.Add(Sprache.T("⚠ zuletzt {0:0.0} % Bilder beim Zeichnen, {1:0.0} % beim Kodieren verloren — mehr Bits machen das schlimmer",
                befund.VerloreneProzent, befund.UebersprungeneProzent));
        QualitaetStand.Text = string.Join(" · ", spiel);
        QualitaetRichtigZeigen();
    }

    private static string Laufzeile(Kodiererlauf l, int fps, Sendeweg weg, int ton)
    {
        var satz = $"{l.Groesse} · {Sendequalitaet.Codecname(l.Codec)} · " + (l.Ratensteuerung.Equals("CQP", StringComparison.OrdinalIgnoreCase) ? $"CQP {l.Cqp}" : $"{l.Ratensteuerung} {l.Bitrate}") + (ton > 0 ? " · " + Sprache.T("Ton {0}", ton) : "");
        // CQP runs, an unknown frame rate or an unusable size cannot be compared with a bitrate
        // recommendation, so they are reported as fine.
        if (l.Ratensteuerung.Equals("CQP", StringComparison.OrdinalIgnoreCase) || fps <= 0 || !l.Groesse.Taugt)
            return Sprache.T("✓ Zuletzt {0}", satz);
        var vorgabe = Sendequalitaet.VorgabeFuer(weg, l.Groesse, fps, l.Codec);
        // The percentage is bitrate over the recommendation's midpoint: 3000 against a Mitte of
        // 6000 gives 50 %. Math.Max avoids a division by zero.
        return Sendequalitaet.Bewerten(l.Bitrate, vorgabe) == Guete.ZuWenig
            ? Sprache.T("⚠ Zuletzt {0} — {1} % der Empfehlung", satz, (int)Math.Round(100.0 * l.Bitrate / Math.Max(1, vorgabe.Mitte)))
            : Sprache.T("✓ Zuletzt {0}", satz);
    }

    /// <summary>
    /// The canvas itself appears as "", meaning "same as canvas"; Groessentext maps "" and
    /// unreadable values back to the current Leinwand.
    /// </summary>
    private IEnumerable<string> Groessenwerte()
        => Qualitaetsplan.Groessen(Leinwand).Select(g => g == Leinwand ? "" : Qualitaetsplan.Text(g));

    private string Groessentext(string wert) => (Bildformat.Lesen(wert) ?? Leinwand).ToString();

    // Ohne Kodiererbericht bleiben alle drei wählbar.
    private IEnumerable<string> Codecwerte()
    {
        // Offered in the order H264, HEVC, AV1, each only if the report has an encoder for it.
        foreach (var c in new[] { Videocodec.H264, Videocodec.Hevc, Videocodec.Av1 })
            if (_qualitaetsKodierer.Count == 0 || Obsbericht.KodiererFuer(_qualitaetsKodierer, c) is not null)
                yield return Bildguetewahl.Kennung(c);
    }

    private static string Codectext(string wert) => Sendequalitaet.Codecname(Bildguetewahl.AusKennung(wert));

    /// <summary>
    /// Invariant formatting keeps the values free of thousands separators, so they match what Zahl
    /// reads back.
    /// </summary>
    private static IEnumerable<string> Bildbitraten()
        => new[] { 2500, 3500, 4500, 6000, 8000, 12000, 16000, 24000, 35000, 50000 }.Select(Zahltext);

    private static IEnumerable<string> Tonwerte() => Qualitaetsplan.Tonbitraten.Select(Zahltext);

    // Tag-vs-Anzeige: das Dropdown zeigt den Namen, der Wert geht als Tag zum Code.
    private static IEnumerable<string> Vorgabewerte() => Qualitaetsplan.Vorgaben.Select(v => v.Wert);

    private static string Vorgabetext(string wert)
    {
        // If no preset matches, bezeichner is null and the raw value is shown untranslated.
        var bezeichner = Qualitaetsplan.Vorgaben.FirstOrDefault(v => v.Wert.Equals(wert, StringComparison.OrdinalIgnoreCase)).Bedeutung;
        return bezeichner is null ? wert : Sprache.T(bezeichner);
    }

    // Einheitenbezeichner («kbit/s», «s») gehen nicht durch den Übersetzer: sie stehen fest.
    private static string Kbit(string wert) => wert + " kbit/s";

    private static string Sekunden(string wert) => wert + " s";

    private static string Zahltext(int n) => n.ToString(CultureInfo.InvariantCulture);

    // Tippen ist erlaubt: nur die Ziffern zählen.
    private static int Zahl(string t)
        => int.TryParse(Ziffern(t), out var n) ? n : 0;

    /// <summary>
    /// Keeps only digits, so Zahl turns "12 000 kbit/s" into 12000. Text without digits, or a
    /// number above int.MaxValue, makes TryParse fail and Zahl returns 0.
    /// </summary>
    private static string Ziffern(string t) => new string(t.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Returns Ok false only for a non-16:9 canvas or a recording bitrate rated too low. A missing
    /// log, missing data or a read error all count as Ok with an explanatory text.
    /// </summary>
    private (bool Ok, string Text) Bildguetehaken()
    {
        try
        {
            var datei = Obsbericht.NeuestesMitLauf(12);
            if (datei is null) return (true, "Qualität noch ungeprüft");
            var stand = Obsbericht.Lesen(datei);
            if (stand.Leinwand is { } format && format.Taugt && !Breitbild.IstSechzehnNeuntel(format))
                return (false, Sprache.T("Leinwand {0} ist nicht 16:9 — Vorschlag {1}", format, Breitbild.LeinwandVorschlag(format)));
            if (stand.Aufnahme is not { } ausgang || stand.Fps <= 0) return (true, "Qualität noch ungeprüft");
            if (ausgang.Ratensteuerung.Equals("CQP", StringComparison.OrdinalIgnoreCase))
                return (true, Sprache.T("Aufnahme mit CQP {0}", ausgang.Cqp));
            // The message names vorgabe.Bis, the upper end of the recommendation, as the target
            // value.
            var vorgabe = Sendequalitaet.VorgabeFuer(Sendeweg.Aufnahme, ausgang.Groesse, stand.Fps, ausgang.Codec);
            return Sendequalitaet.Bewerten(ausgang.Bitrate, vorgabe) == Guete.ZuWenig
                ? (false, Sprache.T("Aufnahme nur {0} statt {1} kbit/s", ausgang.Bitrate, vorgabe.Bis))
                : (true, Sprache.T("Aufnahme {0} kbit/s bei {1}", ausgang.Bitrate, ausgang.Groesse));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (true, "Qualität nicht lesbar");
        }
    }

    // «Holen»: die beiden Ausgaben aus dem Profil.
    private void QualitaetHolen_Click(object sender, RoutedEventArgs e)
    {
        // Without profile state after QualitaetZeigen nothing is fetched and the stored choice
        // stays unchanged.
        QualitaetZeigen();
        if (_qualitaetsstand is not { } stand) return;
        // Replaces the whole quality choice, not only the output fields.
        _einstellungen.Qualitaet = Qualitaetsplan.AusObs(stand, Wahl.Ziel);
        QualitaetMerken();
        QualitaetStand.Text = Sprache.T("Aus dem OBS-Profil «{0}» geholt.", stand.Profilname);
    }

    private void QualitaetVorschlaege_Click(object sender, RoutedEventArgs e)
    {
        // Unlike QualitaetVorschlagJetzt, which keeps the recording codec, this uses the best
        // available codec.
        var soll = Qualitaetsplan.Vorschlag(Leinwand, Bildrate, Wahl.Ziel, BesterCodec(), Wahl);
        _einstellungen.Qualitaet = soll;
        QualitaetMerken();
        QualitaetStand.Text = Sprache.T("Vorschläge für {0} bei {1} Bildern eingesetzt — «⋯ → In OBS übernehmen» schreibt sie ins Profil.", Leinwand, Bildrate);
    }

    private (Qualitaetswahl Soll, Bildformat Leinwand) QualitaetSoll()
    {
        // Prefers a 16:9 suggestion for the game size or monitor. Without one, it keeps the
        // current canvas if it is already 16:9, or else suggests a 16:9 canvas for it.
        var leinwand = Leinwandbezug().Aufloesung is { } schirm ? Breitbild.LeinwandVorschlag(schirm)
            : Breitbild.IstSechzehnNeuntel(Leinwand) ? Leinwand
            : Breitbild.LeinwandVorschlag(Leinwand);
        // A stream target found in the profile folder wins over the chosen Wahl.Ziel.
        var ziel = _qualitaetsstand is { } stand ? Obsuebernahme.Streamziel(stand.Ordner) ?? Wahl.Ziel : Wahl.Ziel;
        var soll = Qualitaetsplan.Vorschlag(leinwand, Bildrate, ziel, BesterCodec(), Wahl);
        soll.Leinwand = Qualitaetsplan.Text(leinwand);
        soll.Festgelegt = true;
        return (soll, leinwand);
    }

    // Farbe der Zeile: Grün wenn OBS alles hat, sonst WarnBrush.
    private void QualitaetRichtigZeigen()
    {
        if (QualitaetRichtig is null) return;
        if (_qualitaetsstand is not { } stand)
        {
            QualitaetRichtig.Text = "⚠ Kein OBS-Profil gefunden — OBS einmal starten und wieder schliessen.";
            QualitaetRichtig.Foreground = (System.Windows.Media.Brush)FindResource("WarnBrush");
            QualitaetRichtig.ToolTip = null;
            QualitaetRichtigKnopf.Visibility = Visibility.Collapsed;
            return;
        }
        var (soll, leinwand) = QualitaetSoll();
        var abweichung = Qualitaetsplan.Abweichende(soll, leinwand, stand);
        if (abweichung.Count == 0)
        {
            QualitaetRichtig.Text = "✓ OBS ist richtig eingestellt";
            QualitaetRichtig.Foreground = Hinterlegtzeichen.Gruen;
            QualitaetRichtig.ToolTip = Sprache.T("Leinwand {0} · Stream {1} · Aufnahme {2}",
                leinwand, soll.Stream.Kurz(leinwand), soll.Aufnahme.Kurz(leinwand));
            QualitaetRichtigKnopf.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Lists at most four deviations, appends " …" beyond that, and chooses singular or
            // plural wording from the count. The tooltip lists all of them.
            QualitaetRichtig.Text = Sprache.T(abweichung.Count == 1 ? "⚠ {0} Wert weicht ab: {1}" : "⚠ {0} Werte weichen ab: {1}",
                abweichung.Count, string.Join(", ", abweichung.Take(4))) + (abweichung.Count > 4 ? " …" : "");
            QualitaetRichtig.Foreground = (System.Windows.Media.Brush)FindResource("WarnBrush");
            QualitaetRichtig.ToolTip = Sprache.T("In OBS steht anders als vorgeschlagen: {0}", string.Join(", ", abweichung));
            QualitaetRichtigKnopf.Visibility = Visibility.Visible;
        }
    }

    private async void QualitaetRichtig_Click(object sender, RoutedEventArgs e)
    {
        // The order matters: the target is stored and saved, the fields are filled at once, and
        // only then is it written to OBS, so the page shows what is being written.
        var (soll, leinwand) = QualitaetSoll();
        _einstellungen.Qualitaet = soll;
        QualitaetMerken();
        QualitaetFelderFuellen();
        QualitaetStand.Text = Sprache.T("Leinwand {0} und alle Vorschläge gesetzt — wird in OBS geschrieben …", leinwand);
        await QualitaetSchreibenAsync();
    }

    // Das Mehr-Menü öffnet unter seinem Knopf.
    private void QualitaetMehr_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button knopf || knopf.ContextMenu is not { } menue) return;
        menue.PlacementTarget = knopf;
        menue.Placement = PlacementMode.Bottom;
        // Opening the context menu from code needs an explicit placement target, otherwise it
        // would not sit under the button.
        menue.IsOpen = true;
    }

    /// <summary>
    /// Writes the current choice to OBS without recomputing suggestions first.
    /// </summary>
    private async void QualitaetUebernehmen_Click(object sender, RoutedEventArgs e) => await QualitaetSchreibenAsync();
}
