using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sendezentrale.Twitch;

/// <summary>Eine Nachricht aus dem Chat — Quelle ist wahlweise Twitch (IRC) oder YouTube.</summary>
public sealed record Chatnachricht(
    string Kennung,
    string Benutzer,
    string Name,
    string Farbe,
    IReadOnlyList<Chatteil> Teile,
    IReadOnlyList<string> Abzeichen,
    DateTime Zeit)
{
    public string Text => string.Concat(Teile.Select(t => t.Text));

    /// <summary>Plattform: <c>twitch</c> oder <c>youtube</c> (siehe <see cref="Chatquellen"/>).</summary>
    public string Quelle { get; init; } = Chatquellen.Twitch;

    /// <summary>Geld, das diese Nachricht dem Kanal wert ist (Super-Chat), als Anzeigetext — leer ohne.</summary>
    public string Betrag { get; init; } = string.Empty;
}

/// <summary>Wo die Chat-Nachrichten herkommen.</summary>
public static class Chatquellen
{
    public const string Twitch = "twitch";
    public const string YouTube = "youtube";

    /// <summary>Mischt mehrere Chaträume nach Zeit — von alt nach neu, die letzten <paramref name="anzahl"/> Nachrichten.</summary>
    public static IReadOnlyList<Chatnachricht> Mischen(IReadOnlyList<Chatnachricht> a, IReadOnlyList<Chatnachricht> b, int anzahl)
    {
        // With b empty, a is returned as is, without cutting it to anzahl.
        if (b is not { Count: > 0 })
        {
            return a;
        }
        if (a is not { Count: > 0 })
        {
            return b.Count > anzahl ? [.. b.TakeLast(anzahl)] : b;
        }

        // OrderBy is stable, so messages with equal time keep a's before b's; the result holds at
        // most anzahl entries, the newest.
        var alle = a.Concat(b).OrderBy(n => n.Zeit).ToList();
        return alle.Count > anzahl ? [.. alle.Skip(alle.Count - anzahl)] : alle;
    }
}

/// <summary>
/// Der Chat eines Twitch-Kanals — über IRC-WebSocket (<c>wss://irc-ws.chat.twitch.tv</c>) als anonymer
/// Leser. Die <c>tags</c>-Fähigkeit liefert Farbe, Abzeichen, Name und die Emote-Stellen, so dass man
/// Nachricht und Darstellung nicht erst von Hand zusammensetzen muss.
/// </summary>
public sealed class Twitchchat : IDisposable
{
    /// <summary>Wie viele Nachrichten der Chat hält.</summary>
    public const int Vorrat = 100;

    private readonly string _kanal;
    private readonly Action<string>? _melden;
    private readonly CancellationTokenSource _abbruch = new();
    private readonly List<Chatnachricht> _nachrichten = [];
    private readonly object _schloss = new();
    private Task? _laeuft;

    public Twitchchat(string kanal, Action<string>? melden = null)
    {
        _kanal = Kanalname(kanal);
        _melden = melden;
    }

    public string Kanal => _kanal;

    public bool Verbunden { get; private set; }

    /// <summary>Jede angekommene Nachricht (auch solche ohne Text).</summary>
    public event Action<Chatnachricht>? Neu;

    /// <summary>Der Kanalname — klein und ohne <c>#</c> oder Link.</summary>
    public static string Kanalname(string eingabe)
    {
        string name = (eingabe ?? string.Empty).Trim().TrimStart('#');
        if (name.Contains("twitch.tv/", StringComparison.OrdinalIgnoreCase))
        {
            name = name[(name.IndexOf("twitch.tv/", StringComparison.OrdinalIgnoreCase) + "twitch.tv/".Length)..];
        }
        // Cuts off any path, query or fragment after the name, so "twitch.tv/name/videos?x" gives
        // "name".
        name = name.Split(['/', '?', '#'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        return name.Trim().ToLowerInvariant();
    }

    public void Starten()
    {
        // An empty channel name never connects, and a second call while running does nothing.
        if (_kanal.Length == 0 || _laeuft is not null)
        {
            return;
        }
        _laeuft = Task.Run(LaufenAsync);
    }

    public IReadOnlyList<Chatnachricht> Letzte(int anzahl)
    {
        lock (_schloss)
        {
            // Negative counts give an empty list; counts above the store give everything.
            int n = Math.Clamp(anzahl, 0, _nachrichten.Count);
            return [.. _nachrichten.Skip(_nachrichten.Count - n)];
        }
    }

    private async Task LaufenAsync()
    {
        int wartezeit = 5;
        while (!_abbruch.IsCancellationRequested)
        {
            try
            {
                using var ws = new ClientWebSocket();
                await ws.ConnectAsync(new Uri("wss://irc-ws.chat.twitch.tv:443"), _abbruch.Token);
                // Without the tags capability, messages arrive without colour, badges, id or emote
                // positions, and CLEARMSG cannot be matched by id.
                await SendenAsync(ws, "CAP REQ :twitch.tv/tags twitch.tv/commands");
                // Twitch lets an anonymous reader in under a justinfan nick followed by digits;
                // the random number keeps parallel readers apart.
                await SendenAsync(ws, "NICK justinfan" + Random.Shared.Next(10000, 99999).ToString(CultureInfo.InvariantCulture));
                await SendenAsync(ws, "JOIN #" + _kanal);
                Verbunden = true;
                _melden?.Invoke(Sendezentrale.Sprachen.Sprache.T("Twitch-Chat: lese #{0} mit.", _kanal));
                wartezeit = 5;

                var puffer = new byte[16384];
                var rest = new StringBuilder();
                while (ws.State == WebSocketState.Open && !_abbruch.IsCancellationRequested)
                {
                    var empfang = await ws.ReceiveAsync(puffer, _abbruch.Token);
                    if (empfang.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    rest.Append(Encoding.UTF8.GetString(puffer, 0, empfang.Count));
                    if (!empfang.EndOfMessage)
                    {
                        continue;
                    }
                    // Text is split only once a whole WebSocket message has arrived; a frame cut
                    // in the middle of a multi-byte UTF-8 character can still decode wrongly,
                    // since each chunk is decoded on its own.
                    foreach (string zeile in rest.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (zeile.StartsWith("PING", StringComparison.Ordinal))
                        {
                            // Twitch closes connections that leave a PING unanswered.
                            await SendenAsync(ws, "PONG :tmi.twitch.tv");
                        }
                        else
                        {
                            Verarbeiten(zeile);
                        }
                    }
                    rest.Clear();
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or InvalidOperationException or SocketException)
            {
                // While retries keep failing, only the first drop is reported; later failures at
                // growing waits stay silent until a connection has succeeded again.
                if (Verbunden || wartezeit == 5)
                {
                    _melden?.Invoke(Sendezentrale.Sprachen.Sprache.T("Twitch-Chat: Verbindung weg — {0}. Neuer Versuch in {1} s.", ex.Message, wartezeit));
                }
            }

            Verbunden = false;
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(wartezeit), _abbruch.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // Waits double after each failed round, 5, 10, 20, 40, then stay at 60 seconds; a
            // successful connect resets them to 5.
            wartezeit = Math.Min(wartezeit * 2, 60);
        }
        Verbunden = false;
    }

    private async Task SendenAsync(ClientWebSocket ws, string zeile)
    {
        await ws.SendAsync(Encoding.UTF8.GetBytes(zeile + "\r\n"), WebSocketMessageType.Text, true, _abbruch.Token);
    }

    /// <summary>Eine Chatzeile — nur <c>PRIVMSG</c>-Zeilen werden zu einer <see cref="Chatnachricht"/>.</summary>
    public void Verarbeiten(string zeile)
    {
        var (tags, befehl, _, text) = Zerlegen(zeile);
        switch (befehl)
        {
            case "PRIVMSG" when Nachricht(zeile) is Chatnachricht nachricht:
                lock (_schloss)
                {
                    _nachrichten.Add(nachricht);
                    if (_nachrichten.Count > Vorrat)
                    {
                        // Keeps at most Vorrat messages, dropping the oldest; the list stays in
                        // arrival order, which Letzte relies on.
                        _nachrichten.RemoveRange(0, _nachrichten.Count - Vorrat);
                    }
                }
                // The event is raised outside the lock, so handlers may call Letzte without
                // deadlocking.
                Neu?.Invoke(nachricht);
                break;
            case "CLEARCHAT":
                string wer = text.Trim().ToLowerInvariant();
                lock (_schloss)
                {
                    // A CLEARCHAT without a user name clears the whole chat; with one, it removes
                    // only that user's messages.
                    _nachrichten.RemoveAll(m => wer.Length == 0 || m.Benutzer == wer);
                }
                break;
            case "CLEARMSG":
                string kennung = Tag(tags, "target-msg-id");
                if (kennung.Length > 0)
                {
                    lock (_schloss)
                    {
                        _nachrichten.RemoveAll(m => m.Kennung == kennung);
                    }
                }
                break;
        }
    }

    /// <summary>Baut aus einer <c>PRIVMSG</c>-Zeile (mit Tag-Block) eine Chatnachricht.</summary>
    public static Chatnachricht? Nachricht(string zeile)
    {
        var (tags, befehl, _, nachricht) = Zerlegen(zeile);
        if (befehl != "PRIVMSG")
        {
            return null;
        }

        bool aktion = nachricht.StartsWith("\u0001ACTION ", StringComparison.Ordinal);
        if (aktion)
        {
            nachricht = nachricht[8..].TrimEnd('\u0001');
        }

        string benutzer = Tag(tags, "login");
        if (benutzer.Length == 0)
        {
            // Falls back to the nick in the IRC prefix (":nick!user@host") when no login tag is
            // present.
            string vorne = zeile.StartsWith('@') ? zeile[(zeile.IndexOf(' ') + 1)..] : zeile;
            if (vorne.StartsWith(':'))
            {
                benutzer = vorne[1..].Split('!')[0];
            }
        }
        string name = Tag(tags, "display-name");
        if (name.Length == 0)
        {
            name = benutzer;
        }
        string kennung = Tag(tags, "id");
        // tmi-sent-ts is milliseconds since the Unix epoch; without it, the local receive time is
        // used.
        DateTime zeit = long.TryParse(Tag(tags, "tmi-sent-ts"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms)
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime
            : DateTime.Now;
        var abzeichen = Tag(tags, "badges").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(b => b.Split('/')[0].Trim().ToLowerInvariant()).Where(b => b.Length > 0).ToList();
        return new Chatnachricht(kennung, benutzer.ToLowerInvariant(), name, Tag(tags, "color"), Teile(nachricht, Tag(tags, "emotes")), abzeichen, zeit);
    }

    /// <summary>Zerlegt den Text anhand der Emote-Stellen (<c>emotes</c>-Tag). Stellen sind Unicode-Zeichen-Indizes.</summary>
    public static IReadOnlyList<Chatteil> Teile(string text, string emotesTag)
    {
        // Emote positions count Unicode code points, not UTF-16 units, so the text is split into
        // runes first; an emoji before an emote would otherwise shift every later range by one.
        var zeichen = text.EnumerateRunes().Select(r => r.ToString()).ToList();
        var stellen = new List<(int Anfang, int Ende, string Emote)>();
        foreach (string tag in (emotesTag ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            int doppelpunkt = tag.IndexOf(':');
            if (doppelpunkt <= 0)
            {
                continue;
            }
            string id = tag[..doppelpunkt];
            foreach (string spanne in tag[(doppelpunkt + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int bindestrich = spanne.IndexOf('-');
                // Ranges are inclusive and must lie inside the text; a bad or out-of-range span is
                // dropped rather than failing the whole message.
                if (bindestrich > 0 && int.TryParse(spanne[..bindestrich], out int anfang) && int.TryParse(spanne[(bindestrich + 1)..], out int ende)
                    && anfang >= 0 && ende >= anfang && ende < zeichen.Count)
                {
                    stellen.Add((anfang, ende, id));
                }
            }
        }
        stellen.Sort((a, b) => a.Anfang.CompareTo(b.Anfang));

        var teile = new List<Chatteil>();
        int zeiger = 0;
        foreach (var (anfang, ende, emote) in stellen)
        {
            // Only the earlier-starting of two overlapping ranges is kept, since the ranges are
            // sorted by start and the pointer has already moved past this one.
            if (anfang < zeiger)
            {
                continue; // überlappt — überspringen
            }
            if (anfang > zeiger)
            {
                teile.Add(new Chatteil(string.Concat(zeichen.Skip(zeiger).Take(anfang - zeiger)), null));
            }
            teile.Add(new Chatteil(string.Concat(zeichen.Skip(anfang).Take(ende - anfang + 1)), emote));
            zeiger = ende + 1;
        }
        if (zeiger < zeichen.Count)
        {
            teile.Add(new Chatteil(string.Concat(zeichen.Skip(zeiger)), null));
        }
        // An empty message still yields one (empty) part, so Teile is never empty.
        if (teile.Count == 0)
        {
            teile.Add(new Chatteil(text, null));
        }
        return teile;
    }

    /// <summary>Zerlegt eine IRC-Zeile: Tag-Block, Befehl, Ziel und Rest nach dem <c>:</c>.</summary>
    internal static (Dictionary<string, string> Tags, string Befehl, string Ziel, string Text) Zerlegen(string zeile)
    {
        var tags = new Dictionary<string, string>(StringComparer.Ordinal);
        string rest = zeile;
        if (rest.StartsWith('@'))
        {
            int ende = rest.IndexOf(' ');
            if (ende < 0)
            {
                // A tag block with nothing after it yields an empty command, which Verarbeiten
                // ignores.
                return (tags, string.Empty, string.Empty, string.Empty);
            }
            foreach (string eintrag in rest[1..ende].Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int gleich = eintrag.IndexOf('=');
                if (gleich > 0)
                {
                    tags[eintrag[..gleich]] = Entkommen(eintrag[(gleich + 1)..]);
                }
            }
            rest = rest[(ende + 1)..];
        }
        if (rest.StartsWith(':'))
        {
            int ende = rest.IndexOf(' ');
            if (ende < 0)
            {
                return (tags, string.Empty, string.Empty, string.Empty);
            }
            rest = rest[(ende + 1)..];
        }
        string text = string.Empty;
        // The trailing parameter starts at the first " :", so colons inside the message text stay
        // in the text.
        int doppelpunkt = rest.IndexOf(" :", StringComparison.Ordinal);
        if (doppelpunkt >= 0)
        {
            text = rest[(doppelpunkt + 2)..];
            rest = rest[..doppelpunkt];
        }
        var teile = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return (tags, teile.Length > 0 ? teile[0] : string.Empty, teile.Length > 1 ? teile[1] : string.Empty, text);
    }

    private static string Tag(Dictionary<string, string> tags, string name)
    {
        return tags.TryGetValue(name, out var wert) ? wert : string.Empty;
    }

    private static string Entkommen(string wert)
    {
        // Unescapes IRC tag values: "\s" becomes a space and "\:" a semicolon; other escapes such
        // as "\r" or "\n" are left as they are.
        return wert.Replace("\\s", " ", StringComparison.Ordinal).Replace("\\:", ";", StringComparison.Ordinal).Replace("\\\\", "\\", StringComparison.Ordinal);
    }

    public void Dispose()
    {
        // Cancelling ends the read loop and any pending wait, as both run on this token.
        _abbruch.Cancel();
        _abbruch.Dispose();
    }
}
