using System.Collections.Generic;
using System.Linq;

namespace Sendezentrale.Streams
{
    public sealed class Partnerkanal
    {
        /// <summary>
        /// Shallow copy; both members are strings, so the copy is independent.
        /// </summary>
        public Partnerkanal Kopie() => (Partnerkanal)MemberwiseClone();

        public string Kanal { get; set; } = string.Empty;

        public string Rolle { get; set; } = Partner.Gast;
    }

    public sealed class Partnerplan
    {
        public bool RaidAutomatisch { get; set; }

        /// <summary>
        /// A plan counts as active once any channel has non-empty text, even if it would not pass
        /// Partner.Login.
        /// </summary>
        public bool Aktiv => Kanaele.Any(k => k.Kanal.Length > 0);

        /// <summary>
        /// Channels are copied one by one so edits to the copy do not change this plan's list.
        /// </summary>
        public Partnerplan Kopie() => new Partnerplan
        {
            Gruppe = Gruppe,
            Art = Art,
            Kanaele = Kanaele.Select(k => k.Kopie()).ToList(),
            ImTitel = ImTitel,
            Ankuendigen = Ankuendigen,
            StreamTogether = StreamTogether,
            Raid = Raid,
            RaidAutomatisch = RaidAutomatisch,
            TeamImChat = TeamImChat
        };

        public string Gruppe { get; set; } = string.Empty;

        public string Art { get; set; } = Partner.Eigene;

        public List<Partnerkanal> Kanaele { get; set; } = new();

        public bool ImTitel { get; set; } = true;

        public bool Ankuendigen { get; set; } = true;

        public bool StreamTogether { get; set; } = true;

        public bool Raid { get; set; } = true;

        public bool TeamImChat { get; set; } = true;
    }
}
