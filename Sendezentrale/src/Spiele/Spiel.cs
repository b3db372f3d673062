namespace Sendezentrale.Spiele;

// Ein Spiel, das auf diesem Rechner gefunden wurde.
public sealed record Spiel(string Name, Spielquelle Quelle, string Ordner = "", string SteamId = "")
{
	/// <summary>
	/// Lists and pickers show the game's name alone.
	/// </summary>
	public override string ToString() => Name;
}
