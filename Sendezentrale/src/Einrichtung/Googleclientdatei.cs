using System.Text.Json;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

/// <summary>Google-Anmeldedaten zum Mitnehmen (PS-15) — nicht das
/// Entwicklungswissen von Google: Client-ID + Clientschlüssel als
/// Funkspruch. Google Cloud Console → APIs → Anmeldedaten → «+ Anmeldedaten
/// erstellen» → «OAuth-Client-ID» → «Webanwendung» → «Erstellen» zeigt die
/// CLIENT-ID und den GEHEIMEN SCHLÜSSEL — der Schlüssel steht nur einmal da.</summary>
public sealed record Googleclient(string ClientId, string Schluessel);

/// <summary>ZULÄSSIG-Logik (unit­getestet ohne Datei) um die Datei
/// «client_secret_*.json», die diese Anmeldedaten zum Herunterladen
/// anbietet: eine Datei rein — Client-ID (*.apps.googleusercontent.com) +
/// Clientschlüssel (sonst nichts).</summary>
public static class Googleclientdatei
{
    /// <summary>Web-Anwendung: die Daten unter «web», Desktop-App unter
    /// «installed», sonst auf oberster Ebene — alle Formen gelten.</summary>
    public static Googleclient Lesen(string json)
    {
        JsonDocument dokument;
        try
        {
            // Parse errors are mapped to FormatException so callers handle a single exception type
            // with a readable message.
            dokument = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            throw new FormatException(Sprache.T("Das ist keine JSON-Datei."));
        }

        // The document is pooled memory, so it is disposed however this block exits.
        using (dokument)
        {
            var wurzel = dokument.RootElement;
            if (wurzel.ValueKind != JsonValueKind.Object)
                throw new FormatException(Sprache.T("Das ist keine Datei mit Google-Anmeldedaten."));
            // The order is "installed", then "web", then the root; the first object with a
            // non-empty client_id decides, and later candidates are never consulted.
            var kandidaten = new[] { "installed", "web" }.Select(
                    n => wurzel.TryGetProperty(n, out var o) ? o : default)
                .Append(wurzel)
                .Where(o => o.ValueKind == JsonValueKind.Object);
            foreach (var o in kandidaten)
            {
                var id = Textfeld(o, "client_id");
                if (id.Length == 0)
                    continue;
                var schluessel = Textfeld(o, "client_secret");
                // Once an ID is found, a missing secret fails immediately rather than trying the
                // next shape.
                if (schluessel.Length == 0)
                    throw new FormatException(Sprache.T("In der Datei steht die Client-ID, aber kein Clientschlüssel."));
                // The suffix test rejects IDs that do not have the form Google issues for OAuth
                // clients.
                if (!id.EndsWith(".apps.googleusercontent.com", StringComparison.OrdinalIgnoreCase))
                    throw new FormatException(Sprache.T("Die Client-ID in der Datei stammt nicht von Google."));
                return new Googleclient(id, schluessel);
            }
            throw new FormatException(Sprache.T("In der Datei steht keine Client-ID — ist es die Datei aus «Anmeldedaten» → OAuth-Client-ID?"));
        }
    }

    /// <summary>Ein Textfeld des Auszugs, sonst leer.</summary>
    internal static string Textfeld(JsonElement o, string name) =>
        o.TryGetProperty(name, out var f) && f.ValueKind == JsonValueKind.String
            ? (f.GetString() ?? string.Empty).Trim()
            : string.Empty;
}
