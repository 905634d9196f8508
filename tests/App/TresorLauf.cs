using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using PribeNex;
using WelraNo.App;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Xunit;

namespace WelraNo.Tests.App
{
    /// <summary>
    /// The program from its start behind the licence check (Program.Starten) on its own UI thread,
    /// every file in a fresh folder; plays the user on the windows it opens and reads the messages
    /// it shows.
    /// </summary>
    public sealed class TresorLauf : IDisposable
    {
        internal const string Passwort = SchnellFenster.Passwort;
        internal readonly string Ordner = Path.Combine(Path.GetTempPath(), "welrano-tresor-" + Guid.NewGuid().ToString("N"));
        internal readonly string Pfad;
        internal readonly List<string> Meldungen = new List<string>();
        private readonly Form[] _vorher = Application.OpenForms.Cast<Form>().ToArray();
        /// <summary>The 24 words of the vault's emergency sheet.</summary>
        internal readonly string[] Woerter;
        internal int Ergebnis = -1;

        /// <param name="tresor">A vault at <see cref="Pfad"/> set in the settings, as after the wizard.</param>
        /// <param name="fuellen">What the vault holds before the start.</param>
        public TresorLauf(bool tresor = true, Action<Tresor> fuellen = null)
        {
            // Mono reads these for ApplicationData and LocalApplicationData on every call; the paths
            // the program keeps may have been taken before.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Ordner, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Ordner, "daten"));
            GeraeteEinstellungen.Pfad = Path.Combine(Ordner, "daten", "geraet.json");
            Schnellentsperren.Ordner = Path.Combine(Ordner, "daten");
            HandyFreigabe.Pfad = Path.Combine(Ordner, "daten", "freigabe.dat");
            KontoSpeicher.Pfad = Path.Combine(Ordner, "config", "konto.dat");
            AnmeldeverlaufSpeicher.Pfad = Path.Combine(Ordner, "daten", "verlauf.dat");
            Protokoll.Ordner = Path.Combine(Ordner, "protokoll");
            HauptFenster.KanalName = "WelraNo.Test." + Guid.NewGuid().ToString("N");
            Oberflaeche.Einstellungen = Einstellungen.Laden();
            Meldung.Textfilter = t => { lock (Meldungen) Meldungen.Add(t); return t; };
            // As in a new process: no licence options of an earlier start in this one.
            typeof(Lizenzstart).GetField("startoptionen", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Pfad = Path.Combine(Ordner, "t.kdbx");
            if (!tresor) return;
            Directory.CreateDirectory(Ordner);
            using (var pw = GeschuetzterWert.AusText(Passwort))
            {
                var neu = TresorVerwaltung.Anlegen(Pfad, "Privat", pw, WelraNo.Tests.Kern.Hilfen.Kdf());
                Woerter = neu.Woerter;
                if (fuellen != null)
                {
                    fuellen(neu.Tresor);
                    TresorDatei.Speichern(Pfad, neu.Tresor, neu.Schluessel);
                }
                neu.Tresor.Dispose();
            }
            Oberflaeche.Einstellungen.TresorPfad = Pfad;
        }

        internal HauptFenster Fenster { get { return Program.Fenster; } }

        private readonly ManualResetEventSlim _beendet = new ManualResetEventSlim();
        private bool _gestartet;

        /// <summary>Program.Starten on a new UI thread; with a vault, waits for the main window.</summary>
        internal TresorLauf Starten(params string[] args)
        {
            _gestartet = true;
            var faden = new Thread(() =>
            {
                try
                {
                    _faden = Thread.CurrentThread;
                    _pforte = new Control();
                    _pforte.CreateControl();
                    SchnellFenster.KontextHierher();
                    SynchronizationContext.SetSynchronizationContext(_kontext = new WindowsFormsSynchronizationContext());
                    Ergebnis = Program.Starten(args);
                }
                finally { _beendet.Set(); }
            }) { IsBackground = true };
            faden.SetApartmentState(ApartmentState.STA);
            using (ExecutionContext.SuppressFlow()) faden.Start();
            if (Oberflaeche.Einstellungen.TresorPfad != null) FensterDa();
            return this;
        }

        /// <summary>Waits until the main window is shown (or hidden in the tray, when started so).</summary>
        internal void FensterDa()
        {
            Warten(() =>
            {
                HauptFenster f = Fenster;
                return f != null && f.IsHandleCreated && (f.Visible || f.VerborgenGestartet);
            });
        }

        /// <summary>Starts and unlocks with the master password through the lock screen.</summary>
        internal TresorLauf Entsperrt(string passwort = Passwort)
        {
            Starten();
            Entsperren(passwort);
            return this;
        }

        /// <summary>Unlocks through the lock screen; waits until the opened vault stands (its list, menus and bar).</summary>
        internal void Entsperren(string passwort = Passwort)
        {
            var offen = new ManualResetEventSlim();
            Auf(() =>
            {
                Fenster.ZustandGeaendert += (s, e) => offen.Set();
                Feld<TextBox>("_passwortFeld").Text = passwort;
                Feld<Button>("_entsperren").PerformClick();
            });
            Assert.True(offen.Wait(30000) && !Auf(() => Fenster.IstGesperrt));
        }

        /// <summary>Ends the program as Datei → Beenden does; waits until its window is gone.</summary>
        internal void Beenden()
        {
            HauptFenster h = Fenster;
            Auf(() => h.Beenden());
            Warten(() => Program.Fenster == null);
        }

        /// <summary>Waits until the program has ended.</summary>
        internal void Beendet()
        {
            Assert.True(_beendet.Wait(30000));
        }

        internal string Status { get { return Auf(() => Feld<ToolStripStatusLabel>("_status").Text); } }

        internal T Feld<T>(string name) { return SchnellFenster.Privat<T>(Fenster, name); }

        internal T Auf<T>(Func<T> was) { return Auf(Fenster, was); }

        internal void Auf(Action was) { Auf(Fenster, () => { was(); return 0; }); }

        /// <summary>
        /// Runs on the control's UI thread once its message loop is idle, as a user's input would:
        /// Mono also runs invoked calls while it waits inside showing or laying out a window, and
        /// a click there trips its text boxes and links.
        /// </summary>
        internal static T Auf<T>(Control auf, Func<T> was)
        {
            // Mono's InvokeRequired is not to be trusted here: it can say false on the test thread.
            if (Thread.CurrentThread == _faden) return was();
            T ergebnis = default(T);
            Exception fehler = null;
            var fertig = new ManualResetEventSlim();
            Los(auf, () =>
            {
                try { ergebnis = was(); }
                catch (Exception e) { fehler = e; }
                finally { fertig.Set(); }
            });
            Assert.True(fertig.Wait(60000), "UI-Faden antwortet nicht");
            if (fehler != null) ExceptionDispatchInfo.Capture(fehler).Throw();
            return ergebnis;
        }

        /// <summary>Starts a click that opens a modal window, without waiting for it.</summary>
        internal void Los(Action was) { Los(Fenster, was); }

        /// <summary>
        /// Runs the action at the next idle moment of the control's UI thread, without waiting.
        /// Mono hands an invoked call the caller's synchronization context, so the UI thread's own
        /// is set for it; the program's awaits would otherwise come back on the thread pool.
        /// </summary>
        internal static void Los(Control auf, Action was)
        {
            SynchronizationContext vorher = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(_kontext);
            try
            {
                auf.BeginInvoke(new Action(() =>
                {
                    EventHandler leer = null;
                    leer = delegate
                    {
                        Application.Idle -= leer;
                        was();
                    };
                    Application.Idle += leer;
                }));
            }
            finally { SynchronizationContext.SetSynchronizationContext(vorher); }
        }

        private static SynchronizationContext _kontext;
        private static Thread _faden;
        private static Control _pforte;

        /// <summary>Clicks the link that starts with the text.</summary>
        internal static void Verweis(Control in_, string text)
        {
            LinkLabel verweis = Alle(in_).OfType<LinkLabel>().First(v => v.Text.StartsWith(text));
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(verweis, new object[] { new LinkLabelLinkClickedEventArgs(null) });
        }

        /// <summary>Clicks the menu item under the given path of texts once it is enabled.</summary>
        internal void Menue(params string[] pfad)
        {
            Bis(() => Punkt(pfad, false)?.Enabled != false);
            Los(() =>
            {
                ToolStripMenuItem punkt = Punkt(pfad, true);
                punkt.Owner.Hide();
                punkt.PerformClick();
            });
        }

        /// <summary>The item under the path; null while it stands in a submenu that fills itself on opening.</summary>
        private ToolStripMenuItem Punkt(string[] pfad, bool zeigen)
        {
            ToolStripItemCollection punkte = Fenster.MainMenuStrip.Items;
            ToolStripMenuItem punkt = null;
            foreach (string text in pfad)
            {
                punkt = punkte.OfType<ToolStripMenuItem>().FirstOrDefault(p => p.Text.Replace("&", "") == text);
                if (punkt == null) return null;
                if (zeigen) punkt.ShowDropDown();
                punkte = punkt.DropDownItems;
            }
            return punkt;
        }

        /// <summary>Clicks the button without waiting for what it opens.</summary>
        internal void Klick(Form f, string knopf)
        {
            f.BeginInvoke(new Action(() => SchnellFenster.Privat<Button>(f, knopf).PerformClick()));
        }

        /// <summary>Closes the window and waits until the code that opened it has gone on.</summary>
        internal void Schliessen(Form f)
        {
            Auf(() => f.Close());
            Bis(() => f.IsDisposed);
        }

        /// <summary>Selects the entries with these titles in the main window's list.</summary>
        internal void Waehle(params string[] titel)
        {
            Auf(() => { foreach (ListViewItem z in Feld<Eintragsliste>("_liste").Items) z.Selected = titel.Contains(z.Text); });
        }

        /// <summary>Waits until the UI thread sees the condition.</summary>
        internal void Bis(Func<bool> bedingung) { Warten(() => Auf(bedingung)); }

        /// <summary>Waits until the condition holds, at most ms; asks every 20 ms, not in a busy loop.</summary>
        internal static void Warten(Func<bool> bedingung, int ms = 30000)
        {
            DateTime ende = DateTime.UtcNow.AddMilliseconds(ms);
            while (!bedingung())
            {
                Assert.True(DateTime.UtcNow < ende, "Zeit überschritten");
                Thread.Sleep(20);
            }
        }

        /// <summary>Waits for a visible window of type T and acts on it on its thread.</summary>
        internal T Offen<T>(Action<T> tun = null, Func<T, bool> passt = null) where T : Form
        {
            T form = null;
            bool da = SpinWait.SpinUntil(() =>
            {
                try { form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (passt == null || passt(f))); }
                catch (InvalidOperationException) { }
                return form != null && form.IsHandleCreated;
            }, 30000);
            if (!da) Assert.Fail(typeof(T).Name + " öffnet nicht; offen: " + Offene());
            if (tun != null) Auf(form, () => { tun(form); return 0; });
            return form;
        }

        /// <summary>Answers the next message with the button of that text and waits until it is gone; gives its text.</summary>
        internal string Antworten(string knopf)
        {
            string text = null;
            Meldung m = Offen<Meldung>(f =>
            {
                // The filter sees the text, then the title.
                lock (Meldungen) text = Meldungen[Meldungen.Count - 2];
                Knopf(f, knopf).PerformClick();
            });
            Warten(() => m.IsDisposed || !m.Visible);
            return text;
        }

        private static string Offene()
        {
            return string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " " + f.Text + " " + f.Visible));
        }

        internal static Button Knopf(Control in_, string text)
        {
            return Alle(in_).OfType<Button>().First(k => k.Text.Replace("&", "") == text);
        }

        internal static IEnumerable<Control> Alle(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Alle(k)));
        }

        /// <summary>The vault file as saved, opened with the master password.</summary>
        internal Tresor Gespeichert(string passwort = Passwort)
        {
            return TresorDatei.Oeffnen(Pfad, WelraNo.Tests.Kern.Hilfen.Schluessel(passwort));
        }

        /// <summary>Waits until the vault file, as saved, shows what is asked.</summary>
        internal void BisGespeichert(Func<Tresor, bool> passt)
        {
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try { using (Tresor t = Gespeichert()) return passt(t); }
                catch (Exception e) when (e is IOException || e is InvalidOperationException) { return false; }
            }, 30000), "Nicht gespeichert");
        }

        public void Dispose()
        {
            // Closes what lies over the main window (inner loops end first), then ends the program
            // as Datei → Beenden does. Hidden leftovers go too: Mono keeps its print status window
            // after a failed print, and a later message box would marshal onto that dead thread.
            for (int i = 0; _gestartet && i < 300 && !_beendet.IsSet; i++)
            {
                Form[] neu;
                try { neu = Application.OpenForms.Cast<Form>().Where(f => !_vorher.Contains(f)).ToArray(); }
                catch (InvalidOperationException) { continue; }
                HauptFenster h = Fenster;
                Form ziel = h ?? neu.FirstOrDefault(f => f.Visible);
                // Mono now and then keeps the loop running after the main window has closed.
                if (h != null && (h.IsDisposed || !h.IsHandleCreated)) _pforte.BeginInvoke(new Action(Application.ExitThread));
                else if (ziel != null)
                {
                    try
                    {
                        Los(ziel, () =>
                        {
                            Form oben = neu.LastOrDefault(f => f != h && f.Visible && !f.IsDisposed);
                            if (oben != null) { oben.Close(); return; }
                            foreach (Form f in neu.Where(f => f != h)) f.Dispose();
                            h?.Beenden();
                        });
                    }
                    catch (InvalidOperationException) { }
                }
                _beendet.Wait(100);
            }
            if (_gestartet && !_beendet.IsSet) Assert.Fail("Läuft noch; offen: " + Offene());
            Meldung.Textfilter = null;
            HauptFenster.KanalName = null;
            Protokoll.Ordner = null;
            // Loaded afresh by whoever comes next, from its own folder.
            Oberflaeche.Einstellungen = null;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            if (Directory.Exists(Ordner)) Directory.Delete(Ordner, true);
        }
    }
}
