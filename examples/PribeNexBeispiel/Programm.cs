/*
 * Runs every PribeNex job once, in the fixed order of the table in Main. Each step makes its own
 * input, usually files written by Datei into a per-run temp folder, calls the library and prints
 * what came back through Zeige. An exception in a step is printed and counted, not rethrown, so
 * the later steps still run, and the count becomes the exit code. The static field ordner must be
 * set before any step runs, and Main deletes the folder and everything in it at the end. The UI
 * steps open real forms and stand in for the user with a timer, reflection on protected handlers,
 * or hand-built window messages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PribeNex;
using WelraNo.Tests.PribeNex;

namespace PribeNexBeispiel
{
    /// <summary>
    /// Calls each job of the PribeNex library (J50-J68) once, the way a caller does, on input it
    /// makes itself, and prints what came back. Run under Xvfb with its own HOME (see README).
    /// </summary>
    internal static class Programm
    {
        /// <summary>
        /// Per-run folder that Datei writes into; Umzug and Papierkorb_ also build paths under it,
        /// and Main deletes it recursively at the end.
        /// </summary>
        static string ordner;

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the modal dialog and the forms the
        /// steps open.
        /// </summary>
        [STAThread]
        static int Main()
        {
            // Fixes German formatting for everything Zeige prints, independent of the machine: a
            // font size of 10.5 prints as "10,5".
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            // "N" gives 32 hex digits without hyphens, so every run gets a folder of its own.
            ordner = Path.Combine(Path.GetTempPath(), "pribenex-beispiel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            // The array fixes the run order. Steps share ordner, and Datei overwrites files of the
            // same name, such as kunden.xlsx in both Tabellen and Paket.
            var schritte = new (string, Action)[]
            {
                ("J50 Meldung", Meldungen), ("J51 QrCode", Qr), ("J52 Tabellenleser", Tabellen),
                ("J53 Textauszug", Texte), ("J54 Webseitentext", Webseite), ("J55 Textkodierung und Csv", Kodierung),
                ("J56 SmtpMail", Mail), ("J57 Datentresor", Tresor), ("J58 PaketDatei", Paket),
                ("J59 Datenbanksperre", Sperre), ("J60 Papierkorb und Pfadpruefung", Papierkorb_), ("J61 Namensumzug", Umzug),
                ("J62 Datumsfeld und Mausrad", Windowsteile), ("J63 Pixelgrafik", Pixel), ("J64 SortierbareListe", Sortieren),
                ("J65 Fundstellen", Suchen), ("J66 Seitenleiste", Leiste), ("J67 Lesehilfe", Lesen), ("J68 PortabelLizenz", Portabel),
            };
            // The number of failed steps, printed at the end and returned as the exit code, so 0
            // means every step ran.
            int fehler = 0;
            foreach (var (name, schritt) in schritte)
            {
                Console.WriteLine("== " + name);
                // Any exception type is caught here, so a step that hits an exception it did not
                // expect still lets the remaining steps run.
                try { schritt(); }
                catch (Exception ex) { fehler++; Console.WriteLine("  FEHLER: " + ex); }
            }
            // The recursive delete also removes the AltName and NeuName folders that Umzug leaves
            // behind.
            Directory.Delete(ordner, true);
            Console.WriteLine(fehler == 0 ? "Alle Schritte liefen." : fehler + " Schritte scheiterten.");
            // Two failed steps give exit code 2.
            return fehler;
        }

        /// <summary>
        /// Two-space indent under the step's "==" heading; wert is turned into text under the de-DE
        /// culture set in Main.
        /// </summary>
        static void Zeige(string was, object wert) { Console.WriteLine("  " + was + ": " + wert); }

        /// <summary>
        /// Returns the full path. A second call with the same name replaces the earlier file;
        /// Kodierung relies on this by rewriting text.txt for each encoding.
        /// </summary>
        static string Datei(string name, byte[] inhalt)
        {
            string pfad = Path.Combine(ordner, name);
            File.WriteAllBytes(pfad, inhalt);
            return pfad;
        }

        /// <summary>
        /// Depth-first walk in which each control is followed by all its descendants, so buttons
        /// nested inside panels are found too.
        /// </summary>
        static IEnumerable<Control> Alle(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Alle(k))); }

        static void Meldungen()
        {
            // The example plays the user: a timer finds the open message and clicks one of its buttons.
            var klicker = new System.Windows.Forms.Timer { Interval = 300 };
            // Meldung.Zeige blocks in its own message loop, and that loop is what lets this timer
            // tick. Until the dialog is open, the tick just returns.
            klicker.Tick += (s, e) =>
            {
                Meldung offen = Application.OpenForms.OfType<Meldung>().FirstOrDefault();
                if (offen == null) return;
                // Stopped before the click so a later tick cannot find the closing dialog again
                // and click a second time.
                klicker.Stop();
                List<Button> knoepfe = Alle(offen).OfType<Button>().ToList();
                Zeige("Fenster", "„" + offen.Text + "“ mit " + string.Join(", ", knoepfe.Select(k => k.Text)) + ", Vorgabe " + ((Button)offen.AcceptButton).Text);
                // Clicking Verwerfen makes the expected answer DialogResult.No, which is printed
                // after Zeige returns.
                knoepfe.First(k => k.Text == "Verwerfen").PerformClick();
            };
            klicker.Start();
            DialogResult antwort = Meldung.Zeige(null, "Die Änderungen am Eintrag „Bank“ sind nicht gespeichert.\n\nHINWEIS: Verworfenes lässt sich nicht zurückholen.",
                "Änderungen speichern?", Meldungsart.Frage, new[]
                {
                    new Meldungsknopf("Speichern", DialogResult.Yes, "checkmark"),
                    new Meldungsknopf("Verwerfen", DialogResult.No, "delete"),
                    new Meldungsknopf("Abbrechen", DialogResult.Cancel)
                });
            // Disposed only after the modal call has returned, because its ticks are what close
            // the dialog.
            klicker.Dispose();
            Zeige("Antwort", antwort);
        }

        static void Qr()
        {
            string text = "otpauth://totp/WelraNo:anna@example.org?secret=JBFHX9CSUMMI2IFV";
            bool[,] matrix = QrCode.Matrix(text);
            using (Bitmap bild = QrCode.Bild(text, 4))
                Zeige("Matrix / Bild", matrix.GetLength(0) + " × " + matrix.GetLength(1) + " Module, " + bild.Width + " × " + bild.Height + " Pixel");
            // Prints only the first seven module rows, one character per module: '#' for a set
            // module, '.' for a clear one.
            for (int z = 0; z < 7; z++)
                Console.WriteLine("    " + new string(Enumerable.Range(0, matrix.GetLength(1)).Select(s => matrix[z, s] ? '#' : '.').ToArray()));
            // This input is expected to raise ArgumentException. Only the first line of the
            // message is printed, since such messages can carry the parameter name on a further
            // line.
            try { QrCode.Matrix(new string('ä', 107)); }
            catch (ArgumentException ex) { Zeige("107 × ä", ex.Message.Split('\n')[0]); }
        }

        /// <summary>
        /// Cells are joined with " | " and rows with " / ": the rows [a, b] and [c] give "a | b /
        /// c".
        /// </summary>
        static string Tabelle(List<List<string>> zeilen) { return string.Join(" / ", zeilen.Select(z => string.Join(" | ", z))); }

        static void Tabellen()
        {
            // The bytes are Windows-1252 and the meta tag declares that, so the reader has to
            // honour the declared charset. The table also holds a colspan, the entity &amp; and a
            // nested <b>.
            string html = Datei("konten.html", Encoding.GetEncoding(1252).GetBytes(
                "<html><head><meta charset=\"windows-1252\"></head><body><table><tr><th>Konto</th><th colspan=\"2\">Stand</th></tr>"
                + "<tr><td>Giro &amp; <b>Spar</b></td><td>1.234,50</td><td>€</td></tr></table></body></html>"));
            // Art reports which kind the reader detected for each file, shown next to its name.
            foreach (string pfad in new[] { Datei("kunden.xlsx", Musterdateien.Xlsx()), Datei("kunden.xls", Musterdateien.Xls()), html })
                Zeige(Path.GetFileName(pfad) + " (" + Tabellenleser.Art(pfad) + ")", Tabelle(Tabellenleser.Lies(pfad)));
        }

        static void Texte()
        {
            string docx = Datei("brief.docx", Musterdateien.Docx());
            string text = Textauszug.Lies(docx);
            // Line breaks are shown as ⏎ so each result stays on one console line; the same is
            // done throughout.
            Zeige("brief.docx", text.Replace("\n", "⏎"));
            Zeige("Sprache", Textauszug.Sprache(text) + " (" + Textauszug.SpracheName(Textauszug.Sprache(text)) + ")");
            foreach (Sprachanteil teil in Textauszug.NachSprache(text))
                Zeige("  Anteil " + teil.Sprache, Textauszug.Kurz(teil.Text, 40));
            string doc = Datei("brief.doc", Musterdateien.Word97("Sehr geehrte Frau Müller,\r\u0013 SEITE \u00141\u0015 Seite\r", "Zahlbar in € — danke.\r"));
            Zeige("brief.doc (Word 97)", Textauszug.Lies(doc).Replace("\n", "⏎"));
            // The schalter argument makes Musterdateien write a file this step treats as
            // encrypted. Lies gives its reason in grund, which is printed instead of the text.
            Word97Leser.Lies(Datei("geheim.doc", Musterdateien.Word97("x", "y", schalter: 0x0300)), out string grund);
            Zeige("verschlüsselte .doc", grund);
            Zeige("kunden.xls über Textauszug", Textauszug.Lies(Datei("k.xls", Musterdateien.Xls())).Replace("\n", "⏎"));
            // An unknown extension is expected to raise NotSupportedException, whose message is
            // printed.
            try { Textauszug.Lies(Datei("bild.xyz", new byte[] { 1, 2, 3 })); }
            catch (NotSupportedException ex) { Zeige("bild.xyz", ex.Message); }
        }

        static void Webseite()
        {
            // A small web server on 127.0.0.1, run by the example itself.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // A background thread, so it cannot keep the process alive. It serves one request at a
            // time until the listener stops.
            var faden = new Thread(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext k;
                    // GetContext throws once server.Stop is called in the finally block below,
                    // which ends the thread.
                    try { k = server.GetContext(); } catch (Exception) { return; }
                    byte[] antwort = new byte[0];
                    // /konto answers with a redirect to a login page so the step can show how Lies
                    // reports a page that sends it to a login. /anmelden serves a password form,
                    // and every other path serves the tariff page with a script, a nav bar and a
                    // table.
                    if (k.Request.Url.AbsolutePath == "/konto") { k.Response.StatusCode = 302; k.Response.RedirectLocation = "/anmelden?next=%2Fkonto"; }
                    else
                    {
                        k.Response.ContentType = "text/html; charset=utf-8";
                        antwort = Encoding.UTF8.GetBytes(k.Request.Url.AbsolutePath == "/anmelden" ? "<html><body><form>Passwort</form></body></html>"
                            : "<html><head><title>Preise &amp; Tarife</title><script>var x = 1;</script></head><body><nav>Start | Hilfe</nav>"
                              + "<h1>Tarife</h1><p>Alle Preise in Euro.</p><table><tr><td>Basis</td><td>3,99</td></tr><tr><td>Familie</td><td>6,99</td></tr></table></body></html>");
                    }
                    // For the redirect, antwort stays empty, so only the status and the Location
                    // header are sent.
                    k.Response.OutputStream.Write(antwort, 0, antwort.Length);
                    k.Response.Close();
                }
            }) { IsBackground = true };
            faden.Start();
            try
            {
                string adresse = "http://127.0.0.1:" + port + "/";
                // Kann is asked about an http address and an ftp address, to show which schemes it
                // accepts.
                Zeige("Kann", Webseitentext.Kann(adresse + "tarife") + ", ftp: " + Webseitentext.Kann("ftp://127.0.0.1/"));
                // Lies may return null and put the reason in grund; null is printed as the word
                // "null".
                Zeige("/tarife", (Webseitentext.Lies(adresse + "tarife", CancellationToken.None, out string grund) ?? "null").Replace("\n", "⏎"));
                string text = Webseitentext.Lies(adresse + "konto", CancellationToken.None, out grund);
                Zeige("/konto", (text ?? "null") + " – " + grund);
            }
            finally { server.Stop(); }
        }

        static void Kodierung()
        {
            // The umlauts, ß, the en dash and € encode differently in each of the three forms: €
            // is one byte in Windows-1252 and three bytes in UTF-8.
            string text = "Grüße aus Köln – 5 €";
            // Only the first form carries a byte order mark, so Erkenne has to recognise the other
            // two from their bytes alone.
            var fassungen = new (string, byte[])[]
            {
                ("UTF-8 mit Marke", Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray()),
                ("UTF-16 LE ohne Marke", Encoding.Unicode.GetBytes(text)),
                ("Windows-1252", Encoding.GetEncoding(1252).GetBytes(text)),
            };
            // Each form is written to the same text.txt, replacing the previous one, and read back
            // through LiesDatei.
            foreach (var (name, bytes) in fassungen)
                Zeige(name, Textkodierung.Erkenne(bytes).WebName + " → " + Textkodierung.LiesDatei(Datei("text.txt", bytes)));
            // Semicolon-separated. The text holds a quoted field containing ';', doubled quotes, a
            // line break inside quotes, an empty line and a trailing empty field.
            string csv = "Titel;Benutzer;Notiz\r\n\"Bank; privat\";anna;\"sagt \"\"hallo\"\"\nzweite Zeile\"\r\n\r\nMail;bob;\r\n";
            foreach (List<string> zeile in Csv.ZerlegeText(csv))
                Zeige("CSV-Zeile", string.Join(" | ", zeile.Select(f => "[" + f.Replace("\n", "⏎") + "]")));
        }

        static void Mail()
        {
            // mconfig.bin beside the program, written the way SmtpMail reads it, with its own encryption.
            using (var server = new MiniSmtp())
            {
                // SmtpKonfig writes the configuration file pointing at this local server and
                // returns its path; the finally block deletes it.
                string konfig = Musterdateien.SmtpKonfig(server.Port, "Geheim-123");
                try
                {
                    bool geladen = SmtpMail.VersucheLadenDerSmtpKonfiguration(out SmtpMail mail, out string info);
                    Zeige("Konfiguration", geladen + " – " + info.Replace("\n", " "));
                    bool gesendet = mail.Send("versand@example.org", "anna@example.org", "Ihr Bericht", "Der Bericht liegt bei.", out string fehler);
                    // Waits up to five seconds for the server to finish the session before its
                    // recorded sender, recipients and data are read.
                    server.Lauf.Wait(5000);
                    Zeige("Gesendet", gesendet + (fehler.Length > 0 ? " – " + fehler : ""));
                    // Of the message data received, only the first line starting with "Subject:"
                    // is shown.
                    Zeige("Server", "Anmeldung " + server.Anmeldung + ", von " + server.Absender + " an " + string.Join(", ", server.Empfaenger)
                        + ", Betreff " + server.Daten.Split('\n').FirstOrDefault(z => z.StartsWith("Subject:")));
                }
                finally { File.Delete(konfig); }
            }
        }

        static void Tresor()
        {
            // A fresh random 32-byte data key for each run.
            byte[] datenschluessel = new byte[32];
            using (var zufall = RandomNumberGenerator.Create()) zufall.GetBytes(datenschluessel);
            byte[] tresor = Datentresor.Verschluesseln(Encoding.UTF8.GetBytes("Kontonummer 1234"), datenschluessel, "Kennwort 1");
            // IstTresor, BrauchtKennwort and GehoertZu are read from the encrypted bytes alone,
            // without decrypting them.
            Zeige("Verschlüsselt", tresor.Length + " Byte, IstTresor " + Datentresor.IstTresor(tresor) + ", BrauchtKennwort " + Datentresor.BrauchtKennwort(tresor)
                + ", GehoertZu " + Datentresor.GehoertZu(tresor, datenschluessel));
            Zeige("Entschlüsselt", Encoding.UTF8.GetString(Datentresor.Entschluesseln(tresor, datenschluessel, "Kennwort 1")));
            // A wrong password, and then a key other than the one used to encrypt, are each
            // expected to raise their own exception type. Any other type escapes to Main and
            // counts as a failed step.
            try { Datentresor.Entschluesseln(tresor, datenschluessel, "Kennwort 2"); }
            catch (FalschesKennwortException ex) { Zeige("Falsches Kennwort", ex.Message); }
            try { Datentresor.Entschluesseln(tresor, new byte[32], "Kennwort 1"); }
            catch (FremderSchluesselException ex) { Zeige("Fremder Schlüssel", ex.Message); }
        }

        static void Paket()
        {
            // The library holds only the file descriptions; no packer that writes or reads a package is part of it.
            PaketDatei ausDaten = PaketDatei.AusDaten("liesmich.txt", Encoding.UTF8.GetBytes("Hallo"));
            // The source is a real file under ordner. AusDatei keeps its path in Quelle, while
            // AusDaten keeps the bytes in Daten.
            PaketDatei ausDatei = PaketDatei.AusDatei("daten/kunden.xlsx", Datei("kunden.xlsx", Musterdateien.Xlsx()));
            Zeige("AusDaten", ausDaten.Eintrag + ", " + ausDaten.Daten.Length + " Byte");
            Zeige("AusDatei", ausDatei.Eintrag + " ← " + Path.GetFileName(ausDatei.Quelle));
            // A blank source path is expected to raise ArgumentException.
            try { PaketDatei.AusDatei("leer", " "); }
            catch (ArgumentException ex) { Zeige("Ohne Quelle", ex.Message.Split('\n')[0]); }
        }

        static void Sperre()
        {
            // A 256-character lock name is expected to be rejected with ArgumentException;
            // TimeSpan.Zero means no waiting is asked for.
            try { Datenbanksperre.Versuche("Server=127.0.0.1", new string('x', 256), TimeSpan.Zero); }
            catch (ArgumentException ex) { Zeige("Name zu lang", ex.Message.Split('\n')[0]); }
            // Needs SQL Server; here nothing listens on the port, so the connection error reaches the caller.
            try { Datenbanksperre.Versuche("Server=127.0.0.1,1;Connect Timeout=2;User ID=a;Password=b", "Abgleich", TimeSpan.FromSeconds(1)); }
            catch (Exception ex) { Zeige("Ohne SQL Server", ex.GetType().Name); }
        }

        static void Papierkorb_()
        {
            // A file that does not exist gives the result together with its reason in grund.
            Zeige("Moeglich (fehlt)", Papierkorb.Moeglich(Path.Combine(ordner, "fehlt.txt"), out string grund) + " – " + grund);
            // The two 120-character folders make the path 248 characters longer than ordner itself
            // (1 + 120 + 1 + 120 + 1 + 5).
            string lang = Path.Combine(ordner, new string('a', 120), new string('b', 120), "c.txt");
            Zeige("ZuLang", Pfadpruefung.ZuLang(lang) + " – " + Pfadpruefung.ZuLangText(lang));
            Zeige("Fehlertext 0x20", Papierkorb.Fehlertext(0x20));
            // The check on an existing file needs native Windows calls. Elsewhere the missing
            // entry point or library is caught and reported instead of counting as a failure.
            try { Zeige("Moeglich (da)", Papierkorb.Moeglich(Datei("da.txt", new byte[1]), out grund) + " – " + grund); }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException) { Zeige("Moeglich (da)", "nur unter Windows (" + ex.GetType().Name + ")"); }
        }

        static void Umzug()
        {
            var protokoll = new List<string>();
            string alt = Path.Combine(ordner, "AltName"), neu = Path.Combine(ordner, "NeuName");
            Directory.CreateDirectory(Path.Combine(alt, "Sicherungen"));
            File.WriteAllText(Path.Combine(alt, "Sicherungen", "a.kdbx"), "x");
            File.WriteAllText(Path.Combine(ordner, "alt.ini"), "y");
            // Ordner is called twice to show what it returns once the move has already happened.
            // The final check confirms that the nested Sicherungen file arrived under the new
            // name.
            Zeige("Ordner", Namensumzug.Ordner(alt, neu, protokoll.Add) + ", nochmals " + Namensumzug.Ordner(alt, neu, protokoll.Add)
                + ", kopiert " + File.Exists(Path.Combine(neu, "Sicherungen", "a.kdbx")));
            Zeige("Datei", Namensumzug.Datei(Path.Combine(ordner, "alt.ini"), Path.Combine(ordner, "neu.ini"), protokoll.Add));
            // basis is a test key under HKCU; lauf is the per-user Run key. The finally block
            // removes the basis tree and the NeuName value again.
            const string basis = @"Software\PribeNexBeispiel", lauf = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // A DWORD value in a subkey, so the copy to the new key has to carry subkeys and value
            // kinds.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(basis + @"\Alt\Fenster")) k.SetValue("Breite", 800, RegistryValueKind.DWord);
            // The old autostart value is a quoted exe followed by an argument; Autostart gets the
            // new exe path and the new name.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(lauf)) k.SetValue("AltName", "\"alt.exe\" --infobereich");
            try
            {
                bool registry = Namensumzug.Registry(basis + @"\Alt", basis + @"\Neu", protokoll.Add);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(basis + @"\Neu\Fenster"))
                    Zeige("Registry", registry + ", Breite " + k?.GetValue("Breite"));
                bool autostart = Namensumzug.Autostart("AltName", "NeuName", @"C:\Programme\Neu\neu.exe", protokoll.Add);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(lauf))
                    Zeige("Autostart", autostart + ", NeuName = " + k.GetValue("NeuName") + ", AltName = " + (k.GetValue("AltName") ?? "weg"));
            }
            finally
            {
                // With false, neither call throws when the key or value is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(basis, false);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(lauf)) k.DeleteValue("NeuName", false);
            }
            // The folder path is replaced by … so the log lines stay short.
            protokoll.ForEach(z => Zeige("Protokoll", z.Replace(ordner, "…")));
        }

        static void Windowsteile()
        {
            using (var form = new Form())
            {
                // A scrolling panel holding a drop-down list is the case Mausrad.Umleiten is tried
                // against.
                var bereich = new Panel { AutoScroll = true, Dock = DockStyle.Fill };
                var auswahl = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                var datum = new DateTimePicker();
                bereich.Controls.Add(auswahl);
                bereich.Controls.Add(datum);
                form.Controls.Add(bereich);
                // In the light scheme the date field keeps its Windows look; the dark painting needs Windows calls.
                Datumsfeld.AlleAnhaengen(form);
                Zeige("Datumsfeld", "angehängt (hell)");
                form.Show();
                // 0x20A is WM_MOUSEWHEEL. The high word of wParam carries the wheel delta, 120,
                // which is one notch.
                Message rad = Message.Create(auswahl.Handle, 0x20A, (IntPtr)(120 << 16), IntPtr.Zero);
                Zeige("Mausrad über Auswahlliste umgeleitet", Mausrad.Umleiten(ref rad) + " (das Rollen selbst braucht Windows)");
                // 0x100 is WM_KEYDOWN, a message that is not a wheel message, for comparison.
                Message taste = Message.Create(auswahl.Handle, 0x100, IntPtr.Zero, IntPtr.Zero);
                Zeige("andere Nachricht umgeleitet", Mausrad.Umleiten(ref taste));
            }
        }

        /// <summary>
        /// Red channel = (x·y) mod farben × 40, so the 8×8 image has at most farben shades. With 3
        /// the shades are 0, 40 and 80; farben must stay at or below 7 so the largest value, 6 × 40
        /// = 240, stays within 0–255.
        /// </summary>
        static Bitmap Marke(int farben)
        {
            var bild = new Bitmap(8, 8);
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    bild.SetPixel(x, y, Color.FromArgb(255, (x * y) % farben * 40, 0, 0));
            return bild;
        }

        static void Pixel()
        {
            using (Bitmap marke = Marke(3))
            using (Bitmap foto = Marke(7))
            using (var form = new Form { ClientSize = new Size(160, 160) })
            using (var feld = new Pixelbildfeld { Image = marke, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill })
            {
                // The same pattern with 3 and with 7 shades, to compare what Ist says about each.
                Zeige("Ist (3 Farben / 7 Farben)", Pixelgrafik.Ist(marke) + " / " + Pixelgrafik.Ist(foto));
                form.Controls.Add(feld);
                form.Show();
                // Refresh and DoEvents make sure the control has painted before ZuletztPixelgenau
                // is read.
                feld.Refresh();
                Application.DoEvents();
                Zeige("Pixelbildfeld gezoomt, pixelgenau", feld.ZuletztPixelgenau);
            }
        }

        /// <summary>
        /// Betrag is a string, so sorting by it has to interpret German-formatted text.
        /// </summary>
        sealed class Posten
        {
            public string Name { get; set; }
            public string Betrag { get; set; }
        }

        static void Sortieren()
        {
            // The amounts mix a thousands point, a decimal comma, a minus sign, €, a bare decimal
            // and an empty value.
            var liste = new SortierbareListe<Posten>(new[]
            {
                new Posten { Name = "Miete", Betrag = "-1.200,00 €" }, new Posten { Name = "Gehalt", Betrag = "2.500,00 €" },
                new Posten { Name = "Zinsen", Betrag = "3,5" }, new Posten { Name = "offen", Betrag = "" }, new Posten { Name = "Strom", Betrag = "-85" },
            });
            // The column is given by property name.
            liste.Sortieren("Betrag", ListSortDirection.Ascending);
            Zeige("nach Betrag", string.Join(", ", liste.Select(p => p.Name + " " + p.Betrag)));
            ((IBindingList)liste).RemoveSort();
            // RemoveSort is reached through IBindingList; the names show the order after sorting
            // is removed.
            Zeige("ohne Sortierung", string.Join(", ", liste.Select(p => p.Name)));
        }

        static void Suchen()
        {
            string text = "Eine rote Rose, noch eine rote Tulpe und Rosen im Garten.";
            // The quotes make the search a phrase search. Each pair holds a start index as Key and
            // a length as Value, which is how Substring uses it.
            List<KeyValuePair<int, int>> stellen = Fundstellen.Finde(text, "\"rote Rose\"");
            Zeige("Finde", string.Join(", ", stellen.Select(s => "„" + text.Substring(s.Key, s.Value) + "“@" + s.Key)));
            using (var form = new Form())
            using (var feld = new RichTextBox { Text = text })
            using (var leiste = new Fundstellenleiste())
            {
                form.Controls.Add(feld);
                form.Controls.Add(leiste);
                leiste.Setzen(feld, stellen, true);
                // Springe(1) moves to the next hit and -1 moves back; the counter text and the
                // selection show where the bar stands.
                leiste.Springe(1);
                Zeige("Leiste nach Weiter", leiste.Zaehler.Text + ", markiert „" + feld.SelectedText + "“ bei " + feld.SelectionStart);
                leiste.Springe(-1); leiste.Springe(-1);
                Zeige("zweimal Zurück", leiste.Zaehler.Text);
            }
        }

        static void Leiste()
        {
            string geklickt = null;
            using (var form = new Form { ClientSize = new Size(400, 400) })
            using (var leiste = new Seitenleiste())
            {
                leiste.Gruppe("Tresor");
                // Each entry gets an icon name, a label, an optional tooltip and a click action
                // that records its label in geklickt.
                Seiteneintrag alle = leiste.Eintrag("key", "Alle Einträge", "Zeigt alle Einträge.", () => geklickt = "Alle Einträge");
                leiste.Eintrag("star", "Favoriten", null, () => geklickt = "Favoriten");
                Seiteneintrag konto = leiste.Eintrag("person", "Konto", null, () => geklickt = "Konto");
                // A locked entry with a reason, to show that clicking it does not run its action.
                konto.Gesperrt = true;
                konto.Sperrgrund = "Erst nach der Anmeldung.";
                leiste.Aktiv = alle;
                form.Controls.Add(leiste);
                form.Show();
                Zeige("Einträge", leiste.Eintraege.Count + ", nötige Höhe " + leiste.NoetigeHoehe + ", Breite " + leiste.Width);
                // Subscribed only after Show, so only the toggle click below is reported.
                leiste.EingeklapptGeaendert += (s, e) => Zeige("Umschalter geklickt, eingeklappt", leiste.Eingeklappt + ", Breite " + leiste.Width);
                // The example plays the user: clicks on rows (header 56, group 34, entries 40 pixels high at 100 %) and keys.
                Klick(leiste, 150);
                Zeige("Klick auf Zeile 2", geklickt);
                Klick(leiste, 190);
                Zeige("Klick auf das gesperrte Konto", geklickt + " (bleibt), Tipp: " + leiste.HinweisFuer(konto).Replace("\n", "⏎"));
                foreach (Keys taste in new[] { Keys.Home, Keys.Down, Keys.Return })
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(leiste, new object[] { new KeyEventArgs(taste) });
                Zeige("Pos1, Pfeil ab, Enter", geklickt);
                Klick(leiste, 30);
            }
        }

        static void Klick(Control feld, int y)
        {
            // Calls the protected OnMouseClick through reflection with a left click at x = 60, so
            // no real mouse is needed.
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(feld, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 60, y, 0) });
        }

        static void Lesen()
        {
            // A 10-point base font that Lesehilfe scales.
            using (var form = new Form { Font = new Font("DejaVu Sans", 10f) })
            {
                // The form is registered so the zoom changes below resize its font.
                LesehilfeFenster.Anmelden(form);
                Lesehilfe.Setze(118);
                Zeige("Setze(118)", Lesehilfe.Prozent + " %, Schrift " + form.Font.Size + " pt");
                Lesehilfe.VerarbeiteTaste(Keys.Control | Keys.Oemplus);
                // Mass converts a 20-pixel measure at the current zoom.
                Zeige("Strg+Plus", Lesehilfe.Prozent + " %, Schrift " + form.Font.Size + " pt, Maß 20 → " + LesehilfeFenster.Mass(form, 20));
                // Ctrl+0 is sent after Ctrl+Plus, and the printed percent and font size show its
                // effect.
                Lesehilfe.VerarbeiteTaste(Keys.Control | Keys.D0);
                Zeige("Strg+0", Lesehilfe.Prozent + " %, Schrift " + form.Font.Size + " pt");
            }
        }

        static void Portabel()
        {
            Zeige("Anfragecode", PortabelLizenz.Anfragecode() + " (Kennung " + PortabelLizenz.Kennung + ")");
            // No license file exists in this run, so this shows what Pruefe returns in that case.
            Zeige("Pruefe ohne Datei", PortabelLizenz.Pruefe("PribeNexBeispiel", out PortabelLizenzDaten daten));
            // A made-up code with a signature of the right length: the check fails closed (ECDsa is missing in Mono, and the signature is wrong anyway).
            string code = "eyJ2IjoxLCJwIjoiUHJpYmVOZXhCZWlzcGllbCJ9." + Convert.ToBase64String(new byte[64]).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The code is two base64url parts joined by '.'. The second is a 64-byte signature
            // made URL-safe ('+' to '-', '/' to '_', padding removed), so PruefeCode reaches its
            // signature check.
            Zeige("PruefeCode (erfunden)", PortabelLizenz.PruefeCode(code, "PribeNexBeispiel", out daten));
        }
    }
}
