namespace Sendezentrale.Einrichtung;

/// <summary>Eine Zeile der Übernahme aus OBS für den Bildschirm.</summary>
/// <param name="Uebernommen">Steht jetzt da, wo vorher nichts war (erscheint grün).</param>
public sealed record Uebernahmezeile(string Sache, string Wert, bool Uebernommen);

/// <summary>Übernimmt, was es in OBS schon gibt. Liest nur lokale Dateien.</summary>
public static class Obsuebernahme
{
    /// <summary>Wohin das Profil streamt — «Twitch» oder «YouTube Live», gelesen aus service.json;
    /// sonst null.</summary>
    public static string Streamziel(string profilordner)
    {
        string ziele = Path.Combine(profilordner, "service.json");
        if (!File.Exists(ziele)) return null;
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(ziele))
                    is not System.Text.Json.Nodes.JsonObject ziel
                || ziel["settings"] is not System.Text.Json.Nodes.JsonObject dienst) return null;
            // Service and server are joined, so a server address naming the platform is enough
            // even under a custom service. Missing values interpolate as empty text.
            string gelesen = $"{dienst["service"]} {dienst["server"]}";
            // Twitch is checked first, so text naming both platforms gives "Twitch".
            if (gelesen.Contains("twitch", StringComparison.OrdinalIgnoreCase)) return "Twitch";
            if (gelesen.Contains("youtube", StringComparison.OrdinalIgnoreCase)) return "YouTube Live";
            return null;
        }
        catch (Exception ex) when (ex is IOException || ex is System.Text.Json.JsonException
            || ex is UnauthorizedAccessException) { return null; }
    }

    /// <summary>Der Aufnahmeordner des Profils; null, wenn nicht eingetragen.</summary>
    public static string Aufnahmeordner(string profilordner)
    {
        string ini = Path.Combine(profilordner, "basic.ini");
        if (!File.Exists(ini)) return null;
        try
        {
            var basic = Obsprofil.Ini.Lesen(ini);
            // Only the mode "Advanced" reads the advanced recording path. Any other or missing
            // mode reads the simple-output path.
            bool erweitert = string.Equals(basic.Wert("Output", "Mode"), "Advanced",
                StringComparison.OrdinalIgnoreCase);
            string ordner = erweitert ? basic.Wert("AdvOut", "RecFilePath")
                                      : basic.Wert("SimpleOutput", "FilePath");
            // For example, "D:/Videos/ " becomes "D:\Videos\". A blank or missing value gives
            // null.
            return string.IsNullOrWhiteSpace(ordner) ? null : ordner.Replace('/', '\\').Trim();
        }
        catch (IOException) { return null; }
    }

    /// <summary>Ergänzt aus OBS, was in den Einstellungen noch leer ist; die Standardadresse der
    /// Fernsteuerung gilt als leer. Je Sache eine Zeile.</summary>
    public static IReadOnlyList<Uebernahmezeile> Ergaenzen(
        Sendezentrale.Settings.Einstellungen e, Obsbefund obs, string profilordner)
    {
        var zeilen = new List<Uebernahmezeile>();
        if (obs.Gefunden) zeilen.Add(Fuellen("OBS", e.ObsPfad, obs.Programm, v => e.ObsPfad = v));
        else zeilen.Add(new Uebernahmezeile("OBS", "nicht gefunden", false));

        if (obs.Bereit)
        {
            // The default local address counts as empty, so the address read from OBS can replace
            // it. Any other address is kept.
            string vorhanden = e.ObsAdresse.Trim() == "ws://127.0.0.1:4455" ? string.Empty : e.ObsAdresse;
            zeilen.Add(Fuellen("Fernsteuerung", vorhanden, obs.Adresse, v => e.ObsAdresse = v));
        }
        else zeilen.Add(new Uebernahmezeile("Fernsteuerung", obs.Gelesen
            ? "in OBS ausgeschaltet"
            : "keine Einstellungen von OBS gefunden", false));

        // Without a profile, only the OBS and remote-control rows are returned.
        if (profilordner == null)
        {
            zeilen.Add(new Uebernahmezeile("Profil", "kein OBS-Profil gefunden", false));
            return zeilen;
        }
        string profil = Path.GetFileName(profilordner);
        zeilen.Add(new Uebernahmezeile("Profil", profil, false));

        string ordner = Aufnahmeordner(profilordner);
        if (ordner != null)
            zeilen.Add(Fuellen("Aufnahmeordner", e.ObsAufnahmeordner, ordner, v => e.ObsAufnahmeordner = v));
        else zeilen.Add(new Uebernahmezeile("Aufnahmeordner", "in OBS nicht eingetragen", false));

        // Wohin gestreamt wird — Twitch oder YouTube; danach richtet sich die Qualität.
        string ziel = Streamziel(profilordner);
        if (ziel != null) zeilen.Add(Fuellen("Stream geht zu", e.BildgueteDienst, ziel, v => e.BildgueteDienst = v));

        // Die Qualität aus den Videoeinstellungen des Profils, nur solange sie nicht festgelegt ist.
        var lage = Obsprofil.Lesen(profilordner);
        if (lage != null)
        {
            if (!e.Qualitaet.Festgelegt)
            {
                // The target comes from service.json first, then from the stored service, and
                // otherwise defaults to "Twitch".
                var neu = Qualitaetsplan.AusObs(lage, ziel ?? (e.BildgueteDienst.Length > 0 ? e.BildgueteDienst : "Twitch"));
                // The quality is kept unfixed, so a later import may replace it again. Only a
                // quality marked as fixed is left alone.
                neu.Festgelegt = false;
                e.Qualitaet = neu;
                zeilen.Add(new Uebernahmezeile("Qualität", Sprachen.Sprache.T("Leinwand {0} · Stream {1} · Aufnahme {2}", lage.Leinwand,
                    neu.Stream.Kurz(lage.Leinwand), neu.Aufnahme.Kurz(lage.Leinwand)), true));
            }
            else zeilen.Add(new Uebernahmezeile("Qualität", "schon festgelegt — bleibt", false));
        }
        return zeilen;
    }

    /// <summary>Trägt den Wert aus OBS nur ein, wo bisher nichts steht.</summary>
    private static Uebernahmezeile Fuellen(string sache, string bisher, string neu, Action<string> setzen)
    {
        // A non-blank value is kept, trimmed in the row, and the setter is not called. Only a
        // filled gap is marked as taken over.
        if (bisher.Trim().Length > 0) return new Uebernahmezeile(sache, bisher.Trim(), false);
        setzen(neu);
        return new Uebernahmezeile(sache, neu, true);
    }
}
