/*
 * Checks a password against the Pwned Passwords range service. Sha1Hex hashes the protected value
 * to 40 uppercase hex characters. AnzahlAsync sends only the first five of them, then searches the
 * returned suffix list locally for the other 35. Responses are cached per prefix in _bereiche for
 * the lifetime of the instance, and Dispose releases the HttpClient built in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelraNo.Sicherheit {

    /// <summary>
    /// Prüft Passwörter gegen die Pwned-Passwords-Datenbank (k-Anonymität): Es
    /// geht nur der Anfang des SHA-1 an die Gegenstelle.
    /// </summary>
    /// <remarks>
    /// Geschickt werden die ersten fünf Hex-Zeichen; die Antwort enthält die
    /// passenden Rest-Hashes. Das Passwort selbst verlässt das Gerät nicht.
    /// Antworten werden je Präfix zwischengespeichert.
    /// </remarks>
    public sealed class DatenleckPruefung : IDisposable {

        public const string Adresse = "https://api.pwnedpasswords.com/range/";

        private readonly HttpClient                   _http;
        /// <summary>
        /// Filled only after a successful response, so a repeated prefix costs no further request.
        /// </summary>
        private readonly Dictionary<string, string>   _bereiche
            = new Dictionary<string, string>(StringComparer.Ordinal);

        public DatenleckPruefung(HttpMessageHandler handler = null) {
            // With disposeHandler false, a handler passed in stays owned by the caller and is not
            // released by Dispose.
            _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
            _http.Timeout = TimeSpan.FromSeconds(15);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("WelraNo");
            _http.DefaultRequestHeaders.Add("Add-Padding", "true");
        }

        /// <summary>SHA-1 als Großbuchstaben-Hex.</summary>
        public static string Sha1Hex(GeschuetzterWert passwort) {
            byte[] bytes = passwort.KlarBytes();
            try {
                using (var sha = SHA1.Create()) {
                    byte[] hash = sha.ComputeHash(bytes);
                    var sb = new StringBuilder(40);
                    foreach (byte b in hash) sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
            } finally {
                // Wipes the decrypted copy from KlarBytes whether hashing succeeds or throws.
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>Anzahl gefundener Treffer; 0 = nicht gefunden.</summary>
        public async Task<long> AnzahlAsync(GeschuetzterWert passwort,
                                            CancellationToken abbruch = default) {
            string hash   = Sha1Hex(passwort);
            // Example: characters 0–4 of the 40-character hash go into the URL, and characters
            // 5–39 are compared locally.
            string vorsatz = hash.Substring(0, 5);
            string rest    = hash.Substring(5);

            if (!_bereiche.TryGetValue(vorsatz, out var antwort)) {
                using (var antwortMsg = await _http.GetAsync(Adresse + vorsatz, abbruch)
                                                   .ConfigureAwait(false)) {
                    // A failed status throws here, before anything is cached, so a later call for
                    // the same prefix asks again.
                    antwortMsg.EnsureSuccessStatusCode();
                    antwort = await antwortMsg.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                _bereiche[vorsatz] = antwort;
            }

            using (var lesen = new StringReader(antwort)) {
                string zeile;
                while ((zeile = lesen.ReadLine()) != null) {
                    // Lines read SUFFIX:COUNT, and a colon anywhere but index 35 means the line is
                    // skipped.
                    int doppelpunkt = zeile.IndexOf(':');
                    if (doppelpunkt != 35) continue;  // 35 Rest-Hex-Zeichen vor ':'
                    if (!string.Equals(zeile.Substring(0, 35), rest,
                                       StringComparison.OrdinalIgnoreCase)) continue;
                    // NumberStyles.None accepts digits only, so a malformed count yields 0, the
                    // same as not found.
                    return long.TryParse(zeile.Substring(doppelpunkt + 1).Trim(),
                                         NumberStyles.None, CultureInfo.InvariantCulture,
                                         out long n)
                           ? n : 0;
                }
            }
            return 0;
        }

        public void Dispose() => _http.Dispose();
    }
}
