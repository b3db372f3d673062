namespace Sendezentrale.Einrichtung;

/// <summary>
/// Womit OBS zuletzt kodiert hat, wie es im Protokoll steht: Grösse, Codec, Ratensteuerung
/// (CBR, VBR, CQP …), Bitrate in kbit/s und der CQP-Wert, dazu die Kennung des Kodierers.
/// </summary>
public sealed record Kodiererlauf(
    Bildformat Groesse, Videocodec Codec, string Ratensteuerung, int Bitrate, int Cqp, string Kodierer);
