using System.Text;
using System.Text.Json;

namespace Sendezentrale.Streams;

public static partial class Streameinbettung
{
    /// <summary>Baut die einbettbare Skriptdatei aus den Termindaten und der Basisadresse.</summary>
    /// <remarks>
    /// Beim eigenen Webspace holt das Skript zusätzlich die <c>streams.json</c> neben seinem eigenen Pfad.
    /// Klappt das nicht, bleiben die mitgebrachten Termine stehen: Die Liste ist nie leer.
    /// </remarks>
    public static string BauenAusDaten(string daten, string basis)
    {
        // The script is assembled as text in a fixed order. The prologue declares the variables
        // that the body on line 30 reads, so those lines must come before the body. The closing
        // line must come after it.
        var a = new StringBuilder();
        // This banner tells anyone editing the published file that every publish replaces it
        // completely, so hand edits never survive.
        a.AppendLine("/* Stream-Termine zum Einbinden — erzeugt von der Sendezentrale.");
        a.AppendLine("   Diese Datei wird bei jedem Veröffentlichen neu geschrieben; von Hand geänderte");
        a.AppendLine("   Stellen gehen dabei verloren. */");
        // Everything runs inside one immediately invoked function. Its variables and helpers stay
        // off the page's global scope, so several embedded copies or other page scripts cannot
        // collide by name.
        a.AppendLine("(function () {");
        // Strict mode applies only inside this function. Assigning to an undeclared name in the
        // body throws instead of silently creating a page-wide global.
        a.AppendLine("  'use strict';");
        // The bundled schedule is written as a script literal. The result of Skriptsicher must be
        // a valid expression, because the body reads it as "mitgebracht". It stays the data source
        // until a fresher streams.json replaces it, so an unreachable webspace still shows these
        // dates.
        a.Append("  var mitgebracht = ").Append(Skriptsicher(daten)).AppendLine(";");
        // The base address is serialized as a JSON string, so quotes and backslashes in it cannot
        // end the literal. At run time the script overwrites it with the directory of its own src
        // whenever that is known. Image paths, the streams.json fetch and season subscriptions are
        // all resolved by simple concatenation, so the value is expected to end with a slash.
        a.Append("  var basis = ").Append(JsonSerializer.Serialize(Basis(basis))).AppendLine(";");
        // The element name is passed to customElements.define, which rejects names without a
        // hyphen. The body only defines it when the name is not yet taken, so a second copy of the
        // script on the same page reuses the first definition.
        a.Append("  var ELEMENT = ").Append(JsonSerializer.Serialize(Element)).AppendLine(";");
        // This flag is always true in this builder. In the body it enables three things: deriving
        // the base from the script's own address, fetching streams.json next to it, and the
        // "Saison in meinen Kalender" link.
        a.AppendLine("  var EIGENER_WEBSPACE = true;");
        // The blank line keeps the prologue and the body visually apart in the published file. It
        // has no effect on behaviour.
        a.AppendLine();
        // The body is one raw literal passed through Zuschauertexte. Its quote, brace and
        // backslash sequences reach the browser exactly as written, so the regular expressions
        // such as /\\([\\;,nN])/ and the CSS escape "\\25BE" must be kept in their current form.
        a.Append(Zuschauertexte("""
              // ─── Kalender lesen (iCal, RFC 5545) ─────────────────────────────────────────────
              var TAG_MS = 86400000;
              var KUERZEL = { SU: 0, MO: 1, TU: 2, WE: 3, TH: 4, FR: 5, SA: 6 };

              // Gefaltete Zeilen (beginnen mit Leerzeichen oder Tab) wieder anhängen. Twitch schreibt nur LF, andere CRLF.
              function icsZeilen(text) {
                var roh = String(text || '').split(/\r\n|\n|\r/);
                var zeilen = [];
                for (var i = 0; i < roh.length; i++) {
                  var z = roh[i];
                  if ((z.charAt(0) === ' ' || z.charAt(0) === '\t') && zeilen.length > 0) zeilen[zeilen.length - 1] += z.substring(1);
                  else if (z.length > 0) zeilen.push(z);
                }
                return zeilen;
              }

              function icsText(wert) {
                return String(wert).replace(/\\([\\;,nN])/g, function (m, z) { return (z === 'n' || z === 'N') ? '\n' : z; });
              }

              function knapp(s) { return String(s || '').replace(/^\s+|\s+$/g, ''); }

              // «DTSTART;TZID=/Europe/Berlin:20261002T180000» → { name, param, wert }
              function icsZerlegen(zeile) {
                var inAnf = false, trenner = -1;
                for (var i = 0; i < zeile.length; i++) {
                  var c = zeile.charAt(i);
                  if (c === '"') inAnf = !inAnf;
                  else if (c === ':' && !inAnf) { trenner = i; break; }
                }
                if (trenner < 0) return null;
                var kopf = zeile.substring(0, trenner).split(';');
                var param = {};
                for (var j = 1; j < kopf.length; j++) {
                  var gl = kopf[j].indexOf('=');
                  if (gl > 0) param[kopf[j].substring(0, gl).toUpperCase()] = kopf[j].substring(gl + 1).replace(/^"|"$/g, '');
                }
                return { name: kopf[0].toUpperCase(), param: param, wert: zeile.substring(trenner + 1) };
              }

              // Wie weit die Wanduhr einer Zone zum Zeitpunkt ms von UTC abweicht (in ms); null = Zone unbekannt.
              var zonenFormate = {};
              function zonenVersatz(zone, ms) {
                try {
                  var f = zonenFormate[zone];
                  if (!f) {
                    f = new Intl.DateTimeFormat('en-US', { timeZone: zone, hour12: false, year: 'numeric', month: '2-digit',
                      day: '2-digit', hour: '2-digit', minute: '2-digit', second: '2-digit' });
                    zonenFormate[zone] = f;
                  }
                  var teile = f.formatToParts(new Date(ms));
                  var w = {};
                  for (var i = 0; i < teile.length; i++) w[teile[i].type] = parseInt(teile[i].value, 10);
                  var alsUtc = Date.UTC(w.year, w.month - 1, w.day, w.hour === 24 ? 0 : w.hour, w.minute, w.second);
                  return alsUtc - Math.floor(ms / 1000) * 1000;
                } catch (e) { return null; }
              }

              // Eine Wanduhrzeit in einer Zone → UTC-Millisekunden. Ohne bekannte Zone gilt die Uhr des Besuchers («schwebende» Zeit).
              function wandZeit(t, zone) {
                var gedacht = Date.UTC(t.j, t.m - 1, t.d, t.h, t.mi, t.s);
                if (zone === 'UTC') return gedacht;
                if (zone) {
                  var v1 = zonenVersatz(zone, gedacht);
                  if (v1 !== null) {
                    var ms = gedacht - v1;
                    var v2 = zonenVersatz(zone, ms);
                    return (v2 !== null && v2 !== v1) ? gedacht - v2 : ms;
                  }
                }
                return new Date(t.j, t.m - 1, t.d, t.h, t.mi, t.s).getTime();
              }

              function icsZeitpunkt(wert, param) {
                var m = /^(\d{4})(\d{2})(\d{2})(?:T(\d{2})(\d{2})(\d{2})?(Z)?)?$/.exec(knapp(wert));
                if (!m) return null;
                var t = { j: +m[1], m: +m[2], d: +m[3], h: +(m[4] || 0), mi: +(m[5] || 0), s: +(m[6] || 0) };
                // ⚠ Twitch schreibt die Zone mit führendem Schrägstrich: TZID=/Europe/Berlin.
                var zone = m[7] ? 'UTC' : (param && param.TZID ? param.TZID.replace(/^\//, '') : '');
                return { wand: t, zone: zone, ms: wandZeit(t, zone), ganzerTag: !m[4] };
              }

              function icsDauer(wert) {
                var m = /^([+-])?P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$/.exec(knapp(wert));
                if (!m) return null;
                var ms = ((+(m[2] || 0) * 7 + +(m[3] || 0)) * 24 * 3600 + +(m[4] || 0) * 3600 + +(m[5] || 0) * 60 + +(m[6] || 0)) * 1000;
                return m[1] === '-' ? -ms : ms;
              }

              function icsRegel(wert) {
                var r = { freq: '', tage: [], intervall: 1, bis: null, anzahl: 0 };
                var teile = String(wert).split(';');
                for (var i = 0; i < teile.length; i++) {
                  var kv = teile[i].split('=');
                  var k = (kv[0] || '').toUpperCase(), v = kv[1] || '';
                  if (k === 'FREQ') r.freq = v.toUpperCase();
                  else if (k === 'INTERVAL') r.intervall = parseInt(v, 10) > 0 ? parseInt(v, 10) : 1;
                  else if (k === 'COUNT') r.anzahl = parseInt(v, 10) > 0 ? parseInt(v, 10) : 0;
                  else if (k === 'UNTIL') { var u = icsZeitpunkt(v, null); r.bis = u ? u.ms : null; }
                  else if (k === 'BYDAY') {
                    var tage = v.split(',');
                    for (var t = 0; t < tage.length; t++) {
                      var kurz = tage[t].replace(/[^A-Za-z]/g, '').toUpperCase();
                      if (KUERZEL.hasOwnProperty(kurz)) r.tage.push(KUERZEL[kurz]);
                    }
                  }
                }
                return r;
              }

              // Den ganzen Kalender lesen: { name, ereignisse: [...] } — noch nicht ausgerollt.
              function icsLesen(text) {
                var zeilen = icsZeilen(text);
                var kalender = { name: '', ereignisse: [] };
                var e = null, tiefe = 0;
                for (var i = 0; i < zeilen.length; i++) {
                  var eig = icsZerlegen(zeilen[i]);
                  if (!eig) continue;
                  var wert = eig.wert.toUpperCase();
                  if (eig.name === 'BEGIN') {
                    if (wert === 'VEVENT' && !e) e = { uid: '', titel: '', spiel: '', beginn: null, ende: null, dauer: null,
                      regel: null, ausnahmen: [], abgesagt: false, ersetzt: null };
                    else if (e) tiefe++;
                    continue;
                  }
                  if (eig.name === 'END') {
                    if (e && tiefe > 0) { tiefe--; continue; }
                    if (e && wert === 'VEVENT') { if (e.beginn) kalender.ereignisse.push(e); e = null; }
                    continue;
                  }
                  if (!e) {
                    if (eig.name === 'X-WR-CALNAME' || (eig.name === 'NAME' && !kalender.name)) kalender.name = knapp(icsText(eig.wert));
                    continue;
                  }
                  if (tiefe > 0) continue;   // etwa eine Erinnerung (VALARM) im Termin
                  if (eig.name === 'UID') e.uid = eig.wert;
                  else if (eig.name === 'SUMMARY') e.titel = knapp(icsText(eig.wert));
                  else if (eig.name === 'CATEGORIES') e.spiel = knapp(icsText(eig.wert));   // bei Twitch: die Kategorie, meist das Spiel
                  else if (eig.name === 'DTSTART') e.beginn = icsZeitpunkt(eig.wert, eig.param);
                  else if (eig.name === 'DTEND') e.ende = icsZeitpunkt(eig.wert, eig.param);
                  else if (eig.name === 'DURATION') e.dauer = icsDauer(eig.wert);
                  else if (eig.name === 'RRULE') e.regel = icsRegel(eig.wert);
                  else if (eig.name === 'STATUS') e.abgesagt = wert === 'CANCELLED';
                  else if (eig.name === 'RECURRENCE-ID') e.ersetzt = icsZeitpunkt(eig.wert, eig.param);
                  else if (eig.name === 'EXDATE') {
                    var liste = eig.wert.split(',');
                    for (var x = 0; x < liste.length; x++) {
                      var ex = icsZeitpunkt(liste[x], eig.param);
                      if (ex) e.ausnahmen.push(ex.ms);
                    }
                  }
                }
                return kalender;
              }

              // Die Tage, an denen eine wöchentliche (oder tägliche) Regel greift — bis «bis». Gerechnet auf der Wanduhr der Zone,
              // damit ein Termin um 18:00 auch nach der Zeitumstellung um 18:00 bleibt.
              function ausrollen(e, jetzt, bis, nimm) {
                var r = e.regel, w = e.beginn.wand, zone = e.beginn.zone;
                if (r.freq !== 'WEEKLY' && r.freq !== 'DAILY') { nimm(e.beginn.ms); return; }
                var schritt = r.freq === 'DAILY' ? 1 : 7;
                var tag0 = Math.floor(Date.UTC(w.j, w.m - 1, w.d) / TAG_MS);
                var wt0 = (tag0 + 4) % 7;                     // der 1.1.1970 war ein Donnerstag
                var tage = r.tage.length ? r.tage : [wt0];
                var montag0 = tag0 - ((wt0 + 6) % 7);         // Wochenbeginn Montag (RFC-Vorgabe WKST=MO)
                var anfang = tag0;
                if (!r.anzahl) {
                  // Ohne COUNT darf vorgespult werden — Twitch liefert Regeln, die 2021 begonnen haben.
                  var ziel = Math.floor(jetzt / TAG_MS) - 8;
                  if (ziel > tag0) {
                    var periode = schritt * r.intervall;
                    anfang = Math.max(tag0, montag0 + Math.floor((ziel - montag0) / periode) * periode);
                  }
                }
                var gezaehlt = 0;
                for (var tag = anfang, n = 0; n < 4000; tag++, n++) {
                  var wt = (tag + 4) % 7;
                  if (schritt === 7) {
                    if (Math.floor((tag - montag0) / 7) % r.intervall !== 0 || tage.indexOf(wt) < 0) continue;
                  } else {
                    if ((tag - tag0) % r.intervall !== 0 || (r.tage.length && r.tage.indexOf(wt) < 0)) continue;
                  }
                  var d = new Date(tag * TAG_MS);
                  var ms = wandZeit({ j: d.getUTCFullYear(), m: d.getUTCMonth() + 1, d: d.getUTCDate(), h: w.h, mi: w.mi, s: w.s }, zone);
                  if (ms > bis || (r.bis !== null && ms > r.bis)) break;
                  gezaehlt++;
                  if (r.anzahl && gezaehlt > r.anzahl) break;
                  nimm(ms);
                }
              }

              function ausgenommen(e, ms) {
                for (var i = 0; i < e.ausnahmen.length; i++) if (Math.abs(e.ausnahmen[i] - ms) < 60000) return true;
                return false;
              }

              // Aus dem gelesenen Kalender die Termine der nächsten Wochen — in der Form der streams.json.
              function kalenderTermine(kalender, jetzt, wochen) {
                var bis = jetzt + (wochen || 8) * 7 * TAG_MS;
                var ersetzt = {}, liste = [];
                var i, e;
                for (i = 0; i < kalender.ereignisse.length; i++) {
                  e = kalender.ereignisse[i];
                  if (e.ersetzt) ersetzt[e.uid + '|' + e.ersetzt.ms] = true;
                }
                function aufnehmen(e, beginn, dauer) {
                  var ende = beginn + dauer;
                  if (ende <= jetzt || beginn > bis) return;
                  liste.push({
                    kennung: e.uid + '-' + beginn,
                    titel: e.titel || e.spiel || 'Stream',
                    spiel: e.titel ? e.spiel : '',
                    beginn: new Date(beginn).toISOString(),
                    ende: new Date(ende).toISOString(),
                    abgesagt: e.abgesagt
                  });
                }
                for (i = 0; i < kalender.ereignisse.length; i++) {
                  e = kalender.ereignisse[i];
                  var dauer = e.ende ? e.ende.ms - e.beginn.ms : (e.dauer !== null ? e.dauer : (e.beginn.ganzerTag ? TAG_MS : 0));
                  if (dauer < 0) dauer = 0;
                  if (!e.regel || e.ersetzt) { if (!ausgenommen(e, e.beginn.ms)) aufnehmen(e, e.beginn.ms, dauer); continue; }
                  ausrollen(e, jetzt, bis, function (start) {
                    if (!ersetzt[e.uid + '|' + start] && !ausgenommen(e, start)) aufnehmen(e, start, dauer);
                  });
                }
                liste.sort(function (a, b) { return a.beginn < b.beginn ? -1 : a.beginn > b.beginn ? 1 : 0; });
                return liste;
              }

              // ─── Countdown ───────────────────────────────────────────────────────────────────
              function zwei(n) { return (n < 10 ? '0' : '') + n; }

              // «LIVE IN 2 T 04 H» · «LIVE IN 4 H 05 MIN» · «LIVE IN 12 MIN» · «● JETZT LIVE» · «ABGESAGT»
              function schildText(t, jetzt) {
                if (t.abgesagt) return 'ABGESAGT';
                var beginn = new Date(t.beginn).getTime(), ende = new Date(t.ende).getTime();
                if (jetzt >= beginn && jetzt < ende) return '\u25CF JETZT LIVE';
                var min = Math.max(1, Math.ceil((beginn - jetzt) / 60000));
                var tage = Math.floor(min / 1440), std = Math.floor((min % 1440) / 60), rest = min % 60;
                if (tage > 0) return 'LIVE IN ' + tage + ' T ' + zwei(std) + ' H';
                if (std > 0) return 'LIVE IN ' + std + ' H ' + zwei(rest) + ' MIN';
                return 'LIVE IN ' + rest + ' MIN';
              }

              // ─── Ein Termin als .ics (für «+ In meinen Kalender») ───────────────────────────
              function icsMaske(s) {
                return String(s || '').replace(/\\/g, '\\\\').replace(/;/g, '\\;').replace(/,/g, '\\,').replace(/\r\n|\n|\r/g, '\\n');
              }

              function utf8Laenge(c) {
                var k = c.charCodeAt(0);
                return k < 0x80 ? 1 : k < 0x800 ? 2 : (k >= 0xD800 && k <= 0xDBFF) ? 4 : 3;
              }

              // Faltung nach RFC 5545: höchstens 75 Oktette je Zeile, nie mitten in einem Zeichen.
              function icsFalten(zeile) {
                var aus = [], stueck = '', laenge = 0, grenze = 75;
                for (var i = 0; i < zeile.length; i++) {
                  var c = zeile.charAt(i);
                  var k = c.charCodeAt(0);
                  if (k >= 0xD800 && k <= 0xDBFF && i + 1 < zeile.length) { c += zeile.charAt(i + 1); i++; }
                  var n = utf8Laenge(c);
                  if (laenge + n > grenze) { aus.push(stueck); stueck = ' '; laenge = 1; grenze = 75; }
                  stueck += c; laenge += n;
                }
                aus.push(stueck);
                return aus.join('\r\n');
              }

              function icsStempel(ms) { return new Date(ms).toISOString().replace(/[-:]/g, '').replace(/\.\d{3}/, ''); }

              function icsEinzel(t, kanal, jetzt) {
                var zeilen = ['BEGIN:VCALENDAR', 'VERSION:2.0', 'PRODID:-//Sendezentrale//Stream-Kalender//DE', 'CALSCALE:GREGORIAN',
                  'METHOD:PUBLISH', 'BEGIN:VEVENT',
                  'UID:' + icsMaske(t.kennung || t.beginn) + '@sendezentrale',
                  'DTSTAMP:' + icsStempel(jetzt),
                  'DTSTART:' + icsStempel(new Date(t.beginn).getTime()),
                  'DTEND:' + icsStempel(new Date(t.ende).getTime()),
                  'SUMMARY:' + icsMaske(t.titel || 'Stream')];
                var text = [];
                if (t.spiel) text.push(t.spiel);
                if (t.strecke) text.push(t.strecke);
                if (kanal) text.push(kanal);
                if (text.length) zeilen.push('DESCRIPTION:' + icsMaske(text.join('\n')));
                if (kanal) zeilen.push('URL:' + kanal);
                zeilen.push('STATUS:' + (t.abgesagt ? 'CANCELLED' : 'CONFIRMED'), 'TRANSP:TRANSPARENT', 'END:VEVENT', 'END:VCALENDAR');
                var aus = [];
                for (var i = 0; i < zeilen.length; i++) aus.push(icsFalten(zeilen[i]));
                return aus.join('\r\n') + '\r\n';
              }

              // ─── Planung aufbereiten: Serien, Events, Pausen, Woche (30.09.2026) ────────────
              // Reine Rechnerei wie oben — gezeichnet wird im Rumpf. Alles duldet fehlende Felder: Ältere streams.json kennen sie nicht.
              var TAGE_KURZ = ['So', 'Mo', 'Di', 'Mi', 'Do', 'Fr', 'Sa'];
              var PAUSE_VORLAUF_TAGE = 28;

              function lokal(iso) {
                var d = new Date(iso);
                return isNaN(d.getTime()) ? null : d;
              }

              function kurzDatum(d) { return TAGE_KURZ[d.getDay()] + ' ' + zwei(d.getDate()) + '.' + zwei(d.getMonth() + 1) + '.'; }

              function kurzZeit(d) { return zwei(d.getHours()) + ':' + zwei(d.getMinutes()); }

              // «Sa 24.10. 12:00–13:30» · über mehrere Tage «Fr 23.10. – So 25.10.» · ganztägig «Sa 24.10. · ganztags»
              function zeitraum(beginn, ende, ganztags) {
                var a = lokal(beginn), b = lokal(ende);
                if (!a) return '';
                if (ganztags) {
                  if (!b || (a.getFullYear() === b.getFullYear() && a.getMonth() === b.getMonth() && a.getDate() === b.getDate())) return kurzDatum(a) + ' · ganztags';
                  return kurzDatum(a) + ' – ' + kurzDatum(b);
                }
                if (!b || b.getTime() <= a.getTime()) return kurzDatum(a) + ' ' + kurzZeit(a);
                if (a.getFullYear() === b.getFullYear() && a.getMonth() === b.getMonth() && a.getDate() === b.getDate()) {
                  return kurzDatum(a) + ' ' + kurzZeit(a) + '–' + kurzZeit(b);
                }
                return kurzDatum(a) + ' – ' + kurzDatum(b);
              }

              // «2026-10-19» → { j, m, d, wt, iso } — ein Kalendertag ohne Zone: Eine Pause gilt am Tag, nicht zu einer Uhrzeit.
              function tagLesen(iso) {
                var m = /^(\d{4})-(\d{2})-(\d{2})/.exec(String(iso || ''));
                if (!m) return null;
                var j = +m[1], mo = +m[2], d = +m[3];
                return { j: j, m: mo, d: d, wt: (Math.floor(Date.UTC(j, mo - 1, d) / TAG_MS) + 4) % 7, iso: m[0] };
              }

              function tagText(t) { return t ? TAGE_KURZ[t.wt] + ' ' + zwei(t.d) + '.' + zwei(t.m) + '.' : ''; }

              // Heute beim Besucher als «2026-10-19».
              function heuteIso(jetzt) {
                var d = new Date(jetzt);
                return d.getFullYear() + '-' + zwei(d.getMonth() + 1) + '-' + zwei(d.getDate());
              }

              function isoPlusTage(iso, tage) {
                var t = tagLesen(iso);
                if (!t) return iso;
                var d = new Date(Date.UTC(t.j, t.m - 1, t.d) + tage * TAG_MS);
                return d.getUTCFullYear() + '-' + zwei(d.getUTCMonth() + 1) + '-' + zwei(d.getUTCDate());
              }

              // Die Pause, die der Plan zeigt: die laufende — oder die nächste, wenn sie in den kommenden vier Wochen beginnt.
              function pauseAnzeigen(liste, jetzt) {
                var heute = heuteIso(jetzt), grenze = isoPlusTage(heute, PAUSE_VORLAUF_TAGE), beste = null;
                for (var i = 0; liste && i < liste.length; i++) {
                  var von = tagLesen(liste[i].von), bis = tagLesen(liste[i].bis);
                  if (!von || !bis || bis.iso < heute || von.iso > grenze) continue;
                  if (!beste || von.iso < beste.von) beste = liste[i];
                }
                return beste;
              }

              // «Pause · zurück am Mo 19.10.» — kommt sie erst: «Pause vom Mo 12.10. bis So 18.10. · zurück am Mo 19.10.».
              function pauseText(p, jetzt) {
                var von = tagLesen(p && p.von), bis = tagLesen(p && p.bis), zurueck = tagLesen(p && p.rueckkehr);
                if (!von || !bis) return '';
                var heute = heuteIso(jetzt);
                if (von.iso > heute && von.iso === bis.iso) return 'Pause am ' + tagText(von);
                var text = von.iso <= heute ? 'Pause' : 'Pause vom ' + tagText(von) + ' bis ' + tagText(bis);
                if (!zurueck) zurueck = tagLesen(isoPlusTage(bis.iso, 1));
                return text + ' · zurück am ' + tagText(zurueck);
              }

              // «R2/8» — so kurz steht ein Serien-Termin im Plan. Die Datei bringt die Form mit («Kapitel 2/8»); sonst hier gebaut.
              function laufKurz(s) {
                if (!s) return '';
                if (s.kurz) return String(s.kurz);
                var zahl = s.nr + (s.anzahl ? '/' + s.anzahl : '');
                return (!s.lauf || s.lauf === 'Rennen') ? 'R' + zahl : s.lauf + ' ' + zahl;
              }

              // «GT3-Liga R2/8» — die kurze Zeile eines Serien-Termins.
              function serieZeile(t) { return t && t.serie ? knapp((t.serie.name || '') + ' ' + laufKurz(t.serie)) : ''; }

              function serieVon(daten, kennung) {
                var liste = daten && daten.serien ? daten.serien : [];
                for (var i = 0; i < liste.length; i++) if (liste[i].kennung === kennung) return liste[i];
                return null;
              }

              // Die Saisonleiste: je Lauf «gefahren», «abgesagt», «naechster» (der erste, der noch kommt) oder «kommend».
              function saison(serie, jetzt) {
                var aus = [], naechsterDa = false;
                var laeufe = serie && serie.laeufe ? serie.laeufe : [];
                for (var i = 0; i < laeufe.length; i++) {
                  var l = laeufe[i], zustand;
                  var ende = new Date(l.ende || l.beginn).getTime();
                  if (l.abgesagt) zustand = 'abgesagt';
                  else if (l.gefahren || (!isNaN(ende) && ende <= jetzt)) zustand = 'gefahren';
                  else if (!naechsterDa) { zustand = 'naechster'; naechsterDa = true; }
                  else zustand = 'kommend';
                  aus.push({ nr: l.nr, zustand: zustand, lauf: l });
                }
                return aus;
              }

              // «Messe Köln · Halle 10.1 · Stand B-042» — was davon eingetragen ist.
              function eventOrt(e) {
                var teile = [];
                if (e && e.ort) teile.push(e.ort);
                if (e && e.halle) teile.push(/^halle/i.test(e.halle) ? e.halle : 'Halle ' + e.halle);
                if (e && e.stand) teile.push(/^stand/i.test(e.stand) ? e.stand : 'Stand ' + e.stand);
                return teile.join(' · ');
              }

              // Der kombinierte Plan: Termine und Events in zeitlicher Reihenfolge, Vorbeigegangenes weg — [{ art, beginn, t | e }].
              function planEintraege(daten, jetzt, wieviele) {
                var liste = [], i;
                var termine = daten && daten.termine ? daten.termine : [];
                var events = daten && daten.events ? daten.events : [];
                for (i = 0; i < termine.length; i++) {
                  if (new Date(termine[i].ende).getTime() > jetzt) liste.push({ art: 'termin', ms: new Date(termine[i].beginn).getTime(), t: termine[i] });
                }
                for (i = 0; i < events.length; i++) {
                  if (new Date(events[i].ende).getTime() > jetzt) liste.push({ art: 'event', ms: new Date(events[i].beginn).getTime(), e: events[i] });
                }
                liste.sort(function (a, b) { return a.ms - b.ms; });
                return wieviele > 0 ? liste.slice(0, wieviele) : liste;
              }

              function feld(o, namen) {
                for (var i = 0; o && i < namen.length; i++) if (o[namen[i]] !== undefined && o[namen[i]] !== null) return o[namen[i]];
                return null;
              }

              function istListe(x) { return Object.prototype.toString.call(x) === '[object Array]'; }

              function zeilenLesen(liste) {
                var aus = [];
                if (!istListe(liste)) return aus;
                for (var i = 0; i < liste.length; i++) {
                  var z = liste[i] || {};
                  var punkte = parseFloat(feld(z, ['punkte', 'summe', 'Punkte']));
                  var platz = parseInt(feld(z, ['platz', 'position', 'rang', 'Platz']), 10);
                  aus.push({
                    platz: platz > 0 ? platz : i + 1,
                    name: String(feld(z, ['name', 'fahrer', 'Name']) || ''),
                    team: String(feld(z, ['team', 'teamname', 'Team']) || ''),
                    klasse: String(feld(z, ['klasse', 'Klasse']) || ''),
                    punkte: isNaN(punkte) ? 0 : punkte
                  });
                }
                aus.sort(function (a, b) { return a.platz - b.platz; });
                return aus;
              }

              function tabelleLesen(t, gesamt) {
                if (!t || typeof t !== 'object') return null;
                if (istListe(t)) t = { fahrer: t };
                var name = String(feld(t, ['name', 'klasse', 'titel', 'Name']) || (gesamt ? 'Gesamt' : 'Tabelle'));
                return { name: name, gesamt: !!gesamt || /^gesamt$/i.test(name),
                  fahrer: zeilenLesen(feld(t, ['fahrer', 'zeilen', 'Fahrer'])), teams: zeilenLesen(feld(t, ['teams', 'Teams'])) };
              }

              // Die Tabellen einer Serie in einer Form: [{ name, gesamt, fahrer: [...], teams: [...] }] — Klassen zuerst, Gesamt zuletzt.
              // Versteht { klassen: [...], gesamt: {...} } (die Form der Sendezentrale) und eine blosse Liste von Tabellen.
              function tabellenLesen(roh) {
                var aus = [], gesamt = null, i, t;
                if (!roh || typeof roh !== 'object') return aus;
                var klassen = istListe(roh) ? roh : (feld(roh, ['klassen', 'tabellen', 'Klassen']) || []);
                for (i = 0; istListe(klassen) && i < klassen.length; i++) {
                  t = tabelleLesen(klassen[i], false);
                  if (!t || (!t.fahrer.length && !t.teams.length)) continue;
                  if (t.gesamt) gesamt = t; else aus.push(t);
                }
                if (!istListe(roh)) {
                  t = tabelleLesen(feld(roh, ['gesamt', 'Gesamt']), true);
                  if (t && (t.fahrer.length || t.teams.length)) gesamt = t;
                }
                if (gesamt) aus.push(gesamt);
                return aus;
              }

              function punkteText(p) {
                var r = Math.round(p * 10) / 10;
                return String(r).replace('.', ',');
              }

              // «Unsere Woche»: Mo…So, je Tag die Einträge der Wochenpläne — ein Tag ohne Eintrag ist frei.
              function woche(liste) {
                var tage = [];
                for (var w = 1; w <= 7; w++) tage.push({ wochentag: w, kurz: TAGE_KURZ[w % 7], eintraege: [] });
                for (var i = 0; istListe(liste) && i < liste.length; i++) {
                  var n = parseInt(liste[i].wochentag, 10);
                  if (n >= 1 && n <= 7) tage[n - 1].eintraege.push(liste[i]);
                }
                return tage;
              }
              // ─── Das Element ─────────────────────────────────────────────────────────────────
              // Die eigene Adresse verrät, wo die Dateien liegen — verlässlicher als eine eingebackene
              // Domain, falls die Seite später umzieht.
              try {
                if (EIGENER_WEBSPACE && document.currentScript && document.currentScript.src) {
                  basis = document.currentScript.src.replace(/[^/]*$/, '');
                }
              } catch (e) { /* dann eben die eingebackene Adresse */ }

              var daten = mitgebracht;
              var wartende = [];
              var twitchDaten = {}, twitchUnterwegs = {};
              var AKZENT = '#8B7CF6';

              var WOCHENTAGE = ['So', 'Mo', 'Di', 'Mi', 'Do', 'Fr', 'Sa'];
              var WOCHENTAGE_LANG = ['Sonntag', 'Montag', 'Dienstag', 'Mittwoch', 'Donnerstag', 'Freitag', 'Samstag'];
              var MONATE = ['Jan', 'Feb', 'Mär', 'Apr', 'Mai', 'Jun', 'Jul', 'Aug', 'Sep', 'Okt', 'Nov', 'Dez'];

              function datum(iso) {
                var d = new Date(iso);
                if (isNaN(d.getTime())) return '';
                return WOCHENTAGE[d.getDay()] + ' ' + zwei(d.getDate()) + '.' + zwei(d.getMonth() + 1) + '.';
              }

              function uhrzeit(iso) {
                var d = new Date(iso);
                if (isNaN(d.getTime())) return '';
                return zwei(d.getHours()) + ':' + zwei(d.getMinutes());
              }

              function sicher(url) { return (url && /^https?:\/\//i.test(url)) ? url : null; }

              function bildpfad(t) {
                if (!t.bild) return null;
                return /^https?:/i.test(t.bild) ? t.bild : basis + t.bild;
              }

              function neu(tag, klasse, text) {
                var k = document.createElement(tag);
                if (klasse) k.className = klasse;
                if (text !== undefined && text !== null) k.textContent = text;
                return k;
              }

              function verlinken(a, url) {
                a.href = sicher(url) || '#';
                a.target = '_blank';
                a.rel = 'noopener';
              }

              // Welche Schriftfarbe auf der Akzentfarbe lesbar ist.
              function aufAkzent(farbe) {
                var m = /^#?([0-9a-f]{3}|[0-9a-f]{6})$/i.exec(farbe || '');
                if (!m) return '#fff';
                var h = m[1].length === 3 ? m[1].replace(/(.)/g, '$1$1') : m[1];
                var l = (0.2126 * parseInt(h.substr(0, 2), 16) + 0.7152 * parseInt(h.substr(2, 2), 16) + 0.0722 * parseInt(h.substr(4, 2), 16)) / 255;
                return l > 0.62 ? '#14161a' : '#ffffff';
              }

              // Helligkeit einer berechneten Farbe (rgb/rgba) — null, wenn (fast) durchsichtig.
              function helligkeit(farbe) {
                var m = /rgba?\(\s*([\d.]+)[,\s]+([\d.]+)[,\s]+([\d.]+)(?:[,\s\/]+([\d.]+)(%)?)?/.exec(farbe || '');
                if (!m) return null;
                var a = m[4] === undefined ? 1 : (m[5] ? parseFloat(m[4]) / 100 : parseFloat(m[4]));
                if (a < 0.5) return null;
                return (0.2126 * m[1] + 0.7152 * m[2] + 0.0722 * m[3]) / 255;
              }

              // «wie die Seite»: zuerst der Hintergrund unter dem Kalender, dann die Schriftfarbe, dann das Farbschema — sonst hell.
              function seiteDunkel(el) {
                try {
                  var k = el.parentElement || (el.parentNode && el.parentNode.host) || null;
                  while (k) {
                    var h = helligkeit(getComputedStyle(k).backgroundColor);
                    if (h !== null) return h < 0.5;
                    k = k.parentElement || (k.parentNode && k.parentNode.host) || null;
                  }
                  var schrift = helligkeit(getComputedStyle(el).color);
                  if (schrift !== null && schrift > 0.6) return true;    // helle Schrift steht auf dunklem Grund
                  if (schrift !== null && schrift < 0.35) return false;
                  var schema = getComputedStyle(document.documentElement).colorScheme || '';
                  return schema.indexOf('dark') >= 0 && !!window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches;
                } catch (e) { return false; }
              }

              var STIL = [
                ':host{display:block;color:inherit;font-family:inherit;line-height:1.4}',
                '*{box-sizing:border-box}',
                'a{color:inherit;text-decoration:none}',
                '.wurzel{--flaeche:rgba(0,0,0,.045);--flaeche2:rgba(0,0,0,.08);--linie:rgba(0,0,0,.10);color:inherit}',
                '.wurzel.dunkel{--flaeche:rgba(255,255,255,.06);--flaeche2:rgba(255,255,255,.11);--linie:rgba(255,255,255,.12)}',
                '.wurzel.fest.hell{--flaeche:#ffffff;--flaeche2:#f1f2f4;--linie:rgba(0,0,0,.10);color:#16181d}',
                '.wurzel.fest.dunkel{--flaeche:#1b1e24;--flaeche2:#242832;--linie:rgba(255,255,255,.10);color:#eef0f4}',
                '.leer{opacity:.7;font-size:.9em;padding:6px 0}',
                '.fest .leer{background:var(--flaeche);border:1px solid var(--linie);border-radius:10px;padding:12px 14px;opacity:1}',
                '.marke{display:inline-block;font-size:.72em;font-weight:700;letter-spacing:.06em;text-transform:uppercase;color:var(--sz-akzent,#8B7CF6)}',
                '.abgesagt .titel{text-decoration:line-through}',
                '.titel{font-weight:700;line-height:1.25}',
                '.wann{font-size:.82em;opacity:.75;font-variant-numeric:tabular-nums}',
                '.spiel{font-size:.85em;opacity:.75}',
                '.strecke{font-size:.8em;opacity:.6}',
                '.text{min-width:0;display:flex;flex-direction:column;justify-content:center;gap:3px}',
                // A · Karten
                '.karten{display:flex;flex-direction:column;gap:12px}',
                '.karte{display:flex;gap:14px;align-items:stretch;background:var(--flaeche);border-left:4px solid var(--sz-akzent,#8B7CF6);',
                '  border-radius:10px;padding:12px 14px;transition:background .15s}',
                '.fest .karte{border:1px solid var(--linie);border-left:4px solid var(--sz-akzent,#8B7CF6)}',
                '.karte:hover{background:var(--flaeche2)}',
                '.karte .text{flex:1 1 auto}',
                '.bild{width:132px;flex:0 0 auto;border-radius:6px;object-fit:cover;align-self:flex-start;aspect-ratio:16/9}',
                // B · Liste
                '.liste{display:flex;flex-direction:column}',
                '.fest .liste{background:var(--flaeche);border:1px solid var(--linie);border-radius:10px;padding:2px 12px}',
                '.zeile{display:flex;gap:12px;align-items:center;padding:9px 0;border-top:1px solid var(--linie)}',
                '.zeile:first-child{border-top:0}',
                '.zeile:hover .titel{color:var(--sz-akzent,#8B7CF6)}',
                '.zeile.mitkarte{align-items:flex-start}',
                '.kachel{flex:0 0 auto;width:46px;text-align:center;border-radius:6px;padding:5px 0 6px;line-height:1;',
                '  background:var(--sz-akzent,#8B7CF6);color:var(--sz-auf-akzent,#fff)}',
                '.kachel .tag{display:block;font-size:1.3em;font-weight:800;font-variant-numeric:tabular-nums}',
                '.kachel .monat{display:block;font-size:.66em;font-weight:700;letter-spacing:.08em;text-transform:uppercase;margin-top:3px}',
                '.zeile .text{gap:1px;flex:1 1 auto}',
                '.zeile .titel,.unter{white-space:nowrap;overflow:hidden;text-overflow:ellipsis}',
                '.unter{font-size:.8em;opacity:.72}',
                '.unter .marke{margin-right:6px}',
                '.abgesagt .kachel{opacity:.45}',
                '.event .kachel{background:transparent;color:var(--sz-akzent,#8B7CF6);border:2px solid var(--sz-akzent,#8B7CF6)}',
                // C · Nächster Stream
                '.naechster{display:flex;flex-direction:column;background:var(--flaeche);border-radius:10px;overflow:hidden}',
                '.fest .naechster{border:1px solid var(--linie)}',
                '.buehne{position:relative;display:block;aspect-ratio:16/9;overflow:hidden;color:var(--sz-auf-akzent,#fff);',
                '  background:linear-gradient(135deg,rgba(255,255,255,.18),rgba(0,0,0,.30)),var(--sz-akzent,#8B7CF6)}',
                '.buehne img{position:absolute;left:0;top:0;width:100%;height:100%;object-fit:cover}',
                '.ersatz{position:absolute;left:0;right:0;bottom:0;padding:16px 18px;font-weight:800;font-size:1.5em;line-height:1.1}',
                '.schild{position:absolute;top:12px;left:12px;font-weight:800;font-size:.78em;letter-spacing:.08em;padding:6px 10px;',
                '  border-radius:6px;background:var(--sz-akzent,#8B7CF6);color:var(--sz-auf-akzent,#fff);box-shadow:0 2px 10px rgba(0,0,0,.28);',
                '  font-variant-numeric:tabular-nums;white-space:nowrap}',
                '.ohnebild .schild{background:rgba(0,0,0,.34);color:#fff;box-shadow:none}',
                '.schild.live{animation:sz-puls 2s ease-in-out infinite}',
                '@keyframes sz-puls{50%{opacity:.72}}',
                '.info{padding:14px 16px 16px;display:flex;flex-direction:column;gap:4px}',
                '.info .titel{font-size:1.15em}',
                '.info .wann{font-size:.88em}',
                '.danach{font-size:.82em;opacity:.75;margin-top:6px;padding-top:8px;border-top:1px solid var(--linie)}',
                '.kalender{align-self:flex-start;margin-top:8px;font-size:.85em;font-weight:700;color:var(--sz-akzent,#8B7CF6)}',
                '.kalender:hover{text-decoration:underline}',
                // Planung (30.09.2026): Pause, Serien-Termin mit Rennkarte, Event, Serienansicht, Woche
                '.hinweis{display:flex;flex-wrap:wrap;gap:4px 10px;align-items:baseline;background:var(--flaeche);border-left:4px solid var(--sz-akzent,#8B7CF6);',
                '  border-radius:10px;padding:10px 14px;margin-bottom:12px;font-weight:700}',
                '.fest .hinweis{border:1px solid var(--linie);border-left:4px solid var(--sz-akzent,#8B7CF6)}',
                '.hinweis .grund{font-weight:400;opacity:.75;font-size:.9em}',
                'details{min-width:0}',
                'summary{cursor:pointer;list-style:none;display:flex;flex-direction:column;gap:1px}',
                'summary::-webkit-details-marker{display:none}',
                '.auf{font-size:.78em;font-weight:700;color:var(--sz-akzent,#8B7CF6)}',
                '.auf:after{content:" \\25BE"}',
                'details[open] .auf:after{content:" \\25B4"}',
                '.rennkarte{margin-top:8px;padding:10px 12px;border-radius:6px;background:var(--flaeche2);display:grid;',
                '  grid-template-columns:max-content 1fr;gap:3px 12px;font-size:.85em;white-space:normal}',
                '.rennkarte .schluessel{opacity:.65}',
                '.rennkarte .wert{min-width:0;overflow-wrap:anywhere}',
                '.rennkarte .leiste,.rennkarte .links{grid-column:1/-1}',
                '.leiste{display:flex;flex-wrap:wrap;gap:4px;margin-top:6px}',
                '.wer{display:flex;flex-wrap:wrap;gap:6px}',
                '.wer:not(:empty){margin:0 0 10px}',
                '.chip{font:inherit;font-size:.85em;padding:4px 10px;border-radius:6px;border:1px solid var(--sz-chip,var(--sz-akzent));',
                '  background:transparent;color:inherit;cursor:pointer}',
                '.chip.an{background:var(--sz-chip,var(--sz-akzent));color:var(--sz-auf-akzent)}',
                '.lauf{min-width:28px;text-align:center;font-size:.78em;font-weight:700;padding:3px 6px;border-radius:6px;',
                '  border:1px solid var(--linie);font-variant-numeric:tabular-nums}',
                '.lauf.s-gefahren{opacity:.5}',
                '.lauf.s-abgesagt{text-decoration:line-through;opacity:.4}',
                '.lauf.s-naechster{background:var(--sz-akzent,#8B7CF6);color:var(--sz-auf-akzent,#fff);border-color:transparent}',
                '.lauf.dieser{box-shadow:0 0 0 2px var(--sz-akzent,#8B7CF6)}',
                '.links{display:flex;flex-wrap:wrap;gap:4px 14px;margin-top:6px}',
                '.links a{font-weight:700;color:var(--sz-akzent,#8B7CF6)}',
                '.links a:hover{text-decoration:underline}',
                '.ort{font-size:.82em;opacity:.8}',
                '.fenster{font-size:.8em;opacity:.78;display:flex;flex-direction:column;gap:1px;margin-top:2px;font-variant-numeric:tabular-nums}',
                '.fenster .live{color:var(--sz-akzent,#8B7CF6);font-weight:700}',
                '.karte.event{border-left-style:dashed}',
                '.serien{display:flex;flex-direction:column;gap:16px}',
                '.serie{background:var(--flaeche);border-radius:10px;padding:14px 16px}',
                '.fest .serie{border:1px solid var(--linie)}',
                '.serie .name{font-weight:800;font-size:1.15em;line-height:1.2}',
                '.serie .kopf{font-size:.82em;opacity:.75;margin-top:2px}',
                '.serie .beschreibung{font-size:.88em;opacity:.85;margin-top:8px}',
                '.serie .rennkarte{margin-top:10px}',
                '.rahmen{overflow-x:auto;margin-top:10px}',
                'table{width:100%;border-collapse:collapse;font-size:.85em}',
                'th,td{text-align:left;padding:5px 6px;border-top:1px solid var(--linie);vertical-align:top}',
                'th{font-size:.78em;text-transform:uppercase;letter-spacing:.05em;opacity:.65;border-top:0;font-weight:700}',
                '.zahl{text-align:right;font-variant-numeric:tabular-nums;white-space:nowrap}',
                'tr.s-gefahren td{opacity:.6}',
                'tr.s-abgesagt td{text-decoration:line-through;opacity:.45}',
                'tr.s-naechster td{font-weight:700}',
                'td .klein{display:block;font-size:.85em;opacity:.7}',
                '.wahl{display:flex;flex-wrap:wrap;gap:6px;margin-top:12px}',
                '.wahl button{font:inherit;font-size:.8em;font-weight:700;padding:5px 10px;border-radius:6px;border:1px solid var(--linie);',
                '  background:transparent;color:inherit;cursor:pointer}',
                '.wahl button.an{background:var(--sz-akzent,#8B7CF6);color:var(--sz-auf-akzent,#fff);border-color:transparent}',
                '.wahl .trenner{width:1px;background:var(--linie);margin:0 4px}',
                '.teamkopf{margin-top:14px;font-size:.8em;font-weight:700;text-transform:uppercase;letter-spacing:.06em;opacity:.75}',
                '.woche{display:grid;grid-template-columns:repeat(7,minmax(0,1fr));gap:6px}',
                '.wtag{background:var(--flaeche);border-radius:6px;padding:8px;min-height:70px;font-size:.82em;display:flex;flex-direction:column;gap:4px}',
                '.fest .wtag{border:1px solid var(--linie)}',
                '.wtag .kopf{font-weight:800;color:var(--sz-akzent,#8B7CF6);text-transform:uppercase;letter-spacing:.06em}',
                '.wtag.frei{opacity:.55}',
                '.wtag .zeit{font-weight:700;font-variant-numeric:tabular-nums}',
                '@media (max-width:460px){.bild{display:none}.ersatz{font-size:1.2em}.info{padding:12px 13px 14px}}',
                '@media (max-width:620px){.woche{grid-template-columns:1fr}.wtag{min-height:0;flex-direction:row;flex-wrap:wrap;gap:4px 10px}}'
              ].join('');

              function quelleVon(el) {
                if (el._twitch) return twitchDaten[el._twitch] || null;
                return el._streamer ? nurStreamer(daten, el._streamer) : daten;
              }

              // Gemeinsame Seite mehrerer Streamer (0.37.0): nur, was einer davon eingetragen hat — Termine, Events, Serien und Woche
              // tragen «wer». Ein Plan ohne «mitglieder» bleibt, wie er ist.
              function nurStreamer(q, kennung) {
                if (!q || !istListe(q.mitglieder)) return q;
                function passt(x) { return x && x.wer && x.wer.kennung === kennung; }
                var aus = {}, n;
                for (n in q) if (Object.prototype.hasOwnProperty.call(q, n)) aus[n] = q[n];
                var listen = ['termine', 'events', 'serien', 'wochenplan'];
                for (var i = 0; i < listen.length; i++) aus[listen[i]] = istListe(q[listen[i]]) ? q[listen[i]].filter(passt) : [];
                return aus;
              }

              // Die Knöpfe «Alle · KanalEins · KanalZwei …» über dem Kalender einer gemeinsamen Seite — nur, wenn mehr als einer drin steht.
              function werZeichnen(el) {
                var l = el._wer;
                if (!l) return;
                var m = (!el._twitch && daten && istListe(daten.mitglieder)) ? daten.mitglieder : [];
                var stand = m.length > 1 ? (el._streamer || '') + '|' + m.map(function (x) { return x.kennung + '=' + x.name + x.farbe; }).join(',') : '';
                if (stand === l._stand) return;
                l._stand = stand;
                l.textContent = '';
                if (!stand) return;
                function knopf(kennung, text, farbe) {
                  var b = neu('button', 'chip' + ((el._streamer || '') === kennung ? ' an' : ''), text);
                  b.type = 'button';
                  if (farbe && /^#[0-9a-f]{3}([0-9a-f]{3})?$/i.test(farbe)) b.style.setProperty('--sz-chip', farbe);
                  b.onclick = function () { el._streamer = kennung; el._stand = ''; zeichnen(el); };
                  l.appendChild(b);
                }
                knopf('', 'Alle', '');
                for (var i = 0; i < m.length; i++) knopf(String(m[i].kennung || ''), String(m[i].name || m[i].kennung || ''), m[i].farbe);
              }

              function kanalVon(el) {
                var q = quelleVon(el);
                return sicher(el._kanal) || sicher(q && q.kanal) || '';
              }

              function leer(ziel, text) { ziel.appendChild(neu('div', 'leer', text || 'Zurzeit ist kein Stream angesetzt.')); }

              // «Pause · zurück am Mo 19.10.» über dem Plan — die laufende oder die bald beginnende Pause.
              function zeichnePause(ziel, p) {
                var box = neu('div', 'hinweis pause', pauseText(p, Date.now()));
                if (p.grund) box.appendChild(neu('span', 'grund', p.grund));
                ziel.appendChild(box);
              }

              // Die Saisonleiste 1…N: gefahren, abgesagt, der nächste hervorgehoben, dieser Lauf umrandet.
              function saisonleiste(serie, dieser) {
                var leiste = neu('div', 'leiste');
                var s = saison(serie, Date.now());
                for (var i = 0; i < s.length; i++) {
                  var l = s[i].lauf;
                  var lauf = neu('span', 'lauf s-' + s[i].zustand + (s[i].nr === dieser ? ' dieser' : ''), String(s[i].nr));
                  lauf.setAttribute('title', datum(l.beginn) + (l.strecke ? ' · ' + l.strecke : '') + (l.abgesagt ? ' · abgesagt' : ''));
                  leiste.appendChild(lauf);
                }
                return leiste;
              }

              function reihe(karte, name, wert) {
                if (!wert) return;
                karte.appendChild(neu('span', 'schluessel', name));
                karte.appendChild(neu('span', 'wert', String(wert)));
              }

              function linkLeiste(liste) {
                var links = neu('div', 'links');
                for (var i = 0; i < liste.length; i++) {
                  if (!sicher(liste[i][1])) continue;
                  var a = neu('a', '', liste[i][0]);
                  verlinken(a, liste[i][1]);
                  links.appendChild(a);
                }
                return links.childNodes && links.childNodes.length === 0 ? null : links;
              }

              // Die Rennkarte eines Serien-Termins: Datum, Strecke, Klasse, Ablauf, Reglement, Sonderregel, Saisonleiste.
              function rennkarte(t, serie, kanal) {
                var s = t.serie, karte = neu('div', 'rennkarte');
                var d = new Date(t.beginn);
                reihe(karte, 'Datum', isNaN(d.getTime()) ? '' : WOCHENTAGE_LANG[d.getDay()] + ', ' + zwei(d.getDate()) + '.' + zwei(d.getMonth() + 1) + '. · '
                  + uhrzeit(t.beginn) + '–' + uhrzeit(t.ende) + ' Uhr');
                reihe(karte, s.lauf || 'Lauf', s.nr + (s.anzahl ? ' von ' + s.anzahl : ''));
                reihe(karte, 'Spiel', t.spiel || (serie && serie.spiel));
                reihe(karte, 'Strecke', s.strecke || t.strecke);
                reihe(karte, 'Klasse', s.klasse || (serie && serie.klassen ? serie.klassen.join(', ') : ''));
                reihe(karte, 'Ablauf', serie && serie.ablauf);
                reihe(karte, 'Reglement', serie && serie.reglement);
                reihe(karte, 'Sonderregel', s.sonderregel);
                if (serie && serie.laeufe && serie.laeufe.length) karte.appendChild(saisonleiste(serie, s.nr));
                var links = linkLeiste([[t.abgesagt ? '' : 'Zum Stream', t.abgesagt ? '' : (t.link || kanal)], ['Anmeldung / Infos', serie && serie.link]]);
                if (links) karte.appendChild(links);
                return karte;
              }

              // Aufklappbar: die kurze Zeile «GT3-Liga R2/8» — darunter die Rennkarte.
              function serienKlappe(t, daten, kanal, mitUnter) {
                var klappe = neu('details');
                var kopf = neu('summary');
                kopf.appendChild(neu('span', 'titel', serieZeile(t)));
                if (mitUnter) kopf.appendChild(neu('span', 'unter', mitUnter));
                kopf.appendChild(neu('span', 'auf', (t.serie.lauf || 'Rennen') === 'Rennen' ? 'Rennkarte' : 'Details'));
                klappe.appendChild(kopf);
                klappe.appendChild(rennkarte(t, serieVon(daten, t.serie.kennung), kanal));
                return klappe;
              }

              function fensterListe(e) {
                var box = neu('div', 'fenster');
                var f = e.fenster || [];
                for (var i = 0; i < f.length; i++) {
                  if (new Date(f[i].ende).getTime() <= Date.now()) continue;
                  var z = neu('span', '', zeitraum(f[i].beginn, f[i].ende, f[i].ganztags) + (f[i].bezeichnung ? ' · ' + f[i].bezeichnung : ''));
                  if (f[i].stream) z.appendChild(neu('span', 'live', ' · live'));
                  box.appendChild(z);
                }
                return box;
              }

              // Ein Event (Messe, Community …): Art, Titel, Ort · Halle · Stand, die Zeitfenster.
              function eventKarte(e) {
                var karte = neu(sicher(e.link) ? 'a' : 'div', 'karte event');
                if (sicher(e.link)) verlinken(karte, e.link);
                // Das Kalenderbild des Events (0.35.6) — wie das Thumbnail eines Termins.
                var bild = bildpfad(e);
                if (bild) {
                  var img = neu('img', 'bild');
                  img.src = bild;
                  img.alt = '';
                  img.loading = 'lazy';
                  img.onerror = function () { this.parentNode && this.parentNode.removeChild(this); };
                  karte.appendChild(img);
                }
                var text = neu('div', 'text');
                text.appendChild(neu('div', 'wann', zeitraum(e.beginn, e.ende, e.ganztags)));
                text.appendChild(neu('span', 'marke', e.artAnzeige || 'Event'));
                text.appendChild(neu('div', 'titel', e.titel || ''));
                if (eventOrt(e)) text.appendChild(neu('div', 'ort', eventOrt(e)));
                text.appendChild(fensterListe(e));
                karte.appendChild(text);
                return karte;
              }

              // A · Karten — Thumbnail, Datum, Titel, Spiel, Strecke; Serien-Termine aufklappbar, Events mit Ort.
              function zeichneKarten(ziel, eintraege, kanal, q) {
                var box = neu('div', 'karten');
                for (var i = 0; i < eintraege.length; i++) {
                  if (eintraege[i].art === 'event') { box.appendChild(eventKarte(eintraege[i].e)); continue; }
                  var t = eintraege[i].t;
                  // Ein Serien-Termin ist kein Link als Ganzes — darin liegt die Klappe, und ein Link darf keine Klappe enthalten.
                  var karte = neu(t.serie ? 'div' : 'a', 'karte' + (t.abgesagt ? ' abgesagt' : '') + (t.serie ? ' serie' : ''));
                  if (!t.serie) verlinken(karte, t.link || kanal);
                  var bild = bildpfad(t);
                  if (bild) {
                    var img = neu('img', 'bild');
                    img.src = bild;
                    img.alt = '';
                    img.loading = 'lazy';
                    // Ein fehlendes Thumbnail darf keinen kaputten Rahmen hinterlassen.
                    img.onerror = function () { this.parentNode && this.parentNode.removeChild(this); };
                    karte.appendChild(img);
                  }
                  var text = neu('div', 'text');
                  text.appendChild(neu('div', 'wann', datum(t.beginn) + ' · ' + uhrzeit(t.beginn) + ' Uhr'));
                  if (t.serie) text.appendChild(serienKlappe(t, q, kanal, ''));
                  else text.appendChild(neu('div', 'titel', t.titel || ''));
                  if (t.abgesagt) text.appendChild(neu('span', 'marke', 'Abgesagt'));
                  if (t.spiel) text.appendChild(neu('div', 'spiel', t.spiel));
                  if (t.strecke && !t.serie) text.appendChild(neu('div', 'strecke', t.strecke));
                  karte.appendChild(text);
                  box.appendChild(karte);
                }
                ziel.appendChild(box);
              }

              function kachel(iso) {
                var d = new Date(iso);
                var k = neu('span', 'kachel');
                k.appendChild(neu('span', 'tag', String(d.getDate())));
                k.appendChild(neu('span', 'monat', MONATE[d.getMonth()]));
                return k;
              }

              // B · Liste — schmal, für Seitenleisten: Datumskachel, Titel, «Wochentag Uhrzeit · Spiel».
              function zeichneListe(ziel, eintraege, kanal, q) {
                var box = neu('div', 'liste');
                for (var i = 0; i < eintraege.length; i++) {
                  var zeile, text;
                  if (eintraege[i].art === 'event') {
                    var e = eintraege[i].e;
                    zeile = neu(sicher(e.link) ? 'a' : 'div', 'zeile event');
                    if (sicher(e.link)) verlinken(zeile, e.link);
                    zeile.appendChild(kachel(e.beginn));
                    text = neu('span', 'text');
                    text.appendChild(neu('span', 'titel', e.titel || ''));
                    var ort = eventOrt(e);
                    var z2 = neu('span', 'unter');
                    z2.appendChild(neu('span', 'marke', e.artAnzeige || 'Event'));
                    z2.appendChild(document.createTextNode(zeitraum(e.beginn, e.ende, e.ganztags) + (ort ? ' · ' + ort : '')));
                    text.appendChild(z2);
                    zeile.appendChild(text);
                    box.appendChild(zeile);
                    continue;
                  }
                  var t = eintraege[i].t;
                  var d = new Date(t.beginn);
                  var unter = WOCHENTAGE_LANG[d.getDay()] + ' ' + uhrzeit(t.beginn) + (t.spiel ? ' · ' + t.spiel : '');
                  zeile = neu(t.serie ? 'div' : 'a', 'zeile' + (t.abgesagt ? ' abgesagt' : '') + (t.serie ? ' mitkarte' : ''));
                  if (!t.serie) verlinken(zeile, t.link || kanal);
                  zeile.appendChild(kachel(t.beginn));
                  text = neu('span', 'text');
                  if (t.serie) {
                    text.appendChild(serienKlappe(t, q, kanal, (t.abgesagt ? 'Abgesagt · ' : '') + unter));
                  } else {
                    text.appendChild(neu('span', 'titel', t.titel || ''));
                    if (t.abgesagt) {
                      var zeile2 = neu('span', 'unter');
                      zeile2.appendChild(neu('span', 'marke', 'Abgesagt'));
                      zeile2.appendChild(document.createTextNode(unter));
                      text.appendChild(zeile2);
                    } else {
                      text.appendChild(neu('span', 'unter', unter));
                    }
                  }
                  zeile.appendChild(text);
                  box.appendChild(zeile);
                }
                ziel.appendChild(box);
              }

              function kurzText(x) {
                if (x.art === 'event') return zeitraum(x.e.beginn, x.e.ende, x.e.ganztags) + ' ' + (x.e.titel || '') + (x.e.artAnzeige ? ' (' + x.e.artAnzeige + ')' : '');
                var t = x.t;
                return datum(t.beginn) + ' ' + uhrzeit(t.beginn) + ' ' + (serieZeile(t) || t.titel || '') + (t.abgesagt ? ' (abgesagt)' : '');
              }

              // C · Nächster Stream — grosses Bild mit Countdown-Schild, darunter die Angaben und «Danach: …».
              function zeichneNaechster(ziel, eintraege, kanal, el, q) {
                var t = null, i, weitere = [];
                for (i = 0; i < eintraege.length; i++) if (!t && eintraege[i].art === 'termin') t = eintraege[i].t;
                // Noch kein Stream angesetzt, aber ein Event: dann das Event.
                if (!t) { zeichneKarten(ziel, eintraege.slice(0, 1), kanal, q); return; }
                var box = neu('div', 'naechster' + (t.abgesagt ? ' abgesagt' : ''));
                var bild = bildpfad(t);
                var buehne = neu('a', 'buehne' + (bild ? '' : ' ohnebild'));
                verlinken(buehne, t.link || kanal);
                // Die Ersatzzeile liegt UNTER dem Bild: Fehlt das Thumbnail oder lädt es nicht, steht dort das Spiel.
                buehne.appendChild(neu('span', 'ersatz', t.spiel || t.titel || ''));
                if (bild) {
                  var img = neu('img');
                  img.src = bild;
                  img.alt = '';
                  img.onerror = function () {
                    if (this.parentNode) { this.parentNode.className += ' ohnebild'; this.parentNode.removeChild(this); }
                  };
                  buehne.appendChild(img);
                }
                var schild = neu('span', 'schild');
                buehne.appendChild(schild);
                el._schild = schild;
                el._schildTermin = t;
                schildSetzen(el);
                box.appendChild(buehne);

                var info = neu('div', 'info');
                info.appendChild(neu('div', 'titel', t.titel || ''));
                var d = new Date(t.beginn);
                info.appendChild(neu('div', 'wann', WOCHENTAGE_LANG[d.getDay()] + ', ' + zwei(d.getDate()) + '.' + zwei(d.getMonth() + 1) + '. · ' + uhrzeit(t.beginn) + ' Uhr'));
                if (t.spiel) info.appendChild(neu('div', 'spiel', t.spiel));
                if (t.strecke && !t.serie) info.appendChild(neu('div', 'strecke', t.strecke));
                if (t.serie) info.appendChild(serienKlappe(t, q, kanal, ''));
                for (i = 0; i < eintraege.length && weitere.length < 2; i++) {
                  if (eintraege[i].art === 'termin' && eintraege[i].t === t) continue;
                  weitere.push(kurzText(eintraege[i]));
                }
                if (weitere.length) info.appendChild(neu('div', 'danach', 'Danach: ' + weitere.join(' · ')));
                if (!t.abgesagt) {
                  var kal = neu('a', 'kalender', '+ In meinen Kalender');
                  kal.href = 'data:text/calendar;charset=utf-8,' + encodeURIComponent(icsEinzel(t, kanal, Date.now()));
                  kal.setAttribute('download', 'stream.ics');
                  info.appendChild(kal);
                }
                box.appendChild(info);
                ziel.appendChild(box);
              }

              // Die Tabellen einer Serie — umschaltbar je Klasse und Gesamt. Die Teams stehen als EIGENE Rangliste unter den Fahrern
              // (Nutzer 30.09.2026: «pro Team Punkte als separate Team-Rangliste» — Punkte der Fahrer zusammengezählt).
              function zeichneTabelle(box, tabellen, wahl) {
                box.textContent = '';
                if (wahl.nr >= tabellen.length) wahl.nr = 0;
                var tab = tabellen[wahl.nr];
                var knoepfe = neu('div', 'wahl');
                function knopf(text, an, tu) {
                  var k = neu('button', an ? 'an' : '', text);
                  k.type = 'button';
                  k.onclick = function () { tu(); zeichneTabelle(box, tabellen, wahl); };
                  knoepfe.appendChild(k);
                }
                for (var i = 0; tabellen.length > 1 && i < tabellen.length; i++) {
                  (function (nr) { knopf(tabellen[nr].name, nr === wahl.nr, function () { wahl.nr = nr; }); })(i);
                }
                if (knoepfe.childNodes.length) box.appendChild(knoepfe);

                function rangliste(zeilen, team) {
                  var rahmen = neu('div', 'rahmen');
                  var tabelle = neu('table');
                  var kopf = neu('tr');
                  kopf.appendChild(neu('th', 'zahl', 'Pl.'));
                  kopf.appendChild(neu('th', '', team ? 'Team' : 'Fahrer'));
                  if (!team && tab.gesamt) kopf.appendChild(neu('th', '', 'Klasse'));
                  kopf.appendChild(neu('th', 'zahl', 'Punkte'));
                  tabelle.appendChild(kopf);
                  for (var z = 0; z < zeilen.length; z++) {
                    var r = neu('tr');
                    r.appendChild(neu('td', 'zahl', String(zeilen[z].platz)));
                    var name = neu('td', '', zeilen[z].name);
                    if (zeilen[z].team) name.appendChild(neu('span', 'klein', zeilen[z].team));
                    r.appendChild(name);
                    if (!team && tab.gesamt) r.appendChild(neu('td', '', zeilen[z].klasse));
                    r.appendChild(neu('td', 'zahl', punkteText(zeilen[z].punkte)));
                    tabelle.appendChild(r);
                  }
                  rahmen.appendChild(tabelle);
                  box.appendChild(rahmen);
                }

                rangliste(tab.fahrer, false);
                if (tab.teams.length > 0) {
                  box.appendChild(neu('div', 'teamkopf', 'Team-Rangliste'));
                  rangliste(tab.teams, true);
                }
              }

              // Die Serienansicht (ansicht="serie"): je Serie Kopf, Reglement, alle Läufe, Tabellen je Klasse und Gesamt.
              function zeichneSerien(ziel, serien, el, kanal) {
                var box = neu('div', 'serien');
                for (var i = 0; i < serien.length; i++) {
                  var s = serien[i];
                  var karte = neu('div', 'serie');
                  karte.appendChild(neu('div', 'name', s.name || ''));
                  var kopf = [];
                  if (s.artAnzeige) kopf.push(s.artAnzeige);
                  if (s.spiel) kopf.push(s.spiel);
                  if (s.klassen && s.klassen.length) kopf.push(s.klassen.join(', '));
                  if (s.abgeschlossen) kopf.push('abgeschlossen');
                  if (kopf.length) karte.appendChild(neu('div', 'kopf', kopf.join(' · ')));
                  if (s.beschreibung) karte.appendChild(neu('div', 'beschreibung', s.beschreibung));
                  var regeln = neu('div', 'rennkarte');
                  reihe(regeln, 'Ablauf', s.ablauf);
                  reihe(regeln, 'Reglement', s.reglement);
                  regeln.appendChild(saisonleiste(s, -1));
                  // Das Abo der ganzen Saison (serie-<kennung>.ics neben der streams.json) — nur beim eigenen Webspace.
                  var abo = s.abo && EIGENER_WEBSPACE ? (/^https?:/i.test(s.abo) ? s.abo : basis + s.abo) : '';
                  var links = linkLeiste([['Anmeldung / Infos', s.link], ['Saison in meinen Kalender', abo], ['Zum Kanal', kanal]]);
                  if (links) regeln.appendChild(links);
                  karte.appendChild(regeln);

                  var zustand = saison(s, Date.now());
                  var rahmen = neu('div', 'rahmen');
                  var tabelle = neu('table');
                  var k = neu('tr');
                  k.appendChild(neu('th', 'zahl', s.lauf === 'Rennen' || !s.lauf ? 'R' : 'Nr.'));
                  k.appendChild(neu('th', '', 'Datum'));
                  k.appendChild(neu('th', '', s.laeufe && s.laeufe.length && s.laeufe[0].ort ? 'Ort' : 'Strecke'));
                  k.appendChild(neu('th', '', ''));
                  tabelle.appendChild(k);
                  for (var j = 0; j < zustand.length; j++) {
                    var l = zustand[j].lauf;
                    var r = neu('tr', 's-' + zustand[j].zustand);
                    r.appendChild(neu('td', 'zahl', String(l.nr)));
                    r.appendChild(neu('td', '', datum(l.beginn) + ' ' + uhrzeit(l.beginn)));
                    var wo = neu('td', '', l.ort || l.strecke || '');
                    if (l.sonderregel) wo.appendChild(neu('span', 'klein', l.sonderregel));
                    r.appendChild(wo);
                    r.appendChild(neu('td', '', zustand[j].zustand === 'gefahren' ? '✓' : zustand[j].zustand === 'abgesagt' ? 'abgesagt'
                      : zustand[j].zustand === 'naechster' ? 'als Nächstes' : ''));
                    tabelle.appendChild(r);
                  }
                  rahmen.appendChild(tabelle);
                  karte.appendChild(rahmen);

                  var tabellen = tabellenLesen(s.tabellen);
                  if (tabellen.length) {
                    el._wahl = el._wahl || {};
                    var wahl = el._wahl[s.kennung] || (el._wahl[s.kennung] = { nr: 0, art: 'fahrer' });
                    var tbox = neu('div', 'tabellen');
                    zeichneTabelle(tbox, tabellen, wahl);
                    karte.appendChild(tbox);
                  }
                  box.appendChild(karte);
                }
                ziel.appendChild(box);
              }

              // «Unsere Woche» (ansicht="woche"): Mo–So mit den festen Sendezeiten.
              function zeichneWoche(ziel, liste) {
                var box = neu('div', 'woche');
                var tage = woche(liste);
                for (var i = 0; i < tage.length; i++) {
                  var tag = neu('div', 'wtag' + (tage[i].eintraege.length ? '' : ' frei'));
                  tag.appendChild(neu('span', 'kopf', tage[i].kurz));
                  if (!tage[i].eintraege.length) tag.appendChild(neu('span', '', 'frei'));
                  for (var j = 0; j < tage[i].eintraege.length; j++) {
                    var e = tage[i].eintraege[j];
                    var zeile = neu('span', '');
                    zeile.appendChild(neu('span', 'zeit', e.uhrzeit + ' '));
                    zeile.appendChild(document.createTextNode(e.format || e.spiel || ''));
                    if (e.format && e.spiel) zeile.appendChild(neu('span', 'klein', ' · ' + e.spiel));
                    if (e.rhythmus > 1) zeile.appendChild(neu('span', 'klein', ' · alle ' + e.rhythmus + ' Wochen'));
                    tag.appendChild(zeile);
                  }
                  box.appendChild(tag);
                }
                ziel.appendChild(box);
              }

              function schildSetzen(el) {
                if (!el._schild || !el._schildTermin) return;
                var text = schildText(el._schildTermin, Date.now());
                el._schild.textContent = text;
                el._schild.className = 'schild' + (text.charAt(0) === '●' ? ' live' : '');
              }

              function modusSetzen(el) {
                var dunkel = el._modus === 'dunkel' || (el._modus !== 'hell' && seiteDunkel(el));
                var klasse = 'wurzel ' + (dunkel ? 'dunkel' : 'hell') + (el._modus === 'hell' || el._modus === 'dunkel' ? ' fest' : '');
                if (el._wurzel.className !== klasse) el._wurzel.className = klasse;
              }

              function serienVon(el, q) {
                var alle = q && q.serien ? q.serien : [], aus = [];
                for (var i = 0; i < alle.length; i++) if (!el._serie || alle[i].kennung === el._serie) aus.push(alle[i]);
                return aus;
              }

              function zeichnen(el) {
                var wurzel = el._wurzel;
                if (!wurzel) return;
                modusSetzen(el);
                werZeichnen(el);
                // Beim Twitch-Weg erst zeichnen, wenn der Zeitplan da ist — sonst blitzte «kein Stream» auf.
                if (el._twitch && !twitchDaten[el._twitch]) { wurzel.textContent = ''; el._stand = ''; return; }
                var q = quelleVon(el) || {};
                var kanal = kanalVon(el);
                var stand;

                if (el._ansicht === 'serie') {
                  var serien = serienVon(el, q);
                  stand = 'serie|' + JSON.stringify(serien);
                  if (stand === el._stand) return;
                  el._stand = stand;
                  wurzel.textContent = '';
                  if (!serien.length) { leer(wurzel, 'Zurzeit läuft keine Serie.'); return; }
                  zeichneSerien(wurzel, serien, el, kanal);
                  return;
                }

                if (el._ansicht === 'woche') {
                  stand = 'woche|' + JSON.stringify(q.wochenplan || []);
                  if (stand === el._stand) return;
                  el._stand = stand;
                  wurzel.textContent = '';
                  if (!q.wochenplan || !q.wochenplan.length) { leer(wurzel, 'Kein fester Wochenplan.'); return; }
                  zeichneWoche(wurzel, q.wochenplan);
                  return;
                }

                var wieviele = el._design === 'naechster' ? Math.min(el._anzahl, 3) : el._anzahl;
                var eintraege = planEintraege(q, Date.now(), wieviele);
                var pause = pauseAnzeigen(q.pausen, Date.now());
                stand = el._design + '|' + (pause ? pauseText(pause, Date.now()) : '') + '|' + eintraege.map(function (x) {
                  return x.art === 'event' ? 'e' + JSON.stringify(x.e)
                    : JSON.stringify(x.t) + (x.t.serie ? JSON.stringify(serieVon(q, x.t.serie.kennung)) : '');
                }).join(',');
                if (stand === el._stand) { schildSetzen(el); return; }
                el._stand = stand;
                el._schild = null;
                wurzel.textContent = '';
                if (pause) zeichnePause(wurzel, pause);
                if (eintraege.length === 0) { if (!pause) leer(wurzel); return; }
                if (el._design === 'liste') zeichneListe(wurzel, eintraege, kanal, q);
                else if (el._design === 'naechster') zeichneNaechster(wurzel, eintraege, kanal, el, q);
                else zeichneKarten(wurzel, eintraege, kanal, q);
              }

              function alleZeichnen() { for (var i = 0; i < wartende.length; i++) zeichnen(wartende[i]); }

              function twitchHolen(id) {
                if (twitchUnterwegs[id]) return;
                twitchUnterwegs[id] = true;
                try {
                  fetch('https://api.twitch.tv/helix/schedule/icalendar?broadcaster_id=' + encodeURIComponent(id), { cache: 'no-store' })
                    .then(function (r) { return r.ok ? r.text() : ''; })
                    .then(function (text) {
                      var k = icsLesen(text);
                      twitchDaten[id] = {
                        kanal: /^[A-Za-z0-9_]{2,30}$/.test(k.name) ? 'https://www.twitch.tv/' + k.name.toLowerCase() : '',
                        termine: kalenderTermine(k, Date.now(), 8)
                      };
                      alleZeichnen();
                    })
                    .catch(function () { twitchDaten[id] = { kanal: '', termine: [] }; alleZeichnen(); });
                } catch (e) { twitchDaten[id] = { kanal: '', termine: [] }; }
              }

              var uhrLaeuft = false;
              function uhrStarten() {
                if (uhrLaeuft) return;
                uhrLaeuft = true;
                // Jede Minute: Countdown weiterzählen, Vorbeigegangenes wegnehmen, hell/dunkel nachsehen.
                setInterval(alleZeichnen, 60000);
                try {
                  if (window.matchMedia) {
                    var mq = window.matchMedia('(prefers-color-scheme: dark)');
                    if (mq.addEventListener) mq.addEventListener('change', alleZeichnen);
                    else if (mq.addListener) mq.addListener(alleZeichnen);
                  }
                } catch (e) { /* ohne Farbschema-Meldung eben erst beim nächsten Takt */ }
              }

              function Termine() {
                return Reflect.construct(HTMLElement, [], Termine);
              }

              Termine.prototype = Object.create(HTMLElement.prototype);
              Termine.prototype.constructor = Termine;
              Object.setPrototypeOf(Termine, HTMLElement);

              Termine.prototype.connectedCallback = function () {
                if (this._fertig) return;
                this._fertig = true;

                var schatten = this.attachShadow({ mode: 'open' });
                var stil = document.createElement('style');
                stil.textContent = STIL;
                schatten.appendChild(stil);
                this._wer = neu('div', 'wer');
                schatten.appendChild(this._wer);
                this._wurzel = neu('div', 'wurzel');
                schatten.appendChild(this._wurzel);
                // Auf einer gemeinsamen Seite: von Anfang an nur ein Streamer (streamer="kanaleins").
                this._streamer = (this.getAttribute('streamer') || '').toLowerCase().replace(/[^a-z0-9_-]/g, '');

                var anzahl = parseInt(this.getAttribute('anzahl'), 10);
                this._anzahl = (anzahl > 0) ? anzahl : 3;
                var design = (this.getAttribute('design') || '').toLowerCase();
                this._design = (design === 'liste' || design === 'naechster') ? design : 'karten';
                var modus = (this.getAttribute('modus') || '').toLowerCase();
                this._modus = (modus === 'hell' || modus === 'dunkel') ? modus : 'auto';
                // Was gezeigt wird: der Plan (Vorgabe), die Serien mit Tabellen oder «Unsere Woche» (30.09.2026).
                var ansicht = (this.getAttribute('ansicht') || '').toLowerCase();
                this._ansicht = (ansicht === 'serie' || ansicht === 'serien') ? 'serie' : ansicht === 'woche' ? 'woche' : 'plan';
                this._serie = (this.getAttribute('serie') || '').replace(/[^A-Za-z0-9_-]/g, '');
                var twitch = (this.getAttribute('twitch') || '').replace(/\s/g, '');
                this._twitch = /^\d{1,20}$/.test(twitch) ? twitch : '';
                this._kanal = this.getAttribute('kanal') || '';

                var akzent = this.getAttribute('akzent') || '';
                if (!/^#[0-9a-f]{3}([0-9a-f]{3})?$/i.test(akzent)) akzent = AKZENT;
                this.style.setProperty('--sz-akzent', akzent);
                this.style.setProperty('--sz-auf-akzent', aufAkzent(akzent));

                wartende.push(this);
                if (this._twitch) twitchHolen(this._twitch);
                zeichnen(this);
                uhrStarten();
              };

              if (window.customElements && !window.customElements.get(ELEMENT)) {
                window.customElements.define(ELEMENT, Termine);
              }

              // Der zweite Weg beim eigenen Webspace: den frischen Stand holen. Klappt das nicht (fremde Domain ohne Freibrief,
              // kein Netz), bleiben die mitgebrachten Termine stehen — die Liste ist nie leer.
              if (EIGENER_WEBSPACE) {
                try {
                  fetch(basis + 'streams.json', { cache: 'no-store' })
                    .then(function (r) { return r.ok ? r.json() : null; })
                    .then(function (j) {
                      if (!j || !j.termine) return;
                      daten = j;
                      alleZeichnen();
                    })
                    .catch(function () { /* die mitgebrachten Termine tun es auch */ });
                } catch (e) { /* uralter Browser ohne fetch */ }
              }

            """));
        // This line closes the function opened before 'use strict' and runs it straight away. It
        // must stay after the body, otherwise the published script does not parse.
        a.AppendLine("})();");
        return a.ToString();
    }
}
