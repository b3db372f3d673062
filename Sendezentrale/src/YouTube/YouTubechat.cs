using System.Text.Json;
using Sendezentrale.Sprachen;
using Sendezentrale.Twitch;

namespace Sendezentrale.YouTube;

/// <summary>
/// Der Chat eines YouTube-Livestreams: liest per API mit, bis die Sendung endet. Die Nachrichten
/// kommen in denselben Typ wie die von Twitch (<see cref="Chatnachricht"/>).
/// </summary>
/// <remarks>
/// Der YouTube-Chat wird nicht geöffnet wie Twitch-IRC, sondern in Seiten abgefragt: jede Antwort
/// nennt die Wartezeit und die Folgeseite.
/// </remarks>
public sealed class YouTubechat : IDisposable
{
    /// <summary>Länge des Nachrichtenvorrats (wie Twitchchat.Vorrat).</summary>
    public const int Vorrat = 100;

    /// <summary>Untergrenze zwischen zwei Abfragen, auch wenn die Antwort (pollingIntervalMillis)
    /// weniger nennt.</summary>
    public static readonly TimeSpan MindestAbstand = TimeSpan.FromSeconds(8);

    private readonly YouTubedienst _dienst;
    private readonly string _sendung;
    private readonly CancellationTokenSource _abbruch = new();
    private readonly List<Chatnachricht> _nachrichten = new();
    private readonly object _schloss = new();
    private readonly Action<string>? _melden;
    private Task? _laeuft;

    /// <param name="sendungKennung">Die YouTube-liveBroadcast-Kennung der Sendung.</param>
    public YouTubechat(YouTubedienst dienst, string sendungKennung, Action<string>? melden = null)
    {
        _dienst = dienst;
        _sendung = sendungKennung;
        _melden = melden;
    }

    /// <summary>Die YouTube-liveBroadcast-Kennung der Sendung.</summary>
    public string Sendung => _sendung;

    /// <summary>Der YouTube-Chat steht bereit (liveChatId gefunden, Abfrage läuft).</summary>
    public bool Verbunden { get; private set; }

    /// <summary>Zählt die API-Abrufe des Chats.</summary>
    public int Abrufe { get; private set; }

    /// <summary>Startet das Lesen im Hintergrund.</summary>
    public void Starten()
    {
        if (_sendung.Length == 0 || _laeuft is not null) return;
        _laeuft = Task.Run(LaufenAsync);
    }

    /// <summary>Die letzten Nachrichten, älteste zuerst (wie Twitchchat.Letzte).</summary>
    public IReadOnlyList<Chatnachricht> Letzte(int anzahl)
    {
        // Takes the newest min(anzahl, Count) entries, keeping their order. A negative anzahl
        // gives an empty list, and a value above Count gives everything. For example, with 100
        // stored and anzahl 10, it skips 90.
        lock (_schloss) return _nachrichten.Skip(_nachrichten.Count - Math.Clamp(anzahl, 0, _nachrichten.Count)).ToList();
    }

    /// <summary>Eine abgefragte Seite einarbeiten: neue Nachrichten anhängen, gelöschte und
    /// gesperrte entfernen, den Vorrat kürzen.</summary>
    public void Einarbeiten(Chatseite seite)
    {
        lock (_schloss)
        {
            // Duplicate detection covers only what is still in the buffer. A message that was
            // already trimmed away would be added again if a later page repeated it.
            HashSet<string> gesehen = new(_nachrichten.Select(m => m.Kennung));
            foreach (Chatnachricht m in seite.Nachrichten)
            {
                // A message with an empty Kennung is always appended, because it cannot be matched
                // as a duplicate.
                if (m.Kennung.Length == 0 || gesehen.Add(m.Kennung)) _nachrichten.Add(m);
            }
            // Deletions are applied after appending, so a message that arrives and is deleted on
            // the same page never stays in the buffer.
            if (seite.Geloescht.Count > 0) _nachrichten.RemoveAll(m => seite.Geloescht.Contains(m.Kennung));
            // Gesperrt holds channel ids, so this drops every buffered message of a banned user,
            // not just the new ones.
            if (seite.Gesperrt.Count > 0) _nachrichten.RemoveAll(m => seite.Gesperrt.Contains(m.Benutzer));
            // Trimming comes last so that removals free up room first. The oldest entries go: 130
            // entries become the last 100.
            if (_nachrichten.Count > Vorrat) _nachrichten.RemoveRange(0, _nachrichten.Count - Vorrat);
        }
    }

    private async Task LaufenAsync()
    {
        CancellationToken ct = _abbruch.Token;
        try
        {
            // Vor der Freigabe der Sendung gibt es noch keine liveChatId — bis zu 20 Versuche.
            string chat = "";
            // With 20 tries and a 15 s pause after each miss, waiting for a liveChatId gives up
            // after about five minutes, plus the time the requests themselves take.
            for (int versuch = 0; chat.Length == 0 && versuch < 20 && !ct.IsCancellationRequested; versuch++)
            {
                try
                {
                    Abrufe++;
                    Sendungsstand stand = await _dienst.SendungsstandAsync(_sendung, ct);
                    chat = stand.ChatId;
                    // This is checked after chat is assigned, so a finished broadcast ends the
                    // reader even when it still reports a chat id.
                    if (stand.Vorbei) { _melden?.Invoke(Sprache.T("YouTube-Chat: die Sendung ist schon vorbei.")); return; }
                }
                catch (Exception ex) when (ex is HttpRequestException or YouTubeFehler)
                {
                    _melden?.Invoke(Sprache.T("YouTube-Chat: {0}", ex.Message));
                }
                // The pause also follows a failed request, so errors do not turn into a tight
                // retry loop.
                if (chat.Length == 0) await Task.Delay(TimeSpan.FromSeconds(15), ct);
            }
            if (chat.Length == 0)
            {
                _melden?.Invoke(Sprache.T("YouTube-Chat: die Sendung hat (noch) keinen Chat — Chat in YouTube Studio eingeschaltet?"));
                return;
            }
            Verbunden = true;
            _melden?.Invoke(Sprache.T("YouTube-Chat: lese mit."));

            // An empty page token asks for the first page. It is only replaced when the response
            // names a next page, so a response without a token polls the same token again.
            string seite = "";
            while (!ct.IsCancellationRequested)
            {
                TimeSpan warten;
                try
                {
                    Abrufe++;
                    Chatseite ergebnis = await _dienst.ChatseiteAsync(chat, seite, ct);
                    Einarbeiten(ergebnis);
                    if (ergebnis.Beendet) { _melden?.Invoke(Sprache.T("YouTube-Chat: YouTube hat den Chat beendet.")); return; }
                    if (ergebnis.NaechsteSeite.Length > 0) seite = ergebnis.NaechsteSeite;
                    // The server's pollingIntervalMillis is honoured but never below
                    // MindestAbstand. For example, 3000 ms becomes 8000 ms, while 12000 ms stays
                    // 12000 ms.
                    warten = TimeSpan.FromMilliseconds(Math.Max(ergebnis.WartenMs, (int)MindestAbstand.TotalMilliseconds));
                }
                catch (YouTubeFehler ex) when (Kontingent(ex))
                {
                    // Das Tageskontingent ist aufgebraucht — weitere Abfragen lohnen heute nicht.
                    _melden?.Invoke(Sprache.T("YouTube-Chat: das Tageskontingent der YouTube-API ist aufgebraucht — der YouTube-Chat hört für heute auf (Twitch-Chat läuft weiter)."));
                    return;
                }
                catch (YouTubeFehler ex) when (ex.Status is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
                {
                    // Der Chat ist verschwunden oder nicht mehr lesbar.
                    _melden?.Invoke(Sprache.T("YouTube-Chat: {0} — Lesen beendet.", ex.Message));
                    return;
                }
                catch (Exception ex) when (ex is HttpRequestException or YouTubeFehler or InvalidOperationException)
                {
                    _melden?.Invoke(Sprache.T("YouTube-Chat: {0} — neuer Versuch in 20 s.", ex.Message));
                    warten = TimeSpan.FromSeconds(20);
                }
                // Cancelling the token ends this wait with OperationCanceledException, which the
                // outer catch swallows.
                await Task.Delay(warten, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally { Verbunden = false; }
    }

    /// <summary>YouTube meldet ein erschöpftes Tageskontingent mit 403 und „quota" oder
    /// „rateLimit" im Fehlertext.</summary>
    internal static bool Kontingent(YouTubeFehler ex) =>
        ex.Status == System.Net.HttpStatusCode.Forbidden
        && (ex.Message.Contains("quota", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("rateLimit", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Cancelling makes LaufenAsync stop at its next delay or request. The task is not awaited
    /// here.
    /// </summary>
    public void Dispose() { _abbruch.Cancel(); _abbruch.Dispose(); }
}

/// <summary>
/// Eine Seite der liveChat/messages-Antwort: neue Nachrichten, gelöschte Nachrichten, gesperrte
/// Benutzer, Folgeseite, Wartezeit und ob der Chat beendet ist.
/// </summary>
public sealed record Chatseite(
    IReadOnlyList<Chatnachricht> Nachrichten,
    IReadOnlyList<string> Geloescht,
    IReadOnlyList<string> Gesperrt,
    string NaechsteSeite,
    int WartenMs,
    bool Beendet)
{
    /// <summary>Liest eine Antwort von liveChat/messages. Als beendet gilt die Seite, wenn die
    /// Antwort offlineAt nennt oder ein chatEndedEvent enthält.</summary>
    /// <param name="json">Die Antwort (list).</param>
    public static Chatseite Lesen(string json)
    {
        using JsonDocument beleg = JsonDocument.Parse(json);
        JsonElement antwort = beleg.RootElement;
        List<Chatnachricht> nachrichten = new();
        List<string> geloescht = new();
        List<string> gesperrt = new();
        // offlineAt only counts as an end when it is a JSON string, so a null value does not end
        // the chat.
        bool beendet = antwort.TryGetProperty("offlineAt", out JsonElement offline) && offline.ValueKind == JsonValueKind.String;
        if (antwort.TryGetProperty("items", out JsonElement liste) && liste.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement stueck in liste.EnumerateArray())
            {
                string kennung = Text(stueck, "id");
                // An item without a snippet is skipped entirely, including any deletion or ban it
                // might carry.
                if (!stueck.TryGetProperty("snippet", out JsonElement kopf)) continue;
                string text;
                string betrag = "";
                switch (Text(kopf, "type"))
                {
                    case "messageDeletedEvent":
                        if (kopf.TryGetProperty("messageDeletedDetails", out JsonElement weg))
                            geloescht.Add(Text(weg, "deletedMessageId"));
                        continue;
                    case "tombstone":
                        // A tombstone stands for a deleted message. Its own item id is used as the
                        // id to remove.
                        geloescht.Add(kennung);
                        continue;
                    case "userBannedEvent":
                        if (kopf.TryGetProperty("userBannedDetails", out JsonElement kopf2)
                            && kopf2.TryGetProperty("bannedUserDetails", out JsonElement wer))
                            gesperrt.Add(Text(wer, "channelId"));
                        continue;
                    case "chatEndedEvent":
                        beendet = true;
                        continue;
                    case "textMessageEvent":
                        text = kopf.TryGetProperty("textMessageDetails", out JsonElement tt) ? Text(tt, "messageText") : Text(kopf, "displayMessage");
                        break;
                    case "superChatEvent":
                        // default(JsonElement) has ValueKind Undefined, so a missing details
                        // object leads to empty strings rather than an exception.
                        JsonElement sc = kopf.TryGetProperty("superChatDetails", out JsonElement scd) ? scd : default;
                        betrag = sc.ValueKind == JsonValueKind.Object ? Text(sc, "amountDisplayString") : "";
                        text = sc.ValueKind == JsonValueKind.Object ? Text(sc, "userComment") : "";
                        break;
                    case "superStickerEvent":
                        JsonElement ss = kopf.TryGetProperty("superStickerDetails", out JsonElement ssd) ? ssd : default;
                        betrag = ss.ValueKind == JsonValueKind.Object ? Text(ss, "amountDisplayString") : "";
                        text = ss.ValueKind == JsonValueKind.Object && ss.TryGetProperty("superStickerMetadata", out JsonElement sm) ? Text(sm, "altText") : "";
                        break;
                    case "memberMilestoneChatEvent":
                        text = kopf.TryGetProperty("memberMilestoneChatDetails", out JsonElement mm)
                            && Text(mm, "userComment") is { Length: > 0 } kommentar ? kommentar : Text(kopf, "displayMessage");
                        break;
                    case "newSponsorEvent":
                        text = Text(kopf, "displayMessage");
                        break;
                    default:
                        continue;
                }
                // An event with neither text nor amount adds nothing visible and is dropped. A
                // Super Chat with only an amount is kept.
                if (text.Length == 0 && betrag.Length == 0) continue;
                JsonElement absender = stueck.TryGetProperty("authorDetails", out JsonElement ab) ? ab : default;
                // The channel comes from authorDetails when present, and otherwise from
                // snippet.authorChannelId. Text returns "" for an Undefined element, so the
                // displayName below is simply empty.
                string kanal = absender.ValueKind == JsonValueKind.Object ? Text(absender, "channelId") : Text(kopf, "authorChannelId");
                List<string> rollen = new();
                if (absender.ValueKind == JsonValueKind.Object)
                {
                    if (Wahr(absender, "isChatOwner")) rollen.Add("broadcaster");
                    if (Wahr(absender, "isChatModerator")) rollen.Add("moderator");
                    if (Wahr(absender, "isChatSponsor")) rollen.Add("subscriber");
                    if (Wahr(absender, "isVerified")) rollen.Add("verified");
                }
                DateTime zeit = DateTimeOffset.TryParse(Text(kopf, "publishedAt"),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset erg) ? erg.LocalDateTime : DateTime.Now;
                nachrichten.Add(new Chatnachricht(
                    kennung, kanal, Text(absender, "displayName").TrimStart('@'), Namensfarbe(kanal),
                    new Chatteil[] { new(text, null) }, rollen, zeit) { Quelle = "youtube", Betrag = betrag });
            }
        }
        string naechste = antwort.TryGetProperty("nextPageToken", out JsonElement blatt) ? blatt.GetString() ?? "" : "";
        // 5000 ms is used when the interval is missing or not an Int32. The reader still raises
        // any value to MindestAbstand.
        int warten = antwort.TryGetProperty("pollingIntervalMillis", out JsonElement pause) && pause.TryGetInt32(out int ms) ? ms : 5000;
        // Empty ids, which come from missing fields, are filtered out. Otherwise an empty Kennung
        // in Geloescht could match stored messages without an id.
        return new Chatseite(nachrichten, geloescht.Where(g => g.Length > 0).ToList(), gesperrt.Where(g => g.Length > 0).ToList(),
            naechste, warten, beendet);
    }

    /// <summary>YouTube nennt keine Namensfarbe — sie wird fest aus der Kanalkennung abgeleitet.</summary>
    /// <param name="kanal">Die YouTube-Kanalkennung des Absenders.</param>
    internal static string Namensfarbe(string kanal)
    {
        string[] feld = { "#FF8A80", "#FFD180", "#FFFF8D", "#CCFF90", "#A7FFEB", "#80D8FF",
            "#B388FF", "#FF80AB", "#F4FF81", "#84FFFF" };
        int h = 0;
        // This is a Java-style string hash with wrap-around, so the same channel id always gets
        // the same colour across runs, unlike string.GetHashCode.
        foreach (char z in kanal) h = unchecked(h * 31 + z);
        // The cast to uint keeps a negative hash from producing a negative index. The result is
        // always 0 to 9.
        return feld[(int)((uint)h % (uint)feld.Length)];
    }

    /// <summary>
    /// This returns "" for non-objects, missing properties and non-string values, so callers never
    /// need to check kinds.
    /// </summary>
    internal static string Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement wert) && wert.ValueKind == JsonValueKind.String
            ? wert.GetString() ?? "" : "";

    private static bool Wahr(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement wert) && wert.ValueKind == JsonValueKind.True;
}

/// <summary>Zeitraum, Titel und Beschreibung für eine geplante YouTube-Sendung.</summary>
public sealed record Sendungswunsch(DateTime Beginn, DateTime Ende, string Titel, string Beschreibung)
{
    /// <summary>Höchstlänge des Titels.</summary>
    public const int TitelHoechstens = 100;
    /// <summary>Höchstlänge der Beschreibung.</summary>
    public const int BeschreibungHoechstens = 5000;

    /// <summary>Leitet den Sendungswunsch aus einem Streamtermin ab: Titel und Beschreibung werden
    /// gekürzt, ein Ende nicht nach dem Beginn wird auf eine Minute nach Beginn gesetzt.</summary>
    public static Sendungswunsch Aus(Sendezentrale.Streams.Streamtermin t, Sendezentrale.Streams.Auftritt auftritt)
    {
        string titel = t.Titel.Trim();
        if (titel.Length == 0) titel = "Stream";
        // Cutting to 99 characters and adding "…" keeps the result within 100. If TrimEnd removes
        // spaces, it can be shorter.
        if (titel.Length > TitelHoechstens) titel = titel[..(TitelHoechstens - 1)].TrimEnd() + "…";
        List<string> teile = new();
        if (t.Spiel.Trim().Length > 0) teile.Add("🎮 " + Sendezentrale.Streams.Mehrspiel.SpieleText(t).Trim());
        string inhalt = auftritt.MitWebseitenzeile(t.Beschreibung);
        if (inhalt.Length > 0) teile.Add(inhalt);
        string beschreibung = string.Join("\n\n", teile);
        // Same rule as for the title: 4999 characters plus "…" gives at most 5000. This counts
        // UTF-16 units, so an emoji at the cut can be split.
        if (beschreibung.Length > BeschreibungHoechstens) beschreibung = beschreibung[..(BeschreibungHoechstens - 1)] + "…";
        // An end that is not after the start is replaced by start + 1 minute, so the range is
        // never empty or reversed.
        DateTime ende = t.Ende > t.Beginn ? t.Ende : t.Beginn.AddMinutes(1);
        return new Sendungswunsch(t.Beginn, ende, titel, beschreibung);
    }

    /// <summary>Der Beginn als YouTube-Zeitmarke (UTC).</summary>
    public string BeginnUtc => Utc(Beginn);
    public string EndeUtc => Utc(Ende);

    /// <summary>
    /// new DateTimeOffset(DateTime) reads an Unspecified kind as local time, so times without a
    /// kind are converted from local to UTC.
    /// </summary>
    private static string Utc(DateTime zeit) => new DateTimeOffset(zeit).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
}
