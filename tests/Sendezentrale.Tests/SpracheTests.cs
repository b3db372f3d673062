using Sendezentrale.Sprachen;

namespace Sendezentrale.Tests;

/// <summary>Die Sprache der Oberfläche: Umschalten, Übersetzen, Datum.</summary>
public class SpracheTests
{
    [Fact]
    public void Sprache_auf_Englisch_uebersetzt_und_schreibt_das_Datum()
    {
        var ordner = Testumgebung.NeuerOrdner();
        Assert.Equal(Sprache.Deutsch, Sprache.Laden(ordner));
        // Wie der Knopf «EN»: speichern, beim Neustart laden und setzen.
        Sprache.Speichern(" EN ", ordner);
        Assert.Equal("en", File.ReadAllText(Path.Combine(ordner, "sprache.txt")));
        try
        {
            Sprache.Setzen(Sprache.Laden(ordner));
            Assert.True(Sprache.IstEnglisch);
            Assert.Equal("Help (F1)", Sprache.T("Hilfe (F1)"));
            Assert.Equal("The language could not be saved: disk full", Sprache.T("Die Sprache konnte nicht gespeichert werden: {0}", "disk full"));
            // Mit der Sprache die Zahlenschreibweise: 42.6 im Englischen.
            Assert.Equal("Tint towards the colour 43 % · 42.6", Sprache.T("Tönung in die Farbe {0:0} %", 42.6) + " · " + Sprache.T("{0}", 42.6));
            Assert.Equal("Sunday, March 2, 2025", Sprache.Zeit(new DateTime(2025, 3, 2), "dddd, d. MMMM yyyy", "dddd, MMMM d, yyyy"));
            // Was die Datei nicht kennt, bleibt deutsch.
            Assert.Equal("Noch nicht übersetzt", Sprache.T("Noch nicht übersetzt"));
        }
        finally
        {
            Sprache.Setzen(Sprache.Deutsch);
        }
        Assert.Equal("Hilfe (F1)", Sprache.T("Hilfe (F1)"));
    }

    [Theory]
    [InlineData("en-US", "de")]
    public void Sprache_kennt_nur_Deutsch_und_Englisch(string? code, string erwartet) =>
        Assert.Equal(erwartet, Sprache.Normieren(code));
}
