using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Controls;
using Sendezentrale;
using Sendezentrale.Betrieb;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.App;
namespace Sendezentrale.App;

public partial class MainWindow
{
    /// <summary>Gleicht die Discord-Events mit den geplanten Zeitfenstern ab.</summary>
    private async Task DiscordEventfensterAsync()
    {
        if (!DiscordEventsBereit)
        {
            return;
        }
        Discordserver dc = Discord;
        DateTime jetzt = DateTime.Now;
        // Only windows of events marked Webseite that are not streams and have not ended yet are
        // wanted; ToDictionary throws if two windows share a Kennung.
        var soll = Planung.Events.Where(e => e.Webseite)
            .SelectMany(e => e.Fenster.Where(f => !f.Stream && f.Ende > jetzt)
                .Select(f => (e, f)))
            .ToDictionary(x => x.f.Kennung);
        bool geaendert = false;
        // was nicht mehr vorkommt, kommt von Discord heraus.
        foreach ((string kennung, string id) in Planung.DiscordEvents.ToList())
        {
            if (!soll.ContainsKey(kennung))
            {
                // If deleting fails, the mapping is kept so the next run tries again.
                try { await dc.LoeschenAsync(id, CancellationToken.None); }
                catch (Exception ex) { RegieMelden(Sprache.T("Discord-Event entfernen: {0}", ex.Message)); continue; }
                Planung.DiscordEvents.Remove(kennung);
                geaendert = true;
            }
        }
        // die kommenden bekommen eines, die laufenden bleiben wie sie sind.
        foreach ((string kennung, (Planevent e, Zeitfenster f)) in soll)
        {
            // A window that has already begun and never had an event gets none; Discord events are
            // only created for the future.
            if (f.Beginn <= jetzt && !Planung.DiscordEvents.ContainsKey(kennung))
            {
                continue;
            }
            string name = Titelvorlage.Einsetzen("{Titel} · {Fenster}", new Dictionary<string, string>
            {
                ["Titel"] = e.Titel.Trim(),
                ["Fenster"] = f.Bezeichnung.Trim()
            });
            string ort = Planungslauf.Ort(e);
            string? bild = Eventbilder.HatKalenderbild(_planungsablage.Eventbilderordner, e)
                ? Eventbilder.Kalenderbild(_planungsablage.Eventbilderordner, e) : null;
            var wunsch = new Discordwunsch(name,
                Planungslauf.EventBeschreibung(e),
                f.Beginn, f.Ende, ort.Length > 0 ? ort : e.Link,
                false, bild);
            try
            {
                if (Planung.DiscordEvents.TryGetValue(kennung, out string? vorhanden))
                {
                    // A running window keeps its existing event untouched.
                    if (f.Beginn <= jetzt)
                    {
                        continue;
                    }
                    // When the update reports false, the code falls through and creates a new
                    // event, replacing the stored id.
                    if (await dc.AendernAsync(vorhanden, wunsch))
                    {
                        continue;
                    }
                }
                // Storing the returned id overwrites any old mapping for this Kennung.
                Planung.DiscordEvents[kennung] = await dc.AnlegenAsync(wunsch);
                geaendert = true;
            }
            catch (Exception ex) { RegieMelden(Sprache.T("Discord-Event «{0}»: {1}", name, ex.Message)); }
        }
        // Saving only after a real change avoids writing the plan on every check.
        if (geaendert)
        {
            PlanungSpeichern();
        }
    }
}
