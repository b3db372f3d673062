/*
 * Holds small helper classes of the main window that carry captured values into event handlers,
 * predicates and progress callbacks for the overlay element editor, game name lists, kill-feed
 * reading, camera rows and the like/subscribe editor. Most keep references to the window, the
 * overlay design and the element being edited. Their handlers write the edited value into that
 * model, save the design through OverlayDesignSpeichern and redraw the stage. Flags on the window
 * such as _platzWirdGesetzt, _hintergrundWirdGesetzt and _likeWirdGesetzt are raised around
 * programmatic control updates, and handlers that see them return at once instead of reacting to
 * their own writes. Several classes hold a single key and compare it in a predicate passed to LINQ
 * searches.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushConverter = System.Windows.Media.BrushConverter;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaBrushes = System.Windows.Media.Brushes;
using WinMessageBox = System.Windows.MessageBox;
using IOPath = System.IO.Path;
using Sendezentrale.Einrichtung;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;
using Sendezentrale.Regie;
using Sendezentrale.Spiele;
using Sendezentrale.Overlay;
using Sendezentrale.Streams;
using DrawColor = System.Drawing.Color;
using FolderDialog = System.Windows.Forms.FolderBrowserDialog;
using Keys = System.Windows.Forms.Keys;

namespace Sendezentrale.App;

public partial class MainWindow
{
	private sealed partial class ng
	{
		/// <summary>
		/// Frees the element at the rectangle r when inZone is set and r exists, otherwise returns
		/// it to its place in the layout. The layout is changed before the design is saved, so the
		/// saved file, the stage and the placement panel all show the new position.
		/// </summary>
		internal void dol(object a, global::System.Windows.RoutedEventArgs b)
		{
			if(inZone && this.dok.r != null)
			{
				// Only reached with a non-null r, so the element takes exactly that rectangle as
				// its free position.
				global::Sendezentrale.Overlay.Layoutrechner.FreiLegen(this.dok.doj.el, this.dok.doj.l, (global::Sendezentrale.Overlay.Rechteck)this.dok.r);
			}
			else
			{
				global::Sendezentrale.Overlay.Layoutrechner.Loesen(this.dok.doj.el, this.dok.doj.l);
			}
			// A moved game element also changes the game zone, which is updated before saving so
			// both are stored together.
			if(this.dok.doj.el.Typ == "spiel")
			{
				global::Sendezentrale.Overlay.Layoutrechner.SpielzoneNachziehen(this.dok.doj.d);
			}
			this.dok.doj.dob.OverlayDesignSpeichern(this.dok.doj.d);
			this.dok.doj.dob.BuehneZeigen();
			this.dok.doj.dob.ElementPlatzZeigen(this.dok.doj.d, this.dok.doj.el);
			// The message matches the branch taken: freed elements get a hint on dragging,
			// resizing and snapping back with Ctrl.
			this.dok.doj.dob.Melden(inZone ? global::Sendezentrale.Sprachen.Sprache.T("«{0}» liegt jetzt frei — schieben, Griff unten rechts für die Grösse, Strg beim Loslassen rastet wieder ein.", (object)global::Sendezentrale.App.MainWindow.Elementname(this.dok.doj.el)) : global::Sendezentrale.Sprachen.Sprache.T("«{0}» liegt wieder nach seiner Lage.", (object)global::Sendezentrale.App.MainWindow.Elementname(this.dok.doj.el)));
		}
	}
	/// <summary>
	/// Ties the fit controls of one element together: art chooses the fit mode, zoom is an optional
	/// percentage box and ausschnitt chooses the crop anchor. Every change event funnels into doo,
	/// which rereads all three controls.
	/// </summary>
	private sealed class nh
	{
		public string lage;
		public global::System.Windows.Controls.ComboBox art;
		public global::System.Windows.Controls.TextBox zoom;
		public global::System.Windows.Controls.ComboBox ausschnitt;
		public global::Sendezentrale.App.MainWindow.nf dom;
		/// <summary>
		/// Predicate for preselecting the combo item whose Tag equals lage.
		/// </summary>
		internal bool don(global::System.Windows.Controls.ComboBoxItem i)
		{
			return (string)i.Tag == this.lage;
		}
		/// <summary>
		/// Rereads all fit controls into the element, saves the design and tells the user whether
		/// the change reaches OBS now or at the next build.
		/// </summary>
		internal void doo()
		{
			// While the window fills these controls itself, the change events must not write the
			// half-set values back into the element.
			if(this.dom.doj.dob._platzWirdGesetzt)
			{
				return;
			}
			this.dom.doj.el.Einpassen = (string)((global::System.Windows.FrameworkElement)(global::System.Windows.Controls.ComboBoxItem)this.art.SelectedItem).Tag;
			if(this.zoom != null)
			{
				int zahl;
				// The text is trimmed, a trailing percent sign dropped, and the number clamped to
				// 100–400. "150 %" gives 150, "50" gives 100, "999" gives 400 and unparsable text
				// falls back to 100.
				this.dom.doj.el.Zoom = (!int.TryParse(this.zoom.Text.Trim().TrimEnd(new char[] {'%'}).Trim(), out zahl) ? 100 : global::System.Math.Clamp(zahl, 100, 400));
				// The normalized number is written back into the box with the flag raised, so
				// handlers watching the box do not re-enter doo. The previous flag value is
				// restored in finally, which keeps an outer caller's state intact.
				bool vorher = this.dom.doj.dob._platzWirdGesetzt;
				this.dom.doj.dob._platzWirdGesetzt = true;
				try
				{
					this.zoom.Text = this.dom.doj.el.Zoom.ToString((global::System.IFormatProvider)global::System.Globalization.CultureInfo.InvariantCulture);
				}
				finally
				{
					this.dom.doj.dob._platzWirdGesetzt = vorher;
				}
			}
			// The anchor "mitte" is stored as null, so only other anchors are kept on the element.
			this.dom.doj.el.Ausschnittlage = (((string)((global::System.Windows.FrameworkElement)(global::System.Windows.Controls.ComboBoxItem)this.ausschnitt.SelectedItem).Tag == "mitte") ? null : (string)((global::System.Windows.FrameworkElement)(global::System.Windows.Controls.ComboBoxItem)this.ausschnitt.SelectedItem).Tag);
			if(this.dom.doj.el.Typ == "spiel")
			{
				// For the game element the fit mode is mirrored into the background setting:
				// "fuellen" turns filling on, anything else turns it off.
				this.dom.doj.d.Hintergrund.SpielFuellen = (this.dom.doj.el.Einpassen == "fuellen");
				// The background combo is synced to index 1 for fill and 0 otherwise, with its own
				// flag raised so its change handler does not fire back.
				bool vorherHintergrund = this.dom.doj.dob._hintergrundWirdGesetzt;
				this.dom.doj.dob._hintergrundWirdGesetzt = true;
				try
				{
					this.dom.doj.dob.HgSpielFuellen.SelectedIndex = ((this.dom.doj.d.Hintergrund.SpielFuellen == true) ? 1 : 0);
				}
				finally
				{
					this.dom.doj.dob._hintergrundWirdGesetzt = vorherHintergrund;
				}
			}
			this.ausschnitt.Visibility = (this.dom.doj.doi() ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed);
			this.dom.doj.dob.OverlayDesignSpeichern(this.dom.doj.d);
			// Camera changes go to OBS at once only when a source name exists, no scene collection
			// is being built, OBS is connected, and the design's scene collection equals the
			// active one (ignoring case and surrounding spaces). In every other case the message
			// below says the change waits for the next build.
			if(this.dom.doj.el.Typ == "kamera")
			{
				string quelle = global::Sendezentrale.Overlay.Kamerabild.QuelleVon(this.dom.doj.el, this.dom.doj.dob._einstellungen.KameraQuelle);
				if(quelle != null && quelle.Length > 0 && !this.dom.doj.dob._sammlungBautGerade && this.dom.doj.dob._obs is { Verbunden: true } && this.dom.doj.d.Szenensammlung.Trim().Length > 0 && string.Equals(this.dom.doj.d.Szenensammlung.Trim(), this.dom.doj.dob._sammlungAktiv, global::System.StringComparison.OrdinalIgnoreCase))
				{
					this.dom.doj.dob.Melden(global::Sendezentrale.Sprachen.Sprache.T("«{0}»: {1} — wird in OBS gesetzt.", (object)global::Sendezentrale.App.MainWindow.Elementname(this.dom.doj.el), (object)global::Sendezentrale.Overlay.Einpassart.Text(this.dom.doj.d, this.dom.doj.el)));
					this.dom.doj.dob.KamerabildInObsSetzenAsync(this.dom.doj.d, quelle);
					return;
				}
			}
			this.dom.doj.dob.Melden(global::Sendezentrale.Sprachen.Sprache.T("«{0}»: {1} — gilt beim nächsten «Erstellen».", (object)global::Sendezentrale.App.MainWindow.Elementname(this.dom.doj.el), (object)global::Sendezentrale.Overlay.Einpassart.Text(this.dom.doj.d, this.dom.doj.el)));
		}
		internal void dop(object a, global::System.Windows.Controls.SelectionChangedEventArgs b)
		{
			this.doo();
		}
		internal void doq(object a, global::System.Windows.Controls.SelectionChangedEventArgs b)
		{
			this.doo();
		}
		internal void dor(object a, global::System.Windows.RoutedEventArgs b)
		{
			this.doo();
		}
		/// <summary>
		/// Only Return applies a typed zoom from the keyboard; other keys leave the model
		/// untouched.
		/// </summary>
		internal void dos(object a, global::System.Windows.Input.KeyEventArgs e)
		{
			if(e.Key == global::System.Windows.Input.Key.Return)
			{
				this.doo();
			}
		}
	}
	/// <summary>
	/// Collects distinct game names and finds the row of a chosen game.
	/// </summary>
	private sealed class nk
	{
		public global::System.Collections.Generic.List<string> namen;
		public string waehlen;
		internal void dov(string n)
		{
			// Blank names are ignored, and a name that Spielekatalog.NamenPassen matches against
			// an already listed one is skipped, so the first spelling added stays in the list.
			n = n.Trim();
			if(n.Length == 0 || global::System.Linq.Enumerable.Any<string>((global::System.Collections.Generic.IEnumerable<string>)this.namen, (global::System.Func<string, bool>)((string v) => global::Sendezentrale.Spiele.Spielekatalog.NamenPassen(v, n))))
			{
				return;
			}
			this.namen.Add(n);
		}
		/// <summary>
		/// Row lookup ignores case, so "Spiel" and "SPIEL" select the same row.
		/// </summary>
		internal bool dow(global::Sendezentrale.App.MainWindow.ErkSpielZeile z)
		{
			return string.Equals(z.Spiel, this.waehlen, global::System.StringComparison.OrdinalIgnoreCase);
		}
	}
	/// <summary>
	/// Caches feed lines already read, keyed by recording and second, together with the start and
	/// end of the read span.
	/// </summary>
	private sealed class og
	{
		public global::System.Collections.Generic.Dictionary<(string, double), (global::System.Collections.Generic.List<global::Sendezentrale.Highlights.Feedzeile> Zeilen, double Start, double Ende)> gelesen;
		/// <summary>
		/// Filters check points that are already in the cache.
		/// </summary>
		internal bool dqq(global::Sendezentrale.Erkennung.Pruefstelle s)
		{
			return this.gelesen.ContainsKey((s.Aufnahme, s.Sekunde));
		}
		/// <summary>
		/// Uses the dictionary indexer, which throws for an unknown key, so it may only see check
		/// points that dqq accepted.
		/// </summary>
		internal global::Sendezentrale.Erkennung.GeleseneStelle dqr(global::Sendezentrale.Erkennung.Pruefstelle s)
		{
			var stelle = this.gelesen[(s.Aufnahme, s.Sekunde)];
			return new global::Sendezentrale.Erkennung.GeleseneStelle(s, (global::System.Collections.Generic.IReadOnlyList<global::Sendezentrale.Highlights.Feedzeile>)stelle.Zeilen, stelle.Start, stelle.Ende);
		}
	}
	/// <summary>
	/// Compares only the file name of a path with the example's recording, ignoring case: a path
	/// ending in clip.mkv matches Aufnahme "CLIP.mkv".
	/// </summary>
	private sealed class oh
	{
		public global::Sendezentrale.Highlights.Beispiel b;
		internal bool dqs(string p)
		{
			return string.Equals(global::System.IO.Path.GetFileName(p), this.b.Aufnahme, global::System.StringComparison.OrdinalIgnoreCase);
		}
	}
	private sealed class ov
	{
		public global::Sendezentrale.App.MainWindow drq;
		public string aufnahme;
		/// <summary>
		/// Stores the reading state of this recording under the kind "feed".
		/// </summary>
		internal void drr(global::Sendezentrale.Highlights.Leseablage.Stand stand)
		{
			global::Sendezentrale.App.MainWindow.KdLesestand.Speichern(this.aufnahme, "feed", stand);
		}
	}
	/// <summary>
	/// Supplies names, counter names and progress reporting for reading the kill feed with the
	/// knowledge of one game.
	/// </summary>
	private sealed class ow
	{
		public global::Sendezentrale.Highlights.Highlightplan plan;
		public global::Sendezentrale.Highlights.Spielwissen feedWissen;
		public bool mitKillTod;
		public global::Sendezentrale.App.MainWindow.ov drs;
		/// <summary>
		/// Matches the option whose value equals the plan's Takt in its default string form.
		/// </summary>
		internal bool drt(global::Sendezentrale.Einrichtung.Auswahloption t)
		{
			return t.Wert == this.plan.Takt.ToString();
		}
		/// <summary>
		/// Uses the game's display name for the event key. Without one it falls back to "Kill" for
		/// "kill", translated "Tod" for "tod", and the key itself for any other key.
		/// </summary>
		internal string dru(string k)
		{
			return (this.feedWissen?.Ereignisse.FirstOrDefault((global::Sendezentrale.Erkennung.Erkennungsereignis e) => e.Kennung == k)?.Name) ?? ((k == "kill") ? "Kill" : ((k == "tod") ? global::Sendezentrale.Sprachen.Sprache.T("Tod") : k));
		}
		/// <summary>
		/// Every progress report updates the status text, the progress bar and the window message.
		/// With mitKillTod kills and deaths are listed separately; otherwise they are summed, so 3
		/// kills and 2 deaths read "5 Funde". A suffix notes that the feed zone is still being
		/// searched while f.MitZone is false.
		/// </summary>
		internal void drv(global::Sendezentrale.Highlights.Feedsuche.Fortschritt f)
		{
			this.drs.drq.KdStandZeigen(string.Concat(global::Sendezentrale.Sprachen.Sprache.T("Liest den Kill-Feed … {0} von {1} · ", (object)global::Sendezentrale.Highlights.Kampfmoment.Zeitstempel(f.Sekunde), (object)global::Sendezentrale.Highlights.Kampfmoment.Zeitstempel(f.Dauer)), this.mitKillTod ? global::Sendezentrale.Sprachen.Sprache.T("{0} Kills, {1} Tode", (object)f.Kills, (object)f.Tode) : global::Sendezentrale.Sprachen.Sprache.T("{0} Funde", (object)(f.Kills + f.Tode)), f.MitZone ? "" : global::Sendezentrale.Sprachen.Sprache.T(" · sucht die Feed-Zone")));
			this.drs.drq.KdFortschrittZeigen(f.Sekunde, f.Dauer, true);
			this.drs.drq.Melden(global::Sendezentrale.Sprachen.Sprache.T("K/D liest den Feed: {0} von {1}.", (object)global::Sendezentrale.Highlights.Kampfmoment.Zeitstempel(f.Sekunde), (object)global::Sendezentrale.Highlights.Kampfmoment.Zeitstempel(f.Dauer)));
		}
		/// <summary>
		/// Counter name of the event, or the key itself when no game knowledge or no matching event
		/// exists.
		/// </summary>
		internal string drw(string k)
		{
			return this.feedWissen?.Ereignisse.FirstOrDefault((global::Sendezentrale.Erkennung.Erkennungsereignis e) => e.Kennung == k)?.Zaehlername ?? k;
		}
	}
	/// <summary>
	/// Predicate matching an event by its key.
	/// </summary>
	private sealed class ox
	{
		public string k;
		internal bool drx(global::Sendezentrale.Erkennung.Erkennungsereignis e)
		{
			return e.Kennung == this.k;
		}
	}
	/// <summary>
	/// Predicate matching an event by its key.
	/// </summary>
	private sealed class oy
	{
		public string k;
		internal bool dry(global::Sendezentrale.Erkennung.Erkennungsereignis e)
		{
			return e.Kennung == this.k;
		}
	}
	/// <summary>
	/// Reports progress of the fine reading pass, where b holds the current spot and the total
	/// count.
	/// </summary>
	private sealed class pa
	{
		public global::Sendezentrale.App.MainWindow dsc;
		public global::Sendezentrale.Highlights.Spielwissen wissen;
		internal void dsd((int, int) b)
		{
			// The 0.5 in the text is the step in seconds shown to the user.
			this.dsc.KdStandZeigen(global::Sendezentrale.Sprachen.Sprache.T("Liest genau nach (alle {0:0.0} s) … Stelle {1} von {2}", (object)0.5, (object)b.Item1, (object)b.Item2));
			// The bar shows finished spots, so at spot 1 of 10 it stands at 0 of 10.
			this.dsc.KdFortschrittZeigen((double)(b.Item1 - 1), (double)b.Item2, false, global::Sendezentrale.Sprachen.Sprache.T("Stelle"));
		}
		/// <summary>
		/// Counter name of the event, or the key itself when nothing is known for it.
		/// </summary>
		internal string dse(string k)
		{
			return this.wissen?.Ereignisse.FirstOrDefault((global::Sendezentrale.Erkennung.Erkennungsereignis e) => e.Kennung == k)?.Zaehlername ?? k;
		}
	}
	/// <summary>
	/// Predicate matching an event by its key.
	/// </summary>
	private sealed class pb
	{
		public string k;
		internal bool dsf(global::Sendezentrale.Erkennung.Erkennungsereignis e)
		{
			return e.Kennung == this.k;
		}
	}
	/// <summary>
	/// Finds the stream appointment the clip belongs to by its identifier.
	/// </summary>
	private sealed class pg
	{
		public global::Sendezentrale.Regie.Clip c;
		internal bool dso(global::Sendezentrale.Streams.Streamtermin t)
		{
			return t.Kennung == this.c.TerminKennung;
		}
	}
	/// <summary>
	/// Accepts scenes not yet in the list, ignoring case, so "Intro" counts as present when "intro"
	/// is listed.
	/// </summary>
	private sealed class ph
	{
		public global::System.Collections.Generic.List<string> szenen;
		internal bool dsp(string s)
		{
			return !global::System.Linq.Enumerable.Contains<string>((global::System.Collections.Generic.IEnumerable<string>)this.szenen, s, (global::System.Collections.Generic.IEqualityComparer<string>)global::System.StringComparer.OrdinalIgnoreCase);
		}
	}
	/// <summary>
	/// Backs the four percentage boxes X, Y, B and H for one element's free position. The shown
	/// values are kept in angezeigt and the exact current rectangle in jetzt, so typed input can be
	/// compared with what the user saw.
	/// </summary>
	private sealed class pk
	{
		public global::Sendezentrale.App.MainWindow dsu;
		public global::Sendezentrale.Overlay.Overlaydesign d;
		public global::Sendezentrale.Overlay.Designelement el;
		public global::System.Collections.Generic.List<global::System.Windows.Controls.TextBox> felder;
		public double[] angezeigt;
		public global::Sendezentrale.Overlay.Rechteck jetzt;
		public global::Sendezentrale.Overlay.Designlayout l;
		public global::System.Windows.Input.KeyEventHandler dsv;
		public global::System.Windows.RoutedEventHandler dsw;
		/// <summary>
		/// Finds the stage frame of this element: its Tag must be a key that BuehnenElement
		/// resolves to this very element object.
		/// </summary>
		internal bool dsx(global::System.Windows.Controls.Border k)
		{
			string kennung = k.Tag as string;
			return kennung != null && (object)this.dsu.BuehnenElement(this.d, kennung) == this.el;
		}
		/// <summary>
		/// Applies typed values only when something really changed. Untouched boxes keep their
		/// exact values instead of the rounded ones on display.
		/// </summary>
		internal void dsy()
		{
			// Skipped while the window fills the boxes itself or before they are loaded, since
			// events fired then do not come from user input.
			if(this.dsu._platzWirdGesetzt || !this.felder[0].IsLoaded)
			{
				return;
			}
			double[] werte = global::System.Linq.Enumerable.ToArray<double>(global::System.Linq.Enumerable.Select<global::System.Windows.Controls.TextBox, double>((global::System.Collections.Generic.IEnumerable<global::System.Windows.Controls.TextBox>)this.felder, (global::System.Func<global::System.Windows.Controls.TextBox, double>)((global::System.Windows.Controls.TextBox f) =>
			{
				// The comma is replaced before invariant parsing, so "12,5" and "12.5" both give
				// 12.5; unparsable text becomes NaN.
				if(double.TryParse(f.Text.Trim().Replace(',', '.'), global::System.Globalization.NumberStyles.Float, (global::System.IFormatProvider)global::System.Globalization.CultureInfo.InvariantCulture, out var v))
				{
					return v;
				}
				return double.NaN;
			})));
			if(global::System.Linq.Enumerable.Any<double>((global::System.Collections.Generic.IEnumerable<double>)werte, (global::System.Func<double, bool>)double.IsNaN))
			{
				this.dsu.Melden("X, Y, B und H brauchen Zahlen (Prozent).");
				return;
			}
			// When every box is within 0.05 of what was displayed, the user changed nothing and
			// the position is left alone.
			if(global::System.Linq.Enumerable.All<(double, double)>(global::System.Linq.Enumerable.Zip<double, double>((global::System.Collections.Generic.IEnumerable<double>)werte, (global::System.Collections.Generic.IEnumerable<double>)this.angezeigt), (global::System.Func<(double, double), bool>)(((double Item1, double Item2) p) => global::System.Math.Abs(p.Item1 - p.Item2) < 0.05)))
			{
				return;
			}
			double[] bisher = new double[] { this.jetzt.X, this.jetzt.Y, this.jetzt.Breite, this.jetzt.Hoehe };
			// A box left at its displayed value takes the exact current value. If only Y changed,
			// an X shown as 12.3 keeps its exact 12.345.
			for(int i = 0; i < 4; i++)
			{
				if(global::System.Math.Abs(werte[i] - this.angezeigt[i]) < 0.05)
				{
					werte[i] = bisher[i];
				}
			}
			// Position is clamped to 0–100 and size to 1–100 percent, so an element can never
			// shrink to zero; a typed width of 0 becomes 1.
			var r = new global::Sendezentrale.Overlay.Rechteck(global::System.Math.Clamp(werte[0], 0.0, 100.0), global::System.Math.Clamp(werte[1], 0.0, 100.0), global::System.Math.Clamp(werte[2], 1.0, 100.0), global::System.Math.Clamp(werte[3], 1.0, 100.0));
			// If clamping lands on the current rectangle, nothing is saved or redrawn.
			if(r == this.jetzt)
			{
				return;
			}
			global::Sendezentrale.Overlay.Layoutrechner.FreiLegen(this.el, this.l, r);
			if(this.el.Typ == "spiel")
			{
				global::Sendezentrale.Overlay.Layoutrechner.SpielzoneNachziehen(this.d);
			}
			this.dsu.OverlayDesignSpeichern(this.d);
			this.dsu.BuehneZeigen();
			this.dsu.ElementPlatzZeigen(this.d, this.el);
			this.dsu.Melden(global::Sendezentrale.Sprachen.Sprache.T("«{0}» liegt frei bei {1}.", (object)global::Sendezentrale.App.MainWindow.Elementname(this.el), (object)this.dsu.Pixeltext(r)));
		}
		/// <summary>
		/// Return applies the values and marks the key as handled, so it is not processed further.
		/// </summary>
		internal void dsz(object a, global::System.Windows.Input.KeyEventArgs e)
		{
			if(e.Key == global::System.Windows.Input.Key.Return)
			{
				this.dsy();
				e.Handled = true;
			}
		}
		internal void dta(object a, global::System.Windows.RoutedEventArgs b)
		{
			this.dsy();
		}
	}
	/// <summary>
	/// Matches the combo item whose Tag is a screen choice with the same key; items with other tags
	/// never match.
	/// </summary>
	private sealed class po
	{
		public global::Sendezentrale.App.MainWindow.Bildschirmwahl gewaehlt;
		internal bool dtf(global::System.Windows.Controls.ComboBoxItem x)
		{
			var w = x.Tag as global::Sendezentrale.App.MainWindow.Bildschirmwahl;
			return w is not null && w.Kennung == this.gewaehlt.Kennung;
		}
	}
	/// <summary>
	/// Handlers of one camera row: rename, pixel format, moving up or down by its place, and
	/// removal.
	/// </summary>
	private sealed class ps
	{
		public global::System.Windows.Controls.TextBox feld;
		public global::Sendezentrale.Einrichtung.Kamera kamera;
		public global::Sendezentrale.App.MainWindow dtl;
		public global::System.Windows.Controls.ComboBox format;
		public int platz;
		internal void dtm(object a, global::System.Windows.RoutedEventArgs b)
		{
			// An empty name or an unchanged one only restores the box text.
			var neu = (feld.Text ?? string.Empty).Trim();
			if(neu.Length == 0 || neu == kamera.Name) { feld.Text = kamera.Name; return; }
			// Names must stay unique among the other cameras, compared trimmed and ignoring case;
			// a clash restores the old name.
			if(dtl._einstellungen.Kameras.Any(k => k != kamera && string.Equals(k.Name.Trim(), neu, StringComparison.OrdinalIgnoreCase)))
			{
				dtl.Melden(Sprache.T("«{0}» steht schon in der Liste.", neu));
				feld.Text = kamera.Name;
				return;
			}
			// The model is renamed first, then dependent references are updated and the list is
			// saved, and last OBS gets the new and the old name.
			var alt = kamera.Name;
			kamera.Name = neu;
			dtl.KameraUmbenannt(alt, neu);
			dtl.KameraMerken();
			dtl.KameraInObsAsync(neu, alt, false);
		}
		internal void dtn(string gewaehlt = null)
		{
			// Takes the chosen item or the typed text and keeps only what stands before the first
			// "(", so "1920x1080 (16:9)" becomes "1920x1080".
			var fmt = (gewaehlt ?? format.Text ?? string.Empty).Trim().Split('(')[0].Trim();
			var akt = kamera.Formattext;
			kamera.FormatSetzen(fmt);
			// If FormatSetzen left the format text unchanged, the box gets back the current text
			// and nothing is saved or sent.
			if(kamera.Formattext == akt) { format.Text = akt; return; } // nichts geändert
			dtl.KameraMerken();
			dtl.KameraInObsAsync(kamera.Name, null, true);
		}
		internal void dto(object a, global::System.Windows.RoutedEventArgs b)
		{
			this.dtn(null);
		}
		/// <summary>
		/// A selected item that is not a string becomes null, so dtn falls back to the box text.
		/// </summary>
		internal void dtp(object a, global::System.Windows.Controls.SelectionChangedEventArgs b)
		{
			this.dtn(this.format.SelectedItem as string);
		}
		internal void dtq(object a, global::System.Windows.RoutedEventArgs b)
		{
			this.dtl.KameraSchieben(this.platz, -1);
		}
		internal void dtr(object a, global::System.Windows.RoutedEventArgs b)
		{
			this.dtl.KameraSchieben(this.platz, 1);
		}
		internal void dts(object a, global::System.Windows.RoutedEventArgs b)
		{
			this.dtl.KameraWeg(this.platz);
		}
	}
	/// <summary>
	/// Same duplicate-name test as in dtm: another camera, by reference, whose trimmed name equals
	/// the new one ignoring case.
	/// </summary>
	private sealed class pt
	{
		public string neu;
		public global::Sendezentrale.App.MainWindow.ps dtt;
		internal bool dtu(global::Sendezentrale.Einrichtung.Kamera k)
		{
			return (object)k != (object)this.dtt.kamera && string.Equals(k.Name.Trim(), this.neu, global::System.StringComparison.OrdinalIgnoreCase);
		}
	}
	/// <summary>
	/// Builds and serves the editor controls of the like/subscribe element. Each setter writes one
	/// Likeangaben value, and dxa then saves and redraws.
	/// </summary>
	private sealed class qs
	{
		public global::Sendezentrale.Overlay.Designelement el;
		public global::Sendezentrale.Overlay.Likeangaben a;
		public global::Sendezentrale.App.MainWindow dwo;
		public global::Sendezentrale.Overlay.Overlaydesign d;
		internal void dwp(string v)
		{
			this.a.Textstil = v;
		}
		internal void dwq(string v)
		{
			this.a.Ablauf = v;
		}
		internal void dwr(string v)
		{
			this.a.Bewegung = v;
		}
		internal void dws(string v)
		{
			this.a.Haut = v;
		}
		internal void dwt(int v)
		{
			this.a.Symbolgroesse = v;
		}
		internal void dwu(int v)
		{
			this.a.Textgroesse = v;
		}
		internal void dwv(int n)
		{
			this.a.ErstesNach = n;
		}
		internal void dww(int n)
		{
			this.a.Minuten = n;
		}
		internal void dwx(int n)
		{
			this.a.Hoechstens = n;
		}
		internal void dwy(int n)
		{
			this.a.Sekunden = n;
		}
		internal void dwz(object b, global::System.Windows.RoutedEventArgs c)
		{
			this.dwo.LikeAboJetzt();
		}
		/// <summary>
		/// Saves the design and redraws the stage unless the window is filling the controls itself.
		/// </summary>
		internal void dxa()
		{
			if(this.dwo._likeWirdGesetzt)
			{
				return;
			}
			this.dwo.OverlayDesignSpeichern(this.d);
			this.dwo.BuehneZeigen();
		}
		/// <summary>
		/// Creates a combo box whose items carry the value in Tag and the label as content.
		/// </summary>
		internal global::System.Windows.Controls.ComboBox dxb((string Item1, string Item2)[] liste, string jetzt, global::System.Action<string> setzen, string tipp)
		{
			var auswahl = new global::Sendezentrale.App.MainWindow.qw();
			auswahl.dxr = this;
			auswahl.jetzt = jetzt;
			auswahl.setzen = setzen;
			global::System.Windows.Controls.ComboBox box = new global::System.Windows.Controls.ComboBox();
			box.ToolTip = tipp;
			auswahl.c = box;
			foreach((string wert, string text) in liste)
			{
				auswahl.c.Items.Add(new global::System.Windows.Controls.ComboBoxItem
				{
					Content = text,
					Tag = wert
				});
			}
			// Preselects the item found by auswahl.dxs, or the first item when none is found; an
			// empty list makes Items[0] throw, so the list must not be empty.
			auswahl.c.SelectedItem = ((global::System.Collections.IEnumerable)auswahl.c.Items).Cast<global::System.Windows.Controls.ComboBoxItem>().FirstOrDefault(auswahl.dxs) ?? auswahl.c.Items[0];
			// Subscribed after the preselection, so setting the initial item raises no change.
			auswahl.c.SelectionChanged += auswahl.dxt;
			return auswahl.c;
		}
		/// <summary>
		/// Builds a percentage slider from 30 to 300 in steps of 5 with a right-aligned label
		/// showing the value.
		/// </summary>
		internal global::System.Windows.FrameworkElement dxc(int wert, global::System.Action<int> setzen, string tipp)
		{
			var feld = new global::Sendezentrale.App.MainWindow.qx();
			feld.dxu = this;
			feld.setzen = setzen;
			feld.wert = wert;
			global::System.Windows.Controls.DockPanel panel = new global::System.Windows.Controls.DockPanel();
			panel.ToolTip = tipp;
			global::System.Windows.Controls.TextBlock anzeige = new global::System.Windows.Controls.TextBlock();
			anzeige.Width = 48d;
			anzeige.TextAlignment = global::System.Windows.TextAlignment.Right;
			anzeige.VerticalAlignment = global::System.Windows.VerticalAlignment.Center;
			feld.anzeige = anzeige;
			feld.anzeige.Text = $"{feld.wert} %";
			global::System.Windows.Controls.DockPanel.SetDock(feld.anzeige, global::System.Windows.Controls.Dock.Right);
			global::System.Windows.Controls.Slider regler = new global::System.Windows.Controls.Slider();
			regler.Minimum = 30d;
			regler.Maximum = 300d;
			// The slider starts at the value clamped into its range, so 20 starts it at 30 while
			// the label still reads "20 %".
			regler.Value = (double)global::System.Math.Clamp(feld.wert, 30, 300);
			regler.TickFrequency = 5d;
			regler.IsSnapToTickEnabled = true;
			regler.VerticalAlignment = global::System.Windows.VerticalAlignment.Center;
			feld.regler = regler;
			// The handlers are attached after Value is set, so the initial value fires no change.
			feld.regler.ValueChanged += feld.dxv;
			feld.regler.PreviewMouseLeftButtonUp += feld.dxw;
			feld.regler.LostKeyboardFocus += feld.dxx;
			panel.Children.Add(feld.anzeige);
			panel.Children.Add(feld.regler);
			return panel;
		}
		/// <summary>
		/// Builds a narrow number box showing the value in invariant form; the bounds min0 and max0
		/// go with it to its lost-focus handler.
		/// </summary>
		internal global::System.Windows.Controls.TextBox dxd(int wert, global::System.Action<int> setzen, int min0, int max0, string tipp)
		{
			var feld = new global::Sendezentrale.App.MainWindow.qy();
			feld.dxy = this;
			feld.setzen = setzen;
			feld.min0 = min0;
			feld.max0 = max0;
			feld.t = new global::System.Windows.Controls.TextBox
			{
				Width = 50d,
				Text = wert.ToString((global::System.IFormatProvider)global::System.Globalization.CultureInfo.InvariantCulture),
				ToolTip = tipp
			};
			feld.t.LostFocus += feld.dxz;
			return feld.t;
		}
		/// <summary>
		/// Adds a named row through Zeile and returns the two last children of the grid, so callers
		/// can show or hide that row as a unit, as qt does with bewegungZeile and hautZeile.
		/// </summary>
		internal global::System.Windows.UIElement[] dxe(global::System.Windows.Controls.Grid g, string name, global::System.Windows.UIElement feld)
		{
			this.dwo.Zeile(g, name, feld);
			return new global::System.Windows.UIElement[2]
			{
				g.Children[g.Children.Count - 2],
				g.Children[g.Children.Count - 1]
			};
		}
	}
	/// <summary>
	/// Handlers for the text, symbol style, color, content and automatic timing of the
	/// like/subscribe element, sharing the setters and dxa of qs.
	/// </summary>
	private sealed class qt
	{
		public global::System.Windows.Controls.TextBox text;
		public global::System.Windows.UIElement[] bewegungZeile;
		public global::System.Windows.UIElement[] hautZeile;
		public global::System.Windows.Controls.TextBox farbe;
		public global::System.Windows.Controls.ComboBox inhalt;
		public global::System.Windows.Controls.Grid symGrid;
		public global::System.Windows.Controls.CheckBox auto;
		public global::System.Windows.Controls.Grid zeit;
		public global::Sendezentrale.App.MainWindow.qs dxf;
		internal void dxg(object a, global::System.Windows.RoutedEventArgs b)
		{
			this.dxf.el.Text = this.text.Text.Trim();
			this.dxf.dxa();
		}
		/// <summary>
		/// Sets the symbol style and then updates which rows it needs.
		/// </summary>
		internal void dxh(string v)
		{
			this.dxf.a.Symbolstil = v;
			this.dxi();
		}
		/// <summary>
		/// 3D symbol styles hide the motion row, and the skin row is shown only for the style
		/// "knete".
		/// </summary>
		internal void dxi()
		{
			bool dreiD = global::Sendezentrale.Overlay.Likeabo.Ist3d(this.dxf.a.Symbolstil);
			global::System.Windows.UIElement[] zeilen = this.bewegungZeile;
			for(int i = 0; i < zeilen.Length; i++)
			{
				zeilen[i].Visibility = (dreiD ? global::System.Windows.Visibility.Collapsed : global::System.Windows.Visibility.Visible);
			}
			zeilen = this.hautZeile;
			for(int i = 0; i < zeilen.Length; i++)
			{
				zeilen[i].Visibility = ((this.dxf.a.Symbolstil == "knete") ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed);
			}
		}
		internal void dxj(object a, global::System.Windows.RoutedEventArgs b)
		{
			// Accepts only "#" followed by six hex digits. "#ff8800" is kept, while "ff8800" or
			// "#f80" become empty, and the box is rewritten with the stored value.
			string eingabe = this.farbe.Text.Trim();
			this.dxf.a.Farbe = ((eingabe.Length == 7 && eingabe[0] == '#' && global::System.Linq.Enumerable.All<char>(global::System.Linq.Enumerable.Skip<char>((global::System.Collections.Generic.IEnumerable<char>)eingabe, 1), (global::System.Func<char, bool>)global::System.Uri.IsHexDigit)) ? eingabe : string.Empty);
			this.farbe.Text = this.dxf.a.Farbe;
			this.dxf.dxa();
		}
		internal void dxk(object a, global::System.Windows.Controls.SelectionChangedEventArgs b)
		{
			if(this.dxf.dwo._likeWirdGesetzt)
			{
				return;
			}
			// The first entry means "with symbol"; any other index hides the symbol settings.
			this.dxf.a.MitSymbol = (this.inhalt.SelectedIndex == 0);
			this.symGrid.Visibility = (this.dxf.a.MitSymbol ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed);
			this.dxf.dxa();
		}
		internal void dxl(object a, global::System.Windows.RoutedEventArgs b)
		{
			// An undetermined checkbox counts as off; the timing grid is shown only when automatic
			// mode is on.
			this.dxf.a.Automatisch = this.auto.IsChecked == true;
			this.zeit.Visibility = (this.dxf.a.Automatisch ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed);
			this.dxf.dxa();
		}
	}
	/// <summary>
	/// Carries a key, the handler set of the editor and a string predicate for the code that uses
	/// them.
	/// </summary>
	private sealed class qu
	{
		public string kennung;
		public global::Sendezentrale.App.MainWindow.qt dxm;
		public global::System.Predicate<string> dxn;
	}
	private sealed partial class qv
	{
		public global::System.Windows.Controls.CheckBox cb;
		public global::Sendezentrale.App.MainWindow.qu dxp;
	}
}
