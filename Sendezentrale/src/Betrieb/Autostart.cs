using Microsoft.Win32;

namespace Sendezentrale.Betrieb;

/// <summary>
///     Der Autostart über den Run-Schlüssel des Benutzers. <c>Eingetragen</c> sagt,
///     ob das Programm mit der Anmeldung startet.
/// </summary>
public static class Autostart
{
    private const string Pfad = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "Sendezentrale";

    /// <summary>
    ///     Der Schalter, den der Eintrag beim Start mitgibt.
    /// </summary>
    public const string SchalterVersteckt = "--versteckt";

    /// <summary>Unser eigener Pfad; <c>ProcessPath</c> kann fehlen.</summary>
    private static string Programm =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Sendezentrale.exe");

    /// <summary>
    ///     Die Bauordner einer Arbeitskopie. Aus ihnen wird nichts eingetragen.
    /// </summary>
    private static readonly string[] Bauordner = ["temp", "tmp", "bin", "obj", "publish", "dist"];

    /// <summary>
    ///     Ob dieser Pfad eingetragen werden darf: nur die Sendezentrale.exe und
    ///     nicht aus einem Bauordner heraus.
    /// </summary>
    public static bool DarfEintragen(string programm)
    {
        if (string.IsNullOrWhiteSpace(programm)) return false;
        // Surrounding quotes are stripped only for the file-name check; the folder check below
        // splits the untrimmed string.
        var zeiger = programm.Trim().Trim('"');
        if (!string.Equals(Path.GetFileName(zeiger), "Sendezentrale.exe",
                StringComparison.OrdinalIgnoreCase)) return false;
        var wege = programm.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Any path segment that matches a build folder name, in any case, blocks the entry, e.g.
        // "C:\Apps\bin\Sendezentrale.exe".
        return !wege.Any(t => Bauordner.Contains(t, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    ///     Läuft das Programm mit einem eigenen Datenordner, etwa zum Prüfen?
    ///     Dann rührt es den Autostart nicht an.
    /// </summary>
    private static bool FremderDatenordner =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SENDEZENTRALE_DATENORDNER"));

    /// <summary>Die Verknüpfung aus früheren Fassungen, die keinen Registrierungseintrag kannten.</summary>
    private static string Verknuepfung =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            "Sendezentrale.lnk");

    /// <summary>
    ///     Ob im Run-Schlüssel des Benutzers ein Eintrag steht.
    /// </summary>
    private static bool InRegistrierung
    {
        get
        {
            using var schluessel = Registry.CurrentUser.OpenSubKey(Pfad);
            // Only a string value counts; a value of another registry type is treated as no entry.
            return schluessel?.GetValue(Name) is string;
        }
    }

    /// <summary>Ob ein Schlüssel oder die Verknüpfung aus alten Fassungen sagt, dass Autostart an ist.</summary>
    public static bool Eingetragen => InRegistrierung || File.Exists(Verknuepfung);

    /// <summary>Einschalten oder ausschalten; gibt den neuen Wert zurück.</summary>
    public static bool Setzen(bool an)
    {
        // Mit eigenem Datenordner bleibt der Autostart, wie er ist
        if (FremderDatenordner) return Eingetragen;

        using var schluessel = Registry.CurrentUser.CreateSubKey(Pfad);
        // When the key cannot be opened, this reports off even if the old shortcut still makes
        // Eingetragen true.
        if (schluessel is null) return false;
        if (an)
        {
            // Aus einer Arbeitskopie wird nichts eingetragen
            if (!DarfEintragen(Programm)) return Eingetragen;
            // The path is quoted so that spaces in it survive, and the hidden switch is passed on
            // every sign-in start.
            schluessel.SetValue(Name, $"\"{Programm}\" {SchalterVersteckt}");
        }
        else if (schluessel.GetValue(Name) is not null)
        {
            schluessel.DeleteValue(Name, false);
        }
        // The shortcut is removed on both on and off, so afterwards only the registry value
        // decides.
        VerknuepfungEntfernen();
        return an;
    }

    /// <summary>
    ///     Richtet einen Eintrag neu aus, der noch auf den Pfad einer anderen Fassung
    ///     zeigt, übernimmt die Verknüpfung aus alten Fassungen in den Schlüssel und
    ///     räumt sie weg. Das Programm ruft das beim Start auf.
    /// </summary>
    public static Nachzug Nachziehen()
    {
        if (FremderDatenordner) return default;
        // Diese Fassung trägt nichts ein, in dem sie selbst nicht lebt
        if (!DarfEintragen(Programm)) return default;
        using var schluessel = Registry.CurrentUser.CreateSubKey(Pfad);
        if (schluessel is null) return default;
        var ziel = $"\"{Programm}\" {SchalterVersteckt}";
        // The path is compared case-insensitively, since Windows paths ignore case; a differing
        // path means another version's path.
        var inRegistrierung = schluessel.GetValue(Name) as string;
        var plan = Planen(inRegistrierung is not null,
            string.Equals(inRegistrierung, ziel, StringComparison.OrdinalIgnoreCase),
            File.Exists(Verknuepfung));
        if (plan.RegistrierungSetzen) schluessel.SetValue(Name, ziel);
        // The && means the shortcut is only deleted when the plan asks for it; AlterPfad stays
        // null when a shortcut is carried over, because inRegistrierung was null.
        return new Nachzug(plan.VerknuepfungLoeschen && VerknuepfungEntfernen(),
            plan.RegistrierungSetzen ? inRegistrierung : null);
    }

    /// <summary>Was gegen einen veralteten Anmeldeeintrag zu tun ist; ausgelagert, damit es prüfbar bleibt.</summary>
    public static Plan Planen(bool inRegistrierung, bool pfadStimmt, bool verknuepfungDa)
    {
        // With a registry entry, it is rewritten only if the path differs; without one, an
        // existing shortcut is carried over into the key. The shortcut is always deleted when
        // present.
        return new Plan(inRegistrierung ? !pfadStimmt : verknuepfungDa, verknuepfungDa);
    }

    private static bool VerknuepfungEntfernen()
    {
        try
        {
            if (!File.Exists(Verknuepfung)) return false;
            File.Delete(Verknuepfung);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Was <see cref="Nachziehen"/> erledigt hat.</summary>
    public readonly record struct Nachzug(bool VerknuepfungEntfernt, string? AlterPfad)
    {
        /// <summary>Der Eintrag zeigte auf eine andere Fassung und wurde berichtigt.</summary>
        public bool PfadBerichtigt => AlterPfad is not null;
    }

    public readonly record struct Plan(bool RegistrierungSetzen, bool VerknuepfungLoeschen);
}
