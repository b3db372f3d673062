namespace Sendezentrale.Regie;

/// <summary>
/// Entscheidung für einen automatischen Profilwechsel, nach dem Terminstart: welches OBS-Profil gehört zur Sendung, und wird
/// überhaupt gewechselt? Reine Regeln, kein OBS.
/// </summary>
public static class Profilwechsel
{
    /// <summary>Was bei einem automatischen Wechsel geschieht — der Grund erklärt die Meldung danach fast von selbst.</summary>
    public static (Profilentscheid aktion, string profil) Entscheiden(string ziel, string aktiv,
        System.Collections.Generic.IReadOnlyList<string> profile, bool streamAktiv, bool aufnahmeAktiv)
    {
        // A target that is empty after trimming means no profile is assigned, so nothing is
        // switched.
        string gesucht = ziel.Trim();
        if (gesucht.Length == 0) return (Profilentscheid.Nichts, string.Empty);

        // bereits aktiv → nichts tun
        if (string.Equals(aktiv.Trim(), gesucht, System.StringComparison.OrdinalIgnoreCase)) return (Profilentscheid.Nichts, aktiv);

        // ohne passendes OBS-Profil kein Wechsel (es darf nie ein falsches Profil umgelegt werden)
        string? wirkliches = System.Linq.Enumerable.FirstOrDefault(profile, p => string.Equals(p.Trim(), gesucht, System.StringComparison.OrdinalIgnoreCase));
        // This returns the searched name rather than an OBS name, so the message can say which
        // profile is missing from OBS.
        if (wirkliches is null) return (Profilentscheid.FehltInObs, gesucht);

        // es wird bereits gesendet — kein Wechsel während des Streams
        if (streamAktiv) return (Profilentscheid.SendetSchon, wirkliches);
        // OBS nimmt gerade auf — kein Wechsel während der Aufnahme
        if (aufnahmeAktiv) return (Profilentscheid.NimmtAuf, wirkliches);
        // This returns the name as OBS lists it, so the switch uses OBS's exact spelling even when
        // the case differs. The stream check comes before the recording check, so a running stream
        // reports SendetSchon even while recording too.
        return (Profilentscheid.Wechseln, wirkliches);
    }

    /// <summary>Stimmt das gemeldete Profil mit dem Gesuchten überein?</summary>
    public static bool Greift(string ziel, string aktivDanach)
        => string.Equals(ziel.Trim(), aktivDanach.Trim(), System.StringComparison.OrdinalIgnoreCase);
}
