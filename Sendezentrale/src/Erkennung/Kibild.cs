namespace Sendezentrale.Erkennung;

/// <summary>Ein Bild für die Erkennung: JPEG-Daten und seine Maße.</summary>
public sealed record Kibild(byte[] Jpeg, int Breite, int Hoehe);
