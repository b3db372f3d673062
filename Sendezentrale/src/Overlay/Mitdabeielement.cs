namespace Sendezentrale.Overlay;

/// Das Element "Mit dabei": listet die Mitspieler mit Live-Punkt und zeigt, falls gesetzt, das
/// stumme Bild eines Partnerkanals oben rechts.
public static class Mitdabeielement
{
	/// <summary>
	/// Default size of the panel, 300 by 130.
	/// </summary>
	public static (double Breite, double Hoehe) Masse => (300, 130);

	/// <summary>
	/// stellung is inserted verbatim into the #mitdabei rule, so it must consist of complete CSS
	/// declarations.
	/// </summary>
	public static string Css(string stellung) => "#mitdabei{position:absolute;z-index:40;" + stellung + "}"
		+ ".mitdabei{background:rgba(11,15,21,.86);border:1px solid rgba(139,124,246,.35);border-radius:10px;padding:10px 14px;min-width:240px;font-size:20px}\n"
		+ ".mitdabei .md-kopf{font-size:13px;letter-spacing:1.6px;text-transform:uppercase;opacity:.7;margin-bottom:6px}\n"
		+ ".mitdabei .md-z{display:flex;align-items:center;gap:9px;line-height:1.5;white-space:nowrap}\n"
		+ ".mitdabei .md-p{width:11px;height:11px;border-radius:50%;background:#4b5565;flex:0 0 auto}\n"
		+ ".mitdabei .md-z.live .md-p{background:#e5484d;box-shadow:0 0 8px #e5484d}\n"
		+ ".mitdabei .md-z .md-zu{opacity:.65;font-size:.8em}\n"
		+ "#partnerbild{position:absolute;right:1.5%;top:2.5%;width:22%;aspect-ratio:16/9;z-index:45;border:3px solid #9146ff;border-radius:12px;overflow:hidden;background:#000;transition:opacity .4s}\n"
		+ "#partnerbild.aus{opacity:0;pointer-events:none}\n"
		+ "#partnerbild iframe{width:100%;height:100%;border:0;display:block}\n"
		+ "#partnerbild .pb-band{position:absolute;left:0;right:0;bottom:0;background:rgba(11,15,21,.85);padding:4px 10px;font-size:16px;display:flex;gap:8px;align-items:center}\n"
		+ "#partnerbild .pb-band i{width:10px;height:10px;border-radius:50%;background:#e5484d;display:inline-block}";

	/// Der Kasten mit Überschrift und Liste, dazu der Rahmen für das Partnerbild.
	public static string Html(string attribute) => "<div class=\"mitdabei\" id=\"mitdabei\"" + attribute + " hidden>"
		+ "<div class=\"md-kopf\">" + System.Net.WebUtility.HtmlEncode(Sendezentrale.Sprachen.Sprache.Z("Mit dabei")) + "</div>"
		+ "<div id=\"mdliste\"></div></div>"
		+ "<div id=\"partnerbild\" class=\"aus\"><iframe id=\"pbrahmen\" allow=\"autoplay\" src=\"about:blank\"></iframe>"
		+ "<div class=\"pb-band\"><i></i><b id=\"pbname\"></b></div></div>";

	/// <summary>
	/// amSteuer ends up inside a single-quoted JavaScript string, hence the escaped quotes. md runs
	/// once a second. The iframe src changes only when the partner changes, so the running stream
	/// does not reload on every tick. The partner frame is hidden while the list is empty. The
	/// Twitch player is muted and autoplays, and it receives the page host as parent, falling back
	/// to localhost.
	/// </summary>
	public static string Skript(string amSteuer) => "(function(){var e=q('mitdabei'),pb=q('partnerbild'),pr=q('pbrahmen'),pn=q('pbname'),l=q('mdliste');if(!e)return;var bild='';\n"
		+ "function md(){var d=daten.mitdabei||[];e.hidden=d.length===0;if(l){l.textContent='';d.forEach(function(p){var z=document.createElement('div');z.className='md-z'+(p.live?' live':'');\n"
		+ "var pt=document.createElement('span');pt.className='md-p';z.appendChild(pt);var n=document.createElement('span');n.textContent='@'+p.kanal;z.appendChild(n);\n"
		+ "if(p.faehrt){var f=document.createElement('span');f.className='md-zu';f.textContent='· '+'" + amSteuer.Replace("'", "\\'") + "';z.appendChild(f);}l.appendChild(z);});}\n"
		+ "var soll=daten.partnerbild||'';if(soll!==bild){bild=soll;if(pr)pr.src=soll?('https://player.twitch.tv/?channel='+encodeURIComponent(soll)+'&parent='+encodeURIComponent(location.hostname||'localhost')+'&muted=true&autoplay=true'):'about:blank';\n"
		+ "if(pn)pn.textContent=soll?'@'+soll:'';}if(pb)pb.className=soll&&d.length>0?'':'aus';}\n"
		+ "setInterval(md,1000);md();})();";
}
