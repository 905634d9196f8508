/*
 * Builds the gear drop-down that sits at the right end of a menu strip. The settings and help
 * entries come from the handlers in Zahnradoptionen, and the font-size and dark-design entries act
 * directly on Lesehilfe and Farbschema. No events keep the check marks in sync; they are
 * recomputed from those two each time the drop-down opens.
 */
using System;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>Was das Zahnrad neben Schriftgröße und Farbschema anbietet.</summary>
    public sealed class Zahnradoptionen
    {
        /// <summary>
        /// A null handler leaves the matching menu entry out, and the hint string becomes that
        /// entry's tooltip.
        /// </summary>
        public EventHandler Einstellungen;
        public string HinweisEinstellungen;
        public EventHandler Hilfe;
        public string HinweisHilfe;
    }

    /// <summary>
    /// Das Zahnrad rechts in der Menüleiste: Einstellungen, Schriftgröße (Stufen der
    /// <see cref="Lesehilfe"/>), hell oder dunkel (<see cref="Farbschema"/>) und Hilfe.
    /// </summary>
    public static class Zahnradmenue
    {
        public static ToolStripDropDownButton Leistenpunkt(Zahnradoptionen optionen)
        {
            // AccessibleName gives screen readers a word for the button, which shows only a glyph,
            // and right alignment places it at the far end of the strip.
            ToolStripDropDownButton zahnrad = new ToolStripDropDownButton("⚙")
            {
                Alignment = ToolStripItemAlignment.Right,
                ShowDropDownArrow = false,
                AccessibleName = "Einstellungen"
            };

            if (optionen.Einstellungen != null)
                zahnrad.DropDownItems.Add(new ToolStripMenuItem("Einstellungen …", null, optionen.Einstellungen)
                    { ToolTipText = optionen.HinweisEinstellungen });

            ToolStripMenuItem schrift = new ToolStripMenuItem("Schriftgröße")
                { ToolTipText = "Vergrößert oder verkleinert die Schrift in allen Fenstern (Strg+Plus, Strg+Minus, Strg+0)." };
            foreach (int stufe in Lesehilfe.Stufen)
            {
                // Each item keeps its level in Tag so the opening handler can compare it with
                // Lesehilfe.Prozent. The lambda captures the foreach variable, which is a fresh
                // one in each iteration, so clicking an item sets that item's own level.
                ToolStripMenuItem punkt = new ToolStripMenuItem(stufe + " %", null, (s, e) => Lesehilfe.Setze(stufe)) { Tag = stufe };
                schrift.DropDownItems.Add(punkt);
            }
            ToolStripMenuItem dunkel = new ToolStripMenuItem("Dunkles Design", null, (s, e) => Farbschema.Dunkel = !Farbschema.Dunkel)
                { ToolTipText = "Wechselt zwischen hellem und dunklem Design." };
            zahnrad.DropDownItems.Add(new ToolStripSeparator());
            zahnrad.DropDownItems.Add(schrift);
            zahnrad.DropDownItems.Add(dunkel);

            if (optionen.Hilfe != null)
            {
                zahnrad.DropDownItems.Add(new ToolStripSeparator());
                zahnrad.DropDownItems.Add(new ToolStripMenuItem("Hilfe", null, optionen.Hilfe)
                    { ToolTipText = optionen.HinweisHilfe });
            }

            // The marks show the state at the moment the menu opens.
            zahnrad.DropDownOpening += (s, e) =>
            {
                dunkel.Checked = Farbschema.Dunkel;
                // The cast needs every child of schrift to be a ToolStripMenuItem with an int Tag,
                // and that holds because only the loop above adds to it.
                foreach (ToolStripMenuItem punkt in schrift.DropDownItems)
                    punkt.Checked = (int)punkt.Tag == Lesehilfe.Prozent;
            };
            return zahnrad;
        }
    }
}
