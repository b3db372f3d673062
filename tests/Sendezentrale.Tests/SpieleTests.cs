/*
 * Builds small on-disk samples of three launcher formats and feeds them to Spielekatalog. These
 * are a Steam libraryfolders.vdf with app manifests, Epic .item JSON files, and a Battle.net
 * product.db encoded as protobuf by hand. The checks cover which entries count as games and how
 * the sources merge into one sorted catalogue. They also check that missing or broken sources
 * yield empty lists, that the running game is found by its executable, and that names match as
 * whole words.
 */
using System.Text;
using Sendezentrale.Spiele;

namespace Sendezentrale.Tests;

/// <summary>Der Spielekatalog: Steam, Epic und Battle.net aus den Dateien, auf die er zeigt.</summary>
public class SpieleTests
{
    /// <summary>Eine Steam-Bibliothek mit drei Manifesten, davon ein Spiel; gibt die libraryfolders.vdf zurück.</summary>
    private static string Steambibliothek()
    {
        var bibliothek = Testumgebung.NeuerOrdner();
        var apps = Directory.CreateDirectory(Path.Combine(bibliothek, "steamapps")).FullName;
        // Writes a minimal manifest in Steam's KeyValues text format with appid, name and
        // installdir.
        void Manifest(string id, string name, string ordner) => File.WriteAllText(Path.Combine(apps, $"appmanifest_{id}.acf"),
            $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"{name}\"\n\t\"installdir\"\t\t\"{ordner}\"\n}}\n");
        Manifest("244210", "Assetto Corsa", "assettocorsa");
        // The redistributable and Proton manifests are tools, and the test expects only the game
        // to survive.
        Manifest("228980", "Steamworks Common Redistributables", "Steamworks Shared");
        Manifest("2348590", "Proton 8.0", "Proton 8.0");
        var vdf = Path.Combine(Testumgebung.NeuerOrdner(), "libraryfolders.vdf");
        // Library "1" points to a folder that does not exist, and AusSteam must skip it without
        // failing.
        File.WriteAllText(vdf, $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{bibliothek}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{bibliothek}-fehlt\"\n\t}}\n}}\n");
        return vdf;
    }

    private static string Epicmanifeste()
    {
        var ordner = Testumgebung.NeuerOrdner();
        File.WriteAllText(Path.Combine(ordner, "a.item"), """{ "DisplayName": "Rocket League", "InstallLocation": "C:\\Epic\\rocketleague", "AppCategories": ["public", "games"] }""");
        // Kept are a, with the "games" category, and c, with no categories at all. Dropped are b,
        // which has only "projects", and d, which is not JSON.
        File.WriteAllText(Path.Combine(ordner, "b.item"), """{ "DisplayName": "Mein Projekt", "InstallLocation": "C:\\Epic\\Projekt", "AppCategories": ["projects"] }""");
        File.WriteAllText(Path.Combine(ordner, "c.item"), """{ "DisplayName": "Assetto Corsa", "InstallLocation": "C:\\Epic\\AC" }""");
        File.WriteAllText(Path.Combine(ordner, "d.item"), "kein json");
        return ordner;
    }

    // ─── protobuf für die Battle.net-Datenbank ───

    private static byte[] Varint(ulong wert)
    {
        var b = new List<byte>();
        // Base-128 varint: seven bits per byte, lowest group first, with the high bit set while
        // more bytes follow. For example, 300 becomes 0xAC 0x02.
        do { var teil = (byte)(wert & 0x7F); wert >>= 7; b.Add(wert > 0 ? (byte)(teil | 0x80) : teil); } while (wert > 0);
        return [.. b];
    }

    /// <summary>
    /// Length-delimited field: the tag is the field number shifted left by 3 with wire type 2,
    /// followed by the length and the bytes.
    /// </summary>
    private static byte[] Feld(int nummer, byte[] inhalt) => [.. Varint((ulong)(nummer << 3 | 2)), .. Varint((ulong)inhalt.Length), .. inhalt];
    private static byte[] Feld(int nummer, string text) => Feld(nummer, Encoding.UTF8.GetBytes(text));
    /// <summary>
    /// Varint field, wire type 0, with the number written straight after the tag.
    /// </summary>
    private static byte[] Zahl(int nummer, ulong wert) => [.. Varint((ulong)(nummer << 3)), .. Varint(wert)];

    /// <summary>
    /// One product as field 1, holding the title, short code, an install block with path and
    /// executable (field 13), and a nested installed flag.
    /// </summary>
    private static byte[] Produkt(string titel, string kuerzel, string pfad, bool installiert) => Feld(1,
        [.. Feld(1, titel), .. Feld(2, kuerzel), .. Feld(3, [.. Feld(1, pfad), .. Feld(13, "Spiel.exe")]),
         .. Feld(4, Feld(1, Zahl(1, installiert ? 1UL : 0UL)))]);

    [Fact]
    public void Spielekatalog_findet_Spiele_aus_Steam_Epic_und_Battlenet()
    {
        var steam = Spielekatalog.AusSteam(Steambibliothek());
        var einziges = Assert.Single(steam);
        Assert.Equal(new Spiel("Assetto Corsa", Spielquelle.Steam, "assettocorsa", "244210"), einziges);

        var epic = Spielekatalog.AusEpic(Epicmanifeste());
        Assert.Equal(["Assetto Corsa", "Rocket League"], epic.Select(s => s.Name).Order());

        var db = Path.Combine(Testumgebung.NeuerOrdner(), "product.db");
        File.WriteAllBytes(db, [.. Produkt("pro", "pro", "C:/Spiele/Overwatch/", true),
            .. Produkt("agent", "agent", "C:/Spiele/Agent", true),
            .. Produkt("s2", "s2", "C:/Spiele/StarCraft II", false),
            .. Produkt("xyz", "xyz", "C:/Spiele/Eigenes Spiel", true)]);
        var battlenet = Spielekatalog.AusBattlenet(db);
        // Both the uninstalled "s2" and the installed "agent" are dropped. "pro" maps to a known
        // display name, while the unknown "xyz" takes its folder's name.
        Assert.Equal(["Overwatch 2", "Eigenes Spiel"], battlenet.Select(s => s.Name));
        // Ordner is the install path joined with the executable from field 13.
        Assert.All(battlenet, s => Assert.EndsWith("Spiel.exe", s.Ordner));

        // Zusammengelegt: ein Spiel je Name, Steam hat Vorrang, nach Namen geordnet.
        var katalog = Spielekatalog.Zusammenlegen([.. epic, .. battlenet, .. steam]);
        Assert.Equal(["Assetto Corsa", "Eigenes Spiel", "Overwatch 2", "Rocket League"], katalog.Select(s => s.Name));
        // The name occurs in both Epic and Steam, and the Steam entry is the one kept.
        Assert.Equal(Spielquelle.Steam, katalog[0].Quelle);
    }

    [Fact]
    public void Spielekatalog_uebersteht_fehlende_und_kaputte_Quellen()
    {
        var leer = Path.Combine(Testumgebung.NeuerOrdner(), "gibt-es-nicht");
        Assert.Empty(Spielekatalog.AusSteam(leer));
        Assert.Empty(Spielekatalog.AusEpic(leer));
        Assert.Empty(Spielekatalog.AusBattlenet(leer));
        var kaputt = Path.Combine(Testumgebung.NeuerOrdner(), "product.db");
        File.WriteAllBytes(kaputt, [0x0A, 0xFF, 0xFF, 0xFF, 0xFF, 0x0F, 0x01]);
        // A malformed byte sequence must give an empty list instead of an exception.
        Assert.Empty(Spielekatalog.AusBattlenet(kaputt));
    }

    [Fact]
    public void Spielekatalog_erkennt_das_laufende_Spiel_an_seiner_Programmdatei()
    {
        // Battle.net merkt sich statt des Ordners die Programmdatei; hier die des laufenden Tests.
        using var prozess = System.Diagnostics.Process.GetCurrentProcess();
        var spiel = new Spiel("Eigenes Spiel", Spielquelle.Battlenet, prozess.MainModule!.FileName);
        // Laufendes must return the very instance whose path matches a running process.
        Assert.Same(spiel, Spielekatalog.Laufendes([spiel]));
    }

    [Theory]
    [InlineData("Portal", "Portal 2", true)]
    [InlineData("Half-Life: Alyx!", "half life alyx", true)]
    [InlineData("Port", "Portal", false)]
    [InlineData("!!!", "!!!", false)]
    public void Spielekatalog_Namen_passen_als_ganzes_Wort(string a, string b, bool passt) =>
        Assert.Equal(passt, Spielekatalog.NamenPassen(a, b));
}
