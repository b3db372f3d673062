namespace Sendezentrale.Sprachen;

using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text.Json;
using Sendezentrale.Storage;

using Microsoft.Win32;

/// <summary>
/// Die Sprache der Oberfläche.
/// <para>
/// Deutsch bleibt die Sprache, die im Code steht. <c>T("…")</c> liefert das
/// Englische, wenn es eines gibt, sonst das Deutsche — so verliert niemand etwas,
/// weil eine Übertragung fehlt.
/// </para>
/// </summary>
public static class Sprache
{
	public const string Deutsch = "de";
	public const string Englisch = "en";

	/// <summary>Der Schlüssel unter HKEY_CURRENT_USER, in dem das Programm seine Sprache ablegt.</summary>
	public const string Registrierschluessel = @"Software\Sendezentrale";

	private const string Dateiname = "sprache.txt";

	/// <summary>Die Sprache, in der die Oberfläche gerade spricht. <c>de</c> oder <c>en</c>.</summary>
	public static string Aktuell { get; private set; } = Deutsch;

	/// <summary>Spricht die Oberfläche Englisch?</summary>
	public static bool IstEnglisch => Aktuell == Englisch;

	/// <summary>Setzt die Sprache der Oberfläche.</summary>
	public static void Setzen(string? code)
	{
		// Any unknown or null code ends up as German, so Aktuell only ever holds "de" or "en".
		Aktuell = Normieren(code);
	}

	/// <summary>Alles, was kein <c>en</c> ist, ist Deutsch.</summary>
	public static string Normieren(string? code)
	{
		// " EN " and "en" both count as English after trimming; "en-US" does not and becomes
		// German.
		return string.Equals(code?.Trim(), Englisch, StringComparison.OrdinalIgnoreCase) ? Englisch : Deutsch;
	}

	/// <summary>
	/// The table is loaded once on first use and shared by T and Z; a missing or broken resource
	/// leaves it empty, so every lookup falls back to German.
	/// </summary>
	private static readonly Lazy<IReadOnlyDictionary<string, string>> Tabelle = new(TabelleLaden);

	/// <summary>Der englische Wortlaut zu einem deutschen, oder das deutsche, wenn keiner da ist.</summary>
	public static string T(string deutsch)
	{
		if (!IstEnglisch || string.IsNullOrEmpty(deutsch))
		{
			return deutsch;
		}

		// An entry with an empty English value counts as missing, so a blank line in the file
		// never hides the German text.
		return Tabelle.Value.TryGetValue(deutsch, out var englisch) && englisch.Length > 0
			? englisch
			: deutsch;
	}

	/// <summary>
	/// Wie <see cref="string.Format(IFormatProvider,string,object[])" />, aber der
	/// Satz wird erst übersetzt — die Stellen wie <c>{0}</c> bleiben, wo sie sind.
	/// </summary>
	public static string T(string deutsch, params object?[] werte)
	{
		// Mit der Sprache auch ihre Zahlenschreibweise: in einem deutschen
		// Satz steht 5,17 Euro, in einem englischen 5.17 euros.
		return string.Format(IstEnglisch ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.CurrentCulture, T(deutsch), werte);
	}

	/// <summary>
	/// Datum und Uhrzeit: mit dem deutschen Format in der eingestellten Kultur,
	/// mit dem englischen in <c>en-US</c>.
	/// </summary>
	public static string Zeit(DateTime zeit, string deutsch, string englisch)
	{
		return IstEnglisch
			? zeit.ToString(englisch, CultureInfo.GetCultureInfo("en-US"))
			: zeit.ToString(deutsch, CultureInfo.CurrentCulture);
	}

	/// <summary>Hat dieser Satz schon eine Übertragung? Für die Stelle, die aufschreibt, was noch fehlt.</summary>
	public static bool HatUebersetzung(string deutsch)
	{
		return Tabelle.Value.TryGetValue(deutsch, out var englisch) && englisch.Length > 0;
	}

	/// <summary>Alle Sätze der Übertragungsdatei — für die Stelle, die nachsieht, was noch fehlt.</summary>
	public static IReadOnlyDictionary<string, string> Eintraege => Tabelle.Value;

	// Die Sprache der Inhalte, neben der der Oberfläche: Videodaten der Streams,
	// Programmheft und Übersetzung folgen ihr, nicht den Fenstern.

	/// <summary>Woher die Zuschauersprache kommt, solange sie nicht fest gesetzt ist.</summary>
	public static Func<string>? ZuschauerQuelle { get; set; }

	/// <summary>Die Sprache der Inhalte: Videodaten, Programmheft, Übersetzung.</summary>
	public static string Zuschauer => ZuschauerQuelle is { } quelle ? Normieren(quelle()) : _zuschauer;

	/// <summary>Sind die Inhalte englisch — unabhängig davon, wie die Oberfläche spricht?</summary>
	public static bool ZuschauerEnglisch => Zuschauer == Englisch;

	/// <summary>Setzt die Zuschauersprache fest und löst sie von ihrer Quelle.</summary>
	public static void ZuschauerSetzen(string? code)
	{
		// The source is cleared first, otherwise Zuschauer would keep asking it and ignore the
		// fixed value.
		ZuschauerQuelle = null;
		_zuschauer = Normieren(code);
	}

	private static string _zuschauer = Deutsch;

	/// <summary>Der englische Wortlaut der Inhalte zu einem deutschen — oder der deutsche.</summary>
	public static string Z(string deutsch)
	{
		if (!ZuschauerEnglisch || string.IsNullOrEmpty(deutsch))
		{
			return deutsch;
		}

		return Tabelle.Value.TryGetValue(deutsch, out var englisch) && englisch.Length > 0
			? englisch
			: deutsch;
	}

	/// <summary>Wie <see cref="T(string,object[])"/>, aber für die Inhalte — auch in ihrer Zahlenschreibweise.</summary>
	public static string Z(string deutsch, params object?[] werte)
	{
		// The format culture follows the viewer language, not the interface one, so a German
		// interface can still write 5.17 in English content.
		return string.Format(ZKultur, Z(deutsch), werte);
	}

	/// <summary>Wie <see cref="Zeit"/>, aber für die Inhalte.</summary>
	public static string ZZeit(DateTime zeit, string deutsch, string englisch)
	{
		return ZuschauerEnglisch
			? zeit.ToString(englisch, CultureInfo.GetCultureInfo("en-US"))
			: zeit.ToString(deutsch, CultureInfo.CurrentCulture);
	}

	/// <summary>Die Kultur der Inhalte — für Zahlen und Datum in einer Übertragung.</summary>
	public static CultureInfo ZKultur => ZuschauerEnglisch
		? CultureInfo.GetCultureInfo("en-US")
		: CultureInfo.CurrentCulture;

	/// <summary>
	/// Die Sprache aus der Datei — oder, solange sie nicht besteht, die aus der
	/// Registrierung, oder Deutsch.
	/// </summary>
	/// <param name="ordner">
	/// Wo die Datei steht — ohne Angabe der Ordner der Ablage. Mit einem eigenen
	/// Ordner wird die Registrierung nicht gefragt.
	/// </param>
	public static string Laden(string? ordner = null)
	{
		try
		{
			// An existing file always wins, even over a registry value, once Speichern has written
			// it.
			var datei = Path.Combine(ordner ?? Ablage.Ordner, Dateiname);
			if (File.Exists(datei))
			{
				return Normieren(File.ReadAllText(datei));
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Kein Ordner, keine Datei, keine Sprache aus ihr.
		}

		// Die Registrierung nur dort, wo kein eigener Ordner angegeben ist.
		if (ordner is null)
		{
			try
			{
				// A missing key gives null, which the pattern below treats like an absent value.
				using var schluessel = Registry.CurrentUser.OpenSubKey(Registrierschluessel);
				if (schluessel?.GetValue("Sprache") is string registriert)
				{
					return Normieren(registriert);
				}
			}
			catch (Exception ex) when (ex is SecurityException or IOException or UnauthorizedAccessException)
			{
				// Kein Schlüssel, keine Sprache daraus.
			}
		}

		// Reached when neither file nor registry gives a value, or both fail to read.
		return Deutsch;
	}

	/// <summary>Speichert sie in der Datei — wo <see cref="Laden"/> sie zuerst sucht.</summary>
	public static void Speichern(string? code, string? ordner = null)
	{
		var ziel = ordner ?? Ablage.Ordner;
		Directory.CreateDirectory(ziel);
		// The code is normalised before writing, so the file only ever holds "de" or "en".
		File.WriteAllText(Path.Combine(ziel, Dateiname), Normieren(code));
	}

	private static IReadOnlyDictionary<string, string> TabelleLaden()
	{
		try
		{
			using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Sendezentrale.Sprachen.en.json");
			return stream is null
				? new Dictionary<string, string>()
				: JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
		}
		catch (JsonException)
		{
			return new Dictionary<string, string>();
		}
	}
}

/// <summary><c>"…".T()</c>: <see cref="Sprache.T(string)"/> am Text selbst.</summary>
public static class Sprachtext
{
	public static string T(this string deutsch) => Sprache.T(deutsch);

	public static string T(this string deutsch, params object?[] werte) => Sprache.T(deutsch, werte);
}
