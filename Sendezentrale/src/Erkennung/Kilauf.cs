using Sendezentrale.Erkennung;
using static Sendezentrale.Highlights.Filmabtastung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Erkennung;

/// <summary>
/// Ein «Lauf» (DOK-019): die KI sieht ein Spiel in der Folge der Bilder, bis alles gefunden
/// oder die bestätigte Obergrenze an Anfragen oder das Tageslimit erreicht ist — dann
/// macht sie von selbst Schluss.
///
/// ZWEI WEGE (DOK-021): «Total» liest die Aufnahme Bildstelle für Bildstelle der Reihe nach — gründlich, dauert,
/// kostet. «Stellen» tastet nur die markierten Stellen ab — die Bilder rund um die Stelle, im
/// markierten Bereich. Kann etwas übersehen, wenn ein Ereignis ohne Markierung vorkommt.
///
/// FORTSCHRITT ÜBERLEBT DEN ABBRUCH: Nach jeder gelesenen Stelle wird gesichert
/// (was die aufrufende Seite sichert). Ein Abbruch, ein geschlossener Bildschirm,
/// ein Absturz — der Lauf setzt dort wieder an, wo er geendet hat.
///
/// EIN STILLSTAND REISST NICHT AB: Ist das Tageslimit erreicht, wird der Lauf angehalten statt
/// beendet, mit dem Zeitpunkt des Neubeginns (<see cref="Kiwahl"/>).
/// </summary>
public sealed class Kilauf
{
    public event Action<Kilaufstand>? Fortschritt;

    private IKianfrage _ki;
    private IKibildquelle _bilder;
    private Kikontingent? _kontingent;

    /// <summary>Versuche je Anfrage. Das hier ist ein Lauf ohne Nutzer in der Leitung — er darf lange suchen.</summary>
    public const int Versuche = 4;

    private readonly Func<TimeSpan, CancellationToken, Task> _warten;

    public Kilauf(IKianfrage ki, IKibildquelle bilder, Kikontingent? kontingent = null,
                  Func<TimeSpan, CancellationToken, Task>? warten = null)
    {
        _ki = ki;
        _bilder = bilder;
        _kontingent = kontingent;
        // The wait function can be replaced so that retries run without real delays; Task.Delay is
        // the default.
        _warten = warten ?? Task.Delay;
        Fehlermeldung = string.Empty;
    }

    /// <summary>Die letzte Fehlermeldung des Anbieters (Einstellungen zeigt sie, DOK-016).</summary>
    public string Fehlermeldung { get; private set; }

    /// <param name="stand">Der bestätigte Lauf. Wird bei Fortschritt fortgeschrieben.</param>
    /// <param name="spiel">So heißt das Spiel beim Zuschauer.</param>
    /// <param name="ereignisse">Mit Kennung — gezählt wird nach Kennung, nicht nach Name (DOK-015).</param>
    /// <param name="zaehler">Wie oft ist jedes Ereignis schon gefunden (alle Läufe, alle Quellen).</param>
    /// <param name="fundMelden">Gibt den Fund an den Zielbereich. True = der Fund zählt.</param>
    /// <param name="sichern">Wird nach jedem gelesenen Schritt aufgerufen — der Stand hält die Reihe.</param>
    public async Task<Kilaufende> LaufenAsync(
        Kilaufstand stand, string spiel, string spielername, int ziel,
        IReadOnlyList<Ereignisstand> ereignisse,
        Func<IReadOnlyDictionary<string, int>> zaehler,
        Func<Kifund, Kibild, Task<bool>> fundMelden,
        Action<Kilaufstand> sichern,
        CancellationToken abbruch)
    {
        // The price is looked up only when the cost mode is Preisliste; in any other mode it stays
        // null and no cost is added.
        var preis = stand.Kosten == Kikosten.Preisliste ? Kipreise.Fuer(stand.Modell) : null;
        var kennungen = ereignisse.Select(e => e.Ereignis.Kennung).ToList();

        try
        {
            while (true)
            {
                abbruch.ThrowIfCancellationRequested();

                // Offen = die Kennungen, die in diesem Lauf gesucht werden und ihr Ziel
                // noch nicht erreicht haben (DOK-022). Ist nichts offen, ist gute Arbeit getan —
                // die KI hört von selbst auf.
                var offen = Stoppregel.Offen(kennungen, zaehler(), ziel);
                // This check comes before the cap check, so a run whose events are all done ends
                // as target reached even when the cap is also used up.
                if (offen.Count == 0)
                {
                    return Beenden(stand, Kilaufende.ZielErreicht,
                        Sprache.T("Ziel je Ereignis erreicht — die KI hat von selbst aufgehört."), sichern);
                }
                // A cap of zero or less means no cap.
                if (stand.Anfragen >= stand.AnfragenHoechstens && stand.AnfragenHoechstens > 0)
                {
                    return Beenden(stand, Kilaufende.Durch,
                        Sprache.T("Die bestätigte Obergrenze an Anfragen ist erreicht."), sichern);
                }

                // DIE NÄCHSTEN STELLEN. «Total» nimmt die nächste Bildstelle, «Stellen» die nächste
                // markierte Stelle — rund um sie, im markierten Bereich (DOK-033 / DOK-021).
                List<double> sekunden;
                Feedzone? ausschnitt;
                if (stand.Weg == Kiweg.Total)
                {
                    var naechste = Kiplan.NaechsteBildstelle(stand.Dauer, stand.Abstand, stand.NaechsteSekunde);
                    if (naechste == null) return Beenden(stand, Kilaufende.Durch, Sprache.T("Die ganze Aufnahme ist gelesen."), sichern);
                    // Total reads one frame per request; Stellen sends all frames around a marked
                    // spot together.
                    sekunden = [(double)naechste];
                    ausschnitt = null;
                }
                else
                {
                    // A run resumed with a start index past the list ends at once as done.
                    if (stand.NaechsteStelle >= stand.Stellen.Count)
                    {
                        return Beenden(stand, Kilaufende.Durch, Sprache.T("Alle markierten Stellen sind gelesen."), sichern);
                    }
                    var stelle = stand.Stellen[stand.NaechsteStelle];
                    sekunden = Kiplan.Umkreisstellen(stelle.Sekunde, stand.Umkreis, stand.Dauer).ToList();
                    ausschnitt = stelle.Bereich;
                }

                // BILDER ZIEHEN, NACHEINANDER (DOK-040). Die Bilder rund um die Stelle gehören ZUSAMMEN —
                // eine Folge, die die KI in einer Anfrage ansieht.
                var jpegs = new List<byte[]>();
                var gezogen = new List<(double Sekunde, Kibild Bild)>();
                foreach (var s in sekunden)
                {
                    // Full frames are requested at width 1280, cut-out areas at 768.
                    var bild = await _bilder.BildAsync(s, ausschnitt, ausschnitt == null ? 1280 : 768, abbruch);
                    if (bild == null) continue;
                    jpegs.Add(bild.Jpeg);
                    gezogen.Add((s, bild));
                }
                // If no frame could be drawn, no request is made, but the run still advances past
                // this spot below, so it is not retried.
                if (jpegs.Count > 0)
                {
                    // NUR DIE OFFENEN EREIGNISSE gehen in die Anweisung — was sein Ziel erreicht hat,
                    // wird nicht mehr gesucht.
                    var ereignisseOffen = ereignisse.Where(e => offen.Contains(e.Ereignis.Kennung)).ToList();
                    var anweisung = Kiauftrag.Anweisung(spiel, ereignisseOffen, spielername, stand.Weg ?? Kiweg.Gefuehrt, jpegs.Count);

                    var antwort = await FragenMitGeduldAsync(stand, anweisung, jpegs, abbruch);

                    if (antwort == null)
                    {
                        // Tageslimit erreicht — angehalten, nicht beendet. «Weiter» setzt an derselben
                        // Stelle an (DOK-018).
                        return Beenden(stand, Kilaufende.Tageslimit,
                            Sprache.T("Tageslimit von {0} erreicht — weiter ab {1}.",
                                stand.Modell, Sprache.Zeit(Kiwahl.NaechsterNeubeginn(stand.Anbieter, DateTime.UtcNow).ToLocalTime(), "dd.MM. HH:mm", "MM/dd h:mm tt")),
                            sichern, angehalten: true);
                    }
                    // A failed answer leaves the run open like a daily limit does, and returns
                    // before advancing, so the same spot is read again on resume.
                    if (!antwort.Gut)
                    {
                        return Beenden(stand, Kilaufende.Fehler,
                            Sprache.T("Die KI antwortet {0}: {1}", antwort.Status, antwort.Fehler), sichern, angehalten: true);
                    }

                    // ABGELESENE TOKEN ALS BERECHNETE KOSTEN (DOK-018).
                    stand.Eingabetoken += antwort.Eingabetoken;
                    stand.Ausgabetoken += antwort.Ausgabetoken;
                    // Costs are computed only when a price was found at the start and the run is
                    // not marked free; prices are per million tokens, so 2,000 input tokens at
                    // 0.10 add 0.0002 USD.
                    if (preis != null && !stand.Kostenlos)
                    {
                        stand.KostenUsd += antwort.Eingabetoken * preis.Eingabe / 1_000_000m
                                         + antwort.Ausgabetoken * preis.Ausgabe / 1_000_000m;
                    }

                    var funde = Kiauftrag.Funde(antwort.Text, gezogen.Select(g => g.Sekunde).ToList(), ausschnitt, offen.ToHashSet());
                    foreach (var fund in funde)
                    {
                        // «Was noch gesucht wird = Zähler < Ziel» (DOK-015): Funde über dem Ziel
                        // werden übergangen.
                        if (zaehler().GetValueOrDefault(fund.Ereignis) >= ziel) continue;

                        // A finding is matched to its frame by second within 0.01; if none
                        // matches, the default tuple is used and the image handed on is null.
                        var bild = gezogen.FirstOrDefault(g => Math.Abs(g.Sekunde - fund.Sekunde) < 0.01).Bild;
                        if (await fundMelden(fund, bild)) stand.Funde++;
                    }
                }

                // VORRÜCKEN UND SICHERN. Ein Fehler (Tageslimit, Serverfehler) kehrt vorher zurück und
                // kostet keine Stelle — beim nächsten Start wird genau da weitergelesen.
                if (stand.Weg == Kiweg.Total)
                {
                    // Rounding to three decimals keeps repeated additions of the step from
                    // drifting, so a resumed run lands on the same seconds: 0 plus 2 steps of 0.1
                    // stays 0.2 instead of a value with trailing digits.
                    stand.NaechsteSekunde = System.Math.Round(sekunden[0] + stand.Abstand, 3); // Genauigkeit 1 ms — sonst Schritte wie …x000004
                }
                else
                {
                    // The spot index advances even when no findings came back, so each marked spot
                    // is asked about at most once per successful pass.
                    stand.NaechsteStelle += 1;
                }
                // Saving happens before the progress event, so listeners never see a state that is
                // not yet stored.
                sichern(stand);
                Fortschritt?.Invoke(stand);
                ausschnitt = null;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation saves the state without an end time, so the run stays open and resumes
            // at the spot that was not yet advanced past.
            stand.Ende = Sprache.T("Angehalten — «Weiter» setzt an derselben Stelle fort.");
            sichern(stand);
            return Kilaufende.Angehalten;
        }
    }

    /// <summary>
    /// EIN LAUF OHNE NUTZER IN DER LEITUNG DARF LANGE SUCHEN (DOK-040).
    /// Abweisungen und Serverfehler werden mit wachsender Pause wiederholt, höchstens
    /// <see cref="Versuche"/>-mal. Ein Tageslimit gibt <c>null</c> zurück — der Lauf wird angehalten.
    /// </summary>
    private async Task<Kiantwort?> FragenMitGeduldAsync(Kilaufstand stand, string anweisung,
        IReadOnlyList<byte[]> jpegs, CancellationToken abbruch)
    {
        for (var versuch = 0; ; versuch++)
        {
            var antwort = await _ki.FragenAsync(stand.Modell, anweisung, jpegs, abbruch);
            // One timestamp is used for the quota entry so the request and its record share the
            // same moment.
            var jetzt = DateTime.UtcNow;

            if (antwort.Gut)
            {
                // Only successful answers count against the request cap; refusals are tallied
                // separately and do not use up the cap.
                stand.Anfragen++;
                _kontingent?.Gestellt(Kiwahl.Kontingentname(stand.Anbieter, stand.Modell), jetzt);
                Fehlermeldung = string.Empty;
                return antwort;
            }
            if (antwort.Abgewiesen)
            {
                stand.Abgewiesen++;
                _kontingent?.Abgewiesen(Kiwahl.Kontingentname(stand.Anbieter, stand.Modell), jetzt, antwort.Limit);
                Fehlermeldung = antwort.Fehler;
                // Only a daily limit stops the retries with null; a short lock counts as an
                // attempt and falls through to the pause.
                if (antwort.Limit is { ProTag: true }) return null; // Tageslimit → angehalten (DOK-018)
                // Kurze Sperre — warten und erneut fragen.
            }
            else if (antwort.Status < 500)
            {
                Fehlermeldung = antwort.Fehler;
                return antwort; // Anfragefehler — ein neuer Versuch hilft nicht
            }

            // Versuche counts all calls including the first, so with 4 there are at most three
            // pauses.
            if (versuch + 1 >= Versuche)
            {
                Fehlermeldung = antwort.Fehler;
                return antwort;
            }

            // The pause is the provider's own wait hint when it gives a positive one, capped at 60
            // seconds; otherwise it doubles per attempt and is capped at 30: 2, 4, 8 seconds
            // across the first three attempts. No pause follows the last attempt.
            var warten = antwort.Limit?.Warten is {} w && w > TimeSpan.Zero
                ? (w > TimeSpan.FromSeconds(60) ? TimeSpan.FromSeconds(60) : w)
                : TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, versuch + 1)));
            await _warten(warten, abbruch);
        }
    }

    /// <param name="angehalten">Ja: der Lauf wird angehalten (offengelassen) statt abgeschlossen —
    /// «Weiter» findet ihn wieder (Tageslimit, Serverfehler). Nein: fertig.</param>
    private static Kilaufende Beenden(Kilaufstand stand, Kilaufende ende, string grund, Action<Kilaufstand> sichern, bool angehalten = false)
    {
        stand.Ende = grund;
        // An end time marks a run as finished; paused runs keep it unset so they can be found
        // again.
        if (!angehalten) stand.Beendet = DateTime.Now;
        sichern(stand);
        return ende;
    }
}

/// <summary>Eine markierte Stelle (<see cref="Kiweg.Stellen"/>).</summary>
/// <param name="Bereich">Der ausgeschnittene Feldbereich, in Prozent — <c>null</c> ganzes Bild.
/// Warum die Stelle samt Bereich gemerkt wird: der Fund wird in dessen Koordinaten erfasst.</param>
public sealed record Kistelle(double Sekunde, Feedzone? Bereich);

/// <summary>
/// Die Wünsche für einen Lauf (DOK-019).
/// </summary>
public sealed record Kiwunsch
{
    public Kiweg Weg { get; init; } = Kiweg.Total;
    public string Aufnahme { get; init; } = string.Empty;
    public double Dauer { get; init; }
    public int Videobreite { get; init; } = 1920;
    public int Videohoehe { get; init; } = 1080;
    public double Abstand { get; init; } = 2;
    /// <summary>
    /// Seconds before and after a marked spot that are drawn with it.
    /// </summary>
    public int Umkreis { get; init; } = 2;               // Sekunden um die Stelle
    /// <summary>Für «Stellen»: die markierten Stellen mit ihrem Bereich (DOK-033). Leer bei «Total».</summary>
    public IReadOnlyList<Kistelle> Stellen { get; init; } = Array.Empty<Kistelle>();
    /// <summary>Von hier weiter lesen. Neuer Lauf: Anfang.</summary>
    public double AbSekunde { get; init; }
    /// <summary>Für «Stellen»: nächste markierte Stelle. Neuer Lauf: Anfang.</summary>
    public int AbStelle { get; init; }
    public string Modell { get; init; } = "gemini-3.5-flash-lite";
    public string Anbieter { get; init; } = "gemini";
    public string Anbietername { get; init; } = "Gemini";
    public Kikosten Kosten { get; init; } = Kikosten.Preisliste;
    public bool Kostenlos { get; init; } = true;
    /// <summary>
    /// Conversion rate used to show USD costs in CHF.
    /// </summary>
    public double ChfJeUsd { get; init; } = 0.8;
    /// <summary>Die Anweisung, die an das Modell geht.</summary>
    public string Anweisung { get; init; } = string.Empty;
    /// <summary>Das Tageslimit des Modells (RPD) — null = keines bekannt (DOK-018).</summary>
    public int? Tageslimit { get; init; }
    /// <summary>Wie viel vom Limit heute schon belegt ist.</summary>
    public int HeuteGestellt { get; init; }
    /// <summary>Die Jetztzeit (UTC), in der diese Werte gelten.</summary>
    public DateTime JetztUtc { get; init; } = DateTime.UtcNow;
    public IReadOnlyList<string> OffeneEreignisse { get; init; } = Array.Empty<string>();
}
