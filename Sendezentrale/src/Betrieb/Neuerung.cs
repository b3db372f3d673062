namespace Sendezentrale.Betrieb;

using System;

/// <summary>
/// Eine angebotene Aktualisierung: die Version (für die Anzeige), die Seite zum Nachlesen
/// und, falls geliefert, das Setup samt Prüfsumme.
/// </summary>
public sealed record Neuerung(string Version, string Seite, string? Setup, string? Pruefsumme)
{
    /// <summary>Lässt sich die Aktualisierung selbst einspielen — Setup <i>und</i> Prüfsumme geliefert?</summary>
    public bool SelbstAktualisierbar =>
        !string.IsNullOrWhiteSpace(Setup) && !string.IsNullOrWhiteSpace(Pruefsumme);
}
