using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Rolle eines Knopfs. Mehrere Namen stehen für dieselbe Rolle; sie haben denselben Wert.
    /// </summary>
    public enum Knopfart
    {
        /// <summary>Nebenknopf: heller Grund mit Rahmen.</summary>
        Normal,
        Neben = Normal,
        Mit = Normal,
        Dunkel = Normal,

        /// <summary>Hauptaktion, meist der AcceptButton: gefüllt in der Akzentfarbe.</summary>
        Haupt,
        Hauptaktion = Haupt,
        Standard = Haupt,
        Betont = Haupt,
        Sym = Haupt,

        /// <summary>Löschen und andere Aktionen, die nicht rückgängig zu machen sind.</summary>
        Gefahr,

        /// <summary>Das Auge neben einem Passwortfeld: nur Symbol, ohne Rahmen.</summary>
        PasswortAnzeigen
    }

    /// <summary>Farben der Knopfarten; ohne Angabe die des hellen Schemas.</summary>
    public sealed class Knopffarben
    {
        public Color Akzent = Color.FromArgb(31, 111, 235);
        public Color AkzentHover = Color.FromArgb(23, 88, 196);
        public Color AkzentText = Color.White;
        public Color Gefahr = Color.FromArgb(196, 43, 28);
        public Color GefahrHover = Color.FromArgb(160, 35, 22);
        public Color Flaeche = Color.White;
        public Color FlaecheHover = Color.FromArgb(243, 246, 250);
        public Color Text = Color.FromArgb(35, 45, 58);
        public Color Rand = Color.FromArgb(200, 206, 212);
    }

    /// <summary>Gibt Knöpfen ein flaches Aussehen nach ihrer <see cref="Knopfart"/>, mit Symbol vor dem Text.</summary>
    public static class Knopfstil
    {
        private sealed class Stil
        {
            public string Symbol;
            public Knopfart Art;
            public Knopffarben Farben;
            public Image Bild;
        }

        private static readonly ConditionalWeakTable<Button, Stil> Stile = new ConditionalWeakTable<Button, Stil>();

        /// <summary>
        /// Wendet den Stil an. Ohne <paramref name="farben"/> gelten die Farben des aktiven
        /// Farbschemas; ein Knopf in einem angemeldeten Fenster wird beim Wechsel neu gestaltet.
        /// </summary>
        public static void Anwenden(Button knopf, string symbol, Knopfart art, Knopffarben farben = null)
        {
            Stil stil = Stile.GetValue(knopf, k => new Stil());
            stil.Symbol = symbol;
            stil.Art = art;
            stil.Farben = farben;

            Knopffarben f = farben ?? (Farbschema.Aktiv && Farbschema.Dunkel ? Farbschema.DunkleKnopffarben() : new Knopffarben());
            Color grund, hover, schrift, rand;
            switch (art)
            {
                case Knopfart.Haupt:
                    grund = rand = f.Akzent; hover = f.AkzentHover; schrift = f.AkzentText; break;
                case Knopfart.Gefahr:
                    grund = rand = f.Gefahr; hover = f.GefahrHover; schrift = f.AkzentText; break;
                default:
                    grund = f.Flaeche; hover = f.FlaecheHover; schrift = f.Text; rand = f.Rand; break;
            }
            knopf.FlatStyle = FlatStyle.Flat;
            knopf.UseVisualStyleBackColor = false;
            knopf.BackColor = grund;
            knopf.ForeColor = schrift;
            knopf.FlatAppearance.BorderColor = rand;
            knopf.FlatAppearance.MouseOverBackColor = hover;
            knopf.FlatAppearance.BorderSize = art == Knopfart.PasswortAnzeigen ? 0 : 1;

            // The symbol is drawn into the button's image in the text colour.
            Image alt = stil.Bild;
            stil.Bild = null;
            if (Symbole.Gibt(symbol))
            {
                int groesse = Lesehilfe.Skaliere(16);
                Bitmap bild = new Bitmap(groesse, groesse);
                using (Graphics g = Graphics.FromImage(bild))
                    Symbole.Zeichne(g, symbol, new RectangleF(0, 0, groesse, groesse), schrift);
                stil.Bild = bild;
            }
            knopf.Image = stil.Bild;
            knopf.TextImageRelation = TextImageRelation.ImageBeforeText;
            alt?.Dispose();
        }

        /// <summary>Die Breite, die Text, Symbol, Innenabstand und Rand des Knopfs brauchen.</summary>
        public static int NoetigeBreite(Button knopf)
        {
            int breite = knopf.Padding.Horizontal + 2 * (knopf.FlatAppearance.BorderSize + Lesehilfe.Skaliere(8));
            if (!string.IsNullOrEmpty(knopf.Text))
                breite += TextRenderer.MeasureText(knopf.Text, knopf.Font).Width;
            if (knopf.Image != null)
                breite += knopf.Image.Width + (string.IsNullOrEmpty(knopf.Text) ? 0 : Lesehilfe.Skaliere(6));
            return breite;
        }

        /// <summary>Gestaltet einen Knopf neu, falls er über <see cref="Anwenden"/> gestaltet wurde.</summary>
        internal static bool Erneuern(Button knopf)
        {
            if (!Stile.TryGetValue(knopf, out Stil stil)) return false;
            Anwenden(knopf, stil.Symbol, stil.Art, stil.Farben);
            return true;
        }
    }

    /// <summary>
    /// Die Symbole der Oberfläche nach Namen. Die Zeichnungen selbst fehlen noch: jedes bekannte
    /// Symbol ist ein leerer Platzhalter.
    /// </summary>
    public static class Symbole
    {
        private static readonly HashSet<string> Namen = new HashSet<string>(StringComparer.Ordinal)
        {
            "add", "apps_list", "arrow_clockwise", "arrow_import", "arrow_undo", "checkmark",
            "chevron_down", "chevron_left", "chevron_right", "chevron_up", "contact_card", "delete",
            "dismiss", "edit", "eye", "eye_off", "key", "lock_closed", "note", "open",
            "panel_left_contract", "panel_left_expand", "payment", "person", "star", "star_off"
        };

        /// <summary>Ob es das Symbol gibt.</summary>
        public static bool Gibt(string name)
        {
            return name != null && Namen.Contains(name);
        }

        /// <summary>Zeichnet das Symbol in die Fläche; unbekannte Namen zeichnen nichts.</summary>
        public static void Zeichne(Graphics g, string name, RectangleF flaeche, Color farbe)
        {
            // Blank placeholder: the glyph art is not part of the sources.
        }
    }
}
