/*
 * Builds an OBS scene collection from an overlay design over a dedicated OBS connection, either as
 * a new collection, as a rebuild that empties an existing one, or by adding the design's scenes
 * into an existing collection. The single method runs in stages named in `phase`: checks and user
 * questions, reading templates from the currently loaded collection, switching or creating,
 * building each planned step, then post-processing such as style video sources, camera visibility,
 * microphone filters, locking, placeholder-scene removal, audio routing and opacity. A timeout in
 * any stage is reported with that stage's name, and any other exception is reported as a general
 * failure; both return false. On success it can save the design, updates `_sammlungAktiv` and
 * `_sammlungen`, and may switch OBS back to the collection the next scheduled broadcast needs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public partial class MainWindow
{
    /// <summary>
    /// Die Szenensammlung des Designs anlegen. Zuerst geprüft, ob OBS es
    /// überhaupt kann; dann wird gefragt und am Ende geschaltet.
    /// <para>Mit <paramref name="dazu"/> wird KEINE neue Sammlung angelegt,
    /// sondern das Design in die Sammlung «<paramref name="name"/>»
    /// hinzugefügt — als Szenen, mit ihren Quellen.</para>
    /// </summary>
    private async Task<bool> SammlungBauenAsync(Overlaydesign design, string name, bool dazu = false, bool speichern = true)
    {
        // The readiness check comes first because `befund` also supplies the address and password
        // for the connection below. If it is not ready, its advice text is shown and nothing in
        // OBS is touched.
        var befund = Obserkennung.Erkennen();
        if (!befund.Bereit) { Melden(befund.Rat); return false; }
        // Without a running OBS process the method returns before any connection attempt.
        if (!Obserkennung.Laeuft())
        {
            Melden("OBS läuft nicht — eine Szenensammlung lässt sich nur im laufenden OBS anlegen.");
            return false;
        }

        // `phase` holds the current stage. The timeout catch at the end translates it and puts it
        // into its message, so it must be updated before each stage that gets its own token.
        var phase = "Verbinden und Lesen";
        try
        {
            // Die eigene Verbindung — hier sind mehrere Schreibvorgänge hinter-
            // einander nötig.
            await using var obs = new ObsVerbindung(befund.Adresse, befund.KennwortNoetig ? befund.Kennwort : string.Empty);
            // One 60-second budget covers connecting, the status queries, the collection list and
            // all template reading. The timer keeps running while the message boxes below are
            // open, so time the user spends answering counts against it.
            using var lesen = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await obs.VerbindenAsync(lesen.Token);
            // An active stream or recording ends the method before any question is asked. Because
            // of `||`, the recording state is only queried when the stream is not active.
            if ((await obs.StreamStandAsync(lesen.Token)).Aktiv || (await obs.AufnahmeStandAsync(lesen.Token)).Aktiv)
            {
                Melden("Design gespeichert. Es läuft eine Sendung — in OBS wird jetzt nichts angelegt.");
                return false;
            }
            // `aktiv` is the collection loaded right now. It decides whether the add path must
            // switch, and it is named in later messages. `bestand` lists every existing collection
            // name.
            var (aktiv, bestand) = await obs.SzenensammlungenAsync(lesen.Token);
            // A case-insensitive match, so "Rennen" and "rennen" count as the same. On the non-add
            // paths this chooses between emptying an existing collection and creating a new one.
            // It also chooses the wording of the final message.
            var neuAufbauen = bestand.Any(s => s.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Gefragt wird nur beim Speichern, nicht beim Dazulegen.
            var fragen = !dazu && speichern;
            // Wohin OBS danach wieder soll. Leer = dort bleiben.
            string? zurueck = null;
            // The field is set only while confirmation dialogs may open. The finally clause below
            // resets it even when a question ends the method with false.
            _sammlungFragt = true;
            try
            {
            // Ein Neubau vor einer anstehenden Sendung wird erst bestätigt.
            if (fragen && neuAufbauen)
            {
                // A null result means no warning applies and no question is asked. Cancel is the
                // default button, so Enter or closing the box leaves OBS untouched.
                var gefaehrdung = NeubauGefaehrdetSendung(name);
                if (gefaehrdung != null
                 && MessageBox.Show(this, gefaehrdung + Sprache.T("\n\n«{0}» neu aufbauen lässt OBS die Sammlung wechseln, leeren und neu laden — bleibt OBS dabei hängen, fehlt es zur Sendung.\n\nTrotzdem jetzt neu aufbauen?", name),
                       Sprache.T("Sendung steht an"), MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                {
                    Melden(Sprache.T("Design gespeichert — «{0}» in OBS blieb unangetastet. Erstellen nach der Sendung.", name));
                    return false;
                }
            }
            // This second confirmation fires only when the design has not recorded this collection
            // as its own. That comparison is trimmed and ignores case, so a stored " Rennen " with
            // name "rennen" asks nothing. Both questions can appear one after the other for the
            // same rebuild.
            if (fragen && neuAufbauen && !string.Equals(design.Szenensammlung.Trim(), name, StringComparison.OrdinalIgnoreCase)
                && MessageBox.Show(this, Sprache.T("Die Szenensammlung «{0}» gibt es in OBS schon, und dieses Design hat sie bisher nicht angelegt.\n\nSpeichern LEERT sie (alle Szenen und Quellen) und baut sie aus dem Design neu auf.\n\nWirklich?", name),
                       Sprache.T("Szenensammlung neu aufbauen"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                Melden("Design gespeichert — die Sammlung in OBS blieb unangetastet.");
                return false;
            }
            // Braucht der nächste Termin eine andere Sammlung, wird gefragt
            // und nach dem Bau dorthin zurückgewechselt.
            if (fragen)
            {
                // `TerminVorDerTuer` yields the upcoming schedule entry or null. Null skips the
                // whole switch-back question.
                var naechster = TerminVorDerTuer();
                if (naechster != null)
                {
                    // `DesignFuer` may return null, which leaves `anTermin` null. The pattern on
                    // the next line then rejects it the same way as an empty name.
                    var anTermin = DesignFuer(naechster)?.Szenensammlung.Trim();
                    // The question comes only when the next entry needs a different, non-empty
                    // collection. If it needs this same collection, no switch back is required.
                    if (anTermin is { Length: > 0 } && !string.Equals(anTermin, name, StringComparison.OrdinalIgnoreCase))
                    {
                        // The start time includes the lead time `Vorlauf` and is shown as hours
                        // and minutes.
                        var ab = Sendeplan.Startzeit(naechster, Vorlauf);
                        // No is the default button. Anything but an explicit Yes keeps OBS on its
                        // current collection and returns false.
                        if (MessageBox.Show(this, Sprache.T("«{0}» geht um {1:HH:mm} auf Sendung und braucht «{2}».\n\n«{3}» jetzt anlegen, schaltet OBS dafür um. Danach wechselt die Sendezentrale zurück zu «{2}».\n\nTrotzdem jetzt?",
                                naechster.Titel, ab, anTermin, name),
                                Sprache.T("Sendung steht an"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                        {
                            Melden(Sprache.T("Design gespeichert — OBS bleibt bei «{0}» für «{1}». Erstellen nach der Sendung.", anTermin, naechster.Titel));
                            return false;
                        }
                        // The switch back is planned only if the target collection exists in OBS.
                        // Otherwise the user's consent leads to a build without returning.
                        if (bestand.Contains(anTermin, StringComparer.OrdinalIgnoreCase))
                            zurueck = anTermin;
                    }
                }
            }
            }
            finally { _sammlungFragt = false; }
            // Während der Fragen kann inzwischen eine Sendung angelaufen sein.
            if (speichern && (_ablaufLaeuft || _vorbereitungLaeuft || _sendung != null))
            {
                Melden(Sprache.T("Design gespeichert — inzwischen läuft eine Sendung, «{0}» in OBS blieb unangetastet.", name));
                return false;
            }
            // These inputs belong to the collection that is loaded before the switch. The plan can
            // name them as templates to copy from.
            var eingaenge = await obs.EingaengeAsync(lesen.Token);
            // The plan provides the scene list, the ordered build steps, the template names and
            // the list of missing points reported at the end.
            var plan = Sammlungsbau.Planen(name, _einstellungen, design, eingaenge);
            // Vorlagen der vorhandenen Eingänge: Art, Einstellungen, Lage,
            // Filter und Ton.
            var vorlagen = new Dictionary<string, (string Art, JsonElement Einstellungen, JsonElement? Lage, IReadOnlyList<ObsVerbindung.Quellfilter> Filter, Tonvorlage Ton)>(StringComparer.OrdinalIgnoreCase);
            // These are the scenes of the old collection, searched below for a source's position.
            var (_, alteSzenen) = await obs.SzenenAsync(lesen.Token);

            // Only Abschauen steps whose origin is a planned template are read. When several steps
            // share an origin, the `ContainsKey` check reads it only once.
            foreach (var schritt in plan.Schritte.Where(s => plan.Vorlagen.Contains(s.Herkunft, StringComparer.OrdinalIgnoreCase) && s.Art == Bauart.Abschauen))
                if (!vorlagen.ContainsKey(schritt.Herkunft))
                {
                    // `lage` stays null if no old scene contains the source. The build then
                    // reports that the source comes in at full size. The order of `alteSzenen`
                    // decides which scene supplies the position.
                    JsonElement? lage = null;
                    // Die erste Szene, in der die Quelle liegt, gibt die Lage.
                    foreach (var s in alteSzenen) { lage = await obs.QuellenlageAsync(s.Name, schritt.Herkunft, lesen.Token); if (lage != null) break; }
                    // Kind, settings, filters and audio template must be read now, before the
                    // switch below. A scene collection in OBS carries its own inputs.
                    vorlagen[schritt.Herkunft] = (await obs.EingangsartAsync(schritt.Herkunft, lesen.Token),
                        await obs.EingangseinstellungenAsync(schritt.Herkunft, lesen.Token),
                        lage, await obs.FilterAsync(schritt.Herkunft, lesen.Token),
                        await TonvorlageLesenAsync(obs, schritt.Herkunft, lesen.Token));
                }
            // The plan preview goes to the log before anything in OBS changes.
            RegieMelden(Sammlungsbau.Vorschau(plan));

            phase = "Wechsel";
            // A separate 120-second budget covers only the switch, creation or emptying.
            using var wechsel = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            // Dialoge, die OBS beim Wechsel öffnet, werden nebenher bestätigt.
            ObsDialog.BestaetigenAsync(TimeSpan.FromSeconds(5), wechsel.Token);
            // There are three paths. The add path only switches, and only if the collection is not
            // already active. A rebuild switches and empties. Otherwise a new collection is
            // created.
            if (dazu)
            {
                if (!string.Equals(aktiv, name, StringComparison.OrdinalIgnoreCase))
                {
                    await obs.SammlungWechselnAsync(name, wechsel.Token);
                    // `NachWechselBereitAsync` follows every switch or creation before the next
                    // request is sent to the new collection.
                    await NachWechselBereitAsync(obs, name, wechsel.Token);
                }
                RegieMelden(Sprache.T("=== «{0}» dazu in «{1}» ===", design.Name, name));
            }
            else if (neuAufbauen)
            {
                Melden(Sprache.T("Baue «{0}» neu auf …", name));
                RegieMelden(Sprache.T("=== Szenensammlung «{0}» leeren und neu aufbauen ===", name));
                await obs.SammlungWechselnAsync(name, wechsel.Token);
                await NachWechselBereitAsync(obs, name, wechsel.Token);
                // Eine Hilfsszene, damit sich die übrigen entfernen lassen ...
                await obs.SzeneAnlegenAsync("Sendezentrale baut um", wechsel.Token);
                // ... jetzt gehen die übrigen.
                var (_, jetzt) = await obs.SzenenAsync(wechsel.Token);
                foreach (var szene in jetzt.Where(s => !s.Name.Equals("Sendezentrale baut um", StringComparison.OrdinalIgnoreCase)))
                    await obs.SzeneEntfernenAsync(szene.Name, wechsel.Token);
                // Quellen, die OBS in KEINER Szene mehr führt, leben trotzdem
                // weiter. Szenen löschen räumt sie nicht auf.
                var kameraWeg = false;
                // Inputs are listed only after the scenes are gone, and every remaining input is
                // removed. `kameraWeg` becomes true if any removed input has the kind dshow_input.
                foreach (var (eingang, art) in await obs.EingaengeAsync(wechsel.Token))
                {
                    await obs.EingangEntfernenAsync(eingang, wechsel.Token);
                    kameraWeg |= string.Equals(art, "dshow_input", StringComparison.OrdinalIgnoreCase);
                }
                RegieMelden(Sprache.T("«{0}» geleert: {1} Szenen und ihre Quellen entfernt.", name, jetzt.Count));
                // Nach dem Entfernen einer Kamera kurz warten, bis das Gerät frei ist.
                if (kameraWeg)
                    await Task.Delay(TimeSpan.FromSeconds(3), wechsel.Token);
            }
            else
            {
                Melden(Sprache.T("Lege «{0}» an …", name));
                RegieMelden(Sprache.T("=== Szenensammlung «{0}» anlegen ===", name));
                // A new collection starts with OBS's default scene. The cleanup near the end
                // removes it unless the plan uses that name.
                await obs.SammlungAnlegenAsync(name, wechsel.Token);
                await NachWechselBereitAsync(obs, name, wechsel.Token);
            }

            phase = "Bau";
            // Szenen und Quellen anlegen. Ein Fehler an einer Quelle wird
            // gemeldet und hält den Bau nicht auf.
            using var bau = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // All scenes are created before any step, so a step can place a source into any
            // planned scene.
            foreach (var szene in plan.Szenen)
                await obs.SzeneAnlegenAsync(szene, bau.Token);
            // The canvas size is read once and used for overlay, game, video and image placement.
            // It is written into the design only when both values are positive, so a zero reply
            // keeps the stored size.
            var (breite, hoehe) = await obs.LeinwandAsync(bau.Token);
            if (breite > 0 && hoehe > 0) { design.Hintergrund.LeinwandBreite = breite; design.Hintergrund.LeinwandHoehe = hoehe; }

            // `gebaut` counts finished steps and is reported as the number of sources. Skipped
            // steps (no template, missing video file, overlay server down, no video element) do
            // not count.
            int gebaut = 0;
            // `HashSet.Add` returns true only for the first occurrence of a source name. A source
            // used in several scenes therefore gets its settings, device, filters and audio only
            // once; later occurrences reuse the existing input.
            var eingerichtet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var schritt in plan.Schritte)
            {
                // Each step has its own try. Any failure except cancellation is logged and the
                // next step runs. Cancellation is rethrown so the outer catch reports the stage
                // "Bau".
                try
                {
                    switch (schritt.Art)
                    {
                        case Bauart.Abschauen:
                            // Without a template the step is skipped silently. This happens when
                            // its origin was not among the plan's templates.
                            if (!vorlagen.TryGetValue(schritt.Herkunft, out var vorlage)) break;
                            var erster = eingerichtet.Add(schritt.Quelle);
                            // Settings are passed only on the first occurrence. Later occurrences
                            // pass null and only add the existing input to another scene.
                            await obs.EingangAnlegenAsync(schritt.Szene, schritt.Quelle, vorlage.Art, erster ? vorlage.Einstellungen : null, bau.Token);
                            // Beim ersten Anlegen eines Toneingangs das Gerät sicherstellen.
                            if (erster && vorlage.Art.StartsWith("wasapi", StringComparison.OrdinalIgnoreCase))
                                try
                                {
                                    // `derVermerke` is null when no device name is stored for this
                                    // source.
                                    _einstellungen.Tongeraete.TryGetValue(schritt.Quelle, out var derVermerke);
                                    var geraet = await obs.TongeraetSicherstellenAsync(schritt.Quelle, derVermerke, bau.Token, Windowston.Gewaehlt(_einstellungen, schritt.Quelle));
                                    if (geraet.Grund.Length > 0) RegieMelden(geraet.Grund);
                                    // Ein eindeutig gefundenes Gerät wird für den nächsten Bau gemerkt.
                                    if (geraet.Eindeutig && geraet.Name.Length > 0 && !string.Equals(derVermerke, geraet.Name, StringComparison.OrdinalIgnoreCase))
                                    { _einstellungen.Tongeraete[schritt.Quelle] = geraet.Name; EinstellungenSpeicher.Speichern(_einstellungen); }
                                }
                                catch (Exception ex) when (ex is not OperationCanceledException)
                                { RegieMelden(Sprache.T("Gerät von «{0}» prüfen: {1}", schritt.Quelle, ex.Message)); }
                            // Eine Kamera bekommt beim ersten Anlegen ihr Gerät eingerichtet.
                            if (erster && vorlage.Art.Equals("dshow_input", StringComparison.OrdinalIgnoreCase))
                                try { await KamerageraetEinrichtenAsync(obs, design, schritt.Quelle, bau.Token); }
                                catch (Exception ex) when (ex is not OperationCanceledException)
                                { RegieMelden(Sprache.T("Kamera von «{0}» prüfen: {1}", schritt.Quelle, ex.Message)); }
                            // Filter und Toneinstellungen der Vorlage nur beim ersten Anlegen übernehmen.
                            if (erster)
                            {
                                // Each filter is added in its own try, so one failing filter does
                                // not stop the rest. The summary line still reports the full
                                // filter count.
                                foreach (var filter in vorlage.Filter)
                                    try { await obs.FilterAnlegenAsync(schritt.Quelle, filter, bau.Token); }
                                    catch (Exception ex) when (ex is not OperationCanceledException)
                                    { RegieMelden(Sprache.T("Filter «{0}» an «{1}»: {2}", filter.Name, schritt.Quelle, ex.Message)); }
                                if (vorlage.Filter.Count > 0)
                                    RegieMelden(Sprache.T("«{0}»: {1} Filter übernommen ({2}).", schritt.Quelle, vorlage.Filter.Count, string.Join(", ", vorlage.Filter.Select(f => f.Name))));
                                // This call is not wrapped in its own try. An exception here goes
                                // to the step's catch, and the step is then not counted.
                                await TonvorlageSetzenAsync(obs, schritt.Quelle, vorlage.Ton, bau.Token);
                            }
                            // The main camera is the source named by the trimmed `KameraQuelle`
                            // setting, compared case-insensitively.
                            var kameraQ = string.Equals(schritt.Quelle, _einstellungen.KameraQuelle.Trim(), StringComparison.OrdinalIgnoreCase);

                            // Weitere Kameras des Designs legen sich an ihr Kamera-Element.
                            if (!kameraQ && Szenenauskunft.Kameraquellen(design, _einstellungen.KameraQuelle).Contains(schritt.Quelle, StringComparer.OrdinalIgnoreCase))
                            {
                                var (lageK, bildK) = await KameraLegenAsync(obs, design, schritt.Szene, schritt.Quelle, bau.Token);
                                // Both percentages come from `AlsProzent(4)` and are printed
                                // without decimals. The image settings are appended only when they
                                // differ from the default setting.
                                RegieMelden(Sprache.T("«{0}» in «{1}»: an die Lage ihres Kamera-Elements ({2:0} % / {3:0} %)", schritt.Quelle, schritt.Szene, lageK.AlsProzent(4).Item1, lageK.AlsProzent(4).Item2) + (bildK.IstGrundstellung ? "." : ", " + bildK.Text + "."));
                                gebaut++;
                            }
                            else
                            {
                                // A positive `kamProz` is shown as a percentage. Zero or less
                                // names the camera frame's size instead.
                                var kamProz  = design.Hintergrund.KameraProzent;
                                if (kameraQ)
                                {
                                    // Die Hauptkamera legt sich an die Lage aus dem Overlay.
                                    var (lageK, bildK) = await KameraLegenAsync(obs, design, schritt.Szene, schritt.Quelle, bau.Token);
                                    RegieMelden(Sprache.T("«{0}»: {1}, Lage aus dem Overlay ({2:0} % / {3:0} %)", schritt.Quelle, kamProz > 0 ? kamProz + " %" : Sprache.T("Grösse des Kamerarahmens"), lageK.AlsProzent(4).Item1, lageK.AlsProzent(4).Item2) + (bildK.IstGrundstellung ? "." : ", " + bildK.Text + "."));
                                }
                                else if (vorlage.Lage is { } lage)
                                {
                                    // Sonst die Lage aus der bisherigen Sammlung.
                                    await obs.QuelleLegenAsync(schritt.Szene, schritt.Quelle, lage, bau.Token);
                                    // `aktiv` still names the collection active before the switch,
                                    // which is where the position came from.
                                    RegieMelden(Sprache.T("«{0}»: Grösse und Lage aus «{1}» übernommen.", schritt.Quelle, aktiv));
                                }
                                else
                                    RegieMelden(Sprache.T("«{0}»: keine Lage gefunden — sie kommt in voller Grösse und muss zurechtgerückt werden.", schritt.Quelle)
                                        + (kameraQ ? Sprache.T(" Tipp: Design → Overlay → «Kamera in OBS %».") : string.Empty));
                                // The step is counted even when no position was found and the
                                // source sits at full size.
                                gebaut++;
                            }

                            break;

                        // For device steps, `Herkunft` holds the OBS input kind rather than a
                        // template name. "dshow_input" marks a camera.
                        case Bauart.Geraet:
                            // The input is added before the duplicate check, so repeated
                            // occurrences also put the source into their own scene.
                            await obs.EingangAnlegenAsync(schritt.Szene, schritt.Quelle, schritt.Herkunft, null, bau.Token);
                            _einstellungen.Tongeraete.TryGetValue(schritt.Quelle, out var tongerät);
                            var kameraplatz = schritt.Herkunft == "dshow_input";
                            // On a repeated occurrence, a camera is only placed again in this
                            // scene. Device selection and setup are skipped.
                            if (!eingerichtet.Add(schritt.Quelle))
                            {
                                if (kameraplatz) await KameraLegenAsync(obs, design, schritt.Szene, schritt.Quelle, bau.Token);
                                RegieMelden(Sprache.T("«{0}» auch in «{1}».", schritt.Quelle, schritt.Szene));
                                gebaut++;
                                break;
                            }
                            try
                            {
                                // A camera gets its device through `KamerageraetWaehlenAsync`,
                                // which receives the `Tongeraete` entry and the `Kamerageraete`
                                // entry. Other sources go through `TongeraetSicherstellenAsync`
                                // with the Windows audio selection.
                                var geraet = kameraplatz
                                    ? await obs.KamerageraetWaehlenAsync(schritt.Quelle, tongerät, bau.Token, _einstellungen.Kamerageraete.GetValueOrDefault(schritt.Quelle))
                                    : await obs.TongeraetSicherstellenAsync(schritt.Quelle, tongerät, bau.Token, Windowston.Gewaehlt(_einstellungen, schritt.Quelle));
                                // The message names the found device. Failing that, it notes the
                                // Windows default when the identifier is "default", or ends with a
                                // period. The reason is appended only when the match was not
                                // unique.
                                RegieMelden(Sprache.T("«{0}» neu angelegt in «{1}»", schritt.Quelle, schritt.Szene)
                                    + (geraet.Name.Length > 0 ? Sprache.T(" — Gerät «{0}».", geraet.Name)
                                       : geraet.Kennung == "default" ? Sprache.T(" — Windows-Standardgerät.") : ".")
                                    + (geraet.Grund.Length > 0 && !geraet.Eindeutig ? " " + geraet.Grund : string.Empty));
                                // Ein eindeutig gefundenes Gerät wird für den nächsten Bau gemerkt.
                                if (geraet.Eindeutig && geraet.Name.Length > 0 && !string.Equals(tongerät, geraet.Name, StringComparison.OrdinalIgnoreCase))
                                { _einstellungen.Tongeraete[schritt.Quelle] = geraet.Name; EinstellungenSpeicher.Speichern(_einstellungen); }
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            { RegieMelden(Sprache.T("Gerät von «{0}» wählen: {1}", schritt.Quelle, ex.Message)); }
                            // A setup failure is only logged, and the camera is still placed in
                            // the scene afterwards.
                            if (kameraplatz)
                            {
                                try { await KamerageraetEinrichtenAsync(obs, design, schritt.Quelle, bau.Token); }
                                catch (Exception ex) when (ex is not OperationCanceledException)
                                { RegieMelden(Sprache.T("Auflösung von «{0}»: {1}", schritt.Quelle, ex.Message)); }
                                await KameraLegenAsync(obs, design, schritt.Szene, schritt.Quelle, bau.Token);
                            }
                            gebaut++;
                            break;

                        case Bauart.Overlay:
                            // The overlay server is started on demand. If it still is not
                            // available, the step is skipped, not counted, and reported.
                            if (_overlayServer is null && !OverlayServerSicherstellen())
                            {
                                RegieMelden(Sprache.T("«{0}» in «{1}»: Der Overlay-Server läuft nicht — die Browserquelle wurde NICHT angelegt. Schritt «01 Design» öffnen, dann erneut ergänzen.", schritt.Quelle, schritt.Szene));
                                break;
                            }
                            // The URL comes from the running server for this design, sized to the
                            // canvas read earlier.
                            await obs.BrowserQuelleSetzenAsync(schritt.Szene, schritt.Quelle, _overlayServer!.OverlayUrl(design), breite, hoehe, bau.Token);
                            RegieMelden(Sprache.T("Overlay «{0}» in «{1}» eingehängt.", design.Name, schritt.Szene));
                            gebaut++;
                            break;

                        case Bauart.Spiel:
                            // Ein eigenes Bildelement geht vor, sonst das Spiel-Element der Szene.
                            var bildEl = Bildquellen.ZurQuelle(design, schritt.Quelle);
                            var spielEl = bildEl ?? Szenenauskunft.SpielElement(design, schritt.Szene);
                            // Without any element, fitting falls back to the design's
                            // `SpielFuellen` default.
                            var fuellt = spielEl is null ? design.Hintergrund.SpielFuellen : Einpassart.FuelltFeld(design, spielEl);
                            // Ausrichtung des Elements in seinem Rahmen.
                            var anker  = spielEl is null ? 0 : Einpassart.Boundsausrichtung(spielEl);
                            var art    = bildEl is null ? design.Hintergrund.Spielquellenart : Bildquellen.Art(bildEl);
                            // The window is left empty when the image element takes its window
                            // from the schedule entry.
                            var fenster = bildEl is null ? design.Hintergrund.Spielfenster : Bildquellen.VomTermin(bildEl) ? string.Empty : bildEl.Fenster;
                            await obs.SpielQuelleSetzenAsync(schritt.Szene, schritt.Quelle, art, fenster,
                                bildEl is null ? design.Hintergrund.SpieltonMit : Bildquellen.TonMit(bildEl), breite, hoehe, bau.Token, fuellt, bildEl?.Bildschirm ?? string.Empty);
                            // Bei einer Bildschirmaufnahme den Bildschirm mit OBS abgleichen.
                            if (bildEl is not null && art == "monitor_capture")
                                await BildschirmInObsAbgleichenAsync(obs, bildEl, schritt.Quelle, bau.Token);
                            var kennung = Szenenauskunft.Kennung(design, schritt.Szene);
                            // Image elements other than the main one get their own rectangle and
                            // end the step here. The main element, or none, continues to the game
                            // area.
                            if (bildEl is not null && bildEl != Bildquellen.Haupt(design))
                            {
                                // Ein weiteres Bildelement liegt in seinem eigenen Rechteck.
                                var (zx, zy, zb, zh) = Videoelemente.Rechteck(design, bildEl, kennung, breite, hoehe);
                                await obs.QuelleInRechteckAsync(schritt.Szene, schritt.Quelle, zx, zy, zb, zh, bau.Token, fuellt, anker);
                                RegieMelden(Sprache.T("«{0}» in «{1}»: {2} — {3:0}×{4:0} bei {5:0}/{6:0}.", schritt.Quelle, schritt.Szene,
                                    Bildquellen.Beschreibung(bildEl), zb, zh, zx, zy));
                                gebaut++;
                                break;
                            }
                            // Die Spiel-Fläche kommt aus dem Layout oder, ohne Layouts, aus dem Design.
                            Rechteck? zone = null;
                            // With layouts, the area comes from the layout for this scene's
                            // identifier. Without them, it comes from the design's game zone. If
                            // both yield nothing, the source stays where `SpielQuelleSetzenAsync`
                            // put it, and the step is still counted.
                            if (design.Layouts.Count > 0)
                                zone = Layoutrechner.Spielrechteck(design, kennung);
                            else if (Sammlungsbau.Spielzone(design) is { } flaeche)
                                zone = new Rechteck(flaeche.X, flaeche.Y, flaeche.Breite, flaeche.Hoehe);
                            if (zone is { } feld)
                            {
                                // `AufLeinwand` converts the area to canvas pixels for the current
                                // canvas size.
                                var (x, y, b, h) = feld.AufLeinwand(breite, hoehe);
                                await obs.QuelleInRechteckAsync(schritt.Szene, schritt.Quelle, x, y, b, h, bau.Token, fuellt, anker);
                                RegieMelden(Sprache.T("«{0}» in «{1}»: Spiel-Fläche {2} — {3:0}×{4:0} bei {5:0}/{6:0} auf der Leinwand.", schritt.Quelle, schritt.Szene, feld, b, h, x, y));
                            }
                            // Without an element, the fitting is described from `fuellt`. With an
                            // element, `Einpassart.Text` describes it.
                            RegieMelden($"«{schritt.Quelle}»: {(spielEl is null ? (fuellt ? Sprache.T("füllt") : Sprache.T("ganz gezeigt")) : Einpassart.Text(design, spielEl))}.");
                            gebaut++;
                            break;

                        case Bauart.Programmton:
                            // A window setting that is empty after trimming falls back to the
                            // fixed default window string.
                            await obs.ProgrammtonQuelleSetzenAsync(schritt.Szene, schritt.Quelle, design.Hintergrund.Discordfenster.Trim().Length > 0 ? design.Hintergrund.Discordfenster : "Discord:Chrome_WidgetWin_1:Discord.exe", bau.Token);
                            RegieMelden(Sprache.T("«{0}»: Discord-Ton — OBS nimmt den Ton von Discord.exe, egal in welchem Kanal.", schritt.Quelle));
                            gebaut++;
                            break;

                        case Bauart.TeamCoach:
                            // Eine kleine Browserquelle nur für den Ton.
                            await obs.BrowserQuelleSetzenAsync(schritt.Szene, schritt.Quelle, "http://localhost:8397/stimme.html", 1, 1, bau.Token, true, false);
                            RegieMelden(Sprache.T("«{0}» in «{1}»: TeamCoach-Ton — die Stimme aus SimDash, eigener Regler im Mischer.", schritt.Quelle, schritt.Szene));
                            gebaut++;
                            break;

                        case Bauart.Video:
                            // If no video element matches the source, the step is skipped silently
                            // and not counted.
                            var video = Videoelemente.ZurQuelle(design, schritt.Quelle);
                            if (video is null) break;
                            // The trimmed path is checked before any input is created. A missing
                            // file is logged, and the step is not counted.
                            if (!File.Exists(video.Datei.Trim()))
                            {
                                RegieMelden(Sprache.T("«{0}» in «{1}»: Die Datei fehlt — {2}", schritt.Quelle, schritt.Szene, video.Datei.Trim()));
                                break;
                            }
                            await obs.VideoQuelleSetzenAsync(schritt.Szene, schritt.Quelle, video, bau.Token);
                            // The rectangle uses this scene's identifier and the canvas size.
                            // Fitting and alignment come from the video element itself.
                            var (vx, vy, vb, vh) = Videoelemente.Rechteck(design, video, Szenenauskunft.Kennung(design, schritt.Szene), breite, hoehe);
                            await obs.QuelleInRechteckAsync(schritt.Szene, schritt.Quelle, vx, vy, vb, vh, bau.Token, Einpassart.FuelltFeld(design, video), Einpassart.Boundsausrichtung(video));
                            RegieMelden(Sprache.T("«{0}» in «{1}»: {2} — {3:0}×{4:0} bei {5:0}/{6:0}.", schritt.Quelle, schritt.Szene, Videoelemente.Beschreibung(video), vb, vh, vx, vy));
                            gebaut++;
                            break;

                        case Bauart.Bild:
                            // The image source is created with an empty file path. It is added to
                            // the scene only if it is not already there, then stretched to the
                            // canvas.
                            await obs.BildQuelleSetzenAsync(schritt.Szene, schritt.Quelle, string.Empty, bau.Token);
                            // Die Bildquelle nur einmal in die Szene legen.
                            if (!await obs.QuelleLiegtInAsync(schritt.Szene, schritt.Quelle, bau.Token))
                                await obs.QuelleInSzeneLegenAsync(schritt.Szene, schritt.Quelle, bau.Token);
                            await obs.QuelleAufLeinwandAsync(schritt.Szene, schritt.Quelle, breite, hoehe, bau.Token);
                            gebaut++;
                            break;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    RegieMelden(Sprache.T("«{0}» in «{1}» konnte nicht angelegt werden: {2}", schritt.Quelle, schritt.Szene, ex.Message));
                }
            }

            // Die Videoquellen der Stile in die neue Sammlung bauen; dafür
            // gilt kurz diese Verbindung.
            int videos = 0;
            // This runs only when styles exist. `_obs` briefly points at this connection, because
            // the style methods take no connection argument. The finally clause restores the
            // previous value even on failure.
            if (AlleStile.Count > 0)
            {
                var unterSammlung = _obs;
                _obs = obs;
                try
                {
                    // `CancellationToken.None` means the build timeout does not limit this. The
                    // catch below logs every exception, cancellation included, without ending the
                    // build.
                    videos = await VideoquellenBauenAsync(design, CancellationToken.None);
                    // Danach die Quellen des aktuellen Stils sichtbar schalten.
                    var stil = await AktuellerStilAnObsAsync();
                    await VideoquellenSchaltenAsync(stil, CancellationToken.None);
                    RegieMelden(Sprache.T("Sichtbar sind die Quellen von «{0}» — das kommt vom Termin, nicht vom Design. Ein anderer Stil im Stream: Schritt «02 Plan» → Termin → Stil.", stil.Name));
                }
                catch (Exception ex)
                { RegieMelden(Sprache.T("Videoquellen: {0}", ex.Message)); }
                finally { _obs = unterSammlung; }
            }

            // Die Kamera nur in den Szenen sichtbar schalten, in denen das
            // Design sie zeigt.
            var kameraquelle = _einstellungen.KameraQuelle.Trim();
            if (kameraquelle is { Length: > 0 })
            {
                try
                {
                    // The camera format is read from OBS, and the resulting text is logged only if
                    // it is non-empty.
                    var format = await KameraAusObsUebernehmenAsync(obs, design, kameraquelle, bau.Token);
                    if (!string.IsNullOrEmpty(format)) RegieMelden(format);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { RegieMelden(Sprache.T("Kameraformat lesen: {0}", ex.Message)); }
                // `kameraI` only chooses among the three final messages below.
                var kameraI = design.KameraImBild;
                var hierAn = new List<string>();
                // Every plan step for the main camera is visited. If the camera is not found in a
                // scene, that scene is skipped. Visibility per scene comes from
                // `Szenenauskunft.KameraIn`.
                foreach (var cam in plan.Schritte.Where(s => string.Equals(s.Quelle, kameraquelle, StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        var eintrag = (await obs.QuellenAsync(cam.Szene, bau.Token)).FirstOrDefault(x => string.Equals(x.Name, kameraquelle, StringComparison.OrdinalIgnoreCase));
                        if (eintrag is null) continue;
                        var hier = Szenenauskunft.KameraIn(design, cam.Szene, kameraquelle, _einstellungen.KameraQuelle);
                        await obs.QuelleSichtbarAsync(cam.Szene, eintrag.Kennung, hier, bau.Token);
                        if (hier) hierAn.Add(cam.Szene);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    { RegieMelden(Sprache.T("Kamera sichtbar schalten in «{0}»: {1}", cam.Szene, ex.Message)); }
                }
                // The first message applies when the design does not show the camera at all. The
                // second applies when it is shown but visible in no scene. The third lists the
                // scenes where it is visible.
                RegieMelden(!kameraI
                    ? Sprache.T("«{0}»: angelegt, aber AUSgeschaltet — im Design liegt die Kamera nicht in dieser Szene (Design → Elemente → Kamera → «In Szenen»). In OBS genügt ein Klick aufs Auge.", kameraquelle)
                    : hierAn.Count == 0
                        ? Sprache.T("«{0}»: angelegt, in keiner Szene sichtbar — der Kameraplatz hat im Design keine Karte.", kameraquelle)
                        : Sprache.T("«{0}»: sichtbar in {1} — nach den Karten des Kameraplatzes im Design.", kameraquelle, string.Join(", ", hierAn)));
            }
            // Rausch-Gate und Rauschunterdrückung am Mikrofon sicherstellen.
            var mikro = _einstellungen.MikrofonQuelle.Trim();
            if (mikro is { Length: > 0 })
            {
                try
                {
                    // The result lists the filters that were newly created. An empty list means
                    // both filters already existed and were left as they were.
                    var angelegt = await obs.MikrofonfilterSicherstellenAsync(mikro, bau.Token);
                    if (angelegt.Count > 0) RegieMelden(Sprache.T("«{0}»: {1} angelegt (Gate −32 dB zu, −29 dB auf, 25/200/150 ms; Rauschunterdrückung RNNoise).", mikro, string.Join(Sprache.T(" und "), angelegt)));
                    else RegieMelden(Sprache.T("«{0}»: Rausch-Gate und Rauschunterdrückung waren schon da — unangetastet.", mikro));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { RegieMelden(Sprache.T("Filter an «{0}»: {1}", mikro, ex.Message)); }
            }
            // Die Overlay-Fläche wird gesperrt, damit ein Klick in die
            // Vorschau das Spiel trifft.
            var overlayname = design.Hintergrund.OverlayquelleWirksam;
            foreach (var schritt in plan.Schritte)
            {
                // Overlay steps and the source matching the overlay name are locked. Every other
                // source is explicitly unlocked. Failures are ignored silently.
                var aus = schritt.Art == Bauart.Overlay
                    || string.Equals(schritt.Quelle, overlayname, StringComparison.OrdinalIgnoreCase);
                try { await obs.QuelleSperrenAsync(schritt.Szene, schritt.Quelle, aus, bau.Token); }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
            // This message is logged whether or not the lock requests succeeded.
            RegieMelden(Sprache.T("«{0}» ist in OBS gesperrt — so trifft ein Klick in die Vorschau das Spiel und nicht die Overlay-Fläche. Das Schloss in der Quellenliste hebt es auf.", overlayname));
            // Die Grundszene einer neuen Sammlung und die Hilfsszene vom
            // Neuaufbau entfernen, sofern der Plan sie nicht selbst braucht.
            foreach (var alt in new[] { "Szene", "Sendezentrale baut um" })
                if (!plan.Szenen.Contains(alt, StringComparer.OrdinalIgnoreCase))
                {
                    try { await obs.SzeneEntfernenAsync(alt, bau.Token); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    { RegieMelden(Sprache.T("Die leere Szene «{0}» blieb stehen: {1}", alt, ex.Message)); }
                }
            // Audio routing for the design is set on this connection, within the build budget.
            await TonwegSetzenAsync(obs, design, bau.Token);
            // Die Deckkraft der eingeschalteten Kamera-Elemente übernehmen.
            foreach (var kamera in design.Elemente.Where(x => x.Typ == "kamera" && x.An).GroupBy(x => x.Quelle.Trim().Length > 0 ? x.Quelle.Trim() : _einstellungen.KameraQuelle.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Key.Length > 0))
                try { await obs.DeckkraftSetzenAsync(kamera.Key, kamera.First().Deckkraft, bau.Token); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { RegieMelden(Sprache.T("Deckkraft von «{0}»: {1}", kamera.Key, ex.Message)); }

            // Only a saving build records the collection name in the design, takes over the dash
            // state and stores the design. A non-saving build still updates the active collection
            // below.
            if (speichern)
            {
                design.Szenensammlung = name;
                Designpruefung.DashstandUebernehmen(design, DashlayoutLesen, false);
                _overlayAblage.Speichern(design);
            }
            // The active collection and the selection list are updated before any switch back. A
            // new name is appended to `_sammlungen`.
            _sammlungAktiv = name;
            if (!_sammlungen.Contains(name, StringComparer.OrdinalIgnoreCase)) _sammlungen.Add(name);
            SammlungsauswahlFuellen();
            // Scenes are counted from the plan and sources from `gebaut`. The note that the
            // previous collection is unchanged appears whenever nothing was rebuilt, including the
            // add path.
            Melden(Sprache.T("«{0}» {1}: {2} Szenen, {3} Quellen, {4} Videoquellen. ", name, neuAufbauen ? Sprache.T("neu aufgebaut") : Sprache.T("angelegt"), plan.Szenen.Count, gebaut, videos)
                 + (plan.Fehlend.Count > 0 ? Sprache.T("{0} Punkt(e) fehlen noch — siehe Protokoll.", plan.Fehlend.Count) : Sprache.T("Vollständig."))
                 + (neuAufbauen
                    ? string.Empty
                    : Sprache.T(" Die vorherige Sammlung «{0}» ist unverändert.", aktiv)));
            foreach (var fehlt in plan.Fehlend)
                RegieMelden(Sprache.T("Fehlt noch: {0}", fehlt));
            // The switch back uses its own 120-second budget and the stage name "Rückwechsel". A
            // timeout here returns false even though the collection was already built.
            if (zurueck is not null)
            {
                phase = "Rückwechsel";
                using var rueck = new CancellationTokenSource(TimeSpan.FromSeconds(120));
                await obs.SammlungWechselnAsync(zurueck, rueck.Token);
                await NachWechselBereitAsync(obs, zurueck, rueck.Token);
                _sammlungAktiv = zurueck;
                SammlungsauswahlFuellen();
                RegieMelden(Sprache.T("OBS ist zurück bei «{0}» — für die anstehende Sendung.", zurueck));
            }
            // The design collections are checked last, after any switch back.
            await DesignSammlungenPruefenAsync();
            return true;
        }
        catch (OperationCanceledException)
        {
            // The stage name is translated with `Sprache.T`, so each value assigned to `phase` is
            // also a translation key. The same text goes to the log and the status line.
            var abbruch = Sprache.T("Die Szenensammlung «{0}» wurde nicht fertig: «{1}» dauerte zu lange und wurde abgebrochen. Hängt OBS (Fenster reagiert nicht), OBS schliessen und neu starten, dann noch einmal «Erstellen».", name, Sprache.T(phase));
            RegieMelden(abbruch);
            Melden(abbruch);
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure, such as a connection error, gives the same text in the log and
            // the status line and returns false.
            RegieMelden(Sprache.T("Die Szenensammlung liess sich nicht anlegen: {0}", ex.Message));
            Melden(Sprache.T("Die Szenensammlung liess sich nicht anlegen: {0}", ex.Message));
            return false;
        }
    }

}
