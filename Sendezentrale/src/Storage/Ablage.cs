namespace Sendezentrale.Storage;

using System.IO;

/// <summary>
/// Der Datenordner des Programms: Einstellungen, Datenbank, Designs, Bilder.
/// <para>
/// Er liegt unter <c>%APPDATA%\Sendezentrale</c> — oder dort, wohin die
/// Umgebungsvariable <c>SENDEZENTRALE_DATENORDNER</c> zeigt, etwa zum Prüfen.
/// </para>
/// </summary>
public static class Ablage
{
	/// <summary>Die Umgebungsvariable für einen eigenen Datenordner.</summary>
	public const string Umgebungsvariable = "SENDEZENTRALE_DATENORDNER";

	/// <summary>
	/// Der Datenordner. Er wird bei jedem Abruf neu bestimmt, so gilt eine später gesetzte
	/// Umgebungsvariable sofort.
	/// </summary>
	public static string Ordner
	{
		get
		{
			var eigener = Environment.GetEnvironmentVariable(Umgebungsvariable);
			return !string.IsNullOrWhiteSpace(eigener)
				? Path.GetFullPath(eigener.Trim())
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sendezentrale");
		}
	}

	/// <summary>Läuft das Programm mit einem eigenen Datenordner?</summary>
	private static bool Eigener => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Umgebungsvariable));

	/// <summary>Der Pfad einer Datei (oder eines Unterordners) im Datenordner; der Datenordner wird angelegt.</summary>
	public static string Datei(string name)
	{
		var ordner = Ordner;
		Directory.CreateDirectory(ordner);
		return Path.Combine(ordner, name);
	}

	/// <summary>
	/// Der Pfad einer Datei im Datenordner. Liegt sie dort noch nicht, aber aus einer früheren
	/// Fassung neben dem Programm, zieht sie erst um — samt ihren Begleitdateien
	/// (<c>-wal</c>, <c>-shm</c>). Mit einem eigenen Datenordner zieht nichts um.
	/// </summary>
	public static string Umziehen(string dateiname)
	{
		var ziel = Datei(dateiname);
		var alt = Path.Combine(AppContext.BaseDirectory, dateiname);
		if (Eigener || File.Exists(ziel) || !File.Exists(alt)
			|| string.Equals(Path.GetFullPath(alt), Path.GetFullPath(ziel), StringComparison.OrdinalIgnoreCase))
		{
			return ziel;
		}
		try
		{
			File.Move(alt, ziel);
			foreach (var begleiter in new[] { "-wal", "-shm" })
			{
				if (File.Exists(alt + begleiter) && !File.Exists(ziel + begleiter))
				{
					File.Move(alt + begleiter, ziel + begleiter);
				}
			}
			return ziel;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Lässt sie sich nicht bewegen (Programmordner schreibgeschützt, Datei offen), wird
			// sie dort gelesen, wo sie liegt.
			return alt;
		}
	}
}
