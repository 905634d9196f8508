using System;
using System.IO;
using System.Windows.Forms;
using PribeNex;

namespace WelraNo.App
{
    /// <summary>
    /// Der Start: ein schon laufendes Programm zeigen, die Lizenz prüfen, dann Tresor,
    /// Hauptfenster und Infobereich.
    /// </summary>
    internal static class Program
    {
        /// <summary>Das laufende Hauptfenster, auch wenn es verborgen im Infobereich läuft; sonst null.</summary>
        internal static HauptFenster Fenster { get; private set; }

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // A running instance shows its window, in whatever lock state it is, and this start
            // ends.
            if (ZeigenSignal.Senden(ZeigenSignal.StandardName)) return 0;

            Lizenzstartoptionen optionen = new Lizenzstartoptionen
            {
                Produkt = Oberflaeche.Programmname,
                Protokoll = Protokoll.Ereignis,
            };
            if (!Lizenzstart.Pruefe(optionen, out _)) return 1;
            return Starten(args);
        }

        /// <summary>
        /// Alles nach der Lizenzprüfung: Einstellungen, Tresor oder Einrichtung, Hauptfenster,
        /// Infobereich, das Zeigen-Signal und die Nachrichtenschleife.
        /// </summary>
        internal static int Starten(string[] args)
        {
            Oberflaeche.Starten();
            Einstellungen einstellungen = Oberflaeche.Einstellungen;
            string pfad = einstellungen.TresorPfad;
            HauptFenster fenster;
            bool verborgen = false;
            if (!string.IsNullOrEmpty(pfad) && File.Exists(pfad))
            {
                fenster = new HauptFenster(pfad);
                // --infobereich (autostart, browser extension): hidden in the tray, locked. Hidden
                // only on the lock screen: a vault the wizard has just opened is not
                // "gesperrt im Infobereich".
                verborgen = Array.IndexOf(args, "--infobereich") >= 0;
            }
            else
            {
                AssistentErgebnis ergebnis;
                using (EinrichtungsAssistent assistent = new EinrichtungsAssistent())
                {
                    assistent.ShowDialog();
                    ergebnis = assistent.Ergebnis;
                }
                if (ergebnis == null) return 0;
                einstellungen.TresorPfad = ergebnis.Pfad;
                Oberflaeche.EinstellungenSpeichern();
                fenster = new HauptFenster(ergebnis.Pfad, ergebnis.Tresor, ergebnis.Schluessel, ergebnis.NortonImportStarten);
            }

            using (fenster)
            using (Infobereich infobereich = new Infobereich(fenster))
            {
                if (verborgen) fenster.VerborgenGestartet = true;
                infobereich.Zeigen();
                ZeigenSignal signal = SignalEinrichten(fenster);
                Fenster = fenster;
                try
                {
                    Application.Run(fenster);
                }
                finally
                {
                    Fenster = null;
                    signal?.Dispose();
                }
            }
            return 0;
        }

        /// <summary>
        /// Hört auf spätere Starts. Wo die Plattform das Signal nicht einrichten kann (Mono kennt
        /// weder die Konto-SID noch prozessübergreifende benannte Ereignisse), geht es ohne weiter.
        /// </summary>
        private static ZeigenSignal SignalEinrichten(HauptFenster fenster)
        {
            try
            {
                return new ZeigenSignal(ZeigenSignal.StandardName, delegate
                {
                    if (!fenster.IsDisposed) fenster.BeginInvoke(new Action(fenster.AusInfobereichZeigen));
                });
            }
            catch (Exception ex) when (ex is NotImplementedException || ex is PlatformNotSupportedException
                || ex is UnauthorizedAccessException)
            {
                Protokoll.Fehler("Zeigen-Signal einrichten", ex);
                return null;
            }
        }
    }
}
