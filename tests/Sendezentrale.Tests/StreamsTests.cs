/*
 * Tests the public stream schedule embedding and the style catalogue. The embedding test builds
 * the published script from a list of appointments and a fixed reference time. It then parses the
 * JSON literal out of that script to check which appointments survive and in what order, and
 * checks the HTML snippet that loads the script. The style tests run copy, rename, create and
 * remove against the default catalogue and check that appointments naming a style follow a rename.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Sendezentrale.Streams;

namespace Sendezentrale.Tests;

/// <summary>Die Einbettung des Sendeplans und die Stile.</summary>
public class StreamsTests
{
    /// <summary>
    /// Fixed reference time, so the split into past and future appointments never depends on the
    /// clock.
    /// </summary>
    private static readonly DateTime Jetzt = new(2026, 10, 2, 12, 0, 0);

    [Fact]
    public void Streameinbettung_baut_Seite_und_Skript_fuer_den_Plan()
    {
        // Deliberately unsorted: one past, one recording-only and two public future appointments,
        // one of them with a title containing a closing script tag and HTML.
        var termine = new List<Streamtermin>
        {
            new() { Titel = "Später", Beginn = Jetzt.AddDays(3), Spiel = "Rennspiel" },
            new() { Titel = "Abend </script><b>los</b>", Beginn = Jetzt.AddHours(6), Link = "https://twitch.tv/kanal" },
            new() { Titel = "Nur Aufnahme", Beginn = Jetzt.AddHours(2), NurAufnahme = true },
            new() { Titel = "Gestern", Beginn = Jetzt.AddDays(-1) },
        };
        var auftritt = new Auftritt("https://twitch.tv/kanal", "https://example.org", string.Empty, []);

        // Das Skript, wie es das Programm veröffentlicht.
        var skript = Streameinbettung.Bauen(termine, Jetzt, "example.org/plan", auftritt);

        // The closing script tag from the title must not survive inside the script, yet the parsed
        // JSON below still yields the raw title, so the escaping is one that JSON parsing
        // reverses.
        Assert.DoesNotContain("</script", skript, StringComparison.OrdinalIgnoreCase);
        // The bare host-and-path base gains the https scheme and a trailing slash; line endings
        // are normalised so the check holds for either newline style.
        Assert.Contains("  var basis = \"https://example.org/plan/\";\n", skript.Replace("\r\n", "\n"));
        Assert.Contains("window.customElements.define(ELEMENT, Termine)", skript);
        // Cuts the JSON literal assigned to mitgebracht out of the script; the pattern tolerates a
        // carriage return at the end of the line.
        var zeile = Regex.Match(skript, @"^  var mitgebracht = (.*);\r?$", RegexOptions.Multiline).Groups[1].Value;
        var plan = JsonDocument.Parse(zeile).RootElement;
        Assert.Equal("https://twitch.tv/kanal", plan.GetProperty("kanal").GetString());
        // Öffentlich und nicht vorbei, nach Beginn.
        var eingebettet = plan.GetProperty("termine").EnumerateArray().ToList();
        // Only the two public future appointments remain, ordered by start: the one six hours
        // ahead before the one three days ahead, while the past and the recording-only ones are
        // dropped.
        Assert.Equal(["Abend </script><b>los</b>", "Später"], eingebettet.Select(t => t.GetProperty("titel").GetString()));
        Assert.Equal("https://twitch.tv/kanal", eingebettet[0].GetProperty("link").GetString());
        Assert.Equal("Rennspiel", eingebettet[1].GetProperty("spiel").GetString());

        // Das Stück für die Seite: Skript und Element mit der Wahl.
        var wahl = Streameinbettung.Wahl.Vorgabe with { Design = "liste", Anzahl = 5 };
        // Design liste and count 5 yield an element with exactly those two attributes, and the
        // script source is the normalised base plus the script file name.
        Assert.Equal("<script src=\"https://example.org/plan/streams-einbetten.js\" defer></script>\n"
            + "<sendezentrale-streams anzahl=\"5\" design=\"liste\"></sendezentrale-streams>",
            Streameinbettung.Schnipsel(Streameinbettung.WegWebspace, "example.org/plan", string.Empty, wahl));
    }

    /// <summary>
    /// Row one keeps valid values, upper-cases the accent colour and raises a count of 0 to 1; row
    /// two drops the unknown design, mode, accent and view and clamps 99 to 20; row three always
    /// emits a twitch attribute and HTML-escapes the ampersand in the channel link; row four
    /// empties a non-numeric twitch id and drops a javascript link. The values karten, auto and
    /// plan produce no attribute.
    /// </summary>
    [Theory]
    [InlineData("webspace", "naechster", "dunkel", "#a1b", 0, "woche", "", "", " ansicht=\"woche\" anzahl=\"1\" design=\"naechster\" modus=\"dunkel\" akzent=\"#A1B\"")]
    [InlineData("webspace", "bunt", "grell", "rot", 99, "tag", "", "", " anzahl=\"20\"")]
    [InlineData("baukasten", "karten", "auto", "", 3, "plan", "12345", "https://x.de/?a=1&b=2", " anzahl=\"3\" twitch=\"12345\" kanal=\"https://x.de/?a=1&amp;b=2\"")]
    [InlineData("baukasten", "karten", "auto", "", 3, "plan", "kanalname", "javascript:alert(1)", " anzahl=\"3\" twitch=\"\"")]
    public void Schnipsel_nimmt_nur_gueltige_Angaben(string weg, string design, string modus, string akzent, int anzahl,
        string ansicht, string twitch, string kanal, string attribute)
    {
        var schnipsel = Streameinbettung.Schnipsel(weg, "https://example.org/", twitch,
            new Streameinbettung.Wahl(design, modus, akzent, anzahl, ansicht), kanal);
        Assert.EndsWith("\n<sendezentrale-streams" + attribute + "></sendezentrale-streams>", schnipsel);
        // The baukasten way loads a hosted script versioned with Skriptfassung, the webspace way
        // loads the file from the normalised base.
        Assert.StartsWith(weg == "baukasten"
            ? "<script src=\"https://sendezentrale-kalender.example/sendezentrale/kalender/streams-kalender.js?v=" + Streameinbettung.Skriptfassung + "\""
            : "<script src=\"https://example.org/streams-einbetten.js\"", schnipsel);
    }

    /// <summary>
    /// A null base becomes the root path and yields no subscription address; an absolute or rooted
    /// base only gains a trailing slash, and the calendar file name is appended to it.
    /// </summary>
    [Theory]
    [InlineData(null, "/", "")]
    [InlineData("http://example.org/plan", "http://example.org/plan/", "http://example.org/plan/streams.ics")]
    [InlineData("/plan/", "/plan/", "/plan/streams.ics")]
    public void Basisadresse_wird_vereinheitlicht(string? basis, string erwartet, string abo)
    {
        Assert.Equal(erwartet, Streameinbettung.Basis(basis));
        Assert.Equal(abo, Streameinbettung.Aboadresse(Streameinbettung.WegWebspace, basis, "123"));
    }

    /// <summary>
    /// Copying a style by a padded lower-case name finds Comic and appends an independent copy
    /// under the next free number; a rename then carries along every appointment that named the old
    /// style, in any casing.
    /// </summary>
    [Fact]
    public void Stil_wird_im_Katalog_kopiert_und_umbenannt()
    {
        var stile = Stilkatalog.Vorgaben();
        stile[1].Startvideo = "intro-comic.mp4";
        var termine = new List<Streamtermin>
        {
            new() { Titel = "A", Beginn = Jetzt.AddDays(1), Stil = "comic 2" },
            new() { Titel = "B", Beginn = Jetzt.AddDays(2), Stil = "Comic" },
        };

        // The lookup ignores case and surrounding whitespace, and an appointment's style text does
        // not reserve a name, so the copy is still called Comic 2.
        var kopie = Stilverwaltung.Verdoppeln(stile, " comic ");

        Assert.NotNull(kopie);
        // The copy keeps the source style's Quellenkennung and start video.
        Assert.Equal(("Comic 2", "comic", "intro-comic.mp4"), (kopie.Name, kopie.Quellenkennung, kopie.Startvideo));
        Assert.Same(kopie, stile[^1]);
        kopie.Startvideo = "intro-hell.mp4";
        Assert.Equal("intro-comic.mp4", stile[1].Startvideo);   // das Vorbild bleibt

        // Only appointment A, whose style matches the old name case-insensitively, is rewritten
        // and reported; B keeps Comic.
        var geaendert = Stilverwaltung.Umbenennen(stile, termine, "Comic 2", " Comic hell ");

        Assert.Equal("Comic hell", kopie.Name);
        Assert.Equal(["A"], geaendert.Select(t => t.Titel));
        Assert.Equal(["Comic hell", "Comic"], termine.Select(t => t.Stil));
        Assert.Same(kopie, Stilkatalog.Finden(stile, "comic HELL"));
        // The rename happens in place, so the catalogue order is unchanged.
        Assert.Equal(["Normal", "Comic", "Comic hell"], stile.Select(s => s.Name));
    }

    /// <summary>
    /// Free names are found by counting up, and renames that would collide, go blank or change
    /// nothing are refused without touching styles or appointments.
    /// </summary>
    [Fact]
    public void Stilnamen_bleiben_frei_und_eindeutig()
    {
        var stile = Stilkatalog.Vorgaben();
        // With Comic and Comic 2 taken, the next free suffix for Comic is 3, and the trimmed wish
        // keeps its own casing.
        stile.Add(new Stil { Name = "Comic 2" });
        var termine = new List<Streamtermin> { new() { Titel = "A", Beginn = Jetzt.AddDays(1), Stil = "Normal" } };

        // Der nächste freie Name; Groß/Klein und Leerraum zählen nicht.
        Assert.Equal("COMIC 3", Stilkatalog.FreierName(stile, " COMIC "));
        // A blank wish falls back to Stil.
        Assert.Equal("Stil", Stilkatalog.FreierName(stile, "  "));
        Assert.Equal("Neu", Stilkatalog.FreierName(stile, "Neu"));

        // Umbenennen auf einen vergebenen Namen, ins Leere oder auf sich selbst: nichts geschieht.
        Assert.Empty(Stilverwaltung.Umbenennen(stile, termine, "Normal", "comic"));
        Assert.Empty(Stilverwaltung.Umbenennen(stile, termine, "Normal", "  "));
        Assert.Empty(Stilverwaltung.Umbenennen(stile, termine, "Normal", "Normal"));
        // An unknown source name also changes nothing.
        Assert.Empty(Stilverwaltung.Umbenennen(stile, termine, "Unbekannt", "Frei"));
        Assert.Equal("Normal", stile[0].Name);
        Assert.Equal("Normal", termine[0].Stil);
        // Nur Groß/Klein zu ändern geht, der Termin folgt.
        Assert.Single(Stilverwaltung.Umbenennen(stile, termine, "Normal", "NORMAL"));
        // A case-only rename does not collide with the style itself, and the appointment follows
        // it.
        Assert.Equal(("NORMAL", "NORMAL"), (stile[0].Name, termine[0].Stil));

        // Anlegen unter einem vergebenen Namen und Entfernen des letzten Stils werden verweigert.
        Assert.Null(Stilverwaltung.Anlegen(stile, " comic ", "x"));
        Assert.Null(Stilverwaltung.Verdoppeln(stile, "Unbekannt"));
        var einer = new List<Stil> { new() { Name = "Allein" } };
        // Removing the only style is refused, so a catalogue is never left empty.
        Assert.False(Stilverwaltung.Entfernen(einer, "Allein"));
        Assert.Single(einer);
    }
}
