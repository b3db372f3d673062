using Sendezentrale.Settings;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Sendezentrale.Erkennung;

/// <summary>
/// Welcher KI-Dienst zuständig ist und womit — die Wahl zwischen Gemini und einem zweiten,
/// der sich wie OpenAI spricht (z. B. Swisscom myAI), steht an genau EINER Stelle; alles übrige
/// fragt diese Schicht nur noch.
/// </summary>
public sealed record Kidienst(
    string Kennung,
    string Name,
    IKianfrage Anfrage,
    string Textmodell,
    string Analysemodell,
    Kikosten Kosten,
    string Schluessel,
    bool Ersatz);

/// <summary>
/// Die eine Stelle, an der «welche KI darf es sein» beantwortet wird.
/// </summary>
public static class Kiwahl
{
    /// <summary>Kennung des festen Anschlusses.</summary>
    public const string Gemini = "gemini";

    /// <summary>
    /// Kennung des frei einstellbaren, OpenAI-kompatiblen Anschlusses: Swisscom myAI, OpenRouter,
    /// Ollama, LM Studio — alles, was dieselbe Schnittstelle spricht.
    /// </summary>
    public const string OpenAi = "openai";

    /// <summary>
    /// Der Anschluss, den der Mensch vorzieht — trägt er den Auftrag nicht, kommt der andere dran.
    /// </summary>
    public static string Primaer(Einstellungen e) =>
        string.Equals(e.KiPrimaer?.Trim(), OpenAi, StringComparison.OrdinalIgnoreCase) ? OpenAi : Gemini;

    /// <summary>Die Reihenfolge, in der die Anschlüsse an einen Auftrag geraten.</summary>
    public static IReadOnlyList<string> Reihenfolge(Einstellungen e) =>
        Primaer(e) == OpenAi ? [OpenAi, Gemini] : [Gemini, OpenAi];

    /// <summary>Hat dieser Anschluss diese Fähigkeit? Nur danach darf man greifen.</summary>
    public static bool Kann(string kennung, Kiaufgabe aufgabe) => kennung != OpenAi || aufgabe != Kiaufgabe.Bilderzeugung;

    /// <summary>
    /// Dient dieser Anschluss überhaupt — das Haus ist eingerichtet? Adresse UND Modell beim
    /// frei einstellbaren; ohne Modell ruft das Haus ins Leere wie ohne Schlüssel beim festen.
    /// </summary>
    public static bool Eingerichtet(Einstellungen e, string kennung, Func<string, string>? entschluesseln = null)
    {
        entschluesseln ??= EinstellungenSpeicher.Lesen;
        // The OpenAI-compatible service only needs an address and a model, not a key. Gemini
        // counts as set up only when its decrypted key is not blank.
        return kennung == OpenAi
            ? e.OpenAiAdresse.Trim().Length > 0 && e.OpenAiModell.Trim().Length > 0
            : entschluesseln(e.KiSchluesselGeschuetzt).Trim().Length > 0;
    }

    /// <summary>Wer ist heute zuständig? <c>null</c>: keiner.</summary>
    public static Kidienst? Fuer(
        Einstellungen e, Kiaufgabe aufgabe, Func<string, string>? entschluesseln = null, HttpMessageHandler? handler = null)
    {
        entschluesseln ??= EinstellungenSpeicher.Lesen;
        var gewuenscht = Primaer(e);
        foreach (var kennung in Reihenfolge(e))
        {
            // Services are tried in preference order. A service is skipped if it cannot do the
            // task or is not configured, and the first usable one wins.
            if (!Kann(kennung, aufgabe) || !Eingerichtet(e, kennung, entschluesseln))
            {
                continue;
            }

            // Ersatz is true when the service that answers is not the preferred one. That happens
            // when the preferred one lacks the ability for this task or is not set up.
            var ersatz = kennung != gewuenscht; // Ersatz, wenn nicht der gewünschte zum Zug kommt
            if (kennung == OpenAi)
            {
                var modell = e.OpenAiModell.Trim();
                // The key is empty if it belongs to another host. The service is still returned,
                // because a local server such as Ollama may need no key at all.
                var schl = OpenAiSchluessel(e, entschluesseln);
                return new Kidienst(
                    OpenAi,
                    Name(e, OpenAi),
                    new Openaianfrage(e.OpenAiAdresse, schl, handler),
                    modell,
                    modell,
                    Kosten(e, OpenAi),
                    schl,
                    ersatz);
            }

            var gemini = entschluesseln(e.KiSchluesselGeschuetzt).Trim();
            return new Kidienst(
                Gemini,
                Name(e, Gemini),
                new Geminianfrage(gemini),
                e.KiModell.Trim().Length > 0 ? e.KiModell.Trim() : "gemini-2.5-flash",
                e.ErkennungModell.Trim().Length > 0 ? e.ErkennungModell.Trim() : "gemini-3.5-flash-lite",
                Kikosten.Preisliste,
                gemini,
                ersatz);
        }

        // Null means no service is both able and configured. Fehlt gives the message to show in
        // that case.
        return null;
    }

    /// <summary>
    /// Der Rechner hinter einer Web-Adresse, in Kleinbuchstaben: «https://code.myai.swisscom.ch/v1»
    /// → «code.myai.swisscom.ch». Derselbe Vergleich, den der Schlüssel-Wächter zieht — der
    /// Schlüssel kommt nur nach Hause, wo er eingegeben wurde.
    /// </summary>
    public static string Rechnername(string adresse)
    {
        // The host is lowercased so that stored hosts compare the same way every time. An address
        // that does not parse, or has no host, gives an empty string, and SchluesselPasst never
        // matches on that.
        return Uri.TryCreate(Openaianfrage.Grundadresse(adresse), UriKind.Absolute, out var u) && u.Host.Length > 0
            ? u.Host.ToLowerInvariant()
            : string.Empty;
    }

    /// <summary>Gehört ein gespeicherter Schlüssel ZUR eingetragenen Adresse?</summary>
    public static bool SchluesselPasst(Einstellungen e) =>
        e.OpenAiSchluesselHost.Trim().Length > 0
        && string.Equals(e.OpenAiSchluesselHost.Trim(), Rechnername(e.OpenAiAdresse), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Der Schlüssel der frei einstellbaren KI — aber NUR, wenn er zur eingetragenen Adresse
    /// gehört. Anderes Netz (geändert, Vorlage gewählt, neuer Rechner): leer — er wird nicht auf
    /// die neue Adresse geschleppt.
    /// </summary>
    public static string OpenAiSchluessel(Einstellungen e, Func<string, string>? entschluesseln = null) =>
        SchluesselPasst(e)
            ? (entschluesseln ?? EinstellungenSpeicher.Lesen)(e.OpenAiSchluesselGeschuetzt).Trim()
            : string.Empty;

    /// <summary>
    /// Den Schlüssel hinter eine Adresse hängen. <c>false</c>: die Adresse ist leer oder kein Web
    /// — dann hängt nichts am Schlüssel.
    /// </summary>
    public static bool SchluesselSetzen(Einstellungen e, string geschuetzt)
    {
        var rechner = Rechnername(e.OpenAiAdresse);
        // Without a host there is nothing to bind the key to, so the settings stay unchanged.
        if (rechner.Length == 0)
        {
            return false;
        }

        // The key and the host it was entered for are written as a pair. SchluesselPasst compares
        // exactly this host with the current address, so the key is only sent there.
        e.OpenAiSchluesselGeschuetzt = geschuetzt;
        e.OpenAiSchluesselHost = rechner;
        // Storing a key cancels an earlier deliberate clearing. If the name stayed in
        // BewusstGeleert, the new key would still count as wiped on purpose.
        e.BewusstGeleert.Remove("OpenAiSchluesselGeschuetzt"); // einfügen heißt NICHT leeren — der Schalter kreuzt aus
        return true;
    }

    /// <summary>Schlüssel entfernen — Schalter UND Herkunft, sonst weitert er ins neue Netz.</summary>
    public static void SchluesselEntfernen(Einstellungen e)
    {
        // The key, its host and the clearing mark go together. If the host were left behind, a
        // later key could look as if it belonged to the old address.
        e.OpenAiSchluesselGeschuetzt = string.Empty;
        e.OpenAiSchluesselHost = string.Empty;
        e.BewusstGeleert.Add("OpenAiSchluesselGeschuetzt");
    }

    /// <summary>
    /// Hinweis der Seite, wenn ein Schlüssel gespeichert ist, aber nicht zur Adresse passt —
    /// dann wird er nicht gesendet, sichtbar statt lautlos.
    /// </summary>
    public static string Schluesselhinweis(Einstellungen e)
    {
        // The hint is shown only when a key is stored but not sent, so the user sees why and it
        // does not fail silently.
        if (e.OpenAiSchluesselGeschuetzt.Length == 0 || SchluesselPasst(e))
        {
            return string.Empty;
        }
        var neu = Rechnername(e.OpenAiAdresse);
        return e.OpenAiSchluesselHost.Trim().Length == 0
            ? Sprachen.Sprache.T("Der gespeicherte Schlüssel gehört zu keiner Adresse — er wird nicht gesendet. Bitte neu einfügen.")
            : Sprachen.Sprache.T(
                "Der gespeicherte Schlüssel gehört zu {0}, nicht zu {1} — er wird nicht gesendet. Schlüssel für die neue Adresse einfügen oder «Schlüssel entfernen».",
                e.OpenAiSchluesselHost.Trim(),
                neu.Length > 0 ? neu : "—");
    }

    /// <summary>Ansage, wenn kein Haus dient — eine einzige Stelle, kein Dialog-Wortlaut je Aufrufer.</summary>
    public static string Fehlt(Kiaufgabe aufgabe) =>
        aufgabe == Kiaufgabe.Bilderzeugung
            ? Sprachen.Sprache.T("Bilder malt nur Gemini — dafür den Gemini-Schlüssel unter ⚙ Einstellungen → KI-Zugang hinterlegen.")
            : Sprachen.Sprache.T("Keine KI eingerichtet — unter ⚙ Einstellungen → KI-Zugang den Gemini-Schlüssel oder Adresse und Modell der OpenAI-kompatiblen KI eintragen.");

    /// <summary>
    /// Die ruhige Zeile zum Ersatz, ehrlich auch, warum der Gewünschte nicht dabei ist. Leer,
    /// wenn kein Ersatz vorliegt.
    /// </summary>
    public static string Ersatzhinweis(Einstellungen e, Kidienst dienst, Kiaufgabe aufgabe)
    {
        if (!dienst.Ersatz)
        {
            return string.Empty;
        }

        var gewuenscht = Primaer(e);
        var gewuenschterName = Name(e, gewuenscht);
        // If the preferred service can do the task, it was skipped because it is not set up.
        // Otherwise it is the OpenAI-compatible service being asked to make images.
        return Kann(gewuenscht, aufgabe)
            ? Sprachen.Sprache.T("{0} statt {1} — {1} ist nicht eingerichtet", dienst.Name, gewuenschterName)
            : Sprachen.Sprache.T("{0} statt {1} — {1} malt keine Bilder", dienst.Name, gewuenschterName);
    }

    /// <summary>Die Bezeichnung auf Listen und im Verlauf.</summary>
    public static string Name(Einstellungen e, string kennung)
    {
        if (kennung != OpenAi)
        {
            return "Gemini";
        }

        // Der Anschluss spricht die OpenAI-Schnittstelle — «Swisscom myAI» ist EIN Haus davon.
        // Die bekannten Häuser nennen sich als solche; jedes andere über seine Adresse:
        // der Host ist der Name, den der Mensch kennt.
        var adresse = Openaianfrage.Grundadresse(e.OpenAiAdresse);
        if (adresse.Length == 0)
        {
            return Sprachen.Sprache.T("OpenAI-kompatibel");
        }

        // Known services are matched by substring before the generic host rule. That way their
        // proper names win over the bare host name.
        if (adresse.Contains("myai.swisscom", StringComparison.OrdinalIgnoreCase))
        {
            return "Swisscom myAI";
        }

        if (adresse.Contains("openrouter.ai", StringComparison.OrdinalIgnoreCase))
        {
            return "OpenRouter";
        }

        if (Uri.TryCreate(adresse, UriKind.Absolute, out var u))
        {
            // The port alone only counts on a loopback address. A remote server on port 11434 is
            // named by its host instead.
            if (Lokal(adresse) && u.Port == 11434)
            {
                return "Ollama";
            }

            if (Lokal(adresse) && u.Port == 1234)
            {
                return "LM Studio";
            }

            return u.Host;
        }

        return Sprachen.Sprache.T("OpenAI-kompatibel");
    }

    /// <summary>Zeigt die Adresse auf diesen Rechner? <c>localhost</c> ist die Rückschleife.</summary>
    public static bool Lokal(string adresse) =>
        Uri.TryCreate(Openaianfrage.Grundadresse(adresse), UriKind.Absolute, out var u)
        && (u.IsLoopback || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));

    /// <summary>Gemini nach Preisliste; der OpenAI-kompatible im Abo — außer die Adresse ist lokal.</summary>
    public static Kikosten Kosten(Einstellungen e, string kennung) =>
        kennung == OpenAi ? (Lokal(e.OpenAiAdresse) ? Kikosten.Lokal : Kikosten.Abo) : Kikosten.Preisliste;

    /// <summary>
    /// Der Posten im Kontingentbuch. Der OpenAI-kompatible Anschluss bekommt ein eigenes Präfix.
    /// </summary>
    public static string Kontingentname(string kennung, string modell) =>
        kennung == OpenAi ? "openai:" + modell.Trim() : modell.Trim();

    /// <summary>
    /// Wann der Zähler neu beginnt. Gemini nach seinem eigenen Kontingent; der
    /// OpenAI-kompatible Aussteller kennt keinen Tagesschnitt — dort ist die lokale
    /// Mitternacht der Neubeginn.
    /// </summary>
    public static DateTime NaechsterNeubeginn(string kennung, DateTime utc) =>
        kennung == OpenAi
            ? DateTime.SpecifyKind(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().Date.AddDays(1), DateTimeKind.Local)
                .ToUniversalTime()
            : Kikontingent.NaechsterNeubeginn(utc);

    /// <summary>
    /// Vorlagen für «Haus wählen». Nur Adresse + Modell-Vorschlag; der Schlüssel bleibt beim
    /// Menschen.
    /// </summary>
    public static readonly IReadOnlyList<Openaivorlage> Vorlagen =
    [
        new("Swisscom myAI", "https://code.myai.swisscom.ch/v1", "glm-5.3-flash"),
        new("Ollama (lokal)", "http://localhost:11434/v1", string.Empty),
        new("LM Studio (lokal)", "http://localhost:1234/v1", string.Empty),
    ];
}
