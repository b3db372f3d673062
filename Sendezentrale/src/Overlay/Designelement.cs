namespace Sendezentrale.Overlay;

/// <summary>
/// Ein Element des Overlays, das in einer oder mehreren Szenen zu sehen ist.
/// Was für Arten es gibt, steht in <see cref="Elementtypen"/>.
/// </summary>
public sealed class Designelement
{
    /// <summary>Zielszene, die für die zuvor gezeigte Szene steht.</summary>
    public const string VorigeSzene = "vorige";

    /// <summary>
    /// A random 8-character hex key; uniqueness is not guaranteed, which is why Designbereinigung
    /// re-keys duplicates.
    /// </summary>
    public string Kennung { get; set; } = System.Guid.NewGuid().ToString("N")[..8];
    public string Typ { get; set; } = Elementtypen.Bild;
    public string Name { get; set; } = string.Empty;
    public bool An { get; set; } = true;
    /// <summary>Szenen-Kennungen, in denen das Element zu sehen ist — mehrere sind erlaubt.</summary>
    public List<string> Szenen { get; set; } = new();
    public Lage? Lage { get; set; }
    public double Breite { get; set; }
    public double Hoehe { get; set; }
    public double Drehung { get; set; }
    public bool Spiegeln { get; set; }
    public bool SpiegelnSenkrecht { get; set; }
    public string Einpassen { get; set; } = string.Empty;
    public string Ausschnittlage { get; set; } = string.Empty;
    public bool Gesperrt { get; set; }
    public string Sozialanzeige { get; set; } = string.Empty;
    public int Sozialsekunden { get; set; } = 8;
    public int Sozialminuten { get; set; } = 10;
    public List<string>? Sozialauswahl { get; set; }
    public Likeangaben? Like { get; set; }
    /// <summary>Nur beim Typ "fremd": Adresse eines fremden Overlays.</summary>
    public string Fremd { get; set; } = string.Empty;
    /// <summary>0..1.</summary>
    public double Deckkraft { get; set; } = 1.0;
    public string Datei { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public Dictionary<string, Elementplatz>? Plaetze { get; set; }
    public int Zoom { get; set; }
    public List<string>? Inhalte { get; set; }
    public string Quelle { get; set; } = string.Empty;
    public string Aufnahmeart { get; set; } = string.Empty;
    public string Fenster { get; set; } = string.Empty;
    public string Bildschirm { get; set; } = string.Empty;
    public string Bildschirmname { get; set; } = string.Empty;
    public bool TonMit { get; set; } = true;
    public string Farbe { get; set; } = string.Empty;
    public string Form { get; set; } = string.Empty;
    public string HaengtAn { get; set; } = string.Empty;
    public bool VonVorn { get; set; } = true;
    public bool TonAn { get; set; } = true;
    /// <summary>0..100.</summary>
    public int Lautstaerke { get; set; } = 100;
    public string ZielSzene { get; set; } = string.Empty;
    public string Bewegung { get; set; } = string.Empty;
    public string Tempo { get; set; } = string.Empty;
    /// <summary>
    /// Für Ebenen: ihre Stelle in der Reihenfolge. Elemente ohne Ebene haben -1.
    /// </summary>
    public int Ebenennummer { get; set; } = -1;
    public string EbenenKennung { get; set; } = string.Empty;
    /// <summary>
    /// The layer state comes only from Ebenennummer; a set EbenenKennung alone does not make an
    /// element a layer.
    /// </summary>
    public bool IstEbene => Ebenennummer >= 0;

    public int KameraDrehung { get; set; }

    public bool KameraSpiegeln { get; set; }

    public bool KameraSpiegelnSenkrecht { get; set; }

    public bool FensterVomTermin { get; set; }

    /// <summary>
    /// Der Ausschnitt der Erfassung; <c>null</c>, wenn nichts beschnitten ist.
    /// </summary>
    public Ausschnitt? Ausschnitt
    {
        get;
        set;
    }

    public int Sekunden
    {
        get;
        set;
    }

    public bool Schleife
    {
        get;
        set;
    }

    public bool AmEndeHalten
    {
        get;
        set;
    }

    /// <summary>"Anzeigename" = Name, sonst Dateiname, sonst Text, sonst die Art.</summary>
    public string Anzeigename
    {
        get
        {
            // Name and text are trimmed here, so whitespace-only values fall through to the next
            // choice.
            if (Name.Trim().Length > 0) return Name.Trim();
            if (Dateiname().Length > 0) return Dateiname();
            if (Text.Trim().Length > 0) return Text.Trim();
            return Elementtypen.Text_(Typ);
        }
    }

    /// <summary>
    /// Eine tiefe Kopie des Elements.
    /// </summary>
    public Designelement Kopie()
    {
        // MemberwiseClone shares reference members, so every list, dictionary and nested object
        // below is copied by hand; a new reference member must be added here too.
        var kopie = (Designelement)MemberwiseClone();
        kopie.Szenen = new List<string>(Szenen);
        kopie.Inhalte = Inhalte is null ? null : new List<string>(Inhalte);
        kopie.Lage = Lage?.Kopie();
        kopie.Plaetze = Plaetze is null
            ? null
            : Plaetze.ToDictionary(p => p.Key, p => p.Value.Kopie(), StringComparer.OrdinalIgnoreCase);
        kopie.Sozialauswahl = Sozialauswahl is null ? null : new List<string>(Sozialauswahl);
        kopie.Like = Like?.Kopie();
        kopie.Ausschnitt = Ausschnitt is null ? null : new Ausschnitt
        {
            Oben = Ausschnitt.Oben,
            Unten = Ausschnitt.Unten,
            Links = Ausschnitt.Links,
            Rechts = Ausschnitt.Rechts,
            Kante = Ausschnitt.Kante,
        };
        return kopie;
    }

    /// <summary>Art und Anzeigename.</summary>
    public override string ToString() => Sprachen.Sprache.T(Elementtypen.Text_(Typ)) + ": " + Anzeigename;

    /// <summary>Der zu zeigende Dateiname (ohne Pfad). Leer, wenn <see cref="Datei"/> leer ist.</summary>
    public string Dateiname()
        => Datei.Trim().Length == 0 ? string.Empty : System.IO.Path.GetFileName(Datei.Trim());

    /// <summary>
    /// Ob das Element in genau dieser Szene zu sehen ist. Ein ausgeschaltetes
    /// Element oder eine fehlende Kennung ergibt immer <c>false</c>.
    /// </summary>
    public bool InSzene(string? kennung)
    {
        if (!An || kennung is null) return false;
        var k = kennung;
        // The scene key is trimmed and compared case-insensitively, while the stored entries are
        // not trimmed.
        return Szenen.Any(s => string.Equals(s, k.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
