using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace PribeNex
{
    /// <summary>Einheitliche Tipps: Titelzeile über dem Text, Farben nach dem Farbschema.</summary>
    public static class Tooltipstil
    {
        /// <summary>Der Tipptext mit dem Titel als erster Zeile; ohne Titel nur der Text.</summary>
        public static string Formatieren(string text, string titel)
        {
            if (string.IsNullOrWhiteSpace(titel)) return text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text)) return titel.Trim();
            return titel.Trim() + "\n" + text;
        }

        /// <summary>
        /// Gibt den Tipps des Fensters (Felder vom Typ ToolTip und solche in seinem
        /// Komponentencontainer) die Farben des Schemas und genug Zeit zum Lesen.
        /// </summary>
        public static void Gestalten(Form form)
        {
            foreach (FieldInfo feld in form.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object wert = feld.GetValue(form);
                if (wert is ToolTip tipp) Faerben(tipp);
                else if (wert is IContainer behaelter)
                    foreach (IComponent teil in behaelter.Components)
                        if (teil is ToolTip enthalten) Faerben(enthalten);
            }
        }

        private static void Faerben(ToolTip tipp)
        {
            tipp.BackColor = Farbschema.Farbe(SystemColors.Info);
            tipp.ForeColor = Farbschema.Farbe(SystemColors.InfoText);
            tipp.AutoPopDelay = Math.Max(tipp.AutoPopDelay, 20000);
        }
    }

    /// <summary>
    /// Das Symbol des Programms. Die Zeichnung fehlt noch: geliefert wird ein leerer,
    /// durchsichtiger Platzhalter in der gewünschten Größe.
    /// </summary>
    public static class Programmsymbol
    {
        /// <summary>Das Symbol als Bild mit Kantenlänge <paramref name="groesse"/>.</summary>
        public static Bitmap Bild(int groesse)
        {
            return new Bitmap(Math.Max(1, groesse), Math.Max(1, groesse));
        }

        /// <summary>Das Symbol als Icon in der Größe; der Aufrufer gibt es frei.</summary>
        public static Icon InGroesse(Size groesse)
        {
            int breite = Math.Min(256, Math.Max(1, groesse.Width)), hoehe = Math.Min(256, Math.Max(1, groesse.Height));
            // An .ico with one 32-bit image: header, directory entry, bitmap header, colour data
            // (all zero, so transparent) and the AND mask (all ones, so transparent).
            int maskenzeile = (breite + 31) / 32 * 4;
            int bildBytes = 40 + breite * hoehe * 4 + maskenzeile * hoehe;
            using (MemoryStream strom = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(strom))
            {
                w.Write((short)0); w.Write((short)1); w.Write((short)1);
                w.Write((byte)(breite % 256)); w.Write((byte)(hoehe % 256)); w.Write((byte)0); w.Write((byte)0);
                w.Write((short)1); w.Write((short)32); w.Write(bildBytes); w.Write(22);
                w.Write(40); w.Write(breite); w.Write(hoehe * 2); w.Write((short)1); w.Write((short)32);
                w.Write(0); w.Write(bildBytes - 40); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                w.Write(new byte[breite * hoehe * 4]);
                byte[] maske = new byte[maskenzeile * hoehe];
                for (int i = 0; i < maske.Length; i++) maske[i] = 0xFF;
                w.Write(maske);
                w.Flush();
                strom.Position = 0;
                return new Icon(strom, breite, hoehe);
            }
        }

        /// <summary>Setzt das Symbol als Fenstersymbol.</summary>
        public static void Setzen(Form form)
        {
            Icon symbol = InGroesse(SystemInformation.IconSize);
            form.Icon = symbol;
            form.Disposed += (s, e) => symbol.Dispose();
        }
    }

    /// <summary>
    /// Lesbare Schrift gesperrter Steuerelemente: Windows graut sie so stark aus, dass sie kaum
    /// zu lesen ist.
    /// </summary>
    public static class GesperrteSchrift
    {
        /// <summary>Die Schriftfarbe gesperrter Elemente: zu drei Vierteln die Schrift, zu einem Viertel der Grund.</summary>
        public static Color Farbe(Color flaeche, Color text)
        {
            return Color.FromArgb(
                (text.R * 3 + flaeche.R) / 4,
                (text.G * 3 + flaeche.G) / 4,
                (text.B * 3 + flaeche.B) / 4);
        }

        /// <summary>
        /// Zeichnet die Beschriftung eines gesperrten Kästchens oder Knopfs in der lesbaren Farbe
        /// über die ausgegraute.
        /// </summary>
        public static void Anmelden(Control steuer)
        {
            steuer.EnabledChanged += (s, e) => steuer.Invalidate();
            steuer.Paint += (s, e) =>
            {
                if (steuer.Enabled || string.IsNullOrEmpty(steuer.Text)) return;
                // The text starts after the check glyph and its gap.
                int links = steuer is CheckBox || steuer is RadioButton
                    ? CheckBoxRenderer.GetGlyphSize(e.Graphics, CheckBoxState.UncheckedDisabled).Width + 3
                    : 0;
                Rectangle feld = new Rectangle(links, 0, steuer.ClientSize.Width - links, steuer.ClientSize.Height);
                using (SolidBrush grund = new SolidBrush(steuer.BackColor))
                    e.Graphics.FillRectangle(grund, feld);
                TextRenderer.DrawText(e.Graphics, steuer.Text, steuer.Font, feld, Farbe(steuer.BackColor, steuer.ForeColor),
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            };
        }
    }
}
