/*
 * Round-trip tests for the two package formats. The clan package carries clan settings, selected
 * series and events, secrets and optionally a style package. The style package bundles styles,
 * Bildsprachen and the media files they point to. Each test builds its input in a fresh folder
 * from Testumgebung.NeuerOrdner, writes a package with Schreiben, Herausschneiden or Packen, and
 * reads it back with Lesen and Uebernehmen or with PaketEinspielen into new or pre-filled lists.
 * The clan path needs a fixed order: Lesen yields a Gelesen, KennwortPasst checks the password,
 * Uebernehmen merges into the member's settings and planning, and the embedded style package is
 * imported in a separate call.
 */
using System.IO.Compression;
using Sendezentrale.Betrieb;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Streams;

namespace Sendezentrale.Tests;

/// <summary>Das Clan-Paket (<c>.szclan</c>) und das Stil-Paket (<c>.sendestile</c>).</summary>
public class PaketTests
{
    /// <summary>
    /// Shared password for writing and taking over clan packages; the wrong-password checks use a
    /// value that differs from it only in its last character.
    /// </summary>
    private const string Kennwort = "abc123";

    /// <summary>Legt eine Datei mit dem Inhalt an und liefert ihren Pfad.</summary>
    private static string Datei(string ordner, string name, string inhalt)
    {
        // Creating the folder first lets callers pass nested paths that do not exist yet; an
        // existing file of that name is overwritten.
        Directory.CreateDirectory(ordner);
        var datei = Path.Combine(ordner, name);
        File.WriteAllText(datei, inhalt);
        return datei;
    }

    /// <summary>Ein Stil-Paket mit dem Stil «Comic» (Intro und Startmusik) und der Bildsprache «eigen».</summary>
    private static string Comicpaket(string ordner)
    {
        // The intro lies in a source streaming folder and is referenced by its bare name, while
        // the music is an absolute path in a separate folder; both folders are handed to Packen as
        // the bases for resolving them. Bildstil «eigen» matches the Kennung of the single
        // Bildsprache, so the package holds one style, one Bildsprache and two files, which the
        // counts in the tests below rely on.
        var streaming = Path.Combine(ordner, "quelle");
        var musik = Datei(Path.Combine(ordner, "quellmusik"), "start.mp3", "musik");
        Datei(streaming, "intro.mp4", "intro aus dem Paket");
        var stil = new Stil { Name = "Comic", Quellenkennung = "comic", Startvideo = "intro.mp4", Startmusik = musik, Bildstil = "eigen" };
        var sprache = new Bildsprache { Kennung = "eigen", Name = "Kohle", Rezept = "charcoal drawing" };
        var datei = Path.Combine(ordner, "comic" + Stilpaket.Endung);
        Stilpaket.Packen(datei, [stil], [sprache], streaming, Path.GetDirectoryName(musik)!);
        return datei;
    }

    /// <summary>
    /// Only the first series and the only event are selected, so «Privat» must not reach the
    /// member; the style package is packed with an empty music folder.
    /// </summary>
    [Fact]
    public void Clanpaket_geschrieben_gelesen_Kennwort_geprueft_und_uebernommen()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var admin = new Einstellungen { EinbettDesign = "liste", EinbettModus = "dunkel", EinbettAkzent = "#A1B2C3", EinbettAnzahl = 5 };
        admin.Clan.Name = "Die Wölfe";
        admin.Clan.Seite.Server = "sftp.clan.example";
        admin.Clan.Seite.Benutzer = "clan";
        admin.Clan.Seite.KennwortGeschuetzt = EinstellungenSpeicher.Schuetzen("seiten-kennwort");
        admin.Clan.Discord.ServerId = "4711";
        admin.Clan.Discord.KanalLive = "live";
        admin.Clan.Discord.BotTokenGeschuetzt = EinstellungenSpeicher.Schuetzen("bot-token");
        var planung = new Planungsdaten { Serien = [new() { Name = "Clanliga" }, new() { Name = "Privat" }], Events = [new() { Titel = "Messe" }] };
        // All four flags are true; the two id lists pick «Clanliga» and «Messe».
        var auswahl = new Clanpaket.Auswahl(true, true, true, true, [planung.Serien[0].Kennung], [planung.Events[0].Kennung]);
        var stilDatei = Path.Combine(ordner, "stile.szstile");
        Stilpaket.Packen(stilDatei, [new Stil { Name = "Clanstil" }], [], ordner, string.Empty);

        // Wie das Hauptfenster: schreiben, lesen, Kennwort prüfen, übernehmen, die Stile einspielen.
        var datei = Clanpaket.Schreiben(Path.Combine(ordner, Clanpaket.Dateiname(admin.Clan.Name)), admin, planung, auswahl, Kennwort, null, stilDatei);
        var gelesen = Clanpaket.Lesen(datei, Path.Combine(ordner, "ausgepackt"));
        // The file name comes from the clan name with the space turned into a hyphen, while the
        // umlaut stays.
        Assert.Equal("Die-Wölfe.szclan", Path.GetFileName(datei));
        // The read content holds no protected page password, yet after Uebernehmen with the right
        // password the member can read «seiten-kennwort» again, so the secret reaches the member
        // only through Uebernehmen.
        Assert.Equal(string.Empty, gelesen.Inhalt.Seite!.KennwortGeschuetzt);
        Assert.True(Clanpaket.KennwortPasst(gelesen.Inhalt, Kennwort));
        // A single changed character must already fail.
        Assert.False(Clanpaket.KennwortPasst(gelesen.Inhalt, "abc124"));

        var mitglied = new Einstellungen();
        mitglied.Clan.Mitglied = "Rudi";
        mitglied.Clan.Farbe = "#00FF00";
        var seinePlanung = new Planungsdaten();
        Clanpaket.Uebernehmen(gelesen, Kennwort, mitglied, seinePlanung);
        var stile = new List<Stil>();
        Stilpaket.PaketEinspielen(gelesen.Stilpaket!, stile, [], Testumgebung.NeuerOrdner(), string.Empty);

        var clan = mitglied.Clan;
        // The member's own Mitglied name and colour survive the takeover; only the clan name comes
        // from the package.
        Assert.Equal(("Die Wölfe", "Rudi", "#00FF00"), (clan.Name, clan.Mitglied, clan.Farbe));
        Assert.Equal(("sftp.clan.example", "clan"), (clan.Seite.Server, clan.Seite.Benutzer));
        // The stored value is readable through EinstellungenSpeicher.Lesen and gives back the
        // admin's plain text.
        Assert.Equal("seiten-kennwort", EinstellungenSpeicher.Lesen(clan.Seite.KennwortGeschuetzt));
        Assert.Equal(("4711", "live"), (clan.Discord.ServerId, clan.Discord.KanalLive));
        Assert.Equal("bot-token", EinstellungenSpeicher.Lesen(clan.Discord.BotTokenGeschuetzt));
        // The embed settings overwrite the member's defaults.
        Assert.Equal(("liste", "dunkel", "#A1B2C3", 5), (mitglied.EinbettDesign, mitglied.EinbettModus, mitglied.EinbettAkzent, mitglied.EinbettAnzahl));
        Assert.Equal(["Clanliga"], seinePlanung.Serien.Select(s => s.Name));
        Assert.Equal(["Messe"], seinePlanung.Events.Select(e => e.Titel));
        Assert.Equal(["Clanstil"], stile.Select(s => s.Name));
    }

    /// <summary>
    /// Imports into empty lists with separate targets for streaming files and music, then checks
    /// that each file lies where the imported style's path points once Pfadhilfe.Voll resolves it.
    /// </summary>
    [Fact]
    public void Stilpaket_gepackt_und_eingespielt_Dateien_liegen_wo_die_Stile_zeigen()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var paket = Comicpaket(ordner);
        var streaming = Path.Combine(ordner, "ziel");
        var musik = Path.Combine(ordner, "musik");
        var stile = new List<Stil>();
        var sprachen = new List<Bildsprache>();

        var ergebnis = Stilpaket.PaketEinspielen(paket, stile, sprachen, streaming, musik);

        // Here the five counts read as one new style, none renamed, none unchanged, one
        // Bildsprache and two files; the next two tests fill the other positions.
        Assert.Equal(new Stilpaket.Einspielung(1, 0, 0, 1, 2), ergebnis.Einspielung);
        var stil = Assert.Single(stile);
        Assert.Equal(("Comic", "comic", "eigen"), (stil.Name, stil.Quellenkennung, stil.Bildstil));
        Assert.Equal(["eigen"], sprachen.Select(b => b.Kennung));
        // The imported path resolves against the streaming target, not against the source folder
        // it was packed from.
        Assert.Equal(Path.Combine(streaming, "intro.mp4"), Pfadhilfe.Voll(stil.Startvideo, streaming));
        Assert.Equal("intro aus dem Paket", File.ReadAllText(Path.Combine(streaming, "intro.mp4")));
        Assert.Equal(Path.Combine(musik, "start.mp3"), Pfadhilfe.Voll(stil.Startmusik, musik));
        Assert.Equal("musik", File.ReadAllText(Path.Combine(musik, "start.mp3")));
    }

    /// <summary>
    /// Importing the same package twice into the same lists must add nothing the second time.
    /// </summary>
    [Fact]
    public void Stilpaket_zweites_Einspielen_legt_nichts_an()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var paket = Comicpaket(ordner);
        var streaming = Path.Combine(ordner, "ziel");
        var stile = new List<Stil>();
        var sprachen = new List<Bildsprache>();
        // With an empty music folder the music file lands in the streaming folder as well, as the
        // listing at the end shows.
        Stilpaket.PaketEinspielen(paket, stile, sprachen, streaming, string.Empty);

        var zweites = Stilpaket.PaketEinspielen(paket, stile, sprachen, streaming, string.Empty);

        // Only the third count moves: the style already present is recognised as the same one.
        Assert.Equal(new Stilpaket.Einspielung(0, 0, 1, 0, 0), zweites.Einspielung);
        Assert.Single(stile);
        Assert.Single(sprachen);
        // No suffixed second copy appears; Order makes the comparison independent of the file
        // system's listing order.
        Assert.Equal(["intro.mp4", "start.mp3"], Directory.GetFiles(streaming).Select(Path.GetFileName).Order());
    }

    /// <summary>
    /// A different local style named «comic», a different Bildsprache with Kennung «eigen» and a
    /// different intro.mp4 already exist before the import.
    /// </summary>
    [Fact]
    public void Stilpaket_anderer_Stil_gleichen_Namens_bekommt_freien_Namen_und_eigene_Datei()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var paket = Comicpaket(ordner);
        var streaming = Path.Combine(ordner, "ziel");
        Datei(streaming, "intro.mp4", "mein eigenes Intro");
        var stile = new List<Stil> { new() { Name = "comic", Startvideo = "intro.mp4" } };
        var sprachen = new List<Bildsprache> { new() { Kennung = "eigen", Name = "Aquarell", Rezept = "watercolor" } };

        var ergebnis = Stilpaket.PaketEinspielen(paket, stile, sprachen, streaming, string.Empty);

        // One renamed style, one added Bildsprache and two files; the existing «comic» counts as a
        // clash with «Comic» and forces the free name «Comic 2».
        Assert.Equal(new Stilpaket.Einspielung(0, 1, 0, 1, 2), ergebnis.Einspielung);
        Assert.Equal(["comic", "Comic 2"], stile.Select(s => s.Name));
        // The clashing Bildsprache gets the next free Kennung by appending 2, and the local one
        // keeps «eigen».
        Assert.Equal(["eigen", "eigen2"], sprachen.Select(b => b.Kennung));
        // Der neue Stil folgt seiner umbenannten Bildsprache und seiner daneben abgelegten Datei.
        Assert.Equal(("eigen2", "intro-2.mp4"), (stile[1].Bildstil, stile[1].Startvideo));
        Assert.Equal("intro aus dem Paket", File.ReadAllText(Path.Combine(streaming, "intro-2.mp4")));
        // The local intro stays as it was; the packaged one sits beside it under the suffixed
        // name.
        Assert.Equal("mein eigenes Intro", File.ReadAllText(Path.Combine(streaming, "intro.mp4")));
    }

    /// <summary>
    /// Two styles whose pause videos share the file name pause.mp4 but come from different folders
    /// with different content.
    /// </summary>
    [Fact]
    public void Stilpaket_zwei_Dateien_gleichen_Namens_bleiben_getrennt()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var a = new Stil { Name = "A", Pausenvideo = Datei(Path.Combine(ordner, "a"), "pause.mp4", "Pause A") };
        var b = new Stil { Name = "B", Pausenvideo = Datei(Path.Combine(ordner, "b"), "pause.mp4", "Pause B") };
        var paket = Path.Combine(ordner, "ab" + Stilpaket.Endung);
        // Both files are counted, so packing does not merge them by name.
        Assert.Equal(2, Stilpaket.Packen(paket, [a, b], [], ordner, string.Empty).Dateien);

        var streaming = Path.Combine(ordner, "ziel");
        var stile = new List<Stil>();
        Stilpaket.PaketEinspielen(paket, stile, [], streaming, string.Empty);

        // Each style reads back its own content through its Pausenvideo path relative to the
        // streaming target.
        Assert.Equal(["Pause A", "Pause B"], stile.Select(s => File.ReadAllText(Path.Combine(streaming, s.Pausenvideo))));
    }

    [Fact]
    public void Stilpaket_fehlende_Datei_wird_beim_Packen_und_Einspielen_gemeldet()
    {
        var ordner = Testumgebung.NeuerOrdner();
        // The style points at an absolute path in a folder that is never created.
        var stil = new Stil { Name = "Leer", Endvideo = Path.Combine(ordner, "weg", "outro.mp4") };
        var paket = Path.Combine(ordner, "leer" + Stilpaket.Endung);

        var bericht = Stilpaket.Packen(paket, [stil], [], ordner, string.Empty);
        // Packing does not fail; it records one hint and packs zero files.
        Assert.Single(bericht.Hinweise);
        Assert.Equal(0, bericht.Dateien);

        // Fehlt die Datei auch hier, steht es im Protokoll; liegt eine gleichen Namens da, wird sie genommen.
        var streaming = Path.Combine(ordner, "ziel");
        // Both imports get fresh empty lists, so the second one is not compared against the first.
        var ohne = Stilpaket.PaketEinspielen(paket, [], [], streaming, string.Empty);
        Datei(streaming, "outro.mp4", "eigenes Outro");
        var mit = Stilpaket.PaketEinspielen(paket, [], [], streaming, string.Empty);
        Assert.Single(ohne.Protokoll.Punkte, p => p.Gruppe == Importgruppen.Fehlt);
        Assert.DoesNotContain(mit.Protokoll.Punkte, p => p.Gruppe == Importgruppen.Fehlt);
    }

    /// <summary>
    /// Each package is either cut to half its length or handed to the reader of the other format,
    /// and every case must throw before anything is imported.
    /// </summary>
    [Fact]
    public void Beschaedigte_oder_fremde_Pakete_werden_abgelehnt()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var stilpaket = Comicpaket(ordner);
        // Only the first flag is set and no secrets are included, so an empty password is accepted
        // here.
        var clanpaket = Clanpaket.Schreiben(Path.Combine(ordner, "c" + Clanpaket.Endung), new Einstellungen(), new Planungsdaten(),
            new Clanpaket.Auswahl(true, false, false, false, [], []), string.Empty, null, null);
        string Abgeschnitten(string datei)
        {
            var kurz = datei + ".kurz";
            // Integer division halves the length; the copy is written beside the original with a
            // .kurz suffix so the intact package stays usable for the foreign-format checks.
            File.WriteAllBytes(kurz, File.ReadAllBytes(datei)[..(int)(new FileInfo(datei).Length / 2)]);
            return kurz;
        }
        var ausgepackt = Path.Combine(ordner, "aus");
        var stile = new List<Stil>();

        // A truncated archive surfaces as InvalidDataException, while a readable package of the
        // wrong kind raises InvalidOperationException.
        Assert.Throws<InvalidDataException>(() => Clanpaket.Lesen(Abgeschnitten(clanpaket), ausgepackt));
        Assert.Throws<InvalidOperationException>(() => Clanpaket.Lesen(stilpaket, ausgepackt));
        Assert.Throws<InvalidDataException>(() => Stilpaket.PaketEinspielen(Abgeschnitten(stilpaket), stile, [], ordner, string.Empty));
        Assert.Throws<InvalidOperationException>(() => Stilpaket.PaketEinspielen(clanpaket, stile, [], ordner, string.Empty));
        // The failed imports left the shared list untouched.
        Assert.Empty(stile);
    }

    /// <summary>
    /// The password guards only the secrets, and a wrong one must change nothing on the member's
    /// side.
    /// </summary>
    [Fact]
    public void Clanpaket_Kennwort_nur_fuer_Zugaenge_und_falsches_uebernimmt_nichts()
    {
        var admin = new Einstellungen();
        admin.Clan.Name = "Die Wölfe";
        admin.Clan.Discord.BotTokenGeschuetzt = EinstellungenSpeicher.Schuetzen("bot-token");
        var mitGeheim = new Clanpaket.Auswahl(false, true, true, false, [], []);

        // Ohne Zugänge passt jedes Kennwort; mit Zugängen braucht das Paket eins.
        var ohne = Clanpaket.Herausschneiden(admin, new Planungsdaten(), mitGeheim with { Geheim = false }, string.Empty);
        Assert.True(Clanpaket.KennwortPasst(ohne, "irgendwas"));
        // With secrets included, an empty password is refused while cutting.
        Assert.Throws<InvalidOperationException>(() => Clanpaket.Herausschneiden(admin, new Planungsdaten(), mitGeheim, string.Empty));

        var mitglied = new Einstellungen();
        // Gelesen is built directly around the cut content, without a file round trip.
        var gelesen = new Clanpaket.Gelesen { Inhalt = Clanpaket.Herausschneiden(admin, new Planungsdaten(), mitGeheim, Kennwort) };
        Assert.Throws<InvalidOperationException>(() => Clanpaket.Uebernehmen(gelesen, "falsch", mitglied, new Planungsdaten()));
        // The rejected takeover leaves the member's settings at their defaults, with nothing half
        // applied.
        Assert.Equal((string.Empty, string.Empty), (mitglied.Clan.Name, mitglied.Clan.Discord.BotTokenGeschuetzt));
    }

    [Fact]
    public void Clanpaket_ersetzt_gleiche_Kennung_haengt_Neues_an_und_laesst_eigene_Zugaenge()
    {
        // The member already has a series with the same Kennung as the admin's «Clanliga neu»,
        // plus one of their own.
        var admin = new Einstellungen();
        admin.Clan.Seite.Server = "sftp.clan.example";
        var liga = new Serie { Name = "Clanliga neu" };
        var planung = new Planungsdaten { Serien = [liga, new() { Name = "Cup" }] };
        // Both series are selected; Geheim is off, so the member's own page password must stay.
        var inhalt = Clanpaket.Herausschneiden(admin, planung, new Clanpaket.Auswahl(true, false, true, false, planung.Serien.Select(s => s.Kennung).ToList(), []), Kennwort);

        var mitglied = new Einstellungen();
        mitglied.Clan.Seite.KennwortGeschuetzt = EinstellungenSpeicher.Schuetzen("mein-kennwort");
        var seinePlanung = new Planungsdaten { Serien = [new() { Kennung = liga.Kennung, Name = "Clanliga alt" }, new() { Name = "Eigene" }] };
        Clanpaket.Uebernehmen(new Clanpaket.Gelesen { Inhalt = inhalt }, Kennwort, mitglied, seinePlanung);

        // The matching series is replaced at its position, the member's own one keeps its place,
        // and «Cup» is appended at the end.
        Assert.Equal(["Clanliga neu", "Eigene", "Cup"], seinePlanung.Serien.Select(s => s.Name));
        Assert.Equal("sftp.clan.example", mitglied.Clan.Seite.Server);
        // Without secrets in the package, the member's protected password is not cleared.
        Assert.Equal("mein-kennwort", EinstellungenSpeicher.Lesen(mitglied.Clan.Seite.KennwortGeschuetzt));
    }
}
