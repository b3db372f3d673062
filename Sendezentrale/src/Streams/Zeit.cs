using System;
using System.Collections.Generic;
using System.Linq;

namespace Sendezentrale.Streams
{
    public sealed record Spielabschnitt(int Nummer, string Spiel, string Design, DateTime Beginn,
        int Minuten);

    public static class Mehrspiel
    {
        public const string VonHand = "hand";

        public const string Automatisch = "auto";

        public const string Erkennung = "erkennung";

        public const string Knopf = "knopf";

        public static bool Ist(Streamtermin t)
            => (t.Mehrspiel?.Abschnitte?.Count ?? 0) > 0;

        public static List<Spielabschnitt> Abschnitte(Streamtermin t)
        {
            var abschnitte = t.Mehrspiel?.Abschnitte ?? new List<Terminabschnitt>();
            // The opening segment gets whatever the planned duration leaves after the later
            // segments, each clamped to at least 5 minutes, and is itself never shorter than 5.
            // Example: 120 planned, segments 40 and 3 give 120 - (40 + 5) = 75.
            int minutenVorne = Math.Max(5, t.DauerMinuten - abschnitte.Sum(a => Math.Max(5, a.Minuten)));
            var liste = new List<Spielabschnitt>
            {
                new(0, t.Spiel, t.Design, t.Beginn, minutenVorne)
            };
            // Start times follow from planned lengths only; actual switch times live in
            // Wechselzeiten and are used by AbschnittZu and Kapitel.
            var zeit = t.Beginn.AddMinutes(minutenVorne);
            for (int i = 0; i < abschnitte.Count; i++)
            {
                var a = abschnitte[i];
                liste.Add(new Spielabschnitt(i + 1, a.Spiel, a.Design, zeit, Math.Max(5, a.Minuten)));
                zeit = zeit.AddMinutes(Math.Max(5, a.Minuten));
            }
            return liste;
        }

        public static string SpieleText(Streamtermin t)
            => Ist(t)
                ? string.Join(" → ", Abschnitte(t).Select(a => a.Spiel.Trim())
                                                  .Where(s => s.Length > 0))
                : t.Spiel;

        public static Spielabschnitt AbschnittZu(Streamtermin t, DateTime zeit)
        {
            var liste = Abschnitte(t);
            if (liste.Count == 1) return liste[0];
            // Safe to dereference: more than one segment means Mehrspiel has sections.
            var wechsel = t.Mehrspiel!.Wechselzeiten;
            int index = 0;
            for (int i = 1; i < liste.Count; i++)
            {
                // A recorded switch time wins; once any switch is recorded, segments without one
                // are treated as not reached yet (MaxValue); with none recorded, the planned start
                // is used.
                var grenze = i - 1 < wechsel.Count ? wechsel[i - 1]
                    : wechsel.Count > 0 ? DateTime.MaxValue
                    : liste[i].Beginn;
                // No break: a later boundary that is passed overrides an earlier one, so the last
                // passed boundary decides.
                if (zeit >= grenze) index = i;
            }
            return liste[index];
        }

        public static string SpielZu(Streamtermin t, DateTime zeit)
            => Ist(t) ? AbschnittZu(t, zeit).Spiel : t.Spiel;

        public static List<string> Kapitel(Streamtermin t, DateTime aufnahmeBeginn)
        {
            // Chapters only exist for multi-game streams; a single game yields an empty list, not
            // a lone "0:00" line.
            if (!Ist(t)) return new List<string>();
            var kapitel = new List<string> { "0:00 " + t.Spiel.Trim() };
            var abschnitte = Abschnitte(t);
            var wechsel = t.Mehrspiel!.Wechselzeiten;
            for (int i = 1; i < abschnitte.Count && i - 1 < wechsel.Count; i++)
            {
                var versatz = wechsel[i - 1] - aufnahmeBeginn;
                // Switches at or before the recording start are skipped, since "0:00" already
                // covers the opening game.
                if (versatz <= TimeSpan.Zero) continue;
                // Example: 1 h 5 min 7 s gives "1:05:07"; 4 min 9 s gives "4:09".
                var zeit = versatz.TotalHours >= 1
                    ? $"{(int)versatz.TotalHours}:{versatz.Minutes:00}:{versatz.Seconds:00}"
                    : $"{versatz.Minutes}:{versatz.Seconds:00}";
                kapitel.Add(zeit + " " + abschnitte[i].Spiel.Trim());
            }
            return kapitel;
        }

        private static readonly System.Text.Json.JsonSerializerOptions Json = new()
        {
            WriteIndented = false
        };

        /// <summary>
        /// An empty or missing plan is stored as an empty string, and AusJson maps that back to
        /// null.
        /// </summary>
        public static string AlsJson(Mehrspielplan plan)
            => plan is { Abschnitte.Count: > 0 }
                ? System.Text.Json.JsonSerializer.Serialize(plan, Json)
                : string.Empty;

        public static Mehrspielplan? AusJson(string roh)
        {
            if (string.IsNullOrWhiteSpace(roh)) return null;
            try
            {
                var plan = System.Text.Json.JsonSerializer.Deserialize<Mehrspielplan>(roh, Json);
                return plan is { Abschnitte.Count: > 0 } ? plan : null;
            }
            catch (System.Text.Json.JsonException) { return null; }
        }
    }
}
