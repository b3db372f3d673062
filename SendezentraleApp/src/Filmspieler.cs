/*
 * Plays a video file with the Windows MediaPlayer and draws its frames into a WPF Image, without
 * any built-in player surface. Oeffnen builds the player and hooks its events. MediaOpened sizes a
 * GPU surface, a WriteableBitmap and a byte buffer to the same even dimensions. For each decoded
 * frame, BildDa copies the frame into the surface, then the buffer, then the bitmap on the
 * dispatcher thread. A generation counter, raised by Schliessen, makes callbacks from a closed
 * source do nothing, so Oeffnen may be called again at any time.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.Playback;
using static Sendezentrale.Sprachen.Sprache;
using MediaPlayer = Windows.Media.Playback.MediaPlayer;
using VideoFrame = Windows.Media.VideoFrame;

namespace Sendezentrale.App;

/// <summary>
/// Spielt eine Videodatei ab. MediaPlayer (Windows-Namensraum, keine Player-Oberfläche) dekodiert;
/// jedes Bild landet über VideoFrameAvailable in einer WPF-WriteableBitmap.
/// </summary>
public sealed class Filmspieler : IDisposable
{
    /// <summary>
    /// Player callbacks arrive on background threads, so every state change and event is marshalled
    /// through this dispatcher.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private MediaPlayer? _player;
    private VideoFrame? _flaeche;
    private WriteableBitmap? _bitmap;
    private byte[] _puffer = Array.Empty<byte>();
    /// <summary>
    /// Holds 0 or 1 and is taken and released with Interlocked.Exchange, so a frame arriving while
    /// the previous one is still being copied is simply dropped.
    /// </summary>
    private int _beschaeftigt;             // Bild → Anzeige: eine Übergabe nach der anderen
    /// <summary>
    /// Environment.TickCount64 value, read and written with Interlocked because BildDa runs off the
    /// UI thread.
    /// </summary>
    private long _letztesBild;             // Zeitpunkt (ms) des zuletzt übernommenen Bildes
    /// <summary>
    /// Raised by Schliessen; Oeffnen captures the value after closing, and each dispatched callback
    /// compares it before touching state.
    /// </summary>
    private int _generation;               // verworfene Quellen melden sich nicht mehr zurück
    private double _tempo = 1.0;

    /// <summary>Höchstbreite der Anzeige in Pixeln.</summary>
    public const int Anzeigebreite = 1280;

    public Filmspieler(Dispatcher dispatcher) => _dispatcher = dispatcher;

    /// <summary>
    /// One Image serves every opened file; only its Source is swapped to the new bitmap or cleared
    /// on close.
    /// </summary>
    public Image Bild { get; } = new()
    {
        Stretch = Stretch.Uniform,
    };

    public bool Bereit { get; private set; }
    public bool Spielt { get; private set; }
    /// <summary>
    /// Empty while ready or closed; Scheitern stores the failure text here.
    /// </summary>
    public string Grund { get; private set; } = string.Empty;
    public event Action? Geoeffnet;
    /// <summary>
    /// Raised on the dispatcher thread for player failures, but synchronously on the calling thread
    /// when Oeffnen or Abspielen throw.
    /// </summary>
    public event Action<string>? Fehlgeschlagen;
    public event Action? Beendet;

    /// <summary>Position in Sekunden.</summary>
    public double Sekunde
    {
        get
        {
            // Reports 0 before MediaOpened and when the session throws, so callers need no null or
            // state checks.
            try { return Bereit && _player != null ? _player.PlaybackSession.Position.TotalSeconds : 0; }
            catch (Exception) { return 0; }
        }
    }

    public double Tempo
    {
        get => _tempo;
        set
        {
            // Range 0.25 to 16; any rate other than 1 also mutes the sound through TonSetzen.
            _tempo = Math.Clamp(value, 0.25, 16.0);
            try { if (_player != null) _player.PlaybackSession.PlaybackRate = _tempo; }
            catch (Exception) { }
            TonSetzen();
        }
    }

    private double _lautstaerke = 0.7;

    /// <summary>Tonspur des Films, 0–1, Vorgabe 70 %.</summary>
    public double Lautstaerke
    {
        get => _lautstaerke;
        set
        {
            // NaN or infinity falls back to the 70 % default instead of reaching the player.
            _lautstaerke = Math.Clamp(double.IsFinite(value) ? value : 0.7, 0.0, 1.0);
            TonSetzen();
        }
    }

    /// <summary>Stumm beim Überspringen (≠ 1×) und auf null gezogen: dann liegt der Film tonlos.</summary>
    public bool TonHoerbar => Math.Abs(_tempo - 1.0) < 0.001 && _lautstaerke > 0;

    /// <summary>
    /// Writes volume and mute together; without a player it does nothing, and Oeffnete and
    /// Abspielen call it again later.
    /// </summary>
    private void TonSetzen()
    {
        try
        {
            if (_player == null) return;
            _player.Volume = _lautstaerke;
            _player.IsMuted = !TonHoerbar;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Öffnet eine Datei (Pfad oder https-Adresse). Frames kommen über VideoFrameAvailable
    /// auf einem Hintergrund-Thread; das Zeichnen selbst reist auf den Anzeige-Thread.
    /// </summary>
    public void Oeffnen(string datei)
    {
        // Closing first raises the generation, so the value captured next belongs only to this
        // player.
        Schliessen();
        int generation = _generation;
        try
        {
            var player = new MediaPlayer
            {
                AutoPlay = false,
                IsVideoFrameServerEnabled = true,
            };
            // Disabling the command manager keeps the system media transport controls from driving
            // this player.
            player.CommandManager.IsEnabled = false;

            player.MediaOpened += (s, _) =>
            {
                int breite, hoehe;
                try
                {
                    // A missing natural width falls back to 1920; a height of 0 is passed on and
                    // Oeffnete then assumes 16:9.
                    breite = s.PlaybackSession.NaturalVideoWidth > 0 ? (int)s.PlaybackSession.NaturalVideoWidth : 1920;
                    hoehe = (int)s.PlaybackSession.NaturalVideoHeight;
                }
                catch (Exception) { breite = 1920; hoehe = 1080; }
                _dispatcher.BeginInvoke(() => { if (generation == _generation) Oeffnete(breite, hoehe); });
            };
            player.MediaFailed += (_, e) =>
            {
                string grund = Fehlergrund(e.Error, e.ExtendedErrorCode?.HResult ?? 0, e.ErrorMessage);
                _dispatcher.BeginInvoke(() => { if (generation == _generation) Scheitern(grund); });
            };
            player.MediaEnded += (_, _) => _dispatcher.BeginInvoke(() =>
            {
                if (generation != _generation) return;
                Spielt = false;
                Beendet?.Invoke();
            });
            // Frames reach BildDa only because IsVideoFrameServerEnabled is set above; the player
            // renders nowhere else.
            player.VideoFrameAvailable += BildDa;

            _player = player;
            // Source is assigned last, after the handlers and _player are set, so MediaOpened
            // always finds a player in Oeffnete.
            player.Source = MediaSource.CreateFromUri(new Uri(datei));
        }
        catch (Exception ex) { Scheitern(ex.Message); }
    }

    /// <summary>
    /// Runs on the dispatcher thread. Example: 1920×1080 gives width 1280 and height
    /// round(1280·1080/1920) = 720; with height 0 it gives 1280·9/16 = 720. Odd results lose one
    /// pixel so both sides are even.
    /// </summary>
    private void Oeffnete(int breite, int hoehe)
    {
        if (_player == null) return;
        try
        {
            int breit = Math.Min(Anzeigebreite, Math.Max(2, breite));
            int hoch = hoehe > 0 ? (int)Math.Round(breit * (double)hoehe / breite) : breit * 9 / 16;
            breit -= breit % 2; hoch = Math.Max(2, hoch - hoch % 2);

            _flaeche = VideoFrame.CreateAsDirect3D11SurfaceBacked(DirectXPixelFormat.B8G8R8A8UIntNormalized, breit, hoch);
            _bitmap = new WriteableBitmap(breit, hoch, 96, 96, PixelFormats.Bgr32, null);
            // Four bytes per pixel; surface, bitmap and buffer share the same size, which BildDa
            // checks before copying.
            _puffer = new byte[breit * hoch * 4];
            Bild.Source = _bitmap;
            _player.PlaybackSession.PlaybackRate = _tempo;
            TonSetzen();
            Bereit = true; Grund = string.Empty;
            Geoeffnet?.Invoke();
        }
        catch (Exception ex) { Scheitern(T("Anzeige nicht möglich — {0}", ex.Message)); }
    }

    private void Scheitern(string grund)
    {
        Bereit = false; Spielt = false; Grund = grund;
        Fehlgeschlagen?.Invoke(grund);
    }

    /// <summary>
    /// Runs on a decoder thread for every frame; it takes local copies of surface and bitmap so a
    /// concurrent Schliessen cannot null them mid-copy.
    /// </summary>
    private async void BildDa(MediaPlayer sender, object args)
    {
        // Der Decoder dreht weiter; bei Überlast genügt das jüngste Bild.
        var flaeche = _flaeche;
        WriteableBitmap? bitmap = _bitmap;
        if (flaeche == null || bitmap == null) return;
        long jetzt = Environment.TickCount64;
        // Beim Abspielen höchstens alle 30 ms ein Bild; pausiert wird jedes gezeichnet.
        if (Spielt && jetzt - Interlocked.Read(ref _letztesBild) < 30) return;
        // The throttle timestamp is updated only after the busy flag is won, so a dropped frame
        // does not delay the next one.
        if (Interlocked.Exchange(ref _beschaeftigt, 1) == 1) return;
        Interlocked.Exchange(ref _letztesBild, jetzt);
        try
        {
            sender.CopyFrameToVideoSurface(flaeche.Direct3DSurface);
            using var software = await SoftwareBitmap.CreateCopyFromSurfaceAsync(
                flaeche.Direct3DSurface, BitmapAlphaMode.Premultiplied).AsTask();
            var puffer = _puffer;
            // A size mismatch skips the frame; the finally block still releases the busy flag.
            if (software.PixelWidth * software.PixelHeight * 4 != puffer.Length) return;
            software.CopyToBuffer(puffer.AsBuffer());
            // Awaiting the dispatcher keeps the flag held until WritePixels is done, so the shared
            // buffer is never overwritten while being drawn.
            await _dispatcher.InvokeAsync(() =>
            {
                if (_bitmap != bitmap) return;      // die Bühne hat schon neu geöffnet
                bitmap.WritePixels(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight),
                    puffer, bitmap.PixelWidth * 4, 0);
            });
        }
        catch (Exception) { }
        finally { Interlocked.Exchange(ref _beschaeftigt, 0); }
    }

    /// <summary>
    /// Rate and sound are reapplied just before Play so the session matches Tempo and Lautstaerke
    /// even if they were set before the file opened.
    /// </summary>
    public void Abspielen()
    {
        if (!Bereit || _player == null) return;
        try
        {
            _player.PlaybackSession.PlaybackRate = _tempo;
            TonSetzen();
            _player.Play();
            Spielt = true;
        }
        catch (Exception ex) { Scheitern(ex.Message); }
    }

    public void Anhalten()
    {
        // Cleared even without a player, which switches BildDa from throttled drawing to drawing
        // every frame.
        Spielt = false;
        try { _player?.Pause(); } catch (Exception) { }
    }

    public void Springen(double sekunde)
    {
        if (!Bereit || _player == null) return;
        // Negative seconds are clamped to the start.
        try { _player.PlaybackSession.Position = TimeSpan.FromSeconds(Math.Max(0, sekunde)); }
        catch (Exception) { }
    }

    /// <summary>
    /// Lesbarer Grund für einen Wiedergabefehler: zuerst die rohe Fehlerzahl, dann die Fehlerart,
    /// zuletzt die Meldung des Players.
    /// </summary>
    public static string Fehlergrund(MediaPlayerError fehler, int hresult, string meldung)
        => hresult switch
        {
            unchecked((int)0xC00D36C4) =>    // MF_E_UNSUPPORTED_BYTESTREAM_TYPE
                T("Dateiformat nicht unterstützt"),
            unchecked((int)0xC00D5212) =>    // MF_E_TOPO_CODEC_NOT_FOUND
                T("Codec fehlt — HEVC- oder AV1-Videoerweiterung aus dem Microsoft Store"),
            _ when fehler == MediaPlayerError.DecodingError
                => T("Bild nicht entschlüsselbar (Codec?)"),
            _ when fehler == MediaPlayerError.SourceNotSupported => T("Dateiformat nicht unterstützt"),
            _ when fehler == MediaPlayerError.NetworkError => T("Datei nicht erreichbar"),
            _ => meldung.Trim().Length > 0 ? meldung.Trim() : T("Fehler 0x{0:X8}", hresult),
        };

    /// <summary>
    /// Raising the generation first makes already queued MediaOpened, MediaFailed and MediaEnded
    /// callbacks do nothing. The frame handler is detached before the player is disposed, and the
    /// surface is disposed only after the player.
    /// </summary>
    public void Schliessen()
    {
        _generation++;
        Bereit = false; Spielt = false; Grund = string.Empty;
        MediaPlayer? player = _player; _player = null;
        VideoFrame? flaeche = _flaeche; _flaeche = null;
        _bitmap = null;
        Bild.Source = null;
        if (player != null)
        {
            player.VideoFrameAvailable -= BildDa;
            try { player.Pause(); player.Source = null; player.Dispose(); }
            catch (Exception) { }
        }
        try { flaeche?.Dispose(); } catch (Exception) { }
    }

    /// <summary>
    /// Disposing is the same as closing; the object can still be reopened afterwards.
    /// </summary>
    public void Dispose() => Schliessen();
}
