/*
 * Talks to the license web service: product lookup, user registration, trial registration and the
 * license check. HoleProduktAsync resolves the product ID from the assembly name, and
 * HoleProbezeitAsync and PruefeLizenzAsync both depend on it. A successful registration stores an
 * AES-encrypted record of email, product, hardware ID and status in HKCU. PruefeLizenzAsync then
 * reads that record back and sends it to the server. Response parsing is kept in separate public
 * methods, so it can be run on status code and body text alone.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Globalization;

namespace PribeNex
{
    public static class OnlineLicenseManager
    {
        private const string API_URL = "https://api.lizenzportal.example/lizenz_check.php";
        /// <summary>
        /// Sent along as "key" in every request body and in the product list query.
        /// </summary>
        private const string API_KEY = "<API_KEY>"; // Muss mit API-Key auf Server übereinstimmen
        private const string RegistryPath = "SOFTWARE\\BelriFen_Lizenz";
        private const string LizenzKonfigPfad = "lizenzconfig.bin"; // Muss neben der EXE liegen
        /// <summary>PHP-Endpunkt zur Anlage einer Probezeit-Lizenz.</summary>
        private const string ProbezeitUrl = "https://api.lizenzportal.example/lizenz_registrieren.php";

        /// <summary>Ergebnis von <see cref="HoleProbezeitAsync"/>.</summary>
        public sealed class Probezeitantwort
        {
            /// <summary>true = der Server hat geantwortet.</summary>
            public bool Erreicht { get; set; }

            /// <summary>true = für dieses Gerät liegt eine Probezeit vor.</summary>
            public bool Erteilt { get; set; }

            /// <summary>Lizenzstatus laut Server, z. B. "aktiv" oder "test".</summary>
            public string LizenzStatus { get; set; }

            /// <summary>Gültigkeitsende der Probezeit, falls eine vorliegt.</summary>
            public DateTime? GueltigBis { get; set; }

            /// <summary>Verbleibende Tage, falls eine Probezeit vorliegt.</summary>
            public int? RestTage { get; set; }

            /// <summary>Vom Server genannter Grund oder Status.</summary>
            public string Grund { get; set; }
        }

        /// <summary>
        /// Resolved against the assembly directory, so it does not depend on the working directory.
        /// </summary>
        public static string LizenzKonfigPfadVoll => Path.Combine(Self.GetAssemblyDirectoryName(), LizenzKonfigPfad);

        /// <summary>
        /// Reads the key file again on each call; LadeLizenzInfo and SpeichereLizenzInfo both go
        /// through here.
        /// </summary>
        public static AesVerschluesselung LadeFixeAesInstanz()
        {
            return AesVerschluesselung.AesVerschluesselungAusDateiLesen(LizenzKonfigPfadVoll);
        }

        #region Registrierung

        /// <summary>
        /// Same as RegistriereNeueLizenzMitAntwortAsync, but drops the keineAntwort flag.
        /// </summary>
        public static async Task<(bool erfolg, string fehlermeldung)> RegistriereNeueLizenzAsync(string email)
        {
            var antwort = await RegistriereNeueLizenzMitAntwortAsync(email);
            return (antwort.erfolg, antwort.fehlermeldung);
        }

        /// <summary>Registriert die E-Mail/Gerät-Kombination.</summary>
        public static async Task<(bool erfolg, string fehlermeldung, bool keineAntwort)>
            RegistriereNeueLizenzMitAntwortAsync(string email)
        {            
            var keineAntwort = false;
            // Hardware ID as MAC address and machine name joined by " - "; SpeichereLizenzInfo
            // builds the same string.
            string hwid = Self.GetMacAddress() + " - " + Self.GetMachineName();
            string produktName = Self.GetAssemblyFileNameWithoutExtension();
            // The public IP is fetched, but it is not part of the payload.
            string publicIp = await Self.GetPublicIpAsync();
            var payload = new
            {
                kunde_email = email,
                hwid = hwid,
                produktname = produktName,
                genutzte_version = Anwendung.Programmversion,
                key = API_KEY
            };
            bool erfolg = false;
            string neuerLizenzschluessel = null;
            string fehlermeldung = null;

            try
            {
                string json = JsonConvert.SerializeObject(payload);
                using var httpClient = new HttpClient();
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync("https://api.lizenzportal.example/lizenz_benutzer_registrieren.php", content);
                var result = await response.Content.ReadAsStringAsync();

                // Evaluation of the status code and body is left entirely to
                // RegistrierungsantwortAuswerten.
                var auswertung = RegistrierungsantwortAuswerten((int)response.StatusCode, result);
                erfolg = auswertung.erfolg;
                fehlermeldung = auswertung.fehlermeldung;
                keineAntwort = auswertung.keineAntwort;
                neuerLizenzschluessel = auswertung.lizenzschluessel;
            }
            catch (Exception ex)
            {
                fehlermeldung = "Fehler bei Registrierung: " + ex.Message;
                // Any thrown exception, such as a network error, counts as the server not having
                // answered.
                keineAntwort = true;
            }
            // The local record is written only when the server also returned a non-empty "lizenz"
            // value; it stores status "aktiv", not the key itself, and a failure there is not
            // caught by the try above.
            if (erfolg && !string.IsNullOrWhiteSpace(neuerLizenzschluessel))
            {                
                string lizenzstatus = "aktiv";
                SpeichereLizenzInfo(email, lizenzstatus);
            }
            // The error text is cleared on success, and keineAntwort is reported only for a failed
            // registration.
            return (erfolg, erfolg ? null : fehlermeldung, !erfolg && keineAntwort);
        }

        /// <summary>Unterscheidet Transportfehler von inhaltlicher Ablehnung.</summary>
        public static (bool erfolg, string fehlermeldung, bool keineAntwort, string lizenzschluessel)
            RegistrierungsantwortAuswerten(int statusCode, string text)
        {
            // Server errors (5xx), 407, 408 and 429 count as no answer, as opposed to a rejection.
            if (statusCode >= 500 || statusCode == 407 || statusCode == 408 || statusCode == 429)
                return (false, "Serverfehler (" + statusCode + ")", true, null);

            JObject json = null;
            try { json = JObject.Parse(text ?? ""); } catch (Exception) { }
            // A body that is not JSON counts as no answer with a 2xx code, but as a rejection
            // otherwise. Example: 404 with an HTML page gives "Registrierungsseite nicht verfügbar
            // (404)" with keineAntwort false.
            if (json == null)
            {
                if (statusCode >= 200 && statusCode < 300)
                    return (false, "Antwort ohne Lizenzdaten (" + statusCode + ")", true, null);
                return (false, "Registrierungsseite nicht verfügbar (" + statusCode + ")", false, null);
            }

            // Success needs status "ok" (any case) and a 2xx code; a 400 with status "ok" falls
            // through to the rejection below.
            if (json["status"]?.ToString()?.ToLowerInvariant() == "ok" &&
                statusCode >= 200 && statusCode < 300)
                return (true, null, false, json["lizenz"]?.ToString());

            return (false, json["grund"]?.ToString() ?? "Unbekannter Fehler", false, null);
        }

        #endregion

        #region Probezeit

        /// <summary>Ruft die Probezeit ab und legt sie auf dem Server an, falls noch keine
        /// vorhanden ist.</summary>
        public static async Task<Probezeitantwort> HoleProbezeitAsync()
        {
            try
            {
                // The product lookup throws on network failure; the catch below turns that into
                // Erreicht false.
                var produkt = await HoleProduktAsync();
                if (!produkt.erfolg)
                    return new Probezeitantwort
                    {
                        Erreicht = false,
                        Grund = "Serverfehler beim Abruf der Produktliste (" + produkt.serverfehler + ")"
                    };
                // The server was reached, but no product ID matches the assembly name, so no trial
                // is requested.
                if (!produkt.produktId.HasValue)
                    return new Probezeitantwort { Erreicht = true, Erteilt = false, Grund = "Produkt nicht bekannt" };
                var version = Anwendung.Programmversion;
                // A blank version is sent as "0.0", and a version longer than 16 characters is cut
                // to its first 16.
                if (string.IsNullOrWhiteSpace(version)) version = "0.0";
                else if (version.Length > 16) version = version.Substring(0, 16);
                var payload = new
                {
                    produkt_id = produkt.produktId,
                    version = version,
                    hwid = Self.GetMacAddress() + " - " + Self.GetMachineName(),
                    key = API_KEY
                };
                string json = JsonConvert.SerializeObject(payload);
                using var httpClient = new HttpClient();
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync(ProbezeitUrl, content);
                var result = await response.Content.ReadAsStringAsync();
                return ProbezeitantwortAuswerten((int)response.StatusCode, result);
            }
            catch (Exception ex)
            {
                return new Probezeitantwort { Erreicht = false, Grund = "Kommunikationsfehler: " + ex.Message };
            }
        }

        /// <summary>Wertet die Serverantwort auf die Probezeit-Anfrage aus.</summary>
        public static Probezeitantwort ProbezeitantwortAuswerten(int statusCode, string text)
        {
            // Same transport classes as in registration: 5xx, 407, 408 and 429 mean the server was
            // not reached.
            if (statusCode >= 500 || statusCode == 407 || statusCode == 408 || statusCode == 429)
                return new Probezeitantwort
                {
                    Erreicht = false,
                    Grund = "Serverfehler (" + statusCode + ")"
                };
            JObject json = null;
            try { json = JObject.Parse(text ?? ""); } catch (Exception) { }
            // Without JSON, a 2xx counts as not reached, while other codes count as reached
            // without a grant. Example: 403 with plain text gives Erreicht true and Erteilt false.
            if (json == null)
                return new Probezeitantwort
                {
                    Erreicht = statusCode < 200 || statusCode >= 300,
                    Grund = statusCode >= 200 && statusCode < 300
                        ? "Antwort ohne Lizenzdaten (" + statusCode + ")"
                        : "Probezeit-Seite nicht verfügbar (" + statusCode + ")"
                };

            var status = json["status"]?.ToString()?.ToLowerInvariant();
            // Only "registriert" (newly created) or "vorhanden" (already there) together with a
            // 2xx code grant a trial.
            if ((status == "registriert" || status == "vorhanden") &&
                statusCode >= 200 && statusCode < 300)
            {
                // Looks for the umlaut key first, then the ASCII spelling, and parses with
                // invariant culture; an unparsable date leaves GueltigBis null.
                var ablaufKlappt = DateTime.TryParse(
                    (json["gültig_bis"] ?? json["gueltig_bis"])?.ToString(),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var ablauf);
                // When lizenz_status is missing, a newly registered trial is reported as "test",
                // and an existing one as null.
                return new Probezeitantwort
                {
                    Erreicht = true,
                    Erteilt = true,
                    LizenzStatus = json["lizenz_status"]?.ToString()
                        ?? (status == "registriert" ? "test" : null),
                    GueltigBis = ablaufKlappt ? ablauf : (DateTime?)null,
                    RestTage = json["rest_tage"]?.Type == Newtonsoft.Json.Linq.JTokenType.Integer
                        ? json["rest_tage"].Value<int>()
                        : (int?)null,
                    Grund = status
                };
            }

            // Every other status counts as reached and refused, with the server's "grund" as the
            // reason.
            return new Probezeitantwort
            {
                Erreicht = true,
                Erteilt = false,
                Grund = json["grund"]?.ToString() ?? "Unbekannter Fehler"
            };
        }

        #endregion

        #region Lizenzprüfung

        public static async Task<LizenzErgebnis> PruefeLizenzAsync()
        {
            // Without a local record from a registration, no request is sent at all.
            var info = LadeLizenzInfo();
            if (info == null)
                return new LizenzErgebnis { IstGueltig = false, Grund = "Keine Lizenzinformationen gefunden", DialogModus = LizenzDialogModus.LizenzNichtGefunden };
            var produktResult = await HoleProduktAsync();
            if (!produktResult.erfolg)
                return new LizenzErgebnis { IstGueltig = false,
                    Grund = "Serverfehler beim Abruf der Produktliste (" + produktResult.serverfehler + ")",
                    DialogModus = LizenzDialogModus.Kommunikationsfehler };
            int? produktId = produktResult.produktId;
            if (!produktId.HasValue)
                return new LizenzErgebnis { IstGueltig = false, Grund = "Produkt nicht bekannt", DialogModus = LizenzDialogModus.ProduktUnbekannt };

            // Sends the stored email and hardware ID from the record, not a freshly computed
            // hardware ID.
            var payload = new
            {
                kunde_email = info.Email,
                hwid = info.Hwid,
                produkt_id = produktId,
                genutzte_version = Anwendung.Programmversion,
                key = API_KEY
            };
            try
            {
                string json = JsonConvert.SerializeObject(payload);
                using var httpClient = new HttpClient();
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync(API_URL, content);
                var result = await response.Content.ReadAsStringAsync();

                // Any non-2xx code counts as a communication error; the body is not evaluated
                // then.
                if (!response.IsSuccessStatusCode)
                    return new LizenzErgebnis { IstGueltig = false, Grund = $"Serverfehler ({response.StatusCode})", DialogModus = LizenzDialogModus.Kommunikationsfehler };
                // A body that is not JSON makes Parse throw, and the catch below reports that as a
                // communication error.
                var jsonObj = JObject.Parse(result);
                var status = jsonObj["status"]?.ToString()?.ToLowerInvariant();
                if (status != "ok")
                {
                    var grund = jsonObj["grund"]?.ToString() ?? "Unbekannter Fehler";
                    // The reason decides the dialog, ignoring case; an unlisted reason means
                    // blocked when status is "ungueltig", otherwise invalid. Example: status
                    // "fehler" with reason "Abgelaufen" gives LizenzAbgelaufen.
                    var dialogModus = grund.ToLowerInvariant() switch
                    {
                        "abgelaufen" => LizenzDialogModus.LizenzAbgelaufen,
                        "nicht gefunden" => LizenzDialogModus.LizenzNichtGefunden,
                        "produkt nicht bekannt" => LizenzDialogModus.ProduktUnbekannt,
                        "kommunikationsfehler" => LizenzDialogModus.Kommunikationsfehler,
                        _ when status == "ungueltig" => LizenzDialogModus.LizenzGesperrt,
                        _ => LizenzDialogModus.LizenzUngueltig
                    };
                    return new LizenzErgebnis { IstGueltig = false, Grund = grund, DialogModus = dialogModus };
                }
                var lizenzstatus = jsonObj["lizenz_status"]?.ToString();
                var istTestversion = lizenzstatus == "test";
                // Even with status "ok", only lizenz_status "aktiv" or "test" counts as valid; any
                // other value gives LizenzUngueltig.
                var istGueltig = lizenzstatus == "aktiv" || istTestversion;
                var lizenz = new LizenzErgebnis
                {
                    IstGueltig = istGueltig,
                    IstTestversion = istTestversion,
                    LizenzStatus = lizenzstatus,
                    Email = jsonObj["email"]?.ToString(),
                    ProduktName = jsonObj["produkt_id"]?.ToString(),
                    GueltigBis = DateTime.TryParse(jsonObj["gueltig_bis"]?.ToString(), out var dt) ? dt : (DateTime?)null,
                    DialogModus = istGueltig
                        ? (istTestversion ? LizenzDialogModus.ProbezeitAktiv
                                          : LizenzDialogModus.LizenzAktiv)
                        : LizenzDialogModus.LizenzUngueltig
                };
                return lizenz;
            }
            catch (Exception ex)
            {
                return new LizenzErgebnis { IstGueltig = false, Grund = "Kommunikationsfehler: " + ex.Message, DialogModus = LizenzDialogModus.Kommunikationsfehler };
            }
        }

        /// <summary>
        /// Checks first that the stored email matches, ignoring case; on a mismatch no request is
        /// sent and DialogModus keeps its default.
        /// </summary>
        public static Task<LizenzErgebnis> PruefeLizenzAsync(string email)
        {
            var info = LadeLizenzInfo();
            if (info == null || !string.Equals(info.Email, email, StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(new LizenzErgebnis { IstGueltig = false, Grund = "Lizenz nicht gefunden oder E-Mail stimmt nicht überein" });

            // The overload without a parameter reads the record again.
            return PruefeLizenzAsync();
        }

        #endregion

        #region Verschlüsselte Speicherung

        public static EmailKeyInfo LadeLizenzInfo()
        {
            return LadeLizenzInfo(Self.GetAssemblyFileNameWithoutExtension());
        }

        public static EmailKeyInfo LadeLizenzInfo(string produktName)
        {
            try
            {
                // One registry subkey per product name under HKCU.
                string path = $"{RegistryPath}\\{produktName}";
                var key = Registry.CurrentUser.OpenSubKey(path);
                if (key == null)
                    return null;

                var encryptedBase64 = key.GetValue("LizenzDaten") as string;
                key.Close();

                if (string.IsNullOrWhiteSpace(encryptedBase64))
                    return null;

                // Invalid Base64 throws; the catch below turns this and any decryption failure
                // into null.
                var encryptedBytes = Convert.FromBase64String(encryptedBase64);

                var aesInstance = LadeFixeAesInstanz();
                var decrypted = aesInstance.Entschluesseln(encryptedBytes);

                // Expects exactly four fields in the order written by SpeichereLizenzInfo: email,
                // product, hardware ID, status.
                var parts = decrypted.Split('|');
                if (parts.Length != 4)
                    return null;

                return new EmailKeyInfo(parts[0], parts[1], parts[2], parts[3]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the four '|'-separated fields read by LadeLizenzInfo; errors from the key file or
        /// the registry reach the caller.
        /// </summary>
        public static void SpeichereLizenzInfo(string email, string status)
        {
            string hardwareId = Self.GetMacAddress() + " - " + Self.GetMachineName();
            string produktname = Self.GetAssemblyFileNameWithoutExtension();
            string raw = email + "|" + produktname + "|" + hardwareId + "|" + status;
           
            var aesInstance = LadeFixeAesInstanz();
            var encrypted = aesInstance.Verschluesseln(raw);
            string encryptedBase64 = Convert.ToBase64String(encrypted);
            string path = $"{RegistryPath}\\{produktname}";
            // CreateSubKey opens the key or creates it, so an existing record is overwritten.
            var key = Registry.CurrentUser.CreateSubKey(path);
            key.SetValue("LizenzDaten", encryptedBase64);
            key.Close();
        }

        /// <summary>
        /// Read-only holder for the four decrypted fields.
        /// </summary>
        public class EmailKeyInfo
        {
            public string Email { get; }
            public string ProduktName { get; }
            public string Hwid { get; }
            public string Lizenzstatus { get; }
            public EmailKeyInfo(string email, string produkt, string hwid, string status)
            {
                Email = email;
                ProduktName = produkt;              
                Hwid = hwid;
                Lizenzstatus = status;
            }
        }

        #endregion

        #region Hilfsfunktionen (API-Produkt)

        /// <summary>
        /// Only the ID; a server error and an unknown product both give null.
        /// </summary>
        public static async Task<int?> HoleProduktIdAsync()
        {
            return (await HoleProduktAsync()).produktId;
        }

        /// <summary>Findet die Produkt-ID über den Namen; liefert bei einem nicht
        /// erreichbaren Server den HTTP-Fehler statt ihn als »Produkt unbekannt« zu melden.</summary>
        private static async Task<(int? produktId, bool erfolg, string serverfehler)> HoleProduktAsync()
        {
            string produktName = Self.GetAssemblyFileNameWithoutExtension();
            using var httpClient = new HttpClient();
            // The key is passed as a query parameter in this request.
            var response = await httpClient.GetAsync(
                "https://api.lizenzportal.example/produkte_liste.php?key=" + API_KEY);
            // Non-2xx codes are reported with the enum name of the status code, for example
            // "ServiceUnavailable" for 503.
            if (!response.IsSuccessStatusCode)
                return (null, false, response.StatusCode.ToString());
            var content = await response.Content.ReadAsStringAsync();
            // Expects a JSON array; any other body makes Parse throw, and that exception reaches
            // the caller.
            var produkte = JArray.Parse(content);
            foreach (var produkt in produkte)
            {
                if (produkt["name"]?.ToString()?.Equals(produktName, StringComparison.OrdinalIgnoreCase) == true)
                    return ((int)(produkt["id"] ?? 0), true, null);
            }
            // Reached the server, but no name matched: success with a null ID.
            return (null, true, null);
        }

        #endregion
    }
}   // namespace PribeNex
