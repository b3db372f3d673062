using System;

namespace Sendezentrale.Twitch;

/// <summary>Ein Eintrag aus Twitchs Kanal-Zeitplan.</summary>
public sealed record Zeitplansegment(
    string Kennung,
    DateTimeOffset Beginn,
    DateTimeOffset Ende,
    string Titel,
    bool Abgesagt,
    string Kategorie);
