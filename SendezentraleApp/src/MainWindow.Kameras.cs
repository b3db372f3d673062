using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Sendezentrale.Einrichtung;
using Sendezentrale.Regie;
using Sendezentrale.Overlay;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.App;

/// Kameras: welches Gerät ein Kamera-Element zeigt, und die Kameraliste —
/// woher die Kameras kommen, wie das Bild liegt, und wie eine Kamera ans
/// Mikrofon hängt.
public partial class MainWindow
{
  // ── Kameras ────────────────────────────────────────────────────────────

  private async Task KamerageraeteLadenAsync(Designelement el)
  {
    var quelle = Kamerabild.QuelleVon(el, _einstellungen.KameraQuelle);

    var namen = new List<string>();
    try { if (!OhneGeraete) namen.AddRange(await AufnahmegeraeteListeAsync()); }
    catch (System.Exception e) { RegieMelden(T("Kameras von Windows lesen: {0}", e.Message)); }
    // OBS is asked only when Windows gave no names. That covers a failed read, an empty result and
    // runs without devices, and only if the element has a source. OBS's default entry is skipped,
    // because it is not a device name.
    if (namen.Count == 0
        && _obs is { Verbunden: true } o
        && quelle.Length > 0)
      try { namen.AddRange((await o.GeraeteAsync(quelle, "video_device_id")).Where(g => !g.IstStandard).Select(g => g.Name)); }
      catch (System.Exception e) { RegieMelden(T("Kameras aus OBS lesen: {0}", e.Message)); }

    // Einmal je Name, virtuelle Anschlüsse ans Listenende — und alphabetisch.
    _kamerageraete = namen.Where(n => n.Trim().Length > 0).Distinct(System.StringComparer.OrdinalIgnoreCase)
                          .OrderBy(n => Geraetewahl.IstVirtuell(n) ? 1 : 0)
                          .ThenBy(n => n, System.StringComparer.CurrentCultureIgnoreCase)
                          .ToList();

    // Wer die Liste aufklappt, sieht sie.
    if (ElementAusAuswahl() is { Typ: "kamera" } a)
      KamerageraetFelderZeigen(a);
  }

  private async void KameraGeraet_Aufgeklappt(object sender, System.EventArgs e)
  {
    if (ElementAusAuswahl() is { Typ: "kamera" } a)
      await KamerageraeteLadenAsync(a);
  }

  /// Das gewählte Gerät des gewählten Kamera-Elements — gespeichert, und in
  /// der offenen Szenensammlung gleich in OBS gesetzt.
  private async void KameraGeraet_Changed(object sender, SelectionChangedEventArgs e)
  {
    // _elementWirdGesetzt is true while the fields are filled from code. Without this check,
    // filling them would be taken as a user change and saved back.
    if (_elementWirdGesetzt
        || OverlayGewaehlt is not { } d
        || ElementAusAuswahl() is not { Typ: "kamera" } a)
      return;
    if (KameraGeraetWahl.SelectedItem is not string name || name == KeinKamerageraet)
      return;

    var quelle = Kamerabild.QuelleVon(a, _einstellungen.KameraQuelle);
    if (quelle.Length == 0)
    {
      Melden("Erst eine Kamera-Quelle wählen (⚙ Einstellungen → Bild und Ton → Kamera).");
      return;
    }
    // Choosing the device that is already stored (ignoring case) does nothing, so reselecting does
    // not save again or touch OBS.
    if (string.Equals(_einstellungen.Kamerageraete.GetValueOrDefault(quelle), name,
                      System.StringComparison.OrdinalIgnoreCase))
      return;
    _einstellungen.Kamerageraete[quelle] = name;
    // Bild- und Tongerät der Kamera gehören zusammen.
    _einstellungen.Tongeraete[quelle] = name;
    EinstellungenSpeicher.Speichern(_einstellungen);
    KamerageraetFelderZeigen(a);

    // Gehört die Quelle zur offenen Sammlung, wird das Gerät auch in OBS
    // gesetzt. Eine andere Sammlung wartet, bis sie gebaut wird — der
    // Hinweis sagt es.
    if (_sammlungBautGerade || _obs is not { Verbunden: true } || d.Szenensammlung.Trim().Length == 0
        || !string.Equals(d.Szenensammlung.Trim(), _sammlungAktiv, System.StringComparison.OrdinalIgnoreCase))
    {
      Melden(T("«{0}»: Gerät «{1}» — gilt beim nächsten Aufbau der Szenen.", quelle, name)); return;
    }

    Melden(T("«{0}»: Gerät «{1}» — wird in OBS gesetzt …", quelle, name));
    try
    {
      // One 20-second budget covers the whole OBS round trip. A timeout ends up in the catch below
      // as a message.
      using var abbruch = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(20));
      // This pushes the format of all cameras in the design, not just this one. That is why
      // cameras without their own choice end up on the same device.
      await KameraformatAusObsAsync(_obs, d, abbruch.Token);
      Melden(T("«{0}»: Gerät «{1}» in OBS gesetzt — Kameras ohne eigene Wahl nehmen dasselbe.", quelle, name));
    }
    catch (System.Exception x) { Melden(T("Gerät in OBS setzen: {0}", x.Message)); }
  }

  /// Drehung, Spiegeln, Senkrecht-Spiegeln eines Kamera-Elements.
  private void KameraBild_Changed(object sender, RoutedEventArgs e)
  {
    if (_elementWirdGesetzt || KameraDrehungWahl is null
        || OverlayGewaehlt is not { } d
        || ElementAusAuswahl() is not { Typ: "kamera" } a)
      return;

    var quelle = Kamerabild.QuelleVon(a, _einstellungen.KameraQuelle);
    if (quelle.Length == 0)
    {
      Melden(T("Erst eine Kamera wählen (Quelle) — gedreht und gespiegelt wird das Bild einer bestimmten Kamera."));
      // The fields are shown again so the checkboxes go back to the stored state instead of
      // showing an unsaved change.
      KamerabildFelderZeigen(d, a);
      return;
    }
    // The rotation comes from the Tag of the chosen item. A missing or non-numeric Tag falls back
    // to 0 degrees.
    var grad = int.TryParse((KameraDrehungWahl.SelectedItem as ComboBoxItem)?.Tag as string, out var g) ? g : 0;
    var lage = new Bildlage(grad, KameraSpiegelnWahl.IsChecked == true, KameraSpiegelnSenkrechtWahl.IsChecked == true);

    // Orientation belongs to the camera, not to the element. Every camera element of the design
    // showing the same source changes with it, and the return value counts them.
    var anzahl = Kamerabild.Setzen(d, quelle, _einstellungen.KameraQuelle, lage);
    ElementSpeichern(d, a);
    KameraformatZeigen(d); // das Format-Schild zählt auch Drehung und Spiegeln
    BuehneZeigen();
    Melden($"«{quelle}»: {lage.Text}"
           + (anzahl > 1 ? T(" — gilt für alle {0} Kamera-Elemente mit dieser Kamera.", anzahl) : "."));
    // Gleich auch in OBS — nicht abgewartet.
    _ = KamerabildInObsSetzenAsync(d, quelle);
  }

  /// Die Kameraliste, je Kamera eine Zeile, und darunter der Stand.
  private void KamerasZeigen()
  {
    if (Kameraliste is null) return;
    // The list is brought in line before the rows are built, so row indexes match the list being
    // shown.
    _einstellungen.Kamerasnachziehen();

    Kameraliste.Items.Clear();
    for (var i = 0; i < _einstellungen.Kameras.Count; i++)
      Kameraliste.Items.Add(Kamerazeile(i));

    KamerasStand.Text = _windowskameras is null && !OhneGeraete
      ? "Lese die Kameras aus Windows …"
      : _einstellungen.Kameras.Count switch
        {
          0 => "Windows kennt keine Kamera — anschliessen und «Neu einlesen».",
          1 => "Eine Kamera.",
          _ => T("{0} Kameras. Die erste ist die Hauptkamera; im Design wählt jedes Kamera-Element, welche es zeigt.",
                 _einstellungen.Kameras.Count)
        };

    // Noch nie eingelesen: jetzt still einlesen.
    if (_windowskameras is null && !_windowskamerasLesen && !OhneGeraete)
      _ = KamerasEinlesenAsync(true);
  }

  /// Alle DirectShow-Instanzen unter ClassesRoot\CLSID\{860BB310-…}\Instance,
  /// je einmal in der 64- und der 32-Bit-Sicht der Registry.
  private static List<string> DirectShowKameras()
  {
    var namen = new List<string>();
    // Both registry views are read because a 64-bit process sees only the 64-bit registrations.
    // Devices registered only for 32-bit software would otherwise be missed.
    foreach (var ansicht in new[] { RegistryView.Registry64, RegistryView.Registry32 })
    {
      try
      {
        using var wurzel = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, ansicht);
        // An empty result from one view just moves on to the other. The same camera found in both
        // views is listed twice here; callers remove duplicates.
        using var instanzen = wurzel.OpenSubKey(@"CLSID\{860BB310-5D01-11d0-" + "BD3B-00A0C911CE86}" + @"\Instance");
        if (instanzen is null) continue;
        foreach (var instanz in instanzen.GetSubKeyNames())
        {
          using var eintrag = instanzen.OpenSubKey(instanz);
          // Entries without a readable, non-blank FriendlyName are skipped, so every name returned
          // is trimmed and not empty.
          if (eintrag?.GetValue("FriendlyName") is string n && n.Trim().Length > 0)
            namen.Add(n.Trim());
        }
      }
      catch (System.Exception e) when (e is System.Security.SecurityException
                                        or System.UnauthorizedAccessException
                                        or System.IO.IOException)
      {
        // eine Sicht nicht lesbar — die andere reicht
      }
    }
    return namen;
  }

  /// Läufe ohne Geräte (SZ_OHNE_OBS=1) lesen keine Kameras aus Windows.
  private static bool OhneGeraete =>
    System.Environment.GetEnvironmentVariable("SZ_OHNE_OBS") == "1";

  private async void KamerasEinlesen_Click(object sender, RoutedEventArgs e)
    => await KamerasEinlesenAsync();

  /// Liest die Kameras aus Windows, ordnet sie der Liste zu und nimmt auf,
  /// was Windows neu kennt — beim Aufbau der Seite und beim «Neu einlesen».
  private async Task KamerasEinlesenAsync(bool leise = false)
  {
    // While the flag is set, KamerasZeigen starts no second read. The flag is cleared in finally
    // so a failed read can start again.
    _windowskamerasLesen = true;
    IReadOnlyList<string> aufgenommen;
    try
    {
      var gelesen = await AufnahmegeraeteListeAsync();
      _windowskameras = Windowskameras.Ordnen(gelesen);
    }
    catch (System.Exception ex)
    {
      // Ohne Kameras (VM, kein Treiber) bleibt die Liste die von Hand gepflegte.
      _windowskameras = null;
      KamerasStand.Text = T("Windows nennt keine Kameras: {0}", ex.Message);
      return;
    }
    finally { _windowskamerasLesen = false; }
    // This runs only after a successful read, so a failed read never changes the stored camera
    // list.
    aufgenommen = Windowskameras.Uebernehmen(_einstellungen, _windowskameras);

    EinstellungenSichern();
    KamerasZeigen();
    StandNachziehen();
    if (aufgenommen.Count > 0)
      Melden(T("Aus Windows: {0} in die Kameraliste.", string.Join(", ", aufgenommen)));
    else if (!leise)
      Melden(T("Windows nennt {0} Kamera(s) — alle stehen schon in der Liste.", _windowskameras.Count));

    // Wartet die Design-Prüfung noch auf die Kameras: hier nachholen.
    if (StartDesignkasten.Visibility == Visibility.Visible && !_designpruefungLaeuft)
    {
      DesignpruefungLaufen();
      DesignpruefungZeigen();
    }
  }

  /// Eine Zeile: Name (direkt umbenennbar), Format, umherschieben, entfernen.
  /// «Haupt» bekommt die erste, «nicht angeschlossen» die, deren Gerät Windows
  /// nicht nennt.
  private UIElement Kamerazeile(int platz)
  {
    var kamera = _einstellungen.Kameras[platz];
    var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

    // Name: beim Verlassen des Feldes umbenennen.
    var name = new TextBox { Text = kamera.Name, Tag = platz };
    name.LostFocus += KameraNameFeld_LostFocus;
    Grid.SetColumn(name, 0);

    // Format: eine der eingebauten Grössen oder eine eigene Eingabe.
    var formatwahl = new ComboBox
    {
      IsEditable = true, Margin = new Thickness(6, 0, 0, 0), Tag = platz,
      ItemsSource = Kamera.Formate.Select(o => o.Anzeige).ToList(),
      Text = kamera.Formattext,
      ToolTip = "Was diese Kamera liefert — Breite×Höhe. Ist OBS verbunden, gilt eine neue Grösse dort sofort; beim «Erstellen» wird sie in OBS eingestellt."
    };
    formatwahl.LostFocus += KameraFormat_LostFocus;
    formatwahl.SelectionChanged += KameraFormat_Gewaehlt;
    Grid.SetColumn(formatwahl, 1);
    grid.Children.Add(formatwahl);

    // Nicht angeschlossene Kamera: im Namensfeld abgesetzt.
    var ihrGeraet = _windowskameras is null || Windowskameras.Angeschlossen(_einstellungen, kamera, _windowskameras);
    if (!ihrGeraet) name.Foreground = (Brush)FindResource("MutedBrush");

    var schild = new TextBlock
    {
      Text = string.Join(" · ", new[] { platz == 0 ? T("Haupt") : "",
                                        !ihrGeraet ? T("nicht angeschlossen") : Geraetewahl.IstVirtuell(kamera.Name) ? T("virtuell") : "" }
                               .Where(t => t.Length > 0)),
      Foreground = (Brush)FindResource(platz == 0 && ihrGeraet ? "AccentBrush" : "MutedBrush"),
      VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
      FontSize = 11, MinWidth = 38,
      ToolTip = "Die erste Kamera gilt als Hauptkamera — sie steht überall dort, wo keine andere gewählt ist."
    };
    Grid.SetColumn(schild, 2);

    var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
    var hoch = new Button { Content = "▲", Padding = new Thickness(7, 2, 7, 2), Tag = platz,
                            ToolTip = "Nach oben — die erste ist die Hauptkamera", IsEnabled = platz > 0 };
    // Each button captures its row index. The rows are rebuilt after every change (KameraMerken),
    // so the indexes never go stale.
    hoch.Click += (_, _) => KameraSchieben(platz, -1);
    var runter = new Button { Content = "▼", Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(4, 0, 0, 0),
                              Tag = platz, ToolTip = "Nach unten",
                              IsEnabled = platz < _einstellungen.Kameras.Count - 1 };
    runter.Click += (_, _) => KameraSchieben(platz, +1);
    var weg = new Button { Content = "✕", Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(4, 0, 0, 0),
                           Tag = platz, ToolTip = "Diese Kamera entfernen" };
    weg.Click += (_, _) => KameraWeg(platz);
    knoepfe.Children.Add(hoch);
    knoepfe.Children.Add(runter);
    knoepfe.Children.Add(weg);
    Grid.SetColumn(knoepfe, 3);

    grid.Children.Add(name);
    grid.Children.Add(schild);
    grid.Children.Add(knoepfe);
    return grid;
  }

  /// Das Namensfeld einer Kamerazeile verlassen: die Kamera umbenennen — in
  /// der Liste, in den Designs und in OBS.
  private void KameraNameFeld_LostFocus(object sender, RoutedEventArgs e)
  {
    if (sender is not TextBox feld || feld.Tag is not int platz || platz >= _einstellungen.Kameras.Count) return;
    var kamera = _einstellungen.Kameras[platz];
    var neu = (feld.Text ?? string.Empty).Trim();
    // Empty input or an unchanged name restores the field text and does nothing else.
    if (neu.Length == 0 || neu == kamera.Name) { feld.Text = kamera.Name; return; }
    // Names must be unique ignoring case and surrounding spaces; the camera being renamed is
    // excluded so changing only its case is allowed.
    if (_einstellungen.Kameras.Any(k => k != kamera && string.Equals(k.Name.Trim(), neu, System.StringComparison.OrdinalIgnoreCase)))
    {
      Melden(T("«{0}» steht schon in der Liste.", neu));
      feld.Text = kamera.Name;
      return;
    }
    var alt = kamera.Name;
    kamera.Name = neu;
    // References are updated before saving, and OBS receives both names so it can rename the
    // existing source instead of creating one.
    KameraUmbenannt(alt, neu);
    KameraMerken();
    _ = KameraInObsAsync(neu, alt, false);
  }

  private void KameraFormat_LostFocus(object sender, RoutedEventArgs e)
  {
    if (sender is ComboBox format) KameraFormatSetzen(format, null);
  }

  private void KameraFormat_Gewaehlt(object sender, SelectionChangedEventArgs e)
  {
    // A selection change passes the selected item because the combo's Text is not yet updated at
    // that point.
    if (sender is ComboBox format) KameraFormatSetzen(format, format.SelectedItem as string);
  }

  /// Das Format einer Kamerazeile übernehmen — gespeichert und, wenn es sich
  /// ändert, in OBS eingestellt.
  private void KameraFormatSetzen(ComboBox format, string? gewaehlt)
  {
    if (format.Tag is not int platz || platz >= _einstellungen.Kameras.Count) return;
    var kamera = _einstellungen.Kameras[platz];
    // Only the text before a parenthesis is taken as the format, so "1920x1080 (16:9)" yields
    // "1920x1080".
    var fmt = (gewaehlt ?? format.Text ?? string.Empty).Trim().Split('(')[0].Trim();
    var akt = kamera.Formattext;
    kamera.FormatSetzen(fmt);
    // When the camera's format text does not change, the field is reset to the current text and
    // neither saving nor OBS is triggered.
    if (kamera.Formattext == akt) { format.Text = akt; return; }
    KameraMerken();
    _ = KameraInObsAsync(kamera.Name, null, true);
  }

  /// Nach jeder Änderung: nachziehen, sichern, nachzählen, zeigen.
  private void KameraMerken()
  {
    _einstellungen.Kamerasnachziehen();
    EinstellungenSichern();
    KamerasZeigen();
    StandNachziehen();
  }

  private void KameraSchieben(int platz, int wohin)
  {
    var ziel = platz + wohin;
    // Index 0 moving up, or the last one moving down, is ignored, though the buttons are disabled
    // there anyway.
    if (ziel < 0 || ziel >= _einstellungen.Kameras.Count) return;
    (_einstellungen.Kameras[platz], _einstellungen.Kameras[ziel]) = (_einstellungen.Kameras[ziel], _einstellungen.Kameras[platz]);
    KameraMerken();
  }

  private void KameraWeg(int platz)
  {
    if (platz < 0 || platz >= _einstellungen.Kameras.Count) return;
    var kamera = _einstellungen.Kameras[platz];
    if (MessageBox.Show(this, T("Die Kamera «{0}» aus der Liste nehmen?\n\nIn OBS bleibt sie stehen. Designs, die sie zeigen, fallen auf die Hauptkamera zurück.", kamera.Name),
                        T("Kamera entfernen"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
      return;
    _einstellungen.Kameras.RemoveAt(platz);
    // Nicht vergessen, sondern ausgeblendet: in OBS bleibt die Quelle stehen.
    if (!_einstellungen.KamerasAusgeblendet.Contains(kamera.Name, System.StringComparer.OrdinalIgnoreCase))
      _einstellungen.KamerasAusgeblendet.Add(kamera.Name);
    // With no camera left, the main camera source is cleared, so no element keeps pointing at a
    // removed camera.
    if (_einstellungen.Kameras.Count == 0) _einstellungen.KameraQuelle = "";
    KameraMerken();
  }

  private void KameraHinzu_Click(object sender, RoutedEventArgs e)
  {
    var name = global::Sendezentrale.App.Abfragefenster.Fragen(
      this, "Kamera hinzufügen",
      "Wie heisst die Quelle in OBS?",
      "Kamera " + (_einstellungen.Kameras.Count + 1));
    if (name is null) return;
    name = name.Trim();
    if (name.Length == 0) return;
    // Names are unique ignoring case, matching the case-insensitive lookups used everywhere else.
    if (_einstellungen.Kameras.Any(k => string.Equals(k.Name, name, System.StringComparison.OrdinalIgnoreCase)))
    {
      Melden(T("«{0}» steht schon in der Liste.", name)); return;
    }
    // Was unter demselben Namen zuletzt ausgeblendet wurde, kommt zurück.
    _einstellungen.KamerasAusgeblendet.RemoveAll(n =>
      string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase));
    _einstellungen.Kameras.Add(new Kamera { Name = name });
    KameraMerken();
    Melden(T("Kamera «{0}» eingetragen.", name));
  }

  /// Eine umbenannte Kamera: Gerätezuordnungen, Pegel und die Kamera-Elemente
  /// der Designs ziehen auf den neuen Namen um.
  private void KameraUmbenannt(string alt, string neu)
  {
    // Remove followed by setting the value moves an entry to the new key. A missing old key leaves
    // the table as it is.
    foreach (var tabelle in new[] { _einstellungen.Kamerageraete, _einstellungen.Tongeraete })
      if (tabelle.Remove(alt, out var geraet))
        tabelle[neu] = geraet;

    foreach (var p in _einstellungen.Tonpegel.Where(p =>
               string.Equals(p.Quelle.Trim(), alt, System.StringComparison.OrdinalIgnoreCase)))
      p.Quelle = neu;

    // Die Designs tragen denselben Namen im Quelle-Feld ihrer Kamera-Elemente.
    foreach (var d in Designs)
    {
      var geaendert = false;
      foreach (var e in d.Elemente.Where(e =>
                 e.Typ == "kamera" && string.Equals(e.Quelle.Trim(), alt, System.StringComparison.OrdinalIgnoreCase)))
      { e.Quelle = neu; geaendert = true; }
      // Only designs that really changed are written, so untouched design files stay as they are.
      if (geaendert) OverlayDesignSpeichern(d);
    }
  }

  /// Eine geänderte Kamera in der offenen Szenensammlung: unter neuem Namen
  /// die alte Quelle umbenennen, bei neuem Format die Auflösung in OBS
  /// einstellen und das Bild des Designs nachziehen.
  private async Task KameraInObsAsync(string name, string? alterName, bool formatNeu)
  {
    if (_obs is not { Verbunden: true } obs)
    {
      Melden(T("«{0}»: gespeichert — OBS läuft nicht, gilt beim nächsten Aufbau der Szenen.", name));
      return;
    }
    if (_sammlungBautGerade)
    {
      Melden(T("«{0}»: gespeichert — die Szenensammlung wird gerade gebaut, das gilt beim nächsten Aufbau.", name));
      return;
    }

    try
    {
      using var abbruch = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(20));
      var eingaenge = await obs.EingaengeAsync(abbruch.Token);
      bool GibtEs(string quelle) =>
        eingaenge.Any(q => string.Equals(q.Item1, quelle, System.StringComparison.OrdinalIgnoreCase));

      // OBS renames only when the old source exists and the new name is free, so an existing input
      // is never overwritten. The inputs are read again so the check below sees the new name.
      if (alterName != null && GibtEs(alterName) && !GibtEs(name))
      {
        await obs.QuelleUmbenennenAsync(alterName, name, abbruch.Token);
        Melden(T("In OBS umbenannt: «{0}» → «{1}» (in «{2}»; die Sammlungen anderer Designs beim nächsten «Erstellen»).",
                 alterName, name, _sammlungAktiv));
        eingaenge = await obs.EingaengeAsync(abbruch.Token);
      }
      if (!GibtEs(name))
      {
        Melden(T("«{0}»: gespeichert — in der offenen Sammlung «{1}» gibt es diese Kamera nicht.", name, _sammlungAktiv));
        return;
      }

      if (!formatNeu) return;
      var format = _einstellungen.Kameras.FirstOrDefault(k =>
        string.Equals(k.Name, name, System.StringComparison.OrdinalIgnoreCase))?.Format;
      // A null format means detect: OBS keeps the source's own resolution and nothing is pushed.
      if (format is not { } f) return; // «Erkennen» — OBS nimmt die Quelle, wie sie ist
      var aufloesung = await obs.KameraaufloesungSicherstellenAsync(name, f, abbruch.Token, true);
      // "?" is the answer used when OBS lists no resolutions for the camera.
      Melden(aufloesung == "?"
        ? T("«{0}»: OBS nennt keine Auflösungen dieser Kamera.", name)
        : T("«{0}»: Auflösung {1} in OBS eingestellt.", name, aufloesung));

      // Only the design whose collection is open gets its picture updated. Designs with a blank
      // collection never match.
      var design = Designs.FirstOrDefault(d =>
        d.Szenensammlung.Trim().Length > 0
        && string.Equals(d.Szenensammlung.Trim(), _sammlungAktiv, System.StringComparison.OrdinalIgnoreCase));
      if (design is not null) await KamerabildInObsSetzenAsync(design, name);
    }
    catch (System.Exception x) { Melden(T("«{0}» in OBS: {1}", name, x.Message)); }
  }

  /// <summary>
  /// An empty stage scene means none is chosen, and the layout is then worked out without a scene.
  /// </summary>
  private string? BuehnenSzeneOderNull() => _buehnenSzene.Length > 0 ? _buehnenSzene : null;
  private Designlayout BuehnenLayout(Overlaydesign d) => Layoutrechner.LayoutVon(d, BuehnenSzeneOderNull());
}
