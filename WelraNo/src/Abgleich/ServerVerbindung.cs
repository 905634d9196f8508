using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelraNo.Kdbx;
using Newtonsoft.Json.Linq;

namespace WelraNo.Abgleich
{
    // Gesprächsstelle zu einem Abgleich-Server. Sie ist bewusst dünn: Sie spricht die Schnittstelle, mehr nicht. Der Abgleich selbst steht außerhalb, damit er Tresore auch ohne Server prüfen kann.
    public sealed class ServerVerbindung : IDisposable
    {
        // Grenze für eine JSON-Antwort, damit ein fehlerhafter oder feindlicher Server das Programm nicht mit einer riesigen Antwort füllt.
        private const long MaxJson = 1024 * 1024;

        // Grenze für eine Tresordatei.
        private const long MaxDatei = 12 * 1024 * 1024;

        private static readonly TimeSpan ZeitJson = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ZeitDatei = TimeSpan.FromSeconds(120);

        private readonly HttpClient _http;
        private readonly string _basis;

        // Der HttpClient teilt sich seine Verbindungen über alle Aufrufe. Deshalb bleibt er für die Lebensdauer dieses Objekts bestehen; einzelne Anfragen brechen nach einer Frist selbst ab.
        public ServerVerbindung(string adresse, HttpMessageHandler handler = null)
        {
            // Die Adresse wird beim Anlegen geprüft, nicht erst beim ersten Aufruf. So bemerkt niemand erst beim Anmelden, dass die Adresse gar keine ist.
            _basis = Normalisieren(adresse);

            bool eigenerHandler = handler == null;
            if (eigenerHandler)
                handler = new HttpClientHandler { AllowAutoRedirect = false };
            _http = new HttpClient(handler, eigenerHandler)
            {
                // Jeder Aufruf bekommt seine eigene Frist, weil die Datei eine andere braucht als ein JSON-Aufruf.
                Timeout = Timeout.InfiniteTimeSpan,
            };
        }

        // Der Anmeldetoken. Ihn erzeugt der Anmeldeaufruf; danach setzt jeder Aufruf ihn mit.
        public string Token { get; set; }

        // Prüft die Adresse, die der Abgleich-Server voraussetzt, und bringt sie in die eine feste Form: mit Pfad, mit einem Schrägstrich am Ende, ohne Anfrageteil.
        public static string Normalisieren(string adresse)
        {
            string a = (adresse ?? string.Empty).Trim();
            if (a.Length == 0)
                throw new ServerFehler(0, "adresse", "Die Serveradresse ist leer.");
            if (a.IndexOf("://", StringComparison.Ordinal) < 0)
                // Ohne Schema wird https ergänzt.
                a = "https://" + a;
            if (!Uri.TryCreate(a, UriKind.Absolute, out Uri u) || string.IsNullOrEmpty(u.Host))
                throw new ServerFehler(0, "adresse", "Die Serveradresse ist ungültig.");
            if (!string.IsNullOrEmpty(u.UserInfo))
                throw new ServerFehler(0, "adresse", "Die Serveradresse darf keine Zugangsdaten enthalten.");
            string rechner = u.Host.ToLowerInvariant();
            bool schleife = rechner == "127.0.0.1" || rechner == "localhost";
            if (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && schleife))
                // Der Token reist als Kopfzeile mit. Ungesichert ist nur der eigene Rechner erlaubt.
                throw new ServerFehler(0, "unsicher", "Der Server muss über https erreichbar sein.");
            string pfad = u.GetLeftPart(UriPartial.Path);
            // A trailing "index.php" is cut so that the route suffix below is never appended
            // twice.
            if (pfad.EndsWith("index.php", StringComparison.OrdinalIgnoreCase))
                pfad = pfad.Substring(0, pfad.Length - "index.php".Length);
            if (!pfad.EndsWith("/", StringComparison.Ordinal))
                pfad += "/";
            return pfad + "index.php?route=";
        }

        // Fragt die Salzangabe zu einem Konto ab.
        public async Task<VorabAntwort> Vorab(string email)
        {
            // Sent without a token, because it is needed before any login. A salt that is not
            // valid Base64 ends as a ServerFehler through Lesen.
            JObject a = await Json(HttpMethod.Post, "v1/vorab", new JObject { ["email"] = email }, false).ConfigureAwait(false);
            return Lesen(() => new VorabAntwort
            {
                Salz = Convert.FromBase64String((string)a["salz"]),
                Iterationen = (long)a["iterationen"],
                Speicher = (int)a["speicher"],
            });
        }

        // Legt das Konto an. Die Einladung ist gesetzt, wo eine Oberfläche darauf besteht; sonst leer.
        public Task Registrieren(string email, byte[] salz, byte[] schluessel, string einladung, string datenschutzFassung)
        {
            return Json(HttpMethod.Post, "v1/registrieren", new JObject
            {
                ["email"] = email,
                ["salz"] = Base64(salz),
                ["anmeldeschluessel"] = Base64(schluessel),
                ["einladung"] = einladung ?? string.Empty,
                ["datenschutz_fassung"] = datenschutzFassung ?? string.Empty,
            }, false);
        }

        // Schaltet ein noch nicht bestätigtes Konto frei.
        public Task Bestaetigen(string email, string code, byte[] schluessel)
        {
            return Json(HttpMethod.Post, "v1/bestaetigen", new JObject
            {
                ["email"] = email,
                ["code"] = code,
                ["anmeldeschluessel"] = Base64(schluessel),
            }, false);
        }

        // Meldet am Konto an und merkt sich den Token für alle folgenden Aufrufe. Fehlt ein gültiger Token in der Antwort, gilt die Anmeldung als nicht erfolgt, auch wenn die Antwort sonst in Ordnung wirkt; sonst liefen alle weiteren Aufrufe ohne jede Anmeldung.
        public async Task<string> Anmelden(string email, byte[] schluessel, string geraetename, string totp)
        {
            JObject koerper = new JObject
            {
                ["email"] = email,
                ["anmeldeschluessel"] = Base64(schluessel),
                ["geraetename"] = geraetename ?? string.Empty,
            };
            // The field is left out entirely when no code is given, rather than sent empty.
            if (!string.IsNullOrEmpty(totp))
                koerper["totp"] = totp;
            JObject a = await Json(HttpMethod.Post, "v1/anmelden", koerper, false).ConfigureAwait(false);
            string token = Lesen(() => (string)a["token"]);
            // The token is stored only after it passes the 64-hex-digit check, so a failed login
            // leaves any earlier token unchanged.
            if (!TokenGueltig(token))
                throw new ServerFehler(200, "server", "Der Server hat einen ungültigen Token geliefert.");
            Token = token;
            return token;
        }

        // Beendet die Sitzung. Nach erfolgreicher Abmeldung wird der Token verworfen.
        public async Task Abmelden()
        {
            await Json(HttpMethod.Post, "v1/abmelden", null, true).ConfigureAwait(false);
            // Reached only after the call succeeded; if the server call throws, the token is kept.
            Token = null;
        }

        public async Task<IReadOnlyList<Geraet>> Geraete()
        {
            JObject a = await Json(HttpMethod.Get, "v1/geraete", null, true).ConfigureAwait(false);
            return Lesen(() => ((JArray)a["geraete"]).Select(g => new Geraet
            {
                Id = (int)g["id"],
                Name = (string)g["name"],
                ZuletztAm = Zeit((string)g["zuletzt_am"]) ?? default(DateTime),
                Dieses = (bool)g["dieses"],
            }).ToList());
        }

        public Task GeraetAbmelden(int id)
        {
            return Json(HttpMethod.Delete, "v1/geraete/" + id.ToString(CultureInfo.InvariantCulture), null, true);
        }

        public Task AnmeldeschluesselAendern(byte[] bisher, byte[] salz, byte[] neu, string code = null)
        {
            JObject koerper = new JObject
            {
                ["bisher"] = Base64(bisher),
                ["salz"] = Base64(salz),
                ["neu"] = Base64(neu),
            };
            if (!string.IsNullOrEmpty(code))
                koerper["code"] = code;
            return Json(HttpMethod.Post, "v1/anmeldeschluessel", koerper, true);
        }

        // Löscht den Tresor und das Konto.
        public Task KontoLoeschen(byte[] schluessel, string code = null)
        {
            JObject koerper = new JObject { ["anmeldeschluessel"] = Base64(schluessel) };
            if (!string.IsNullOrEmpty(code))
                koerper["code"] = code;
            return Json(HttpMethod.Post, "v1/konto/loeschen", koerper, true);
        }

        // Fragt den Zustand des Kontos ab.
        public Task KontoZustand()
        {
            return Json(HttpMethod.Get, "v1/konto/zustand", null, true);
        }

        // Erkennt, ob der Server das Gerät gesperrt hat.
        public static bool IstGesperrt(ServerFehler f)
        {
            // Works only because Auswerten lets through codes made of lowercase letters and
            // underscores; anything else has already become "unbekannt".
            return f != null && f.Status == 403 && f.Code == "gesperrt";
        }

        // Fragt nur die Angaben zum Tresor ab, ohne die Datei zu laden. Das ist alles, was ein Abgleich für die Entscheidung braucht.
        public async Task<TresorStand> Stand()
        {
            JObject a = await Json(HttpMethod.Get, "v1/tresor", null, true).ConfigureAwait(false);
            return Lesen(() => new TresorStand
            {
                Version = (int)a["version"],
                Groesse = (long)a["groesse"],
                GeaendertAm = Zeit((string)a["geaendert_am"]),
            });
        }

        // Lädt den Tresor und liefert Datei samt Versionsangabe. Fehlt die Angabe oder ist sie nicht lesbar, gilt die Antwort als Fehler.
        public Task<ServerDatei> Laden()
        {
            return Datei("v1/tresor/daten");
        }

        // Lädt eine frühere Fassung des Tresors.
        public Task<ServerDatei> FassungLaden(int version)
        {
            return Datei("v1/tresor/fassungen/" + version.ToString(CultureInfo.InvariantCulture));
        }

        private async Task<ServerDatei> Datei(string route)
        {
            // File downloads get the longer deadline and the larger size limit.
            Roh antwort = await Senden(new HttpRequestMessage(HttpMethod.Get, _basis + route), true, ZeitDatei, MaxDatei).ConfigureAwait(false);
            if (!antwort.Ok)
            {
                Auswerten(antwort);
                throw new ServerFehler(antwort.Status, "server", "Unerwartete Antwort.");
            }
            // The version comes from the X-MPM-Version header, not the body. NumberStyles.None
            // accepts only digits: "12" passes, while " 12", "+12" and "-1" are rejected.
            if (antwort.VersionKopf == null ||
                !int.TryParse(antwort.VersionKopf, NumberStyles.None, CultureInfo.InvariantCulture, out int version))
                throw new ServerFehler(antwort.Status, "server", "Die Antwort des Servers enthält keine gültige Version.");
            return new ServerDatei { Daten = antwort.Daten, Version = version };
        }

        // Lädt den zusammengeführten Tresor hoch und liefert die neue Version. Die Basisversion geht als Kopfzeile mit.
        public async Task<int> Hochladen(byte[] daten, int basisVersion)
        {
            if (daten == null)
                throw new ArgumentNullException(nameof(daten));
            HttpRequestMessage anfrage = new HttpRequestMessage(HttpMethod.Put, _basis + "v1/tresor");
            anfrage.Content = new ByteArrayContent(daten);
            anfrage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            anfrage.Headers.Add("X-MPM-Basisversion", basisVersion.ToString(CultureInfo.InvariantCulture));
            // The answer is a small JSON object with the new version, so the JSON size limit
            // applies, not the file limit. A rejected upload surfaces as a ServerFehler, carrying
            // the server's version when one is given.
            Roh antwort = await Senden(anfrage, true, ZeitDatei, MaxJson).ConfigureAwait(false);
            JObject a = Auswerten(antwort);
            return Lesen(() => (int)a["version"]);
        }

        // Die Liste der gespeicherten Stände.
        public async Task<IReadOnlyList<Fassung>> Fassungen()
        {
            JObject a = await Json(HttpMethod.Get, "v1/tresor/fassungen", null, true).ConfigureAwait(false);
            return Lesen(() => ((JArray)a["fassungen"]).Select(f => new Fassung
            {
                Version = (int)f["version"],
                Groesse = (long)f["groesse"],
                ErstelltAm = Zeit((string)f["erstellt_am"]).GetValueOrDefault(),
                Geraet = (string)f["geraet"],
            }).ToList());
        }

        public async Task<TotpEinrichtung> TotpEinrichten(byte[] schluessel)
        {
            JObject a = await Json(HttpMethod.Post, "v1/totp/einrichten", new JObject { ["anmeldeschluessel"] = Base64(schluessel) }, true).ConfigureAwait(false);
            return Lesen(() => new TotpEinrichtung { Geheim = (string)a["geheim"], Uri = (string)a["uri"] });
        }

        public Task TotpEinschalten(byte[] schluessel, string code)
        {
            return Json(HttpMethod.Post, "v1/totp/einschalten", new JObject { ["anmeldeschluessel"] = Base64(schluessel), ["code"] = code ?? string.Empty }, true);
        }

        public Task TotpAusschalten(byte[] schluessel, string code)
        {
            return Json(HttpMethod.Post, "v1/totp/ausschalten", new JObject { ["anmeldeschluessel"] = Base64(schluessel), ["code"] = code ?? string.Empty }, true);
        }

        // Schickt Anmeldeereignisse hoch und liefert die Zahl der vom Server angenommenen.
        // Je Aufruf höchstens 500 Ereignisse.
        public async Task<int> VerlaufHochladen(IReadOnlyList<AnmeldeEreignis> ereignisse)
        {
            if (ereignisse == null)
                throw new ArgumentNullException(nameof(ereignisse));
            // Checked before any request is built, so an oversized batch never reaches the server.
            if (ereignisse.Count > Anmeldeverlauf.Block)
                throw new ArgumentException("Höchstens " + Anmeldeverlauf.Block + " Ereignisse je Aufruf.", nameof(ereignisse));
            var feld = new JArray(ereignisse.Select(Anmeldeverlauf.AlsJson));
            JObject a = await Json(HttpMethod.Post, "v1/anmeldeverlauf", new JObject { ["ereignisse"] = feld }, true).ConfigureAwait(false);
            return Lesen(() => (int)a["angenommen"]);
        }

        public async Task<IReadOnlyList<AnmeldeEreignis>> Verlauf()
        {
            JObject a = await Json(HttpMethod.Get, "v1/anmeldeverlauf", null, true).ConfigureAwait(false);
            return Lesen(() =>
            {
                var liste = new List<AnmeldeEreignis>();
                foreach (JToken r in (JArray)a["ereignisse"])
                {
                    // Ein unlesbarer Zeitpunkt oder eine unbekannte Art überspringt nur dieses eine Ereignis, nicht die ganze Übersicht.
                    if (Zeit(Zeichen(r["zeitpunkt"])) is DateTime z && Anmeldeverlauf.ArtAusText(Zeichen(r["art"]), out AnmeldeArt art))
                    {
                        string ip = Zeichen(r["ip"]);
                        string rechner = Zeichen(r["geraetename"]);
                        liste.Add(new AnmeldeEreignis
                        {
                            ZeitpunktUtc = z,
                            Art = art,
                            Erfolg = r["erfolg"] != null && r["erfolg"].Type == JTokenType.Boolean && (bool)r["erfolg"],
                            Grund = Anmeldeverlauf.GrundBereinigen(Zeichen(r["grund"])),
                            Geraetename = rechner == null ? null : Bereinigen(rechner),
                            Ip = ip == null ? null : Bereinigen(ip),
                            AmGeraet = Zeichen(r["ort"]) == "geraet",
                        });
                    }
                }
                return liste;
            });
        }

        internal async Task<JObject> Json(HttpMethod methode, string route, JObject koerper, bool mitToken)
        {
            HttpRequestMessage anfrage = new HttpRequestMessage(methode, _basis + route);
            // Without a body no content is attached at all, as with GET and DELETE calls here.
            if (koerper != null)
                anfrage.Content = new StringContent(koerper.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
            Roh antwort = await Senden(anfrage, mitToken, ZeitJson, MaxJson).ConfigureAwait(false);
            return Auswerten(antwort);
        }

        // Versendet eine Anfrage, setzt auf Wunsch den Token mit und liefert die Antwort roh zurück. Was Fehlerantworten bedeuten, prüft erst der Aufrufer.
        private async Task<Roh> Senden(HttpRequestMessage anfrage, bool mitToken, TimeSpan frist, long grenze)
        {
            // The request is disposed in every case, including the early throws for a missing or
            // malformed token.
            using (anfrage)
            {
                if (mitToken)
                {
                    if (string.IsNullOrEmpty(Token))
                        throw new ServerFehler(0, "token", "Nicht angemeldet. Bitte zuerst anmelden.");
                    // The token is checked again here because the public setter accepts any
                    // string.
                    if (!TokenGueltig(Token))
                        throw new ServerFehler(0, "token", "Der gespeicherte Token ist ungültig. Bitte neu anmelden.");
                    anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                }
                // One deadline covers both the headers and the body, since the same token is
                // passed on to LeseStrom; any cancellation caught below is that deadline.
                using (CancellationTokenSource ende = new CancellationTokenSource(frist))
                {
                    try
                    {
                        // ResponseHeadersRead returns before the body is loaded, so the size check
                        // can reject the response without buffering it.
                        using (HttpResponseMessage antwort = await _http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead, ende.Token).ConfigureAwait(false))
                        {
                            Roh r = new Roh { Status = (int)antwort.StatusCode };
                            if (antwort.Headers.TryGetValues("X-MPM-Version", out var werte))
                                r.VersionKopf = werte.FirstOrDefault();
                            if (antwort.Content == null)
                            {
                                r.Daten = new byte[0];
                                return r;
                            }
                            // Eine zu große Antwort wird schon an der Größenangabe abgelehnt; sonst füllte ein feindlicher oder fehlerhafter Server den Arbeitsspeicher.
                            long? laenge = antwort.Content.Headers.ContentLength;
                            if (laenge.HasValue && laenge.Value > grenze)
                                throw new ServerFehler(r.Status, "server", "Die Antwort des Servers ist zu groß.");
                            using (Stream s = await antwort.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                r.Daten = await LeseStrom(s, laenge, grenze, ende.Token).ConfigureAwait(false);
                            return r;
                        }
                    }
                    catch (HttpRequestException)
                    {
                        // Keine Erreichbarkeit ist keine unerwartete Antwort des Servers und gehört nicht unter "server".
                        throw new ServerFehler(0, "offline", "Der Server ist nicht erreichbar.");
                    }
                    catch (IOException)
                    {
                        // Die Verbindung bricht während des Lesens ab; auch das ist Unerreichbarkeit, nicht "server".
                        throw new ServerFehler(0, "offline", "Die Verbindung zum Server ist abgebrochen.");
                    }
                    catch (OperationCanceledException)
                    {
                        throw new ServerFehler(0, "offline", "Der Server hat nicht rechtzeitig geantwortet.");
                    }
                }
            }
        }

        // Liest die Antwort stückweise und bricht ab, sobald die Grenze überschritten ist. Ohne Größenangabe entscheidet nur das Mitzählen, wie viel geladen wird.
        private static async Task<byte[]> LeseStrom(Stream s, long? laenge, long grenze, CancellationToken ct)
        {
            if (laenge.HasValue)
            {
                // The buffer is sized from the header, which has already been checked against the
                // limit, so the cast cannot overflow. Reading stops at the declared length even if
                // more bytes follow.
                byte[] puffer = new byte[(int)laenge.Value];
                int da = 0;
                while (da < puffer.Length)
                {
                    int n = await s.ReadAsync(puffer, da, puffer.Length - da, ct).ConfigureAwait(false);
                    // A stream that ends early becomes an IOException, which Senden reports as a
                    // broken connection.
                    if (n == 0)
                        throw new IOException();
                    da += n;
                }
                return puffer;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] puffer = new byte[16384];
                int n;
                while ((n = await s.ReadAsync(puffer, 0, puffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    // Checked before writing, so the buffer never grows past the limit; with a 1
                    // MiB limit and 16 KiB chunks this is decided at chunk boundaries.
                    if (ms.Length + n > grenze)
                        throw new ServerFehler(0, "server", "Die Antwort des Servers ist zu groß.");
                    ms.Write(puffer, 0, n);
                }
                return ms.ToArray();
            }
        }

        // Wertet die Antwort einer Route aus. Eine erfolgreiche Antwort muss leer oder lesbares JSON sein; alles andere wird als ServerFehler geworfen.
        private static JObject Auswerten(Roh r)
        {
            string zeichen = string.Empty;
            try
            {
                zeichen = Encoding.UTF8.GetString(r.Daten ?? new byte[0]);
            }
            catch (ArgumentException)
            {
                // Eine Antwort ohne gültige Schreibweise darf nicht als Absturz enden.
                zeichen = string.Empty;
            }
            JObject koerper = null;
            try
            {
                // An empty success body becomes an empty object, so calls with no answer, such as
                // Abmelden, succeed. An empty error body or unparsable JSON gives null and the
                // generic message below, even for a 2xx status.
                koerper = string.IsNullOrEmpty(zeichen)
                    ? (r.Ok ? new JObject() : null)
                    : JObject.Parse(zeichen);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                koerper = null;
            }
            if (r.Ok && koerper != null)
                return koerper;
            string code = (koerper != null ? Zeichen(koerper["fehler"]) : null) ?? "server";
            string mitteilung = koerper == null
                ? "Der Server hat unerwartet geantwortet."
                : Bereinigen(Zeichen(koerper["text"]) ?? "Der Server hat einen Fehler gemeldet.");
            // A code that fails the pattern, such as "Gesperrt" or "403", is replaced so that
            // unchecked server text never acts as a code.
            if (!KennungGueltig(code))
                code = "unbekannt";
            // Die Mitteilung geht unverändert in die Oberfläche; eine übermäßig lange Mitteilung machte sie unbedienbar.
            if (mitteilung.Length > 300)
                mitteilung = mitteilung.Substring(0, 300);
            ServerFehler fehler = new ServerFehler(r.Status, code, mitteilung);
            // Only a JSON integer that parses as a non-negative int is carried over; -1 or 2^40
            // leave Version unset.
            if (koerper != null && koerper["version"] != null && koerper["version"].Type == JTokenType.Integer &&
                int.TryParse(koerper["version"].ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out int version))
                fehler.Version = version;
            // Bei fehlender Datenschutz-Zustimmung gehen Fassung und Bezugsstelle mit; die Bezugsstelle nur über https.
            if (code == "datenschutz" && koerper != null)
            {
                string fassung = Zeichen(koerper["fassung"]);
                string url = Zeichen(koerper["url"]);
                if (fassung != null)
                    fehler.Fassung = Bereinigen(fassung);
                if (url != null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    fehler.Url = Bereinigen(url);
            }
            throw fehler;
        }

        // Entfernt Steuerzeichen aus einem Text, bevor er in die Oberfläche geht.
        internal static string Bereinigen(string s)
        {
            // Throws on null; every caller here passes a non-null string.
            StringBuilder a = new StringBuilder(s.Length);
            foreach (char zeichen in s)
                if (!char.IsControl(zeichen))
                    a.Append(zeichen);
            return a.ToString();
        }

        // Liest eine Text-Eigenschaft; fehlt sie oder ist sie keine Zeichenkette, gibt es sie gar nicht.
        internal static string Zeichen(JToken t)
        {
            return t != null && t.Type == JTokenType.String ? (string)t : null;
        }

        // Eine Kennung ist kurz und besteht nur aus kleinen Buchstaben und Unterstrichen. Alles andere stammt nicht von diesem Server und wird nicht an die Oberfläche weitergereicht.
        internal static bool KennungGueltig(string code)
        {
            if (string.IsNullOrEmpty(code) || code.Length > 32)
                return false;
            foreach (char zeichen in code)
                if ((zeichen < 'a' || zeichen > 'z') && zeichen != '_')
                    return false;
            return true;
        }

        private static string Base64(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));
            return Convert.ToBase64String(bytes);
        }

        private static bool TokenGueltig(string token)
        {
            // Exactly 64 hexadecimal digits, upper or lower case; 63 or 65 characters, or a single
            // 'g', fail.
            if (token == null || token.Length != 64)
                return false;
            foreach (char zeichen in token)
                if ((zeichen < '0' || zeichen > '9') && (zeichen < 'a' || zeichen > 'f') && (zeichen < 'A' || zeichen > 'F'))
                    return false;
            return true;
        }

        // Liest die Felder einer Antwort. Jede Unregelmäßigkeit - fehlendes Feld, unerwartete Art, unlesbare Zeit oder Base64 - wird als Fehler des Servers gemeldet.
        internal static T Lesen<T>(Func<T> lesen)
        {
            try
            {
                return lesen();
            }
            catch (Exception f) when (f is FormatException || f is InvalidCastException || f is ArgumentException || f is OverflowException || f is NullReferenceException)
            {
                throw new ServerFehler(200, "server", "Die Antwort des Servers ist unvollständig.");
            }
        }

        // Die ganzzahligen Sekunden, die der Server sendet. Kommazahlen aus anderen Formaten werden nicht ausgewertet.
        internal static DateTime? Zeit(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            // Accepts only "yyyy-MM-dd HH:mm:ss" with an optional trailing Z, read as UTC with
            // Kind Utc. A 'T' separator or fractional seconds give null.
            return DateTime.TryParseExact(
                text.TrimEnd('Z'),
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTime z) ? (DateTime?)z : null;
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        // Die Antwort in ihrer rohen Form.
        private sealed class Roh
        {
            public int Status;
            public byte[] Daten;
            public string VersionKopf;

            public bool Ok
            {
                // Only 2xx counts as success; redirects and all other statuses go through error
                // handling.
                get { return Status >= 200 && Status <= 299; }
            }
        }
    }
}
