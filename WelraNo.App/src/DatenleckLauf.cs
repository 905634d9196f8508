/*
 * Runs a one-off data-leak check over vault entries for the monitoring report. Erlaubt gets
 * consent, either from the settings or from a yes/no prompt. Pruefbar drops excluded entries and
 * entries without a password. Pruefen then checks the rest one at a time through a single
 * DatenleckPruefung built with the handler from HandlerFabrik.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    // Manueller Sammellauf für den Überwachungsbericht. Der Lauf fragt vorher nach.
    internal static class DatenleckLauf
    {
        /// <summary>
        /// Prompt shown by Erlaubt when the settings do not already allow the check.
        /// </summary>
        internal const string ZustimmungText =
            "Dafür geht eine Anfrage an api.pwnedpasswords.com (Have I Been Pwned). "
            + "Gesendet werden nur die ersten 5 Zeichen der Prüfsumme (SHA-1) jedes geprüften Passworts, nie das Passwort selbst "
            + "und kein Benutzername. Den Abgleich macht dieses Programm bei dir.\n\nJetzt einmalig prüfen?";

        // Erlaubt den Netzaufruf: in den Einstellungen erlaubt oder hier zugestimmt.
        internal static bool Erlaubt(IWin32Window besitzer)
        {
            // A stored permission skips the prompt entirely.
            if (Oberflaeche.Einstellungen.DatenleckPruefungErlauben)
                return true;
            return HauptFenster.Rueckfrage(besitzer, ZustimmungText, "Auf Datenlecks prüfen",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        // Ausgeschlossene Einträge und Einträge ohne Passwort werden nicht geprüft.
        internal static bool Pruefbar(Eintrag e)
        {
            if (e.DatenleckAusschliessen || e.BerichtIgnorieren)
                return false;
            // The protected password is only opened for the empty test and disposed right after.
            using (var pw = e.LiesGeschuetzt("Password"))
                return !pw.IstLeer;
        }

        // Prüft alle prüfbaren Einträge nacheinander und liefert je Kennung die Anzahl
        // der Funde ihres Passworts.
        internal static async Task<Dictionary<string, long>> Pruefen(IEnumerable<Eintrag> eintraege,
            CancellationToken abbruch = default, Action<int, int> fortschritt = null)
        {
            var ergebnis = new Dictionary<string, long>();
            // Filtered into a list first so the total for progress reporting is known before
            // checking starts.
            var prüfbar = eintraege.Where(Pruefbar).ToList();
            int nr = 0;
            using (var pruefung = new DatenleckPruefung(HandlerFabrik()))
            {
                foreach (var e in prüfbar)
                {
                    // Checked before each entry. A cancel throws, and the partial dictionary is
                    // not returned.
                    abbruch.ThrowIfCancellationRequested();
                    // Counts from 1 and fires before each check: with three entries the calls are
                    // (1,3), (2,3), (3,3).
                    fortschritt?.Invoke(++nr, prüfbar.Count);
                    // Keyed by entry id. A later entry with the same id overwrites the earlier
                    // count.
                    using (var pw = e.LiesGeschuetzt("Password"))
                        ergebnis[e.Kennung] = await pruefung.AnzahlAsync(pw, abbruch);
                }
            }
            return ergebnis;
        }

        /// <summary>
        /// Replaceable factory for the HTTP handler. By default it returns null, which is passed on
        /// to DatenleckPruefung.
        /// </summary>
        internal static Func<HttpMessageHandler> HandlerFabrik = () => null;
    }
}
