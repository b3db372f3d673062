using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>Knöpfe, Platzhalter-Merkzettel und Bauvorgang des Fensters «Siegerbild» — die Gleise
/// liegen in <see cref="Siegerbildfenster"/>.</summary>
public static partial class Siegerbildfenster
{
    private sealed partial class Sitzung
    {
        /// <summary>Die eingeschalteten Vorlagen je Format zusammenbauen und zeigen; gibt die Ergebnisse
        /// zurück (für Discord/Webseite) oder null. Setzt <see cref="letzteDaten"/> mit.</summary>
        private async Task<List<Siegerbildergebnis>?> BauenAsync()
        {
            // The local f is the validation error and shadows the field, hence this.f below.
            // Taking over the inputs first means the build uses and saves exactly what is on
            // screen.
            string? f = Uebernehmen();
            if (f != null)
            {
                this.f.Hinweis.Text = f;
                return null;
            }
            // Only the templates that are switched on; the Aus list holds the switched-off ones.
            var vorlagen = Siegerbildablage.Alle(wahl, datenordner).Where(wahl.Aktiv).ToList();
            if (vorlagen.Count == 0)
            {
                this.f.Hinweis.Text = Sprache.T("Keine Vorlage eingeschaltet.");
                return null;
            }
            this.f.Hinweis.Text = Sprache.T("Baue {0} Bilder …", vorlagen.Count);
            // Empty keys from the car and class boxes are passed on as chosen; sammeln decides
            // what they mean.
            var daten = sammeln(Planformular.Wert(unser), Planformular.Wert(klassen));
            // Updated so "open folder" goes to the folder of this build.
            ordner = Path.Combine(zielordner, Siegerbild.Laufordner(daten));
            var ausgabe = await Siegerbild.BauenAsync(daten, vorlagen, wahl, vorlagenordner, ordner);
            // A null path marks a skipped template; its message is listed below instead.
            var pfade = ausgabe.Where(e => e.Pfad != null).Select(e => e.Pfad!).ToList();
            Siegerbildfenster.BilderZeigen(vorschau, linie, pfade);
            var uebersprungen = ausgabe.Where(e => e.Pfad == null)
                .Select(e => $"{e.Vorlage.Name}: {e.Meldung}").ToList();
            this.f.Hinweis.Text = uebersprungen.Count == 0
                ? Sprache.T("{0} Bilder gebaut — {1}", pfade.Count, ordner)
                : Sprache.T("{0} Bilder gebaut, übersprungen: {1}", pfade.Count, string.Join(" · ", uebersprungen));
            // Only reports to the website when at least one image exists.
            if (wahl.AnWebseite && pfade.Count > 0)
                wege.Webseite(pfade);
            // Cached so the Discord and Short buttons reuse this build instead of building again.
            letzte = ausgabe;
            letzteDaten = daten;
            return ausgabe;
        }

        /// <summary>Rahmen aller drei Knöpfe mit einem Vorgang: sie sind gesperrt, solange er läuft,
        /// und Fehler landen im Hinweis.</summary>
        private async Task Arbeiten(Func<Task> arbeit)
        {
            Aussehen(true);
            try
            {
                await arbeit();
            }
            catch (Exception x)
            {
                // Exceptions end here as hint text, since the async click handlers would otherwise
                // let them escape.
                f.Hinweis.Text = Sprache.T("Siegerbilder: {0}", x.Message);
            }
            finally
            {
                Aussehen(false);
            }
        }

        /// <summary>Sperrt die Knöpfe, solange ein Vorgang läuft, und gibt sie danach wieder frei.</summary>
        private void Aussehen(bool an)
        {
            bauen.IsEnabled = !an;
            // Discord is only enabled when a channel exists, and Short only while none is queued,
            // matching the rules used when the buttons were created.
            discordKnopf.IsEnabled = !an && wege.Discord != null;
            shortKnopf.IsEnabled = !an && !shortDa;
        }

        /// <summary>Übernimmt die Eingaben in die Wahl und speichert sie.
        /// Liefert die Fehlermeldung, sonst null.</summary>
        private string? Uebernehmen()
        {
            // Empty is allowed and means the default accent. Anything else must parse as a colour.
            if (akzent.Text.Trim().Length > 0 && Siegerbild.Farbe(akzent.Text) == null)
                return Sprache.T("Akzentfarbe bitte als #RRGGBB, z. B. #8B7CF6.");
            if (hintergrund.Text.Trim().Length > 0 && !File.Exists(hintergrund.Text.Trim()))
                return Sprache.T("Das Hintergrundbild gibt es nicht.");
            // Stores the form returned by Farbe, or an empty string when the field is blank.
            wahl.Akzent = Siegerbild.Farbe(akzent.Text) ?? string.Empty;
            wahl.Hintergrund = hintergrund.Text.Trim();
            wahl.Fahrertext = fahrer.Text.Trim();
            wahl.UnserName = Planformular.Wert(unser);
            wahl.NachBestaetigen = nachBestaetigen.IsChecked == true;
            wahl.AnDiscord = discord.IsChecked == true;
            wahl.AnWebseite = webseite.IsChecked == true;
            wahl.AlsShort = alsShort.IsChecked == true;
            // Only runs once every check has passed, so an invalid entry never reaches the saved
            // choice.
            speichern();
            return null;
        }
    }
}
