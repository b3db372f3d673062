using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Streams
{
    public sealed class Rennstrecke
    {
        public string Name { get; set; } = string.Empty;

        public string Land { get; set; } = string.Empty;

        public string Ort { get; set; } = string.Empty;

        public List<string> Sims { get; set; } = new();

        public double Laenge { get; set; }

        public int Kurven { get; set; }

        public int Eroeffnet { get; set; }

        public double Lat { get; set; }

        public double Lon { get; set; }

        public string Geschichte { get; set; } = string.Empty;

        public string Umriss { get; set; } = string.Empty;

        public List<int> Hoehen { get; set; } = new();

        public bool HatUmriss => Umriss.Trim().Length > 0;

        /// <summary>
        /// Heights only count when there is exactly one per outline point, as counted by
        /// Regie.Streckenkarte.Punktzahl.
        /// </summary>
        public bool HatHoehen => HatUmriss && Hoehen.Count > 0
                                           && Hoehen.Count == Regie.Streckenkarte.Punktzahl(Umriss);

        /// <summary>
        /// Zero whenever heights do not match the outline.
        /// </summary>
        public int Hoehenunterschied => HatHoehen ? Hoehen.Max() - Hoehen.Min() : 0;

        #region Tak

        /// <summary>
        /// Matches in both directions, case-insensitively, so a short or long form of a sim name
        /// both hit.
        /// </summary>
        public bool In(string sim)
            => Sims.Any(s => s.Contains(sim, StringComparison.OrdinalIgnoreCase)
                             || sim.Contains(s, StringComparison.OrdinalIgnoreCase));

        public string Fakten()
        {
            var teile = new List<string>();
            if (Land.Length > 0) teile.Add(Sprache.Z(Land));
            // The place is left out when it repeats the country name.
            if (Ort.Length > 0 && !Ort.Equals(Land, StringComparison.OrdinalIgnoreCase)) teile.Add(Ort);
            // Fixed de-CH format gives three decimals regardless of the current culture.
            if (Laenge > 0) teile.Add(Laenge.ToString("0.000", CultureInfo.GetCultureInfo("de-CH")) + " km");
            if (Kurven > 0) teile.Add(Sprache.Z("{0} Kurven", Kurven));
            if (Eroeffnet > 0) teile.Add(Sprache.Z("seit {0}", Eroeffnet));
            return string.Join(" · ", teile);
        }

        #endregion

    }
}
