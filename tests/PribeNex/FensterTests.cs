/*
 * Drives the library's windows and controls the way a user would. Modal message boxes are answered
 * by a timer that finds the visible Meldung and clicks or presses keys on it. Mouse and key input
 * reaches a control by calling Control's protected handlers through reflection. The tests cover
 * Meldung's button order and results, Seitenleiste's clicks, keys, locking and collapsing, and
 * Fundstellenleiste's circular jumps. They also cover Lesehilfe's size steps and the forms that
 * follow them, Pixelgrafik's hard-edge choice and Mausrad's redirect choice. Tests that change
 * Meldung.Textfilter or Lesehilfe put them back in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    /// <summary>
    /// The library's windows and controls, used as a caller uses them, under Xvfb. They share the
    /// process-wide colour scheme and reading size, so they run in the Farbschema collection.
    /// </summary>
    [Collection("PribeNex Farbschema")]
    public class FensterTests
    {
        /// <summary>
        /// Yields every descendant depth first, each control before its children, so buttons are
        /// found however deeply they are nested.
        /// </summary>
        static IEnumerable<Control> Alle(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Alle(k))); }

        /// <summary>Shows a message and plays the user: once it is open, <paramref name="handeln"/> acts on it.</summary>
        static DialogResult Beantworten(Func<DialogResult> zeigen, Action<Meldung> handeln)
        {
            // zeigen does not return until the box closes, so the answer has to come from a
            // WinForms timer, whose Tick runs on the same UI thread inside the box's message loop;
            // it polls every 50 ms until a Meldung is visible.
            Timer uhr = new Timer { Interval = 50 };
            uhr.Tick += (s, e) =>
            {
                Meldung offen = Application.OpenForms.OfType<Meldung>().FirstOrDefault(m => m.Visible);
                if (offen == null) return;
                // Stopping before handeln keeps a later tick from acting on the same box again
                // while it is being answered or closed.
                uhr.Stop();
                handeln(offen);
            };
            uhr.Start();
            // Disposing stops the timer even when zeigen returns or throws before any box
            // appeared.
            try { return zeigen(); }
            finally { uhr.Dispose(); }
        }

        /// <summary>What a user does with mouse and keys reaches the control through these handlers.</summary>
        static void Ereignis(Control feld, string name, EventArgs e)
        {
            // Only non-public instance methods found on Control, such as OnKeyDown or
            // OnMouseClick, can be named; Invoke dispatches virtually, so the control's own
            // override is what runs.
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(feld, new object[] { e });
        }

        [Fact]
        public void EigeneKnoepfeStehenInIhrerReihenfolgeUndGebenIhrErgebnis()
        {
            List<string> gesehen = null;
            // The expected list shows the buttons left to right in the given order, the button at
            // index 1 (matching the last argument) as AcceptButton and the Cancel one as
            // CancelButton.
            DialogResult antwort = Beantworten(() => Meldung.Zeige(null, "Nicht gespeichert.", "Speichern?", Meldungsart.Warnung, new[]
            {
                new Meldungsknopf("Speichern", DialogResult.Yes, "checkmark"),
                new Meldungsknopf("Verwerfen", DialogResult.No),
                new Meldungsknopf("Abbrechen", DialogResult.Cancel),
            }, 1), m =>
            {
                List<Button> knoepfe = Alle(m).OfType<Button>().OrderBy(k => k.Left).ToList();
                gesehen = knoepfe.Select(k => k.Text).Concat(new[] { m.Text, ((Button)m.AcceptButton).Text, ((Button)m.CancelButton).Text }).ToList();
                // Clicking the leftmost button returns that button's own result, Yes, and not the
                // accept button's.
                knoepfe[0].PerformClick();
            });
            Assert.Equal(DialogResult.Yes, antwort);
            Assert.Equal(new[] { "Speichern", "Verwerfen", "Abbrechen", "Speichern?", "Verwerfen", "Abbrechen" }, gesehen);
        }

        [Fact]
        public void FrageIstNurBeiJaWahrEscapeGibtNeinUndDerTextfilterGiltAuchFuerDenTitel()
        {
            // Textfilter is static, so it is cleared in finally; the test shows it is applied to
            // titles as well as body text.
            Meldung.Textfilter = t => t.Replace("{name}", "Anna");
            try
            {
                string titel = null;
                // Pressing the cancel button makes Frage return false, which counts the same as a
                // No.
                Assert.False(Beantworten(() => Meldung.Frage("Löschen?", "Frage an {name}") ? DialogResult.Yes : DialogResult.No, m =>
                {
                    titel = m.Text;
                    ((Button)m.CancelButton).PerformClick();
                }) == DialogResult.Yes);
                Assert.Equal("Frage an Anna", titel);
                // With YesNoCancel the cancel button returns Cancel itself.
                Assert.Equal(DialogResult.Cancel, Beantworten(() => Meldung.Zeige("Weiter?", "", MessageBoxButtons.YesNoCancel),
                    m => ((Button)m.CancelButton).PerformClick()));
                // An explanation is wider and closes with "Schließen"; Ctrl+C copies title and text.
                string knopf = null;
                int breite = 0;
                Beantworten(() => { Meldung.Erklaerung("Der Tresor ist {name}s Datei.", "Tresor"); return DialogResult.OK; }, m =>
                {
                    knopf = ((Button)m.AcceptButton).Text;
                    breite = m.ClientSize.Width;
                    // Ctrl+C goes in through OnKeyDown; the clipboard then holds title, a blank
                    // line and the filtered text, and carriage returns are stripped before
                    // comparing.
                    Ereignis(m, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.C));
                    m.AcceptButton.PerformClick();
                });
                Assert.Equal("Schließen", knopf);
                Assert.True(breite > 470);
                Assert.Equal("Tresor\n\nDer Tresor ist Annas Datei.", Clipboard.GetText().Replace("\r", ""));
            }
            finally { Meldung.Textfilter = null; }
        }

        [Fact]
        public void SeitenleisteFuehrtDenKlickAusSperrtUndKlapptEin()
        {
            List<string> klicks = new List<string>();
            int geklappt = 0;
            using (Form form = new Form { ClientSize = new Size(400, 300) })
            using (Seitenleiste leiste = new Seitenleiste())
            {
                leiste.Gruppe("Tresor");
                leiste.Eintrag("key", "Alle", "Zeigt alle Einträge.", () => klicks.Add("Alle"));
                leiste.Eintrag("star", "Favoriten", null, () => klicks.Add("Favoriten"));
                Seiteneintrag konto = leiste.Eintrag("person", "Konto", null, () => klicks.Add("Konto"));
                konto.Gesperrt = true;
                konto.Sperrgrund = " Erst nach der Anmeldung. ";
                leiste.EingeklapptGeaendert += (s, e) => geklappt++;
                form.Controls.Add(leiste);
                form.Show();
                // At 100 %: 56 + 34 + 3 * 40 + 10 = 210 pixels for a header, one group and three
                // rows.
                Assert.Equal(56 + 34 + 3 * 40 + 10, leiste.NoetigeHoehe);

                // At 100 %: header 56, group 34, rows of 40; the group heading and the locked row run nothing.
                foreach (int y in new[] { 150, 70, 190, 110 })
                    Ereignis(leiste, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 60, y, 0));
                // With those bands the clicks at y 150, 70, 190 and 110 hit Favoriten, the group
                // heading, the locked Konto and Alle, which gives "Favoriten" and "Alle"; the keys
                // add the last two "Favoriten", and the locked Konto never runs.
                foreach (Keys taste in new[] { Keys.End, Keys.Return, Keys.Up, Keys.Space, Keys.Home, Keys.Down, Keys.Down, Keys.Return })
                    Ereignis(leiste, "OnKeyDown", new KeyEventArgs(taste));
                Assert.Equal(new[] { "Favoriten", "Alle", "Favoriten", "Favoriten" }, klicks);
                // The hint is the trimmed lock reason, a blank line, then the label.
                Assert.Equal("Erst nach der Anmeldung.\n\nKonto", leiste.HinweisFuer(konto));

                // y 30 falls inside the 56-pixel header; the click collapses the bar and raises
                // EingeklapptGeaendert once.
                Ereignis(leiste, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 60, 30, 0));
                Assert.True(leiste.Eingeklappt);
                Assert.Equal(1, geklappt);
                leiste.Leeren();
                Assert.Empty(leiste.Eintraege);
            }
        }

        [Fact]
        public void FundstellenleisteSpringtImKreisUndMarkiertImText()
        {
            string text = "rot, Rot und ROT";
            using (Form form = new Form())
            using (RichTextBox feld = new RichTextBox { Text = text })
            using (Fundstellenleiste leiste = new Fundstellenleiste())
            {
                form.Controls.Add(feld);
                form.Controls.Add(leiste);
                form.Show();
                // Finde matches regardless of case, so "rot", "Rot" and "ROT" make three hits and
                // the counter starts on the first.
                leiste.Setzen(feld, Fundstellen.Finde(text, "rot"), true);
                Assert.Equal("1 / 3", leiste.Zaehler.Text);
                // Jumping backwards from the first hit wraps round to the last one, selecting
                // "ROT"; jumping forward from there wraps back to the start.
                leiste.Springe(-5);
                Assert.Equal("3 / 3", leiste.Zaehler.Text);
                Assert.Equal("ROT", feld.SelectedText);
                leiste.Springe(1);
                Assert.Equal(1, leiste.Aktuell);
                // The hit "Rot" starts at character 5 of the text.
                leiste.ZeigeAb(1);
                Assert.Equal(5, feld.SelectionStart);
                // With no hits the last argument decides: false hides the bar, while true shows it
                // with "keine Fundstelle" and a disabled Weiter button.
                leiste.Setzen(feld, null, false);
                Assert.False(leiste.Visible);
                leiste.Setzen(feld, null, true);
                Assert.True(leiste.Visible);
                Assert.Equal("keine Fundstelle", leiste.Zaehler.Text);
                Assert.False(leiste.Weiter.Enabled);
            }
        }

        [Fact]
        public void LesehilfeStuftUndFensterWachsenMit()
        {
            int meldungen = 0;
            EventHandler zaehler = (s, e) => meldungen++;
            Lesehilfe.Geaendert += zaehler;
            try
            {
                using (Form form = new Form { Font = new Font(FontFamily.GenericSansSerif, 10f) })
                using (Form selbst = new Form { Font = new Font(FontFamily.GenericSansSerif, 10f) })
                {
                    // The form marked as self-scaled is registered too but keeps its 10-point
                    // font, while the other form follows the percentage.
                    LesehilfeFenster.SelbstSkaliert(selbst);
                    LesehilfeFenster.Anmelden(selbst);
                    LesehilfeFenster.Anmelden(form);
                    // Setze(118) reports no change because it lands on the same 115 that 122 gave;
                    // 10 points at 115 % is 11.5.
                    Assert.True(Lesehilfe.Setze(122));
                    Assert.False(Lesehilfe.Setze(118));
                    Assert.Equal(115, Lesehilfe.Prozent);
                    Assert.Equal(11.5f, form.Font.Size, 3);
                    Assert.Equal(10f, selbst.Font.Size, 3);
                    // Ctrl+Plus is taken, but the same key with Shift added is not.
                    Assert.True(Lesehilfe.VerarbeiteTaste(Keys.Control | Keys.Add));
                    Assert.False(Lesehilfe.VerarbeiteTaste(Keys.Control | Keys.Shift | Keys.Add));
                    // The non-short-circuit | makes Groesser run even after 1000 has been clamped
                    // to the top of 150.
                    Assert.True(Lesehilfe.Setze(1000) | Lesehilfe.Groesser());
                    Assert.Equal(150, Lesehilfe.Prozent);
                    Assert.True(Lesehilfe.VerarbeiteTaste(Keys.Control | Keys.NumPad0));
                    // && stops at the first Kleiner that is refused; the size ends at 80 %, which
                    // is 8 points for the 10-point form.
                    Assert.False(Lesehilfe.Kleiner() && Lesehilfe.Kleiner() && Lesehilfe.Kleiner());
                    Assert.Equal(80, Lesehilfe.Prozent);
                    Assert.Equal(8f, form.Font.Size, 3);
                    Assert.Equal(6, meldungen);
                }
            }
            finally
            {
                Lesehilfe.Geaendert -= zaehler;
                Lesehilfe.Zuruecksetzen();
            }
        }

        /// <summary>
        /// The red channel cycles through `farben` values in steps of 30, so the 8×8 picture holds
        /// exactly that many colours; farben 4 gives reds 0, 30, 60 and 90.
        /// </summary>
        static Bitmap Marke(int farben)
        {
            Bitmap bild = new Bitmap(8, 8);
            for (int i = 0; i < 64; i++) bild.SetPixel(i % 8, i / 8, Color.FromArgb(255, i % farben * 30, 0, 0));
            return bild;
        }

        [Fact]
        public void PixelgrafikSchaltetNurBeiVergroesserterMarkeAufHarteKanten()
        {
            using (Bitmap vier = Marke(4))
            using (Bitmap fuenf = Marke(5))
            using (Bitmap leinwand = new Bitmap(10, 10))
            using (Graphics g = Graphics.FromImage(leinwand))
            {
                // Four colours count as pixel art, five do not, and Farben reports the five
                // distinct colours.
                Assert.True(Pixelgrafik.Ist(vier));
                Assert.False(Pixelgrafik.Ist(fuenf));
                Assert.Equal(5, Pixelgrafik.Farben(fuenf, 10));
                // Drawing at the picture's own size, or enlarging a picture that is not pixel art,
                // returns false; only the four-colour mark stretched to 24×8 switches the Graphics
                // to nearest-neighbour.
                Assert.False(Pixelgrafik.Einstellen(g, vier, new Size(8, 8)));
                Assert.False(Pixelgrafik.Einstellen(g, fuenf, new Size(80, 80)));
                // The RectangleF form measures through the Graphics transform, which libgdiplus does not implement.
                Assert.True(Pixelgrafik.Einstellen(g, vier, new Size(24, 8)));
                Assert.Equal(InterpolationMode.NearestNeighbor, g.InterpolationMode);

                using (Form form = new Form { ClientSize = new Size(100, 100) })
                using (Pixelbildfeld feld = new Pixelbildfeld { Image = vier, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom })
                {
                    form.Controls.Add(feld);
                    form.Show();
                    feld.Refresh();
                    // ZuletztPixelgenau records whether the last paint used hard edges: true while
                    // Zoom enlarges the 8×8 mark into 100×100, false with CenterImage, which draws
                    // it at its own size.
                    Assert.True(feld.ZuletztPixelgenau);
                    feld.SizeMode = PictureBoxSizeMode.CenterImage;
                    feld.Refresh();
                    Assert.False(feld.ZuletztPixelgenau);
                }
            }
        }

        [Fact]
        public void MausradGehtVonGeschlossenenAuswahlfeldernAnDenRollbarenBereich()
        {
            using (Form form = new Form())
            {
                Panel bereich = new Panel { AutoScroll = true, Dock = DockStyle.Fill };
                ComboBox zu = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                ComboBox einfach = new ComboBox { DropDownStyle = ComboBoxStyle.Simple };
                NumericUpDown zahl = new NumericUpDown();
                TextBox text = new TextBox();
                DateTimePicker datum = new DateTimePicker();
                bereich.Controls.AddRange(new Control[] { zu, einfach, zahl, text, datum });
                form.Controls.Add(bereich);
                // The light scheme leaves the date field as it is (its dark painting needs Windows calls).
                Datumsfeld.AlleAnhaengen(form);
                form.Show();
                // Builds a message for the control with 120 in the high word of wParam, one wheel
                // notch, and asks Mausrad whether to pass it on; 0x20A is WM_MOUSEWHEEL and 0x100
                // WM_KEYDOWN.
                Func<Control, int, bool> umleiten = (c, nachricht) =>
                {
                    Message m = Message.Create(c.Handle, nachricht, (IntPtr)(120 << 16), IntPtr.Zero);
                    return Mausrad.Umleiten(ref m);
                };
                // Here the redirect is decided; the message it sends only scrolls on Windows (Mono's SendMessage does nothing).
                Assert.Equal(new[] { true, false, true, false }, new Control[] { zu, einfach, zahl, text }.Select(c => umleiten(c, 0x20A)));
                // Only the closed drop-down list and the number field hand the wheel on; a key
                // message is never redirected, and once the panel stops auto-scrolling the wheel
                // is not redirected either.
                Assert.False(umleiten(zu, 0x100));
                bereich.AutoScroll = false;
                Assert.False(umleiten(zu, 0x20A));
            }
        }
    }
}
