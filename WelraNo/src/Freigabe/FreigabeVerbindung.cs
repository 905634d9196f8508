/*
 * Wraps the server endpoints for approving new PCs. Every request goes through the shared
 * ServerVerbindung.Json call, and every reply is turned into result objects inside a
 * ServerVerbindung.Lesen callback. There are three groups of calls. The first manages PCs that may
 * use a vault. The second serves a joining PC: it posts a request with a nonce, then polls that
 * request by its number. The third serves the PC holding the vault: it lists open requests and
 * answers or rejects them under the same number. Push-token calls complete the set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using WelraNo.Abgleich;
using Newtonsoft.Json.Linq;

namespace WelraNo.Freigabe
{
    /// <summary>
    /// Gespräch mit dem Server für die Freigabe neuer PCs.
    /// </summary>
    public sealed class FreigabeVerbindung
    {
        /// <summary>
        /// Every method uses this one connection. The constructor rejects null, so no method checks
        /// it again.
        /// </summary>
        private readonly ServerVerbindung _server;

        public FreigabeVerbindung(ServerVerbindung server)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
        }

        // ---------- PCs, die einen Tresor nutzen dürfen ----------

        /// <summary>
        /// Meldet einen PC mit Name, öffentlichem Schlüssel, Salz und MAC an und
        /// liefert seine Nummer.
        /// </summary>
        public async Task<int> Koppeln(string name, Kopplung k)
        {
            if (k == null) throw new ArgumentNullException(nameof(k));
            // Binary key material travels as Base64, and the name is trimmed and cut to 100
            // characters. A null Oeffentlich, Salz or Mac makes Convert.ToBase64String throw
            // before any request is sent.
            var antwort = await _server.Json(
                HttpMethod.Post, "v1/freigabe/geraete",
                new JObject
                {
                    ["name"] = Kuerzen(name, 100),
                    ["oeffentlich"] = Convert.ToBase64String(k.Oeffentlich),
                    ["salz"] = Convert.ToBase64String(k.Salz),
                    ["mac"] = Convert.ToBase64String(k.Mac),
                },
                true).ConfigureAwait(false);
            return ServerVerbindung.Lesen(() => (int)antwort["id"]);
        }

        public async Task<IReadOnlyList<FreigabePc>> Geraete()
        {
            var antwort = await _server.Json(HttpMethod.Get, "v1/freigabe/geraete", null, true).ConfigureAwait(false);
            return ServerVerbindung.Lesen<IReadOnlyList<FreigabePc>>(() =>
            {
                var mehrere = new List<FreigabePc>();
                // Here a missing or non-array "geraete" fails the whole list inside the callback.
                // Offene, by contrast, skips bad rows.
                foreach (var zeile in (JArray)antwort["geraete"])
                {
                    // A missing name becomes an empty string, and a missing creation time becomes
                    // DateTime.MinValue. ZuletztAmUtc stays null when absent.
                    mehrere.Add(new FreigabePc
                    {
                        Id = (int)zeile["id"],
                        Name = ServerVerbindung.Bereinigen(ServerVerbindung.Zeichen(zeile["name"]) ?? string.Empty),
                        ErstelltAmUtc = ServerVerbindung.Zeit(ServerVerbindung.Zeichen(zeile["erstellt_am"])) ?? DateTime.MinValue,
                        ZuletztAmUtc = ServerVerbindung.Zeit(ServerVerbindung.Zeichen(zeile["zuletzt_am"])),
                    });
                }
                return mehrere;
            });
        }

        public Task Entkoppeln(int id)
        {
            // The id is formatted with the invariant culture, so the path holds plain digits
            // whatever the user's locale.
            return _server.Json(HttpMethod.Delete, "v1/freigabe/geraete/" + id.ToString(CultureInfo.InvariantCulture),
                null, true);
        }

        // ---------- der PC, der hinzukommt ----------

        /// <summary>
        /// Legt eine Freigabeanfrage mit einer 32 Byte langen Nonce an.
        /// </summary>
        public async Task<FreigabeAnfrage> AnfrageStellen(int geraet, byte[] nonce)
        {
            // The length of exactly 32 bytes matches Offene, which drops any request whose nonce
            // does not decode to 32 bytes.
            if (nonce == null || nonce.Length != 32)
                throw new ArgumentException("Die Nonce muss 32 Byte lang sein.", nameof(nonce));
            var antwort = await _server.Json(HttpMethod.Post, "v1/freigabe/anfragen", new JObject
            {
                ["geraet"] = geraet,
                ["nonce"] = Convert.ToBase64String(nonce),
            }, true).ConfigureAwait(false);
            return ServerVerbindung.Lesen(() =>
            {
                var gueltigBis = ServerVerbindung.Zeit(ServerVerbindung.Zeichen(antwort["gueltig_bis"]));
                // A reply without a readable validity time is treated as malformed rather than
                // given a default.
                if (gueltigBis == null) throw new FormatException();
                // Push is read only when it is an integer token; anything else counts as 0.
                // Math.Max then clamps a negative value, so -3 becomes 0.
                int push = antwort["push"] != null && antwort["push"].Type == JTokenType.Integer
                    ? (int)antwort["push"] : 0;
                return new FreigabeAnfrage
                {
                    Anfrage = (long)antwort["anfrage"],
                    GueltigBisUtc = gueltigBis.Value,
                    Push = Math.Max(0, push),
                };
            });
        }

        public async Task<FreigabeStand> AnfrageStand(long anfrage)
        {
            var antwort = await _server.Json(HttpMethod.Get, "v1/freigabe/anfragen/" + anfrage.ToString(CultureInfo.InvariantCulture),
                null, true).ConfigureAwait(false);
            return ServerVerbindung.Lesen(() =>
            {
                FreigabeStatus status;
                // A missing status or an unknown one throws FormatException. An unexpected server
                // state is never mapped silently.
                switch (ServerVerbindung.Zeichen(antwort["status"]))
                {
                    case "offen": status = FreigabeStatus.Offen; break;
                    case "beantwortet": status = FreigabeStatus.Beantwortet; break;
                    case "abgelehnt": status = FreigabeStatus.Abgelehnt; break;
                    case "abgeholt": status = FreigabeStatus.Abgeholt; break;
                    case "abgelaufen": status = FreigabeStatus.Abgelaufen; break;
                    default: throw new FormatException();
                }
                byte[] paket = null;
                // Only an answered request carries a package. In the other states Antwort stays
                // null.
                if (status == FreigabeStatus.Beantwortet)
                {
                    // A missing answer becomes an empty string, which decodes to zero bytes and
                    // then fails the length check. Invalid Base64 throws FormatException on its
                    // own.
                    paket = Convert.FromBase64String(ServerVerbindung.Zeichen(antwort["antwort"]) ?? string.Empty);
                    // The package must hold 80 to 512 bytes, both bounds included.
                    if (paket.Length < 80 || paket.Length > 512) throw new FormatException();
                }
                return new FreigabeStand { Status = status, Antwort = paket };
            });
        }

        // ---------- der PC mit dem Tresor ----------

        public async Task<IReadOnlyList<OffeneFreigabe>> Offene()
        {
            var antwort = await _server.Json(HttpMethod.Get, "v1/freigabe/offen", null, true).ConfigureAwait(false);
            return ServerVerbindung.Lesen<IReadOnlyList<OffeneFreigabe>>(() =>
            {
                var mehrere = new List<OffeneFreigabe>();
                foreach (var zeile in (JArray)antwort["anfragen"])
                {
                    var geraet = zeile["geraet"];
                    // Rows without a device object are skipped, so one bad entry does not hide the
                    // other open requests.
                    if (geraet == null || geraet.Type != JTokenType.Object) continue;
                    var nonce = Bytes(zeile["nonce"], 32);
                    var oeffentlich = Bytes(geraet["oeffentlich"], 32);
                    var salz = Bytes(geraet["salz"], 16);
                    var mac = Bytes(geraet["mac"], 32);
                    var gueltigBis = ServerVerbindung.Zeit(ServerVerbindung.Zeichen(zeile["gueltig_bis"]));
                    var erstelltAm = ServerVerbindung.Zeit(ServerVerbindung.Zeichen(zeile["erstellt_am"]));
                    // A row is dropped if any key field is missing or has the wrong decoded length
                    // (nonce 32, public key 32, salt 16, MAC 32), or if its request number is not
                    // an integer.
                    if (nonce == null || oeffentlich == null || salz == null || mac == null || gueltigBis == null ||
                        zeile["anfrage"] == null || zeile["anfrage"].Type != JTokenType.Integer) continue;
                    // A missing device id becomes 0. The name is cleaned by Bereinigen and then
                    // cut to 100 characters.
                    mehrere.Add(new OffeneFreigabe
                    {
                        Anfrage = (long)zeile["anfrage"],
                        Nonce = nonce,
                        GueltigBisUtc = gueltigBis.Value,
                        // Fehlt der Anlegezeitpunkt, zählt die Gültigkeitsgrenze abzüglich
                        // der festen Laufzeit.
                        ErstelltAmUtc = erstelltAm ?? gueltigBis.Value.AddSeconds(-120),
                        GeraetId = geraet["id"] != null && geraet["id"].Type == JTokenType.Integer ? (int)geraet["id"] : 0,
                        PcName = Kuerzen(ServerVerbindung.Bereinigen(ServerVerbindung.Zeichen(geraet["name"]) ?? string.Empty), 100),
                        Oeffentlich = oeffentlich,
                        Salz = salz,
                        Mac = mac,
                    });
                }
                return mehrere;
            });
        }

        /// <summary>
        /// Sendet die verpackte Antwort auf eine Freigabeanfrage.
        /// </summary>
        public Task Antworten(long anfrage, byte[] antwort)
        {
            if (antwort == null) throw new ArgumentNullException(nameof(antwort));
            // Answering and rejecting post to the same route and differ only in the body field
            // they send.
            return _server.Json(HttpMethod.Post, Route(anfrage), new JObject
            {
                ["antwort"] = Convert.ToBase64String(antwort),
            }, true);
        }

        public Task Ablehnen(long anfrage)
        {
            return _server.Json(HttpMethod.Post, Route(anfrage), new JObject { ["abgelehnt"] = true }, true);
        }

        // ---------- Verstärkung ----------

        /// <summary>
        /// Legt das FCM-Token dieses Geräts auf dem Server ab.
        /// </summary>
        public Task PushSetzen(string fcmToken)
        {
            // A null or empty token is rejected before any request is made.
            if (string.IsNullOrEmpty(fcmToken)) throw new ArgumentException("Das Token fehlt.", nameof(fcmToken));
            return _server.Json(HttpMethod.Put, "v1/freigabe/push", new JObject { ["fcm_token"] = fcmToken }, true);
        }

        public Task PushLoeschen()
        {
            return _server.Json(HttpMethod.Delete, "v1/freigabe/push", null, true);
        }

        private static string Route(long anfrage)
        {
            // For example, anfrage 42 gives "v1/freigabe/anfragen/42/antwort".
            return "v1/freigabe/anfragen/" + anfrage.ToString(CultureInfo.InvariantCulture) + "/antwort";
        }

        /// <summary>
        /// Returns null for missing text, invalid Base64 or a wrong decoded length, so callers need
        /// only one null check. For example, 16 decoded bytes with laenge 32 give null.
        /// </summary>
        private static byte[] Bytes(JToken wert, int laenge)
        {
            string text = ServerVerbindung.Zeichen(wert);
            if (text == null) return null;
            try
            {
                var roh = Convert.FromBase64String(text);
                return roh.Length == laenge ? roh : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static string Kuerzen(string s, int laenge)
        {
            // Null becomes empty, and the string is trimmed before it is cut. A 120-character name
            // keeps its first 100 characters.
            s = (s ?? string.Empty).Trim();
            return s.Length <= laenge ? s : s.Substring(0, laenge);
        }
    }
}
