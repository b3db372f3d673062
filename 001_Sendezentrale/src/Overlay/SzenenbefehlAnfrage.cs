namespace Sendezentrale.Overlay;

/// <summary>
/// Der Auftrag, ein Element sofort im Stream zu zeigen — etwa den Hinweis «Like &amp; Abo» auf
/// Knopfdruck: welches Element, auf welcher Seite des Overlays, mit welchen Angaben und wie lange.
/// </summary>
/// <remarks>
/// Die Angaben sind eine Kopie: was im Editor weiter geändert wird, ändert die laufende
/// Einblendung nicht.
/// </remarks>
public sealed class SzenenbefehlAnfrage
{
    /// <summary>Der Typ des Elements (siehe <see cref="Elementtypen"/>), etwa «likeabo».</summary>
    public string Typ { get; set; } = string.Empty;

    /// <summary>Die Seite des Overlays, auf der das Element erscheint.</summary>
    public string Seite { get; set; } = string.Empty;

    /// <summary>Die Angaben des Like-&amp;-Abo-Hinweises; null bei anderen Elementen.</summary>
    public Likeangaben? Like { get; set; }

    /// <summary>Wie lange das Element steht, in Sekunden.</summary>
    public int Dauer { get; set; }
}
