using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Das Format einer Länge in Minuten und Sekunden:
/// Null bis "120:00"; steht nur eine Zahl da, zählt sie als Minuten; darüber hinaus verlangt
/// die Eingabe Minuten und zweistellige Sekunden.
/// </summary>
public static partial class Dauerformat
{
    /// <summary>Null bis 120:00.</summary>
    public const int HoechstSekunden = 120 * 60;

    /// <summary>Eine Anzahl Sekunden als "mm:ss".</summary>
    public static string Zeigen(int sekunden)
    {
        // Negative values are shown as "00:00".
        sekunden = Math.Max(sekunden, 0);
        // Minutes are not capped at two digits: 7200 seconds gives "120:00".
        return $"{sekunden / 60:00}:{sekunden % 60:00}";
    }

    /// <summary>"3:25 min" bzw. kurz, "4 min", wenn volle Minuten stehen.</summary>
    public static string Kurz(TimeSpan dauer)
    {
        // Rounds to whole seconds, so 59.6 s becomes 60 and shows as "1 min".
        int gesamt = Math.Max((int)Math.Round(dauer.TotalSeconds), 0);
        return gesamt % 60 == 0 ? $"{gesamt / 60} min" : $"{gesamt / 60}:{gesamt % 60:00} min";
    }

    /// <summary>
    /// Liest die Eingabe: "3" (3 Minuten), "3:25", "0:45"; jede andere Form - mehr als zwei
    /// Stufen, Wörter, Sekunden über 59, mehr als 120 Minuten - gelingt nicht.
    /// </summary>
    public static bool Lesen(string? text, out int sekunden)
    {
        sekunden = 0;
        string getrimmt = (text ?? string.Empty).Trim();
        Match treffer = Muster().Match(getrimmt);
        if (!treffer.Success)
        {
            return false;
        }

        // At most three digits, so this cannot overflow. Values up to 999 get through here and are
        // only rejected by the cap below.
        int minuten = int.Parse(treffer.Groups["min"].Value, CultureInfo.InvariantCulture);
        int reste = treffer.Groups["sek"].Success ? int.Parse(treffer.Groups["sek"].Value, CultureInfo.InvariantCulture) : 0;
        if (reste > 59)
        {
            return false;
        }

        // "120:00" gives 7200 and passes, while "120:01" gives 7201 and fails.
        int gesamt = minuten * 60 + reste;
        if (gesamt > HoechstSekunden)
        {
            return false;
        }

        sekunden = gesamt;
        return true;
    }

    /// <summary>
    /// Seconds need exactly two digits, so "3:5" fails. A colon with nothing after it also fails.
    /// </summary>
    [GeneratedRegex(@"^(?<min>\d{1,3})(:(?<sek>\d{2}))?$")]
    private static partial Regex Muster();
}
