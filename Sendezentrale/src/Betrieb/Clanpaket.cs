using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Betrieb;

/// <summary>
/// Das Clan-Paket — eine Datei mit <c>.szclan</c>: was der Admin einmal einrichtet (Clan-Seite,
/// Clan-Discord, Aussehen des Kalenders, Serien und Events, auf Wunsch ein Design und die Stile),
/// damit jedes Mitglied es einspielt. Die Zugänge (Kennwort der Seite, Bot-Token, Webhooks) stehen
/// darin nur verschlüsselt mit dem Paket-Kennwort.
/// </summary>
/// <remarks>
/// Nie im Paket: Name und Farbe im Clan, eigene Konten, eigene Webseite, eigene Termine.
/// </remarks>
public static class Clanpaket
{
    public const string Endung = ".szclan";
    private const string Inhaltsdatei = "clan.json";
    private const string Designeintrag = "design.sendedesign";
    private const string Stileintrag = "stile.sendestile";

    /// <summary>Wie oft das Kennwort zum Schlüssel gestreckt wird (PBKDF2, SHA-256).</summary>
    private const int Runden = 200_000;

    private const string SeiteKennwort = "seite.kennwort";
    private const string DiscordBot = "discord.bot";
    private const string DiscordLive = "discord.live";
    private const string DiscordWochenplan = "discord.wochenplan";
    private const string DiscordErgebnis = "discord.ergebnis";

    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    /// <summary>Was ins Paket geht; Design und Stile kommen als eigene Paketdateien dazu.</summary>
    public sealed record Auswahl(bool Seite, bool Discord, bool Geheim, bool Kalender,
        IReadOnlyList<string> Serien, IReadOnlyList<string> Events);

    /// <summary>Das Aussehen des Kalenders auf der Seite (die Einbett-Einstellungen).</summary>
    public sealed class Kalenderaussehen
    {
        public string Design { get; set; } = string.Empty;
        public string Modus { get; set; } = string.Empty;
        public string Akzent { get; set; } = string.Empty;
        public int Anzahl { get; set; }
    }

    /// <summary>Der Inhalt des Pakets, wie er in <c>clan.json</c> steht.</summary>
    public sealed class Inhalt
    {
        public int Fassung { get; set; } = 1;
        public DateTime Erstellt { get; set; } = DateTime.Now;
        /// <summary>Der Name des Clans.</summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>Die Clan-Seite ohne Kennwort, Mitgliedsname und Farbe; null, wenn sie nicht mitgeht.</summary>
        public Webseite? Seite { get; set; }
        /// <summary>Der Clan-Discord ohne Token und Webhooks; null, wenn er nicht mitgeht.</summary>
        public Clandiscord? Discord { get; set; }
        public Kalenderaussehen? Kalender { get; set; }
        public List<Serie> Serien { get; set; } = [];
        public List<Planevent> Events { get; set; } = [];
        /// <summary>Der Name des beiliegenden Designs; leer, wenn keins beiliegt.</summary>
        public string Design { get; set; } = string.Empty;
        /// <summary>Liegen die Stile bei?</summary>
        public bool Stile { get; set; }
        /// <summary>Das Salz, mit dem aus dem Paket-Kennwort der Schlüssel wird (Base64).</summary>
        public string Salz { get; set; } = string.Empty;
        /// <summary>Die Zugänge, verschlüsselt mit dem Paket-Kennwort — leer, wenn keine mitgehen.</summary>
        public Dictionary<string, string> Geheim { get; set; } = [];

        /// <summary>Was das Paket enthält, eine Zeile je Teil — für die Vorschau vor dem Einspielen.</summary>
        public IReadOnlyList<string> Zeilen()
        {
            var zeilen = new List<string>();
            if (Seite is { } s)
                zeilen.Add(Sprache.T("Clan-Seite {0}", s.Adresse.Trim().Length > 0 ? s.Adresse.Trim() : s.Server.Trim()));
            if (Discord is { } d)
            {
                var kanaele = new[] { d.KanalLive, d.KanalWochenplan, d.KanalErgebnis }
                    .Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
                zeilen.Add(Sprache.T("Clan-Discord: Server {0}", d.ServerId.Trim().Length > 0 ? d.ServerId.Trim() : "—")
                    + (kanaele.Count > 0 ? " · " + string.Join(", ", kanaele) : string.Empty));
            }
            if (Geheim.Count > 0)
                zeilen.Add(Sprache.T("Zugänge, verschlüsselt: {0}", string.Join(", ", Geheim.Keys.Select(Geheimname))));
            if (Kalender is not null)
                zeilen.Add(Sprache.T("Aussehen des Kalenders auf der Seite"));
            zeilen.AddRange(Serien.Select(x => Sprache.T("Serie «{0}»", x.Name)));
            zeilen.AddRange(Events.Select(x => Sprache.T("Event «{0}»", x.Titel.Length > 0 ? x.Titel : x.Kennung)));
            if (Design.Length > 0)
                zeilen.Add(Sprache.T("Design «{0}»", Design));
            if (Stile)
                zeilen.Add(Sprache.T("Stile und Bildsprachen"));
            return zeilen;
        }
    }

    /// <summary>Ein gelesenes Paket: sein Inhalt und die ausgepackten Design- und Stilpakete (null, wenn keins beilag).</summary>
    public sealed class Gelesen
    {
        public Inhalt Inhalt { get; init; } = new();
        public string? Designpaket { get; init; }
        public string? Stilpaket { get; init; }
    }

    /// <summary>Der vorgeschlagene Dateiname: der Name als Dateikennung, leer «Clan».</summary>
    public static string Dateiname(string name)
    {
        var kennung = new string((name ?? string.Empty).Trim().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        while (kennung.Contains("--", StringComparison.Ordinal))
            kennung = kennung.Replace("--", "-", StringComparison.Ordinal);
        kennung = kennung.Trim('-');
        return (kennung.Length > 0 ? kennung : "Clan") + Endung;
    }

    /// <summary>
    /// Schneidet den gewählten Teil aus den Einstellungen und der Planung heraus; die Zugänge
    /// werden dabei mit dem Paket-Kennwort verschlüsselt.
    /// </summary>
    public static Inhalt Herausschneiden(Einstellungen einstellungen, Planungsdaten planung, Auswahl auswahl, string kennwort)
    {
        var clan = einstellungen.Clan;
        var inhalt = new Inhalt { Name = clan.Name.Trim() };
        var klar = new Dictionary<string, string>();
        if (auswahl.Seite)
        {
            var s = clan.Seite;
            inhalt.Seite = new Webseite
            {
                Name = s.Name, An = s.An, Gemeinsam = true, Server = s.Server, Port = s.Port, Benutzer = s.Benutzer,
                Zielordner = s.Zielordner, Adresse = s.Adresse, NurAuswahl = s.NurAuswahl, Spiele = [.. s.Spiele],
                Serien = [.. s.Serien], Events = s.Events,
            };
            klar[SeiteKennwort] = EinstellungenSpeicher.Lesen(s.KennwortGeschuetzt);
        }
        if (auswahl.Discord)
        {
            var d = clan.Discord;
            inhalt.Discord = new Clandiscord
            {
                ServerId = d.ServerId, KanalLive = d.KanalLive, KanalWochenplan = d.KanalWochenplan,
                KanalErgebnis = d.KanalErgebnis, EventsAn = d.EventsAn, EventTage = d.EventTage,
            };
            klar[DiscordBot] = EinstellungenSpeicher.Lesen(d.BotTokenGeschuetzt);
            klar[DiscordLive] = EinstellungenSpeicher.Lesen(d.LiveWebhookGeschuetzt);
            klar[DiscordWochenplan] = EinstellungenSpeicher.Lesen(d.WochenplanWebhookGeschuetzt);
            klar[DiscordErgebnis] = EinstellungenSpeicher.Lesen(d.ErgebnisWebhookGeschuetzt);
        }
        if (auswahl.Kalender)
            inhalt.Kalender = new Kalenderaussehen
            {
                Design = einstellungen.EinbettDesign, Modus = einstellungen.EinbettModus,
                Akzent = einstellungen.EinbettAkzent, Anzahl = einstellungen.EinbettAnzahl,
            };
        inhalt.Serien = planung.Serien.Where(x => auswahl.Serien.Contains(x.Kennung)).ToList();
        inhalt.Events = planung.Events.Where(x => auswahl.Events.Contains(x.Kennung)).ToList();

        // Only secrets that are actually set go in; one that this computer cannot read counts as not set.
        var geheim = klar.Where(g => g.Value.Length > 0).ToList();
        if (auswahl.Geheim && geheim.Count > 0)
        {
            if (kennwort.Length == 0)
                throw new InvalidOperationException(Sprache.T("Für die Zugänge braucht das Paket ein Kennwort."));
            var salz = RandomNumberGenerator.GetBytes(16);
            inhalt.Salz = Convert.ToBase64String(salz);
            var schluessel = Schluessel(kennwort, salz);
            foreach (var (name, wert) in geheim)
                inhalt.Geheim[name] = EinstellungenSpeicher.Verschluesseln(wert, schluessel);
        }
        return inhalt;
    }

    /// <summary>
    /// Schreibt das Paket nach <paramref name="ziel"/> — den gewählten Teil der Einstellungen und
    /// der Planung, dazu das Design- und das Stilpaket, wenn sie angegeben sind. Liefert die Datei.
    /// </summary>
    public static string Schreiben(string ziel, Einstellungen einstellungen, Planungsdaten planung, Auswahl auswahl,
        string kennwort, string? designDatei, string? stilDatei)
    {
        var inhalt = Herausschneiden(einstellungen, planung, auswahl, kennwort);
        if (designDatei is not null)
            inhalt.Design = Designname(designDatei);
        inhalt.Stile = stilDatei is not null;

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ziel)) ?? ".");
        // Built under a temporary name and moved at the end, so a failure never leaves half a package.
        var tmp = ziel + ".entsteht";
        if (File.Exists(tmp)) File.Delete(tmp);
        using (var archiv = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            using (var s = archiv.CreateEntry(Inhaltsdatei, CompressionLevel.Optimal).Open())
                JsonSerializer.Serialize(s, inhalt, Format);
            if (designDatei is not null)
                archiv.CreateEntryFromFile(designDatei, Designeintrag, CompressionLevel.NoCompression);
            if (stilDatei is not null)
                archiv.CreateEntryFromFile(stilDatei, Stileintrag, CompressionLevel.NoCompression);
        }
        if (File.Exists(ziel)) File.Delete(ziel);
        File.Move(tmp, ziel);
        return ziel;
    }

    /// <summary>
    /// Liest ein Paket; das beiliegende Design- und Stilpaket werden nach <paramref name="ordner"/>
    /// ausgepackt. Übernommen wird noch nichts.
    /// </summary>
    public static Gelesen Lesen(string datei, string ordner)
    {
        using var archiv = ZipFile.OpenRead(datei);
        var eintrag = archiv.GetEntry(Inhaltsdatei)
            ?? throw new InvalidOperationException(Sprache.T("Das ist kein Clan-Paket — es fehlt die Datei clan.json."));
        Inhalt inhalt;
        using (var s = eintrag.Open())
            inhalt = JsonSerializer.Deserialize<Inhalt>(s, Format)
                ?? throw new InvalidOperationException(Sprache.T("Der Inhalt des Clan-Pakets lässt sich nicht lesen."));
        inhalt.Serien ??= [];
        inhalt.Events ??= [];
        inhalt.Geheim ??= [];

        string? Auspacken(string name)
        {
            var e = archiv.GetEntry(name);
            if (e is null) return null;
            Directory.CreateDirectory(ordner);
            var ziel = Path.Combine(ordner, name);
            e.ExtractToFile(ziel, true);
            return ziel;
        }
        return new Gelesen { Inhalt = inhalt, Designpaket = Auspacken(Designeintrag), Stilpaket = Auspacken(Stileintrag) };
    }

    /// <summary>Stimmt das Kennwort? Ein Paket ohne Zugänge braucht keins — dann passt jedes.</summary>
    public static bool KennwortPasst(Inhalt inhalt, string kennwort) => Entschluesseln(inhalt, kennwort) is not null;

    /// <summary>
    /// Übernimmt das Paket in die Einstellungen und die Planung: Seite, Discord und Kalender ersetzen
    /// die des Clans, Zugänge werden für diesen Rechner geschützt, Serien und Events gleicher
    /// Kennung ersetzt, neue angehängt. Name und Farbe im Clan bleiben.
    /// </summary>
    public static void Uebernehmen(Gelesen gelesen, string kennwort, Einstellungen einstellungen, Planungsdaten planung)
    {
        var inhalt = gelesen.Inhalt;
        var geheim = Entschluesseln(inhalt, kennwort)
            ?? throw new InvalidOperationException(Sprache.T("Das Paket-Kennwort stimmt nicht."));
        string? Zugang(string name) =>
            geheim.TryGetValue(name, out var wert) && wert.Length > 0 ? EinstellungenSpeicher.Schuetzen(wert) : null;

        var clan = einstellungen.Clan;
        if (inhalt.Name.Trim().Length > 0)
            clan.Name = inhalt.Name.Trim();
        if (inhalt.Seite is { } s)
        {
            var z = clan.Seite;
            z.Name = s.Name; z.An = s.An; z.Gemeinsam = true; z.Server = s.Server; z.Port = s.Port;
            z.Benutzer = s.Benutzer; z.Zielordner = s.Zielordner; z.Adresse = s.Adresse;
            z.NurAuswahl = s.NurAuswahl; z.Spiele = [.. s.Spiele]; z.Serien = [.. s.Serien]; z.Events = s.Events;
            z.KennwortGeschuetzt = Zugang(SeiteKennwort) ?? z.KennwortGeschuetzt;
        }
        if (inhalt.Discord is { } d)
        {
            var z = clan.Discord;
            z.ServerId = d.ServerId; z.KanalLive = d.KanalLive; z.KanalWochenplan = d.KanalWochenplan;
            z.KanalErgebnis = d.KanalErgebnis; z.EventsAn = d.EventsAn; z.EventTage = d.EventTage;
            z.BotTokenGeschuetzt = Zugang(DiscordBot) ?? z.BotTokenGeschuetzt;
            z.LiveWebhookGeschuetzt = Zugang(DiscordLive) ?? z.LiveWebhookGeschuetzt;
            z.WochenplanWebhookGeschuetzt = Zugang(DiscordWochenplan) ?? z.WochenplanWebhookGeschuetzt;
            z.ErgebnisWebhookGeschuetzt = Zugang(DiscordErgebnis) ?? z.ErgebnisWebhookGeschuetzt;
        }
        if (inhalt.Kalender is { } k)
        {
            einstellungen.EinbettDesign = k.Design;
            einstellungen.EinbettModus = k.Modus;
            einstellungen.EinbettAkzent = k.Akzent;
            einstellungen.EinbettAnzahl = k.Anzahl;
        }
        foreach (var serie in inhalt.Serien)
            Ersetzen(planung.Serien, serie, x => x.Kennung);
        foreach (var ereignis in inhalt.Events)
            Ersetzen(planung.Events, ereignis, x => x.Kennung);
    }

    /// <summary>Ersetzt den Eintrag gleicher Kennung an seinem Platz, sonst kommt er ans Ende.</summary>
    private static void Ersetzen<T>(List<T> liste, T neu, Func<T, string> kennung)
    {
        var stelle = liste.FindIndex(x => kennung(x) == kennung(neu));
        if (stelle >= 0) liste[stelle] = neu;
        else liste.Add(neu);
    }

    /// <summary>Die Zugänge im Klartext — leer ohne Zugänge, null bei falschem Kennwort.</summary>
    private static Dictionary<string, string>? Entschluesseln(Inhalt inhalt, string kennwort)
    {
        var klar = new Dictionary<string, string>();
        if (inhalt.Geheim.Count == 0) return klar;
        try
        {
            var schluessel = Schluessel(kennwort ?? string.Empty, Convert.FromBase64String(inhalt.Salz));
            foreach (var (name, wert) in inhalt.Geheim)
                klar[name] = EinstellungenSpeicher.Entschluesseln(wert, schluessel);
            return klar;
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
        {
            // AES-GCM checks its tag: a wrong password cannot decrypt anything.
            return null;
        }
    }

    private static byte[] Schluessel(string kennwort, byte[] salz) =>
        Rfc2898DeriveBytes.Pbkdf2(kennwort, salz, Runden, HashAlgorithmName.SHA256, 32);

    /// <summary>Der Name eines Zugangs, wie ihn die Vorschau zeigt.</summary>
    private static string Geheimname(string name) => name switch
    {
        SeiteKennwort => Sprache.T("Kennwort der Clan-Seite"),
        DiscordBot => Sprache.T("Clan-Bot-Token"),
        DiscordLive => Sprache.T("Webhook «Wir sind live»"),
        DiscordWochenplan => Sprache.T("Webhook Wochenplan"),
        DiscordErgebnis => Sprache.T("Webhook Ergebnisse"),
        _ => name,
    };

    /// <summary>Der Name des Designs im Designpaket (aus dessen <c>design.json</c>); «Design», wenn er sich nicht lesen lässt.</summary>
    private static string Designname(string designDatei)
    {
        try
        {
            using var archiv = ZipFile.OpenRead(designDatei);
            using var s = archiv.GetEntry("design.json")?.Open();
            if (s is null) return Sprache.T("Design");
            using var doc = JsonDocument.Parse(s);
            return doc.RootElement.TryGetProperty("Name", out var name) && name.GetString() is { Length: > 0 } n
                ? n : Sprache.T("Design");
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException)
        {
            return Sprache.T("Design");
        }
    }
}
