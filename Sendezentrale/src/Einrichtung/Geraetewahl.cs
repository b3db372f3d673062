using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

/// <summary>Ein Ton-Gerät, wie es OBS
/// (obs_enum_audio_monitoring_devices, GET /inputs/{Quelle}/properties,
/// PS-27) nennt: Kennung + Ansagename.</summary>
/// <param name="Name">Der Ansagename — «OBS_STD_DEFAULT» trägt den
/// OBS-Rohnamen, der für den Anwender Waschzettel-Kram ist.</param>
/// <param name="Kennung">Die Windows-Kennung. «default» steht für das
/// Windows-Standardgerät — das Sonderkraut, das keine Geräteliste
/// enthält.</param>
public sealed record Tongeraet(string Name, string Kennung)
{
    public const string Standard = "default";

    public bool IstStandard => Kennung.Equals(Standard, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Das Ergebnis der Geräte-Übersetzung.</summary>
/// <param name="Kennung">Die zu schreibende Kennung: beim Ton nie leer — ein
/// unauflösbares Gerät wird zu «default».</param>
/// <param name="Grund">Was geändert wurde — leer heißt: so, wie
/// gewünscht, nichts zu melden.</param>
/// <param name="Eindeutig">Ob die Wahl eindeutig ist; bei einer
/// Mehrdeutigkeit ist sie falsch, und das ⚠ steht schon im Grund.</param>
/// <param name="Name">Der Name des gewählten Geräts — den zu marken ist
/// nicht dasselbe wie «das Gewünschte trug einen Namen»: eine KENNUNG
/// kann gewählt, ihr Name aber nicht gekannt sein, und «OBS_STD_DEFAULT»
/// wird erst per Gerätebeschreibung (DEFAULTDEVICENAME) ein Name (PS-17).
/// </param>
public sealed record Geraetebefund(
    string Kennung,
    string Grund,
    bool Eindeutig,
    string Name = "");

/// <summary>Welches Mikrofon-Gerät eine BEGONNENE Quelle an sich bindet (PS-27) —
/// reine Logik, unit­getestet. Die Finger geben ihr Wahlpublikum aus den
/// TATSÄCHLICHEN Geräten beider Richtungen (eingang/&lt;Quelltyp&gt;/geraete) und
/// gewählt aus den Quell-Einstellungen (device_id, mit «default» für das
/// Windows-Standardgerät).</summary>
public static class Geraetewahl
{
    /// <summary>Welche Wahl trifft PS-27 an einer Quelle?
    /// <br/>1. Was in der Quelle GEWÄHLT ist, gilt — und zählt nur, wo es ein
    /// Gerät seiner Art gibt; «default» zählt immer («Standard» kann auf jedem
    /// Rechner stehen, bleibt bis zur Wahl im Quell-Eigenschaften-Dialog).
    /// <br/>2. Sonst die GESEHENE Kennung aus DIESEM OBS.
    /// <br/>3. Sonst der GEMERKTE Name.
    /// <br/>4. Sonst Name gegen Name über die Geräte DER QUELLEN-ART (nur das
    /// Aktuellste zählt). Gibt es mehrere mögliche Treffer oder keinen —
    /// «Standard» und ⚠ Quelle ansehen statt zu raten.</summary>
    public static Geraetebefund Waehlen(
        IReadOnlyList<Tongeraet> geraete,
        string gewuenscht,
        string quellenname,
        string? gemerkterName = null,
        string? gewaehlt = null)
    {
        // A null request is treated like an empty one, so the later steps can compare against an
        // empty string instead of checking for null.
        var wunsch = (gewuenscht ?? string.Empty).Trim();
        // Keine Geräteliste, kein Test: die Einstellung bleibt unberührt.
        if (geraete.Count == 0)
            return new Geraetebefund(wunsch.ToString(), Sprache.T("OBS nennt keine Geräte — die Einstellung bleibt, wie sie ist."), true);
        // Was in der Quelle GEWÄHLT steht, gilt — und zählt nur, wo es ein Gerät
        // seiner Art gibt; «default» zählt immer («Standard» kann auf jedem
        // Rechner stehen und bleibt bis zur Wahl im Quell-Eigenschaften-Dialog).
        var wahl = (gewaehlt ?? string.Empty).Trim();
        // Only a non-empty selection is honoured; an empty or whitespace selection drops straight
        // through to the seen ID.
        if (wahl.Length > 0)
        {
            // A selection of "default" always resolves, even when the list has no default entry,
            // because a synthetic default device is built; any other selection must match a
            // non-default device by name, ignoring case.
            var gew = wahl.Equals(Tongeraet.Standard, StringComparison.OrdinalIgnoreCase)
                ? geraete.FirstOrDefault(g => g.IstStandard) ?? new Tongeraet(string.Empty, Tongeraet.Standard)
                : geraete.FirstOrDefault(g => !g.IstStandard
                    && g.Name.Equals(wahl, StringComparison.OrdinalIgnoreCase));
            if (gew is not null)
            {
                // The default device reports an empty display name, because its listed name is the
                // raw placeholder and not something to show the user.
                var anzeige = gew.IstStandard ? string.Empty : gew.Name;
                // A message is produced only when the chosen ID differs from the requested one; if
                // they match, the result carries an empty reason, meaning nothing changed.
                if (!gew.Kennung.Equals(wunsch, StringComparison.OrdinalIgnoreCase))
                    return new Geraetebefund(gew.Kennung,
                        gew.IstStandard
                            ? Sprache.T("«{0}»: Windows-Standardgerät (in ⚙ Bild und Ton gewählt).", quellenname)
                            : Sprache.T("«{0}»: Gerät «{1}» (in ⚙ Bild und Ton gewählt).", quellenname, gew.Name),
                        true, anzeige);
                return new Geraetebefund(gew.Kennung, string.Empty, true, anzeige);
            }
        }

        // 2. Die gesehene Kennung aus DIESEM OBS.
        if (wunsch.Length > 0)
        {
            // GELUNGEN — die Kennung ist in den Geräten der Quellen-Art zu
            // finden, ihr Name reist mit.
            var treffer = geraete.FirstOrDefault(g => g.Kennung.Equals(wunsch, StringComparison.OrdinalIgnoreCase));
            // The requested ID is returned as given, not the list entry's spelling, so a match
            // that differs only in case writes nothing new.
            if (treffer is not null)
                return new Geraetebefund(wunsch, string.Empty, true, treffer.Name);
        }

        // 3. Der GEMERKTE Name — noch unter der laufenden OBS-Sitzung gelernt
        // (PS-19). Gewählt ist, was wirklich da ist: die Kennung ist weg, der
        // Name lebt.
        if ((gemerkterName ?? string.Empty).Trim().Length > 0)
        {
            // The remembered name is compared after trimming and ignoring case; the first matching
            // device wins, even if several share that name.
            var treffer = geraete
                .FirstOrDefault(g => g.Name.Equals(gemerkterName!.Trim(), StringComparison.OrdinalIgnoreCase));
            if (treffer is not null)
                return new Geraetebefund(treffer.Kennung,
                    Sprache.T("«{0}»: Die übernommene Gerätekennung gibt es nicht mehr — Windows vergibt sie nach Treiber-Update oder Anschlusswechsel neu. Gewählt wurde «{1}», das zuletzt hier stand.", quellenname, treffer.Name),
                    true, treffer.Name);
        }

        // 4. Gerätename gegen Gerätename über die Geräte DER QUELLEN-ART —
        // nur die besten Treffer zählen.
        var nach = NachNamen(geraete, quellenname);
        // Exactly one best name match is accepted as an unambiguous choice.
        if (nach.Count == 1)
            return new Geraetebefund(nach[0].Kennung,
                Sprache.T("«{0}»: Die übernommene Gerätekennung gibt es nicht mehr — Windows vergibt sie nach Treiber-Update oder Anschlusswechsel neu. Gewählt wurde «{1}», weil es zum Namen der Quelle passt.", quellenname, nach[0].Name),
                true, nach[0].Name);
        // A tie never guesses: it falls back to "default", lists the candidates and marks the
        // result as ambiguous.
        if (nach.Count > 1)
            return new Geraetebefund(Tongeraet.Standard,
                Sprache.T("⚠ «{0}»: Die übernommene Gerätekennung gibt es nicht mehr, und es passen mehrere Geräte: {1}. Bis zur Wahl in OBS gilt «Standard».", quellenname, string.Join(" · ", nach.Select(t => t.Name))),
                false);
        // With no name match, audio still gets "default", so the audio ID is never empty; only the
        // warning tells the user to choose.
        return new Geraetebefund(Tongeraet.Standard,
            Sprache.T("⚠ «{0}»: Die übernommene Gerätekennung gibt es nicht mehr, und kein Gerätename passt zur Quelle. Es gilt «Standard» — in OBS bei den Eigenschaften der Quelle das richtige Gerät wählen ({1} zur Auswahl).", quellenname, geraete.Count),
            false);
    }

    /// <summary>Welches Video-Eingangsgerät (Kamera) eine begonnene Kamera-Quelle
    /// an sich bindet (PS-27 Ziel 2) — reine Logik, unit­getestet. Die
    /// Mikrofon-Logik, auf Videoebene: dasselbe Windows-Zeiger-Problem.
    /// <br/>1. Was im Element GEWÄHLT ist (<paramref name="gewaehlt"/>) gilt —
    /// hat der Nutzer die Wahl getroffen, behandelt sie OBS so.
    /// <br/>2. Sonst die GESEHENE Kennung (<paramref name="jetzt"/>) aus DIESEM
    /// OBS.
    /// <br/>3. Sonst der GEMERKTE Name (<paramref name="gemerkterName"/>), unter
    /// der laufenden OBS-Sitzung gelernt (PS-19).
    /// <br/>4. Sonst Name gegen Name über die Videogeräte dieses OBS; danach die
    /// einzige echte Kamera, danach die Kamera, die die anderen Quellen der
    /// Sammlung führen. Bleibt es offen: Meldung mit den Kamera-Namen und ⚠.
    /// <br/><b>Virtuelle Kameras zählen im Rückfall nicht mit</b> — «OBS-Camera»
    /// und «Snap Camera» liegen auf jedem OBS-Rechner und sind nie die gemeinte
    /// Kamera.</summary>
    /// <param name="gewaehlt">Der Name der im Element dieser Quelle GEWÄHLTEN
    /// Kamera; leer, wenn keine gewählt ist.</param>
    public static Geraetebefund KameraWaehlen(
        IReadOnlyList<Tongeraet> geraete,
        string jetzt,
        string quellenname,
        string? gemerkterName = null,
        string? gewaehlt = null,
        IReadOnlyCollection<string>? inDerSammlung = null)
    {
        // Die GELESENE Geräteliste, «Standard» aus.
        var kameras = geraete.Where(g => !g.IstStandard).ToList();
        // Unlike audio, a stale camera ID is not replaced by "default"; unresolved cases below
        // return an empty ID instead.
        var kennung = (jetzt ?? string.Empty).Trim();
        // KEINE KAMERA angesteckt? Dann Meldung mit der Warnung.
        if (kameras.Count == 0)
            return new Geraetebefund(string.Empty,
                Sprache.T("⚠ «{0}»: OBS nennt keine Kamera — ist sie angeschlossen?", quellenname),
                false);
        // 1. Was im Element GEWÄHLT ist (der Name der Kamera) gilt.
        if ((gewaehlt ?? string.Empty).Trim().Length > 0)
        {
            var gew = kameras.FirstOrDefault(
                g => g.Name.Equals(gewaehlt!.Trim(), StringComparison.OrdinalIgnoreCase));
            if (gew is not null)
            {
                // If the ID matches except for case, the seen ID is kept and no message is
                // produced.
                if (!gew.Kennung.Equals(kennung, StringComparison.OrdinalIgnoreCase))
                    return new Geraetebefund(gew.Kennung,
                        Sprache.T("«{0}»: Gerät «{1}» (am Kamera-Element gewählt).", quellenname, gew.Name),
                        true, gew.Name);
                return new Geraetebefund(kennung, string.Empty, true, gew.Name);
            }
        }
        // 2. Die gesehene Kennung aus DIESEM OBS.
        if (kennung.Length > 0)
        {
            var treffer = kameras.FirstOrDefault(g => g.Kennung.Equals(kennung, StringComparison.OrdinalIgnoreCase));
            if (treffer is not null)
                return new Geraetebefund(kennung, string.Empty, true, treffer.Name);
        }
        // Die Quelle hat keine Kamera gewählt — «in der Quelle war keine Kamera
        // gewählt», ein anderer Satz als «Kennung veraltet» (der Rest ist gleich).
        var anfang = kennung.Length == 0
            ? Sprache.T("In der Quelle war keine Kamera gewählt")
            : Sprache.T("Die übernommene Kamerakennung gibt es nicht mehr — Windows vergibt sie nach Treiber-Update oder Anschlusswechsel neu");
        // 3. Der GEMERKTE Name — noch unter der laufenden OBS-Sitzung gelernt
        // (PS-19). Gewählt ist, was wirklich da ist: die Kennung ist weg, der
        // Name lebt.
        if ((gemerkterName ?? string.Empty).Trim().Length > 0)
        {
            var treffer = kameras
                .FirstOrDefault(g => g.Name.Equals(gemerkterName!.Trim(), StringComparison.OrdinalIgnoreCase));
            if (treffer is not null)
                return new Geraetebefund(treffer.Kennung,
                    Sprache.T("«{0}»: {1}. Gewählt wurde «{2}», das zuletzt hier stand.", quellenname, anfang, treffer.Name),
                    true, treffer.Name);
        }
        // 4. Name gegen Name über die Videogeräte dieses OBS — nur die besten
        // Treffer zählen.
        var nach = NachNamen(kameras, quellenname);
        if (nach.Count == 1)
            return new Geraetebefund(nach[0].Kennung,
                Sprache.T("«{0}»: {1}. Gewählt wurde «{2}», weil es zum Namen der Quelle passt.", quellenname, anfang, nach[0].Name),
                true, nach[0].Name);
        // Mehrere oder keine in Frage — gibt es neben virtuellen Kameras nur
        // eine echte, ist sie die gemeinte.
        var reale = kameras.Where(k => !IstVirtuell(k.Name)).ToList();
        // Virtual cameras are filtered out only at this point; steps 1 to 4 may still pick a
        // virtual camera by selection, ID or name.
        if (reale.Count == 1)
            return new Geraetebefund(reale[0].Kennung,
                Sprache.T("«{0}»: {1}. Gewählt wurde die einzige Kamera «{2}»", quellenname, anfang, reale[0].Name)
                + (kameras.Count > 1 ? Sprache.T(" (virtuelle nicht mitgezählt: {0}).", string.Join(" · ", kameras.Where(k => IstVirtuell(k.Name)).Select(k => k.Name))) : "."),
                true, reale[0].Name);
        // Gleichstand: führen die anderen Quellen DIESER Sammlung genau eine
        // dieser Kameras, gilt sie (PS-30) — statt schweigend zu raten.
        var geteilt = (inDerSammlung ?? [])
            .Select(n => kameras.FirstOrDefault(g => g.Name.Equals(n.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Where(g => g is not null)
            .Select(g => g!)
            .DistinctBy(g => g.Kennung, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Several collection sources naming the same camera are collapsed by ID, so they count as
        // one agreement; zero or two different cameras fall through to the warning.
        if (geteilt.Count == 1)
            return new Geraetebefund(geteilt[0].Kennung,
                Sprache.T("«{0}»: {1}. Gewählt wurde «{2}» wie bei den anderen Kameras dieser Sammlung.", quellenname, anfang, geteilt[0].Name),
                true, geteilt[0].Name);
        // The warning lists the narrowest ambiguous set: tied name matches first, then the real
        // cameras, then all cameras.
        var kameras2 = nach.Count > 1 ? nach : (reale.Count > 1 ? reale : kameras);
        return new Geraetebefund(string.Empty,
            Sprache.T("⚠ «{0}»: {1}, und es kommen {2} Kameras in Frage ({3}) — in 01 Design → Elemente → Kamera bei «Gerät» wählen.", quellenname, anfang, kameras2.Count, string.Join(" · ", kameras2.Select(g => g.Name))),
            false);
    }

    /// <summary>Welches Kamera-Format eine angesteckte Kamera liefert (PS-27
    /// Ziel 2) — reine Logik, unit­getestet.
    /// <br/>Gewählt wird das Wahrscheinlichste, nicht das Größte: ist das
    /// <paramref name="wunsch"/>format ein Format, das die Kamera wirklich
    /// anbietet, gilt es — sie muss nicht Full HD können, bevor die Norm bei
    /// ihr stimmt. Sonst 1920×1080, würde die Kamera es anbieten. Sonst das
    /// größte 16:9-Format. Sonst das größte Format überhaupt.</summary>
    public static Bildformat Kameraaufloesung(
        IReadOnlyList<Bildformat> angebot,
        Bildformat? wunsch)
    {
        // The wish is used only if it is valid and offered exactly; a 1280x720 wish beats
        // 1920x1080 on a camera that offers both.
        if (wunsch is { } w && w.Taugt && angebot.Contains(w))
            return w;
        var full = new Bildformat(1920, 1080);
        if (angebot.Contains(full))
            return full;
        var sechzehnNeun = angebot
            .Where(Breitbild.IstSechzehnNeuntel)
            .OrderByDescending(f => (long)f.Breite * f.Hoehe)
            .FirstOrDefault();
        // If no format is 16:9, FirstOrDefault gives the default value, which is expected to fail
        // Taugt; then the largest format of any shape is used. An empty offer list throws at
        // First().
        if (!sechzehnNeun.Taugt)
            return angebot.OrderByDescending(f => (long)f.Breite * f.Hoehe).First();
        return sechzehnNeun;
    }

    /// <summary>Virtuelle Kameras — «OBS Virtual Camera», «Snap Camera», «NVIDIA
    /// Broadcast» liegen auf jedem OBS-Rechner, werden nie die gemeinte Kamera
    /// sein und zählen im Rückfall nicht mit (PS-27 Ziel 2).</summary>
    public static bool IstVirtuell(string name)
    {
        // Matching is a lowercase substring test, so any name containing "virtual", for example,
        // counts as virtual.
        var n = (name ?? string.Empty).ToLowerInvariant();
        return n.Contains("virtual") || n.Contains("virtuell")
            || n.Contains("obs-camera") || n.Contains("obs camera")
            || n.Contains("snap camera") || n.Contains("nvidia broadcast")
            || n.Contains("ndi webcam");
    }

    /// <summary>Name gegen Name in der Geräteliste einer QUELLEN-ART (PS-17
    /// Erfindung 5): die Geräte, deren Wortschnittpunkt mit dem Quellennamen
    /// am größten ist. «default» steht nie zur Wahl (es ist keine Kennung),
    /// auch nicht beim Namens-Gleichstand. Kein Treffer → leer.</summary>
    public static IReadOnlyList<Tongeraet> NachNamen(IReadOnlyList<Tongeraet> geraete, string quellenname)
    {
        var woerter = Woerter(quellenname);
        // A source name with no usable words (all under two characters) matches nothing, rather
        // than matching every device.
        if (woerter.Count == 0)
            return [];
        var bewertet = geraete
            .Where(g => !g.IstStandard)
            .Select(g => (Geraet: g, Punkte: Punkte(woerter, g.Name)))
            .Where(x => x.Punkte > 0)
            .ToList();
        if (bewertet.Count == 0)
            return [];
        var beste = bewertet.Max(x => x.Punkte);
        // All devices sharing the top score are returned; callers treat more than one as
        // ambiguous.
        return bewertet.Where(x => x.Punkte == beste).Select(x => x.Geraet).ToList();
    }

    /// <summary>Wie viele Quellennamen-Wörter tauchen im (entkernten)
    /// Gerätename auf?</summary>
    public static int Punkte(IReadOnlyList<string> woerter, string geraetename)
    {
        var kern = Kern(geraetename);
        // Containment is a substring test on the stripped name: the word "cam" scores against
        // "webcam".
        return woerter.Count(w => kern.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>Groß- und Sonderzeichen weg, gut benutzbare Wörter (ab 2
    /// Zeichen).</summary>
    public static IReadOnlyList<string> Woerter(string name) =>
        (name ?? string.Empty).Split([' ', '-', '_', '(', ')', '.', ',', '/', '\\', '+'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Kern)
            .Where(w => w.Length >= 2)
            .ToList();

    /// <summary>Entkernt: nur Klein-Buchstaben und Ziffern — so beißt sich
    /// eine Windows-Gerätename gegen den Quellennamen (Schreibung egal,
    /// Sonderzeichen egal).</summary>
    public static string Kern(string text)
    {
        var sb = new System.Text.StringBuilder((text ?? string.Empty).Length);
        // Lowercasing happens before filtering, so comparisons further down can be ordinal.
        foreach (var zeichen in (text ?? string.Empty).ToLowerInvariant())
            if (char.IsLetterOrDigit(zeichen))
                sb.Append(zeichen);
        return sb.ToString();
    }
}
