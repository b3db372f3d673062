/*
 * Builds and optionally shows a modal WPF dialog that asks whether an AI recognition run should
 * start, listing recording, route, request count, tokens, costs, daily limit, duration, key state
 * and what is sent to the provider. Zeigen simply calls Bauen and runs the result with ShowDialog,
 * returning true only when the start button set DialogResult. Bauen pulls brushes and a button
 * style from the owner's resources, then appends label/value rows to one two-column grid through
 * the local helper zeile, so the call order is the display order. Most rows branch on whether the
 * provider id is "openai" (subscription or local service) or otherwise priced and limited by
 * Google.
 */
using Sendezentrale.Erkennung;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;

namespace Sendezentrale.App;

/// <summary>
/// Dialog «KI-Erkennung starten», mit Prüfung und Kosten: er zeigt den Weg, die KI,
/// das Modell mit Tarif, die Anfragenzahl, die Tokens, die Kosten zum Preis des Modells,
/// das Tageslimit, die Dauer, ob ein Schlüssel hinterlegt ist und was an den Anbieter geht.
/// </summary>
public static class Kiuebersichtfenster
{
    /// <summary>
    /// Was Google für heute zu den Anfragen sagt, mit Datum, und was heute gestellt und abgewiesen wurde.
    /// </summary>
    /// <param name="ProTag">Anfragen je Tag nach Google, sonst nichts.</param>
    public sealed record Kontingentstand(int? ProTag, int Gestellt, int Abgewiesen, DateTime? Gemeldet);

    /// <summary>
    /// Fragt, ob die Erkennung losgehen soll; <paramref name="fortsetzen"/> heisst: am Schlussstand
    /// weiter — der Knopf heisst dann «Weiter».
    /// </summary>
    /// <param name="ersatz">Keine Primäre hinterlegt; die Nachfrage fällt auf diesen Anbieter.</param>
    /// <returns><c>true</c>, wenn es losgehen soll.</returns>
    public static bool Zeigen(
        Window besitzer, string spiel, Kiplan plan, IReadOnlyList<string> offen,
        int ziel, Kontingentstand kontingent, bool schluessel, bool fortsetzen,
        bool openAiSchluessel = false, string ersatz = "") =>
        Bauen(besitzer, spiel, plan, offen, ziel, kontingent,
            schluessel, fortsetzen, openAiSchluessel, ersatz).Fenster.ShowDialog() == true;

    /// <summary>Das Fenster gebaut, ohne es einzublenden — damit sich der Inhalt prüfen lässt.</summary>
    public static Aufbau Bauen(
        Window besitzer, string spiel, Kiplan plan, IReadOnlyList<string> offen,
        int ziel, Kontingentstand kontingent, bool schluessel, bool fortsetzen,
        bool openAiSchluessel = false, string ersatz = "")
    {
        // FindResource throws when a key is missing, so the owner must provide MutedBrush,
        // TextBrush, WarnBrush, AccentBrush, BgBrush and the Hauptknopf style before Bauen is
        // called.
        var leise = (Brush)besitzer.FindResource("MutedBrush");
        var text = (Brush)besitzer.FindResource("TextBrush");
        var warn = (Brush)besitzer.FindResource("WarnBrush");
        var akzent = (Brush)besitzer.FindResource("AccentBrush");
        var wunsch = plan.Wunsch;
        // Numbers go through gesamt with the de-CH culture and "#,0", so a count like 1234567
        // shows with Swiss thousands separators and no decimals.
        var de = CultureInfo.GetCultureInfo("de-CH");
        string gesamt(long n) => n.ToString("#,0", de);

        // The width stays fixed at 720 while SizeToContent.Height lets the window grow with every
        // row added below; the title names either the total or the guided route.
        var fenster = new Window
        {
            Title = Sprache.T("Erkennung — {0} in «{1}»", wunsch.Weg == Kiweg.Total ? Sprache.T("KI total") : Sprache.T("KI geführt"), spiel),
            Owner = besitzer, Width = 720, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (Brush)besitzer.FindResource("BgBrush"), Foreground = text,
        };

        // Labels get a fixed 170-pixel column and values take all remaining width, so long value
        // texts wrap instead of widening the window.
        var raster = new Grid { Margin = new Thickness(20, 16, 20, 8) };
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Each call appends one auto-height row. A FrameworkElement passed as inhalt is placed as
        // it is, and farbe, fett and tip then apply only to the label's tooltip; any other value
        // becomes a wrapping TextBlock from its ToString. An empty tip means no tooltip, and an
        // empty titel gives a continuation row under the previous one.
        void zeile(string titel, object inhalt, Brush? farbe = null, string tip = "", bool fett = false)
        {
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The row just added is the last one, so its index is Count − 1.
            int reihe = raster.RowDefinitions.Count - 1;
            var links = new TextBlock { Text = titel, Foreground = leise, Margin = new Thickness(0, 4, 12, 4), ToolTip = tip.Length > 0 ? tip : null };
            FrameworkElement rechts = inhalt as FrameworkElement ?? new TextBlock
            {
                Text = inhalt.ToString(), TextWrapping = TextWrapping.Wrap, Foreground = farbe ?? text,
                Margin = new Thickness(0, 4, 0, 4),
                FontWeight = fett ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                ToolTip = tip.Length > 0 ? tip : null,
            };
            // The label keeps the default column 0; only the value is moved to column 1.
            Grid.SetRow(links, reihe);
            Grid.SetRow(rechts, reihe);
            Grid.SetColumn(rechts, 1);
            raster.Children.Add(links);
            raster.Children.Add(rechts);
        }

        // ein Satz mit Link, der im Browser aufgeht
        TextBlock hinweislink(string davor, string adresse, string danach = "")
        {
            // Builds one wrapping sentence: optional text before, the address itself as link text,
            // optional text after.
            var hinweis = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4), Foreground = text };
            hinweis.Inlines.Add(Sprache.T(davor));
            // new Uri throws on an address that is not absolute, so callers pass full addresses.
            var link = new Hyperlink(new Run(adresse)) { NavigateUri = new Uri(adresse), Foreground = akzent };
            // The default shell handler opens the address; if that fails the exception is
            // swallowed because the address stays readable in the dialog, and Handled stops any
            // further navigation handling.
            link.RequestNavigate += (_, ereignis) =>
            {
                try { Process.Start(new ProcessStartInfo(ereignis.Uri.AbsoluteUri) { UseShellExecute = true }); }
                catch (Exception) { /* kein Browser — die Adresse steht da */ }
                ereignis.Handled = true;
            };
            hinweis.Inlines.Add(link);
            if (danach.Length > 0)
                hinweis.Inlines.Add(Sprache.T(danach));
            return hinweis;
        }

        // Shows only the file name of the recording, not its folder, plus duration and video size.
        zeile("Aufnahme", $"{Path.GetFileName(wunsch.Aufnahme)} · {Kampfmoment.Zeitstempel(wunsch.Dauer)} · {wunsch.Videobreite}×{wunsch.Videohoehe}");
        // The total route shows the frame interval and, only when AbSekunde is above 0, the resume
        // point; the guided route uses plan.Anfragen as the number of spots and picks the singular
        // text when it is exactly 1.
        zeile("Weg", wunsch.Weg == Kiweg.Total
            ? Sprache.T("KI total — ein Bild alle {0:0} s", wunsch.Abstand) +
                (wunsch.AbSekunde > 0 ? Sprache.T(", weiter ab {0}", Kampfmoment.Zeitstempel(wunsch.AbSekunde)) : string.Empty)
            : Sprache.T(plan.Anfragen == 1
                ? "KI geführt — {0} Stelle, je ±{1} s, ein Bild je Sekunde ({2} Bilder), nur der gezogene Bereich"
                : "KI geführt — {0} Stellen, je ±{1} s, ein Bild je Sekunde ({2} Bilder), nur der gezogene Bereich",
                plan.Anfragen, wunsch.Umkreis, plan.Bilder));
        // The count is an upper bound; open events are joined with commas, or a dash when none are
        // left.
        zeile("Anfragen höchstens",
            Sprache.T("{0} — endet früher, sobald jedes Ereignis sein Ziel ({1}) hat. Noch offen: {2}.",
                gesamt(plan.Anfragen), ziel, offen.Count > 0 ? string.Join(", ", offen) : "—"),
            fett: true);
        // When ersatz is set, the fallback provider follows the provider name in parentheses.
        zeile("KI", wunsch.Anbietername + (ersatz.Length > 0 ? " (" + ersatz + ")" : string.Empty),
            tip: "Wer zuerst gefragt wird, steht unter ⚙ Einstellungen → KI-Zugang → «Primäre KI».", fett: true);
        // The comparison is exact and case-sensitive; this flag drives every later choice between
        // subscription/local wording and Google pricing and limits.
        bool openAi = plan.Wunsch.Anbieter == "openai";
        if (openAi)
        {
            zeile("Modell und Tarif", wunsch.Modell + " · " +
                (wunsch.Kosten == Kikosten.Lokal ? Sprache.T("lokal auf diesem Rechner") : Sprache.T("im Abo mit Tageskontingent")));
        }
        else
        {
            // For Google the tariff follows wunsch.Kostenlos, and the per-million-token prices are
            // appended only when the plan knows a price, formatted invariantly with two decimals
            // (0.3 becomes "0.30").
            var tarif = wunsch.Kostenlos
                ? Sprache.T("kostenlos (⚙ KI-Zugang → «Tarif»)")
                : Sprache.T("mit Abrechnung (⚙ KI-Zugang → «Tarif»)");
            zeile("Modell und Tarif", wunsch.Modell + " · " + tarif +
                (plan.Preis is { } modellpreis
                    ? Sprache.T(" · {0} USD je 1 Mio. Eingabe-Token, {1} USD je 1 Mio. Ausgabe-Token",
                        modellpreis.Eingabe.ToString("0.00", CultureInfo.InvariantCulture),
                        modellpreis.Ausgabe.ToString("0.00", CultureInfo.InvariantCulture))
                    : string.Empty));
        }
        // The total route states tokens per frame with the tile count from Bildtoken.Kacheln at
        // 258 per tile; the guided route gives only an estimate per cut-out.
        string token = wunsch.Weg == Kiweg.Total
            ? Sprache.T("{0} je Bild ({1}×{2} = {3} Kacheln à {4})",
                gesamt(plan.TokenJeBild), plan.BildbreiteTotal, plan.BildhoeheTotal,
                Bildtoken.Kacheln(plan.BildbreiteTotal, plan.BildhoeheTotal), 258)
            : Sprache.T("≈ {0} je Ausschnitt ({1} je Kachel)", gesamt(plan.TokenJeBild), 258);
        // Adds instruction tokens, the answer cap per request and the run totals for input and
        // output.
        token += Sprache.T(" · Anweisung ≈ {0} · Antwort höchstens {1} je Anfrage · zusammen höchstens {2} Eingabe- und {3} Ausgabe-Token",
            gesamt(plan.AnweisungToken), plan.AntwortToken, gesamt(plan.Eingabetoken), gesamt(plan.Ausgabetoken));
        zeile("Token", token,
            tip: "Bilder nach der Regel von Google: bis 384×384 Bildpunkte 258 Token, grössere in Kacheln von etwa min(Breite, Höhe) / 1,5 zu je 258. Die Anweisung ist mit 3 Zeichen je Token geschätzt (Deutsch braucht mehr Token als Englisch). Die Antwort ist in der Anfrage auf höchstens diese Zahl begrenzt; was wirklich kam, zählt der Lauf aus der Antwort mit.");

        // Four cases: openai (always 0 CHF), price unknown (warning colour), free tier, and
        // billed.
        string preis;
        Brush? arbeit = null;                    // Warnfarbe, wo der Preis des Modells unbekannt ist
        if (openAi)
        {
            preis = wunsch.Kosten == Kikosten.Lokal
                ? Sprache.T("0 CHF — läuft auf deinem Rechner, kein Preis je Anfrage")
                : Sprache.T("0 CHF je Anfrage — im Abo enthalten, es zählt nur das Tageskontingent");
        }
        else if (plan.Preis is null)
        {
            preis = wunsch.Kostenlos
                ? "0 CHF im kostenlosen Tarif — Preis des Modells unbekannt (nicht in der Preisliste)"
                : "Preis unbekannt — dieses Modell steht nicht in der Preisliste";
            arbeit = warn;
        }
        else if (wunsch.Kostenlos)
        {
            // Even in the free tier the billed maximum is shown, recomputed by Kiplan.Rechnen on a
            // copy with Kostenlos = false; a missing cost there shows as 0.
            preis = Sprache.T("0 CHF — kostenloser Tarif (bei Abrechnung wären es höchstens {0})",
                Kiplan.Geld(Kiplan.Rechnen(wunsch with { Kostenlos = false }).KostenUsd ?? 0, "USD"));
        }
        else
        {
            // Reached only with a known price and billing; .Value throws if the plan left
            // KostenUsd or KostenChf null, so Kiplan must fill both in that case.
            preis = Sprache.T("höchstens {0} ≈ {1}", Kiplan.Geld(plan.KostenUsd!.Value, "USD"), Kiplan.Geld(plan.KostenChf!.Value, "CHF"));
        }
        // A null farbe falls back to the normal text brush inside zeile.
        zeile("Kosten", preis, farbe: arbeit, fett: true);
        if (!openAi)
        {
            // Two continuation rows under the cost, only for Google: the price list date with the
            // exchange rate, then the pricing source link.
            zeile("", Sprache.T("{0} · Kurs ≈ {1} CHF je USD (⚙ KI-Zugang)", Kipreise.Datum, wunsch.ChfJeUsd.ToString("0.00", CultureInfo.InvariantCulture)), leise);
            zeile("", hinweislink("Quelle: ", "https://ai.google.dev/gemini-api/docs/pricing"));
        }

        var abEnde = plan.WeiterAb;   // an diesem Zeitpunkt setzen die Limits zurück
        // Three cases: openai explains the subscription quota or local service; a known daily
        // limit adds the report date in local time, today's counts, remaining requests (null shown
        // as 0) and whether they cover the whole run or only up to a recording time; otherwise the
        // limit is reported as unknown. Each ends with the reset time from WeiterAb.
        string rest;
        if (openAi)
        {
            // das Abo zählt nicht Anfragen, sondern das Tageskontingent —
            // wie viel noch geht, sagt der Anbieter; «Weiter» setzt dort an
            rest = (wunsch.Kosten == Kikosten.Lokal
                    ? Sprache.T("keins — der Dienst läuft auf deinem Rechner.")
                    : Sprache.T("das Tageskontingent deines Abos — wie viel noch geht, zeigt der Anbieter (bei Swisscom myAI unter Einstellungen → API-Keys → «API-Nutzung»). Ist es aufgebraucht, hält der Lauf an; «Weiter» setzt an derselben Stelle fort."))
                + Sprache.T(" Heute gestellt: {0}, abgewiesen: {1}. Ein neuer Tag beginnt am {2:dd.MM. HH:mm} Uhr.",
                    gesamt(kontingent.Gestellt), gesamt(kontingent.Abgewiesen), abEnde);
        }
        // was Google für heute zum Limit sagt, mit Datum
        else if (kontingent.ProTag is { } grenze)
            rest = Sprache.T("{0} Anfragen je Tag für {1}", gesamt(grenze), wunsch.Modell) +
                (kontingent.Gemeldet is { } zeit ? Sprache.T(" (von Google gemeldet am {0:dd.MM.yyyy})", zeit.ToLocalTime()) : string.Empty) +
                Sprache.T(" · heute von der Sendezentrale gestellt: {0}, abgewiesen: {1} (kostenlos)",
                    gesamt(kontingent.Gestellt), gesamt(kontingent.Abgewiesen)) +
                Sprache.T(" · reicht heute noch für {0} Anfragen", gesamt(plan.HeuteNoch ?? 0)) +
                (plan.ReichtHeute == true
                    ? Sprache.T(" — genug für den ganzen Lauf.")
                    : plan.HeuteBisSekunde is { } bis
                        ? Sprache.T(" — bis etwa {0} der Aufnahme.", Kampfmoment.Zeitstempel(bis))
                        : ".") +
                Sprache.T(" Der Tag des Kontingents beginnt neu am {0:dd.MM. HH:mm} Uhr — dort geht «Weiter» an derselben Stelle weiter.", abEnde);
        else
            rest = Sprache.T("unbekannt — Google nennt die Limits nur in AI Studio. Die Sendezentrale merkt sich das Limit, sobald Google eine Anfrage abweist (die kostet nichts).") +
                Sprache.T(" Heute gestellt: {0}, abgewiesen: {1}. Ein neuer Tag beginnt am {2:dd.MM. HH:mm} Uhr.",
                    gesamt(kontingent.Gestellt), gesamt(kontingent.Abgewiesen), abEnde);
        // Only the Google free tier shows the limit in warning colour and bold, since there the
        // limit, not money, stops the run.
        zeile("Tageslimit", rest, !openAi && wunsch.Kostenlos ? warn : null, fett: !openAi && wunsch.Kostenlos);
        if (!openAi)
            zeile("", hinweislink("Deine Limits: ", "https://aistudio.google.com/rate-limit"));

        // From one hour on, whole hours plus two-digit minutes (125 min gives "2 h 05 min"); below
        // that, minutes rounded up and at least 1 (12.3 min gives "13 min", 0.2 min gives "1
        // min").
        var dauer = plan.Dauer;
        string dauerText = dauer.TotalHours >= 1
            ? $"{(int)dauer.TotalHours} h {dauer.Minutes:00} min"
            : $"{Math.Max(1, (int)Math.Ceiling(dauer.TotalMinutes))} min";
        // Seconds per request are shown without decimals.
        zeile("Dauer", Sprache.T("etwa {0} ({1:0} s je Anfrage, ohne Wartezeiten bei «zu viele Anfragen») — kürzer, wenn das Ziel früher erreicht ist",
            dauerText, plan.JeAnfrage));

        // der Schlüssel nur als Zeichen: hinterlegt oder nicht
        var zeileSchluessel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        // Without the required key the row shows the empty mark and the warning text from
        // Kiwahl.Fehlt, labelled by provider.
        if (!schluessel)
        {
            // The mark only says present or absent; the key itself is never shown.
            zeileSchluessel.Children.Add(new Hinterlegtzeichen(false));
            zeileSchluessel.Children.Add(new TextBlock { Text = Kiwahl.Fehlt(Kiaufgabe.Bildanalyse), Foreground = warn, TextWrapping = TextWrapping.Wrap });
            zeile(openAi ? "Schlüssel" : "Gemini-Schlüssel", zeileSchluessel);
        }
        else if (openAi)
        {
            // läuft der Dienst auf dem Rechner, braucht er keinen Schlüssel
            zeileSchluessel.Children.Add(new Hinterlegtzeichen(openAiSchluessel));
            // A missing openai key is only noted, more softly worded for the local service.
            if (!openAiSchluessel)
                zeileSchluessel.Children.Add(new TextBlock { Text = wunsch.Kosten == Kikosten.Lokal ? Sprache.T("keiner — lokal nicht nötig") : Sprache.T("keiner hinterlegt"), Foreground = leise });
            zeile("Schlüssel", zeileSchluessel);
        }
        else
        {
            // Google with a key shows just the present mark.
            zeileSchluessel.Children.Add(new Hinterlegtzeichen(true));
            zeile("Gemini-Schlüssel", zeileSchluessel);
        }

        // The text differs by route: full frames for total, only the drawn areas for guided; the
        // tooltip lists what is never sent.
        zeile(openAi ? Sprache.T("An {0} geht", wunsch.Anbietername) : "An Google geht",
            wunsch.Weg == Kiweg.Total
                ? "nur Bilder aus dem Spiel (1280 breit), die Namen der gesuchten Ereignisse und — bei Kill und Tod — dein Name im Spiel"
                : "nur die gezogenen Bereiche als Bilder, die Namen der gesuchten Ereignisse und — bei Kill und Tod — dein Name im Spiel",
            tip: "Keine Aufnahme, kein Ton, keine Dateinamen, kein Kanal. Die Funde kommen als Vorschläge (gelb) in die Beispiele — du bestätigst oder verwirfst jeden.");

        // Knöpfe
        var starten = new Button { Content = fortsetzen ? "Weiter" : "Starten", IsDefault = true, Padding = new Thickness(16, 5, 16, 5), Margin = new Thickness(0, 0, 6, 0) };
        // The owner's Hauptknopf style replaces the default button look.
        starten.Style = (Style)besitzer.FindResource("Hauptknopf");
        // Start stays disabled without a key or with a plan of zero requests, so Enter through
        // IsDefault then does nothing.
        starten.IsEnabled = schluessel && plan.Anfragen > 0;
        // IsCancel lets Escape close the dialog, and ShowDialog then returns false.
        var verzichten = new Button { Content = "Abbrechen", IsCancel = true, Padding = new Thickness(16, 5, 16, 5) };
        // Setting DialogResult closes a dialog opened with ShowDialog and makes it return true; it
        // is valid only on a window shown that way.
        starten.Click += (_, _) => { fenster.DialogResult = true; };    // Schliessen ohne «Starten» heisst Abbrechen
        var knoepfe = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20, 8, 20, 16),
        };
        knoepfe.Children.Add(starten);
        knoepfe.Children.Add(verzichten);

        // The grid sits above the right-aligned button row in one vertical stack.
        fenster.Content = new StackPanel { Children = { raster, knoepfe } };
        // The window is returned unshown, so a caller can inspect its content or pass it to
        // ShowDialog as Zeigen does.
        return new Aufbau(fenster);
    }

    /// <summary>Ein gebauter Dialog, sichtbar oder nicht.</summary>
    public sealed record Aufbau(Window Fenster);
}
