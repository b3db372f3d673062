using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Streams
{
    public static class Partner
    {
        public const string Eigene = "eigene";

        public const string Haupt = "haupt";
        public const string Team = "team";
        public const string Clan = "clan";
        public const string Gast = "gast";

        public static readonly TimeSpan ChatAbstand = TimeSpan.FromMinutes(30);

        private static readonly System.Text.Json.JsonSerializerOptions Json = new()
        {
            WriteIndented = false
        };

        public static string Login(string? eingabe)
        {
            var wert = (eingabe ?? string.Empty).Trim();
            // Strips a leading twitch.tv address so pasted links and bare names end up alike.
            wert = Regex.Replace(wert, @"^(https?://)?(www\.|m\.)?twitch\.tv/", string.Empty, RegexOptions.IgnoreCase);
            wert = wert.Trim('/', '@', ' ').ToLowerInvariant();
            // Anything after the first path, query or space is cut off, e.g. "name/videos?x"
            // becomes "name".
            var schluss = wert.IndexOfAny(new[] { '/', '?', ' ' });
            if (schluss >= 0) wert = wert[..schluss];
            // Only 3 to 25 lowercase letters, digits or underscores count as a login; anything
            // else yields an empty string.
            return Regex.IsMatch(wert, @"^[a-z0-9_]{3,25}$") ? wert : string.Empty;
        }

        public static string Vorschlag(string? eingabe)
        {
            // A suggestion is only offered when the input is not already valid.
            if (Login(eingabe).Length > 0) return string.Empty;
            var wert = Regex.Replace((eingabe ?? string.Empty).Trim(),
                @"^(https?://)?(www\.|m\.)?twitch\.tv/", string.Empty, RegexOptions.IgnoreCase)
                .Trim('/', '@');
            // Dashes, dots and spaces become one underscore each run, e.g. "Max Muster.TV" gives
            // "max_muster_tv".
            return Login(Regex.Replace(wert, @"[-. ]+", "_"));
        }

        public static IReadOnlyList<Partnerkanal> Kanaele(Partnerplan? plan, string eigener = "")
        {
            if (plan == null) return Array.Empty<Partnerkanal>();
            var selbst = Login(eigener);
            var gesehen = new HashSet<string>();
            var liste = new List<Partnerkanal>();
            foreach (var k in plan.Kanaele)
            {
                var name = Login(k.Kanal);
                // Drops invalid names, the own channel and duplicates; the first occurrence keeps
                // its role.
                if (name.Length == 0 || name == selbst || !gesehen.Add(name)) continue;
                liste.Add(new Partnerkanal { Kanal = name, Rolle = k.Rolle });
            }
            return liste;
        }

        public static string TitelMit(string? titel, Partnerplan? plan, int hoechstens = 140)
        {
            // Removes an earlier "· mit @..." or "· with @..." tail so repeated calls do not stack
            // it.
            var basis = Regex.Replace(titel ?? string.Empty, @"\s*·\s*(mit|with)\s+@.*$", string.Empty,
                RegexOptions.IgnoreCase).Trim();
            var kanaele = Kanaele(plan);
            if (plan is not { ImTitel: true } || kanaele.Count == 0) return basis;

            var wort = Sprache.Z("mit");
            // Shows as many channels as fit within the limit, naming the rest as "+n"; if even one
            // does not fit, the plain title is returned.
            for (var zeigen = kanaele.Count; zeigen >= 1; zeigen--)
            {
                var ueberschuessig = kanaele.Count - zeigen;
                var zusatz = " · " + wort + " " + string.Join(", ",
                    kanaele.Take(zeigen).Select(k => "@" + k.Kanal)) +
                    (ueberschuessig > 0 ? $" +{ueberschuessig}" : string.Empty);
                if (basis.Length + zusatz.Length <= hoechstens) return basis + zusatz;
            }
            return basis;
        }

        public static string Chattext(Partnerplan? plan)
        {
            var kanaele = Kanaele(plan);
            return kanaele.Count == 0
                ? string.Empty
                : Sprache.Z("Heute mit dabei") + ": " +
                  string.Join(" · ", kanaele.Select(k => "twitch.tv/" + k.Kanal));
        }

        public static bool IstTeambefehl(string? text)
        {
            var klein = (text ?? string.Empty).Trim().ToLowerInvariant();
            // Matches the bare command or the command followed by a space, not longer words like
            // "!teams".
            return klein == "!team" || klein == "!multi"
                || klein.StartsWith("!team ", StringComparison.Ordinal)
                || klein.StartsWith("!multi ", StringComparison.Ordinal);
        }

        public static string Ankuendigungszeile(Partnerplan? plan)
        {
            if (plan == null || !plan.Ankuendigen) return string.Empty;
            var kanaele = Kanaele(plan);
            return kanaele.Count == 0
                ? string.Empty
                : "👥 " + Sprache.Z("mit") + " " + string.Join(", ", kanaele.Select(k => "twitch.tv/" + k.Kanal));
        }

        public static string Bildzeile(Partnerplan? plan)
        {
            if (plan == null || !plan.Ankuendigen) return string.Empty;
            var kanaele = Kanaele(plan);
            return kanaele.Count == 0
                ? string.Empty
                : Sprache.Z("mit") + " " + string.Join(" · ", kanaele.Select(k => "@" + k.Kanal));
        }

        /// <summary>
        /// Only channels present in live are candidates; team before clan before others, then the
        /// highest live value first.
        /// </summary>
        public static Partnerkanal? Raidziel(Partnerplan? plan,
            IReadOnlyDictionary<string, int> live, string eigener = "")
            => Kanaele(plan, eigener).Where(k => live.ContainsKey(k.Kanal))
                .OrderBy(k => Rang(k.Rolle)).ThenByDescending(k => live[k.Kanal])
                .FirstOrDefault();

        internal static int Rang(string? rolle) => rolle == Team ? 0 : rolle == Clan ? 1 : 2;

        public static Partnerkanal? Teamkollege(Partnerplan? plan)
            => Kanaele(plan).FirstOrDefault(k => k.Rolle == Team);

        public static string Playeradresse(string kanal, string parent = "localhost")
            => $"https://player.twitch.tv/?channel={Uri.EscapeDataString(Login(kanal))}" +
               $"&parent={Uri.EscapeDataString(parent)}&muted=true&autoplay=true";

        public static string AlsJson(Partnerplan? plan)
            => plan != null && plan.Aktiv ? System.Text.Json.JsonSerializer.Serialize(plan, Json) : string.Empty;

        public static Partnerplan? AusJson(string roh)
        {
            if (string.IsNullOrWhiteSpace(roh)) return null;
            try
            {
                var plan = System.Text.Json.JsonSerializer.Deserialize<Partnerplan>(roh, Json);
                // Parsed plans without any channel entry are treated as absent, mirroring AlsJson.
                return plan != null && plan.Aktiv ? plan : null;
            }
            catch (System.Text.Json.JsonException) { return null; }
        }
    }
}
