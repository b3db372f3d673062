/*
 * Covers the settings store, secret protection, licence import and the help book. The settings
 * tests check three things: two saves leave the earlier state in a .bak file; a missing file falls
 * back to that backup; an unreadable file is copied aside and then blocked from being overwritten.
 * Secrets must round-trip, yet differ on each call and turn to empty text once altered. Licence
 * files are checked before they are placed, so a rejected import leaves nothing behind. The help
 * book must resolve chapters, videos and element sections by their keys.
 */
using System.Text;
using Licensing;
using Sendezentrale.Hilfe;
using Sendezentrale.Lizenzierung;
using Sendezentrale.Settings;
using Sendezentrale.Storage;

namespace Sendezentrale.Tests;

/// <summary>Einstellungen, Geheimnisse, Lizenz und Hilfebuch.</summary>
public class GrundlageTests
{
    // ─── Einstellungen ───

    [Fact]
    public void Einstellungen_werden_gespeichert_gelesen_und_eine_unlesbare_Datei_bleibt_liegen()
    {
        // This is the real settings location used by the static EinstellungenSpeicher, so the test
        // must put the file back as it found it.
        var datei = Ablage.Datei(EinstellungenSpeicher.Dateiname);
        var stand = EinstellungenSpeicher.LadenAusfuehrlich();
        Assert.True(stand.DarfSpeichern);
        var e = stand.Einstellungen;
        e.ObsPfad = @"C:\OBS\obs64.exe";
        // Saving twice is what makes a backup: the second save moves the C: state into the .bak
        // file before writing the D: state.
        EinstellungenSpeicher.Speichern(e);
        e.ObsPfad = @"D:\OBS\obs64.exe";
        EinstellungenSpeicher.Speichern(e);

        stand = EinstellungenSpeicher.LadenAusfuehrlich();
        Assert.Equal(Ladezustand.Gelesen, stand.Zustand);
        Assert.Equal(@"D:\OBS\obs64.exe", stand.Einstellungen.ObsPfad);
        // Der vorige Stand liegt als Sicherung daneben.
        Assert.Contains(@"C:\\OBS\\obs64.exe", File.ReadAllText(datei + ".bak"));

        // ChangeExtension swaps the last extension, so the copy of an unreadable file sits beside
        // it under the .unlesbar.json name.
        var kopie = Path.ChangeExtension(datei, ".unlesbar.json");
        var vorher = File.ReadAllText(datei);
        try
        {
            // Broken JSON in place of the saved settings.
            File.WriteAllText(datei, "{ \"ObsPfad\": kaputt");
            stand = EinstellungenSpeicher.LadenAusfuehrlich();
            Assert.Equal(Ladezustand.Unlesbar, stand.Zustand);
            Assert.False(stand.DarfSpeichern);
            Assert.Contains(datei, stand.Meldung);
            // Loading has already copied the broken content aside, byte for byte, before anything
            // else can touch the file.
            Assert.Equal("{ \"ObsPfad\": kaputt", File.ReadAllText(kopie));
            // Auch ein Speichern von anderer Stelle überschreibt sie nicht.
            EinstellungenSpeicher.Speichern(stand.Einstellungen);
            Assert.Equal("{ \"ObsPfad\": kaputt", File.ReadAllText(datei));
        }
        finally
        {
            // Restores the real settings file and removes the side copy even when an assertion
            // fails, so later runs start from a readable file.
            File.WriteAllText(datei, vorher);
            File.Delete(kopie);
        }
    }

    [Fact]
    public void Einstellungen_kommen_aus_Datei_Sicherung_oder_Vorgaben()
    {
        // A fresh folder and its own Einstellungsablage keep this test away from the real settings
        // file.
        var datei = Path.Combine(Testumgebung.NeuerOrdner(), "einstellungen.json");
        var ablage = new Einstellungsablage(datei);

        var neu = ablage.LadenAusfuehrlich();
        // With no file and no backup the state is Neu with an empty message, so the user sees no
        // warning.
        Assert.Equal((Ladezustand.Neu, ""), (neu.Zustand, neu.Meldung));

        // Eine Datei mit BOM liest sich wie ohne.
        File.WriteAllText(datei, "\uFEFF{ \"ObsPfad\": \"obs.exe\", }", new UTF8Encoding(true));
        // Besides the BOM, the trailing comma before the closing brace must also be tolerated.
        Assert.Equal("obs.exe", ablage.LadenAusfuehrlich().Einstellungen.ObsPfad);

        // Fehlt die Datei, kommt die Sicherung.
        File.Move(datei, ablage.Sicherungsdatei);
        var gesichert = ablage.LadenAusfuehrlich();
        Assert.Equal(Ladezustand.AusSicherung, gesichert.Zustand);
        Assert.Equal("obs.exe", gesichert.Einstellungen.ObsPfad);
        Assert.Contains("einstellungen.json.bak", gesichert.Meldung);

        // Nur «null» darin ist unlesbar, nicht leer überschrieben.
        File.WriteAllText(datei, "null");
        var leer = ablage.LadenAusfuehrlich();
        Assert.Equal(Ladezustand.Unlesbar, leer.Zustand);
        Assert.Contains("sie ist leer", leer.Meldung);
        // Saving defaults now must be refused, or the unreadable file would be lost.
        ablage.Speichern(new Einstellungen());
        Assert.Equal("null", File.ReadAllText(datei));
    }

    [Fact]
    public void Geheimnis_wird_geschuetzt_und_wieder_gelesen()
    {
        var geschuetzt = EinstellungenSpeicher.Schuetzen("oauth:geheim-123");
        Assert.DoesNotContain("geheim", geschuetzt);
        // Two protections of the same text differ, so the output carries per-call randomness and
        // cannot be compared to find equal secrets.
        Assert.NotEqual(geschuetzt, EinstellungenSpeicher.Schuetzen("oauth:geheim-123"));
        Assert.Equal("oauth:geheim-123", EinstellungenSpeicher.Lesen(geschuetzt));
        // Empty input stays empty, so an unset secret does not turn into a stored packet.
        Assert.Equal(string.Empty, EinstellungenSpeicher.Schuetzen(string.Empty));
    }

    [Fact]
    public void Verfaelschtes_oder_fremdes_Geheimnis_ergibt_leeren_Text()
    {
        var paket = Convert.FromBase64String(EinstellungenSpeicher.Schuetzen("geheim"));
        // Flips the lowest bit of the last byte; reading must notice the change and yield empty
        // text instead of a garbled secret.
        paket[^1] ^= 0x01;
        Assert.Equal(string.Empty, EinstellungenSpeicher.Lesen(Convert.ToBase64String(paket)));
        Assert.Equal(string.Empty, EinstellungenSpeicher.Lesen("kein base64!"));
        // A ten-byte packet of zeros is well-formed Base64 but not a packet Schuetzen made, so it
        // also reads as empty.
        Assert.Equal(string.Empty, EinstellungenSpeicher.Lesen(Convert.ToBase64String(new byte[10])));
    }

    // ─── Lizenz ───

    /// <summary>Eine wohlgeformte Lizenzdatei, deren Unterschrift nicht passt.</summary>
    private static string Gefaelscht(string signatur) =>
        $$"""{ "Product": "sendezentrale", "IssuedTo": "Test GmbH", "IssuedOn": "2025-03-01", "Order": "A-1", "Signature": "{{signatur}}" }""";

    /// <summary>
    /// Geaendert is counted over the whole sequence; exactly two notifications are expected.
    /// </summary>
    [Fact]
    public void Lizenz_wird_abgewiesen_und_entfernt()
    {
        var lizenz = new Lizenz();
        var meldungen = 0;
        lizenz.Geaendert += () => meldungen++;
        Assert.Equal(LicenseResult.Missing, lizenz.Stand);
        Assert.False(lizenz.Gueltig);

        var quelle = Path.Combine(Testumgebung.NeuerOrdner(), "kauf.lizenz");
        // A well-formed file whose 64-byte signature of zeros cannot verify.
        File.WriteAllText(quelle, Gefaelscht(Convert.ToBase64String(new byte[64])));
        Assert.Equal(LicenseResult.Forged, lizenz.Uebernehmen(quelle));
        // Abgewiesen: nichts kommt an den Platz der Lizenz.
        Assert.False(File.Exists(lizenz.Datei));
        // After the rejection the status text still describes a missing licence, since nothing was
        // accepted.
        Assert.Equal(LicenseVerifier.Describe(LicenseResult.Missing), lizenz.Standtext);

        // Liegt doch eine Datei dort, zeigt der Stand sie als unecht, und Entfernen nimmt sie weg.
        File.Copy(quelle, lizenz.Datei);
        lizenz.NeuLesen();
        Assert.Equal(LicenseResult.Forged, lizenz.Stand);
        // A forged file exposes no content, so none of its fields can be shown as if licensed.
        Assert.Null(lizenz.Inhalt);
        lizenz.Entfernen();
        Assert.False(File.Exists(lizenz.Datei));
        Assert.Equal(LicenseResult.Missing, lizenz.Stand);
        Assert.Equal(2, meldungen);
    }

    [Theory]
    [InlineData("{ \"Product\": null, \"IssuedTo\": \"Test GmbH\", \"Signature\": \"AAAA\" }", LicenseResult.Unreadable)]
    [InlineData(null, LicenseResult.Missing)]
    [InlineData("Das ist keine Lizenz.", LicenseResult.Unreadable)]
    [InlineData("null", LicenseResult.Unreadable)]
    public void Lizenz_weist_fehlende_und_kaputte_Dateien_ab(string? inhalt, LicenseResult erwartet)
    {
        var ordner = Testumgebung.NeuerOrdner();
        // Uses its own path with the built-in public key, so each case runs in an empty folder.
        var lizenz = new Lizenz(Path.Combine(ordner, Lizenz.Dateiname), Lizenz.OeffentlicherSchluessel);
        var quelle = Path.Combine(ordner, "quelle.lizenz");
        // A null case writes no source file at all, which is the Missing path.
        if (inhalt is not null) File.WriteAllText(quelle, inhalt);

        Assert.Equal(erwartet, lizenz.Uebernehmen(quelle));
        Assert.False(File.Exists(lizenz.Datei));
        Assert.False(lizenz.Gueltig);
    }

    // ─── Hilfe ───

    [Fact]
    public void Hilfebuch_wird_gebaut_und_findet_Kapitel()
    {
        // The key is given in capitals, so lookup must ignore case.
        var kapitel = Hilfebuch.Finden("ERSTE-SCHRITTE");
        Assert.NotNull(kapitel);
        Assert.Equal("Erste Schritte", kapitel.Titel);
        Assert.Contains(kapitel.Abschnitte, a => a.Titel == "Lizenz");
        // Setup step 3 maps to the "design" chapter.
        Assert.Equal("design", Hilfebuch.FuerSchritt(3)?.Kennung);
        Assert.Null(Hilfebuch.Finden("gibt-es-nicht"));
        // Die Anleitungen kommen aus der Einrichtungshilfe, die Videos an ihren Abschnitt.
        Assert.Contains(Hilfebuch.Finden("anleitungen")!.Abschnitte, a => a.Titel == "Twitch verbinden" && a.Punkte.Count > 0);
        Assert.Contains(Hilfebuch.Finden("design")!.Abschnitte, a => a.Videos.Any(v => v.Datei == "breitbild"));
        Assert.Contains("## Erste Schritte", Hilfebuch.AlsMarkdown());
    }

    [Fact]
    public void Hilfebuch_jedes_Video_und_jeder_Elementknopf_hat_seinen_Abschnitt()
    {
        // Every registered explainer video must sit in the section it names, or the help link
        // would point nowhere.
        foreach (var (kapitel, abschnitt, video) in Hilfebuch.Erklaervideos)
        {
            var ziel = Hilfebuch.Finden(kapitel)?.Abschnitte.FirstOrDefault(a => a.Titel == abschnitt);
            Assert.True(ziel is not null && ziel.Videos.Contains(video), $"{kapitel} / {abschnitt}");
        }
        var elemente = Hilfebuch.Finden("elemente")!.Abschnitte.Select(a => a.Titel).ToList();
        // Every element type the editor knows, including "unbekannt", must have a help section, so
        // each element's help button finds its target.
        foreach (var typ in new[] { "spiel", "kamera", "titelleiste", "laufband", "video", "bild", "text", "countdown", "chat",
                     "logo", "paneel", "werbung", "streckeninfo", "fremd", "likeabo", "mitdabei", "unbekannt" })
            Assert.Contains(Hilfebuch.Elementabschnitt(typ), elemente);
    }
}
