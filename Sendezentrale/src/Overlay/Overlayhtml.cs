/*
 * Builds one self-contained HTML page for an overlay design: a style sheet derived from the
 * design's colours and sizes, one absolutely placed tile per enabled element and layer, and an
 * embedded script. Bauen writes the style rules first, then the stage markup through Element and
 * Ebene, then the script. Both of those go through Kachel or the same attribute scheme, and
 * Sichtbarkeit and Lagenattribut supply the data-szenen, data-modi and data-lagen attributes. At
 * runtime the script fetches the data every second, resolves the current scene by name and shows
 * only the tiles whose attributes match. All numbers placed into CSS pass through Zahlen, so
 * decimals always use a point whatever the server culture is.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Overlay;

/// <summary>
/// Die Overlay-Seite eines Designs, wie sie die Browserquelle in OBS vom <see cref="Overlayserver"/>
/// lädt: eine Bühne von 1920×1080, auf der die Elemente und Ebenen des Designs liegen. Die Seite
/// holt jede Sekunde die <see cref="Overlaydaten"/> und zeigt, was in der laufenden Szene steht —
/// ohne bekannte Szene, was zum Modus gehört (oder zu «?modus=…» der Anschrift).
/// </summary>
public static class Overlayhtml
{
    /// <summary>
    /// Die Kennungen der Szenen (ohne Thumbnail), in denen eines der eingeschalteten Elemente
    /// steht, in der Reihenfolge des Szenenstapels.
    /// </summary>
    public static List<string> SzenenVon(Overlaydesign d, IEnumerable<Designelement> elemente)
    {
        // Materialised once so the per-scene Any below does not re-enumerate the caller's
        // sequence; switched-off elements never contribute a scene.
        var an = elemente.Where(e => e.An).ToList();
        // Scenes whose role is the picture role are skipped, and the order follows d.Szenen. Each
        // scene appears at most once even when several elements sit in it, and an empty element
        // list gives an empty result.
        return d.Szenen.Where(s => !IstBild(s) && an.Any(e => e.InSzene(s.Kennung)))
            .Select(s => s.Kennung).ToList();
    }

    /// <summary>
    /// The role is trimmed and compared ignoring case, so surrounding spaces or letter case in the
    /// stored role do not change the outcome.
    /// </summary>
    private static bool IstBild(Designszene s) => string.Equals(s.Rolle.Trim(), Szenenrollen.Bild, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Die ganze Seite: <paramref name="datenpfad"/> ist die Anschrift der Daten (JSON),
    /// <paramref name="logoUrl"/> die des Logos — ohne sie bleibt das Logo weg.
    /// </summary>
    public static string Bauen(Overlaydesign d, string datenpfad, string? logoUrl = null)
    {
        // Each colour falls back to its fixed default unless it is exactly "#" plus six hex
        // digits, as checked by Farbe.
        var akzent = Farbe(d.Akzent, "#E5231F");
        var grund = Farbe(d.Grundfarbe, "#1B1D22");
        var schrift = Farbe(d.Schrift, "#FFFFFF");
        // The surface opacity is clamped to 0..1, and NaN or infinity falls back to 0.92; the
        // resulting colour is the background of cards, boxes, bars and the advert tile.
        var flaeche = Planung.Wochenplanbild.Rgba(grund, double.IsFinite(d.Deckkraft) ? Math.Clamp(d.Deckkraft, 0, 1) : 0.92);
        // Font stack: the design font in single quotes with any quote characters removed, so it
        // cannot end the CSS string early, then the mood's font if it has one, then the fixed
        // fallbacks. For example, Schriftart "Roboto" with no mood font gives "'Roboto'," followed
        // by the fallback list.
        var schriftart = (d.Schriftart.Trim().Length > 0 ? "'" + d.Schriftart.Trim().Replace("'", string.Empty) + "'," : string.Empty)
            + (Anmutungen.Schrift(d.Anmutung) is { Length: > 0 } eigen ? eigen + "," : string.Empty) + "'Segoe UI',sans-serif";

        // css stays open while elements are written, because Element appends extra rules for the
        // like/subscribe and participant blocks; the sheet is only copied into the page after the
        // element loop.
        var css = new StringBuilder();
        // The stage is always 1920×1080 and is scaled by passen() in the script around its
        // top-left corner. Its base font size is clamped to 8..120 px, and every em size below is
        // relative to it. The hidden attribute wins over any display rule through !important.
        css.Append("html,body{margin:0;padding:0;overflow:hidden;background:transparent}")
           .Append("body{font-family:").Append(schriftart).Append(";color:").Append(schrift).Append("}\n")
           .Append("#buehne{position:absolute;left:0;top:0;width:1920px;height:1080px;transform-origin:0 0;overflow:hidden;font-size:")
           .Append(Math.Clamp(d.Schriftgroesse, 8, 120)).Append("px}\n")
           .Append("#buehne .el{position:absolute;box-sizing:border-box}\n[hidden]{display:none!important}\n")
           .Append(".karte,.kasten{width:max-content;max-width:60%}\n.fehlt{visibility:hidden}\n")
           .Append(".voll{left:0;top:0;width:100%;height:100%;pointer-events:none}\n")
           .Append(".karte{background:").Append(flaeche).Append(";border-left:6px solid ").Append(akzent)
           .Append(";border-radius:12px;padding:.55em 1.1em;font-weight:800;font-size:1.25em;box-shadow:0 6px 24px rgba(0,0,0,.35)}\n")
           .Append(".karte .unter{display:block;font-size:.6em;font-weight:600;opacity:.85;margin-top:.25em}\n.karte .unter:empty{display:none}\n")
           .Append(".kasten{background:").Append(flaeche).Append(";border-radius:10px;padding:.45em .9em;font-size:.8em}\n")
           .Append(".leiste{display:flex;align-items:center;background:").Append(flaeche).Append(";border-top:3px solid ").Append(akzent)
           .Append(";overflow:hidden;font-weight:700;font-size:.8em}\n")
           .Append(".leiste span{flex:1 1 0;padding:0 1em;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\n")
           .Append(".leiste span+span{border-left:1px solid rgba(255,255,255,.2)}\n")
           .Append(".band{display:flex;align-items:center;background:").Append(flaeche).Append(";overflow:hidden;white-space:nowrap;font-size:.7em}\n")
           .Append(".band .lauf{display:inline-block;padding-left:1em}\n.band.laeuft .lauf{padding-left:100%;animation:lauf 30s linear infinite}\n")
           .Append("@keyframes lauf{from{transform:translateX(0)}to{transform:translateX(-100%)}}\n")
           .Append(".sg{display:inline-flex;align-items:center;gap:.3em;margin-right:1em}.sg svg{width:1.1em;height:1.1em}\n")
           .Append(".rahmen{position:absolute;pointer-events:none}\n")
           .Append(".chat .cliste{display:flex;flex-direction:column;justify-content:flex-end;height:100%;overflow:hidden;font-size:.75em}\n")
           .Append(".werbung{display:flex;gap:14px;overflow:hidden;background:").Append(flaeche).Append(";border-radius:10px;padding:14px;font-size:.75em}\n")
           .Append(".werbung.unten{flex-direction:column}.werbung img{max-width:100%;min-height:0;object-fit:contain;border-radius:6px}.werbung .wt{display:flex;flex-direction:column;gap:.3em}\n")
           .Append(".werbung.bild .wt{display:none}.werbung .wk{position:absolute;font-size:.7em;padding:1px 8px;border-radius:4px;background:rgba(0,0,0,.6)}\n")
           .Append(".wk-oben-links{left:6px;top:6px}.wk-oben-mitte{left:50%;top:6px;transform:translateX(-50%)}.wk-oben-rechts{right:6px;top:6px}")
           .Append(".wk-unten-links{left:6px;bottom:6px}.wk-unten-mitte{left:50%;bottom:6px;transform:translateX(-50%)}.wk-unten-rechts{right:6px;bottom:6px}\n")
           .Append(".strecke{max-width:560px}.strecke img{display:block;width:100%;margin-top:.4em}.strecke ul{margin:.3em 0 0;padding-left:1.1em}\n")
           .Append(".fremd{overflow:hidden}.fremd iframe{position:absolute;border:0;background:transparent}\n")
           .Append(Chatstile.Css(d.ChatStil, akzent, flaeche, schrift)).Append('\n');

        // html collects the stage markup; js collects element scripts, which must run after the
        // base script.
        var html = new StringBuilder();
        var js = new StringBuilder();

        // Hintere Ebenen, dann die Elemente, dann die vorderen Ebenen.
        for (var i = 0; i < d.Ebenen.Count; i++)
            if (!d.Ebenen[i].Vorne) Ebene(d, i, akzent, html);
        // Only enabled non-layer elements are written here; layers are drawn by Ebene by their
        // index in d.Ebenen, back layers before and front layers after the elements.
        foreach (var el in d.Elemente.Where(e => e.An && !e.IstEbene))
            Element(d, el, akzent, logoUrl, html, css, js);
        // Front layers are written last; their stacking also comes from the explicit z-index set
        // in Ebene.
        for (var i = 0; i < d.Ebenen.Count; i++)
            if (d.Ebenen[i].Vorne) Ebene(d, i, akzent, html);

        // The page can only be assembled now, because the element loop may still have appended to
        // css and js.
        var seite = new StringBuilder();
        // The page language follows the viewer-language setting, and the design name is
        // HTML-encoded for the title.
        seite.Append("<!DOCTYPE html>\n<html lang=\"").Append(Sprache.ZuschauerEnglisch ? "en" : "de").Append("\"><head><meta charset=\"utf-8\"><title>")
             .Append(H(d.Name)).Append("</title>\n<style>\n").Append(css).Append("</style></head>\n<body><div id=\"buehne\">\n")
             .Append(html).Append("</div>\n<script>\n");
        // The base script comes before the element scripts because those use its globals and
        // functions.
        Grundskript(d, datenpfad, akzent, seite);
        seite.Append(js).Append("</script></body></html>\n");
        return seite.ToString();
    }

    // ------------------------------------------------------------ Elemente

    /// <summary>Ein Element des Designs auf der Bühne.</summary>
    private static void Element(Overlaydesign d, Designelement el, string akzent, string? logoUrl,
        StringBuilder html, StringBuilder css, StringBuilder js)
    {
        // The type is trimmed and lower-cased before matching. An unknown type, or a case whose
        // when-guard fails, writes nothing at all.
        var typ = el.Typ.Trim().ToLowerInvariant();
        switch (typ)
        {
            case Elementtypen.Titelleiste:
            {
                // Size and position come from Elementlage; each content key becomes an empty slot
                // that fuellen() fills from the data.
                var (b, h) = Elementlage.Titelleistemass(el, d);
                // Keys are turned into spans by Inhalt, either as fixed text or as a data-inhalt
                // slot.
                var inhalt = string.Concat(Leisteninhalte.TitelleisteVon(el).Select(k => Inhalt(k, el)));
                Kachel(d, el, "leiste", "titelleiste", Elementlage.Stellung(Elementlage.TitelleisteLage(d, el), 0) + Mass(b, h), 20, inhalt, html);
                break;
            }
            case Elementtypen.Laufband:
            {
                var (b, h) = Elementlage.Laufbandmass(el);
                // A local function is used because the ticker's place depends on where the title
                // bar sits in a given scene; null asks for the position without a specific scene.
                string Stelle(string? szene) => Elementlage.Stellung(Elementlage.LaufbandLage(el, Elementlage.TitelleisteUnten(d, szene),
                    Elementlage.TitelleisteHoeheIn(d, szene)), 0) + Mass(b, h);
                // Parts are joined with a middle-dot span and wrapped in a single lauf span, which
                // is what the running animation moves.
                var teile = Leisteninhalte.LaufbandVon(el).Select(k => Inhalt(k, el)).ToList();
                var inhalt = "<span class=\"lauf\">" + string.Join("<span> · </span>", teile) + "</span>";
                // Only the moving variant gets the laeuft class, which starts the CSS animation
                // and is picked up by laufen().
                var art = Leisteninhalte.BewegungVon(el) == Leisteninhalte.Laeuft ? "band laeuft" : "band";
                // The per-scene positions go in as vorgaben and matter only when the ticker has
                // neither its own Lage nor a layout rectangle. laufen() reads data-tempo as pixels
                // per second, defaulting to 110 when it is missing or zero.
                Kachel(d, el, art, "laufband", Stelle(null), 19, inhalt, html,
                    " data-tempo=\"" + Leisteninhalte.TempoVon(el) + "\"", SzenenVon(d, [el]).ToDictionary(k => k, k => Stelle(k)));
                break;
            }
            // The logo tile exists only when a logo URL was passed; otherwise this case does not
            // match and nothing is written.
            case Elementtypen.Logo when logoUrl is not null:
            {
                // Without a width the logo is bounded to at most 260×142 px instead of taking a
                // percentage size.
                var groesse = el.Breite > 0 ? Mass(el.Breite, el.Hoehe) : "max-width:260px;max-height:142px;";
                // A failed image load adds the fehlt class, which hides the image but keeps its
                // space.
                var inhalt = "<img src=\"" + H(logoUrl) + "\" alt=\"\"" + Unsichtbar + " style=\"display:block;width:100%;height:100%;object-fit:contain\">"
                    + Bausteinrahmen(d, Rahmenbausteine.Logo, akzent);
                Kachel(d, el, string.Empty, "logo", Platz(d, el) + groesse, 30, inhalt, html);
                break;
            }
            // A camera element produces markup only when the design has a frame for the camera
            // block.
            case Elementtypen.Kamera when d.RahmenFuer(Rahmenbausteine.Kamera) is not null:
            {
                // Das Bild legt OBS darunter; hier steht nur sein Rahmen.
                var (b, h) = d.Hintergrund.Kamerarahmen();
                // The id includes the element's Kennung so several cameras get distinct ids; the
                // size is in pixels, taken from the background's camera frame.
                Kachel(d, el, string.Empty, "kamera-" + el.Kennung, Platz(d, el) + Pixel(b, h), 12,
                    Bausteinrahmen(d, Rahmenbausteine.Kamera, akzent), html);
                break;
            }
            case Elementtypen.Paneel:
                // The panel's two slots are filled from daten.titel and daten.naechster by
                // fuellen().
                Kachel(d, el, "kasten", "paneel", Platz(d, el) + "min-width:360px;", 25,
                    "<b data-inhalt=\"titel\"></b><br><span data-inhalt=\"naechster\"></span>" + Bausteinrahmen(d, Rahmenbausteine.Paneel, akzent), html);
                break;
            case Elementtypen.Sozial:
                // The social line runs as a ticker when shown as Laufband. Seconds are clamped to
                // 1..600 and minutes to 1..240. In Takt mode the tile carries data-ansage, so it
                // shows only while sozial() sets data-bereit to 1, which is the first sek seconds
                // of each cycle of min minutes. For example, sek 8 and min 10 make it visible for
                // 8 s every 600 s after page load.
                Kachel(d, el, "kasten sozial" + (el.Sozialanzeige == Sozialkanaele.Laufband ? " band laeuft" : string.Empty), "sozial", Platz(d, el), 26,
                    Sozialinhalt(d, el) + Bausteinrahmen(d, Rahmenbausteine.Sozial, akzent), html,
                    " data-anzeige=\"" + H(el.Sozialanzeige) + "\" data-sek=\"" + Math.Clamp(el.Sozialsekunden, 1, 600)
                    + "\" data-min=\"" + Math.Clamp(el.Sozialminuten, 1, 240) + "\"" + (el.Sozialanzeige == Sozialkanaele.Takt ? " data-ansage" : string.Empty));
                break;
            case Elementtypen.Chat:
            {
                // chat() reads these attributes: zeilen is clamped to 1..50, sek ≥ 0 (0 means no
                // age limit), and the 0/1 flags filter the two sources, the badges and paid
                // messages.
                var (b, h) = d.ChatMasse();
                Kachel(d, el, "chat", "chat", Platz(d, el) + Pixel(b, h), 35, "<div class=\"cliste\"></div>", html,
                    " data-zeilen=\"" + Math.Clamp(d.ChatZeilen, 1, 50) + "\" data-sek=\"" + Math.Max(0, d.ChatSekunden)
                    + "\" data-twitch=\"" + (d.ChatTwitch ? 1 : 0) + "\" data-youtube=\"" + (d.ChatYouTube ? 1 : 0)
                    + "\" data-zeichen=\"" + (d.ChatZeichen ? 1 : 0) + "\" data-superchat=\"" + (d.ChatSuperChat ? 1 : 0) + "\"");
                break;
            }
            // The countdown gets its own tile only when the start card is not already showing it
            // as its subline.
            case Elementtypen.Countdown when !CountdownInStartkarte(d, el):
                Kachel(d, el, "karte", "countdown", Platz(d, el), 41, "<span data-inhalt=\"countdown\"></span>", html);
                break;
            case Elementtypen.Text:
            {
                // The three fixed card names map to the fixed ids start, pause and ende, matched
                // exactly and case-sensitively; any other text element gets "text-" plus its
                // Kennung.
                var (id, unter) = el.Name switch
                {
                    "Startkarte" => ("start", d.Elemente.FirstOrDefault(c => c.Typ == Elementtypen.Countdown && c.An) is { } c && CountdownInStartkarte(d, c)
                        ? "<span class=\"unter\" data-inhalt=\"countdown\"></span>" : string.Empty),
                    "Pausentext" => ("pause", "<span class=\"unter\" data-inhalt=\"wechsel\"></span>"),
                    "Abschiedstext" => ("ende", string.Empty),
                    _ => ("text-" + el.Kennung, string.Empty),
                };
                // Only the start card carries the start-card frame.
                var rahmen = id == "start" ? Bausteinrahmen(d, Rahmenbausteine.Startkarte, akzent) : string.Empty;
                // Die Karten tragen die Kartentexte des Designs (siehe KartenInElementeSpiegeln).
                var text = el.Name switch { "Startkarte" => d.StartText, "Pausentext" => d.PausenText, "Abschiedstext" => d.EndText, _ => el.Text };
                // The card text is HTML-encoded; the subline span, for the countdown or the change
                // text, is filled later by fuellen().
                Kachel(d, el, "karte", id, Platz(d, el) + Mass(el.Breite, el.Hoehe), 40, H(text) + unter + rahmen, html);
                break;
            }
            case Elementtypen.Werbung:
            {
                // Picture width and maximum height, and the tile's maximum width and height, all
                // in pixels from the design.
                var (bb, bh, gb, gh) = d.WerbungMasse();
                // The normalised layout becomes an extra class; per the rules above, "unten"
                // stacks the picture over the text and "bild" hides the text block.
                var aufbau = Werbeaufbau.Normieren(d.WerbungAufbau);
                var inhalt = "<img class=\"wb\" alt=\"\" style=\"width:" + bb + "px;max-height:" + bh + "px\"><div class=\"wt\"><b></b><span></span><i></i></div><span class=\"wk\"></span>";
                // Without its own Lage the advert sits bottom-left as in the stream rather than at
                // its type default. Because of data-ansage it shows only while werbung() sets
                // data-bereit to 1.
                Kachel(d, el, "werbung " + aufbau, "werbung", (el.Lage is null
                    ? Elementlage.Stellung(Elementlage.UntenLinksWieImStream(d), 0) : Platz(d, el)) + "max-width:" + gb + "px;max-height:" + gh + "px;",
                    45, inhalt, html, " data-ansage");
                break;
            }
            case Elementtypen.Streckeninfo:
                // Placed like the advert; strecke() fills the name, place, fact list and outline
                // image, and controls data-bereit.
                Kachel(d, el, "kasten strecke", "strecke", (el.Lage is null
                    ? Elementlage.Stellung(Elementlage.UntenLinksWieImStream(d), 0) : Platz(d, el)), 44,
                    "<b data-s=\"name\"></b><br><span data-s=\"ort\"></span><ul></ul><img alt=\"\" hidden>", html, " data-ansage");
                break;
            // Only the first like/subscribe element is written, because the guard looks for its id
            // in the markup so far; later ones match no case. Its markup, style and script come
            // from Likeabo, with the scene and position attributes supplied here.
            case Elementtypen.LikeAbo when !html.ToString().Contains("id=\"likeabo\"", StringComparison.Ordinal):
            {
                // The same visibility and position attributes as Kachel builds, so anwenden() and
                // lage() treat this block like any tile.
                var attribute = Sichtbarkeit(d, el) + Lagenattribut(d, el, Platz(d, el));
                html.Append(Likeabo.Html(el, attribute, akzent)).Append('\n');
                css.Append(Likeabo.Css(Platz(d, el))).Append('\n');
                js.Append(Likeabo.Skript()).Append('\n');
                break;
            }
            // Written only once, like the block above, as a full-stage wrapper at z-index 42 that
            // carries the scene attributes.
            case Elementtypen.MitDabei when !html.ToString().Contains("id=\"mitdabei\"", StringComparison.Ordinal):
                // Die Liste schaltet sich selbst; die Hülle steht für die Szenen.
                html.Append("<div class=\"el voll\" style=\"z-index:42\"").Append(Sichtbarkeit(d, el)).Append('>')
                    .Append(Mitdabeielement.Html(string.Empty)).Append("</div>\n");
                // The block's own style and script are appended to the shared buffers; its label
                // goes through Sprache.Z.
                css.Append(Mitdabeielement.Css(Platz(d, el))).Append('\n');
                js.Append(Mitdabeielement.Skript(Sprache.Z("am Steuer"))).Append('\n');
                break;
            // An external overlay is embedded only when the design resolves one for the element
            // and its address passes AdresseTaugt.
            case Elementtypen.Fremd when Fremdelemente.Overlay(d, el) is { } f && Fremdoverlay.AdresseTaugt(f.Adresse):
            {
                var (x, y, b, h) = f.Rahmen();
                // In free mode the cutout width and height are percentages of the embedded page,
                // held at least 1 to avoid dividing by zero; otherwise the whole page is shown
                // (100 at offset 0).
                double ab = f.Frei ? Math.Max(1, f.AusschnittBreite) : 100, ah = f.Frei ? Math.Max(1, f.AusschnittHoehe) : 100;
                double ax = f.Frei ? f.AusschnittX : 0, ay = f.Frei ? f.AusschnittY : 0;
                // The iframe is scaled and shifted so that the cutout fills the tile. For example,
                // a cutout 50 wide starting at 25 gives a width of 200% and a left of -50%.
                var rahmen = "<iframe src=\"" + H(f.Adresse.Trim()) + "\" style=\"" + Zahlen($"left:{-ax / ab * 100}%;top:{-ay / ah * 100}%;width:{100 / ab * 100}%;height:{100 / ah * 100}%")
                    + "\"></iframe>";
                // The position comes from the overlay's own rectangle, not from Platz.
                Kachel(d, el, "fremd", "fremd-" + el.Kennung, new Rechteck(x, y, b, h).Css(), 15, rahmen, html);
                break;
            }
        }
    }

    /// <summary>Eine Kachel: ein absolut liegendes div mit Szenen, Modi und Lagen.</summary>
    private static void Kachel(Overlaydesign d, Designelement el, string klasse, string id, string platz, int ebene,
        string inhalt, StringBuilder html, string zusatz = "", Dictionary<string, string>? vorgaben = null)
    {
        // The z-index is also stored in data-stil so that lage() can rebuild the style as stil
        // plus the scene position without losing the stacking order.
        var stil = "z-index:" + ebene + ";";
        // Every tile starts hidden until anwenden() shows it. The id and style are encoded, but
        // zusatz is appended as is, so the values callers put into it are numbers or encoded with
        // H.
        html.Append("<div class=\"el").Append(klasse.Length > 0 ? " " + klasse : string.Empty).Append("\" id=\"").Append(H(id))
            .Append("\" style=\"").Append(H(stil + platz)).Append("\" data-stil=\"").Append(H(stil)).Append('"')
            .Append(Sichtbarkeit(d, el)).Append(Lagenattribut(d, el, platz, vorgaben)).Append(zusatz).Append(" hidden>")
            .Append(inhalt).Append("</div>\n");
    }

    /// <summary>Die Szenen und Modi, in denen das Element zu sehen ist, als Attribute.</summary>
    private static string Sichtbarkeit(Overlaydesign d, Designelement el)
    {
        // Modes come from the roles of the element's scenes, with nulls dropped and duplicates
        // removed. An element in no scene gets empty lists, which never match a non-empty scene or
        // mode, so the script never shows it.
        var szenen = SzenenVon(d, [el]);
        var modi = d.Szenen.Where(s => szenen.Contains(s.Kennung)).Select(s => Szenenrollen.Modus(s.Rolle)).OfType<string>().Distinct();
        return " data-szenen=\"" + H(string.Join(',', szenen)) + "\" data-modi=\"" + H(string.Join(',', modi)) + "\"";
    }

    /// <summary>
    /// Die Lagen je Szene (aus dem Layout der Szene), dazu unter „“ der eigene Platz — nur, wenn das
    /// Element einen Platz auf der Bühne hat: eine eigene Lage oder eine Fläche im Layout. Ohne
    /// beides gelten die <paramref name="vorgaben"/> je Szene, sofern sie sich vom Platz unterscheiden.
    /// </summary>
    private static string Lagenattribut(Overlaydesign d, Designelement el, string platz, Dictionary<string, string>? vorgaben = null)
    {
        // Keys are scene Kennungen, compared ordinally.
        var lagen = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var k in SzenenVon(d, [el]))
            if (Layoutrechner.RechteckVon(d, el, k) is { } r) lagen[k] = r.Css();
        // The vorgaben apply only when there is neither a layout rectangle nor an own Lage. If
        // they are absent or all equal to platz, the attribute is left out and the inline style
        // stays final.
        if (lagen.Count == 0 && el.Lage is null)
        {
            if (vorgaben is null || vorgaben.Values.All(v => v == platz)) return string.Empty;
            lagen = new Dictionary<string, string>(vorgaben, StringComparer.Ordinal);
        }
        // The empty key holds the fallback that lage() uses when no scene is known or the current
        // scene has no entry.
        lagen[string.Empty] = platz;
        // The positions are serialised as JSON and then HTML-encoded for the attribute; lage()
        // parses them back and does nothing if the JSON is invalid.
        return " data-lagen=\"" + H(JsonSerializer.Serialize(lagen)) + "\"";
    }

    /// <summary>Der Platz eines Elements: seine eigene Lage, sonst die Vorgabe seines Typs.</summary>
    private static string Platz(Overlaydesign d, Designelement el)
        => Elementlage.Stellung(el.Lage ?? Elementlage.Vorgabe(d, el.Typ, el.Name));

    /// <summary>Breite und Höhe in Prozent der Bühne; 0 lässt das Maß offen.</summary>
    private static string Mass(double breite, double hoehe)
        => (breite > 0 ? Zahlen($"width:{breite}%;") : string.Empty) + (hoehe > 0 ? Zahlen($"height:{hoehe}%;") : string.Empty);

    /// <summary>
    /// Pixel sizes go through Zahlen so fractional values keep a decimal point.
    /// </summary>
    private static string Pixel(double breite, double hoehe) => Zahlen($"width:{breite}px;height:{hoehe}px;");

    /// <summary>Ein Fach der Titelleiste oder des Laufbands; die Seite füllt es aus den Daten.</summary>
    private static string Inhalt(string schluessel, Designelement el) => schluessel switch
    {
        Leisteninhalte.Text => "<span>" + H(el.Text.Trim()) + "</span>",
        Leisteninhalte.Leer => "<span></span>",
        _ => "<span data-inhalt=\"" + H(schluessel) + "\"></span>",
    };

    /// <summary>Die Sozial-Zeile des Designs, je Name eine Gruppe mit den Zeichen der Plattformen.</summary>
    private static string Sozialinhalt(Overlaydesign d, Designelement el)
    {
        // With no groups the slot falls back to a span filled from daten.sozial.
        var gruppen = Sozialzeile.Gruppieren(d.Sozial);
        if (gruppen.Count == 0) return "<span data-inhalt=\"sozial\"></span>";
        // Wrapped in a lauf span so the ticker animation can move it, and so that sozial() can
        // rotate the .sg groups one after another.
        var b = new StringBuilder("<span class=\"lauf\">");
        foreach (var g in gruppen)
        {
            b.Append("<span class=\"sg\">");
            foreach (var p in g.Plattformen)
                b.Append("<svg viewBox=\"0 0 24 24\"><path fill=\"").Append(H(p.Farbe)).Append("\" d=\"").Append(H(p.Zeichen)).Append("\"/></svg>");
            b.Append(H(g.Name)).Append("</span>");
        }
        return b.Append("</span>").ToString();
    }

    /// <summary>Steht der Countdown mit der Startkarte an derselben Stelle, zeigt sie ihn selbst.</summary>
    private static bool CountdownInStartkarte(Overlaydesign d, Designelement countdown)
    {
        // Only the first enabled text element named Startkarte counts.
        var karte = d.Elemente.FirstOrDefault(e => e.An && !e.IstEbene && e.Typ == Elementtypen.Text && e.Name == "Startkarte");
        // The start card takes over the countdown only if both share at least one scene and
        // produce exactly the same Platz string.
        if (karte is null || !SzenenVon(d, [karte]).Intersect(SzenenVon(d, [countdown])).Any()) return false;
        return Platz(d, karte) == Platz(d, countdown);
    }

    /// <summary>Der Rahmen um einen Baustein, um seinen Überstand über die Kachel hinaus.</summary>
    private static string Bausteinrahmen(Overlaydesign d, string baustein, string akzent)
    {
        // With no frame configured for the block, nothing is added.
        if (d.RahmenFuer(baustein) is not { } r) return string.Empty;
        // The overhang is clamped to 0..60 percent on each side.
        var ueber = Math.Clamp(r.Ueberstand, 0, 60);
        var (b, h) = Rahmenbausteine.Mass(baustein, d);
        // For example, an overhang of 10 gives a factor of 1.2: the image is rendered at 1.2 times
        // the block size and placed at -10% with 120% width and height.
        var groesse = 1 + 2 * ueber / 100;
        var was = Rahmenbild.Bearbeitung.Fuer(r, akzent).Fuer(b * groesse, h * groesse);
        // Frame opacity is clamped to 0.05..1, and a load failure hides the image.
        return "<img class=\"rahmen\" alt=\"\"" + Unsichtbar + " src=\"" + H(Rahmenadresse(r.Dateiname(), was)) + "\" style=\""
            + Zahlen($"left:{-ueber}%;top:{-ueber}%;width:{100 + 2 * ueber}%;height:{100 + 2 * ueber}%;opacity:{Math.Clamp(r.Deckkraft, 0.05, 1)}") + "\">";
    }

    /// <summary>Ein Bild, das sich nicht laden lässt, bleibt unsichtbar.</summary>
    private const string Unsichtbar = " onerror=\"this.classList.add('fehlt')\"";

    /// <summary>
    /// Frame images are served under /rahmen/ with the file name escaped; the query is added only
    /// when processing is needed.
    /// </summary>
    private static string Rahmenadresse(string datei, Rahmenbild.Bearbeitung was)
        => "/rahmen/" + Uri.EscapeDataString(datei) + (was.Noetig ? "?" + was.Abfrage() : string.Empty);

    // ------------------------------------------------------------ Ebenen

    /// <summary>Eine Ebene: Rahmen, Bild, Text oder Form; hintere unter, vordere über den Elementen.</summary>
    private static void Ebene(Overlaydesign d, int index, string akzent, StringBuilder html)
    {
        // A layer is drawn only when its element exists and is enabled and the layer itself is
        // drawable.
        var e = d.Ebenen[index];
        var el = d.Elemente.FirstOrDefault(x => x.IstEbene && x.EbenenKennung == e.Kennung);
        if (el is null || !el.An || !e.Zeichenbar()) return;
        // The layer colour falls back to the accent.
        var farbe = Farbe(e.Farbe, akzent);
        // Back layers get z-index 1 plus their index and front layers 60 plus their index. For
        // example, a front layer at index 2 gets 62, above the element tiles at 12..45. Opacity is
        // clamped to 0.05..1.
        var stil = Zahlen($"z-index:{(e.Vorne ? 60 : 1) + index};opacity:{Math.Clamp(e.Deckkraft, 0.05, 1)};");
        // Mirroring uses a negative scale on the chosen axis or axes.
        var spiegel = e.Spiegeln || e.SpiegelnSenkrecht ? Zahlen($" scale({(e.Spiegeln ? -1 : 1)},{(e.SpiegelnSenkrecht ? -1 : 1)})") : string.Empty;
        var drehung = e.Drehung != 0 ? Zahlen($" rotate({e.Drehung}deg)") : string.Empty;
        string platz, inhalt = string.Empty, tag = "div", klasse = "el ebene";
        // Full-area layers take mirroring only; rotation is not applied to them.
        if (e.Vollflaechig)
            platz = "left:0;top:0;width:100%;height:100%;" + (spiegel.Length > 0 ? "transform:" + spiegel.Trim() + ";" : string.Empty);
        else
        {
            // Der Versatz der Lage, dazu Drehung und Spiegelung um die Mitte.
            var stellung = Elementlage.Stellung(e.Lage ?? new Lage { Anker = "mitte" });
            // The trailing semicolon is removed so that rotation and mirroring extend the last
            // declaration of the position; a missing Lage means centred.
            platz = stellung.TrimEnd(';') + drehung + spiegel + ";";
        }
        // File-based layers are written as img tags, and the frame file goes through the same
        // /rahmen/ address as block frames.
        if (e.BrauchtDatei)
        {
            var was = Rahmenbild.Bearbeitung.Fuer(e, akzent);
            // A placed frame with a size is rendered to its pixel size on the stage. For example,
            // Breite 25 and Hoehe 10 give 480×108 px.
            if (e.IstRahmen && !e.Vollflaechig && e.Breite > 0 && e.Hoehe > 0)
                was = was.Fuer(1920 * e.Breite / 100, 1080 * e.Hoehe / 100);
            tag = "img";
            // An image layer without a width defaults to 20% of the stage.
            if (!e.Vollflaechig) platz += Mass(e.Breite > 0 ? e.Breite : 20, e.Hoehe);
            html.Append("<img class=\"").Append(klasse).Append("\" id=\"ebene-").Append(H(e.Kennung)).Append("\" alt=\"\"").Append(Unsichtbar).Append(" src=\"")
                .Append(H(Rahmenadresse(e.Dateiname(), was))).Append('"');
        }
        else
        {
            if (e.IstText)
            {
                // Without its own size, a text layer uses twice the design's font size.
                var groesse = e.Schriftgroesse > 0 ? e.Schriftgroesse : d.Schriftgroesse * 2;
                // white-space:pre keeps the text's line breaks and spaces.
                platz += Zahlen($"font-size:{groesse}px;font-weight:800;white-space:pre;color:{farbe};");
                inhalt = H(e.Text);
            }
            else
            {
                // The form is passed through Formen.Sicher. The default width is 10% for a circle
                // and 20% otherwise; the default height is 6 px for a line, a square aspect ratio
                // for a circle and 86 px for other forms.
                var form = Formen.Sicher(e.Form);
                var breite = e.Breite > 0 ? e.Breite : form == Formen.Kreis ? 10 : 20;
                platz += Zahlen($"width:{breite}%;") + (e.Hoehe > 0 ? Zahlen($"height:{e.Hoehe}%;")
                    : form == Formen.Linie ? "height:6px;" : form == Formen.Kreis ? "aspect-ratio:1;" : "height:86px;");
                platz += form switch
                {
                    Formen.Verlauf => "background:linear-gradient(to top," + farbe + ",transparent);",
                    Formen.Kreis => "background:" + farbe + ";border-radius:50%;",
                    Formen.Rechteck => "background:" + farbe + ";border-radius:6px;",
                    _ => "background:" + farbe + ";",
                };
            }
            html.Append("<div class=\"").Append(klasse).Append("\" id=\"ebene-").Append(H(e.Kennung)).Append('"');
        }
        // Same data-stil and data-lagen scheme as Kachel, so lage() and anwenden() handle layers
        // like tiles; every layer starts hidden.
        html.Append(" style=\"").Append(H(stil + platz)).Append("\" data-stil=\"").Append(H(stil)).Append('"')
            .Append(Sichtbarkeit(d, el)).Append(Lagenattribut(d, el, platz)).Append(" hidden>");
        // img is a void element, so only the div gets content and a closing tag.
        if (tag == "div") html.Append(inhalt).Append("</div>");
        html.Append('\n');
    }

    // ------------------------------------------------------------ Skript

    /// <summary>
    /// Das Skript der Seite: holt die Daten, bestimmt Szene und Modus, schaltet die Kacheln und
    /// füllt Leisten, Karten, Chat, Werbung und Streckeninfo. Die Skripte der Elemente greifen auf
    /// <c>daten</c>, <c>szene</c>, <c>modus</c>, <c>q</c>, <c>inSzene</c> und <c>lage</c> zurück.
    /// </summary>
    private static void Grundskript(Overlaydesign d, string datenpfad, string akzent, StringBuilder s)
    {
        // Trimmed, lower-cased scene names map to their Kennung, and the first wins on duplicates;
        // the script lower-cases daten.szene the same way before the lookup.
        var namen = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var sz in d.Szenen.Where(x => x.Name.Trim().Length > 0))
            namen.TryAdd(sz.Name.Trim().ToLowerInvariant(), sz.Kennung);
        // One role per Kennung, the first on duplicates, lower-cased so the script's comparison
        // with 'bild' works.
        var rollen = d.Szenen.GroupBy(x => x.Kennung).ToDictionary(g => g.Key, g => g.First().Rolle.Trim().ToLowerInvariant());
        // Values are embedded through JsonSerializer so they become valid script literals. A
        // non-empty ?modus= in the page address becomes festerModus, which overrides the data's
        // scene and mode.
        s.Append("var daten={},szene='',modus='live',geladen=Date.now(),abgeholt=Date.now();\n")
         .Append("var datenpfad=").Append(JsonSerializer.Serialize(datenpfad)).Append(",szenennamen=").Append(JsonSerializer.Serialize(namen))
         .Append(",rollen=").Append(JsonSerializer.Serialize(rollen)).Append(",akzent=").Append(JsonSerializer.Serialize(akzent.TrimStart('#')))
         .Append(",festerModus=new URLSearchParams(location.search).get('modus')||'';\n")
         .Append("var texte=").Append(JsonSerializer.Serialize(new Dictionary<string, string>
         {
             ["laenge"] = Sprache.Z("Länge"), ["kurven"] = Sprache.Z("Kurven"), ["eroeffnet"] = Sprache.Z("eröffnet"),
         })).Append(";\n");
        // anwenden() runs once with empty data, then holen() fetches every second; each success
        // replaces daten and reapplies everything, and failures keep the last data. Picture scenes
        // or mode hide all tiles, and data-ansage tiles also need data-bereit=1. jetzt() adds the
        // time since the fetch to the server's time. The countdown prints 3725 s as 1:02:05 and
        // 125 s as 02:05. In durchlauf mode with three motifs of 10 s every 600 s, the motifs run
        // for 30 s of each 600 s cycle.
        s.Append("""
function q(i){return document.getElementById(i);}
function liste(e,a){var s=e.getAttribute(a);return s===null?null:s.split(',');}
function inSzene(e){var s=liste(e,'data-szenen');return s!==null&&s.indexOf(szene)>=0;}
function imModus(e){var m=liste(e,'data-modi');return m!==null&&m.indexOf(modus)>=0;}
function lage(e){var l=e.getAttribute('data-lagen');if(!l)return;try{l=JSON.parse(l);}catch(x){return;}
 var c=szene&&l[szene]!=null?l[szene]:l[''];if(c!=null)e.setAttribute('style',(e.getAttribute('data-stil')||'')+c);}
function passen(){var z=Math.min(innerWidth/1920,innerHeight/1080)||1;q('buehne').style.transform='scale('+z+')';}
addEventListener('resize',passen);passen();
function jetzt(){var j=Date.parse(daten.jetzt||'');return isNaN(j)?Date.now():j+(Date.now()-abgeholt);}
function zwei(n){return (n<10?'0':'')+n;}
function uhr(){var d=new Date();return zwei(d.getHours())+':'+zwei(d.getMinutes());}
function sendezeit(){var s=Date.parse(daten.liveseit||daten.beginn||'');if(isNaN(s))return '';var m=Math.max(0,Math.floor((jetzt()-s)/60000));
 return m>=60?Math.floor(m/60)+' h '+(m%60)+' min':m+' min';}
function countdown(){var b=Date.parse(daten.beginn||'');if(isNaN(b))return '';var r=Math.max(0,Math.round((b-jetzt())/1000));
 return r>=3600?Math.floor(r/3600)+':'+zwei(Math.floor(r/60)%60)+':'+zwei(r%60):zwei(Math.floor(r/60))+':'+zwei(r%60);}
function wert(k){switch(k){case 'spiel':return daten.spiel||'';case 'titel':return daten.titel||'';case 'uhr':return uhr();
 case 'sendezeit':return sendezeit();case 'naechster':return daten.naechster||'';case 'strecke':return daten.strecke?daten.strecke.name||'':'';
 case 'sozial':return daten.sozial||'';case 'wechsel':return daten.wechsel||'';case 'countdown':return countdown();}return null;}
function fuellen(){[].forEach.call(document.querySelectorAll('[data-inhalt]'),function(x){var t=wert(x.getAttribute('data-inhalt'));
 if(t!==null&&x.textContent!==t)x.textContent=t;});}
function sozial(){var e=q('sozial');if(!e)return;var a=e.getAttribute('data-anzeige'),sek=+e.getAttribute('data-sek')||8,min=+e.getAttribute('data-min')||10;
 var t=(Date.now()-geladen)/1000,g=[].slice.call(e.querySelectorAll('.sg'));
 if(a==='nacheinander'&&g.length>1){var i=Math.floor(t/sek)%g.length;g.forEach(function(x,j){x.hidden=j!==i;});}
 if(a==='takt')e.setAttribute('data-bereit',t%(min*60)<sek?'1':'0');}
var chatStand='';
function abz(a){a=a||[];return (a.indexOf('broadcaster')>=0?'\u2605':'')+(a.indexOf('moderator')>=0?'\u2694':'')+(a.indexOf('vip')>=0?'\u25C6':'')
 +(a.indexOf('subscriber')>=0||a.indexOf('founder')>=0?'\u2726':'');}
function chat(){var e=q('chat');if(!e)return;var l=e.querySelector('.cliste'),zeilen=+e.getAttribute('data-zeilen')||8,sek=+e.getAttribute('data-sek')||0;
 var n=(daten.chat||[]).filter(function(m){return (m.quelle==='youtube'?e.getAttribute('data-youtube'):e.getAttribute('data-twitch'))!=='0'
  &&(!m.betrag||e.getAttribute('data-superchat')!=='0')&&(sek<=0||jetzt()-Date.parse(m.zeit)<=sek*1000);}).slice(-zeilen);
 var stand=n.map(function(m){return m.kennung;}).join('|');if(stand===chatStand)return;chatStand=stand;l.textContent='';
 n.forEach(function(m){var z=document.createElement('div');z.className='cn';var k=document.createElement('span');k.className='kopfzeile';
  if(e.getAttribute('data-zeichen')!=='0'&&abz(m.abzeichen)){var a=document.createElement('span');a.className='abz';a.textContent=abz(m.abzeichen);k.appendChild(a);}
  var nm=document.createElement('span');nm.className='name';nm.textContent=m.name+(m.betrag?' \u00B7 '+m.betrag:'');if(/^#[0-9a-fA-F]{6}$/.test(m.farbe||''))nm.style.color=m.farbe;k.appendChild(nm);z.appendChild(k);
  var t=document.createElement('span');t.className='text';(m.teile||[]).forEach(function(p){if(p.emote&&/^[A-Za-z0-9_]+$/.test(p.emote)){var i=document.createElement('img');i.className='e';
   i.alt=p.text;i.src='https://static-cdn.jtvnw.net/emoticons/v2/'+p.emote+'/default/dark/2.0';t.appendChild(i);}else t.appendChild(document.createTextNode(p.text));});
  z.appendChild(t);l.appendChild(z);});}
function werbung(){var e=q('werbung');if(!e)return;var w=daten.werbung;if(!w||!w.motive||!w.motive.length){e.setAttribute('data-bereit','0');return;}
 var t=(Date.now()-geladen)/1000,dauer=Math.max(3,w.dauer_sekunden||10),alle=Math.max(dauer,w.alle_sekunden||600),erst=Math.max(0,w.erstes_mal_sekunden||0),n=w.motive.length,an,i;
 if(w.art==='dauernd'){an=true;i=Math.floor(t/dauer)%n;}
 else if(w.art==='durchlauf'){var p=(t-erst)%Math.max(alle,dauer*n);an=t>=erst&&p<dauer*n;i=Math.floor(p/dauer)%n;}
 else{an=t>=erst&&(t-erst)%alle<dauer;i=Math.floor((t-erst)/alle)%n;}
 var m=w.motive[Math.max(0,i)],b=e.querySelector('.wb');if(b.getAttribute('src')!==m.bild)b.setAttribute('src',m.bild);
 e.querySelector('.wt b').textContent=m.titel||'';e.querySelector('.wt span').textContent=m.text||'';e.querySelector('.wt i').textContent=m.link||'';
 var k=e.querySelector('.wk');k.textContent=w.kennung||'';k.className='wk wk-'+(w.kennung_lage||'oben-links');e.setAttribute('data-bereit',an?'1':'0');}
var streckeName=null,streckeSeit=0;
function strecke(){var e=q('strecke');if(!e)return;var s=daten.strecke;if(!s){streckeName=null;e.setAttribute('data-bereit','0');return;}
 if(s.name!==streckeName){streckeName=s.name;streckeSeit=Date.now();e.querySelector('[data-s=name]').textContent=s.name||'';
  e.querySelector('[data-s=ort]').textContent=[s.ort,s.land].filter(function(x){return x;}).join(', ');
  var u=e.querySelector('ul');u.textContent='';[s.laenge?texte.laenge+': '+s.laenge:'',s.kurven?texte.kurven+': '+s.kurven:'',s.eroeffnet?texte.eroeffnet+' '+s.eroeffnet:'']
   .concat(s.fakten||[]).filter(function(x){return x;}).slice(0,5).forEach(function(x){var li=document.createElement('li');li.textContent=x;u.appendChild(li);});
  var b=e.querySelector('img');b.hidden=!s.hat_umriss;if(s.hat_umriss)b.src='/streckenkarte.png?akzent='+akzent+'&s='+encodeURIComponent(s.name||'');}
 e.setAttribute('data-bereit',Date.now()-streckeSeit<Math.max(5,s.dauer||60)*1000?'1':'0');}
function laufen(){[].forEach.call(document.querySelectorAll('.laeuft .lauf'),function(l){var p=+(l.parentNode.getAttribute('data-tempo'))||110;
 var d=Math.max(5,(l.scrollWidth||1920)/p);if(Math.abs((parseFloat(l.style.animationDuration)||0)-d)>1)l.style.animationDuration=d+'s';});}
function anwenden(){
 if(festerModus){modus=festerModus;szene='';}
 else{szene=szenennamen[(daten.szene||'').trim().toLowerCase()]||'';modus=daten.modus||'live';}
 var bild=szene?rollen[szene]==='bild':modus==='bild';
 sozial();werbung();strecke();
 [].forEach.call(document.querySelectorAll('#buehne .el'),function(e){
  var an=!bild&&(szene?inSzene(e):imModus(e))&&(!e.hasAttribute('data-ansage')||e.getAttribute('data-bereit')==='1');
  if(an)lage(e);if(e.hidden===an)e.hidden=!an;});
 chat();fuellen();laufen();}
function holen(){fetch(datenpfad,{cache:'no-store'}).then(function(r){return r.json();}).then(function(j){
 daten=j;abgeholt=Date.now();anwenden();}).catch(function(){});}
anwenden();holen();setInterval(holen,1000);

""");
    }

    // ------------------------------------------------------------ Hilfen

    private static string H(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);

    /// <summary>Zahlen in CSS mit Punkt und höchstens drei Stellen.</summary>
    private static string Zahlen(FormattableString text) => string.Format(new Zahlformat(), text.Format, text.GetArguments());

    /// <summary>
    /// Used by Zahlen so that every interpolated argument is formatted with the invariant culture.
    /// </summary>
    private sealed class Zahlformat : IFormatProvider, ICustomFormatter
    {
        /// <summary>
        /// Returns itself only for ICustomFormatter, which makes string.Format route each argument
        /// through Format below.
        /// </summary>
        public object? GetFormat(Type? art) => art == typeof(ICustomFormatter) ? this : null;

        /// <summary>
        /// Doubles get at most three decimals and no trailing zeros, so 12.34567 becomes "12.346"
        /// and 50.0 becomes "50". Other formattable values use the invariant culture, and null
        /// becomes empty.
        /// </summary>
        public string Format(string? format, object? wert, IFormatProvider? _) => wert switch
        {
            double z => z.ToString("0.###", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(format, CultureInfo.InvariantCulture),
            _ => wert?.ToString() ?? string.Empty,
        };
    }

    /// <summary>Eine Farbe „#RRGGBB“; sonst die Vorgabe.</summary>
    private static string Farbe(string? farbe, string vorgabe)
    {
        // Null and surrounding spaces are tolerated.
        var f = (farbe ?? string.Empty).Trim();
        // Accepted only as exactly seven characters with a leading "#" and six hex digits of
        // either case; short forms or names fall back to the default.
        return f.Length == 7 && f[0] == '#' && f.Skip(1).All(Uri.IsHexDigit) ? f : vorgabe;
    }
}
