/*
 * Registers text shortcuts as Win32 hotkeys on the given window's handle and reports each press
 * through Gedrueckt with the matching text. Setzen first unregisters everything, then reads each
 * text with Tastenkuerzel.Lesen and registers it under a fresh id. Haken looks up the WM_HOTKEY id
 * in the id-to-text map _angemeldet, so it answers only the shortcuts this instance registered.
 * Dispose unregisters the hotkeys before it removes the hook.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Sendezentrale.App;

/// <summary>
/// Systemweite Tastenkuerzel über Win32-Hotkeys: sie wirken auch, wenn das
/// Fenster nicht im Vordergrund ist.
/// </summary>
internal sealed class Globaltasten : IDisposable
{
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// MOD_NOREPEAT: holding the combination down gives one press, not a stream of them.
    /// </summary>
    private const uint NichtWiederholen = 0x4000;

    private readonly HwndSource _quelle;
    private readonly Dictionary<int, string> _angemeldet = [];
    /// <summary>
    /// Every registration attempt takes the next id, failed attempts included, and Leeren does not
    /// reset the counter, so ids start at 0xB000 and only grow.
    /// </summary>
    private int _naechste = 0xB000;

    public Globaltasten(Window fenster)
    {
        // EnsureHandle creates the window handle even if the window is not shown yet, so hotkeys
        // can be registered before Show.
        var fensterHandle = new WindowInteropHelper(fenster).EnsureHandle();
        _quelle = HwndSource.FromHwnd(fensterHandle);
        _quelle.AddHook(Haken);
    }

    public event Action<string?>? Gedrueckt;

    /// <summary>Meldet die Kuerzel neu an; gibt die abgewiesenen zurück.</summary>
    public IReadOnlyList<string> Setzen(IEnumerable<string> tasten)
    {
        Leeren();
        List<string> abgewiesen = [];
        // Empty entries are skipped and not reported as rejected; of texts that differ only in
        // case, only the first is tried.
        foreach (var text in tasten.Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Tastenkuerzel.Lesen(text) is not ({} zusatz, { } taste))
            {
                abgewiesen.Add(text);
                continue;
            }
            // Win32 modifier flags are Alt 1, Ctrl 2, Shift 4 and Win 8; for example,
            // Strg+Umschalt gives 0x4000 | 0x2 | 0x4 = 0x4006.
            var modifikatoren = (uint)(NichtWiederholen
                | (zusatz.HasFlag(ModifierKeys.Alt) ? 0x0001 : 0)
                | (zusatz.HasFlag(ModifierKeys.Control) ? 0x0002 : 0)
                | (zusatz.HasFlag(ModifierKeys.Shift) ? 0x0004 : 0)
                | (zusatz.HasFlag(ModifierKeys.Windows) ? 0x0008 : 0));
            var kennung = _naechste++;
            if (RegisterHotKey(_quelle.Handle, kennung, modifikatoren,
                (uint)KeyInterop.VirtualKeyFromKey(taste)))
            {
                _angemeldet[kennung] = text;
            }
            else
            {
                // RegisterHotKey fails when, for example, the combination is already taken, so the
                // text goes back to the caller.
                abgewiesen.Add(text);
            }
        }
        return abgewiesen;
    }

    public void Leeren()
    {
        foreach (var kennung in _angemeldet.Keys)
        {
            UnregisterHotKey(_quelle.Handle, kennung);
        }
        _angemeldet.Clear();
    }

    private nint Haken(nint hwnd, int nachricht, nint wParam, nint lParam, ref bool erledigt)
    {
        if (nachricht == WmHotkey && _angemeldet.TryGetValue(wParam.ToInt32(), out var text))
        {
            erledigt = true;
            Gedrueckt?.Invoke(text);
        }
        return nint.Zero;
    }

    public void Dispose()
    {
        Leeren();
        _quelle.RemoveHook(Haken);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint fenster, int kennung, uint zusatz, uint taste);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint fenster, int kennung);
}
