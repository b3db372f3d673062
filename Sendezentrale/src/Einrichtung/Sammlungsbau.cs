using Sendezentrale.Overlay;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Baut die Szenensammlung AUS DEM OVERLAY-DESIGN: legt Szenen an und füllt sie mit
/// Quellen. Welche Quellen es gibt, kommt aus dem Design.
///
/// Reiner Plan; ausgeführt wird er an anderer Stelle.
/// </summary>
public static class Sammlungsbau
{
    /// <summary>OBS legt beim Anlegen einer Sammlung grundsätzlich diese Szene an.</summary>
    public const string ObsEigeneSzene = "Szene";

    /// <summary>Übergangs-Szene, von der aus OBS die neue Sammlung aufbaut.</summary>
    public const string Hilfsszene = "Sendezentrale baut um";

    /// <summary>OBS-Quellenart für das Gerät (Kamera, Mikrofon oder Ton des Rechners).</summary>
    public static string Geraeteart(string was) =>
        was == "Kamera" ? "dshow_input" : was == "Mikrofon" ? "wasapi_input_capture" : "wasapi_output_capture";

    public static Bauplan Planen(string sammlung,
        Einstellungen e,
        Overlaydesign design,
        IEnumerable<(string Name, string Art)> vorhanden)
    {
        // ToDictionary throws on two existing sources whose names differ only in case, since the
        // comparer treats them as one key.
        var vorhandene = vorhanden.ToDictionary(q => q.Name, q => q.Art, StringComparer.OrdinalIgnoreCase);
        var designquell = design.Hintergrund;
        var szenen = Szenenauskunft.Namen(design);

        // Live- und Bild-Szene nach ihrer Rolle im Design, sonst die Standardnamen.
        var szenenLive = Szenenauskunft.FuerRolleOder(design, "live", "Live Stream");
        var szenenBild = Szenenauskunft.FuerRolleOder(design, "bild", "Thumbnail");

        // With no scene in the "bild" role, the single thumbnail scene name, by role or the
        // default "Thumbnail", stands in, so the array is never empty.
        string[] bildszenen = Szenenauskunft.AlleFuerRolle(design, "bild") is { Count: > 0 } bildrollenszenen ? [.. bildrollenszenen] : [szenenBild];

        // Das Spiel kommt nur in Live-Szenen.
        string[] liveszenen = Szenenauskunft.AlleFuerRolle(design, "live") is { Count: > 0 } rollenszenen ? [.. rollenszenen] : [szenenLive];
        // Game scenes from the design are cut down to live scenes, so the fallback game source
        // never lands in a thumbnail or other non-live scene.
        var spielszenen = Szenenauskunft.Spielszenen(design, szenenLive)
            .Where(s => liveszenen.Contains(s, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // Tonquellen kommen in die Live-Szenen und dazu in jede eingeplante Szene.
        var tonszenen = liveszenen.ToList();
        // Planned scenes are appended after the live scenes and skipped when already present,
        // compared case-insensitively, so each scene gets the microphone and desktop audio exactly
        // once.
        tonszenen = [.. tonszenen, .. design.Szenen.Where(s => s.Eingeplant).Select(s => s.Name.Trim())
            .Where(n => !tonszenen.Contains(n, StringComparer.OrdinalIgnoreCase))];

        var schritte = new List<Bauschritt>();
        var hinweise = new List<string>();

        // Bildquellen — woher das Spielbild kommt. Jede kriegt ihre Szenen
        // aus dem Design; die Art steuert die Beschreibung und die Hinweise.
        var quellen = Bildquellen.Alle(design);
        if (quellen.Count > 0)
        {
            var spielzone = Spielzone(design);
            foreach (var quelle in quellen)
            {
                // GENAU der Name aus dem Design, ganz.
                var name = quelle.Quelle.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                var art = Bildquellen.Art(quelle);

                var live = Szenenauskunft.SzenenVon(design, quelle)
                    .Where(s => liveszenen.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();
                var was = art == "monitor_capture" ? Bildquellen.Beschreibung(quelle)
                    : Bildquellen.VomTermin(quelle) ? T("{0} — das Fenster kommt beim Sendestart vom Spiel des Termins", T(Quellarten.Text(art)))
                    : quelle.Fenster.Trim().Length > 0 ? T("{0} auf «{1}»", T(Quellarten.Text(art)), Fenstertitel(quelle.Fenster.Trim()))
                    : T("{0} OHNE festes Fenster (⚠ liefert oft ein schwarzes Bild)", T(Quellarten.Text(art)));
                foreach (var szene in live)
                {
                    // Only the main image source gets the game zone appended to its description;
                    // other image sources are described without a zone.
                    schritte.Add(new Bauschritt(szene, name, string.Empty, Bauart.Spiel, T("Bildquelle — {0}", was)
                        + (ReferenceEquals(quelle, Bildquellen.Haupt(design)) && spielzone is not null
                            ? T(" — in der Zone {0} der Leinwand (aus dem Design)", spielzone) : string.Empty)));
                }

                if (quelle.An && live.Count == 0)
                {
                    hinweise.Add(T("Die Bildquelle «{0}» liegt in keiner Live-Szene — sie kommt in keine Szene («01 Design» → Schritt 4 → «{1}» → «In Szenen» eine Live-Szene anhaken).", name, quelle.Anzeigename));
                }

                // Ohne Fenster liefert die Erfassung oft ein schwarzes Bild.
                if (art != "monitor_capture" && !Bildquellen.VomTermin(quelle) && quelle.Fenster.Trim().Length == 0)
                {
                    hinweise.Add(T("⚠ Für «{0}» ist KEIN Fenster hinterlegt. «Beliebige Vollbildanwendung» liefert oft ein schwarzes Bild — Programm starten, dann «01 Design» → «4 Elemente» → «{1}» das Fenster wählen (oder «vom Termin»).", name, quelle.Anzeigename));
                }

                // OBS legt eine Quelle je Namen nur EINMAL an:
                // bei doppeltem Namen wird nur einmal gewarnt.
                if (Bildquellen.NameDoppelt(design, quelle) && ReferenceEquals(quelle, quellen.First(x => x.Quelle.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))))
                {
                    hinweise.Add(T("⚠ Zwei Bildquellen heissen «{0}» — in OBS ist das EINE Quelle. Eine umbenennen.", name));
                }
            }
        }
        else
        {
            // Ohne Bildquelle im Design kommt das Spiel aus dem Hintergrund des Designs.
            var spiel = design.Spiel.Trim();

            // Steht keine Spielquelle im Design, heisst sie wie das Spiel.
            var spielQuelle = string.IsNullOrWhiteSpace(designquell.Spielquelle) ? spiel : designquell.Spielquelle.Trim();
            // True only when the name was taken from the game title because the design left the
            // source name blank; it drives the hint below.
            var verlegt = spielQuelle.Length > 0 && string.IsNullOrWhiteSpace(designquell.Spielquelle);

            // GENAU der Name aus dem Design — siehe Bildquellen oben.
            if (spielQuelle.Length > 0)
            {
                var fenster = designquell.Spielfenster.Trim();
                var spielzone = Spielzone(design);

                foreach (var szene in spielszenen)
                {
                    schritte.Add(new Bauschritt(szene, spielQuelle, string.Empty, Bauart.Spiel, (fenster.Length > 0 ? T("Spiel — {0} auf «{1}»", T(Quellarten.Text(designquell.Spielquellenart)), Fenstertitel(fenster))
                                        : T("Spiel — {0} OHNE festes Fenster (⚠ liefert oft ein schwarzes Bild)", T(Quellarten.Text(designquell.Spielquellenart))))
                                    + (spielzone is null ? string.Empty : T(" — in der Zone {0} der Leinwand (aus dem Design)", spielzone))));
                }

                if (spielszenen.Count == 0)
                {
                    hinweise.Add(T("Das Spiel-Element liegt in keiner Live-Szene (oder ist aus) — das Spiel kommt in keine Szene («01 Design» → Schritt 4 → Spiel → «In Szenen» eine Live-Szene anhaken)."));
                }

                if (verlegt)
                {
                    hinweise.Add(T("Die Spielquelle heisst wie das Spiel («{0}»), weil im Design keine stand. Passt der Name nicht: «01 Design» → «4 Elemente» → Spiel → «Name der Quelle in OBS».", spielQuelle));
                }

                if (fenster.Length == 0)
                {
                    hinweise.Add(T("⚠ Für «{0}» ist KEIN Fenster hinterlegt. «Beliebige Vollbildanwendung» liefert oft ein schwarzes Bild — Spiel starten, dann «01 Design» → «4 Elemente» öffnen — das Fenster wird von selbst gesucht (sonst am Spiel-Element unter «Fenster des Spiels» wählen).", spielQuelle));
                }
            }
            else
            {
                hinweise.Add(T("Keine Bildquelle im Design — die Live-Szene bleibt ohne Spiel und Bildschirm («01 Design» → «4 Elemente» → «Neues Element» → «Bildquelle»)."));
            }
        }

        // KAMERAS, MIKROFON, TON DES RECHNERS — gibt es die Quelle in der jetzigen
        // Sammlung, werden ihre Einstellungen übernommen; sonst wird sie neu angelegt.
        foreach (var (szene, quelleName, eh) in Szenenauskunft.Kameras(design, e.KameraQuelle, szenenLive)
            .Select(k => (k.Item1, k.Item2, was: "Kamera"))
            .Concat(from s in tonszenen
                    from q in new[] { (s, e.MikrofonQuelle, was: "Mikrofon"), (s, e.DesktoptonQuelle, was: "Ton des Rechners") }
                    select q))
        {
            // A blank device name in the settings means no step for that device and that scene,
            // and no hint either.
            if (quelleName.Trim().Length > 0)
            {
                // An existing source with the same name is copied by name (Abschauen) with its
                // settings; otherwise a new device source of the kind from Geraeteart is created.
                schritte.Add(vorhandene.ContainsKey(quelleName.Trim())
                    ? new Bauschritt(szene, quelleName.Trim(), quelleName.Trim(), Bauart.Abschauen, T("{0} — Einstellungen aus der jetzigen Sammlung", T(eh)))
                    : new Bauschritt(szene, quelleName.Trim(), Geraeteart(eh), Bauart.Geraet, T("{0} — neu angelegt (in der jetzigen Sammlung gibt es sie nicht), Gerät nach dem Namen gewählt", T(eh))));
            }
        }

        // DISCORD-TON — eigene Tonquelle in jeder Ton-Szene.
        if (designquell.DiscordAn(e))
        {
            var discordquelle = designquell.DiscordquelleWirksam;
            foreach (var szene in tonszenen)
            {
                schritte.Add(new Bauschritt(szene, discordquelle, string.Empty, Bauart.Programmton,
                    T("Discord-Ton — der Ton von Discord.exe, egal in welchem Kanal")));
            }
        }

        // TEAMCOACH-TON — die Stimme des TeamCoachs als EIGENE Audioquelle
        // mit eigenem Schieber im Mischer, in jeder Ton-Szene.
        if (designquell.TeamCoachAn(e))
        {
            foreach (var szene in tonszenen)
            {
                schritte.Add(new Bauschritt(szene, "TeamCoach", string.Empty, Bauart.TeamCoach,
                    T("TeamCoach-Ton — die Stimme des TeamCoachs aus SimDash, mit eigener Lautstärke im Mischer")));
            }
        }

        // VIDEO-ELEMENTE — nur in den Szenen, die das Element ankreuzt.
        foreach (var video in design.Elemente.Where(x => x.Typ.Equals("video", StringComparison.OrdinalIgnoreCase) && x.An))
        {
            if (video.Datei.Trim().Length == 0)
            {
                hinweise.Add(T("Das Video-Element «{0}» hat keine Datei — es kommt in keine Szene («01 Design» → Schritt 4 → Datei).", video.Anzeigename));
                continue;
            }

            var quelle = Videoelemente.Quellenname(design, video);
            // Bild-Szenen bekommen kein Video.
            var videoszenen = design.Szenen.Where(s => s.Rolle != "bild" && video.Szenen.Contains(s.Kennung)).ToList();
            foreach (var szene in videoszenen)
            {
                schritte.Add(new Bauschritt(szene.Name.Trim(), quelle, string.Empty, Bauart.Video, Videoelemente.Beschreibung(video)));
            }

            if (videoszenen.Count == 0)
            {
                hinweise.Add(T("Das Video-Element «{0}» liegt in keiner Szene («01 Design» → Schritt 4 → «In Szenen»).", video.Anzeigename));
            }
        }

        // THUMBNAIL — eine Bildquelle in den Bild-Szenen; die Regie legt vor
        // jeder Sendung das Bild des Termins hinein.
        var startbildquelle = designquell.StartbildquelleWirksam;
        if (startbildquelle.Length > 0)
        {
            foreach (var szene in bildszenen)
            {
                schritte.Add(new Bauschritt(szene, startbildquelle, string.Empty, Bauart.Bild,
                    T("Thumbnail — die Regie legt vor jeder Sendung das Bild des Termins hinein, formatfüllend")));
            }
        }

        // OVERLAY — eine Browser-Quelle vom Overlay-Server in jeder Szene ausser den
        // Bild-Szenen.
        var ovQuelle = designquell.OverlayquelleWirksam;
        // Every design scene except the thumbnail scenes gets the overlay; the comparison ignores
        // case, as the thumbnail list is built from role lookups.
        foreach (var szene in szenen.Where(s => !bildszenen.Contains(s, StringComparer.OrdinalIgnoreCase)))
        {
            schritte.Add(new Bauschritt(szene, ovQuelle, string.Empty, Bauart.Overlay,
                T("Overlay «{0}» — Browserquelle vom Overlay-Server, folgt der Regie", design.Name)));
        }

        // STIL-MEDIEN — Videos, Startbilder und Schlussbilder der Stile; gezählt wird
        // je Szene der passenden Rolle.
        int videos = 0;
        foreach (var stil in e.Stile)
        {
            if (stil.Quellenmarke.Length == 0)
            {
                hinweise.Add(T("Stil «{0}» hat keine Quellenkennung — seine Videos werden nicht gebaut.", stil.Name));
                continue;
            }
            (string modus, string video)[] medien =
            [
                ("start", stil.Startvideo), ("start", stil.Startschlussbild),
                ("intro", stil.Startvideo), ("pause", stil.Pausenvideo),
                ("ende", stil.Endvideo), ("ende", stil.Endschlussbild),
            ];
            foreach (var (m, video) in medien)
            {
                if (video.Trim().Length > 0)
                {
                    // The count adds one per scene of the mode's role for each non-empty medium,
                    // so "start" and "intro" both count the start video. Example: two start scenes
                    // with a start video and closing image give 4.
                    videos += Szenenauskunft.AlleFuerRolle(design, m).Count;
                }
            }

            // The hint looks only at the three videos; closing images alone do not silence it.
            if (stil.Startvideo.Trim().Length == 0 && stil.Pausenvideo.Trim().Length == 0 && stil.Endvideo.Trim().Length == 0)
            {
                hinweise.Add(T("Stil «{0}» hat keine Videos — Start-, Pausen- und Endszene bleiben leer.", stil.Name));
            }
        }

        // This is separate from the loop, which adds nothing when there are no styles.
        if (e.Stile.Count == 0)
        {
            hinweise.Add(T("Es gibt keinen Stil — ohne ihn gibt es keine Intro-, Pausen- und Outro-Videos (Seite «Stile»)."));
        }

        return new Bauplan(sammlung, szenen, schritte, videos, hinweise);
    }

    /// <summary>Modus der Szene im Design (Standard nach der Rolle).</summary>
    public static string ModusDerSzene(Overlaydesign design, string szene) => Szenenrollen.Modus(Szenenauskunft.RolleVon(design, szene));

    /// <summary>
    /// Namen der Quellen aus dem Plan, die das Design mitbringt: übernommene und neu
    /// angelegte Geräte, Bild- und Videoquellen sowie jede Bildquelle ausser der Haupt-Bildquelle.
    /// </summary>
    public static IReadOnlySet<string> Designquellen(Bauplan plan, Overlaydesign design)
    {
        var haupt = Bildquellen.Haupt(design);
        var namen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var schritt in plan.Schritte)
        {
            // Device, copied, thumbnail and video steps always count; game steps count only for an
            // image source other than the main one, so the main game capture and the fallback game
            // source stay out of the set.
            if (schritt.Art is Bauart.Abschauen or Bauart.Bild or Bauart.Video or Bauart.Geraet
                || (schritt.Art == Bauart.Spiel && Bildquellen.ZurQuelle(design, schritt.Quelle) is { } q && !ReferenceEquals(q, haupt)))
            {
                if (schritt.Quelle.Trim().Length > 0)
                {
                    namen.Add(schritt.Quelle.Trim());
                }
            }
        }

        return namen;
    }

    /// <summary>
    /// Rang einer Quelle in der Liste: zuerst die Browserquellen, darunter die Quellen aus
    /// dem Design, dann die Video- und danach die Bildquellen mit der Vorsilbe, zuletzt der Rest.
    /// </summary>
    public static int Szenenrang(string name, string art, string vorsilbe, IReadOnlySet<string> designquellen)
    {
        if (art == "browser_source")
        {
            return 0;
        }

        // The design set takes priority over the prefix, so a design video carrying the prefix
        // still ranks 1.
        if (designquellen.Contains(name.Trim()))
        {
            return 1;
        }

        var nachVorsilbe = vorsilbe.Trim().Length > 0 && name.StartsWith(vorsilbe.Trim(), StringComparison.OrdinalIgnoreCase);

        // Example: with prefix "X", "X Intro" as ffmpeg_source ranks 2, as image_source 3, and any
        // other kind or a blank prefix gives 4.
        return nachVorsilbe && art == "ffmpeg_source" ? 2 : nachVorsilbe && art == "image_source" ? 3 : 4;
    }

    /// <summary>
    /// Die Quellen in dieser Reihenfolge — je Gruppe bleibt die vorhandene Reihenfolge.
    /// </summary>
    public static List<T> Ordnen<T>(IReadOnlyList<T> quellen, Func<T, string> name, Func<T, string> art, string vorsilbe, IReadOnlySet<string> designquellen)
        => [..quellen.Select((q, i) => (q, i)).OrderBy(x => Szenenrang(name(x.q), art(x.q), vorsilbe, designquellen)).ThenBy(x => x.i).Select(x => x.q)];

    /// <summary>Spielzone aus dem Design — begrenzt; Leinwand oder keine Zone ⇒ null (Ganzbild).</summary>
    public static Zone? Spielzone(Overlaydesign design)
    {
        var zone = design.Spielzone;
        // Full-canvas or absent zones return null, and descriptions then omit the zone text.
        return zone is null || zone.IstVollbild ? null : zone.Begrenzt();
    }

    // Der Fenstertitel ist der Teil vor dem ersten Doppelpunkt.
    private static string Fenstertitel(string fenster)
    {
        var teile = fenster.Split(':');
        // Example: "Game.exe:Window" gives "Game.exe"; a text beginning with a colon or blank
        // before it is returned whole.
        return teile.Length > 0 && teile[0].Trim().Length > 0 ? teile[0].Trim() : fenster;
    }

    /// <summary>
    /// Vorschau des Plans als Text: die Szenen mit ihren Quellen, die Stil-Medien
    /// und was noch fehlt.
    /// </summary>
    public static string Vorschau(Bauplan plan)
    {
        var s = new System.Text.StringBuilder();
        s.AppendLine(T("In OBS entsteht die Szenensammlung «{0}».", plan.Sammlung));
        s.AppendLine();
        s.AppendLine(T("⚠ OBS wechselt dabei sofort dorthin. Die jetzige Sammlung bleibt unverändert bestehen —"));
        s.AppendLine(T("   zurück kommen Sie über das Design oder über OBS selbst."));
        s.AppendLine();
        s.AppendLine(T("Szenen ({0}):", plan.Szenen.Count));
        foreach (var szene in plan.Szenen)
        {
            // Steps are matched to scenes ignoring case, so a step whose scene name is not in the
            // list does not appear in the preview.
            var schritte = plan.Schritte.Where(x => x.Szene.Equals(szene, StringComparison.OrdinalIgnoreCase)).ToList();

            s.AppendLine($"   · {szene}");
            foreach (var schritt in schritte)
            {
                s.AppendLine($"        {schritt.Quelle}  —  {schritt.Was}");
            }
        }

        if (plan.Videos > 0)
        {
            s.AppendLine();
            s.AppendLine(T("Dazu {0} Video- und Bildquellen der Stile (Intro, Pause, Outro, Schlussbilder).", plan.Videos));
        }

        s.AppendLine();
        s.AppendLine(T("Die leere Szene «{0}», die OBS selbst anlegt, wird danach entfernt.", ObsEigeneSzene));

        // The missing-item list is left out completely when there are no hints.
        if (plan.Fehlend.Count > 0)
        {
            s.AppendLine();
            s.AppendLine(T("Das fehlt noch:"));
            foreach (var hinweis in plan.Fehlend)
            {
                s.AppendLine("   · " + hinweis);
            }
        }

        return s.ToString();
    }
}
