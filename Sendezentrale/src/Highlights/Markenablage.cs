using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sendezentrale.Highlights;

/// <summary>
/// Merkt sich die Stellen, die in einer Aufnahme erkannt wurden, je Aufnahme in einer eigenen
/// Datei — dazu die Szenen mit ihren Bildern, die Runden und die Ablesungen. Beim nächsten Öffnen
/// derselben Aufnahme (erkannt am Namen und der Größe) ist der Stand wieder da, ohne einen neuen
/// KI-Lauf.
///
/// Die Ablage liegt unter <c>kd-marken</c>; löscht man sie, wird die Aufnahme neu ausgewertet.
/// </summary>
public sealed class Markenablage
{
    public const string Ordnername = "kd-marken";
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public Markenablage(string ordner) => Ordner = ordner;

    public string Ordner { get; }

    /// <summary>Die Datei einer Aufnahme: Name ohne Erweiterung, dazu die Größe gegen Verwechslung.</summary>
    public string Datei(string aufnahme)
    {
        // Every character other than a letter, digit, '-', '.' or '_' becomes '_', so different
        // names can land on the same stem. Only the size then keeps their files apart.
        var name = new string(Path.GetFileNameWithoutExtension(aufnahme)
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray());
        long groesse = 0;
        try
        {
            if (File.Exists(aufnahme)) groesse = new FileInfo(aufnahme).Length;
        }
        catch (Exception)
        {
        }
        // For example, "Rennen 3.mp4" of 1048576 bytes gives "Rennen_3_1048576.json". A missing or
        // unreadable recording gets size 0.
        return Path.Combine(Ordner, $"{name}_{groesse}.json");
    }

    public Stand? Laden(string aufnahme)
    {
        var datei = Datei(aufnahme);
        try
        {
            if (!File.Exists(datei)) return null;
            // Enums are stored by name. A renamed enum member makes stored files fail here, and
            // the catch then reports them as having no Stand.
            var stand = JsonSerializer.Deserialize<Stand>(File.ReadAllText(datei), Json);
            if (stand == null) return null;
            // Ein Bild, das in der Zwischenzeit gelöscht wurde, verwaist die Szene nicht.
            foreach (var m in stand.Momente.Where(m => m.Bild.Length > 0 && !File.Exists(m.Bild)))
                m.Bild = string.Empty;
            return stand;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Hält den Stand einer Aufnahme fest und ersetzt dabei eine schon vorhandene Ablage.
    /// </summary>
    public void Speichern(string aufnahme, double dauer, IEnumerable<Kampfmoment> momente, bool mitKi,
        IEnumerable<Runde>? runden = null, IEnumerable<Runde>? erkannt = null, IEnumerable<Ablesung>? ablesungen = null)
    {
        // WriteAllText does not create folders, so the folder must exist first.
        Directory.CreateDirectory(Ordner);
        var rundenStand = (runden ?? Array.Empty<Runde>()).OrderBy(r => r.Anfang).ToList();
        var stand = new Stand
        {
            Aufnahme = aufnahme,
            Dauer = dauer,
            MitKi = mitKi,
            Momente = momente.OrderBy(m => m.Sekunde).ToList(),
            Runden = rundenStand,
            // Ohne Angabe gelten die nicht von Hand gesetzten Runden als erkannt.
            Erkannt = (erkannt ?? rundenStand.Where(r => !r.VonHand)).OrderBy(r => r.Anfang).ToList(),
            Ablesungen = (ablesungen ?? Array.Empty<Ablesung>()).OrderBy(a => a.Sekunde).ToList(),
        };
        File.WriteAllText(Datei(aufnahme), JsonSerializer.Serialize(stand, Json));
    }

    /// <summary>
    /// Was in <see cref="Ordner"/> an Ablagen steht, neueste zuerst.
    /// </summary>
    public IReadOnlyList<Stand> Alle()
    {
        var ablagen = new List<Stand>();
        if (!Directory.Exists(Ordner)) return ablagen;
        foreach (var datei in Directory.EnumerateFiles(Ordner, "*.json"))
        {
            try
            {
                var stand = JsonSerializer.Deserialize<Stand>(File.ReadAllText(datei), Json);
                // A file without Aufnahme, such as one holding only "{}", is left out.
                if (stand != null && stand.Aufnahme?.Length > 0) ablagen.Add(stand);
            }
            catch (Exception)
            {
                // verworrene Ablage: nicht zählen - statt die ganze Liste zu verwerfen
            }
        }
        return ablagen.OrderByDescending(s => s.Gespeichert).ToList();
    }

    /// <summary>Entfernt die Merkmale einer Aufnahme; fehlt die Ablage, ist nichts geschehen.</summary>
    public void Loeschen(string aufnahme)
    {
        try
        {
            // File.Delete does not throw for a missing file, and every other failure is swallowed
            // too.
            File.Delete(Datei(aufnahme));
        }
        catch (Exception)
        {
        }
    }

    public sealed class Stand
    {
        public string Aufnahme { get; set; } = string.Empty;
        /// <summary>
        /// This is set when Speichern builds the Stand. On reading, the stored value replaces it,
        /// so Alle sorts by save time.
        /// </summary>
        public DateTime Gespeichert { get; set; } = DateTime.Now;
        public double Dauer { get; set; }
        public bool MitKi { get; set; }
        public List<Kampfmoment> Momente { get; set; } = new();

        /// <summary>Alle erkannten Runden; fehlen sie, gelten die nicht von Hand gesetzten Runden.</summary>
        public List<Runde>? Erkannt { get; set; }

        [JsonIgnore]
        public List<Runde> ErkannteRunden => (Erkannt ?? Runden).Where(r => !r.VonHand).ToList();
        public List<Runde> Runden { get; set; } = new();
        public List<Ablesung> Ablesungen { get; set; } = new();
    }
}
