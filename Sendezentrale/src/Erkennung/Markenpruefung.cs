using System.Collections.Concurrent;

using Sendezentrale.Highlights;
using static Sendezentrale.Highlights.Filmabtastung;

namespace Sendezentrale.Erkennung;

/// <summary>Ergebnis einer Pruefung neu gelernter Marken gegen die schon bekannten: wie viele geprueft wurden,
/// wie viele trafen, welche verfehlt wurden und welche Fehlalarme gaben.</summary>
public sealed class Markenpruefung
{
	public int Geprueft { get; set; }
	public int Treffer { get; set; }
	/// <summary>
	/// Built anew from the four fields on every read, so changes to the counts or lists show up in
	/// it at once.
	/// </summary>
	public Trefferbild Bild => new(Geprueft, Treffer, Verfehlt, Fehlalarme);
	public List<string> Verfehlt { get; set => field = value; } = new();
	public List<string> Fehlalarme { get; set => field = value; } = new();
	/// <summary>
	/// Local time, taken when the object is created, not when the check itself ran.
	/// </summary>
	public DateTime Wann { get; set => field = value; } = DateTime.Now;
}
