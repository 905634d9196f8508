using System.Windows.Forms;

namespace WelraNo.App
{
    /// <summary>Die Haltungen des Helfers.</summary>
    internal enum Figurpose
    {
        Gruss,
        FehltVersteckt,
        SucheOhneErgebnis,
        Geschafft,
        Jubeln
    }

    /// <summary>
    /// Der Helfer, der in leeren Listen und bei Erfolgen erscheint. Seine Bilder fehlen hier:
    /// die Fläche bleibt leer (Platzhalter).
    /// </summary>
    internal sealed class Figur : Control
    {
        public Figur()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = System.Drawing.Color.Transparent;
        }

        /// <summary>Zeigt den Helfer in der Haltung.</summary>
        internal void Zeigen(Figurpose pose)
        {
            Visible = true;
            Invalidate();
        }
    }
}
