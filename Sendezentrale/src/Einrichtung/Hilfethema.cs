using System.Collections.Generic;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Ein Hilfethema: Kennung, Titel, Bedeutungsleiste und nummerierte Schritte.
/// </summary>
public sealed record Hilfethema(string Kennung, string Titel, IReadOnlyList<string> Bedeutung, IReadOnlyList<Anleitungsschritt> Schritte);
