namespace Sendezentrale.Regie;

public static partial class Pngtext
{
    /// <summary>
    /// Die Textstücke (tEXt, iTXt) eines PNG nach Stichwort, etwa «Title», «Description»,
    /// «Source». Keine PNG-Datei, eine fehlende oder unlesbare Datei: leer.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Lesen(string png)
    {
        var texte = new Dictionary<string, string>();
        try
        {
            using var strom = new FileStream(png, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var kopf = Bytes(strom, Signatur.Length);
            if (!kopf.AsSpan().SequenceEqual(Signatur))
                return texte;
            // Each chunk is length (4 bytes, big-endian), type (4), data, CRC (4); IEND ends the
            // file. A short or damaged chunk ends the reading with what was found so far.
            while (true)
            {
                var laenge = Gross(Bytes(strom, 4));
                var art = System.Text.Encoding.Latin1.GetString(Bytes(strom, 4));
                if (laenge < 0 || art.Length < 4 || art == "IEND" || laenge > strom.Length - strom.Position)
                    break;
                if (art is "tEXt" or "iTXt")
                {
                    var (stichwort, wert) = art == "tEXt" ? Text(Bytes(strom, (int)laenge)) : InternationalerText(Bytes(strom, (int)laenge));
                    // The first chunk with a keyword wins; empty pairs (no keyword, compressed
                    // value) are left out.
                    if (stichwort.Length > 0)
                        texte.TryAdd(stichwort, wert);
                    strom.Seek(4, SeekOrigin.Current);
                }
                else
                    strom.Seek(laenge + 4, SeekOrigin.Current);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
        return texte;
    }

    /// <summary>Bis zu <paramref name="anzahl"/> Bytes aus dem Strom; am Ende weniger.</summary>
    private static byte[] Bytes(Stream strom, int anzahl)
    {
        var puffer = new byte[anzahl];
        var gelesen = strom.ReadAtLeast(puffer, anzahl, throwOnEndOfStream: false);
        return gelesen == anzahl ? puffer : puffer[..gelesen];
    }
}
