namespace Sendezentrale.Overlay;

/// Ein Dashkasten aus dem Overlay-Editor von LMU-Dash — im Prozentmaß (0..100) der Seite, die das
/// Dash-Layout beschreibt. Bewusst ohne Text, Farben und Bilder: die gehören dem Dash; der Designer
/// nimmt sich nur Lage und Größe der Felder.
public sealed record Dashkasten(string Name, double X, double Y, double Breite, double Hoehe);

/// Die Dash-Seite: eine lokale `overlay.html` mit `?profil=stream` oder `?profil=spiel` legt ihre
/// Kästen unter `/layout/<Profil>` auf demselben Host offen.
public static class LmuDashLayout
{
	/// Ob die Adresse eine solche Dash-Seite meint.
	public static bool IstLmuDash(string? adresse) => LayoutAdresse(adresse) is not null;

	/// Die Adresse des Layouts zur Dash-Seite: nur für lokale Adressen auf `/overlay.html` mit dem
	/// Profil `stream` oder `spiel`; sonst `null`.
	public static string? LayoutAdresse(string? adresse)
	{
		// Only absolute loopback addresses ending in /overlay.html qualify. A blank or unparsable
		// address gives null.
		if (!Fremdoverlay.AdresseTaugt(adresse) || !Uri.TryCreate(adresse!.Trim(), UriKind.Absolute, out Uri? u)
			|| !u.IsLoopback || !u.AbsolutePath.EndsWith("/overlay.html", StringComparison.OrdinalIgnoreCase))
			return null;
		// Takes the first "profil" pair, with the key matched case-sensitively. The value is not
		// URL-decoded, so "?profil=Stream" is rejected below.
		string profil = u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
			.Select(t => t.Split('=', 2)).Where(t => t.Length == 2 && t[0] == "profil").Select(t => t[1]).FirstOrDefault() ?? string.Empty;
		// Only these two exact profile values lead to a layout address.
		if (profil is not ("stream" or "spiel")) return null;
		return $"{u.Scheme}://{u.Authority}/layout/{profil}";
	}

	/// Der Dash, den die Adresse meint: `stream` oder `spiel`.
	public static string? Profil(string? adresse)
	{
		string? layout = LayoutAdresse(adresse);
		// The profile is the last path segment of the layout address built above.
		return layout is null ? null : layout[(layout.LastIndexOf('/') + 1)..];
	}

	/// Ein kurzer Fingerabdruck der Anordnung. Daran sieht man, wann sich etwas geändert hat;
	/// dieselben Kästen ergeben denselben Fingerabdruck, ganz gleich in welcher Reihenfolge.
	public static string Fingerabdruck(string json)
	{
		IReadOnlyList<Dashkasten> kaesten = Lesen(json);
		// No readable boxes, including malformed JSON, gives an empty fingerprint.
		if (kaesten.Count == 0) return string.Empty;
		// Sorting by name, then X, then Y makes the result independent of input order. Values are
		// rounded to one decimal, so shifts under 0.05 percent leave the fingerprint unchanged.
		string bild = string.Join("|", kaesten
			.OrderBy(k => k.Name, StringComparer.Ordinal).ThenBy(k => k.X).ThenBy(k => k.Y)
			.Select(k => FormattableString.Invariant($"{k.Name}:{k.X:0.0}:{k.Y:0.0}:{k.Breite:0.0}:{k.Hoehe:0.0}")));
		// Only the first 16 hex characters (8 bytes) of the SHA-1 hash are kept.
		return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(bild))).Substring(0, 16);
	}

	/// Die Dashkästen aus der Layout-Datei. Text, Farben und Bilder bleiben draußen: die gehören
	/// LMU-Dash.
	public static IReadOnlyList<Dashkasten> Lesen(string? json)
	{
		List<Dashkasten> ergebnis = new();
		if (string.IsNullOrWhiteSpace(json)) return ergebnis;
		// On malformed JSON the list built so far is cleared, so callers get either all boxes or
		// none.
		try
		{
			using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(json);
			System.Text.Json.JsonElement wurzel = doc.RootElement;
			if (wurzel.ValueKind != System.Text.Json.JsonValueKind.Object || !wurzel.TryGetProperty("elemente", out System.Text.Json.JsonElement e)
				|| e.ValueKind != System.Text.Json.JsonValueKind.Array) return ergebnis;
			// The page size defaults to 1920x1080 when it is missing or not a finite number. Below
			// 1 no box can be scaled, so the result stays empty.
			double breite = Zahl(wurzel, "breite", 1920);
			double hoehe = Zahl(wurzel, "hoehe", 1080);
			if (breite < 1 || hoehe < 1) return ergebnis;
			foreach (System.Text.Json.JsonElement el in e.EnumerateArray())
			{
				if (el.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
				double breit = Zahl(el, "b", 0), hoch = Zahl(el, "h", 0);
				// Boxes without a positive width and height are skipped. A missing position counts
				// as 0.
				if (breit <= 0 || hoch <= 0) continue;
				string name = el.TryGetProperty("name", out System.Text.Json.JsonElement n) && n.ValueKind == System.Text.Json.JsonValueKind.String ? n.GetString() ?? string.Empty : string.Empty;
				// Names are cut to 60 characters.
				if (name.Length > 60) name = name[..60];
				// Converts pixels to percent of the page, e.g. x 960 on a page 1920 wide gives 50.
				ergebnis.Add(new Dashkasten(name, Zahl(el, "x", 0) / breite * 100, Zahl(el, "y", 0) / hoehe * 100, breit / breite * 100, hoch / hoehe * 100));
				if (ergebnis.Count == 40) break; // höchstens 40 Dashkästen
			}
		}
		catch (System.Text.Json.JsonException) { ergebnis.Clear(); }
		return ergebnis;
	}

	/// Bildet den Dashkasten aus dem Ausschnitt (Prozent) auf den Rahmen des Overlays im Sendebild ab.
	/// `null`, wenn vom Kasten innerhalb des Ausschnitts (fast) nichts übrig bleibt.
	public static Dashkasten? ImBild(Dashkasten k, Fremdoverlay f)
	{
		(double rx, double ry, double rb, double rh) = f.Rahmen();
		// Without a free crop, the whole dash page (0..100) is the source area.
		double qx = 0, qy = 0, qb = 100, qh = 100;
		if (f.Frei)
		{
			// Bounds are clamped on a copy, so the caller's overlay stays unchanged.
			Fremdoverlay kopie = f.Kopie();
			kopie.Begrenzen();
			qx = kopie.AusschnittX; qy = kopie.AusschnittY;
			qb = kopie.AusschnittBreite; qh = kopie.AusschnittHoehe;
		}
		double aufhoer = Math.Max(k.X, qx), oben = Math.Max(k.Y, qy);
		double unterkante = Math.Min(k.X + k.Breite, qx + qb), rechts = Math.Min(k.Y + k.Hoehe, qy + qh);
		// A box whose overlap with the crop is under 0.2 percent in either direction is dropped.
		if (unterkante - aufhoer < 0.2 || rechts - oben < 0.2) return null;
		// Scale from crop percent to frame percent, e.g. a crop 50 wide shown in a frame 25 wide
		// gives 0.5.
		double fx = rb / qb, fy = rh / qh;
		return new Dashkasten(k.Name, rx + (aufhoer - qx) * fx, ry + (oben - qy) * fy, (unterkante - aufhoer) * fx, (rechts - oben) * fy);
	}

	/// <summary>
	/// A missing, non-numeric or non-finite value falls back to the default.
	/// </summary>
	private static double Zahl(System.Text.Json.JsonElement e, string name, double sonst) =>
		e.TryGetProperty(name, out System.Text.Json.JsonElement wert) && wert.ValueKind == System.Text.Json.JsonValueKind.Number && double.IsFinite(wert.GetDouble()) ? wert.GetDouble() : sonst;
}
