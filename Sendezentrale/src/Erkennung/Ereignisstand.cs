using Sendezentrale.Highlights;
using static Sendezentrale.Highlights.Filmabtastung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Erkennung;

/// <summary>Der Stand eines Ereignisses — was davon gesammelt ist, wie gut es trifft, ob die Sendezentrale danach
/// sucht. Schwelle, Quote und Stand stehen an genau einer Stelle.</summary>
public sealed record Ereignisstand(
	Erkennungsereignis Ereignis,
	int Beispiele,
	int Vorschlaege,
	int Ziel,
	IReadOnlyList<string> Gelernt,
	IReadOnlyList<string> Werkwoerter,
	Trefferbild Treffer,
	Erkennungsstand Stand,
	bool Suchbar,
	Feedzone? Bereich,
	IReadOnlyList<Feedzone>? Bereiche = null)
{
	/// <summary>Die Bereiche der einzelnen Woerter; leer, wenn keine gesetzt sind.</summary>
	public IReadOnlyList<Feedzone> Wortbereiche => Bereiche ?? Array.Empty<Feedzone>();

	/// <summary>Womit gesucht wird. Handwoerter zuerst — sie sind bekannt. Die gelernten nur, wenn der Stand traegt,
	/// danach die Werkwoerter.</summary>
	public IReadOnlyList<string> Suchwoerter => Vereint(
		Ereignis.Handwoerter,
		Stand is Erkennungsstand.Bereit or Erkennungsstand.Nutzbar or Erkennungsstand.Werkmuster ? Gelernt : Array.Empty<string>(),
		Werkwoerter);

	/// <summary>Alle Worte, die dieses Ereignis bringt.</summary>
	public IReadOnlyList<string> AlleWoerter => Vereint(Ereignis.Handwoerter, Gelernt, Werkwoerter);

	/// <summary>
	/// For example 12 examples, target 30 and 3 proposals give "12 / 30 (+3)"; with no proposals
	/// the bracket is omitted.
	/// </summary>
	public string BeispieleText => $"{Beispiele} / {Ziel}" + (Vorschlaege > 0 ? $" (+{Vorschlaege})" : string.Empty);

	/// <summary>
	/// A missing quote shows a dash instead of a percentage.
	/// </summary>
	public string TrefferText => Treffer.Quote is { } q ? $"{q:0} %" : "—";

	public string StandText => Stand switch
	{
		Erkennungsstand.Bereit    => Sprache.T("✓ bereit"),
		Erkennungsstand.Nutzbar   => Sprache.T("nutzbar"),
		Erkennungsstand.Werkmuster => Sprache.T("Werkmuster"),
		_                         => Sprache.T("zu wenig"),
	};

	/// <summary>Woran die Sendezentrale erkennt, als Anzeigetext.</summary>
	public string ErkenntAn
	{
		get
		{
			var feed = Ereignis.Feed ? (Ereignis.Namensseite == Namensseite.Links ? Sprache.T("Kill-Feed · dein Name links") : Sprache.T("Kill-Feed · dein Name rechts")) : string.Empty;
			var zusatz = new List<string>();
			if (Ereignis.Handwoerter.Count > 0)
				zusatz.Add(string.Join(", ", Ereignis.Handwoerter));
			// Learned words that match a hand word after normalising are left out, so the display
			// names each word once.
			var gelernte = Gelernt.Where(g => !Ereignis.Handwoerter.Any(h =>
				Feeddeutung.Normalisieren(h) == Feeddeutung.Normalisieren(g))).ToList();
			if (gelernte.Count > 0)
				zusatz.Add(Sprache.T("gelernt: {0}", string.Join(", ", gelernte)));
			if (Werkwoerter.Count > 0)
				zusatz.Add(Sprache.T("Werkmuster: {0}", string.Join(", ", Werkwoerter)));
			// The name suffix attaches only when there is at least one word; a feed alone never
			// gets it.
			var worte = zusatz.Count == 0 ? string.Empty : string.Join(" · ", zusatz) + (Ereignis.MitNamen ? Sprache.T(" + dein Name") : string.Empty);
			// With neither feed nor words the text is a dash, matching the empty quote in
			// TrefferText.
			return feed.Length > 0 && worte.Length > 0 ? Sprache.T("{0} oder {1}", feed, worte)
				: feed.Length > 0 ? feed
				: worte.Length > 0 ? worte
				: "—";
		}
	}

	/// <summary>Vereint Wortlisten ohne Dopplung.</summary>
	internal static IReadOnlyList<string> Vereint(params IEnumerable<string>[] listen)
	{
		// The first spelling wins and is kept trimmed, so earlier lists take precedence over later
		// ones.
		var erg = new List<string>();
		foreach (var w in listen.SelectMany(l => l))
		{
			var n = Feeddeutung.Normalisieren(w);
			// Comparison uses the normalised form, so words differing only in what Normalisieren
			// removes count as duplicates; words normalising to fewer than two characters are
			// dropped entirely.
			if (n.Length >= 2 && !erg.Any(a => Feeddeutung.Normalisieren(a) == n))
				erg.Add(w.Trim());
		}

		return erg;
	}
}
