/*
 * Plays notification sound files one after another on a chosen output device through NAudio's
 * WASAPI output, with at most three requests waiting. Spielen and Anhalten first move themselves
 * onto the WPF dispatcher, so the queue and the current output and reader fields are only changed
 * on that thread. Spielen enqueues a request and starts Naechster only when nothing is playing.
 * Each output's PlaybackStopped handler then releases it and starts the next entry. Files that
 * fail are reported through Fehler and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Sendezentrale.Einrichtung;
using Sendezentrale.Sprachen;
using Sendezentrale.Twitch;

namespace Sendezentrale.App;

/// <summary>
/// Die Banner-Meldungstöne: nacheinander am gewählten Wiedergabegerät abgespielt, höchstens drei wartend.
/// </summary>
internal sealed class Meldungsspieler : IDisposable
{
    /// <summary>
    /// Requests that arrive while three are waiting are dropped silently; the sound already playing
    /// has been dequeued and does not count.
    /// </summary>
    private const int HoechstensWartend = 3; // drei hintereinander — eine endlose Schlange ist kein Banner mehr
    /// <summary>
    /// Each entry holds a file path, a device ID (empty means the default device) and a volume in
    /// percent.
    /// </summary>
    private readonly Queue<(string Datei, string Geraet, int Prozent)> _wartend = new();
    /// <summary>
    /// Non-null exactly while a sound is set up or playing; Spielen uses it to decide whether the
    /// queue must be started.
    /// </summary>
    private WasapiOut? _ausgabe;
    private MediaFoundationReader? _leser;

    public event Action<string>? Fehler;

    private static System.Windows.Threading.Dispatcher Oberflaeche
        => System.Windows.Application.Current.Dispatcher;

    public void Spielen(string datei, string geraet, int prozent)
    {
        // The call returns before anything is queued, so a caller on another thread cannot rely on
        // the request being in the queue yet.
        if (!Oberflaeche.CheckAccess())
        { Oberflaeche.BeginInvoke(() => Spielen(datei, geraet, prozent)); return; }
        if (_wartend.Count >= HoechstensWartend) return;
        _wartend.Enqueue((datei, geraet, prozent));
        // When a sound is already playing, its PlaybackStopped handler picks this entry up later.
        if (_ausgabe == null) Naechster();
    }

    public void Anhalten()
    {
        if (!Oberflaeche.CheckAccess())
        { Oberflaeche.BeginInvoke(Anhalten); return; }
        _wartend.Clear();
        Freigeben();
    }

    private void Naechster()
    {
        // The loop only goes round again after a failure; a successful start returns right after
        // Play.
        while (_wartend.Count > 0)
        {
            var (datei, geraet, prozent) = _wartend.Dequeue();
            try
            {
                _leser = new MediaFoundationReader(datei);
                var lautstaerke = new VolumeSampleProvider(_leser.ToSampleProvider())
                { Volume = Math.Clamp(prozent, 0, 100) / 100f };
                var ausgabe = new WasapiOut(Geraet(geraet), NAudio.CoreAudioApi.AudioClientShareMode.Shared, true, 80);
                // Set before the handler is attached and before Init, so the handler's identity
                // check sees this instance as the current one.
                _ausgabe = ausgabe;
                ausgabe.PlaybackStopped += (_, _) =>
                {
                    // Compares the captured local with the field; after Freigeben or a newer sound
                    // they differ, and the stale event is ignored.
                    if (!ReferenceEquals(ausgabe, _ausgabe)) return; // ein Anhalten hat schon aufgeräumt
                    Freigeben();
                    Naechster(); // der nächste Klang
                };
                ausgabe.Init(lautstaerke);
                ausgabe.Play();
                return;
            }
            catch (Exception ex)
            {
                // Releases whatever reader or output was already built, so _ausgabe is null again
                // before the next attempt.
                Freigeben();
                Fehler?.Invoke(Sprache.T("Meldungston «{0}» liess sich nicht abspielen: {1}", Path.GetFileName(datei), ex.Message));
                // den nächsten versuchen — eine kaputte Datei hängt den Banner nicht auf
            }
        }
    }

    private void Freigeben()
    {
        var ausgabe = _ausgabe;
        // Cleared before Dispose, so a PlaybackStopped raised during disposal fails the identity
        // check and does not restart the queue.
        _ausgabe = null;
        try { ausgabe?.Dispose(); } catch { }
        try { _leser?.Dispose(); } catch { }
        _leser = null;
    }

    private static NAudio.CoreAudioApi.MMDevice Geraet(string kennung)
    {
        using var geraete = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        // An empty ID, an unknown ID or a device that is not active all fall back to the default
        // multimedia render endpoint.
        if (kennung.Length > 0)
            try
            {
                var gewaehlt = geraete.GetDevice(kennung);
                if (gewaehlt.State == NAudio.CoreAudioApi.DeviceState.Active) return gewaehlt;
            }
            catch { } // das gewählte Gerät gibt es nicht mehr — das Standardgerät gilt
        return geraete.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
    }

    /// <summary>Die Wiedergabegeräte für die Meldungstöne: die Vorgabe, dann die vorhandenen aufsteigend.</summary>
    public static IReadOnlyList<Auswahloption> Geraete()
    {
        // The preset entries always come first; if enumeration throws, only they are returned.
        var geraete = new List<Auswahloption>(Meldungstoene.GeraeteVorgabe);
        try
        {
            using var aufzaehlung = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            geraete.AddRange(aufzaehlung
                .EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active)
                .Select(g => new Auswahloption(g.ID, g.FriendlyName))
                .OrderBy(o => o.Anzeige, StringComparer.CurrentCultureIgnoreCase));
        }
        catch { }
        return geraete;
    }

    /// <summary>
    /// Disposal is the same as Anhalten, including the hop onto the dispatcher, so the queue is
    /// cleared asynchronously when called off the UI thread.
    /// </summary>
    public void Dispose() => Anhalten();
}
