using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

// Der Wochenplan: füllt den Kalender mit dem Regelmäßigen; von Hand Geändertes bleibt unberührt.
namespace Sendezentrale.App;

/// <summary>Die «Planung»-Kachel des Spielplans: Wochenpläne und Eintragen.</summary>
public partial class MainWindow
{
    /// <summary>Die ausgewählten Wochenpläne links, der gewählte rechts, die Regel darunter.</summary>
    private UIElement WochenplaeneBauen()
    {
        Grid raster = new Grid();
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        raster.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Linke Spalte: die Liste
        DockPanel linkeSpalte = new DockPanel { Margin = new Thickness(0, 0, 10, 0) };
        WrapPanel kopf = new WrapPanel();
        kopf.Children.Add(PlanKnopf("+ Wochenplan", WochenplanNeu, null, true));
        DockPanel.SetDock(kopf, Dock.Top);
        linkeSpalte.Children.Add(kopf);
        StackPanel liste = new StackPanel();
        // If the remembered key no longer exists, for example after a delete, the first plan is
        // selected. With no plans at all the key stays as it is, and the right column shows the
        // empty note.
        if (Planung.Wochenplaene.Count > 0
            && Planung.Wochenplaene.All(w => w.Kennung != _planWochenplanWahl))
        {
            // den ersten ausgewählt, wenn der gewählte Plan nicht (mehr) da ist
            _planWochenplanWahl = Planung.Wochenplaene[0].Kennung;
        }

        foreach (Wochenplan p in Planung.Wochenplaene)
        {
            bool waehlt = p.Kennung == _planWochenplanWahl;
            StackPanel zeilen = new StackPanel();
            zeilen.Children.Add(PlanText(p.Name, 12, !p.Aktiv, true));
            zeilen.Children.Add(PlanText(WochenplanGilt(p), 10, true, false));
            liste.Children.Add(PlanBlock(zeilen, waehlt ? Pinsel("AccentBrush") : Pinsel("LineBrush"),
                waehlt ? 2 : 1, klick: () =>
                {
                    _planWochenplanWahl = p.Kennung;
                    PlanAnsichtAuffrischen();
                }));
        }

        linkeSpalte.Children.Add(new ScrollViewer
        {
            Content = liste,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        raster.Children.Add(linkeSpalte);

        // Rechte Spalte: der gewählte Plan und seine Woche
        DockPanel rechteSpalte = new DockPanel();
        Grid.SetColumn(rechteSpalte, 1);
        raster.Children.Add(rechteSpalte);
        // Null when there are no plans, which leads to the «Noch kein Wochenplan.» branch.
        Wochenplan? gewaehlterPlan = Planung.Wochenplaene.FirstOrDefault(w => w.Kennung == _planWochenplanWahl);
        if (gewaehlterPlan != null)
        {
            WrapPanel copfleiste = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            copfleiste.Children.Add(new TextBlock { Text = gewaehlterPlan.Name, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Pinsel("TextBrush"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 6) });
            copfleiste.Children.Add(PlanKnopf("Bearbeiten …", () => WochenplanBearbeiten(gewaehlterPlan), "Name, Rhythmus, ab wann, wie lange"));
            copfleiste.Children.Add(PlanKnopf(gewaehlterPlan.Aktiv ? "Pausieren" : "Aktivieren", () => WochenplanAktivSchalten(gewaehlterPlan)));
            copfleiste.Children.Add(PlanKnopf("Löschen …", () => WochenplanLoeschen(gewaehlterPlan)));
            DockPanel.SetDock(copfleiste, Dock.Top);
            rechteSpalte.Children.Add(copfleiste);
            UniformGrid tagspalten = new UniformGrid { Columns = 7, Rows = 1 };
            foreach (DayOfWeek tag in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday })
            {
                // jeder Tag in einer Spalte mit einem +
                StackPanel spalte = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
                spalte.Children.Add(new TextBlock
                {
                    Text = (Sprache.IstEnglisch ? CultureInfo.GetCultureInfo("en-US") : PlanKultur)
                        .DateTimeFormat.GetAbbreviatedDayName(tag),
                    FontWeight = FontWeights.SemiBold, Foreground = Pinsel("MutedBrush"),
                    Margin = new Thickness(2, 0, 0, 6)
                });
                // The entries are sorted by the parsed time, not by the text, so for example
                // "9:00" comes before "10:00".
                List<Wocheneintrag> eintraege = gewaehlterPlan.Eintraege.Where(e => e.Wochentag == tag)
                    .OrderBy(e => Planungslauf.Uhrzeit(e.Uhrzeit)).ToList();
                foreach (Wocheneintrag eintrag in eintraege)
                {
                    // kompakt in der Spalte: Zeit, Dauer und das Thema
                    Grid karte = new Grid();
                    karte.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    karte.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    StackPanel textteil = new StackPanel();
                    textteil.Children.Add(PlanText($"{eintrag.Uhrzeit} · {Dauertext(eintrag.DauerMinuten)}", 11, true, false));
                    // das Thema fett, das Spiel klein darunter
                    textteil.Children.Add(PlanText(eintrag.Format.Trim().Length > 0 ? eintrag.Format
                        : (eintrag.Titel.Trim().Length > 0 ? eintrag.Titel : eintrag.Spiel), 12, false, true));
                    if (eintrag.Spiel.Trim().Length > 0
                        && (eintrag.Format.Trim().Length > 0 || eintrag.Titel.Trim().Length > 0))
                    {
                        textteil.Children.Add(PlanText(eintrag.Spiel, 10, true, false));
                    }
                    karte.Children.Add(textteil);
                    Button weg = new Button
                    {
                        Content = "✕", Padding = new Thickness(5, 0, 5, 0), FontSize = 10,
                        VerticalAlignment = System.Windows.VerticalAlignment.Top,
                        ToolTip = "Eintrag entfernen",
                    };
                    // Handled stops the click here, so the card's own click, which opens the
                    // editor, does not fire as well.
                    weg.Click += (_, e) => { e.Handled = true; _ = EintragEntfernenAsync(gewaehlterPlan, eintrag); };
                    Grid.SetColumn(weg, 1);
                    karte.Children.Add(weg);
                    spalte.Children.Add(PlanBlock(karte, Pinsel("LineBrush"), 1,
                        klick: () => _ = EintragBearbeitenAsync(gewaehlterPlan, eintrag)));
                }

                if (eintraege.Count == 0)
                {
                    spalte.Children.Add(PlanText("frei", 11, true, false));
                }

                // The weekday is copied into a local for the handler. Each button then keeps its
                // own day instead of sharing the loop variable.
                DayOfWeek tagKopie = tag;
                spalte.Children.Add(new Button
                {
                    Content = "+", ToolTip = "Eintrag an diesem Tag",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 4, 0, 0),
                });
                ((Button)spalte.Children[^1]).Click += (_, _) => _ = EintragNeuAsync(gewaehlterPlan, tagKopie);
                tagspalten.Children.Add(spalte);
            }

            rechteSpalte.Children.Add(new ScrollViewer { Content = tagspalten, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        }
        else
        {
            rechteSpalte.Children.Add(PlanText("Noch kein Wochenplan.", 13, true, false));
        }

        // Die Eintragsregel als Kachel darunter, über beide Spalten
        Border regel = EintragRegelnBauen();
        Grid.SetRow(regel, 1);
        Grid.SetColumnSpan(regel, 2);
        raster.Children.Add(regel);
        return raster;
    }

    /// <summary>
    /// Null parts, such as the «pausiert» marker on an active plan, are filtered out, so no empty "
    /// · " pieces appear. A rhythm of 0 or 1 both read "jede Woche". Zero weeks reads "unbegrenzt".
    /// </summary>
    private static string WochenplanGilt(Wochenplan p) => string.Join(" · ", new[]
    {
        p.Aktiv ? null : Sprache.T("pausiert"),
        p.Rhythmus <= 1 ? Sprache.T("jede Woche") : Sprache.T("jede {0}. Woche", p.Rhythmus),
        Sprache.T("ab {0:dd.MM.yyyy}", p.Ab),
        p.Wochen > 0 ? Sprache.T("{0} Wochen", p.Wochen) : Sprache.T("unbegrenzt"),
        Sprache.T(p.Eintraege.Count == 1 ? "{0} Eintrag" : "{0} Einträge", p.Eintraege.Count),
    }.Where(t => t != null));

    /// <summary>Die Regel, wie der Plan sich in den Kalender schreibt, mit den Knöpfen dazu.</summary>
    private Border EintragRegelnBauen()
    {
        var modus =
            Planformular.Auswahl(new[] { ("wochentag", "am Wochentag"), ("rollierend", "immer voraus") }, Planung.Regeln.Eintragmodus, 150);
        modus.ToolTip = "«am Wochentag»: an einem festen Tag die folgende(n) Woche(n). «immer voraus»: laufend so viele Wochen gefüllt halten.";
        var tag = Planformular.Auswahl(Planformular.Wochentage(),
            ((int)Planung.Regeln.EintragTag).ToString(CultureInfo.InvariantCulture), 120);
        TextBox zeit = Planformular.Feld(Planung.Regeln.EintragUhrzeit, 60);
        var wochen = Planformular.Auswahl(
            new[] { ("1", "1 Woche"), ("2", "2 Wochen"), ("3", "3 Wochen"), ("4", "4 Wochen") },
            Planung.Regeln.Wochen.ToString(CultureInfo.InvariantCulture), 100);
        var bild = Planformular.Auswahl(new[] { ("fest", "ein Bild je Serie"), ("ki", "KI je Termin") }, Planung.Regeln.Bildwahl, 160);
        bild.ToolTip = "Vorgabe fürs Thumbnail neuer Wochenplan-Termine und Serien (am Eintrag bzw. an der Serie änderbar)";
        CheckBox automatik = new CheckBox
        {
            Content = "automatisch nachziehen", IsChecked = _einstellungen.PlanAutomatik,
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(16, 0, 16, 6),
            ToolTip = "Nach jeder Änderung im Plan (auch von Hand) gehen Webseite, Twitch und YouTube " +
                      "gesammelt nach einer Minute auf Stand",
        };
        // Tag und Uhrzeit gelten nur «am Wochentag» — bei «immer voraus» sichtbar blockiert.
        void AnzeigenJeNachModus()
        {
            // Both fields depend only on the mode saved in Regeln. That is why the mode handler
            // writes the rule first and calls this afterwards.
            tag.IsEnabled = zeit.IsEnabled = Planung.Regeln.Eintragmodus == "wochentag";
        }

        AnzeigenJeNachModus();
        modus.SelectionChanged += (_, _) => { Planung.Regeln.Eintragmodus = modus.Wert; AnzeigenJeNachModus(); PlanungSpeichern(); };
        tag.SelectionChanged += (_, _) =>
        {
            // Values that fail to parse leave the rule unchanged, but it is saved anyway.
            if (int.TryParse(tag.Wert, CultureInfo.InvariantCulture, out int t)) { Planung.Regeln.EintragTag = (DayOfWeek)t; }
            PlanungSpeichern();
        };
        zeit.LostFocus += (_, _) =>
        {
            string wert = zeit.Text.Trim();
            // "H:mm" accepts "9:05" as well as "09:05". The value is stored without a leading zero
            // for the hour, "9:05". Invalid input puts back the last valid time without saving.
            if (TimeOnly.TryParseExact(wert, "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeOnly u))
            {
                Planung.Regeln.EintragUhrzeit = $"{u.Hour}:{u.Minute:D2}"; zeit.Text = Planung.Regeln.EintragUhrzeit;
                PlanungSpeichern();
            }
            else { zeit.Text = Planung.Regeln.EintragUhrzeit; }
        };
        wochen.SelectionChanged += (_, _) =>
        {
            if (int.TryParse(wochen.Wert, CultureInfo.InvariantCulture, out int w)) { Planung.Regeln.Wochen = w; }
            PlanungSpeichern();
        };
        bild.SelectionChanged += (_, _) => { Planung.Regeln.Bildwahl = bild.Wert; PlanungSpeichern(); };
        automatik.Click += (_, _) => { _einstellungen.PlanAutomatik = automatik.IsChecked == true; EinstellungenStillSichern(); };

        WrapPanel oben = new WrapPanel();
        foreach (UIElement element in new UIElement[]
        {
            modus, tag, zeit, new TextBlock { Text = "für", Foreground = Pinsel("MutedBrush"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 6) }, wochen,
            bild, automatik,
        })
        {
            // The text «für» and the checkbox keep their own margins. All other controls get the
            // uniform spacing.
            if (element is FrameworkElement daneben && element is not TextBlock && element is not CheckBox)
            {
                daneben.Margin = new Thickness(0, 0, 8, 6);
            }

            oben.Children.Add(element);
        }

        oben.Children.Add(PlanKnopf("Jetzt eintragen", async () =>
        {
            // The view is refreshed after entering, so the «zuletzt eingetragen» time in this tile
            // updates.
            await PlanEintragenAsync(vonHand: true);
            PlanAnsichtAuffrischen();
        }));

        // An diesem Tag entsteht das Wochenplan-Bild der kommenden Woche
        var bildTag = Planformular.Auswahl(Planformular.Wochentage(),
            ((int)_einstellungen.WochenplanBildTag).ToString(CultureInfo.InvariantCulture), 120);
        bildTag.ToolTip = "An diesem Tag entsteht das Wochenplan-Bild der kommenden Woche — abgelegt für Discord, X und Instagram (⚙ Externe Quellen)";
        // Only selectable while the weekly-plan image is switched on in the settings.
        bildTag.IsEnabled = _einstellungen.WochenplanBildAn;
        bildTag.Margin = new Thickness(16, 0, 8, 6);
        bildTag.SelectionChanged += (_, _) =>
        {
            if (int.TryParse(bildTag.Wert, CultureInfo.InvariantCulture, out int t)) { _einstellungen.WochenplanBildTag = (DayOfWeek)t; }
            EinstellungenStillSichern();
        };
        oben.Children.Add(new TextBlock { Text = "Bild", Foreground = Pinsel("MutedBrush"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 6) });
        oben.Children.Add(bildTag);

        string standText = Planung.Regeln.ZuletztEingetragen.HasValue
            ? Sprache.T("zuletzt eingetragen {0}", Sprache.Zeit(Planung.Regeln.ZuletztEingetragen.Value, "ddd dd.MM. HH:mm", "ddd M/d h:mm tt"))
            : Sprache.T("noch nie eingetragen");
        TextBlock stand = PlanText(standText, 11, true, false);
        stand.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        oben.Children.Add(stand);
        return PlanKachel(oben, "Eintragen");
    }

    /// <summary>Legt einen neuen Wochenplan an — ohne Einträge.</summary>
    private void WochenplanNeu()
    {
        // A new plan starts at the beginning of the current week and has no entries.
        Wochenplan? neu = Planfenster.Wochenplan(this, new Wochenplan { Ab = Planungslauf.Wochenbeginn(DateTime.Today) });
        if (neu == null) { return; }
        Planung.Wochenplaene.Add(neu);
        _planWochenplanWahl = neu.Kennung;
        PlanungSpeichern();
        PlanAnsichtAuffrischen();
        Melden(Sprache.T("Wochenplan «{0}» angelegt — jetzt Einträge mit «+» an den Tagen.", neu.Name));
    }

    private async void WochenplanBearbeiten(Wochenplan plan)
    {
        Wochenplan? neu = Planfenster.Wochenplan(this, plan);
        if (neu == null) { return; }
        // auf der gleichen Stelle der Liste
        int stelle = Planung.Wochenplaene.IndexOf(plan);
        // Die Einträge hängen am Plan und gehören dem Fenster nicht — ein neuer Plan muss sie übernehmen.
        neu.Eintraege = plan.Eintraege;
        Planung.Wochenplaene[stelle] = neu;
        // Nur die Termine dieses Plans neu schreiben
        Planungsergebnis wechsel = new();
        // Each entry is recalculated on its own, and the changed and removed dates are merged into
        // one result. That way only this plan's dates are rewritten, in a single apply.
        foreach (Wocheneintrag eintrag in neu.Eintraege)
        {
            Planungsergebnis einzeln = Planungslauf.EintragNachziehen(Planung, neu, eintrag, _datenbank.Streams(), DateTime.Now);
            wechsel.Geaendert.AddRange(einzeln.Geaendert);
            wechsel.Weg.AddRange(einzeln.Weg);
        }

        await PlanAnwendenAsync(wechsel, true);
        // A paused plan gets no new dates. The recalculation above still ran, so dates that
        // already exist follow the edit.
        if (!neu.Aktiv) { return; }
        await PlanEintragenNachAenderungAsync();
    }

    /// <summary>Nach jeder Änderung im Plan: nachtragen — aber nur, wenn schon einmal eingetragen wurde.</summary>
    private async Task PlanEintragenNachAenderungAsync()
    {
        // If nothing was ever entered, there is no earlier run to extend. The first entry only
        // happens through «Jetzt eintragen».
        if (!Planung.Regeln.ZuletztEingetragen.HasValue) { return; }
        // bis wie weit reicht der letzte Lauf — nie von einem Zeitpunkt nach jetzt aus gerechnet
        DateTime jetzt = DateTime.Now;
        // The horizon is computed from the last run, but from now at the latest. A last-run time
        // in the future would otherwise reach too far ahead. In «immer voraus» the horizon always
        // comes from now, because that mode keeps a fixed number of weeks filled from today.
        DateTime bis = Planungslauf.Horizont(Planung.Regeln,
            Planung.Regeln.ZuletztEingetragen.Value > jetzt ? jetzt : Planung.Regeln.ZuletztEingetragen.Value);
        if (Planung.Regeln.Eintragmodus == "rollierend")
        {
            bis = Planungslauf.Horizont(Planung.Regeln, jetzt);
        }

        await PlanAnwendenAsync(Planungslauf.Wochenplaene(Planung, _datenbank.Streams(), jetzt, bis), true);
    }

    private async void WochenplanAktivSchalten(Wochenplan plan)
    {
        // The flag is flipped before PlanEntfernen so the run already treats the plan as paused.
        // Declining the prompt sets it back to true. With nothing to remove, the pause is applied
        // without asking.
        plan.Aktiv = !plan.Aktiv;
        if (!plan.Aktiv)
        {
            Planungsergebnis entfernen = Planungslauf.PlanEntfernen(Planung, plan, _datenbank.Streams(), DateTime.Now);
            if (entfernen.Weg.Count > 0
                && MessageBox.Show(this, Sprache.T("«{0}» pausieren?\n\nDie {1} schon eingetragenen, kommenden Termine daraus werden entfernt — auch bei Twitch und YouTube.", plan.Name, entfernen.Weg.Count), Sprache.T("Wochenplan pausieren"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                plan.Aktiv = true;
                return;
            }
            await PlanAnwendenAsync(entfernen, true);
            return;
        }

        PlanungSpeichern();
        await PlanEintragenNachAenderungAsync();
        PlanAnsichtAuffrischen();
    }

    private async void WochenplanLoeschen(Wochenplan plan)
    {
        // The dates to remove are computed before asking, so the prompt can state how many. Only
        // when there are some does the message mention Twitch and YouTube.
        Planungsergebnis entfernen = Planungslauf.PlanEntfernen(Planung, plan, _datenbank.Streams(), DateTime.Now);
        if (MessageBox.Show(this, entfernen.Weg.Count > 0
                ? Sprache.T("Wochenplan «{0}» löschen?\n\nDie {1} kommenden Termine daraus werden auch entfernt — auch bei Twitch und YouTube. Von Hand geänderte bleiben.", plan.Name, entfernen.Weg.Count)
                : Sprache.T("Wochenplan «{0}» löschen?", plan.Name),
                Sprache.T("Wochenplan löschen"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The plan leaves the list first, and then its removals are applied.
        Planung.Wochenplaene.Remove(plan);
        await PlanAnwendenAsync(entfernen, true);
    }

    #region Einträge im Wochenplan
    /// <summary>
    /// For an active plan, the new entry is entered straight away up to the current horizon.
    /// </summary>
    private async Task EintragNeuAsync(Wochenplan plan, DayOfWeek tag)
    {
        // vorbelegt vom letzten Eintrag des Plans; der Vorschlag ist ohnehin änderbar
        Wocheneintrag? vorlage = plan.Eintraege.LastOrDefault();
        Wocheneintrag vorschlag = vorlage != null ? Planfenster.Klon(vorlage) : new Wocheneintrag();
        vorschlag.Kennung = Guid.NewGuid().ToString("N");
        vorschlag.Wochentag = tag;
        vorschlag.NaechsteFolge = 1;
        // etwaiges Bildfeld des letzten Eintrags nicht erben
        vorschlag.Bild = string.Empty;

        Wocheneintrag? neu = Planfenster.Eintrag(this, vorschlag, PlanVorrat(), true);
        if (neu == null) { return; }
        plan.Eintraege.Add(neu);
        PlanungSpeichern();
        PlanAnsichtAuffrischen();
        if (plan.Aktiv)
        {
            await PlanEintragenNachAenderungAsync();
        }
    }

    // Ein bestehender Eintrag, im Fenster geändert; seine schon eingetragenen Termine ziehen nach.
    private async Task EintragBearbeitenAsync(Wochenplan plan, Wocheneintrag eintrag)
    {
        Wocheneintrag? neu = Planfenster.Eintrag(this, eintrag, PlanVorrat(), false);
        if (neu == null) { return; }
        // an der gleichen Stelle der Liste
        int stelle = plan.Eintraege.IndexOf(eintrag);
        plan.Eintraege[stelle] = neu;
        // The edited entry's dates are rewritten first. Only for an active plan are missing dates
        // then filled in up to the horizon.
        await PlanAnwendenAsync(Planungslauf.EintragNachziehen(Planung, plan, neu, _datenbank.Streams(), DateTime.Now), true);
        if (plan.Aktiv)
        {
            await PlanEintragenNachAenderungAsync();
        }
    }

    private async Task EintragEntfernenAsync(Wochenplan plan, Wocheneintrag eintrag)
    {
        // The entry is taken out of the plan before EintragNachziehen runs, so the run sees it as
        // gone and lists its upcoming dates in Weg. If the user declines, it is added back at the
        // end of the list, not at its old position.
        plan.Eintraege.Remove(eintrag);
        Planungsergebnis entfernen = Planungslauf.EintragNachziehen(Planung, plan, eintrag, _datenbank.Streams(), DateTime.Now);
        if (entfernen.Weg.Count > 0
            && MessageBox.Show(this, Sprache.T("Eintrag entfernen?\n\nDie {0} schon eingetragenen, kommenden Termine daraus werden auch entfernt — auch bei Twitch und YouTube.", entfernen.Weg.Count), Sprache.T("Eintrag entfernen"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            plan.Eintraege.Add(eintrag);
            return;
        }

        await PlanAnwendenAsync(entfernen, true);
    }

    #endregion
}
