using Sendezentrale.Spiele;

namespace Sendezentrale.Betrieb;

#nullable enable

/// <summary>Ein Satz Discord-Kanäle für eine Spielgruppe: für welche Spiele er gilt und wohin jede
/// Ausgabesorte geht. Je Sorte ein Kanal und ein geschützter Webhook.</summary>
public sealed class Discordkanalsatz
{
    /// <summary>«Auf diese Sorte für dieses Spiel verzichten».</summary>
    public const string Aus = "aus";
    /// <summary>Leer heißt «wie bisher den Vorgabewebhook benutzen».</summary>
    public const string WieVorgabe = "";

    /// <summary>
    /// A fresh key without hyphens is drawn for each new instance; a deserialized value overwrites
    /// it.
    /// </summary>
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;

    /// <summary>Die Spiele, für die dieser Satz gilt.</summary>
    public List<string> Spiele { get; set; } = new();

    /// <summary>Ob dieser Satz für das genannte Spiel zieht (nach
    /// <see cref="Spielekatalog.NamenPassen"/>).</summary>
    public bool Passt(string spiel) =>
        !string.IsNullOrWhiteSpace(spiel) && Spiele.Any(s => Spielekatalog.NamenPassen(s, spiel));

    // ─── Meldung ───
    public string MeldungKanal { get; set; } = string.Empty;
    /// <summary>Der geschützte Webhook der Sorte <see cref="Discordzweck.Meldung"/>, sonst
    /// leer.</summary>
    public string MeldungWebhookGeschuetzt { get; set; } = string.Empty;
    // ─── Live ───
    public string LiveKanal { get; set; } = string.Empty;
    /// <summary>
    /// Each kind has a channel plus a protected webhook; the channel value "aus" switches the kind
    /// off, while an empty webhook falls back to the default.
    /// </summary>
    public string LiveWebhookGeschuetzt { get; set; } = string.Empty;
    // ─── Ergebnis ───
    public string ErgebnisKanal { get; set; } = string.Empty;
    public string ErgebnisWebhookGeschuetzt { get; set; } = string.Empty;
    // ─── Wochenplan ───
    public string WochenplanKanal { get; set; } = string.Empty;
    public string WochenplanWebhookGeschuetzt { get; set; } = string.Empty;
}
