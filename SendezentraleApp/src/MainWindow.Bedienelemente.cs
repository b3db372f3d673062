using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Sendezentrale.Betrieb;
using Sendezentrale.Erkennung;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Twitch;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    private FrameworkElement Bedienelement(Einstellungspunkt punkt)
    {
        var wert = punkt.Wert(_einstellungen);

        switch (punkt.Art)
        {
            case Feldart.Schalter:
            {
                // «Mit Windows starten» steht nicht in der Datei, sondern in der
                //  Windows-Registrierung — der Schalter zeigt also den wahren Stand.
                var an = wert as bool? ?? false;
                if (punkt.Kennung == "MitWindowsStarten")
                {
                    // The registry entry, not the stored value, decides the switch, and the stored
                    // value is overwritten to match so the file does not contradict what Windows
                    // will actually do.
                    an = Autostart.Eingetragen;
                    _einstellungen.MitWindowsStarten = an;
                }
                var schalter = new CheckBox { IsChecked = an, Tag = punkt };
                schalter.Checked += Feld_Geaendert;
                schalter.Unchecked += Feld_Geaendert;
                _felder[punkt.Kennung] = schalter;
                return schalter;
            }

            case Feldart.Kennwort:
            {
                // Das Kennwortfeld zeigt nie, was gespeichert ist; vor dem Ablegen
                //  wird der Inhalt geschützt.
                var reihe = new StackPanel { Orientation = Orientation.Horizontal };
                var feld = new PasswordBox { Width = 260, Tag = punkt };
                feld.PasswordChanged += Kennwort_Geaendert;
                reihe.Children.Add(feld);
                reihe.Children.Add(new Hinterlegtzeichen(punkt.Gefuellt(_einstellungen)));
                _felder[punkt.Kennung] = feld;
                return reihe;
            }

            case Feldart.Anmeldung:
                // Die Anmeldung läuft nur über die Knöpfe beim Sachgebiet «Kanäle»
                // — das Feld ist eine Anzeige, die den Stand spiegelt.
                var standreihe = new StackPanel { Orientation = Orientation.Horizontal };
                standreihe.Children.Add(new TextBlock
                {
                    Text = punkt.Gefuellt(_einstellungen) ? "angemeldet" : "nicht angemeldet",
                    Foreground = (Brush)FindResource(punkt.Gefuellt(_einstellungen) ? "AccentBrush" : "MutedBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0)
                });
                standreihe.ToolTip = "Die Anmeldung selbst läuft über die Knöpfe beim Sachgebiet «Kanäle».";
                return standreihe;

            case Feldart.Auswahl:
            {
                var tongeraet = Tongeraetfeld(punkt.Kennung);
                // The list of choices has three sources. Alert sound devices come from the player,
                // Windows sound devices come from Windowston when Tongeraetfeld returns a value,
                // and every other choice comes from the setting's own options. A setting without
                // options gets an empty list.
                IReadOnlyList<Auswahloption> geraete = punkt.Kennung == nameof(Einstellungen.MeldungTonGeraet)
                    ? Meldungsspieler.Geraete()
                    : tongeraet is bool windows
                        ? Windowston.Optionen(_einstellungen, windows, Windowstongeraete.Geraete(windows))
                        : punkt.Optionen ?? Array.Empty<Auswahloption>();
                var angebot = geraete.Select(o => o with { Anzeige = Sprache.T(o.Anzeige) }).ToList();
                // For a sound device field, the displayed value comes from Windowston rather than
                // from the stored value.
                if (tongeraet != null)
                    wert = Windowston.Angezeigt(_einstellungen, tongeraet.Value);
                var aktuell = wert?.ToString() ?? string.Empty;
                var auswahl = new ComboBox
                {
                    Width = 320,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Tag = punkt,
                    ItemsSource = angebot,
                    ItemTemplate = Feldvorlagen.Text(nameof(Auswahloption.Anzeige)),
                    SelectedValuePath = nameof(Auswahloption.Wert),
                    SelectedValue = (angebot.FirstOrDefault(o => o.Wert == aktuell) ?? angebot.FirstOrDefault())?.Wert
                };
                auswahl.SelectionChanged += Feld_Geaendert;
                _felder[punkt.Kennung] = auswahl;
                return auswahl;
            }

            case Feldart.Ton:
            {
                // Every alert sound setting must have a matching entry in Meldungstoene.Arten, or
                // First throws.
                var art = Meldungstoene.Arten.First(a => Meldungstoene.Kennung(a) == punkt.Kennung);
                var aktuell = wert?.ToString() ?? string.Empty;
                var vorgaben = Meldungstoene.Optionen(_einstellungen, aktuell, null).Select(o => o with { Anzeige = Sprache.T(o.Anzeige) }).ToList();
                var reihe = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left };
                var auswahl = new ComboBox
                {
                    Width = 320,
                    Tag = punkt,
                    ItemsSource = vorgaben,
                    ItemTemplate = Feldvorlagen.Text(nameof(Auswahloption.Anzeige)),
                    SelectedValuePath = nameof(Auswahloption.Wert),
                    SelectedValue = (vorgaben.FirstOrDefault(v => v.Wert == aktuell) ?? vorgaben[0]).Wert
                };
                auswahl.SelectionChanged += Feld_Geaendert;
                var vorspielen = new Button
                {
                    Content = "▶",
                    MinWidth = 34,
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(6, 0, 0, 0),
                    ToolTip = "Vorspielen"
                };
                vorspielen.Click += Meldungston_Vorspielen;
                DockPanel.SetDock(vorspielen, Dock.Right);
                reihe.Children.Add(vorspielen);
                reihe.Children.Add(auswahl);
                _felder[punkt.Kennung] = auswahl;
                return reihe;
            }

            case Feldart.Auswahlfrei:
            {
                var kästchen = new ComboBox
                {
                    Width = 320,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Tag = punkt,
                    IsEditable = true,
                    ItemsSource = punkt.Kennung == nameof(Einstellungen.WerbungKennzeichnung)
                        ? Werbekennzeichnung.Optionen(_einstellungen.WerbungKennzeichnungen).ToList()
                        : (punkt.Optionen ?? Array.Empty<Auswahloption>()).Select(o => o.Anzeige).ToList(),
                    Text = wert?.ToString() ?? string.Empty
                };
                // An editable box can be committed in two ways, by leaving it or by picking an
                // entry from the list, so both events are handled.
                kästchen.LostFocus += Feld_Geaendert;
                kästchen.SelectionChanged += Feld_Geaendert;
                _felder[punkt.Kennung] = kästchen;
                return kästchen;
            }

            case Feldart.Datei:
            case Feldart.Ordner:
            {
                var entler = new DockPanel();
                if (punkt.Kennung == nameof(Einstellungen.MeldungTonOrdner))
                {
                    var zeigen = new Button
                    {
                        Content = "Öffnen",
                        Margin = new Thickness(6, 0, 0, 0),
                        ToolTip = "Den Ordner im Explorer öffnen"
                    };
                    zeigen.Click += MeldungstonOrdner_Oeffnen;
                    DockPanel.SetDock(zeigen, Dock.Right);
                    entler.Children.Add(zeigen);
                }
                // Controls docked to the right must be added before the text box, because the last
                // child of a DockPanel fills the remaining space.
                var suche = new Button { Content = "…", MinWidth = 34, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(6, 0, 0, 0), Tag = punkt };
                suche.Click += Suchen_Click;
                DockPanel.SetDock(suche, Dock.Right);
                entler.Children.Add(suche);
                var pfadfeld = new TextBox { Text = wert as string ?? string.Empty, Tag = punkt };
                pfadfeld.LostFocus += Feld_Geaendert;
                pfadfeld.KeyDown += Feld_Taste;
                entler.Children.Add(pfadfeld);
                _felder[punkt.Kennung] = pfadfeld;
                return entler;
            }

            case Feldart.DateiOderOrdner:
            {
                // Ordner durchstöbern oder eine Datei zeigen — und wo schon etwas
                //  steht, fängt die Suche dort an.
                var reihe = new DockPanel();
                var ordnersuche = new Button
                {
                    Content = "Ordner …",
                    Margin = new Thickness(6, 0, 0, 0),
                    Tag = new Ordnersuche(punkt),
                    ToolTip = "Einen ganzen Ordner voller Bilder wählen — sie wechseln sich ab"
                };
                ordnersuche.Click += Suchen_Click;
                DockPanel.SetDock(ordnersuche, Dock.Right);
                reihe.Children.Add(ordnersuche);
                var dateisuche = new Button
                {
                    Content = "Datei …",
                    Margin = new Thickness(6, 0, 0, 0),
                    Tag = punkt,
                    ToolTip = "Ein einzelnes Bild wählen"
                };
                dateisuche.Click += Suchen_Click;
                DockPanel.SetDock(dateisuche, Dock.Right);
                reihe.Children.Add(dateisuche);
                var pfadfeld = new TextBox { Text = wert as string ?? string.Empty, Tag = punkt };
                pfadfeld.LostFocus += Feld_Geaendert;
                pfadfeld.KeyDown += Feld_Taste;
                reihe.Children.Add(pfadfeld);
                _felder[punkt.Kennung] = pfadfeld;
                return reihe;
            }

            default:
            {
                // Whole numbers and durations get a narrow box 100 units wide; all other text
                // fields stretch across the available width.
                var schmal = punkt.Art is Feldart.Zahl or Feldart.Dauer;
                var eingabe = new TextBox
                {
                    Text = Feldanzeige(punkt),
                    Tag = punkt,
                    Width = schmal ? 100 : double.NaN,
                    HorizontalAlignment = schmal ? HorizontalAlignment.Left : HorizontalAlignment.Stretch
                };
                if (punkt.Art == Feldart.Dauer)
                    eingabe.ToolTip = "Minuten:Sekunden, z. B. 03:30 — eine Zahl allein sind ganze Minuten.";
                eingabe.LostFocus += Feld_Geaendert;
                eingabe.KeyDown += Feld_Taste;
                _felder[punkt.Kennung] = eingabe;
                // The unit label is added only when a unit is set, and only then is the box
                // wrapped in a row.
                if (punkt.Einheit.Length == 0) return eingabe;

                var mitEinheit = new StackPanel { Orientation = Orientation.Horizontal };
                mitEinheit.Children.Add(eingabe);
                mitEinheit.Children.Add(new TextBlock
                {
                    Text = punkt.Einheit,
                    Foreground = (Brush)FindResource("MutedBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                });
                return mitEinheit;
            }
        }
    }

    /// <summary>Enter bestätigt das Textfeld ebenso wie Herausklicken.</summary>
    private void Feld_Taste(object sender, KeyEventArgs e)
    {
        // The key is marked as handled only for Enter; every other key keeps its usual behaviour.
        if (e.Key != Key.Enter) return;
        Feld_Geaendert(sender, e);
        e.Handled = true;
    }

    /// <summary>Übernimmt den Wert eines Schalters oder Textfelds in die
    ///  Einstellungen.</summary>
    private void Feld_Geaendert(object sender, RoutedEventArgs e)
    {
        // Only controls that carry their Einstellungspunkt in Tag are handled. An editable choice
        // box takes its typed text through AuswahlfreiUebernehmen, a sound device goes through
        // Windowston, and any other choice box gives its selected value.
        if (sender is not FrameworkElement { Tag: Einstellungspunkt punkt }) return;
        if (sender is ComboBox { IsEditable: true } frei) { AuswahlfreiUebernehmen(punkt, frei); return; }

        object? wert = sender switch
        {
            CheckBox schalter => schalter.IsChecked ?? false,
            TextBox eingabe => eingabe.Text.Trim(),
            ComboBox auswahl => auswahl.SelectedValue as string,
            _ => null
        };
        if (wert is null) return;
        if (sender is ComboBox && Tongeraetfeld(punkt.Kennung) is bool mikrofon)
        {
            // Showing the device that is already chosen is no choice.
            if (!string.Equals(Windowston.Angezeigt(_einstellungen, mikrofon), (string)wert, StringComparison.Ordinal))
                TongeraetGewaehlt(mikrofon, (string)wert);
            return;
        }
        // When a value is rejected, the user is told and all fields are rebuilt, so the box shows
        // the old value again instead of the rejected text.
        if (!punkt.Setzen(_einstellungen, wert))
        {
            Melden(punkt.Art == Feldart.Dauer
                ? Sprache.T("«{0}»: {1} passt hier nicht — bitte als Minuten:Sekunden eintragen, z. B. 03:30. Der alte Wert bleibt stehen.", Sprache.T(punkt.Titel), wert)
                : Sprache.T("«{0}»: {1} passt hier nicht — der alte Wert bleibt stehen.", Sprache.T(punkt.Titel), wert));
            FelderZeigen();
            return;
        }

        // A duration is saved as whole seconds; the field is rewritten in its normalised form, so
        // an entry of 3 is shown again as minutes and seconds.
        if (punkt.Art == Feldart.Dauer && sender is TextBox tippfeld && punkt.Wert(_einstellungen) is int sekunden)
            tippfeld.Text = Dauerformat.Zeigen(sekunden);

        // Der Eintrag in der Registrierung folgt dem Kästchen; gelingt das nicht,
        //  zeigt das Kästchen, was wirklich gilt.
        if (punkt.Kennung == nameof(Einstellungen.MitWindowsStarten))
        {
            // Autostart.Setzen returns the state that actually holds afterwards, which can differ
            // from the one asked for.
            var eingetragen = Autostart.Setzen(_einstellungen.MitWindowsStarten);
            if (eingetragen != _einstellungen.MitWindowsStarten)
            {
                _einstellungen.MitWindowsStarten = eingetragen;
                Melden(eingetragen
                    ? "«Mit Windows starten» liess sich nicht ausschalten — der Eintrag steht weiterhin in der Registrierung."
                    : "«Mit Windows starten» liess sich nicht eintragen. Läuft die Sendezentrale aus einem Bau- oder Prüfordner, trägt sie sich bewusst nicht ein.");
                // Setting IsChecked raises Checked or Unchecked again, but the second pass then
                // finds the stored value and the registry in agreement, so it does not loop.
                if (sender is CheckBox zurueckgesetzt) zurueckgesetzt.IsChecked = eingetragen;
            }
        }

        // Changing any setting that is also a dashboard tile can change which level matches, so
        // the level is worked out again and its choice box follows. The comparison avoids
        // assigning the same value, which would raise SelectionChanged once more.
        if (Leitstand.Kacheln.Any(k => k.Kennung == punkt.Kennung))
        {
            _einstellungen.LeitstandStufe = Leitstand.StufeErkennen(_einstellungen);
            if (_felder.TryGetValue(nameof(Einstellungen.LeitstandStufe), out var stufenfeld)
                && stufenfeld is ComboBox stufenauswahl
                && stufenauswahl.SelectedValue as string != _einstellungen.LeitstandStufe)
                stufenauswahl.SelectedValue = _einstellungen.LeitstandStufe;
        }

        // A chosen dashboard level sets its tiles; the fields then show them.
        if (punkt.Kennung == nameof(Einstellungen.LeitstandStufe))
        {
            Leitstand.StufeAnwenden(_einstellungen);
            Dispatcher.BeginInvoke(FelderZeigen);
        }

        if (punkt.Kennung == nameof(Einstellungen.WebAdresse)) EinbettCodeZeigen();

        if (punkt.Kennung == nameof(Einstellungen.MeldungTonOrdner))
        {
            // Wer den Ordner leert, bekommt wieder den Vorgabeordner.
            if (string.IsNullOrWhiteSpace(_einstellungen.MeldungTonOrdner))
                _einstellungen.MeldungTonOrdner = Meldungstoene.Vorgabeordner;
            // The refresh is queued rather than run at once so the field that raised this event is
            // not rebuilt while its own handler is still running; it also redisplays the default
            // folder that was just put back.
            Dispatcher.BeginInvoke(FelderZeigen);
        }

        if (punkt.Kennung == "OpenAiAdresse")
        {
            // Changing the address can change which fields are shown, so the field list is rebuilt
            // after this handler has returned.
            Dispatcher.BeginInvoke(FelderZeigen);
            var schluesselhinweis = Kiwahl.Schluesselhinweis(_einstellungen);
            if (!string.IsNullOrEmpty(schluesselhinweis))
                Dispatcher.BeginInvoke(new Action(() => Melden(schluesselhinweis)));
        }

        // The test run of the countdown is started only when it is switched on, at background
        // priority, after the settings below have been saved.
        if (punkt.Kennung == nameof(Einstellungen.EinzaehlerAn) && _einstellungen.EinzaehlerAn)
            Dispatcher.InvokeAsync(async () => await EinzaehlerProbeAsync(), DispatcherPriority.Background);

        // Saving comes after every adjustment above, so the file holds the corrected values, for
        // example the actual autostart state.
        EinstellungenSichern();
        StandNachziehen();
    }

    /// <summary>«Öffnen» beim Ordner der Meldungstöne: den Ordner im Explorer zeigen.</summary>
    private void MeldungstonOrdner_Oeffnen(object sender, RoutedEventArgs e)
    {
        var ordner = Meldungstoene.Ordner(_einstellungen, null);
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ordner) { UseShellExecute = true });
        }
        catch (Exception fehler)
        {
            Melden(Sprache.T("Der Ordner liess sich nicht öffnen: {0} — {1}", fehler.Message, ordner));
        }
    }

    /// <summary>«▶» neben einem Meldungston: den gewählten Ton vorspielen.</summary>
    private void Meldungston_Vorspielen(object sender, RoutedEventArgs e)
    {
        // The button sits in the same row as its choice box, which carries the setting.
        if (sender is not FrameworkElement { Parent: Panel reihe }
            || reihe.Children.OfType<ComboBox>().FirstOrDefault() is not { Tag: Einstellungspunkt punkt } auswahl)
            return;
        var art = Meldungstoene.Arten.First(a => Meldungstoene.Kennung(a) == punkt.Kennung);
        MeldungstonProbe(art, auswahl.SelectedValue as string ?? string.Empty);
    }

    private void Kennwort_Geaendert(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox feld || feld.Tag is not Einstellungspunkt punkt) return;

        // Ein geleertes Feld ändert nichts — der hinterlegte Wert bleibt.
        if (feld.Password.Length == 0) return;

        // Ein Schlüssel ohne festes Ziel ist ein offener Vollmacht-Zettel — wird
        //  erst abgelegt, wenn bekannt ist, wohin er gehört.
        if (punkt.Kennung == nameof(Einstellungen.OpenAiSchluesselGeschuetzt))
        {
            // SchluesselSetzen refuses the key while no address is known. The box is then cleared,
            // so a key that was typed is never kept without a destination.
            if (!Kiwahl.SchluesselSetzen(_einstellungen, EinstellungenSpeicher.Schuetzen(feld.Password)))
            {
                feld.Clear();
                Melden(Sprache.T("Zuerst die Adresse eintragen — der Schlüssel gilt nur für die Adresse, zu der er eingegeben wird."));
                return;
            }
            EinstellungenSichern();
            // The stored marker sits next to the password box in the same row and is updated only
            // from there, because the box itself never shows the saved value.
            if (feld.Parent is Panel zeile)
                foreach (var hinterlegt in zeile.Children.OfType<Hinterlegtzeichen>())
                    hinterlegt.Setzen(punkt.Gefuellt(_einstellungen));
            Melden(Sprache.T("Schlüssel hinterlegt — er wird nur an {0} gesendet.", _einstellungen.OpenAiSchluesselHost));
            StandNachziehen();
            return;
        }

        // Every other secret is protected before it reaches the settings, so the plain text is
        // never stored.
        punkt.Setzen(_einstellungen, EinstellungenSpeicher.Schuetzen(feld.Password));
        EinstellungenSichern();
        if (feld.Parent is Panel geschuetzteZeile)
            foreach (var hinterlegt in geschuetzteZeile.Children.OfType<Hinterlegtzeichen>())
                hinterlegt.Setzen(punkt.Gefuellt(_einstellungen));

        StandNachziehen();
    }

    private void Suchen_Click(object sender, RoutedEventArgs e)
    {
        Einstellungspunkt punkt;
        bool ordnerAuch;
        // The file button of a combined image field carries the setting itself. The folder button
        // carries an Ordnersuche wrapper, so the same setting can open the folder dialog instead.
        if (sender is Button { Tag: Einstellungspunkt knopfpunkt })
        {
            punkt = knopfpunkt;
            // For BilddateiOderOrdner even the single button opens the folder dialog.
            ordnerAuch = knopfpunkt.Art == Feldart.Ordner;
        }
        else if (sender is Button { Tag: Ordnersuche suche })
        {
            // Der Ordner-Knopf neben einem Bildfeld sucht im selben Feld.
            punkt = suche.Punkt;
            ordnerAuch = true;
        }
        else return;
        var vorhanden = (punkt.Wert(_einstellungen) as string ?? string.Empty).Trim();
        // The dialog starts in the folder that is already entered, or in the folder of a file that
        // is already entered. If the path does not exist, the start folder is empty.
        var ausgangsordner = Directory.Exists(vorhanden) ? vorhanden
            : File.Exists(vorhanden) ? Path.GetDirectoryName(vorhanden) ?? string.Empty : string.Empty;

        string? gewaehlt = null;
        if (ordnerAuch)
        {
            var ordnerwahl = new OpenFolderDialog { Title = Sprache.T(punkt.Titel), InitialDirectory = ausgangsordner };
            if (ordnerwahl.ShowDialog(this) == true) gewaehlt = ordnerwahl.FolderName;
        }
        else
        {
            var dateiwahl = new OpenFileDialog { Title = Sprache.T(punkt.Titel), InitialDirectory = ausgangsordner };
            if (dateiwahl.ShowDialog(this) == true) gewaehlt = dateiwahl.FileName;
        }
        // Cancelling either dialog leaves the setting unchanged.
        if (gewaehlt is null) return;

        // The result of Setzen is not checked here. The fields are rebuilt anyway, so they always
        // show what was actually stored.
        punkt.Setzen(_einstellungen, gewaehlt);
        EinstellungenSichern();
        FelderZeigen();
        StandNachziehen();
    }
}
