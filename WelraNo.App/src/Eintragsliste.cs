using System;
using System.Drawing;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>
    /// Die Liste der Einträge: Sortierpfeil im Spaltenkopf, Webseiten als Verweis,
    /// abgelaufene und bald ablaufende Einträge markiert.
    /// </summary>
    internal sealed class Eintragsliste : ListView
    {
        /// <summary>Die Spalten, deren Nummer außerhalb der Liste gelesen wird.</summary>
        internal static class Spalte
        {
            internal const int Benutzer = 1;
            internal const int Webseite = 2;
            internal const int GeaendertAm = 4;
        }

        private int _sortSpalte = -1;
        private bool _absteigend;

        public Eintragsliste()
        {
            View = View.Details;
            FullRowSelect = true;
            HideSelection = false;
            ShowItemToolTips = true;
            OwnerDraw = true;
            DoubleBuffered = true;
        }

        /// <summary>Die Spalte, deren Adressen als Verweis erscheinen; -1 für keine.</summary>
        internal int LinkSpalte { get; set; } = -1;

        /// <summary>So viele Tage vor dem Ablauf gilt ein Eintrag als bald ablaufend.</summary>
        internal int AblaufVorlaufTage { get; set; } = 14;

        /// <summary>Ob der Titel abgelaufener und bald ablaufender Einträge markiert wird.</summary>
        internal bool MitAblaufmarke { get; set; } = true;

        /// <summary>True, wenn der Text eine http- oder https-Adresse ist (ohne Schema gilt https).</summary>
        internal static bool IstLink(string text)
        {
            string adresse = (text ?? string.Empty).Trim();
            if (adresse.Length == 0) return false;
            if (!adresse.Contains("://")) adresse = "https://" + adresse;
            return Uri.TryCreate(adresse, UriKind.Absolute, out Uri ziel)
                && (ziel.Scheme == Uri.UriSchemeHttp || ziel.Scheme == Uri.UriSchemeHttps)
                && ziel.Host.Length > 0;
        }

        /// <summary>1: abgelaufen; 0: läuft innerhalb der Vorlauftage ab; -1: weder noch.</summary>
        internal int AblaufStand(Eintrag eintrag)
        {
            if (eintrag == null || !eintrag.Ablaeuft) return -1;
            DateTime jetzt = DateTime.UtcNow;
            if (eintrag.AblaufAm <= jetzt) return 1;
            return eintrag.AblaufAm <= jetzt.AddDays(AblaufVorlaufTage) ? 0 : -1;
        }

        /// <summary>Zeigt den Sortierpfeil an der Spalte; -1 zeigt keinen.</summary>
        internal void SortierungZeigen(int spalte, bool absteigend)
        {
            _sortSpalte = spalte;
            _absteigend = absteigend;
            Invalidate(true);
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            // The system's header is light; in the dark scheme it would carry the list's light text.
            if (Farbschema.Dunkel)
            {
                using (SolidBrush grund = new SolidBrush(Farbschema.Farbe(SystemColors.Control)))
                    e.Graphics.FillRectangle(grund, e.Bounds);
                using (Pen rand = new Pen(Farbschema.Farbe(SystemColors.ControlDark)))
                    e.Graphics.DrawRectangle(rand, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            }
            else e.DrawBackground();
            Rectangle flaeche = Rectangle.Inflate(e.Bounds, -4, 0);
            if (e.ColumnIndex == _sortSpalte)
            {
                // Triangle of the size the main window reserves for it in its column widths.
                int halb = Math.Max(4, Font.Height / 3);
                int mitteX = flaeche.Right - halb - 2;
                int mitteY = e.Bounds.Top + e.Bounds.Height / 2;
                Point[] pfeil = _absteigend
                    ? new[] { new Point(mitteX - halb, mitteY - halb / 2), new Point(mitteX + halb, mitteY - halb / 2), new Point(mitteX, mitteY + halb / 2) }
                    : new[] { new Point(mitteX - halb, mitteY + halb / 2), new Point(mitteX + halb, mitteY + halb / 2), new Point(mitteX, mitteY - halb / 2) };
                using (SolidBrush pinsel = new SolidBrush(Farbschema.Farbe(SystemColors.GrayText)))
                    e.Graphics.FillPolygon(pinsel, pfeil);
                flaeche.Width -= 2 * halb + 6;
            }
            TextRenderer.DrawText(e.Graphics, e.Header.Text, Font, flaeche, ForeColor, Ausrichtung(e.Header.TextAlign));
        }

        protected override void OnDrawItem(DrawListViewItemEventArgs e)
        {
            // Details view: every cell is drawn in OnDrawSubItem.
            if (View != View.Details) e.DrawDefault = true;
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            bool gewaehlt = e.Item.Selected;
            Color hinter = gewaehlt ? SystemColors.Highlight : BackColor;
            Color farbe = gewaehlt ? SystemColors.HighlightText : e.Item.ForeColor;
            Font schrift = e.Item.Font;
            bool verweis = e.ColumnIndex == LinkSpalte && IstLink(e.SubItem.Text);
            if (!gewaehlt && verweis) farbe = Farbschema.Farbe(SystemColors.HotTrack);
            if (!gewaehlt && e.ColumnIndex == 0 && MitAblaufmarke && e.Item.Tag is Eintrag eintrag)
            {
                int stand = AblaufStand(eintrag);
                if (stand > 0) farbe = Farbschema.Farbe(Color.Firebrick);
                else if (stand == 0) farbe = Farbschema.Farbe(Color.DarkOrange);
            }
            using (SolidBrush pinsel = new SolidBrush(hinter))
                e.Graphics.FillRectangle(pinsel, e.Bounds);
            Font unterstrichen = verweis ? new Font(schrift, schrift.Style | FontStyle.Underline) : null;
            try
            {
                TextRenderer.DrawText(e.Graphics, e.SubItem.Text, unterstrichen ?? schrift,
                    Rectangle.Inflate(e.Bounds, -4, 0), farbe, Ausrichtung(e.Header.TextAlign));
            }
            finally
            {
                unterstrichen?.Dispose();
            }
        }

        private static TextFormatFlags Ausrichtung(HorizontalAlignment ausrichtung)
        {
            TextFormatFlags art = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            if (ausrichtung == HorizontalAlignment.Right) return art | TextFormatFlags.Right;
            if (ausrichtung == HorizontalAlignment.Center) return art | TextFormatFlags.HorizontalCenter;
            return art;
        }
    }
}
