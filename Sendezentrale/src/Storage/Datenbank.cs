namespace Sendezentrale.Storage;

using Microsoft.Data.Sqlite;
using Sendezentrale.Streams;

/// <summary>
/// Die angekündigten Streams, in einer SQLite-Datei.
/// <para>
/// Eine Datei, die älter ist als das Programm, bekommt ihre fehlenden Spalten
/// beim Öffnen nachgerüstet.
/// </para>
/// </summary>
public sealed class Datenbank
{
	/// <summary>Der Name der Datei.</summary>
	public const string Dateiname = "sendezentrale.db";

	/// <summary>
	/// The connection string is built once from the path; every method opens its own short-lived
	/// connection with it, so no connection is kept between calls.
	/// </summary>
	private readonly string _verbindung;

	/// <param name="pfad">
	/// Der Pfad der Datei. Ohne ihn bestimmt die Ablage des Programms, wo sie liegt.
	/// </param>
	public Datenbank(string? pfad = null)
	{
		var datei = pfad ?? Ablage.Umziehen(Dateiname);

		_verbindung = "Data Source=" + datei;
		// The schema is created and upgraded in the constructor, so every later method can rely on
		// all columns existing.
		Anlegen();
	}

	private SqliteConnection Oeffnen()
	{
		var db = new SqliteConnection(_verbindung);
		db.Open();
		return db;
	}

	private void Anlegen()
	{
		using var db = Oeffnen();
		using var cmd = db.CreateCommand();
		cmd.CommandText = """
			-- Angekündigte Streams. Vergangene bleiben liegen: Sie sind die Liste dessen, was
			-- gelaufen ist, und ein Termin lässt sich als Vorlage für den nächsten kopieren.
			CREATE TABLE IF NOT EXISTS streams (
			    kennung TEXT PRIMARY KEY,
			    titel TEXT NOT NULL,
			    beginn TEXT NOT NULL,
			    dauer INTEGER NOT NULL DEFAULT 120,
			    spiel TEXT NOT NULL DEFAULT '',
			    beschreibung TEXT NOT NULL DEFAULT '',
			    link TEXT NOT NULL DEFAULT '',
			    abgesagt INTEGER NOT NULL DEFAULT 0,
			    erstellt TEXT NOT NULL,
			    twitch_id TEXT NOT NULL DEFAULT '',
			    youtube_id TEXT NOT NULL DEFAULT ''
			);
			""";
		cmd.ExecuteNonQuery();

		// Spalten, die nach dem Anlegen dazugekommen sind. Eine Datenbank, die älter
		// ist als die Software, bekommt sie nie von selbst — das Anlegen überschreibt
		// ja nichts.
		Nachruesten(db, "streams", "twitch_id", "TEXT NOT NULL DEFAULT ''");
		// Order matters only for readability; each call checks on its own whether the column
		// exists, so running them again on an up-to-date file adds nothing.
		Nachruesten(db, "streams", "youtube_id", "TEXT NOT NULL DEFAULT ''");
		// Rows from before this column get 'Normal' as their style, not an empty string, because
		// ADD COLUMN fills existing rows with the default.
		Nachruesten(db, "streams", "stil", "TEXT NOT NULL DEFAULT 'Normal'");
		Nachruesten(db, "streams", "bild", "TEXT NOT NULL DEFAULT ''");
		Nachruesten(db, "streams", "gestartet", "TEXT NOT NULL DEFAULT ''");
		Nachruesten(db, "streams", "werbung", "INTEGER NOT NULL DEFAULT 0");
		Nachruesten(db, "streams", "strecke", "TEXT NOT NULL DEFAULT ''");
		Nachruesten(db, "streams", "playlist", "TEXT NOT NULL DEFAULT ''");
		Nachruesten(db, "streams", "werbebild", "TEXT NOT NULL DEFAULT ''");
		Nachruesten(db, "streams", "nur_aufnahme", "INTEGER NOT NULL DEFAULT 0");
		Nachruesten(db, "streams", "youtube_konto", "TEXT NOT NULL DEFAULT ''");
		Nachruesten(db, "streams", "design", "TEXT NOT NULL DEFAULT ''");
		Nachruesten(db, "streams", "herkunft", "TEXT NOT NULL DEFAULT ''");
		Nachruesten(db, "streams", "herkunft_id", "TEXT NOT NULL DEFAULT ''");
		Nachruesten(db, "streams", "von_hand", "INTEGER NOT NULL DEFAULT 0");
		Nachruesten(db, "streams", "discord_id", "TEXT NOT NULL DEFAULT ''");
		Nachruesten(db, "streams", "auch_youtube", "INTEGER NOT NULL DEFAULT 0");
		Nachruesten(db, "streams", "aufnahme_zusaetzlich", "INTEGER NOT NULL DEFAULT 0");
		Nachruesten(db, "streams", "mehrspiel", "TEXT NOT NULL DEFAULT ''");
		Nachruesten(db, "streams", "mit_dabei", "TEXT NOT NULL DEFAULT ''");
	}

	private static void Nachruesten(SqliteConnection db, string tabelle, string spalte, string typ)
	{
		// Prüfen statt blind hinzufügen: die Spalte kann schon vom letzten Mal da sein.
		using (var pruefen = db.CreateCommand())
		{
			pruefen.CommandText = $"PRAGMA table_info({tabelle});";
			using var reader = pruefen.ExecuteReader();
			while (reader.Read())
			{
				// The comparison is ordinal and case-sensitive, so a column stored as "Stil" would
				// not match "stil" and ALTER TABLE would then fail on the duplicate name.
				if (reader.GetString(reader.GetOrdinal("name")) == spalte)
				{
					return;
				}
			}
		}

		using var cmd = db.CreateCommand();
		// SQLite requires a default for a NOT NULL column added to a table that may already hold
		// rows, which is why every type string here carries one.
		cmd.CommandText = $"ALTER TABLE {tabelle} ADD COLUMN {spalte} {typ};";
		cmd.ExecuteNonQuery();
	}

	/// <summary>Anlegen <i>oder</i> ändern — dieselbe Kennung ersetzt sich.</summary>
	public void StreamSpeichern(Streamtermin t)
	{
		using var db = Oeffnen();
		using var cmd = db.CreateCommand();

		// INSERT OR REPLACE deletes the old row and inserts a new one, so every column must be
		// listed; one left out would fall back to its default instead of keeping its stored value.
		cmd.CommandText = """
			INSERT OR REPLACE INTO streams
			    (kennung, titel, beginn, dauer, spiel, beschreibung, link, abgesagt, erstellt, twitch_id, youtube_id, stil, bild, gestartet, werbung, strecke, playlist, werbebild, nur_aufnahme, youtube_konto, design, herkunft, herkunft_id, von_hand, discord_id, auch_youtube, aufnahme_zusaetzlich, mehrspiel, mit_dabei)
			VALUES ($k, $t, $b, $d, $s, $be, $l, $a, $e, $tw, $yt, $st, $bi, $ge, $we, $str, $pl, $wb, $na, $yk, $de, $hk, $hi, $vh, $dc, $ay, $az, $ms, $md);
			""";
		cmd.Parameters.AddWithValue("$ay", t.AuchYouTube ? 1 : 0);
		cmd.Parameters.AddWithValue("$az", t.AufnahmeZusaetzlich ? 1 : 0);
		cmd.Parameters.AddWithValue("$ms", Mehrspiel.AlsJson(t.Mehrspiel));
		cmd.Parameters.AddWithValue("$md", Partner.AlsJson(t.MitDabei));
		cmd.Parameters.AddWithValue("$dc", t.DiscordKennung);
		cmd.Parameters.AddWithValue("$yk", t.YouTubeKonto);
		cmd.Parameters.AddWithValue("$de", t.Design);
		cmd.Parameters.AddWithValue("$hk", t.Herkunft);
		cmd.Parameters.AddWithValue("$hi", t.HerkunftKennung);
		cmd.Parameters.AddWithValue("$vh", t.VonHand ? 1 : 0);

		cmd.Parameters.AddWithValue("$we", t.Werbung ? 1 : 0);
		cmd.Parameters.AddWithValue("$na", t.NurAufnahme ? 1 : 0);
		cmd.Parameters.AddWithValue("$str", t.Strecke);
		cmd.Parameters.AddWithValue("$pl", t.Playlist);
		cmd.Parameters.AddWithValue("$wb", t.Werbebild);
		cmd.Parameters.AddWithValue("$tw", t.TwitchKennung);
		cmd.Parameters.AddWithValue("$yt", t.YouTubeKennung);
		cmd.Parameters.AddWithValue("$st", t.Stil);
		cmd.Parameters.AddWithValue("$bi", t.Bild);
		// An empty string stands for "not started yet"; Streams() reads an empty value back as
		// null.
		cmd.Parameters.AddWithValue("$ge", t.GestartetAm?.ToString("O") ?? string.Empty);
		cmd.Parameters.AddWithValue("$k", t.Kennung);
		cmd.Parameters.AddWithValue("$t", t.Titel);
		// The round-trip format "O" keeps the DateTimeKind and sorts as text, which ORDER BY
		// beginn relies on, e.g. 2025-03-01T20:00:00.0000000 before 2025-03-02T08:00:00.0000000.
		cmd.Parameters.AddWithValue("$b", t.Beginn.ToString("O"));
		cmd.Parameters.AddWithValue("$d", t.DauerMinuten);
		cmd.Parameters.AddWithValue("$s", t.Spiel);
		cmd.Parameters.AddWithValue("$be", t.Beschreibung);
		cmd.Parameters.AddWithValue("$l", t.Link);
		cmd.Parameters.AddWithValue("$a", t.Abgesagt ? 1 : 0);
		cmd.Parameters.AddWithValue("$e", t.Erstellt.ToString("O"));
		cmd.ExecuteNonQuery();
	}

	public List<Streamtermin> Streams()
	{
		using var db = Oeffnen();
		using var cmd = db.CreateCommand();
		// SELECT * is read by column name, not position, so columns appended by Nachruesten at the
		// end of the table do not shift anything.
		cmd.CommandText = "SELECT * FROM streams ORDER BY beginn;";

		var liste = new List<Streamtermin>();
		using var reader = cmd.ExecuteReader();
		while (reader.Read())
		{
			liste.Add(new Streamtermin
			{
				Kennung = reader.GetString(reader.GetOrdinal("kennung")),
				Titel = reader.GetString(reader.GetOrdinal("titel")),
				Beginn = DateTime.Parse(
					reader.GetString(reader.GetOrdinal("beginn")),
					null, System.Globalization.DateTimeStyles.RoundtripKind),
				DauerMinuten = reader.GetInt32(reader.GetOrdinal("dauer")),
				Spiel = reader.GetString(reader.GetOrdinal("spiel")),
				Beschreibung = reader.GetString(reader.GetOrdinal("beschreibung")),
				Link = reader.GetString(reader.GetOrdinal("link")),
				Abgesagt = reader.GetInt32(reader.GetOrdinal("abgesagt")) == 1,
				Erstellt = DateTime.Parse(
					reader.GetString(reader.GetOrdinal("erstellt")),
					null, System.Globalization.DateTimeStyles.RoundtripKind),
				TwitchKennung = reader.GetString(reader.GetOrdinal("twitch_id")),
				YouTubeKennung = reader.GetString(reader.GetOrdinal("youtube_id")),
				Stil = reader.GetString(reader.GetOrdinal("stil")),
				Bild = reader.GetString(reader.GetOrdinal("bild")),
				GestartetAm = reader.GetString(reader.GetOrdinal("gestartet")) is { Length: > 0 } g
					? DateTime.Parse(g, null, System.Globalization.DateTimeStyles.RoundtripKind)
					: null,
				Werbung = reader.GetInt32(reader.GetOrdinal("werbung")) == 1,
				Strecke = reader.GetString(reader.GetOrdinal("strecke")),
				Playlist = reader.GetString(reader.GetOrdinal("playlist")),
				Werbebild = reader.GetString(reader.GetOrdinal("werbebild")),
				NurAufnahme = reader.GetInt32(reader.GetOrdinal("nur_aufnahme")) == 1,
				YouTubeKonto = reader.GetString(reader.GetOrdinal("youtube_konto")),
				Design = reader.GetString(reader.GetOrdinal("design")),
				Herkunft = reader.GetString(reader.GetOrdinal("herkunft")),
				HerkunftKennung = reader.GetString(reader.GetOrdinal("herkunft_id")),
				VonHand = reader.GetInt32(reader.GetOrdinal("von_hand")) == 1,
				DiscordKennung = reader.GetString(reader.GetOrdinal("discord_id")),
				AuchYouTube = reader.GetInt32(reader.GetOrdinal("auch_youtube")) == 1,
				AufnahmeZusaetzlich = reader.GetInt32(reader.GetOrdinal("aufnahme_zusaetzlich")) == 1,
				Mehrspiel = Mehrspiel.AusJson(reader.GetString(reader.GetOrdinal("mehrspiel"))),
				MitDabei = Partner.AusJson(reader.GetString(reader.GetOrdinal("mit_dabei"))),
			});
		}
		// An empty table gives an empty list, never null.
		return liste;
	}

	public int StreamLoeschen(string kennung)
	{
		using var db = Oeffnen();
		using var cmd = db.CreateCommand();
		cmd.CommandText = "DELETE FROM streams WHERE kennung = $k;";
		cmd.Parameters.AddWithValue("$k", kennung);
		// Returns the number of deleted rows: 0 if the key was unknown, at most 1 since kennung is
		// the primary key.
		return cmd.ExecuteNonQuery();
	}
}
