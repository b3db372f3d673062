namespace Sendezentrale.Einrichtung;

/// <summary>Einstellung eines Profils in OBS, so weit sie das Werkzeug einsieht</summary>
public sealed record Obsqualitaetsstand
  (string Profilname, string Ordner, bool Erweitert,
   Bildformat Leinwand, Bildformat Ausgabe, int Fps,
   string StreamKodierer, string StreamRatensteuerung, int StreamBitrate, Bildformat? StreamAusgabe,
   string AufnahmeKodierer, string AufnahmeRatensteuerung, int AufnahmeBitrate, int AufnahmeCqp,
   string Aufnahmeformat)
{
  /// <summary>Größe des Streamausgangs, der Ausgabe gleich, wenn kein eigener Streamausgang eingestellt ist</summary>
  public Bildformat Streamgroesse => StreamAusgabe ?? Ausgabe;

  /// <summary>Ob weder für den Stream noch für die Aufnahme eine Ratensteuerung eingestellt ist</summary>
  public bool KodiererNieEingestellt => StreamRatensteuerung.Length == 0 && AufnahmeRatensteuerung.Length == 0;

  /// <summary>CQP-Wert des Streams</summary>
  public int StreamCqp { get; init; }

  /// <summary>Schlüsselbildabstand des Streams</summary>
  public int StreamSchluesselbild { get; init; }

  /// <summary>Encoder-Voreinstellung des Streams</summary>
  public string StreamVorgabe { get; init; } = string.Empty;

  /// <summary>Tonbitrate des Streams</summary>
  public int StreamTonbitrate { get; init; }

  /// <summary>Eigene Ausgabegröße der Aufnahme, leer ohne eigene Einstellung</summary>
  public Bildformat? AufnahmeAusgabe { get; init; }

  /// <summary>Schlüsselbildabstand der Aufnahme</summary>
  public int AufnahmeSchluesselbild { get; init; }

  /// <summary>Encoder-Voreinstellung der Aufnahme</summary>
  public string AufnahmeVorgabe { get; init; } = string.Empty;

  /// <summary>Tonbitrate der Aufnahme</summary>
  public int AufnahmeTonbitrate { get; init; }

  /// <summary>Ob jede Tonquelle auf einer eigenen Spur liegt</summary>
  public bool SpurenJeQuelle { get; init; }

  /// <summary>Abtastrate der Audioquellen in OBS</summary>
  public int Abtastrate { get; init; }
}

/// <summary>Szenensammlung in OBS: Name, Szenen mit ihren Quellen und die Quellen der Sammlung</summary>
public sealed record Obssammlung
  (string Name,
   IReadOnlyDictionary<string, IReadOnlyList<string>> Szenen,
   IReadOnlyList<(string, string)> Quellen);
