namespace Sendezentrale.Highlights;

/// <summary>
/// Was man vor einer Runde gelesen hat, zum Ankreuzen: <see cref="Text"/> die ganze Zeile, das
/// Ankreuzfeld daran <see cref="Angehakt"/>.
/// </summary>
public sealed record Rundenvorschlag(string Text, Rundenzeichen Zuordnung, bool Angehakt, bool Bekannt);
