/*
 * A PictureBox that works out, before each paint, how large its image will be drawn. When a
 * few-color image is enlarged, Pixelgrafik switches the Graphics to nearest-neighbor scaling, and
 * base.OnPaint then draws with those settings.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PribeNex
{
    // PictureBox mit harter Skalierung nur für niedrige Bildmarken.
    // Neue Programme erben das neue Verhalten hier ohne eigene Kopie.
    public class Pixelbildfeld : PictureBox
    {
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool ZuletztPixelgenau { get; private set; }
        protected override void OnPaint(PaintEventArgs pe)
        {
            // The flag is reset first, so it reports false when there is no image or when the
            // image is not enlarged.
            ZuletztPixelgenau = false;
            Image bild = Image;
            if (pe != null && bild != null)
            {
                Size ziel = Zielgroesse(bild.Size);
                if (Pixelgrafik.Einstellen(pe.Graphics, bild, ziel))
                    ZuletztPixelgenau = true;
            }
            base.OnPaint(pe);
        }
        Size Zielgroesse(Size bild)
        {
            Size feld = ClientSize;
            switch (SizeMode)
            {
                case PictureBoxSizeMode.StretchImage:
                    return feld;
                case PictureBoxSizeMode.Zoom:
                    if (bild.Width < 1 || bild.Height < 1) return Size.Empty;
                    double faktor = System.Math.Min(
                        (double)feld.Width / bild.Width, (double)feld.Height / bild.Height);
                    // Example: a 16x8 image in a 100x100 field gives the factor min(6.25, 12.5) =
                    // 6.25 and a target of 100x50.
                    return new Size((int)(bild.Width * faktor), (int)(bild.Height * faktor));
                // Other modes draw at the image's own size, so nothing counts as enlarged and the
                // default scaling stays.
                default:
                    return bild;
            }
        }
    }
}
