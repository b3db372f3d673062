using Sendezentrale.Sprachen;

namespace Sendezentrale.Streams;

/// <summary>
/// Gleicht die Termine mit einem Zeitplanziel ab: kommende werden angelegt oder nachgezogen,
/// abgesagte abgesagt oder entfernt; abgelaufene werden beim Aufräumen dort entfernt. Jede
/// Änderung an einem Termin (seine Kennung beim Ziel) wird sofort gespeichert.
/// </summary>
public static class Zeitplanabgleich
{
    /// <summary>Bringt die kommenden Termine zum Ziel.</summary>
    public static async Task<Abgleichergebnis> AusfuehrenAsync(
        IEnumerable<Streamtermin> termine, DateTime jetzt, IZeitplanziel ziel,
        Func<Streamtermin, Task> speichern, IProgress<string>? melden = null, CancellationToken abbruch = default)
    {
        var ergebnis = new Abgleichergebnis(ziel.Name);
        // Running and past appointments are left alone; the clean-up takes care of them.
        // Recording-only dates stay private.
        foreach (var t in termine.Where(t => t.Beginn > jetzt && t.Oeffentlich).OrderBy(t => t.Beginn))
        {
            abbruch.ThrowIfCancellationRequested();
            var kennung = ziel.Kennung(t);
            try
            {
                if (t.Abgesagt)
                {
                    if (kennung.Length == 0)
                        continue;
                    melden?.Report(Sprache.T("{0}: sage «{1}» ab", ziel.Name, t.Titel));
                    // A target that can cancel keeps the entry marked as cancelled; any other
                    // loses it.
                    if (ziel.KannAbsagen && await ziel.AendernAsync(kennung, t, abbruch))
                    {
                        ergebnis.Abgesagt++;
                        continue;
                    }
                    if (!ziel.KannAbsagen)
                        await ziel.LoeschenAsync(kennung, abbruch);
                    ziel.Kennung(t, string.Empty);
                    await speichern(t);
                    ergebnis.Entfernt++;
                    continue;
                }
                if (kennung.Length > 0)
                {
                    melden?.Report(Sprache.T("{0}: ziehe «{1}» nach", ziel.Name, t.Titel));
                    if (await ziel.AendernAsync(kennung, t, abbruch))
                    {
                        ergebnis.Geaendert++;
                        continue;
                    }
                    // Removed at the target by hand: it is entered anew.
                }
                melden?.Report(Sprache.T("{0}: trage «{1}» ein", ziel.Name, t.Titel));
                var neu = await ziel.AnlegenAsync(t, abbruch);
                ziel.Kennung(t, neu);
                await speichern(t);
                ergebnis.Angelegt++;
            }
            catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // One appointment that fails does not stop the others.
                ergebnis.Vermerken(Sprache.T("«{0}» {1:dd.MM. HH:mm}", t.Titel, t.Beginn), ex.Message);
            }
        }
        return ergebnis;
    }

    /// <summary>
    /// Entfernt die abgelaufenen Termine beim Ziel. Was das Ziel nicht mehr hergibt (eine
    /// gelaufene Sendung), bleibt dort; in beiden Fällen vergisst der Termin die Kennung, damit
    /// er nicht bei jedem Aufräumen wieder ansteht.
    /// </summary>
    public static async Task<Abgleichergebnis> AufraeumenAsync(
        IEnumerable<Streamtermin> termine, DateTime jetzt, IZeitplanziel ziel,
        Func<Streamtermin, Task> speichern, CancellationToken abbruch = default)
    {
        var ergebnis = new Abgleichergebnis(ziel.Name);
        foreach (var t in termine.Where(t => t.Vorbei(jetzt) && ziel.Kennung(t).Length > 0).OrderBy(t => t.Beginn))
        {
            abbruch.ThrowIfCancellationRequested();
            try
            {
                if (await ziel.LoeschenAsync(ziel.Kennung(t), abbruch))
                    ergebnis.Entfernt++;
                else
                    ergebnis.Belassen++;
                ziel.Kennung(t, string.Empty);
                await speichern(t);
            }
            catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                ergebnis.Vermerken(Sprache.T("«{0}» {1:dd.MM. HH:mm}", t.Titel, t.Beginn), ex.Message);
            }
        }
        return ergebnis;
    }
}
