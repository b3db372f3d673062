/*
 * Loads the bundled building blocks of a short from a JSON resource embedded in the assembly,
 * along with a stylesheet and an HTML page. Each is read once, lazily, on first access and then
 * kept for the rest of the process. The lookup methods search the four lists for an identifier and
 * return the matching entry or null.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sendezentrale.Shorts;

/// Der mitgelieferte Vorrat an Baustücken eines Shorts: Einblendungen,
/// Betonungen, Aufkleber und Textarten, dazu Stil und Seite der Ebene.
public sealed class Shortkatalog
{
    [JsonPropertyName("fassung")]
    public int Fassung { get; init; }

    /// Wie viele Bewegungen es gibt.
    [JsonIgnore]
    public int Animationen => Einblenden.Count + Betonen.Count + Kleine.Count;

    [JsonPropertyName("einblenden")]
    public List<Einblendung> Einblenden { get; init; } = [];

    [JsonPropertyName("betonen")]
    public List<Betonung> Betonen { get; init; } = [];

    [JsonPropertyName("kleine")]
    public List<Aufkleber> Kleine { get; init; } = [];

    [JsonPropertyName("textarten")]
    public List<Textart> Textarten { get; init; } = [];

    /// <summary>
    /// Each lookup is a linear scan using ordinal string equality on Kennung. With duplicate
    /// identifiers the first entry wins, and an unknown identifier gives null.
    /// </summary>
    public Textart? Textart(string kennung) => Textarten.FirstOrDefault(t => t.Kennung == kennung);

    public Einblendung? Einblendung(string kennung) => Einblenden.FirstOrDefault(e => e.Kennung == kennung);

    public Betonung? Betonung(string kennung) => Betonen.FirstOrDefault(b => b.Kennung == kennung);

    public Aufkleber? Aufkleber(string kennung) => Kleine.FirstOrDefault(k => k.Kennung == kennung);

    /// <summary>
    /// The catalog is deserialized on the first read of Mitgeliefert. A JSON document that is just
    /// null becomes an InvalidOperationException. Lazy in its default mode caches that exception,
    /// so every later access throws it again.
    /// </summary>
    private static readonly Lazy<Shortkatalog> Geladen = new(() =>
        JsonSerializer.Deserialize<Shortkatalog>(Lesen("Sendezentrale.Shorts.Shortkatalog.json"))
        ?? throw new InvalidOperationException("Shortkatalog fehlt."));

    private static readonly Lazy<string> GeladenStil = new(() => Lesen("Sendezentrale.Shorts.Shortkatalog.css"));
    private static readonly Lazy<string> GeladenSeite = new(() => Lesen("Sendezentrale.Shorts.Shortebene.html"));

    public static Shortkatalog Mitgeliefert => Geladen.Value;
    public static string Stil => GeladenStil.Value;
    internal static string Seite => GeladenSeite.Value;

    /// <summary>
    /// Unlike Mitgeliefert, this rereads the resource on every access instead of caching it.
    /// </summary>
    public static string AlsJson => Lesen("Sendezentrale.Shorts.Shortkatalog.json");

    /// <summary>
    /// Throws if the executing assembly has no resource with this name. Stream and reader are
    /// disposed after reading, and the text is decoded as UTF-8 unless a byte order mark says
    /// otherwise.
    /// </summary>
    private static string Lesen(string name)
    {
        using var strom = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException(name + " fehlt im Programm.");
        using var lies = new StreamReader(strom);
        return lies.ReadToEnd();
    }
}
