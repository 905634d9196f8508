/*
 * Models login events and turns them into storable, sendable and displayable forms. AmGeraet
 * builds a new device-side event with a random id and a time cut to whole seconds. ArtText and
 * ArtAusText map the enum to and from the lowercase words used in JSON, and the Anzeige methods
 * build German display text. Zusammenfuehren merges server and local lists and drops local events
 * the server already reports. Kuerzen applies the age and count limits that VerlaufAblageBasis
 * uses whenever it writes, and AlsJson produces the block sent during synchronisation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace WelraNo.Abgleich
{
    /// <summary>
    /// Art einer Anmeldung
    /// </summary>
    public enum AnmeldeArt
    {
        /// <summary>
        /// The numeric order of these members must match the index in Woerter and the number
        /// written by Schluessel, so reordering or inserting members changes both.
        /// </summary>
        Hauptpasswort,
        Hello,
        Handy,
        Code,
        Fingerabdruck,
        Notfall
    }

    /// <summary>
    /// Ein Ereignis im Anmeldeverlauf, vom Server geliefert oder am Gerät entstanden.
    /// </summary>
    public sealed class AnmeldeEreignis
    {
        public string Kennung;
        /// <summary>UTC, auf volle Sekunden gekürzt.</summary>
        public DateTime ZeitpunktUtc;
        public AnmeldeArt Art;
        public bool Erfolg;
        public string Grund;
        public string Geraetename;

        /// <summary>Wahr, wenn das Ereignis am Gerät entstanden ist.</summary>
        public bool AmGeraet;
        public string Ip;
    }

    /// <summary>
    /// Der Anmeldeverlauf.
    /// </summary>
    public static class Anmeldeverlauf
    {
        /// <summary>Wie lange Ereignisse am Gerät aufbewahrt werden.</summary>
        public const int Tage = 90;
        /// <summary>
        /// Default upper bound for Kuerzen; VerlaufAblageBasis also passes it explicitly on every
        /// append and prune.
        /// </summary>
        public const int LokalHoechstens = 2000;
        public const int Block = 500;

        /// <summary>Ein am Gerät gemachter Versuch mit zufälliger Kennung.</summary>
        public static AnmeldeEreignis AmGeraet(AnmeldeArt art, bool erfolg, string grund,
            string geraetename, DateTime jetztUtc)
        {
            // Sixteen random bytes become a 32-character lowercase hex id, two characters per
            // byte, so ids made on different devices practically never collide without any
            // coordination.
            var rohling = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(rohling);
            var kennung = new StringBuilder(32);
            foreach (byte b in rohling) kennung.Append(b.ToString("x2", CultureInfo.InvariantCulture));

            // A null name counts as empty and is trimmed and cut to at most 100 characters. An
            // empty result is stored as null, so it is left out of JSON and gives the same key in
            // Schluessel as an empty name.
            string name = (geraetename ?? string.Empty).Trim();
            if (name.Length > 100) name = name.Substring(0, 100);

            // The time is cut to whole seconds by subtracting the tick remainder, so 12:00:05.7
            // becomes 12:00:05. The kind is set to UTC without converting, so the caller must
            // already pass UTC. A reason is kept only on failure, and only if GrundBereinigen lets
            // it through.
            return new AnmeldeEreignis
            {
                Kennung = kennung.ToString(),
                ZeitpunktUtc = new DateTime(jetztUtc.Ticks - jetztUtc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc),
                Art = art,
                Erfolg = erfolg,
                Grund = erfolg ? null : GrundBereinigen(grund),
                Geraetename = name.Length == 0 ? null : name,
                AmGeraet = true
            };
        }

        /// <summary>
        /// Indexed by the numeric enum value, so its order must match AnmeldeArt.
        /// </summary>
        private static readonly string[] Woerter =
        {
            "hauptpasswort", "hello", "handy", "code", "fingerabdruck", "notfall"
        };

        public static string ArtText(AnmeldeArt art)
        {
            return Woerter[(int)art];
        }

        /// <summary>
        /// Looks the text up case-sensitively in Woerter, treating null as empty. An unknown word
        /// returns false and sets art to the first member, Hauptpasswort. A caller that ignores the
        /// return value therefore reads any unknown word as Hauptpasswort.
        /// </summary>
        public static bool ArtAusText(string text, out AnmeldeArt art)
        {
            int i = Array.IndexOf(Woerter, text ?? string.Empty);
            art = (AnmeldeArt)(i < 0 ? 0 : i);
            return i >= 0;
        }

        /// <summary>
        /// Die Art in der Sprache des Programms.
        /// </summary>
        public static string ArtAnzeige(AnmeldeArt art)
        {
            switch (art)
            {
                case AnmeldeArt.Hauptpasswort: return "Hauptpasswort";
                case AnmeldeArt.Hello: return "PIN/Windows Hello";
                case AnmeldeArt.Handy: return "Handy";
                case AnmeldeArt.Code: return "Code";
                case AnmeldeArt.Fingerabdruck: return "Fingerabdruck";
                case AnmeldeArt.Notfall: return "Notfallblatt";
            }
            // Values outside the six members fall back to the main-password text.
            return "Hauptpasswort";
        }

        /// <summary>
        /// Der Ort in der Sprache des Programms.
        /// </summary>
        public static string OrtAnzeige(AnmeldeEreignis e)
        {
            // Device-born events show the local label. Server events show their IP, or the word
            // Server when no IP is set.
            return e.AmGeraet ? "am Gerät"
                : (string.IsNullOrEmpty(e.Ip) ? "Server" : e.Ip);
        }

        /// <summary>
        /// Ergebnis und Grund in der Sprache des Programms.
        /// </summary>
        public static string ErgebnisAnzeige(AnmeldeEreignis e)
        {
            return e.Erfolg ? "erfolgreich"
                : "fehlgeschlagen: " + GrundAnzeige(e.Art, e.Grund);
        }

        /// <summary>
        /// Maps a server reason id to a message, and the same id can read differently per login
        /// type. For example, gebremst with Handy gives the notice that only the main password is
        /// still allowed. A null or unrecognised id ends in the default branch.
        /// </summary>
        public static string GrundAnzeige(AnmeldeArt art, string grund)
        {
            switch (grund)
            {
                case "falsch":
                    switch (art)
                    {
                        case AnmeldeArt.Hauptpasswort: return "falsches Hauptpasswort";
                        case AnmeldeArt.Code: return "falscher Code";
                        case AnmeldeArt.Hello: return "Windows Hello hat nicht bestätigt";
                        case AnmeldeArt.Fingerabdruck: return "Fingerabdruck nicht erkannt";
                        case AnmeldeArt.Notfall: return "falsche Notfallwörter";
                        default: return "falsche Eingabe";
                    }
                case "code_falsch": return "falscher Code aus der Authentifizierungs-App";
                case "gesperrt": return "Zugang vom Betreiber gesperrt";
                case "nicht_bestaetigt": return "E-Mail-Adresse noch nicht bestätigt";
                case "gebremst":
                    return art != AnmeldeArt.Hauptpasswort
                        ? "nach 5 Fehlversuchen geht nur noch das Hauptpasswort"
                        : "nach 5 falschen Versuchen im Browser eine Pause";
                case "abgelehnt": return "am Handy abgelehnt";
                case "ungueltig":
                    switch (art)
                    {
                        case AnmeldeArt.Hello: return "Windows Hello passt nicht mehr zum Tresor";
                        case AnmeldeArt.Fingerabdruck: return "Fingerabdruck passt nicht mehr zum Tresor";
                        case AnmeldeArt.Code: return "Code passt nicht mehr zum Tresor";
                        case AnmeldeArt.Handy: return "Handy passt nicht mehr zum Tresor";
                        default: return "gespeicherter Schlüssel passt nicht mehr zum Tresor";
                    }
                default: return "unbekannter Grund";
            }
        }

        /// <summary>
        /// Server und Gerät zusammen, neueste zuerst. Ein Ereignis vom Gerät, das der
        /// Server schon als am Gerät entstanden liefert, erscheint nur einmal; erkannt
        /// wird es an Zeitpunkt, Art, Ergebnis und Gerätename.
        /// </summary>
        public static IReadOnlyList<AnmeldeEreignis> Zusammenfuehren(
            IEnumerable<AnmeldeEreignis> server, IEnumerable<AnmeldeEreignis> lokal)
        {
            // Server events are all kept as delivered, including duplicates among themselves, and
            // only their device-born ones seed the key set. A local event is added only if its key
            // is new, so a second local event with the same key is dropped as well.
            var ergebnis = new List<AnmeldeEreignis>(server ?? Enumerable.Empty<AnmeldeEreignis>());
            var schon = new HashSet<string>(ergebnis.Where(e => e.AmGeraet).Select(Schluessel));
            foreach (AnmeldeEreignis e in lokal ?? Enumerable.Empty<AnmeldeEreignis>())
            {
                if (schon.Add(Schluessel(e))) ergebnis.Add(e);
            }
            // LINQ ordering is stable, so on equal times server events stay ahead of local ones.
            return ergebnis.OrderByDescending(e => e.ZeitpunktUtc).ToList();
        }

        private static string Schluessel(AnmeldeEreignis e)
        {
            // The key joins the second-precision timestamp, the numeric type, 1 or 0 for success
            // and the device name with a vertical bar. Kennung is not part of it, and a null name
            // and an empty name give the same key.
            return e.ZeitpunktUtc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                + "|" + ((int)e.Art) + "|" + (e.Erfolg ? 1 : 0) + "|" + (e.Geraetename ?? string.Empty);
        }

        /// <summary>Kürzt nach den beiden Regeln der Datenhaltung: ältere als 90 Tage
        /// entfallen, bei mehr als der Obergrenze die ältesten.</summary>
        public static List<T> Kuerzen<T>(IEnumerable<T> liste, Func<T, DateTime> zeit,
            DateTime jetztUtc, int hoechstens = LokalHoechstens)
        {
            // The cutoff is inclusive, so an entry exactly 90 days old stays. The rest is sorted
            // oldest first, and if more than hoechstens remain, the oldest are skipped: 2100
            // entries with hoechstens 2000 lose the 100 oldest. The result is always in ascending
            // time order.
            DateTime grenze = jetztUtc.AddDays(-Tage);
            var behalten = liste.Where(e => zeit(e) >= grenze).OrderBy(zeit).ToList();
            return behalten.Count > hoechstens
                ? behalten.Skip(behalten.Count - hoechstens).ToList()
                : behalten;
        }

        /// <summary>
        /// Lässt nur einen Grund durch, der als Kennung des Servers gültig ist.
        /// </summary>
        public static string GrundBereinigen(string grund)
        {
            // Returns null whenever ServerVerbindung.KennungGueltig rejects the value.
            return ServerVerbindung.KennungGueltig(grund) ? grund : null;
        }

        /// <summary>Verlaufsblock für den Abgleich.</summary>
        internal static JObject AlsJson(AnmeldeEreignis e)
        {
            // The timestamp is written to the second, with a space between date and time and a
            // trailing Z. Ip and AmGeraet are not sent, and grund and geraetename are left out
            // when null or empty.
            var block = new JObject
            {
                ["kennung"] = e.Kennung,
                ["zeitpunkt"] = e.ZeitpunktUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "Z",
                ["art"] = ArtText(e.Art),
                ["erfolg"] = e.Erfolg
            };
            if (!string.IsNullOrEmpty(e.Grund)) block["grund"] = e.Grund;
            if (!string.IsNullOrEmpty(e.Geraetename)) block["geraetename"] = e.Geraetename;
            return block;
        }
    }
}
