namespace Sendezentrale.Overlay;

/// Die Bausätze für die Mehrspielsendung: aus EINEM Design lässt sich ein Satz Designs ziehen
/// — eines je Spieler, in einer gemeinsamen Szenensammlung.
public static class Mehrspieldesigns
{
	/// Die Vorsilbe eines Spieler-Designs: der Spielname, ersatzweise der Designname, ohne Doppelpunkte.
	public static string Vorsilbe(Overlaydesign d) => (d.Spiel.Trim().Length > 0 ? d.Spiel.Trim() : d.Name.Trim()).Replace(":", string.Empty);

	/// Der Sammlungsname, unter dem sich alle Spielerdesigns eines Satzes gruppieren: abgeleitet von
	/// den verschiedenen Designnamen.
	public static string Sammlung(System.Collections.Generic.IEnumerable<Overlaydesign> designs, string vorsilbe = "SZ_")
		=> Designzuordnung.Sammlungsname("Mehrspiel " + string.Join(" ", designs.Select(d => d.Name.Trim()).Distinct()), vorsilbe);

	/// Das Spielerdesign mit dem Rang `nummer` innerhalb von `sammlung`.
	///
	///  - Das erste Design bleibt unverändert, bis auf die Sammlung.
	///  - Bei den übrigen fallen die Szenen mit der Rolle „bild" weg, und jede Szene bekommt die
	///    Vorsilbe vor ihren Namen.
	///  - Die Overlayquelle bekommt die Vorsilbe angehängt.
	///
	/// `frueher` sind die vorangehenden Geschwister dieses Satzes: nur Quellen, die sie schon
	/// belegen, bekommen die Vorsilbe angehängt. Ohne `frueher` gilt jede Quelle als belegt.
	public static Overlaydesign Kopie(Overlaydesign d, int nummer, string sammlung, System.Collections.Generic.IReadOnlyList<Overlaydesign>? frueher = null)
	{
		// Works on a copy, so the passed design itself is never modified.
		Overlaydesign k = d.Kopie(d.Name, d.Spiel);
		k.Szenensammlung = sammlung;
		// Rank 0 keeps its scenes, sources and names; only the collection is set.
		if (nummer == 0) return k; // das Erste bleibt, was es ist, mit unverändertem Namen
		string vorsilbe = Vorsilbe(d);
		// Scenes with the role "bild" remain only in the rank-0 design of a set.
		k.Szenen.RemoveAll(s => s.Rolle == "bild");
		foreach (Designszene s in k.Szenen) s.Name = vorsilbe + " · " + s.Name.Trim();

		// Was vorige Geschwister in diesem Satz bereits belegen — Bild-, Spiel-, Video- und
		// Startbildquelle — bekommt die Vorsilbe angehängt.
		k.Hintergrund.Overlayquelle = k.Hintergrund.OverlayquelleWirksam + " · " + vorsilbe;
		// Case-insensitive set of names the earlier siblings use. With no siblings given it is
		// null, and then every source counts as taken.
		System.Collections.Generic.HashSet<string>? vergeben = frueher == null ? null
			: new System.Collections.Generic.HashSet<string>(frueher.SelectMany(Quellnamen), System.StringComparer.OrdinalIgnoreCase);
		bool belegt(string quelle) => vergeben == null || vergeben.Contains(quelle.Trim());
		string frei(string quelle) => quelle.Trim() + " · " + vorsilbe;

		// Die Spielquelle folgt der Hauptbildquelle, falls es eine gibt.
		var haupt = Bildquellen.Haupt(k);
		// Renaming runs before the game source is set, so the game source takes over the already
		// suffixed main source.
		foreach (Designelement bild in Bildquellen.Alle(k).Where(e => e.Quelle.Trim().Length > 0 && belegt(e.Quelle)))
			bild.Quelle = frei(bild.Quelle);
		// A game source taken from the main source is not checked against the siblings again.
		if (haupt is not null) k.Hintergrund.Spielquelle = haupt.Quelle.Trim();
		else if (k.Hintergrund.Spielquelle.Trim().Length > 0 && belegt(k.Hintergrund.Spielquelle))
			k.Hintergrund.Spielquelle = frei(k.Hintergrund.Spielquelle);
		// ToList takes a snapshot of the video elements before any of them is renamed.
		foreach (Designelement video in k.Elemente.Where(e => string.Equals(e.Typ, "video", System.StringComparison.OrdinalIgnoreCase)).ToList())
			if (belegt(Videoelemente.Quellenname(k, video))) video.Name = frei(video.Anzeigename);
		// The check and the new name both use the effective start image source.
		if (belegt(k.Hintergrund.StartbildquelleWirksam)) k.Hintergrund.Startbildquelle = frei(k.Hintergrund.StartbildquelleWirksam);
		return k;
	}

	/// Alle Quellnamen eines Designs: Bildquellen, Spielquelle, die Quellen der Videoelemente und
	/// die Startbildquelle.
	private static System.Collections.Generic.IEnumerable<string> Quellnamen(Overlaydesign d)
	{
		// Blank names are skipped everywhere except the start image source, which is always
		// yielded trimmed.
		foreach (Designelement bild in Bildquellen.Alle(d)) if (bild.Quelle.Trim().Length > 0) yield return bild.Quelle.Trim();
		if (d.Hintergrund.Spielquelle.Trim().Length > 0) yield return d.Hintergrund.Spielquelle.Trim();
		foreach (Designelement video in d.Elemente.Where(e => string.Equals(e.Typ, "video", System.StringComparison.OrdinalIgnoreCase))) yield return Videoelemente.Quellenname(d, video);
		yield return d.Hintergrund.StartbildquelleWirksam.Trim();
	}

	/// Gehört diese Szene, getrimmt verglichen, zum Vorrat der Kopie?
	public static bool GehoertZu(Overlaydesign kopie, string szene) =>
		kopie.Szenen.Any(s => string.Equals(s.Name.Trim(), szene.Trim(), System.StringComparison.OrdinalIgnoreCase));
}
