using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Overlay;

/// <summary>Das «Like &amp; Abo nicht vergessen!»-Element — Daumen, Glocke und Haken als Symbole,
/// im 3D-Stil per WebGL gerendert.</summary>
public static class Likeabo
{
    public const string Vorgabetext = "Like & Abo nicht vergessen!";
    /// <summary>Basisgrössen im 1920×1080-Konstruktionsraum — die Regler skalieren sie.</summary>
    public const double Schrift = 44, Symbol = 110, Symbol3d = 150;

    // Material-Symbole (viewBox 24)
    const string PfadDaumen = "M7 10v11H3V10h4zm2 11h8.5a2 2 0 0 0 2-1.6l1.4-7A2 2 0 0 0 19 10h-5l.8-4.2A1.8 1.8 0 0 0 13 4l-4 6v11z";
    const string PfadGlocke = "M12 3a6 6 0 0 0-6 6v4l-2 3h16l-2-3V9a6 6 0 0 0-6-6zM9.5 18a2.5 2.5 0 0 0 5 0z";
    const string PfadKachel = "M4 4h16v16H4z";
    const string PfadHaken = "M8 12.5l3 3 5.5-6.5";

    /// <summary>
    /// Only these two styles render on canvas; all others are SVG.
    /// </summary>
    public static bool Ist3d(string stil) => stil == "knete" || stil == "einfarbig";
    /// <summary>
    /// Unknown values fall back to the first list entry, so CSS classes and data attributes only
    /// ever carry listed keys.
    /// </summary>
    static string Gueltig((string, string)[] liste, string wert) =>
        liste.Any(x => x.Item1 == wert) ? wert : liste[0].Item1;

    /// <summary>Die Farbe des gewählten Hauttons (3D-Hand).</summary>
    public static string Hautfarbe(string haut) =>
        Haut.FirstOrDefault(h => h.Item1 == haut).Item3 ?? Haut[0].Item3;

    /// <summary>Die gewählten Symbole in der Reihenfolge der Liste.</summary>
    public static IReadOnlyList<string> SymboleVon(Likeangaben a)
    {
        if (!a.MitSymbol) return Array.Empty<string>();
        // The order always comes from Symbolarten. Matching ignores case; duplicates and unknown
        // names drop out.
        return [.. Symbolarten.Select(s => s.Item1).Where(k => a.Symbole.Contains(k, StringComparer.OrdinalIgnoreCase))];
    }

    public static (double, double) Masse(Designelement el)
    {
        var a = el.Like ?? new Likeangaben();
        var text = Anzeigetext(el);
        var t = Schrift * Math.Clamp(a.Textgroesse, 30, 300) / 100;
        var anzahl = SymboleVon(a);
        var s = (Ist3d(a.Symbolstil) ? Symbol3d : Symbol) * Math.Clamp(a.Symbolgroesse, 30, 300) / 100;
        // Uses the displayed (possibly translated) text, so the size follows the language.
        double textB = text.Length * t * 0.56 + t * 1.4;
        double symB = anzahl.Count == 0 ? 0 : anzahl.Count * s + (anzahl.Count - 1) * 8 + 16;
        // Width is estimated at 0.56·size per character plus padding, and 8 px between symbols
        // plus 16. Example: size 100 % (t=44), 27 characters and two flat symbols (110): 726.88 +
        // 244 gives 971 wide; height is max(110, 74.8)=110.
        return (Math.Round(textB + symB), Math.Round(Math.Max(anzahl.Count > 0 ? s : 0, t * 1.7)));
    }

    /// <summary>Der Text aus der Anlage — leer ergibt den Vorgabetext.</summary>
    public static string Text(Designelement el) => el.Text.Trim().Length > 0 ? el.Text.Trim() : Vorgabetext;

    /// <summary>Was einfliegt — der Vorgabetext in der gewählten Sprache; wer in
    /// der Anlage einen eigenen Text schreibt, behält seinen.</summary>
    public static string Anzeigetext(Designelement el)
    {
        var t = Text(el);
        // Only the default text is translated; custom text is shown as written.
        return t == Vorgabetext ? Sprache.Z(Vorgabetext) : t;
    }

    static string T(string s) => WebUtility.HtmlEncode(s);
    static string Z(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    static string Hex(string f)
    {
        f = (f ?? string.Empty).Trim();
        // Only the full #rrggbb form is accepted; anything else returns null so the next fallback
        // applies.
        if (f.Length != 7 || f[0] != '#' || !f.Skip(1).All(Uri.IsHexDigit)) return null;
        return f.ToLowerInvariant();
    }

    public static string Html(Designelement el, string attribute, string akzent)
    {
        var a = el.Like ?? new Likeangaben();
        var stil = Gueltig(Symbolstile, a.Symbolstil);
        // Order: own colour, then the accent colour, then the built-in purple.
        var farbe = Hex(a.Farbe) ?? Hex(akzent) ?? "#8b7cf6";
        var r3d = Ist3d(stil);
        var symbolGroesse = (r3d ? Symbol3d : Symbol) * Math.Clamp(a.Symbolgroesse, 30, 300) / 100;
        var textGroesse = Schrift * Math.Clamp(a.Textgroesse, 30, 300) / 100;

        var b = new StringBuilder();
        b.Append("<div class=\"likeabo st-").Append(Gueltig(Textstile, a.Textstil))
         .Append("\" id=\"likeabo\"").Append(attribute)
         .Append(" data-ablauf=\"").Append(Gueltig(Ablaeufe, a.Ablauf))
         .Append("\" data-min=\"").Append(Math.Clamp(a.Minuten, 1, 240))
         .Append("\" data-sek=\"").Append(Math.Clamp(a.Sekunden, 3, 60))
         .Append("\" data-auto=\"").Append(a.Automatisch != false ? 1 : 0)
         .Append("\" data-erst=\"").Append(Math.Clamp(a.ErstesNach, 0, 240))
         .Append("\" data-max=\"").Append(Math.Clamp(a.Hoechstens, 0, 99))
         .Append("\" data-bewegung=\"").Append(Gueltig(Bewegungen, a.Bewegung))
         .Append("\" data-farbe=\"").Append(farbe).Append("\" data-eigen=\"").Append(Hex(a.Farbe) != null ? 1 : 0)
         .Append("\" data-haut=\"").Append(Hautfarbe(a.Haut))
         .Append("\" data-mono=\"").Append(stil == "einfarbig" ? 1 : 0)
         .Append("\" hidden><div class=\"la-in\">");

        var anzahl = SymboleVon(a);
        if (anzahl.Count > 0)
        {
            b.Append("<span class=\"la-sym\">");
            for (int i = 0; i < anzahl.Count; i++)
            {
                var sym = anzahl[i];
                if (r3d)
                    b.Append("<canvas class=\"la3d s-").Append(sym).Append("\" data-sym=\"")
                     .Append(sym == "daumen" ? 0 : sym == "glocke" ? 1 : 2)
                     .Append("\" style=\"width:").Append(Z(symbolGroesse)).Append("px;height:").Append(Z(symbolGroesse)).Append("px\"></canvas>");
                else b.Append(Svg(sym, stil, farbe, symbolGroesse, i));
            }
            b.Append("</span>");
        }
        // Der Text — jeder Buchstabe für sich, denn «buchstabenweise auf- und abtauchen»
        // und die «Schreibmaschine» bewegen einzelne Buchstaben.
        b.Append("<span class=\"la-text\" style=\"font-size:").Append(Z(textGroesse)).Append("px\">");
        var beschriftung = Anzeigetext(el);
        // Each character gets its own encoded span so per-letter animations can address it.
        for (int i = 0, l = 1; i < beschriftung.Length; i += l) { l = char.IsSurrogatePair(beschriftung, i) ? 2 : 1; b.Append("<span class=\"z\">").Append(T(beschriftung.Substring(i, l))).Append("</span>"); }
        b.Append("</span></div></div>");
        return b.ToString();
    }

    /// <summary>
    /// Expects a valid #rrggbb. Example: #8b7cf6 with f=0.55 gives rgb(76,68,135).
    /// </summary>
    static string Dunkler(string hex, double f)
    {
        int K(int v) => (int)Math.Round(v * f);
        int n = Convert.ToInt32(hex.Substring(1), 16);
        return $"rgb({K(n >> 16)},{K(n >> 8 & 255)},{K(n & 255)})";
    }

    public static string Svg(string sym, string stil, string farbe, double groesse, int nummer)
    {
        // The check is drawn as a tile with a separate tick stroke on top.
        string d = sym == "glocke" ? PfadGlocke : sym == "haken" ? PfadKachel : PfadDaumen;
        bool hakenDrauf = sym == "haken";
        var b = new StringBuilder();
        b.Append("<svg class=\"s-").Append(sym).Append("\" style=\"width:").Append(Z(groesse)).Append("px;height:").Append(Z(groesse))
         .Append("px;--n:").Append(nummer).Append("\" viewBox=\"").Append(stil == "pixel" ? "0 0 24 24" : "-2 -2 28 28").Append("\">");
        switch (stil)
        {
            case "linie":
                b.Append($"<path d=\"{d}\" fill=\"none\" stroke=\"{farbe}\" stroke-width=\"1.6\" stroke-linejoin=\"round\"/>");
                if (hakenDrauf) b.Append($"<path d=\"{PfadHaken}\" fill=\"none\" stroke=\"{farbe}\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>");
                break;
            case "sticker":
                // The sticker is layered as an offset black shadow, then the white-outlined fill,
                // then a thin black edge.
                b.Append($"<g transform=\"translate(1.6 1.6)\"><path d=\"{d}\" fill=\"#000\" stroke=\"#000\" stroke-width=\"5\" stroke-linejoin=\"round\"/></g>");
                b.Append($"<path d=\"{d}\" fill=\"{farbe}\" stroke=\"#fff\" stroke-width=\"5\" stroke-linejoin=\"round\" paint-order=\"stroke\"/>");
                b.Append($"<path d=\"{d}\" fill=\"none\" stroke=\"#000\" stroke-width=\"1.3\" stroke-linejoin=\"round\"/>");
                if (hakenDrauf) b.Append($"<path d=\"{PfadHaken}\" fill=\"none\" stroke=\"#fff\" stroke-width=\"2.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>");
                break;
            case "plakette":
                // A darker disc 1.6 units lower serves as the badge's edge.
                b.Append($"<circle cx=\"12\" cy=\"13.6\" r=\"11.5\" fill=\"{Dunkler(farbe, 0.55)}\"/><circle cx=\"12\" cy=\"12\" r=\"11.5\" fill=\"{farbe}\"/>");
                b.Append($"<circle cx=\"12\" cy=\"12\" r=\"9.6\" fill=\"none\" stroke=\"#fff\" stroke-opacity=\".35\" stroke-width=\".8\"/>");
                b.Append($"<g transform=\"translate(12 12) scale(.62) translate(-12 -12)\"><path d=\"{d}\" fill=\"#fff\"/>");
                if (hakenDrauf) b.Append($"<path d=\"{PfadHaken}\" fill=\"none\" stroke=\"{farbe}\" stroke-width=\"2.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>");
                b.Append("</g>");
                break;
            case "pixel":
                string schatten = Dunkler(farbe, 0.6);
                var raster = Pixel[sym == "glocke" ? "glocke" : sym == "haken" ? "haken" : "daumen"];
                for (int y = 0; y < raster.Length; y++)
                    for (int x = 0; x < raster[y].Length; x++)
                        if (raster[y][x] == 'X')
                            b.Append($"<rect x=\"{x * 2}\" y=\"{y * 2}\" width=\"2\" height=\"2\" fill=\"{farbe}\"/>"
                                   + $"<rect x=\"{x * 2}\" y=\"{Z(y * 2 + 1.4)}\" width=\"2\" height=\".6\" fill=\"{schatten}\"/>");
                break;
            default: // flach
                b.Append($"<path d=\"{d}\" fill=\"{farbe}\"/>");
                if (hakenDrauf) b.Append("<path d=\"M8 12.5l3 3 5.5-6.5\" fill=\"none\" stroke=\"#11161d\" stroke-width=\"2.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>");
                break;
        }
        return b.Append("</svg>").ToString();
    }

    public static string Css(string stellung)
    {
        var b = new StringBuilder();
        // The position text is inserted into the rule unchanged.
        b.Append("#likeabo{position:absolute;z-index:40;" + stellung + "}");
        b.Append(".likeabo .la-in{display:flex;align-items:center;gap:14px}\n");
        b.Append(".likeabo .la-sym{display:flex;align-items:center;gap:8px}\n");
        b.Append(".likeabo .la-sym svg,.likeabo .la-sym canvas{display:block;overflow:visible}\n");
        b.Append(".likeabo .la-text{display:inline-block;padding:.32em .7em;border-radius:10px;font-weight:700;white-space:nowrap;line-height:1.15}\n");
        b.Append(".likeabo .la-text .z{display:inline-block;white-space:pre}\n");
        b.Append(".likeabo.st-neon .la-text{color:#ff3df2;background:rgba(13,13,20,.85);border:2px solid #ff3df2;text-shadow:0 0 12px #ff3df2,0 0 2px #fff}\n");
        b.Append(".likeabo.st-comic .la-text{color:#111;background:#ffd400;border:4px solid #111;border-radius:6px;box-shadow:6px 6px 0 #111;font-family:'Comic Sans MS','Comic Neue',cursive}\n");
        b.Append(".likeabo.st-schlicht .la-text{color:#e6edf3;background:rgba(20,26,34,.85);font-weight:600}\n");
        b.Append(".likeabo.st-grunge .la-text{color:#e54b22;background:#1c1e1c;font-family:Impact,'Arial Black',sans-serif;text-transform:uppercase;letter-spacing:1px;border-radius:6px}\n");
        b.Append(".likeabo.st-pixel .la-text{color:#7cff6b;background:#000;font-family:Consolas,'Courier New',monospace;text-shadow:3px 3px 0 #2a5;border:4px solid #7cff6b;border-radius:0}\n");
        b.Append(".likeabo.st-glas .la-text{color:#fff;background:rgba(255,255,255,.14);border:1px solid rgba(255,255,255,.35);backdrop-filter:blur(8px)}\n");
        b.Append(".likeabo.st-gold .la-text{color:#f5d27a;background:#1a1406;border:2px solid #b8860b;font-family:Georgia,serif;text-shadow:0 0 6px #b8860b}\n");
        b.Append(".likeabo.st-rennsport .la-text{color:#fff;background:#c8102e;font-style:italic;text-shadow:3px 0 0 #000;border-radius:6px;transform:skewX(-8deg)}\n");
        b.Append(".likeabo.st-kreide .la-text{color:#f2f2f2;background:#2d3b2f;border:6px solid #8b5a2b;font-family:'Segoe Print','Comic Sans MS',cursive;font-weight:400}\n");
        b.Append(".likeabo.st-holo .la-text{color:#6be4ff;background:rgba(10,30,50,.8);border:1px solid #6be4ff;text-shadow:0 0 10px #6be4ff}\n");
        // Ablaufstile: Keyframes für das Ein- und Ausblenden des Texts.
        b.Append("@keyframes la-auf{from{transform:translateY(.9em);opacity:0}to{transform:none;opacity:1}}\n");
        b.Append("@keyframes la-ab{from{transform:none;opacity:1}to{transform:translateY(.9em);opacity:0}}\n");
        b.Append("@keyframes la-ein{from{opacity:0}to{opacity:1}}\n");
        b.Append("@keyframes la-aus{from{opacity:1}to{opacity:0}}\n");
        b.Append("@keyframes la-glein{from{transform:translateX(-140%);opacity:0}to{transform:none;opacity:1}}\n");
        b.Append("@keyframes la-glaus{from{transform:none;opacity:1}to{transform:translateX(140%);opacity:0}}\n");
        b.Append("@keyframes la-pop{0%{transform:scale(0)}70%{transform:scale(1.12)}100%{transform:scale(1)}}\n");
        b.Append("@keyframes la-fall{from{transform:scale(1);opacity:1}to{transform:scale(0);opacity:0}}\n");
        // Bewegung — läuft nach dem Aufploppen der Symbole in Dauerschleife.
        b.Append("@keyframes la-wackel{0%,100%{transform:rotate(0)}20%{transform:rotate(16deg)}40%{transform:rotate(-14deg)}60%{transform:rotate(8deg)}80%{transform:rotate(-4deg)}}\n");
        b.Append("@keyframes la-pump{0%,100%{transform:scale(1)}50%{transform:scale(1.25) rotate(-10deg)}}\n");
        b.Append("@keyframes la-puls{0%,100%{transform:scale(1)}50%{transform:scale(1.15)}}\n");
        b.Append("@keyframes la-dreh{from{transform:rotateY(0)}to{transform:rotateY(360deg)}}\n");
        b.Append("@keyframes la-hops{0%,100%{transform:none}40%{transform:translateY(-14%)}}\n");
        b.Append(".likeabo.zeigt .la-sym svg{animation:la-pop .45s both}\n");
        b.Append(".likeabo.zeigt[data-bewegung=wackeln] .la-sym .s-glocke{transform-origin:50% 15%;animation:la-pop .45s both,la-wackel 1s .45s infinite}\n");
        b.Append(".likeabo.zeigt[data-bewegung=pumpen] .la-sym .s-daumen{animation:la-pop .45s both,la-pump .9s .45s infinite}\n");
        b.Append(".likeabo.zeigt[data-bewegung=pulsieren] .la-sym svg{animation:la-pop .45s both,la-puls 1.2s .45s infinite}\n");
        b.Append(".likeabo.zeigt[data-bewegung=drehen] .la-sym svg{animation:la-pop .45s both,la-dreh 2s .45s linear infinite}\n");
        // Hopping is staggered by each symbol's --n, 0.2 s per position.
        b.Append(".likeabo.zeigt[data-bewegung=huepfen] .la-sym svg{animation:la-pop .45s both,la-hops 1.2s infinite;animation-delay:0s,calc(.45s + var(--n)*.2s)}\n");
        // !important makes the exit override every running motion animation.
        b.Append(".likeabo.geht .la-sym svg{animation:la-fall .4s forwards!important}");
        return b.ToString();
    }

    public static string Skript()
    {
        var b = new StringBuilder();
        b.Append("(function(){var e=q('likeabo');if(!e)return;\n");
        b.Append("var ab=e.getAttribute('data-ablauf'),min=+(e.getAttribute('data-min')||15),sek=+(e.getAttribute('data-sek')||8);\n");
        b.Append("var tx=e.querySelector('.la-text'),zs=tx?[].slice.call(tx.querySelectorAll('.z')):[],an3=false,start=0,aus3=0,bis=0,zu=null;\n");
        // Setting animation to none and reading offsetWidth forces a reflow, so the same animation
        // string restarts instead of being ignored.
        b.Append("function ani(el,v){el.style.animation='none';void el.offsetWidth;el.style.animation=v;}\n");
        b.Append("function ein(){var n=zs.length;\n");
        b.Append(" if(ab==='buchstaben')zs.forEach(function(z,i){ani(z,'la-auf .35s '+(i*.04).toFixed(2)+'s both');});\n");
        b.Append(" else if(ab==='schreib')zs.forEach(function(z,i){ani(z,'la-ein .01s '+(i*.07).toFixed(2)+'s both');});\n");
        b.Append(" else{zs.forEach(function(z){z.style.animation='';});ani(tx,ab==='gleiten'?'la-glein .6s both':ab==='pop'?'la-pop .5s both':'la-ein .6s both');}}\n");
        // Bei «Schreibmaschine» verschwinden die Buchstaben nacheinander von hinten.
        b.Append("function weg(){var n=zs.length;\n");
        b.Append(" if(ab==='buchstaben')zs.forEach(function(z,i){ani(z,'la-ab .35s '+(i*.03).toFixed(2)+'s forwards');});\n");
        // The delay runs (n−i)·0.035 s, so the last letter disappears first and the first letter
        // last.
        b.Append(" else if(ab==='schreib')zs.forEach(function(z,i){ani(z,'la-aus .01s '+((n-i)*.035).toFixed(2)+'s forwards');});\n");
        b.Append(" else ani(tx,ab==='gleiten'?'la-glaus .6s forwards':ab==='pop'?'la-fall .4s forwards':'la-aus .6s forwards');}\n");
        // Shows only while hidden, while the element belongs to the current scene (when scenes are
        // set), or in live mode when there is no scene.
        b.Append("function zeigen(){if(!e.hidden)return;if(szene&&e.hasAttribute('data-szenen')&&!inSzene(e))return;if(!szene&&modus!=='live')return;\n");
        // Removing «geht», reflowing, then adding «zeigt» restarts the CSS pop, even if the
        // previous exit is still running.
        b.Append(" lage(e);e.hidden=false;e.classList.remove('geht');void e.offsetWidth;e.classList.add('zeigt');if(tx)ein();start=performance.now();bis=start+sek*1000;\n");
        // Leaving starts 700 ms before the end of the display time, but never sooner than 1.5 s.
        // With sek=8 that is 7300 ms; gehen() then hides the element 1100 ms later.
        b.Append(" clearTimeout(zu);zu=setTimeout(gehen,Math.max(1500,sek*1000-700));drei();}\n");
        b.Append("function gehen(){e.classList.add('geht');if(tx)weg();zu=setTimeout(function(){e.hidden=true;e.classList.remove('zeigt','geht');},1100);}\n");
        b.Append("var vorschau=new URLSearchParams(location.search).get('likeabo');\n");
        // Preview mode shows after 300 ms and repeats every sek+2 seconds; the timed showings stay
        // off.
        b.Append("if(vorschau){setTimeout(zeigen,300);setInterval(function(){if(e.hidden)zeigen();},(sek+2)*1000);}\n");
        b.Append("// Zeitsteuerung (Nutzer 12.10.2026: «wann, wie oft und wie lange»): das erste Mal «erst» Minuten nach dem Live-Beginn (daten.liveseit,\n");
        b.Append("// sonst ab dem Laden), dann alle «min» Minuten, höchstens «max»-mal je Sendung. Jede Einblendung hat ihren Platz in der Zeitleiste —\n");
        b.Append("// nach einem Neuladen der Browserquelle kommt nichts nach, was schon vorbei ist.\n");
        b.Append("var auto=e.getAttribute('data-auto')!=='0',erst=+(e.getAttribute('data-erst')||2),max=+(e.getAttribute('data-max')||0),geladen=Date.now(),zuletzt=-1,basisAlt=0;\n");
        // The base is the parsed live start, or the page load time if there is none. When it
        // changes (a new broadcast), the slot counter starts over.
        b.Append("if(!vorschau&&auto)setInterval(function(){var ls=daten.liveseit?Date.parse(daten.liveseit):NaN;var b=isNaN(ls)?geladen:ls;if(b!==basisAlt){basisAlt=b;zuletzt=-1;}\n");
        // m is minutes since the base time. Showing n lands at erst + n·min minutes and only fires
        // within the first sek seconds of that slot. Example: erst=2, min=15, sek=8 gives n=1 from
        // minute 17; at 17.05 the offset is 3 s ≤ 8, so it shows. zuletzt stops the same n firing
        // twice. A slot already past its window after a reload is skipped. max=0 means no limit;
        // otherwise the slots 0…max−1 are shown.
        b.Append(" var m=(Date.now()-b)/60000;if(m<erst)return;var n=Math.floor((m-erst)/min);if(n<=zuletzt)return;zuletzt=n;if(max>0&&n>=max)return;if((m-erst-n*min)*60<=sek)zeigen();},1000);\n");
        // The first value seen is only remembered, so a value present at load never triggers.
        // Every later change forces hidden so that the guard in zeigen() lets it through again.
        b.Append("var letzte=null;setInterval(function(){var n=daten.likeabo;if(n===undefined||n===null)return;if(letzte===null){letzte=n;return;}if(n!==letzte){letzte=n;e.hidden=true;zeigen();}},400);\n");
        b.Append("setInterval(function(){if(!e.hidden&&szene&&e.hasAttribute('data-szenen')&&!inSzene(e)){clearTimeout(zu);e.hidden=true;e.classList.remove('zeigt','geht');}},500);\n");
        // Without 3D canvases the script stops before any WebGL setup.
        b.Append("var lw=[].slice.call(e.querySelectorAll('canvas.la3d'));if(!lw.length)return;\n");
        b.Append("var VS='attribute vec2 p;void main(){gl_Position=vec4(p,0.,1.);}';\n");
        b.Append("var FS='precision highp float;uniform vec2 res;uniform float zeit,pop,schweb,mono,sym,auf,schwung,zug,welle;uniform vec3 haut,farbe;'+\n");
        b.Append("'float sdCap(vec3 p,vec3 a,vec3 b,float ra,float rb){vec3 pa=p-a,ba=b-a;float h=clamp(dot(pa,ba)/dot(ba,ba),0.,1.);return length(pa-ba*h)-mix(ra,rb,h);}'+\n");
        b.Append("'float sdRB(vec3 p,vec3 b,float r){vec3 q=abs(p)-b+r;return length(max(q,0.))+min(max(q.x,max(q.y,q.z)),0.)-r;}'+\n");
        b.Append("'float smin(float a,float b,float k){float h=clamp(.5+.5*(b-a)/k,0.,1.);return mix(b,a,h)-k*h*(1.-h);}'+\n");
        b.Append("'float sdZylX(vec3 p,float r,float h,float rr){vec2 d=vec2(length(p.yz)-r+rr,abs(p.x)-h+rr);return min(max(d.x,d.y),0.)+length(max(d,0.))-rr;}'+\n");
        b.Append("'vec3 rY(vec3 p,float a){float c=cos(a),s=sin(a);return vec3(c*p.x+s*p.z,p.y,-s*p.x+c*p.z);}'+\n");
        b.Append("'vec3 rZ(vec3 p,float a){float c=cos(a),s=sin(a);return vec3(c*p.x-s*p.y,s*p.x+c*p.y,p.z);}'+\n");
        b.Append("'vec3 rX(vec3 p,float a){float c=cos(a),s=sin(a);return vec3(p.x,c*p.y-s*p.z,s*p.y+c*p.z);}'+\n");
        // Hand: Handfläche, vier Finger, der Daumen richtet sich mit «auf» auf, Unterarm und Ärmel
        // (einfarbig mit Knopf).
        b.Append("'float dA,dB,dC,dI;'+\n");
        // hand(), glocke() and haken() write their part distances into the globals dA, dB, dC and
        // dI as a side effect; the colouring in main() reads them to tell skin, sleeve and button
        // (or bell body and clapper) apart.
        b.Append("'float hand(vec3 p){float h=sdRB(p-vec3(0.,-.06,0.),vec3(.42,.44,.34),.3);float f=1e5;'+\n");
        b.Append("'for(int i=0;i<4;i++){float fi=float(i);float y=.2-fi*.215;float r=.142-fi*.013;f=smin(f,sdCap(p,vec3(.05-fi*.02,y,.06),vec3(.6-fi*.045,y-.015,.03),r,r*1.03),.03);}'+\n");
        b.Append("'h=smin(h,f,.12);vec3 b=vec3(-.02,.28,.04);vec3 dir=normalize(mix(normalize(vec3(1.,.12,.35)),normalize(vec3(.1,1.,-.04)),auf));'+\n");
        b.Append("'h=smin(h,sdCap(p,b,b+dir*.52,.2,.165),.16);h=smin(h,sdCap(p,vec3(-.35,-.08,0.),vec3(-.75,-.1,0.),.34,.33),.15);'+\n");
        // The sleeve is the outer cylinder minus the inner one, making it hollow; the
        // single-colour style makes it slightly wider, with a flattened button.
        b.Append("'vec3 s=p-vec3(-.8,-.09,0.);float au=mono>.5?sdZylX(s,.45,.3,.06):sdZylX(s,.47,.26,.13);float inn=sdZylX(s-vec3(.22,0.,0.),mono>.5?.39:.37,.2,.04);'+\n");
        b.Append("'dI=inn;float st=max(au,-inn);vec3 k=s-vec3(.12,-.2,.4);k.z*=2.2;float kn=mono>.5?length(k)-.075:1e5;dA=h;dB=st;dC=kn;return min(min(h,st),kn);}'+\n");
        // Glocke: Grundkörper, Knauf, Klöppel.
        b.Append("'float glocke(vec3 p){p.y-=.85;p=rZ(p,schwung);p.y+=.85;float k=sdCap(p,vec3(0.,.38,0.),vec3(0.,-.28,0.),.38,.6);k=smin(k,length(p-vec3(0.,.36,0.))-.4,.15);'+\n");
        b.Append("'k=smin(k,length(vec2(length(p.xz)-.62,p.y+.36))-.11,.12);k=max(k,-sdCap(p,vec3(0.,-.1,0.),vec3(0.,-.75,0.),.3,.58));'+\n");
        b.Append("'k=min(k,length(vec2(length(vec2(p.x,p.y-.9))-.13,p.z))-.055);dA=k;vec3 q=p;q.y-=.3;q=rZ(q,-schwung*1.6);q.y+=.3;'+\n");
        b.Append("'float kl=min(sdCap(q,vec3(0.,.2,0.),vec3(0.,-.5,0.),.04,.04),length(q-vec3(0.,-.58,0.))-.15);dB=kl;dC=1e5;dI=1.;return min(k,kl);}'+\n");
        // Haken: abgerundetes Plättchen, der Hakenstrich zeichnet sich mit «zug».
        b.Append("'float haken(vec3 p){p=rX(p,-.15);float ka=sdRB(p,vec3(.68,.68,.16),.24);dA=ka;vec3 a=vec3(-.34,.02,.2),b=vec3(-.1,-.24,.2),c=vec3(.36,.3,.2);'+\n");
        // The first 40 % of zug draws the short stroke, the rest draws the long one; at zug=0 only
        // the tile remains.
        b.Append("'float s1=clamp(zug/.4,0.,1.),s2=clamp((zug-.4)/.6,0.,1.);float h=1e5;if(s1>0.)h=sdCap(p,a,mix(a,b,s1),.1,.1);if(s2>0.)h=smin(h,sdCap(p,b,mix(b,c,s2),.1,.1),.03);'+\n");
        b.Append("'dB=h;dC=1e5;dI=1.;return min(ka,h);}'+\n");
        b.Append("'float map(vec3 q){q.y-=schweb;float d;if(sym<.5){q.x+=.22;q=rY(q,mix(-.32,-.62,mono)+.12*sin(zeit*.8));q=rZ(q,mix(0.,.12,mono)+.05*sin(zeit*1.1));float s=.85*pop;d=hand(q/s)*s;}'+\n");
        b.Append("'else{q=rY(q,-.35+.15*sin(zeit*.8));d=(sym<1.5?glocke(q/pop):haken(q/pop))*pop;}return d;}'+\n");
        b.Append("'vec3 nrm(vec3 p){vec2 e=vec2(.0012,0.);return normalize(vec3(map(p+e.xyy)-map(p-e.xyy),map(p+e.yxy)-map(p-e.yxy),map(p+e.yyx)-map(p-e.yyx)));}'+\n");
        b.Append("'float ao(vec3 p,vec3 n){float o=0.,s=1.;for(int i=1;i<7;i++){float h=.025*float(i);o+=(h-map(p+n*h))*s;s*=.75;}return clamp(1.-4.*o,0.,1.);}'+\n");
        // Licht: Hauptlicht von vorn oben, schwaches Gegenlicht von rechts; Knete mit weichem, warmem Übergang,
        // sonst glänzend.
        b.Append("'vec3 licht(vec3 b,vec3 n,vec3 rd,bool kn){vec3 L=normalize(vec3(-.4,.8,.7)),L2=normalize(vec3(.8,.2,.5)),H=normalize(L-rd);float w=clamp((dot(n,L)+.45)/1.45,0.,1.),w2=clamp(dot(n,L2),0.,1.)*.25;vec3 c;'+\n");
        b.Append("'if(kn){c=mix(b*vec3(.82,.6,.5),b*1.05,smoothstep(0.,1.,w))+b*w2;c+=vec3(.9,.3,.15)*pow(clamp(1.-w,0.,1.),2.)*.12;c+=pow(max(dot(n,H),0.),18.)*.12;}'+\n");
        b.Append("'else{c=b*(.42+.7*w+w2);c+=pow(max(dot(n,H),0.),35.)*.45+pow(max(dot(n,H),0.),6.)*.08;}return c+pow(1.-max(dot(n,-rd),0.),2.5)*.1;}'+\n");
        b.Append("'void main(){vec2 uv=(gl_FragCoord.xy-.5*res)/res.y;vec3 ro=vec3(0.,.1,4.),rd=normalize(vec3(uv*1.15,-1.8));float t=0.;bool hit=false;'+\n");
        // Steps are shortened to 92 % of the distance so smooth-min blended shapes are not
        // overshot; the march gives up after 110 steps or a depth of 8.
        b.Append("'for(int i=0;i<110;i++){vec3 p=ro+rd*t;float d=map(p);if(d<.0008){hit=true;break;}t+=d*.92;if(t>8.)break;}'+\n");
        b.Append("'vec2 sp=vec2(uv.x,(uv.y+.42)*5.5);float sch=exp(-dot(sp,sp)*1.6)*.3*pop;vec4 aus=vec4(0.,0.,0.,sch*1.4);'+\n");
        // The sound waves appear only for the bell (sym=1) and fade in during the first 0.15 s of
        // welle.
        b.Append("'if(sym>.5&&sym<1.5&&welle>0.){for(int i=0;i<3;i++){float f=fract(welle*.9+float(i)/3.);float r=.3+f*.18;vec2 m=uv-vec2(0.,.02+schweb*.4);float an=abs(atan(m.y,abs(m.x)));'+\n");
        b.Append("'float ri=smoothstep(.012,0.,abs(length(m)-r))*smoothstep(.75,.45,an)*step(.12,abs(m.x))*(1.-f)*smoothstep(0.,.15,welle);aus=mix(aus,vec4(mix(farbe,vec3(1.),.25),1.),ri*.9);}}'+\n");
        // The normal pass calls map() six more times, so map(p) runs once more at the hit point to
        // refresh dA, dB, dC and dI for the colouring below.
        b.Append("'if(!hit){gl_FragColor=aus;return;}vec3 p=ro+rd*t;vec3 n=nrm(p);map(p);bool kn=mono<.5;vec3 c;'+\n");
        // Färbung der Hand: Knopf hell, Ärmel in der Farbe mit dunkler Naht, Hand in der Hautfarbe;
        // einfarbig: alles in der Farbe.
        b.Append("'if(sym<.5){bool k=dC<min(dA,dB);bool st=!k&&dB<dA;bool dr=st&&dI>-.02&&dI<.02&&dot(n,vec3(1.,0.,0.))<.2;'+\n");
        b.Append("'if(k)c=licht(vec3(.95),n,rd,false);else if(kn){c=st?licht(farbe,n,rd,false)*.95:licht(haut,n,rd,true);if(dr)c=farbe*.25;}'+\n");
        b.Append("'else{c=licht(st?mix(farbe,vec3(1.),.12):farbe,n,rd,false);if(dr)c=farbe*.3;}}'+\n");
        b.Append("'else{bool b=dB<dA;vec3 f2=sym<1.5?(kn?farbe*vec3(.72,.55,.35):vec3(.97)):vec3(.98);c=licht(b?f2:farbe,n,rd,kn);}'+\n");
        b.Append("'c*=mix(.45,1.,ao(p,n));gl_FragColor=vec4(c,1.);}';\n");
        b.Append("function hx(v){var n=parseInt(v.slice(1),16);return[(n>>16)/255,((n>>8)&255)/255,(n&255)/255];}\n");
        b.Append("var mono=+(e.getAttribute('data-mono')||0),eigen=e.getAttribute('data-eigen')==='1',fb=e.getAttribute('data-farbe')||'#8b7cf6',hf=e.getAttribute('data-haut')||'#f6c9a0';\n");
        // Back-out easing: bo(0)=0 and bo(1)=1 with an overshoot above 1 in between, which gives
        // the springy pop.
        b.Append("var bo=function(x){var c1=2.4,c3=c1+1;return 1+c3*Math.pow(x-1,3)+c1*Math.pow(x-1,2);};\n");
        b.Append("var tafeln=lw.map(function(cv){var gl=cv.getContext('webgl',{alpha:true,premultipliedAlpha:false});if(!gl)return null;\n");
        b.Append(" function sh(t,s){var o=gl.createShader(t);gl.shaderSource(o,s);gl.compileShader(o);return o;}\n");
        b.Append(" var pr=gl.createProgram();gl.attachShader(pr,sh(gl.VERTEX_SHADER,VS));gl.attachShader(pr,sh(gl.FRAGMENT_SHADER,FS));gl.linkProgram(pr);gl.useProgram(pr);\n");
        // A single triangle reaching to 3 covers the whole clip space, so one draw of three
        // vertices shades every pixel.
        b.Append(" var bf=gl.createBuffer();gl.bindBuffer(gl.ARRAY_BUFFER,bf);gl.bufferData(gl.ARRAY_BUFFER,new Float32Array([-1,-1,3,-1,-1,3]),gl.STATIC_DRAW);\n");
        b.Append(" var lp=gl.getAttribLocation(pr,'p');gl.enableVertexAttribArray(lp);gl.vertexAttribPointer(lp,2,gl.FLOAT,false,0,0);\n");
        // A custom colour or the single-colour style uses the element colour for every symbol;
        // otherwise the bell is yellow, the check green and the thumb keeps the element colour.
        b.Append(" var sym=+cv.getAttribute('data-sym');var f=eigen||mono?fb:(sym===1?'#ffc23d':sym===2?'#3cc46a':fb);\n");
        b.Append(" var U={};['res','zeit','pop','schweb','mono','sym','auf','schwung','zug','welle','haut','farbe'].forEach(function(n){U[n]=gl.getUniformLocation(pr,n);});\n");
        b.Append(" gl.uniform1f(U.mono,mono);gl.uniform1f(U.sym,sym);gl.uniform3fv(U.haut,hx(hf));gl.uniform3fv(U.farbe,hx(f));return {cv:cv,gl:gl,U:U};});\n");
        b.Append("function drei(){if(an3)return;an3=true;requestAnimationFrame(bild);}\n");
        // The loop ends itself once the element is hidden; resetting an3 lets drei() start it
        // again on the next showing.
        b.Append("function bild(jetzt){if(e.hidden){an3=false;return;}var T=(jetzt-start)/1000,dauer=(bis-start)/1000;\n");
        // Canvases render at pixel sizes scaled to the 1920×1080 layout; the fallback 1 applies
        // when the window reports zero size.
        b.Append(" var z=Math.min(window.innerWidth/1920,window.innerHeight/1080)||1;\n");
        // ein rises from 0 to 1 over the first 0.45 s. In the last 0.6 s, aus falls to 0 within
        // 0.4 s, so the symbol shrinks before gehen() hides the element.
        b.Append(" var ein=Math.min(1,T/.45),aus=T>dauer-.6?Math.max(0,1-(T-(dauer-.6))/.4):1;\n");
        // pop is kept at least 0.001 because map() divides the point by it.
        b.Append(" var pop=Math.max(.001,bo(ein)*(T>dauer-.6?Math.max(.001,bo(aus)):1));\n");
        b.Append(" var x=Math.min(1,Math.max(0,(T-.55)/.38)),auf=x<=0?0:bo(x),r=Math.max(0,T-.5);\n");
        b.Append(" var schwung=T>.5&&T<2.8?.45*Math.sin(r*11)*Math.exp(-r*1.1):0,zx=Math.min(1,Math.max(0,(T-.5)/.6)),zug=zx<=0?0:1-Math.pow(1-zx,2),welle=T>.5&&T<2.6?T-.5:0;\n");
        b.Append(" tafeln.forEach(function(t){if(!t)return;var w=Math.round(t.cv.clientWidth*z),h=Math.round(t.cv.clientHeight*z);if(t.cv.width!==w||t.cv.height!==h){t.cv.width=w;t.cv.height=h;t.gl.viewport(0,0,w,h);}\n");
        b.Append("  var g=t.gl,U=t.U;g.uniform2f(U.res,w,h);g.uniform1f(U.zeit,T);g.uniform1f(U.pop,pop);g.uniform1f(U.schweb,.04*Math.sin(T*2.2));g.uniform1f(U.auf,auf);\n");
        b.Append("  g.uniform1f(U.schwung,schwung);g.uniform1f(U.zug,zug);g.uniform1f(U.welle,welle);g.clearColor(0,0,0,0);g.clear(g.COLOR_BUFFER_BIT);g.drawArrays(g.TRIANGLES,0,3);});\n");
        b.Append(" requestAnimationFrame(bild);}\n");
        b.Append("})();");
        return b.ToString();
    }

    public static readonly (string, string)[] Textstile =
    {
        ("neon", "Neon"), ("comic", "Comic"), ("schlicht", "Schlicht"), ("grunge", "Grunge"),
        ("pixel", "Retro-Pixel"), ("glas", "Glas"), ("gold", "Gold"), ("rennsport", "Rennsport"),
        ("kreide", "Kreide"), ("holo", "Holo"),
    };
    public static readonly (string, string)[] Ablaeufe =
    {
        ("buchstaben", "Buchstabenweise auf- und abtauchen"), ("ganz", "Ganz ein- und ausblenden"), ("gleiten", "Herein- und hinausgleiten"),
        ("pop", "Aufploppen und zusammenfallen"), ("schreib", "Schreibmaschine"),
    };
    public static readonly (string, string)[] Symbolstile =
    {
        ("linie", "Linie"), ("flach", "Flach"), ("sticker", "Sticker"), ("plakette", "Plakette"),
        ("pixel", "Pixel"), ("knete", "3D · Knete"), ("einfarbig", "3D · Einfarbig glänzend"),
    };
    public static readonly (string, string)[] Bewegungen =
    {
        ("fest", "Fest"), ("wackeln", "Wackeln (Glocke läutet)"), ("pumpen", "Pumpen (Daumen drückt)"),
        ("pulsieren", "Pulsieren"), ("drehen", "Drehen"), ("huepfen", "Hüpfen der Reihe nach"),
    };
    /// <summary>Hauttöne der 3D-Hand.</summary>
    public static readonly (string, string, string)[] Haut =
    {
        ("hell", "Hell", "#f6c9a0"), ("mittel", "Mittel", "#e0a878"), ("dunkel", "Dunkel", "#a8714a"),
        ("gelb", "Gelb", "#ffd23f"),
    };
    public static readonly (string, string)[] Symbolarten =
    {
        ("daumen", "Daumen"), ("glocke", "Glocke"), ("haken", "Haken"),
    };

    static readonly Dictionary<string, string[]> Pixel = new()
    {
        ["daumen"] = new[]
        {
            "......XX....", ".....XXX....", ".....XX.....", "....XXX.....", "XX.XXXXXXXX.",
            "XX.XXXXXXXXX", "XX.XXXXXXXX.", "XX.XXXXXXXXX", "XX.XXXXXXXX.", "XX.XXXXXXXXX", "XX..XXXXXXX.", "............",
        },
        ["glocke"] = new[]
        {
            ".....XX.....", "....XXXX....", "...XXXXXX...", "..XXXXXXXX..", "..XXXXXXXX..", "..XXXXXXXX..",
            "..XXXXXXXX..", ".XXXXXXXXXX.", "XXXXXXXXXXXX", "............", "....XXXX....", ".....XX.....",
        },
        ["haken"] = new[]
        {
            "XXXXXXXXXXXX", "X..........X", "X.........XX", "X........XXX", "X.......XX.X", "X.XX...XX..X",
            "X..XX.XX...X", "X...XXX....X", "X....X.....X", "X..........X", "X..........X", "XXXXXXXXXXXX",
        },
    };
}
