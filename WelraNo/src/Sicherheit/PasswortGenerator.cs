using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sodium;

namespace WelraNo.Sicherheit {

    public sealed class PasswortOptionen {
        public int  Laenge              = 20;
        public bool Grossbuchstaben      = true;
        public bool Kleinbuchstaben     = true;
        public bool Ziffern             = true;
        public bool Sonderzeichen       = true;
        public bool OhneVerwechselbare  = true;
        /// <summary>Zeichenvorrat, aus dem die Sonderzeichen gezogen werden.</summary>
        public string SonderzeichenVorrat = "!#$%&*+-=?@_";
    }

    /// <summary>
    /// Zufällige Passwörter mit frei wählbarem Zeichenvorrat.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Alle aktiven Gruppen kommen mindestens einmal vor, der Rest zufällig aus dem
    /// Gesamtvorrat, dann wird gemischt. Der Zufall kommt aus libsodium und ist
    /// gleichverteilt (ohne Modulo-Verzerrung).
    /// </para>
    /// <para>
    /// Mit <see cref="PasswortOptionen.OhneVerwechselbare"/> fallen die Zeichen aus
    /// <see cref="Verwechselbare"/> aus allen Gruppen heraus.
    /// </para>
    /// </remarks>
    public static class PasswortGenerator {

        public const int MindestLaenge = 8;
        public const int HoechstLaenge = 128;

        /// <summary>Zeichen, die bei <see cref="PasswortOptionen.OhneVerwechselbare"/> herausgefiltert werden.</summary>
        public const string Verwechselbare = "0Oo1lI|";

        public static GeschuetzterWert Erzeugen(PasswortOptionen o) {
            if (o == null) throw new ArgumentNullException(nameof(o));
            if (o.Laenge < MindestLaenge || o.Laenge > HoechstLaenge)
                throw new ArgumentOutOfRangeException(
                    nameof(o), "Länge zwischen " + MindestLaenge + " und " + HoechstLaenge + ".");

            var gruppen = new List<string>();
            if (o.Grossbuchstaben)   gruppen.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZ");
            if (o.Kleinbuchstaben)  gruppen.Add("abcdefghijklmnopqrstuvwxyz");
            if (o.Ziffern)          gruppen.Add("0123456789");
            if (o.Sonderzeichen && !string.IsNullOrEmpty(o.SonderzeichenVorrat))
                gruppen.Add(o.SonderzeichenVorrat);

            // The filter also applies to the custom special set, so a "|" in it disappears. With
            // the defaults, 24 upper, 24 lower, 8 digits and 12 specials leave 68 characters.
            if (o.OhneVerwechselbare)
                gruppen = gruppen.Select(g => new string(g.Where(c => Verwechselbare.IndexOf(c) < 0).ToArray())).ToList();

            // Nach dem Filtern leere Gruppen fallen weg – aus ihnen lässt sich nichts ziehen.
            gruppen = gruppen.Where(g => g.Length > 0).ToList();
            if (gruppen.Count == 0)
                throw new ArgumentException("Wähle mindestens eine Zeichengruppe.", nameof(o));

            var z = new char[o.Laenge];
            var p = 0;
            // Puts one guaranteed character from each group first. There are at most four groups
            // and at least 8 positions, so this never overruns z.
            foreach (var g in gruppen) z[p++] = g[Zufall(g.Length)];

            // A character that appears in two groups appears twice here and is drawn twice as
            // often.
            var gesamt = string.Concat(gruppen);
            for (; p < z.Length; p++) z[p] = gesamt[Zufall(gesamt.Length)];

            // Fisher–Yates shuffle, so the guaranteed characters do not stay at the front.
            for (var i = z.Length - 1; i > 0; i--) {
                var j  = Zufall(i + 1);
                var t  = z[i]; z[i] = z[j]; z[j] = t;
            }

            // A non-ASCII special character becomes several UTF-8 bytes, so the byte length can
            // exceed Laenge.
            var klar = Encoding.UTF8.GetBytes(z);
            Array.Clear(z, 0, z.Length);
            try {
                return GeschuetzterWert.AusBytes(klar);
            } finally {
                Array.Clear(klar, 0, klar.Length);
            }
        }

        private static int Zufall(int obergrenze) => SodiumCore.GetRandomNumber(obergrenze);
    }
}
