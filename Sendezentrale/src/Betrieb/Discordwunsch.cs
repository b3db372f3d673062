using Sendezentrale.Streams;

namespace Sendezentrale.Betrieb;

#nullable enable

/// <summary>Ein Discord-Ereigniswunsch: Name, Beschreibung, Beginn, Ende, Ort, Absage und optional
/// ein Bild.</summary>
public sealed record Discordwunsch(string Name, string Beschreibung, DateTime Beginn, DateTime Ende, string Ort, bool Abgesagt, string? Bildpfad = null)
{
    /// <summary>Die Höchstlängen, auf die <see cref="Gekuerzt"/> kürzt.</summary>
    public const int NameHoechstens = 100;
    /// <summary>
    /// The cut keeps the total at the limit: 999 characters plus the ellipsis give exactly 1000.
    /// </summary>
    public const int BeschreibungHoechstens = 1000;
    public const int OrtHoechstens = 100;

    /// <summary>Der Wunsch eines angesetzten Streams — leere Texte werden mit
    /// <see cref="Gekuerzt"/> zu einem sendbaren Wunsch; das Bild des Termins wird als
    /// <see cref="Bildpfad"/> angehängt, wenn er eines hat.</summary>
    public static Discordwunsch Aus(Streamtermin t, Auftritt auftritt)
    {
        // Location falls back from link to channel to "Online"; whitespace-only values count as
        // empty.
        var ort = t.Link.Trim().Length > 0 ? t.Link.Trim()
            : auftritt.Kanal.Trim().Length > 0 ? auftritt.Kanal.Trim() : "Online";
        var beschreibung = string.Join("\n", new[]
        {
            t.Spiel.Trim().Length > 0 ? "🎮 " + Mehrspiel.SpieleText(t).Trim() : null,
            Partner.Ankuendigungszeile(t.MitDabei),
            t.Beschreibung.Trim(),
        }.Where(s => !string.IsNullOrEmpty(s)));
        // Gekuerzt is always applied here, so the result is sendable even with an empty title or
        // an end before the start.
        return new Discordwunsch(t.Titel, beschreibung, t.Beginn, t.Ende, ort, t.Abgesagt, t.HatBild ? t.Bild : null).Gekuerzt();
    }

    public Discordwunsch Gekuerzt() => this with
    {
        Name = Kuerzen(Name.Trim().Length > 0 ? Name.Trim() : "Stream", NameHoechstens),
        Beschreibung = Kuerzen(Beschreibung.Trim(), BeschreibungHoechstens),
        Ort = Kuerzen(Ort.Trim().Length > 0 ? Ort.Trim() : "Online", OrtHoechstens),
        Ende = Ende > Beginn ? Ende : Beginn.AddMinutes(30),
    };

    /// <summary>
    /// The text is cut to limit − 1 characters and trailing spaces are removed before "…" is
    /// appended, so the result may be shorter than the limit but never longer.
    /// </summary>
    private static string Kuerzen(string text, int hoechstens) => text.Length <= hoechstens ? text : text[..(hoechstens - 1)].TrimEnd() + "…";
}
