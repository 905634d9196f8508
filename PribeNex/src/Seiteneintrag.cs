using System;
using System.Drawing;

namespace PribeNex
{
    /// <summary>Ein Eintrag oder eine Gruppenüberschrift der <see cref="Seitenleiste"/>.</summary>
    public sealed class Seiteneintrag
    {
        public string Text { get; set; }
        public bool IstGruppe { get; set; }
        public string Symbol { get; set; }
        /// <summary>Der Tipp; ohne Angabe zeigt die Leiste den Namen.</summary>
        public string Hinweis { get; set; }
        public Action Klick { get; set; }
        /// <summary>Ein gesperrter Eintrag trägt ein Schloss und zeigt beim Klick nur seinen <see cref="Sperrgrund"/>.</summary>
        public bool Gesperrt { get; set; }
        public string Sperrgrund { get; set; } = string.Empty;
    }

    /// <summary>Die Farben der <see cref="Seitenleiste"/>; vorbelegt mit denen des hellen Schemas.</summary>
    public sealed class Seitenleistenfarben
    {
        public Color Flaeche { get; set; } = Color.White;
        public Color Hover { get; set; } = Color.FromArgb(243, 246, 250);
        public Color Auswahl { get; set; } = Color.FromArgb(225, 236, 252);
        public Color Akzent { get; set; } = Color.FromArgb(31, 111, 235);
        public Color AkzentDunkel { get; set; } = Color.FromArgb(23, 88, 196);
        public Color Text { get; set; } = Color.FromArgb(35, 45, 58);
        public Color TextSchwach { get; set; } = Color.FromArgb(100, 110, 122);
        public Color Linie { get; set; } = Color.FromArgb(218, 223, 230);
    }
}
