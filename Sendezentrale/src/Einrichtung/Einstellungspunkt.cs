using System.Reflection;
using Sendezentrale.Settings;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Ein einzelner einstellbarer Wert.
/// </summary>
/// <param name="Kennung">
/// Der Name der Eigenschaft in <see cref="Einstellungen"/>.
/// </param>
/// <param name="Gebiet">Das Sachgebiet, in dem der Punkt steht.</param>
/// <param name="Titel">Der Name, wie die Anzeige ihn trägt.</param>
/// <param name="Wozu">
/// Ein Satz dazu, wofür der Wert verwendet wird.
/// </param>
/// <param name="Gewicht">Wie dringend der Wert benötigt wird.</param>
/// <param name="Geheim">
/// <c>true</c>, wenn der Wert ein Zugangsgeheimnis ist.
/// </param>
/// <param name="Gefuellt">Prüft, ob der Wert gesetzt ist.</param>
/// <param name="Feldart">Die Darstellung (<see cref="Art"/>).</param>
/// <param name="Hilfe">Ein Satz dazu, wo der Wert zu finden ist (<see cref="Anleitung"/>).</param>
/// <param name="Auswahlwerte">
/// Die auswählbaren Werte (<see cref="Optionen"/>). Vorhanden nur bei <see cref="Feldart.Auswahl"/>.
/// </param>
/// <param name="Einheit">Die Einheit neben dem Wert.</param>
/// <param name="Angebot">
/// Die Adresse, die die Herunterladen-Schaltfläche öffnet (<see cref="Herunterladen"/>).
/// </param>
public sealed record Einstellungspunkt(
    string Kennung,
    Sachgebiet Gebiet,
    string Titel,
    string Wozu,
    Gewicht Gewicht,
    bool Geheim,
    Func<Einstellungen, bool> Gefuellt,
    Feldart Feldart = Feldart.Text,
    string Hilfe = "",
    IReadOnlyList<Auswahloption>? Auswahlwerte = null,
    string Einheit = "",
    string Angebot = "")
{
    /// <summary>Die Darstellung.</summary>
    public Feldart Art => Feldart;

    /// <summary>Ein Satz dazu, wo der Wert zu finden ist.</summary>
    public string Anleitung { get; } = Hilfe;

    /// <summary>Die auswählbaren Werte.</summary>
    public IReadOnlyList<Auswahloption>? Optionen => Auswahlwerte;

    /// <summary>Die Adresse hinter der Herunterladen-Schaltfläche.</summary>
    public string Herunterladen => Angebot;

    /// <summary>
    /// Das Hilfethema zum Punkt (<c>obs</c>, <c>twitch</c>, …). Leer, wenn das Thema fehlt.
    /// </summary>
    public string Hilfe =>
        Konfigurationsplan.Hilfethemen.TryGetValue(Kennung, out var t) ? t : "";

    /// <summary>
    /// Der aktuelle Wert. <c>null</c>, wenn die Kennung keine Eigenschaft
    /// trägt.
    /// </summary>
    public object? Wert(Einstellungen einstellungen) =>
        typeof(Einstellungen).GetProperty(Kennung)?.GetValue(einstellungen);

    /// <summary>
    /// Setzt den Wert. Ein Dauerfeld nimmt den angezeigten Text an;
    /// alles andere wird auf den Typ gebracht. <c>false</c>, wenn die
    /// Kennung nicht beschreibbar ist oder der Wert nicht zum Typ passt.
    /// </summary>
    public bool Setzen(Einstellungen einstellungen, object? wert)
    {
        // Kennung must match a property name of Einstellungen exactly, or the point cannot be
        // written.
        var eigenschaft = typeof(Einstellungen).GetProperty(Kennung);
        if (eigenschaft is null || !eigenschaft.CanWrite)
            return false;

        // Duration fields take the shown text and store milliseconds, so they skip the general
        // conversion below.
        if (Art == Feldart.Dauer && wert is string text)
        {
            // Text that Dauerformat cannot read leaves the setting unchanged.
            if (!Dauerformat.Lesen(text, out int ms))
                return false;
            eigenschaft.SetValue(einstellungen, ms);
            return true;
        }

        try
        {
            // Invariant culture makes a text like "1.5" read the same whatever the machine's
            // locale is.
            eigenschaft.SetValue(einstellungen, Convert.ChangeType(
                wert, eigenschaft.PropertyType,
                System.Globalization.CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception e) when (
            e is InvalidCastException or FormatException
               or OverflowException or ArgumentNullException)
        {
            // A value that does not convert, overflows the target type, or is null where the type
            // forbids it is rejected instead of throwing.
            return false;
        }
    }
}
