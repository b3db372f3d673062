using Sendezentrale.Highlights;
using Sendezentrale.Shorts;

namespace Sendezentrale.Tests;

/// <summary>Der mitgelieferte Shortkatalog: aus Marken werden nach den Regeln Texte.</summary>
public class ShortkatalogTests
{
    [Fact]
    public void Marken_werden_nach_den_Regeln_des_Designs_zu_Texten()
    {
        var d = Shortdesignablage.Vorlagen().First(v => v.Kennung == "shooter-viertel-unten");
        d.Anfangsart = "logo";
        // Drei Schnittteile mit zwei Kills und einem Tod, dazu ein erkanntes Ereignis.
        var teile = new List<(Kampfmoment, double, double)>
        {
            (new Kampfmoment { Art = Momentart.Kill, Sekunde = 12 }, 10, 14),
            (new Kampfmoment { Art = Momentart.Kill, Sekunde = 21 }, 20, 24),
            (new Kampfmoment { Art = Momentart.Tod, Sekunde = 31 }, 30, 33),
            (new Kampfmoment { Art = Momentart.Ereignis, Ereignis = " Kontakt ", Sekunde = 40.5 }, 40, 42),
        };
        var werte = new Shortwerte { ["kanal"] = "twitch.tv/probe" };

        var texte = Shorttextbau.AusMarken(d, teile, werte);

        // Das Logo weicht dem ersten Kill; die Kills zählen mit. Der Kanal kommt erst beim Legen hinein.
        Assert.Equal(
        [
            ("logo", "{kanal}", 0.3, 2.0),
            ("kills", "1. Kill", 2.0, 4.5),
            ("kills", "2. Kill", 5.0, 7.5),
            ("fail", "Erwischt …", 9.0, 11.5),
            ("kontakt", "Kontakt!", 11.5, 13.0),
        ], texte.Select(t => (t.Art, t.Text, t.Von, t.Bis)));
        Assert.All(texte, t => Assert.Equal(Shorttextbau.TextY(d), t.Y));
        var g = new Shortgestaltung { Design = d, Texte = texte, Werte = werte };
        Assert.Equal("twitch.tv/probe", Shortebenenbau.Endtexte(g, 13)[0].Text);

        // Jede Textart, die das Programm beim Namen nennt, steht im Katalog.
        var katalog = Shortkatalog.Mitgeliefert;
        Assert.All(Shortdesign.Grundregeln(true).Select(r => r.Textart).Append("endkarte").Append("schlagzeile"),
            art => Assert.NotNull(katalog.Textart(art)));
        Assert.NotNull(katalog.Aufkleber(new Shortebene().Aufkleber));
        Assert.NotNull(katalog.Aufkleber("konfetti"));
    }
}
