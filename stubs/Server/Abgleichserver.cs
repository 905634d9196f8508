// Stand-in for the sync server, which is not part of this repository. It speaks the API that
// WelraNo.Abgleich.ServerVerbindung and WelraNo.Freigabe.FreigabeVerbindung call
// (index.php?route=v1/...) and answers the breach-check range
// request GET /range/<5 hex> from datenlecks.txt. It listens on 127.0.0.1 only, keeps its state in
// memory or in the file named by --daten, and prints the e-mail confirmation code instead of
// mailing it. The operator lock is set with the standard-input commands "sperren <email>" /
// "freigeben <email>" or the route betrieb/sperre.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelraNo.Sicherheit;

namespace Abgleichserver
{
    internal static class Programm
    {
        private const string Hilfe =
            "Aufruf: mono Abgleichserver.exe --port N [--daten DATEI] [--einladung CODE]... [--lecks DATEI]";

        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            int port = 0;
            string daten = null;
            string lecks = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datenlecks.txt");
            var einladungen = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string wert = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": int.TryParse(wert, NumberStyles.None, CultureInfo.InvariantCulture, out port); i++; break;
                    case "--daten": daten = wert; i++; break;
                    case "--einladung": if (wert != null) einladungen.Add(wert); i++; break;
                    case "--lecks": lecks = wert; i++; break;
                    default: Console.Error.WriteLine(Hilfe); return 2;
                }
            }
            if (port < 1 || port > 65535)
            {
                Console.Error.WriteLine(Hilfe);
                return 2;
            }
            if (einladungen.Count == 0)
                einladungen.Add("probe");

            var server = new Server(daten, einladungen, lecks);
            var hoerer = new HttpListener();
            hoerer.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            hoerer.Start();
            Console.WriteLine("Abgleich-Server bereit: http://127.0.0.1:" + port + "/  (Einladungscodes: " + string.Join(", ", einladungen) + ")");

            // Operator commands come from standard input; when it is closed the server simply keeps running.
            var befehle = new Thread(() =>
            {
                string zeile;
                while ((zeile = Console.In.ReadLine()) != null)
                {
                    if (!server.Befehl(zeile.Trim()))
                        Environment.Exit(0);
                }
            }) { IsBackground = true };
            befehle.Start();

            while (true)
            {
                HttpListenerContext kontext = hoerer.GetContext();
                ThreadPool.QueueUserWorkItem(_ => server.Behandeln(kontext));
            }
        }
    }

    // An error answer: status, code ([a-z_]) and the text the program shows.
    internal sealed class Fehler : Exception
    {
        public Fehler(int status, string code, string text) : base(text)
        {
            Status = status;
            Code = code;
        }

        public int Status { get; }
        public string Code { get; }
        public JObject Mehr { get; set; }
    }

    // What a route hands back: a JSON object, or raw bytes with the X-MPM-Version header.
    internal sealed class Antwort
    {
        public JObject Json;
        public byte[] Datei;
        public int Version;
    }

    // The request as a route sees it.
    internal sealed class Anfrage
    {
        public string Methode;
        public string Route;
        public byte[] Koerper;
        public string Token;
        public string Basisversion;
        public string Ip;
        public bool Lokal;
        public JObject Json;
    }

    internal sealed class Server
    {
        private const string DatenschutzFassung = "1";
        private const string DatenschutzUrl = "https://anbieter.example/datenschutz/";
        private const int Iterationen = 3;
        private const int Speicher = 67108864;
        private const int HoechstFassungen = 30;
        private const int HoechstKopplungen = 10;
        private const int HoechstDatei = 12 * 1024 * 1024;
        private static readonly TimeSpan AnfrageFrist = TimeSpan.FromSeconds(120);
        private static readonly TimeSpan VerlaufFrist = TimeSpan.FromDays(90);
        private static readonly string[] Arten = { "hauptpasswort", "hello", "handy", "code", "fingerabdruck", "notfall" };

        private readonly object _sperre = new object();
        private readonly string _datei;
        private readonly List<string> _einladungen;
        private readonly Dictionary<string, List<string>> _lecks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Zustand _zustand;

        public Server(string datei, List<string> einladungen, string lecks)
        {
            _datei = datei;
            _einladungen = einladungen;
            _zustand = datei != null && File.Exists(datei)
                ? JsonConvert.DeserializeObject<Zustand>(File.ReadAllText(datei, Encoding.UTF8))
                : new Zustand { Geheimnis = Convert.ToBase64String(Zufall(32)) };
            if (lecks != null && File.Exists(lecks))
            {
                foreach (string roh in File.ReadAllLines(lecks))
                {
                    string zeile = roh.Trim();
                    int d = zeile.IndexOf(':');
                    if (zeile.StartsWith("#", StringComparison.Ordinal) || d != 40)
                        continue;
                    string vorsatz = zeile.Substring(0, 5);
                    if (!_lecks.TryGetValue(vorsatz, out List<string> liste))
                        _lecks[vorsatz] = liste = new List<string>();
                    liste.Add(zeile.Substring(5).ToUpperInvariant());
                }
            }
        }

        // ---------- HTTP ----------

        public void Behandeln(HttpListenerContext k)
        {
            int status = 200;
            byte[] aus;
            string art = "application/json; charset=utf-8";
            string version = null;
            string route = k.Request.QueryString["route"] ?? string.Empty;
            try
            {
                string pfad = k.Request.Url.AbsolutePath;
                if (pfad.StartsWith("/range/", StringComparison.Ordinal))
                {
                    route = pfad;
                    if (k.Request.HttpMethod != "GET")
                        throw new Fehler(405, "methode", "Nur GET.");
                    aus = Encoding.ASCII.GetBytes(Bereich(pfad.Substring(7)));
                    art = "text/plain";
                }
                else
                {
                    if (!pfad.EndsWith("/index.php", StringComparison.Ordinal))
                        throw new Fehler(404, "unbekannte_route", "Diese Adresse gibt es nicht.");
                    var a = new Anfrage
                    {
                        Methode = k.Request.HttpMethod,
                        Route = route,
                        Koerper = Lesen(k.Request),
                        Token = Bearer(k.Request.Headers["Authorization"]),
                        Basisversion = k.Request.Headers["X-MPM-Basisversion"],
                        Ip = k.Request.RemoteEndPoint?.Address.ToString(),
                        Lokal = k.Request.RemoteEndPoint != null && IPAddress.IsLoopback(k.Request.RemoteEndPoint.Address),
                    };
                    Antwort antwort;
                    lock (_sperre)
                    {
                        antwort = Verteilen(a);
                        // A GET changes nothing worth keeping, except a delivered approval answer.
                        if (a.Methode != "GET" || route.StartsWith("v1/freigabe/anfragen/", StringComparison.Ordinal))
                            Speichern();
                    }
                    if (antwort.Datei != null)
                    {
                        aus = antwort.Datei;
                        art = "application/octet-stream";
                        version = antwort.Version.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        aus = Encoding.UTF8.GetBytes((antwort.Json ?? new JObject()).ToString(Formatting.None));
                    }
                }
            }
            catch (Fehler f)
            {
                status = f.Status;
                var j = f.Mehr ?? new JObject();
                j["fehler"] = f.Code;
                j["text"] = f.Message;
                aus = Encoding.UTF8.GetBytes(j.ToString(Formatting.None));
            }
            catch (Exception e)
            {
                Console.WriteLine("Fehler bei " + route + ": " + e);
                status = 500;
                aus = Encoding.UTF8.GetBytes(new JObject { ["fehler"] = "server", ["text"] = "Interner Fehler des Servers." }.ToString(Formatting.None));
            }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + k.Request.HttpMethod + " " + route + " " + status);
            try
            {
                k.Response.StatusCode = status;
                k.Response.ContentType = art;
                if (version != null)
                    k.Response.AddHeader("X-MPM-Version", version);
                k.Response.ContentLength64 = aus.Length;
                k.Response.OutputStream.Write(aus, 0, aus.Length);
                k.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
            {
                // The client went away.
            }
        }

        private static byte[] Lesen(HttpListenerRequest r)
        {
            if (r.ContentLength64 > HoechstDatei + 65536)
                throw new Fehler(413, "zu_gross", "Die Anfrage ist zu groß.");
            using (var ms = new MemoryStream())
            {
                r.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static string Bearer(string kopf)
        {
            if (kopf == null || !kopf.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return null;
            return kopf.Substring(7).Trim();
        }

        // The breach-check range: all suffixes of the known hashes that start with the prefix.
        private string Bereich(string vorsatz)
        {
            if (vorsatz.Length != 5 || !vorsatz.All(Uri.IsHexDigit))
                throw new Fehler(400, "ungueltig", "Der Bereich muss aus 5 Hex-Zeichen bestehen.");
            var a = new StringBuilder();
            if (_lecks.TryGetValue(vorsatz, out List<string> liste))
                foreach (string zeile in liste)
                    a.Append(zeile).Append("\r\n");
            return a.ToString();
        }

        // ---------- Routes ----------

        private Antwort Verteilen(Anfrage a)
        {
            // Number segments become "#", so "v1/geraete/5" is matched as "v1/geraete/#".
            var zahlen = new List<long>();
            string muster = string.Join("/", a.Route.Split('/').Select(t =>
            {
                if (t.Length > 0 && t.Length < 19 && t.All(char.IsDigit))
                {
                    zahlen.Add(long.Parse(t, CultureInfo.InvariantCulture));
                    return "#";
                }
                return t;
            }));
            long nummer = zahlen.Count > 0 ? zahlen[0] : 0;
            string schluessel = a.Methode + " " + muster;
            switch (schluessel)
            {
                case "POST v1/vorab": return Vorab(a);
                case "POST v1/registrieren": return Registrieren(a);
                case "POST v1/bestaetigen": return Bestaetigen(a);
                case "POST v1/anmelden": return Anmelden(a);
                case "POST betrieb/sperre": return Betrieb(a);
            }
            // Every other route needs a session. Deleting the account works while it is locked.
            Sitzung s = SitzungPruefen(a, muster != "v1/konto/loeschen", out Konto k);
            switch (schluessel)
            {
                case "POST v1/abmelden": k.Sitzungen.Remove(s); return Leer();
                case "GET v1/geraete": return Geraete(k, s);
                case "DELETE v1/geraete/#": return GeraetAbmelden(k, (int)nummer);
                case "POST v1/anmeldeschluessel": return SchluesselAendern(a, k, s);
                case "POST v1/konto/loeschen": return KontoLoeschen(a, k);
                case "GET v1/konto/zustand": return KontoZustand(k);
                case "GET v1/tresor": return Stand(k);
                case "GET v1/tresor/daten": return Laden(k);
                case "PUT v1/tresor": return Hochladen(a, k, s);
                case "GET v1/tresor/fassungen": return Fassungen(k);
                case "GET v1/tresor/fassungen/#": return FassungLaden(k, nummer);
                case "POST v1/totp/einrichten": return TotpEinrichten(a, k);
                case "POST v1/totp/einschalten": return TotpSchalten(a, k, true);
                case "POST v1/totp/ausschalten": return TotpSchalten(a, k, false);
                case "POST v1/anmeldeverlauf": return VerlaufHochladen(a, k);
                case "GET v1/anmeldeverlauf": return Verlauf(k);
                case "POST v1/freigabe/geraete": return Koppeln(a, k);
                case "GET v1/freigabe/geraete": return Kopplungen(k);
                case "DELETE v1/freigabe/geraete/#": return Entkoppeln(k, nummer);
                case "POST v1/freigabe/anfragen": return AnfrageStellen(a, k);
                case "GET v1/freigabe/anfragen/#": return AnfrageStand(k, nummer);
                case "GET v1/freigabe/offen": return Offene(k);
                case "POST v1/freigabe/anfragen/#/antwort": return Antworten(a, k, nummer);
                case "PUT v1/freigabe/push": s.Push = Text(Json(a), "fcm_token", true); return Leer();
                case "DELETE v1/freigabe/push": s.Push = null; return Leer();
            }
            throw new Fehler(404, "unbekannte_route", "Diese Schnittstelle gibt es nicht.");
        }

        private Antwort Vorab(Anfrage a)
        {
            string email = Email(Text(Json(a), "email", true));
            Konto k = Suchen(email);
            byte[] salz;
            if (k != null)
                salz = Convert.FromBase64String(k.Salz);
            else
            {
                // An unknown address gets a stable made-up salt, so the answer does not tell whether an account exists.
                using (var h = new HMACSHA256(Convert.FromBase64String(_zustand.Geheimnis)))
                    salz = h.ComputeHash(Encoding.UTF8.GetBytes(email)).Take(16).ToArray();
            }
            return Mit(new JObject { ["salz"] = Convert.ToBase64String(salz), ["iterationen"] = Iterationen, ["speicher"] = Speicher });
        }

        private Antwort Registrieren(Anfrage a)
        {
            JObject j = Json(a);
            string email = Email(Text(j, "email", true));
            byte[] salz = Bytes(j, "salz", 16);
            byte[] schluessel = Bytes(j, "anmeldeschluessel", 32);
            if (!_einladungen.Contains((Text(j, "einladung", false) ?? string.Empty).Trim()))
                throw new Fehler(403, "einladung_falsch", "Der Einladungscode stimmt nicht.");
            if (Text(j, "datenschutz_fassung", false) != DatenschutzFassung)
                throw new Fehler(400, "datenschutz", "Bitte bestätige die aktuelle Datenschutzerklärung.")
                {
                    Mehr = new JObject { ["fassung"] = DatenschutzFassung, ["url"] = DatenschutzUrl },
                };
            Konto k = Suchen(email);
            if (k != null && k.Bestaetigt)
                throw new Fehler(409, "email_vergeben", "Für diese E-Mail-Adresse gibt es schon ein Konto.");
            if (k == null)
            {
                k = new Konto { Email = email };
                _zustand.Konten.Add(k);
            }
            // Registering again before the confirmation sends a new code; the old one is void.
            k.Salz = Convert.ToBase64String(salz);
            k.Pruefwert = Pruefwert(schluessel);
            k.MailCode = Zahl(1000000).ToString("D6", CultureInfo.InvariantCulture);
            Console.WriteLine("Bestätigungscode an " + email + ": " + k.MailCode);
            return Leer();
        }

        private Antwort Bestaetigen(Anfrage a)
        {
            JObject j = Json(a);
            Konto k = Suchen(Email(Text(j, "email", true)));
            SchluesselPruefen(k, Bytes(j, "anmeldeschluessel", 32));
            if (!k.Bestaetigt)
            {
                if (!Gleich((Text(j, "code", false) ?? string.Empty).Trim(), k.MailCode))
                    throw new Fehler(400, "code_falsch", "Der Code aus der E-Mail stimmt nicht.");
                k.Bestaetigt = true;
                k.MailCode = null;
                Console.WriteLine("Konto bestätigt: " + k.Email);
            }
            return Leer();
        }

        private Antwort Anmelden(Anfrage a)
        {
            JObject j = Json(a);
            Konto k = Suchen(Email(Text(j, "email", true)));
            byte[] schluessel = Bytes(j, "anmeldeschluessel", 32);
            string name = Kuerzen(Text(j, "geraetename", false), 100);
            string totp = Text(j, "totp", false);
            string grund = null;
            try
            {
                grund = "falsch";
                SchluesselPruefen(k, schluessel);
                grund = "nicht_bestaetigt";
                if (!k.Bestaetigt)
                    throw new Fehler(403, "nicht_bestaetigt", "Die E-Mail-Adresse ist noch nicht bestätigt.");
                grund = "gesperrt";
                if (k.Gesperrt)
                    throw Gesperrt();
                grund = "code_falsch";
                CodePruefen(k, totp);
            }
            catch (Fehler f) when (k != null && f.Code != "totp_noetig")
            {
                Ereignis(k, false, grund, name, a.Ip);
                throw;
            }
            var s = new Sitzung
            {
                Id = _zustand.NaechsteSitzung++,
                Token = Hex(Zufall(32)),
                Name = name.Length > 0 ? name : "Unbenanntes Gerät",
                Zuletzt = Jetzt(),
            };
            k.Sitzungen.Add(s);
            Ereignis(k, true, null, name, a.Ip);
            return Mit(new JObject { ["token"] = s.Token });
        }

        private Antwort Geraete(Konto k, Sitzung s)
        {
            var liste = new JArray(k.Sitzungen.OrderByDescending(g => g.Zuletzt).Select(g => new JObject
            {
                ["id"] = g.Id,
                ["name"] = g.Name,
                ["zuletzt_am"] = Zeit(g.Zuletzt),
                ["dieses"] = g == s,
            }));
            return Mit(new JObject { ["geraete"] = liste });
        }

        private Antwort GeraetAbmelden(Konto k, int id)
        {
            if (k.Sitzungen.RemoveAll(g => g.Id == id) == 0)
                throw new Fehler(404, "nicht_gefunden", "Dieses Gerät ist nicht angemeldet.");
            return Leer();
        }

        private Antwort SchluesselAendern(Anfrage a, Konto k, Sitzung s)
        {
            JObject j = Json(a);
            byte[] bisher = Bytes(j, "bisher", 32);
            byte[] salz = Bytes(j, "salz", 16);
            byte[] neu = Bytes(j, "neu", 32);
            if (!Gleich(Pruefwert(bisher), k.Pruefwert))
                throw new Fehler(403, "schluessel_geaendert", "Der bisherige Anmeldeschlüssel gilt nicht mehr.");
            CodePruefen(k, Text(j, "code", false));
            k.Salz = Convert.ToBase64String(salz);
            k.Pruefwert = Pruefwert(neu);
            // The other devices must log in again with the new master password.
            k.Sitzungen.RemoveAll(g => g != s);
            return Leer();
        }

        private Antwort KontoLoeschen(Anfrage a, Konto k)
        {
            JObject j = Json(a);
            SchluesselPruefen(k, Bytes(j, "anmeldeschluessel", 32));
            CodePruefen(k, Text(j, "code", false));
            _zustand.Konten.Remove(k);
            Console.WriteLine("Konto gelöscht: " + k.Email);
            return Leer();
        }

        private Antwort KontoZustand(Konto k)
        {
            return Mit(new JObject
            {
                ["email"] = k.Email,
                ["gesperrt"] = k.Gesperrt,
                ["zweiter_faktor"] = k.TotpAktiv,
                ["version"] = k.Version,
            });
        }

        private Antwort Stand(Konto k)
        {
            return Mit(new JObject
            {
                ["version"] = k.Version,
                ["groesse"] = (long)(k.Daten?.Length ?? 0),
                ["geaendert_am"] = k.Version > 0 ? (JToken)Zeit(k.GeaendertAm) : JValue.CreateNull(),
            });
        }

        private Antwort Laden(Konto k)
        {
            if (k.Version == 0 || k.Daten == null)
                throw new Fehler(404, "kein_tresor", "Auf dem Server liegt noch kein Tresor.");
            return new Antwort { Datei = k.Daten, Version = k.Version };
        }

        private Antwort Hochladen(Anfrage a, Konto k, Sitzung s)
        {
            if (a.Basisversion == null || !int.TryParse(a.Basisversion.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int basis))
                throw new Fehler(400, "basisversion", "Die Basisversion fehlt.");
            if (basis != k.Version)
                throw new Fehler(409, "konflikt", "Auf dem Server liegt inzwischen ein neuerer Stand.")
                {
                    Mehr = new JObject { ["version"] = k.Version },
                };
            if (a.Koerper.Length == 0)
                throw new Fehler(400, "ungueltig", "Die Tresordatei fehlt.");
            if (a.Koerper.Length > HoechstDatei)
                throw new Fehler(413, "zu_gross", "Die Tresordatei ist zu groß.");
            if (k.Version > 0)
            {
                k.Fassungen.Insert(0, new TresorFassung { Version = k.Version, Daten = k.Daten, Erstellt = k.GeaendertAm, Geraet = k.Geraet });
                if (k.Fassungen.Count > HoechstFassungen)
                    k.Fassungen.RemoveRange(HoechstFassungen, k.Fassungen.Count - HoechstFassungen);
            }
            k.Version++;
            k.Daten = a.Koerper;
            k.GeaendertAm = Jetzt();
            k.Geraet = s.Name;
            return Mit(new JObject { ["version"] = k.Version });
        }

        private Antwort Fassungen(Konto k)
        {
            return Mit(new JObject
            {
                ["fassungen"] = new JArray(k.Fassungen.Select(f => new JObject
                {
                    ["version"] = f.Version,
                    ["groesse"] = (long)f.Daten.Length,
                    ["erstellt_am"] = Zeit(f.Erstellt),
                    ["geraet"] = f.Geraet ?? string.Empty,
                })),
            });
        }

        private Antwort FassungLaden(Konto k, long version)
        {
            if (version == k.Version && k.Version > 0)
                return new Antwort { Datei = k.Daten, Version = k.Version };
            TresorFassung f = k.Fassungen.FirstOrDefault(x => x.Version == version);
            if (f == null)
                throw new Fehler(404, "keine_fassung", "Diese Fassung gibt es auf dem Server nicht.");
            return new Antwort { Datei = f.Daten, Version = f.Version };
        }

        private Antwort TotpEinrichten(Anfrage a, Konto k)
        {
            SchluesselPruefen(k, Bytes(Json(a), "anmeldeschluessel", 32));
            if (k.TotpAktiv)
                throw new Fehler(409, "totp_aktiv", "Der zweite Faktor ist schon eingeschaltet.");
            byte[] geheim = Zufall(20);
            k.TotpGeheim = Convert.ToBase64String(geheim);
            string text = Totp.Base32Kodieren(geheim);
            string uri = "otpauth://totp/Abgleich:" + Uri.EscapeDataString(k.Email) + "?secret=" + text
                + "&issuer=Abgleich&algorithm=SHA1&digits=6&period=30";
            return Mit(new JObject { ["geheim"] = text, ["uri"] = uri });
        }

        private Antwort TotpSchalten(Anfrage a, Konto k, bool an)
        {
            JObject j = Json(a);
            SchluesselPruefen(k, Bytes(j, "anmeldeschluessel", 32));
            string code = Text(j, "code", false);
            if (an)
            {
                if (k.TotpAktiv)
                    throw new Fehler(409, "totp_aktiv", "Der zweite Faktor ist schon eingeschaltet.");
                if (k.TotpGeheim == null)
                    throw new Fehler(409, "totp_nicht_eingerichtet", "Richte den zweiten Faktor zuerst ein.");
                CodeGilt(k, code);
                k.TotpAktiv = true;
            }
            else if (k.TotpAktiv)
            {
                CodePruefen(k, code);
                k.TotpAktiv = false;
                k.TotpGeheim = null;
            }
            return Leer();
        }

        private Antwort VerlaufHochladen(Anfrage a, Konto k)
        {
            if (!(Json(a)["ereignisse"] is JArray liste))
                throw new Fehler(400, "ungueltig", "Die Ereignisse fehlen.");
            if (liste.Count > 500)
                throw new Fehler(400, "zu_viele", "Höchstens 500 Ereignisse je Aufruf.");
            int angenommen = 0;
            foreach (JToken e in liste)
            {
                if (!(e is JObject o))
                    continue;
                string kennung = Text(o, "kennung", false);
                DateTime? zeit = ZeitLesen(Text(o, "zeitpunkt", false));
                string art = Text(o, "art", false);
                if (string.IsNullOrEmpty(kennung) || zeit == null || !Arten.Contains(art) || zeit < Jetzt() - VerlaufFrist)
                    continue;
                // An event uploaded twice is stored once.
                if (k.Verlauf.Any(v => v.Kennung == kennung))
                    continue;
                k.Verlauf.Add(new Ereignis
                {
                    Kennung = kennung,
                    Zeitpunkt = zeit.Value,
                    Art = art,
                    Erfolg = o["erfolg"] != null && o["erfolg"].Type == JTokenType.Boolean && (bool)o["erfolg"],
                    Grund = Text(o, "grund", false),
                    Geraetename = Text(o, "geraetename", false),
                    Ort = "geraet",
                });
                angenommen++;
            }
            return Mit(new JObject { ["angenommen"] = angenommen });
        }

        private Antwort Verlauf(Konto k)
        {
            k.Verlauf.RemoveAll(v => v.Zeitpunkt < Jetzt() - VerlaufFrist);
            return Mit(new JObject
            {
                ["ereignisse"] = new JArray(Enumerable.Reverse(k.Verlauf).OrderByDescending(v => v.Zeitpunkt).Select(v =>
                {
                    var o = new JObject { ["zeitpunkt"] = Zeit(v.Zeitpunkt), ["art"] = v.Art, ["erfolg"] = v.Erfolg, ["ort"] = v.Ort };
                    if (v.Grund != null) o["grund"] = v.Grund;
                    if (v.Geraetename != null) o["geraetename"] = v.Geraetename;
                    if (v.Ip != null) o["ip"] = v.Ip;
                    return o;
                })),
            });
        }

        // ---------- Phone approval ----------

        private Antwort Koppeln(Anfrage a, Konto k)
        {
            JObject j = Json(a);
            var p = new Kopplung
            {
                Name = Kuerzen(Text(j, "name", false), 100),
                Oeffentlich = Convert.ToBase64String(Bytes(j, "oeffentlich", 32)),
                Salz = Convert.ToBase64String(Bytes(j, "salz", 16)),
                Mac = Convert.ToBase64String(Bytes(j, "mac", 32)),
                Angelegt = Jetzt(),
            };
            if (k.Kopplungen.Count >= HoechstKopplungen)
                throw new Fehler(409, "zu_viele", "Mit diesem Konto sind schon " + HoechstKopplungen + " PCs gekoppelt.");
            p.Id = _zustand.NaechsteKopplung++;
            k.Kopplungen.Add(p);
            return Mit(new JObject { ["id"] = p.Id });
        }

        private Antwort Kopplungen(Konto k)
        {
            return Mit(new JObject
            {
                ["geraete"] = new JArray(k.Kopplungen.Select(p => new JObject
                {
                    ["id"] = p.Id,
                    ["name"] = p.Name,
                    ["erstellt_am"] = Zeit(p.Angelegt),
                    ["zuletzt_am"] = p.Zuletzt.HasValue ? (JToken)Zeit(p.Zuletzt.Value) : JValue.CreateNull(),
                })),
            });
        }

        private Antwort Entkoppeln(Konto k, long id)
        {
            if (k.Kopplungen.RemoveAll(p => p.Id == id) == 0)
                throw new Fehler(404, "nicht_gefunden", "Dieser PC ist nicht gekoppelt.");
            // Its requests go with it; asking after one then gives 404, and the PC drops its pairing.
            k.Anfragen.RemoveAll(f => f.Geraet == id);
            return Leer();
        }

        private Antwort AnfrageStellen(Anfrage a, Konto k)
        {
            JObject j = Json(a);
            JToken g = j["geraet"];
            byte[] nonce = Bytes(j, "nonce", 32);
            if (g == null || g.Type != JTokenType.Integer || !k.Kopplungen.Any(p => p.Id == (long)g))
                throw new Fehler(404, "nicht_gefunden", "Dieser PC ist nicht gekoppelt.");
            var f = new Freigabe
            {
                Id = _zustand.NaechsteAnfrage++,
                Geraet = (int)(long)g,
                Nonce = Convert.ToBase64String(nonce),
                Angelegt = Jetzt(),
                GueltigBis = Jetzt() + AnfrageFrist,
                Status = "offen",
            };
            k.Anfragen.Add(f);
            int push = k.Sitzungen.Count(s => s.Push != null);
            if (push > 0)
                Console.WriteLine("Push an " + push + " Gerät(e) von " + k.Email + " (nicht versandt): Freigabe " + f.Id);
            return Mit(new JObject { ["anfrage"] = f.Id, ["gueltig_bis"] = Zeit(f.GueltigBis), ["push"] = push });
        }

        private Antwort AnfrageStand(Konto k, long id)
        {
            Freigabe f = FreigabeSuchen(k, id);
            var o = new JObject { ["status"] = f.Status };
            if (f.Status == "beantwortet")
            {
                o["antwort"] = f.Antwort;
                // The answer is handed out once.
                f.Status = "abgeholt";
                f.Antwort = null;
            }
            return Mit(o);
        }

        private Antwort Offene(Konto k)
        {
            var liste = new JArray();
            foreach (Freigabe f in k.Anfragen)
            {
                Kopplung p = k.Kopplungen.FirstOrDefault(x => x.Id == f.Geraet);
                if (FreigabeSuchen(k, f.Id).Status != "offen" || p == null)
                    continue;
                liste.Add(new JObject
                {
                    ["anfrage"] = f.Id,
                    ["nonce"] = f.Nonce,
                    ["gueltig_bis"] = Zeit(f.GueltigBis),
                    ["erstellt_am"] = Zeit(f.Angelegt),
                    ["geraet"] = new JObject { ["id"] = p.Id, ["name"] = p.Name, ["oeffentlich"] = p.Oeffentlich, ["salz"] = p.Salz, ["mac"] = p.Mac },
                });
            }
            return Mit(new JObject { ["anfragen"] = liste });
        }

        private Antwort Antworten(Anfrage a, Konto k, long id)
        {
            JObject j = Json(a);
            Freigabe f = FreigabeSuchen(k, id);
            if (f.Status != "offen")
                throw new Fehler(409, "nicht_offen", "Diese Anfrage ist nicht mehr offen (" + f.Status + ").");
            if (j["abgelehnt"] != null && j["abgelehnt"].Type == JTokenType.Boolean && (bool)j["abgelehnt"])
            {
                f.Status = "abgelehnt";
                return Leer();
            }
            byte[] paket = Bytes(j, "antwort", -1);
            if (paket.Length < 80 || paket.Length > 512)
                throw new Fehler(400, "ungueltig", "Die Antwort hat eine unzulässige Länge.");
            f.Status = "beantwortet";
            f.Antwort = Convert.ToBase64String(paket);
            Kopplung p = k.Kopplungen.FirstOrDefault(x => x.Id == f.Geraet);
            if (p != null)
                p.Zuletzt = Jetzt();
            return Leer();
        }

        // Finds a request of this account; an open one past its deadline turns "abgelaufen" (never 404).
        private static Freigabe FreigabeSuchen(Konto k, long id)
        {
            Freigabe f = k.Anfragen.FirstOrDefault(x => x.Id == id);
            if (f == null)
                throw new Fehler(404, "nicht_gefunden", "Diese Anfrage gibt es nicht.");
            if (f.Status == "offen" && Jetzt() > f.GueltigBis)
                f.Status = "abgelaufen";
            return f;
        }

        // ---------- Operator ----------

        private Antwort Betrieb(Anfrage a)
        {
            if (!a.Lokal)
                throw new Fehler(403, "verboten", "Nur vom eigenen Rechner.");
            JObject j = Json(a);
            JToken an = j["gesperrt"];
            if (an == null || an.Type != JTokenType.Boolean)
                throw new Fehler(400, "ungueltig", "Das Feld gesperrt fehlt.");
            if (!SperreSetzen(Text(j, "email", true), (bool)an))
                throw new Fehler(404, "nicht_gefunden", "Dieses Konto gibt es nicht.");
            return Leer();
        }

        // One command line from standard input; false ends the server.
        public bool Befehl(string zeile)
        {
            string[] t = zeile.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0)
                return true;
            lock (_sperre)
            {
                switch (t[0])
                {
                    case "sperren":
                    case "freigeben":
                        if (t.Length < 2 || !SperreSetzen(t[1], t[0] == "sperren"))
                            Console.WriteLine("Kein solches Konto.");
                        break;
                    case "konten":
                        foreach (Konto k in _zustand.Konten)
                            Console.WriteLine(k.Email + (k.Bestaetigt ? "" : " (unbestätigt)") + (k.Gesperrt ? " (gesperrt)" : "")
                                + (k.TotpAktiv ? " (2FA)" : "") + " Version " + k.Version + ", " + k.Sitzungen.Count + " Sitzung(en), "
                                + k.Kopplungen.Count + " Kopplung(en)");
                        break;
                    case "beenden":
                        return false;
                    default:
                        Console.WriteLine("Befehle: sperren <email> | freigeben <email> | konten | beenden");
                        break;
                }
            }
            return true;
        }

        private bool SperreSetzen(string email, bool an)
        {
            Konto k = Suchen((email ?? string.Empty).Trim().ToLowerInvariant());
            if (k == null)
                return false;
            k.Gesperrt = an;
            Speichern();
            Console.WriteLine((an ? "Gesperrt: " : "Freigegeben: ") + k.Email);
            return true;
        }

        // ---------- Helpers ----------

        private Sitzung SitzungPruefen(Anfrage a, bool sperreZaehlt, out Konto konto)
        {
            foreach (Konto k in _zustand.Konten)
            {
                Sitzung s = a.Token == null ? null : k.Sitzungen.FirstOrDefault(x => Gleich(x.Token, a.Token));
                if (s == null)
                    continue;
                if (sperreZaehlt && k.Gesperrt)
                    throw Gesperrt();
                s.Zuletzt = Jetzt();
                konto = k;
                return s;
            }
            throw new Fehler(401, "nicht_angemeldet", "Nicht angemeldet. Bitte neu anmelden.");
        }

        private static Fehler Gesperrt()
        {
            return new Fehler(403, "gesperrt", "Dein Zugang ist vom Betreiber gesperrt.");
        }

        private static void SchluesselPruefen(Konto k, byte[] schluessel)
        {
            if (k == null || !Gleich(Pruefwert(schluessel), k.Pruefwert))
                throw new Fehler(401, "anmeldung_falsch", "E-Mail-Adresse oder Hauptpasswort stimmen nicht.");
        }

        // The authenticator code, when two-factor is on: the current 30-second step or one either side,
        // and never a step already used.
        private static void CodePruefen(Konto k, string code)
        {
            if (k.TotpAktiv)
                CodeGilt(k, code);
        }

        private static void CodeGilt(Konto k, string code)
        {
            code = (code ?? string.Empty).Trim();
            if (code.Length == 0)
                throw new Fehler(401, "totp_noetig", "Gib den Code aus deiner Authenticator-App ein.");
            var totp = new Totp(Convert.FromBase64String(k.TotpGeheim));
            DateTime epoche = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            long jetzt = (long)Math.Floor((Jetzt() - epoche).TotalSeconds) / 30;
            for (long schritt = jetzt - 1; schritt <= jetzt + 1; schritt++)
            {
                if (schritt > k.TotpSchritt && Gleich(totp.Code(epoche.AddSeconds(schritt * 30)), code))
                {
                    k.TotpSchritt = schritt;
                    return;
                }
            }
            throw new Fehler(401, "totp_falsch", "Der Code stimmt nicht.");
        }

        private void Ereignis(Konto k, bool erfolg, string grund, string name, string ip)
        {
            k.Verlauf.Add(new Ereignis
            {
                Kennung = "server-" + Hex(Zufall(8)),
                Zeitpunkt = Jetzt(),
                Art = "hauptpasswort",
                Erfolg = erfolg,
                Grund = grund,
                Geraetename = string.IsNullOrEmpty(name) ? null : name,
                Ip = ip,
                Ort = "server",
            });
        }

        private void Speichern()
        {
            if (_datei == null)
                return;
            string neu = _datei + ".neu";
            File.WriteAllText(neu, JsonConvert.SerializeObject(_zustand), new UTF8Encoding(false));
            if (File.Exists(_datei))
                File.Delete(_datei);
            File.Move(neu, _datei);
        }

        private Konto Suchen(string email)
        {
            return _zustand.Konten.FirstOrDefault(k => k.Email == email);
        }

        private static string Email(string text)
        {
            string e = (text ?? string.Empty).Trim().ToLowerInvariant();
            if (e.Length < 3 || e.Length > 254 || e.IndexOf('@') < 1 || e.IndexOf('@') == e.Length - 1)
                throw new Fehler(400, "email_ungueltig", "Die E-Mail-Adresse ist ungültig.");
            return e;
        }

        private static JObject Json(Anfrage a)
        {
            if (a.Json != null)
                return a.Json;
            try
            {
                a.Json = JObject.Parse(Encoding.UTF8.GetString(a.Koerper));
                return a.Json;
            }
            catch (JsonReaderException)
            {
                throw new Fehler(400, "ungueltig", "Die Anfrage ist kein JSON-Objekt.");
            }
        }

        private static string Text(JObject j, string name, bool noetig)
        {
            JToken t = j[name];
            if (t != null && t.Type == JTokenType.String)
                return (string)t;
            if (noetig)
                throw new Fehler(400, "ungueltig", "Das Feld " + name + " fehlt.");
            return null;
        }

        // A Base64 field of the given length (-1: any length).
        private static byte[] Bytes(JObject j, string name, int laenge)
        {
            try
            {
                byte[] b = Convert.FromBase64String(Text(j, name, true));
                if (laenge < 0 || b.Length == laenge)
                    return b;
            }
            catch (FormatException)
            {
            }
            throw new Fehler(400, "ungueltig", "Das Feld " + name + " ist ungültig.");
        }

        private static string Kuerzen(string s, int laenge)
        {
            s = (s ?? string.Empty).Trim();
            return s.Length <= laenge ? s : s.Substring(0, laenge);
        }

        private static string Pruefwert(byte[] schluessel)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(schluessel));
        }

        private static bool Gleich(string a, string b)
        {
            return a != null && b != null && Gleich(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));
        }

        // Constant-time comparison.
        private static bool Gleich(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            int d = 0;
            for (int i = 0; i < a.Length; i++)
                d |= a[i] ^ b[i];
            return d == 0;
        }

        private static byte[] Zufall(int n)
        {
            byte[] b = new byte[n];
            using (var r = RandomNumberGenerator.Create())
                r.GetBytes(b);
            return b;
        }

        private static int Zahl(int grenze)
        {
            return (int)(BitConverter.ToUInt32(Zufall(4), 0) % (uint)grenze);
        }

        private static string Hex(byte[] b)
        {
            return string.Concat(b.Select(x => x.ToString("x2", CultureInfo.InvariantCulture)));
        }

        private static DateTime Jetzt()
        {
            DateTime t = DateTime.UtcNow;
            return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second, DateTimeKind.Utc);
        }

        private static string Zeit(DateTime t)
        {
            return t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static DateTime? ZeitLesen(string text)
        {
            return text != null && DateTime.TryParseExact(text.TrimEnd('Z'), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime z) ? (DateTime?)z : null;
        }

        private static Antwort Mit(JObject j)
        {
            return new Antwort { Json = j };
        }

        private static Antwort Leer()
        {
            return new Antwort { Json = new JObject() };
        }
    }

    // ---------- State (kept in memory, or as JSON in the --daten file) ----------

    internal sealed class Zustand
    {
        public string Geheimnis;
        public int NaechsteSitzung = 1;
        public int NaechsteKopplung = 1;
        public long NaechsteAnfrage = 1;
        public List<Konto> Konten = new List<Konto>();
    }

    internal sealed class Konto
    {
        public string Email;
        public string Salz;
        public string Pruefwert;
        public bool Bestaetigt;
        public string MailCode;
        public bool Gesperrt;
        public string TotpGeheim;
        public bool TotpAktiv;
        public long TotpSchritt;
        public int Version;
        public byte[] Daten;
        public DateTime GeaendertAm;
        public string Geraet;
        public List<TresorFassung> Fassungen = new List<TresorFassung>();
        public List<Sitzung> Sitzungen = new List<Sitzung>();
        public List<Ereignis> Verlauf = new List<Ereignis>();
        public List<Kopplung> Kopplungen = new List<Kopplung>();
        public List<Freigabe> Anfragen = new List<Freigabe>();
    }

    internal sealed class TresorFassung
    {
        public int Version;
        public byte[] Daten;
        public DateTime Erstellt;
        public string Geraet;
    }

    internal sealed class Sitzung
    {
        public int Id;
        public string Token;
        public string Name;
        public DateTime Zuletzt;
        public string Push;
    }

    internal sealed class Ereignis
    {
        public string Kennung;
        public DateTime Zeitpunkt;
        public string Art;
        public bool Erfolg;
        public string Grund;
        public string Geraetename;
        public string Ip;
        public string Ort;
    }

    internal sealed class Kopplung
    {
        public int Id;
        public string Name;
        public string Oeffentlich;
        public string Salz;
        public string Mac;
        public DateTime Angelegt;
        public DateTime? Zuletzt;
    }

    internal sealed class Freigabe
    {
        public long Id;
        public int Geraet;
        public string Nonce;
        public DateTime Angelegt;
        public DateTime GueltigBis;
        public string Status;
        public string Antwort;
    }
}
