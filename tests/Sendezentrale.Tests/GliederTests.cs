using Sendezentrale.Attrappen;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;

namespace Sendezentrale.Tests;

/// <summary>Die Glieder, die das Programm an den Typen der Bibliothek aufruft: Layoutplatz und der Stand der Aufnahme.</summary>
public class GliederTests
{
    // ─── Layoutrechner: Platz, Ziehen, Vorlage ───

    /// <summary>Ein Design mit dem Layout «Spiel + Spalte» für seine Live-Szene: Spiel, Kamera und Chat.</summary>
    private static (Overlaydesign D, Designlayout L, string Szene, Designelement Spiel, Designelement Kamera, Designelement Chat) Spaltendesign()
    {
        var l = Layoutvorlagen.Neu(Layoutvorlagen.Spalte);
        var szene = new Designszene { Name = "Live", Rolle = "live", Layout = l.Kennung };
        Designelement Element(string typ) => new() { Typ = typ, Szenen = [szene.Kennung] };
        var (spiel, kamera, chat) = (Element(Elementtypen.Spiel), Element(Elementtypen.Kamera), Element(Elementtypen.Chat));
        var d = new Overlaydesign { Name = "Spalte", Szenen = [szene], Elemente = [spiel, kamera, chat], Layouts = [l] };
        Layoutrechner.Vorschlagen(d, l);
        return (d, l, szene.Kennung, spiel, kamera, chat);
    }

    [Fact]
    public void Layoutplatz_loesen_frei_legen_und_Vollbild()
    {
        var (d, l, szene, spiel, kamera, chat) = Spaltendesign();
        // Das Spiel rastet in «Spiel» ein, die Kamera in die Spalte; der Chat liegt nach seiner Lage.
        Assert.Equal(("Spiel", "Spalte"), (Layoutrechner.Platz(spiel, l)!.Zone, Layoutrechner.Platz(kamera, l)!.Zone));
        Assert.Null(Layoutrechner.Platz(chat, l));
        Layoutrechner.SpielzoneNachziehen(d);
        Assert.Equal((0, 0, 75, 75), (d.Spielzone!.X, d.Spielzone.Y, d.Spielzone.Breite, d.Spielzone.Hoehe));

        // Mit Strg unten in die Spalte gezogen: der Chat kommt unter die Kamera, die Spalte teilt sich.
        Assert.True(Layoutrechner.EinrastenBei(d, chat, l, "Spalte", 90, 90, szene));
        Assert.Equal(new Rechteck(75, 0, 25, 50), Layoutrechner.RechteckVon(d, kamera, szene));
        Assert.Equal(new Rechteck(75, 50, 25, 50), Layoutrechner.RechteckVon(d, chat, szene));

        // «Lösen»: die Kamera bleibt, wo sie ist, liegt nun frei; der Chat hat die Spalte für sich.
        var jetzt = Layoutrechner.RechteckVon(d, kamera, szene)!.Value;
        Layoutrechner.FreiLegen(kamera, l, jetzt);
        Assert.True(Layoutrechner.Platz(kamera, l)!.IstFrei);
        Assert.Equal(jetzt, Layoutrechner.RechteckVon(d, kamera, szene));
        Assert.Equal(new Rechteck(75, 0, 25, 100), Layoutrechner.RechteckVon(d, chat, szene));
        // «Aus dem Layout»: sie folgt wieder ihrer Lage.
        Layoutrechner.Loesen(kamera, l);
        Assert.Null(Layoutrechner.Platz(kamera, l));
        Assert.Null(Layoutrechner.RechteckVon(d, kamera, szene));

        // «Vollbild» für das Spiel: frei über die ganze Leinwand, die Spielzone fällt weg.
        Layoutrechner.FreiLegen(spiel, l, Rechteck.Voll);
        Layoutrechner.SpielzoneNachziehen(d);
        Assert.Equal(Rechteck.Voll, Layoutrechner.RechteckVon(d, spiel, szene));
        Assert.Null(d.Spielzone);
        // Ein Rechteck über den Rand wird auf die Leinwand geholt, mit zwei Prozent Mindestgrösse.
        Layoutrechner.FreiLegen(chat, l, new Rechteck(95, -10, 30, 0));
        Assert.Equal(new Rechteck(70, 0, 30, 2), Layoutrechner.RechteckVon(d, chat, szene));
    }

    [Fact]
    public void Layoutlinien_halten_den_Mindestanteil_und_die_Reihe_beim_Einrasten()
    {
        var (d, l, szene, _, kamera, chat) = Spaltendesign();
        Layoutrechner.EinrastenBei(d, chat, l, "Spalte", 90, 90, szene);

        // Oben in die Spalte gezogen: der Chat kommt vor die Kamera; am selben Ort ändert sich nichts.
        Assert.NotNull(Layoutrechner.Einfuegestrich(d, chat, l, "Spalte", 90, 5, szene));
        Assert.True(Layoutrechner.EinrastenBei(d, chat, l, "Spalte", 90, 5, szene));
        Assert.Equal(new Rechteck(75, 0, 25, 50), Layoutrechner.RechteckVon(d, chat, szene));
        Assert.False(Layoutrechner.EinrastenBei(d, chat, l, "Spalte", 90, 5, szene));

        // Die Linie zwischen Spiel und Spalte bleibt mindestens 8 % vom Rand.
        var senkrecht = Layoutrechner.Linien(l).Single(x => x.Senkrecht);
        Layoutrechner.LinieSetzen(senkrecht, 99);
        Assert.Equal(100 - Layoutrechner.Mindestanteil, l.Baum.Anteil);
        Layoutrechner.SpielzoneNachziehen(d);
        Assert.Equal(92, d.Spielzone!.Breite, 6);
        // Die Grenze zwischen Chat und Kamera ebenso; sie bleibt im Layout stehen.
        var grenze = Assert.Single(Layoutrechner.Teillinien(d, l, szene));
        Layoutrechner.TeillinieSetzen(d, l, grenze, 1, szene);
        Assert.Equal([Layoutrechner.Mindestanteil], l.Teilungen["Spalte"]);
        Assert.Equal(new Rechteck(92, 8, 8, 92), Layoutrechner.RechteckVon(d, kamera, szene));
    }

    [Fact]
    public void Layoutvorlage_wechseln_loest_was_keine_Zone_mehr_hat()
    {
        var (d, l, szene, spiel, kamera, _) = Spaltendesign();
        var alt = new Designlayout { Name = "Weg" };
        kamera.Plaetze![alt.Kennung] = new Elementplatz { Zone = "Spiel" };
        var pause = new Designszene { Name = "Pause", Layout = alt.Kennung };
        d.Szenen.Add(pause);

        // «Bühne unten» hat keine Spalte: die Kamera wird gelöst und neu vorgeschlagen.
        Layoutrechner.VorlageAnwenden(d, l, Layoutvorlagen.Neu(Layoutvorlagen.Buehne));
        Assert.Equal((Layoutvorlagen.Buehne, "Spiel", "Band links"),
            (l.Vorlage, Layoutrechner.Platz(spiel, l)!.Zone, Layoutrechner.Platz(kamera, l)!.Zone));
        Assert.Equal(Layoutrechner.Zonenflaeche(l, "Spiel"), Layoutrechner.RechteckVon(d, spiel, szene));

        // Plätze und Szenenverweise auf ein Layout, das es nicht gibt, räumt Sicherstellen weg — einmal.
        Assert.True(Layoutrechner.Sicherstellen(d));
        Assert.Equal((string.Empty, false), (pause.Layout, kamera.Plaetze.ContainsKey(alt.Kennung)));
        Assert.False(Layoutrechner.Sicherstellen(d));
    }

    // ─── Aufnahme angehalten (ObsVerbindung, Obsampel) ───

    [Fact]
    public async Task Angehaltene_Aufnahme_meldet_sich_als_angehalten()
    {
        await using var obs = new Obsattrappe("geheim", ["Start"]);
        await using var verbindung = new ObsVerbindung(obs.Adresse, "geheim");
        await verbindung.VerbindenAsync();
        Assert.True(await verbindung.BereitAsync(TimeSpan.FromSeconds(10)));

        await verbindung.AufnahmeStartenAsync();
        Assert.False((await verbindung.AufnahmeStandAsync()).Pausiert);
        await verbindung.AnfragenAsync("PauseRecord");
        var stand = await verbindung.AufnahmeStandAsync();
        Assert.True(stand is { Aktiv: true, Pausiert: true });
        Assert.Equal(Ampel.Gelb, Obsampel.Aufnahme(stand, true).Farbe);
        await verbindung.AnfragenAsync("ResumeRecord");
        Assert.False((await verbindung.AufnahmeStandAsync()).Pausiert);
    }
}
