/*
 * Immutable positional record bundling two integers and two doubles, compared by value.
 */
namespace Sendezentrale.Highlights;

public sealed record Lmurunde(
	int Nummer,
	double Beginn,
	int Platz,
	double Dauer
);
