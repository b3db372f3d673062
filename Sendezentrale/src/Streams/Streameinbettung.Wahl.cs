using Sendezentrale.Einrichtung;
using Sendezentrale.Settings;

namespace Sendezentrale.Streams;

public static partial class Streameinbettung
{
    public sealed record Wahl(string Design, string Modus, string Akzent, int Anzahl, string Ansicht = "plan")
    {
        public static Wahl Vorgabe { get; } = new("karten", "auto", "", 3, "plan");

        /// <summary>
        /// The view is taken from the settings only when Weg(e) equals WegWebspace; any other way
        /// always gets AnsichtPlan, whatever EinbettAnsicht holds.
        /// </summary>
        public static Wahl Aus(Einstellungen e)
            => new(e.EinbettDesign, e.EinbettModus, e.EinbettAkzent, e.EinbettAnzahl,
                Weg(e) == WegWebspace ? e.EinbettAnsicht : AnsichtPlan);

        internal string AnsichtSicher => Ansichten.Any(a => a.Wert == Ansicht) ? Ansicht : AnsichtPlan;
        internal string DesignSicher => Designs.Any(d => d.Wert == Design) ? Design : Karten;
        internal string ModusSicher => Modi.Any(m => m.Wert == Modus) ? Modus : Auto;
        /// <summary>
        /// If Farbe gives null, an empty string is used as the accent.
        /// </summary>
        internal string AkzentSicher => Farbe(Akzent) ?? "";
        /// <summary>
        /// A count of 0 or below becomes 1, and anything above 20 becomes 20.
        /// </summary>
        internal int AnzahlSicher => Math.Clamp(Anzahl, 1, 20);
    }
}
