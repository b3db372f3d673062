namespace Sendezentrale.App;

using System.Net.Http;
using System.Text.Json;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Twitch;
using JsonException = System.Text.Json.JsonException;

/// <summary>t27 · Gemeinsam — was die Regie mit den Partnern einer Sendung nebenher tut: die
/// Stream-Together-Einladung, der Hinweis im Chat, der Live-Stand, das Partnerbild.</summary>
public partial class MainWindow
{
    /// <summary>Der Takt des Gemeinsam-Seins: Einladung, Chat-Hinweis, Live-Stand und Bild der
    /// Partner.</summary>
    private void GemeinsamEinrichten()
    {
        _gemeinsamTakt.Tick += async (_, _) => await GemeinsamTaktAsync();
        _gemeinsamTakt.Start();
    }

    private Partnerplan? LaufendePartner => _sendung?.MitDabei is { Aktiv: true } p ? p : null;

    private async Task GemeinsamTaktAsync()
    {
        // The timer keeps firing during awaits; this flag keeps ticks from overlapping.
        if (_gemeinsamBeschaeftigt) return;
        var plan = LaufendePartner;
        if (plan is null || !_streamAktiv)
        {
            // Resets only once, when a partner broadcast has ended or the stream stopped.
            if (_gemeinsamTermin is not null) GemeinsamZuruecksetzen();
            return;
        }
        _gemeinsamBeschaeftigt = true;
        try
        {
            if (_gemeinsamTermin != _sendung!.Kennung)
            {
                _gemeinsamTermin = _sendung.Kennung;
                // Backdates the last mention so the interval check at the bottom first fires five
                // minutes after the start.
                _teamGenanntAm = DateTime.Now - Partner.ChatAbstand + TimeSpan.FromMinutes(5); // der erste Hinweis fünf Minuten nach dem Start
                ChatTeamEinhaengen();
            }
            var twitch = Twitch;
            var jetzt = DateTime.Now;
            if (!_eingeladen && plan.StreamTogether && twitch.Angemeldet)
            {
                // Set before the call, so a failed invitation is not retried every tick.
                _eingeladen = true;
                await StreamTogetherEinladenAsync(plan);
            }
            // Live status is asked at most once a minute; a failure keeps the previous values.
            if (twitch.Angemeldet && jetzt - _partnerLiveAm > TimeSpan.FromMinutes(1))
            {
                _partnerLiveAm = jetzt;
                try
                {
                    _partnerLive = await twitch.LiveAsync(Partner.Kanaele(plan).Select(k => k.Kanal));
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                    or TwitchFehler or InvalidOperationException or JsonException) { }
            }
            if (plan.TeamImChat && jetzt - _teamGenanntAm > Partner.ChatAbstand)
            {
                _teamGenanntAm = jetzt;
                await TeamImChatAsync(plan, "von selbst");
            }
            await PartnerbildPruefenAsync(plan);
        }
        finally { _gemeinsamBeschaeftigt = false; }
    }

    /// <summary>Das Partnerbild im Overlay: der Teamkollege, solange er fährt (das Dashboard meldet das
    /// Teamauto) — oder so, wie es von Hand geschaltet ist.</summary>
    private async Task PartnerbildPruefenAsync(Partnerplan plan)
    {
        var kollege = Partner.Teamkollege(plan);
        // Without a team mate there is nobody to show; a manual choice overrides the dashboard.
        var zeigen = kollege is not null && (_partnerbildVonHand ?? await KollegeFaehrtAsync());
        var bild = zeigen ? kollege!.Kanal : string.Empty;
        if (bild == _partnerbild) return;
        _partnerbild = bild;
        RegieMelden(bild.Length > 0
            ? Sprache.T("Partnerbild: {0} fährt — sein Bild steht im Overlay.", bild)
            : Sprache.T("Partnerbild aus."));
    }

    private void GemeinsamZuruecksetzen()
    {
        _gemeinsamTermin = null;
        // Clears the invitation and raid flags so the next partner broadcast starts over.
        _eingeladen = _raidGestartet = false;
        _partnerLive = new Dictionary<string, int>();
        _partnerLiveAm = DateTime.MinValue;
        _partnerbild = string.Empty;
        _partnerbildVonHand = null;
    }

    private async Task StreamTogetherEinladenAsync(Partnerplan plan)
    {
        try
        {
            var gerufen = await Twitch.StreamTogetherEinladenAsync(
                Partner.Kanaele(plan).Select(k => k.Kanal));
            RegieMelden(gerufen.Count > 0
                ? Sprache.T("Stream Together: eingeladen — {0}. Die Partner nehmen in ihrem Twitch an.",
                    string.Join(", ", gerufen))
                : Sprache.T("Stream Together: niemand eingeladen (Kanäle nicht gefunden)."));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or TwitchFehler or InvalidOperationException or JsonException or KeyNotFoundException)
        {
            // Ein fehlgeschlagenes Einladen bricht den Start nicht.
            var text = Sprache.T("Stream Together: Einladen ging nicht ({0}) — im Twitch-Dashboard unter «Stream Together» selbst einladen.",
                ex.Message);
            RegieMelden(text);
            Melden(text);
        }
    }
}
