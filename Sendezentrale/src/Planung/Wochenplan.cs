using System;
using System.Collections.Generic;
using System.Linq;

namespace Sendezentrale.Planung
{
    /// <summary>
    /// Ein Punkt eines Wochen-Sendeschemas.
    /// </summary>
    public sealed record Wochenpunkt(
        DateTime Beginn,
        string Zeit,
        string? Titel,
        string? Zusatz,
        string? Marke,
        string? Art);

    /// <summary>
    /// Das Sendeschema eines Tages.
    /// </summary>
    public sealed record Wochenplantag(
        DateTime Datum,
        IReadOnlyList<Wochenpunkt> Punkte,
        Pause? Pause)
    {
        /// <summary>
        /// Tage ohne jeglichen Inhalt bleiben frei.
        /// </summary>
        public bool Frei => Punkte.Count == 0 && Pause == null;
    }

    /// <summary>
    /// A null path means that image format was not produced.
    /// </summary>
    public sealed record Wochenplanbilder(
        string? Quer,
        string? Beitrag,
        string? Story,
        IReadOnlyList<string> Fehler)
    {
        /// <summary>
        /// Yields only the paths that exist, in the order Quer, Beitrag, Story, skipping nulls; a
        /// new list is built on every access.
        /// </summary>
        public IReadOnlyList<string> Pfade => new[] { Quer, Beitrag, Story }.OfType<string>().ToList();

        /// <summary>
        /// True only when all three paths are set; entries in Fehler do not affect it.
        /// </summary>
        public bool Vollstaendig => Quer != null && Beitrag != null && Story != null;
    }
}
