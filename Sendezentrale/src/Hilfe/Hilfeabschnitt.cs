using Sendezentrale.Betrieb;

namespace Sendezentrale.Hilfe;

/// <summary>Ein Abschnitt der Hilfe — Überschrift, Lauftext und Aufzählung.</summary>
/// <param name="Titel">Die Überschrift des Abschnitts.</param>
/// <param name="Absaetze">Die Fließtext-Absätze unter den Überschriften.</param>
/// <param name="Punkte">Die Aufzählungspunkte unter dem Lauftext.</param>
public sealed record Hilfeabschnitt(string Titel, IReadOnlyList<string> Absaetze, IReadOnlyList<string> Punkte)
{
    /// <summary>Mitgegebene Kurzfilme zum Abschnitt — Datei, Titel, Dauer; leer bei den meisten.</summary>
    public IReadOnlyList<Hilfevideo> Videos { get; init; } = [];
}

/// <summary>Ein mitgelieferter Kurzfilm zur Hilfe.</summary>
public sealed record Hilfevideo(string Datei, string Titel, string Dauer)
{
    /// <summary>Die Adresse des Films im Paket.</summary>
    public string Adresse => Produkt.Video(Datei);
}

/// <summary>Ein Kapitel der Anleitung — eine Überschrift in der Seitenleiste mit Abschnitten darunter.</summary>
/// <param name="Kennung">Die Kennung der Ansicht.</param>
/// <param name="Titel">Der Titel in der Seitenleiste.</param>
/// <param name="Kurz">Die Kurzbeschreibung im Kopf.</param>
/// <param name="Schritt">Die Nummer am Streamfaden; die übrigen Kapitel tragen keine.</param>
/// <param name="Abschnitte">Die Abschnitte des Kapitels.</param>
public sealed record Hilfekapitel(string Kennung, string Titel, string Kurz, int? Schritt, IReadOnlyList<Hilfeabschnitt> Abschnitte);
