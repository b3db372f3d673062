using System;
using System.Collections.Generic;
using System.Linq;
using Sendezentrale.Einrichtung;
using Sendezentrale.Settings;

namespace Sendezentrale.Overlay;

/// <summary>
/// Ergebnis eines Designbefunds. <see cref="Behebbar"/> ist von der Korrektur abgeleitet.
/// </summary>
public sealed record Designbefund
{
    /// <summary>
    /// Explicit backing fields with init accessors keep the positional constructor and
    /// object-initializer syntax writing the same storage.
    /// </summary>
    private readonly Befundstufe stufe;
    private readonly string art;
    private readonly string text;
    private readonly Befundaktion aktion;
    private readonly string? element;
    private readonly string? szene;
    private readonly Befundkorrektur korrektur;
    private readonly string? wert;
    private readonly string? quelle;

    public Designbefund(
        Befundstufe Stufe,
        string Art,
        string Text,
        Befundaktion Aktion = Befundaktion.Keine,
        string? Element = null,
        string? Szene = null,
        Befundkorrektur Korrektur = Befundkorrektur.Keine,
        string? Wert = null,
        string? Quelle = null)
    {
        stufe = Stufe;
        art = Art;
        text = Text;
        aktion = Aktion;
        element = Element;
        szene = Szene;
        korrektur = Korrektur;
        wert = Wert;
        quelle = Quelle;
    }

    public Befundstufe Stufe { get => stufe; init => stufe = value; }
    public string      Art { get => art; init => art = value; }
    public string      Text { get => text; init => text = value; }
    public Befundaktion Aktion { get => aktion; init => aktion = value; }
    public string?     Element { get => element; init => element = value; }
    public string?     Szene { get => szene; init => szene = value; }
    public Befundkorrektur Korrektur { get => korrektur; init => korrektur = value; }
    public string?     Wert { get => wert; init => wert = value; }
    public string?     Quelle { get => quelle; init => quelle = value; }

    /// <summary>
    /// Derived on every read rather than stored, so a "with" copy that changes Korrektur always
    /// reports a matching Behebbar; only Befundkorrektur.Keine counts as not fixable.
    /// </summary>
    public bool Behebbar => Korrektur != Befundkorrektur.Keine;

    /// <summary>
    /// Order of the out parameters matches the constructor, so positional patterns and tuple
    /// deconstruction line up with construction order.
    /// </summary>
    public void Deconstruct(
        out Befundstufe Stufe,
        out string Art,
        out string Text,
        out Befundaktion Aktion,
        out string? Element,
        out string? Szene,
        out Befundkorrektur Korrektur,
        out string? Wert,
        out string? Quelle)
    {
        Stufe = this.Stufe;
        Art = this.Art;
        Text = this.Text;
        Aktion = this.Aktion;
        Element = this.Element;
        Szene = this.Szene;
        Korrektur = this.Korrektur;
        Wert = this.Wert;
        Quelle = this.Quelle;
    }
}

/// <summary>
/// Vollstaendige Pruefung einer Sammlung gegen ein Design mit den gefundenen Befunden.
/// </summary>
public sealed record Designergebnis
{
    public Designergebnis(
        string Design,
        string Sammlung,
        IReadOnlyList<Designbefund> Befunde)
    {
        this.Design = Design;
        this.Sammlung = Sammlung;
        // The list is stored as given, not copied, so the caller must not change it after building
        // the result.
        this.Befunde = Befunde;
    }

    public string                  Design   { get; init; }
    public string                  Sammlung { get; init; }
    /// <summary>Die gefundenen Abweichungen.</summary>
    public IReadOnlyList<Designbefund> Befunde     { get; init; }

    /// <summary>
    /// Scans the whole list on each access, so callers reading it in a loop pay for repeated
    /// enumeration of Befunde.
    /// </summary>
    public bool NichtKompatibel => Befunde.Any(b => b.Stufe == Befundstufe.NichtKompatibel);
    /// <summary>
    /// True for any finding whose level is anything other than Angepasst, including
    /// NichtKompatibel; an empty Befunde list yields false here and in the two neighbouring checks.
    /// </summary>
    public bool BrauchtDich     => Befunde.Any(b => b.Stufe != Befundstufe.Angepasst);
    /// <summary>
    /// Keys on the action, not the level, so a finding of any level asking for NeuErstellen makes
    /// this true.
    /// </summary>
    public bool BrauchtErstellen => Befunde.Any(b => b.Aktion == Befundaktion.NeuErstellen);

    public void Deconstruct(out string Design, out string Sammlung, out IReadOnlyList<Designbefund> Befunde)
    {
        Design = this.Design;
        Sammlung = this.Sammlung;
        Befunde = this.Befunde;
    }
}

/// <summary>
/// Pruefumfeld: vorherige Fassung, Rahmenpfad, Dateiexistenz und Lesepfad der Sammlung.
/// </summary>
public sealed record Pruefumfeld(
    Einstellungen Einstellungen,
    string VorherigeFassung,
    Func<string, string> Rahmenpfad,
    Func<string, bool> DateiDa,
    Func<string, Einrichtung.Obssammlung?> SammlungLesen,
    string Vorsilbe = "SZ_",
    IReadOnlyList<string>? Windowskameras = null,
    Func<string, string>? Dashlayout = null);
