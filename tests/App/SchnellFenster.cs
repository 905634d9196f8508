using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraNo.Abgleich;
using WelraNo.App;
using WelraNo.Sicherheit;

namespace WelraNo.Tests.App
{
    /// <summary>
    /// The program for quick unlock: started (<see cref="TresorLauf"/>) hidden in the tray and locked
    /// over a fresh vault, with every file (settings, quick-unlock state, pairing, account, the Hello
    /// stand-in's keys) in a fresh folder.
    /// </summary>
    public sealed class SchnellFenster : IDisposable
    {
        internal const string Passwort = "Wolke-Tanne-Licht-7";
        /// <summary>Started as with --infobereich: hidden in the tray, locked.</summary>
        private readonly TresorLauf _lauf = new TresorLauf().Starten("--infobereich");
        internal string Ordner { get { return _lauf.Ordner; } }
        internal string Pfad { get { return _lauf.Pfad; } }
        internal HauptFenster Fenster { get { return _lauf.Fenster; } }

        private static readonly FieldInfo Kontextziel =
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Mono's WindowsFormsSynchronizationContext posts every continuation to one static control,
        /// made on the first UI thread of the process; once that thread has ended, awaits in a later
        /// window never resume. This points it at a control of the calling (new UI) thread.
        /// </summary>
        internal static void KontextHierher()
        {
            var ziel = new Control();
            ziel.CreateControl();
            Kontextziel?.SetValue(null, ziel);
        }

        /// <summary>Runs on the UI thread and waits for the result.</summary>
        internal T Auf<T>(Func<Task<T>> was)
        {
            var aufgabe = (Task<T>)Fenster.Invoke(new Func<Task<T>>(was));
            Xunit.Assert.True(aufgabe.Wait(TimeSpan.FromSeconds(90)), "Zeit überschritten");
            return aufgabe.Result;
        }

        internal T Auf<T>(Func<T> was) { return (T)Fenster.Invoke(was); }

        internal EntsperrErgebnis MitPasswort(string passwort = Passwort)
        {
            return Auf(() => Fenster.EntsperrenMitHauptpasswort(GeschuetzterWert.AusText(passwort), EntsperrWeg.Hauptpasswort));
        }

        internal void Sperren() { Auf(() => { Fenster.Sperren(); return 0; }); }

        internal static GeschuetzterWert Schluessel(string passwort = Passwort)
        {
            return GeschuetzterWert.AusBytes(WelraNo.Tests.Kern.Hilfen.Schluessel(passwort));
        }

        /// <summary>The setup dialog of the options, with the master password typed in.</summary>
        internal DialogResult Einrichten(EntsperrWeg weg, Action<Form> waehrenddessen = null)
        {
            return Auf(async () =>
            {
                using (var dialog = new SchnellentsperrenEinrichtenDialog(Schluessel(), weg))
                {
                    Privat<TextBox>(dialog, "_passwort").Text = Passwort;
                    System.Windows.Forms.Timer zeit = null;
                    if (waehrenddessen != null)
                    {
                        // Answers the dialog that the setup opens (modal) once it shows.
                        zeit = new System.Windows.Forms.Timer { Interval = 200 };
                        zeit.Tick += delegate
                        {
                            foreach (Form offen in Application.OpenForms)
                            {
                                if (offen == Fenster || offen == dialog || !offen.Visible) continue;
                                zeit.Stop();
                                waehrenddessen(offen);
                                return;
                            }
                        };
                        zeit.Start();
                    }
                    await dialog.Einrichten();
                    zeit?.Dispose();
                    return dialog.DialogResult;
                }
            });
        }

        internal string Meldung { get { return Auf(() => Privat<Label>(Fenster, "_sperrMeldung").Text); } }

        internal static T Privat<T>(object von, string feld)
        {
            return (T)von.GetType().GetField(feld, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(von);
        }

        public void Dispose() { _lauf.Dispose(); }
    }

    /// <summary>The server stand-in (out/stubs), with an account for the vault's master password.</summary>
    public sealed class SchnellServer : IDisposable
    {
        internal const string Email = "anna@example.org";
        internal readonly string Adresse;
        internal static readonly string Stubs = StubsOrdner();
        private readonly Process _prozess;
        internal volatile string _mailcode;

        public SchnellServer()
        {
            Adresse = FreieAdresse();
            _prozess = Starten("Abgleichserver.exe", "--port " + new Uri(Adresse).Port);
            var bereit = new ManualResetEventSlim();
            _prozess.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                if (e.Data.StartsWith("Abgleich-Server bereit")) bereit.Set();
                int i = e.Data.IndexOf("Bestätigungscode an ");
                if (i >= 0) _mailcode = e.Data.Substring(e.Data.LastIndexOf(' ') + 1);
            };
            _prozess.BeginOutputReadLine();
            if (!bereit.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("Server");
        }

        /// <summary>An address on 127.0.0.1 where nothing listens now.</summary>
        internal static string FreieAdresse()
        {
            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            string adresse = "http://127.0.0.1:" + ((IPEndPoint)frei.LocalEndpoint).Port + "/";
            frei.Stop();
            return adresse;
        }

        private static string StubsOrdner()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                string o = Path.Combine(d.FullName, "out", "stubs");
                if (File.Exists(Path.Combine(o, "Abgleichserver.exe"))) return o;
            }
            throw new FileNotFoundException("out/stubs");
        }

        internal static Process Starten(string programm, string argumente)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Stubs, programm) + "\" " + argumente)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            return Process.Start(start);
        }

        /// <summary>Registers, confirms and logs in; the account then belongs to the vault.</summary>
        internal async Task KontoFuer(string tresor)
        {
            byte[] salz = Anmeldeschluessel.NeuesSalz();
            byte[] schluessel;
            using (var pw = GeschuetzterWert.AusText(SchnellFenster.Passwort))
                schluessel = Anmeldeschluessel.Ableiten(pw, salz, Anmeldeschluessel.Iterationen, Anmeldeschluessel.Speicher);
            using (var v = new ServerVerbindung(Adresse))
            {
                string vorher = _mailcode;
                await v.Registrieren(Email, salz, schluessel, "probe", "1");
                await v.Bestaetigen(Email, Mailcode(vorher), schluessel);
                string token = await v.Anmelden(Email, schluessel, "Test-PC", null);
                KontoSpeicher.Speichern(new KontoDaten { Server = Adresse, Email = Email, Token = token, Salz = Convert.ToBase64String(salz), TresorPfad = tresor });
            }
        }

        /// <summary>The code the server "mailed" last, once it differs from vorher (at most 5 s).</summary>
        internal string Mailcode(string vorher)
        {
            SpinWait.SpinUntil(() => _mailcode != vorher, 5000);
            return _mailcode;
        }

        /// <summary>The phone stand-in: answers (or refuses) the open request.</summary>
        internal Process Handy(bool ablehnen)
        {
            return Starten("Handy.exe", "--server " + Adresse + " --email " + Email + " --hauptpasswort " + SchnellFenster.Passwort
                + " --warten 30" + (ablehnen ? " --ablehnen" : ""));
        }

        public void Dispose()
        {
            try { _prozess.Kill(); } catch (InvalidOperationException) { }
            _prozess.Dispose();
        }
    }
}
