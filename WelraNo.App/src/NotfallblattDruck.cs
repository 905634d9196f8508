/*
 * Prints the emergency sheet with the recovery words and the vault path. Drucken shows the printer
 * dialog and twice checks whether the vault was locked in the meantime. It also warns when the
 * chosen printer writes a file, then hands over to Ausfuehren, which prints and reports printer
 * failures. Printing raises PrintPage, where Zeichnen lays out one page through SeiteZeichnen and
 * Absatz. Dispose releases the print document and drops the word copy.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WelraNo.App
{
    // Druckt das Notfallblatt auf echtem Papier.
    internal sealed class NotfallblattDruck : IDisposable
    {
        private readonly string[] _woerter;
        private readonly string _tresorPfad;
        private readonly PrintDocument _dokument = new PrintDocument();

        /// <summary>
        /// Replaceable error output used by Ausfuehren when printing fails.
        /// </summary>
        internal static Action<IWin32Window, string> FehlerZeigen = (besitzer, text) =>
            PribeNex.Meldung.Zeige(besitzer, text, "Notfallblatt", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

        public NotfallblattDruck(string[] woerter, string tresorPfad)
        {
            // A private copy, so clearing it in Dispose leaves the caller's array untouched.
            _woerter = (string[])woerter.Clone();
            _tresorPfad = tresorPfad;
            _dokument.DocumentName = "WelraNo Notfallblatt";
            // Each Print call raises PrintPage. Zeichnen always ends the job after one page.
            _dokument.PrintPage += Zeichnen;
        }

        // Gibt false zurück, wenn nichts gedruckt wurde (abgebrochen oder der Drucker
        // hat das Drucken verweigert).
        public bool Drucken(IWin32Window besitzer, Func<bool> gesperrt = null)
        {
            using (var dialog = Auswahl())
            {
                if (dialog.ShowDialog(besitzer) != DialogResult.OK)
                    return false;
                // Der Tresor kann während des Dialogs gesperrt worden sein.
                if (gesperrt != null && gesperrt())
                    return false;

                // Read after the dialog, because the dialog writes the chosen printer into the
                // document's settings.
                var drucker = _dokument.PrinterSettings.PrinterName;
                // The check matches the printer name only, e.g. a name containing "pdf" in any
                // case.
                if (IstDateidrucker(drucker))
                {
                    var r = PribeNex.Meldung.Zeige(besitzer,
                        $"„{drucker}“ legt eine Datei an, statt zu drucken. Das Notfallblatt gehört auf Papier, denn eine Datei kann in falsche Hände geraten. Trotzdem fortfahren?",
                        "Notfallblatt", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (r != DialogResult.Yes)
                        return false;
                }
                // Checked again because the vault may have been locked while the file-printer
                // warning was open.
                if (gesperrt != null && gesperrt())
                    return false;
                return Ausfuehren(besitzer);
            }
        }

        internal PrintDialog Auswahl()
        {
            // Reset before every dialog, and the dialog offers no print-to-file option, so that
            // choice cannot carry over from an earlier run.
            _dokument.PrinterSettings.PrintToFile = false;
            return new PrintDialog
            {
                Document = _dokument,
                UseEXDialog = true,
                AllowSomePages = false,
                AllowPrintToFile = false,
                PrintToFile = false
            };
        }

        // Druckt, ohne nach dem Drucker zu fragen.
        internal bool Ausfuehren(IWin32Window besitzer)
        {
            // Only printer errors are caught and turned into false. Any other exception reaches
            // the caller.
            try { _dokument.Print(); }
            catch (Exception ex) when (ex is System.Drawing.Printing.InvalidPrinterException
                                       || ex is System.Runtime.InteropServices.ExternalException)
            {
                Protokoll.Fehler("Notfallblatt drucken", ex);
                FehlerZeigen(besitzer,
                    "Das Drucken hat nicht geklappt. Prüfe, ob der Drucker eingeschaltet und verbunden ist, oder wähle einen anderen Drucker. Du kannst die 24 Wörter auch abschreiben.");
                return false;
            }
            Protokoll.Ereignis("Notfallblatt gedruckt");
            return true;
        }

        // Erkennt Pseudodrucker, die eine Datei anlegen.
        internal static bool IstDateidrucker(string druckername) =>
            new[] { "PDF", "XPS", "OneNote", "Fax" }.Any(t =>
                (druckername ?? string.Empty).IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);

        public void Dispose()
        {
            _dokument.Dispose();
            // Drops the references held in the private word copy.
            for (int i = 0; i < _woerter.Length; i++) _woerter[i] = null;
        }

        private void Zeichnen(object sender, PrintPageEventArgs e)
        {
            SeiteZeichnen(e.Graphics, e.MarginBounds);
            // The sheet always fits on a single page.
            e.HasMorePages = false;
        }

        /// <summary>
        /// Stacks paragraphs from the top of the margin rectangle, using the y returned by Absatz
        /// plus gaps of 6, 12 and 16 units.
        /// </summary>
        internal void SeiteZeichnen(Graphics g, RectangleF r)
        {
            using (var titel = new Font("Segoe UI", 20f, FontStyle.Bold))
            using (var normal = new Font("Segoe UI", 10.5f))
            using (var wort = new Font("Consolas", 14f, FontStyle.Bold))
            using (var klein = new Font("Segoe UI", 8.5f))
            {
                var y = r.Top;
                y = Absatz(g, "Notfallblatt für deinen Passwort-Tresor", titel, r, y) + 6;
                // Uses the local print date in day.month.year form.
                y = Absatz(g, "Erstellt am " + DateTime.Now.ToString("dd.MM.yyyy")
                    + " für den Tresor " + _tresorPfad, normal, r, y) + 12;
                // The emergency file name is the vault file name plus .notfall: a vault at
                // C:\x\Tresor.dat needs Tresor.dat.notfall beside it.
                y = Absatz(g,
                    "Mit diesen 24 Wörtern öffnest du deinen Tresor, wenn du das Hauptpasswort vergessen hast: "
                    + "WelraNo starten, beim Entsperren „Hauptpasswort vergessen?“ wählen, die Wörter "
                    + "eingeben und ein neues Hauptpasswort festlegen. Die Datei „" + Path.GetFileName(_tresorPfad)
                    + ".notfall“ muss dazu neben dem Tresor liegen.", normal, r, y) + 16;

                // Die Wörter in 3 Spalten zu je 8 Zeilen: Nummer, dann Wort.
                var breite = r.Width / 3f;
                // Row height is 1.6 times the line height of the word font.
                var zeilenHoehe = wort.GetHeight(g) * 1.6f;
                for (int i = 0; i < _woerter.Length; i++)
                {
                    // Fills top to bottom, then left to right: word 9 (i = 8) goes to column 1,
                    // row 0, and word 24 (i = 23) to column 2, row 7.
                    var spalte = i / 8;
                    var zeile = i % 8;
                    // The number is padded to two digits, e.g. "01  " before the first word.
                    g.DrawString((i + 1).ToString("00") + "  " + _woerter[i], wort, Brushes.Black,
                        r.Left + spalte * breite, y + zeile * zeilenHoehe);
                }
                // Moves y below a full block of eight rows.
                y += 8 * zeilenHoehe + 16;

                Absatz(g, "Wer dieses Blatt und die Notfalldatei hat, kann deinen Tresor öffnen. Bewahre es auf "
                    + "wie einen Wohnungsschlüssel, zum Beispiel bei deinen wichtigen Unterlagen. Ein neues Notfallblatt "
                    + "macht dieses ungültig.", normal, r, y);
                // The footer is placed one small-font line above the bottom margin, independent of
                // y.
                Absatz(g, "WelraNo · © 2026 Jonas Beispiel", klein, r, r.Bottom - klein.GetHeight(g));
            }
        }

        // Zeichnet einen Absatz ab y und gibt die neue y-Position zurück.
        private static float Absatz(Graphics g, string s, Font f, RectangleF r, float y)
        {
            // Measured with the rectangle width as wrap width, so the drawn box is just tall
            // enough for the wrapped text.
            var groesse = g.MeasureString(s, f, (int)r.Width);
            g.DrawString(s, f, Brushes.Black, new RectangleF(r.Left, y, r.Width, groesse.Height));
            return y + groesse.Height;
        }
    }
}
