namespace Sendezentrale.App;

public sealed partial class Zeitstrahleditor
{
    /// <summary>Wie die Momente auf die Shorts verteilt werden.</summary>
    private enum Verteilart
    {
        /// <summary>So, wie sie von Hand zugeordnet sind.</summary>
        VonHand,

        /// <summary>Gleich lange Shorts über alles.</summary>
        Gleichmaessig,

        /// <summary>Je Runde ein Short.</summary>
        JeRunde,

        /// <summary>Je Runde, die Längen ausgeglichen.</summary>
        JeRundeGleich,

        /// <summary>Der Reihe nach, bis ein Short voll ist.</summary>
        DerReiheNach,
    }
}
