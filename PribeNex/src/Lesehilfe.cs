using System;
using System.Linq;

namespace PribeNex
{
    /// <summary>
    /// Globale Lese-Vergrößerung. Alle Fonts werden mit Faktor/100 skaliert.
    /// </summary>
    public static class Lesehilfe
    {
        /// <summary>Erlaubte Stufen in Prozent (100 = 100 %).</summary>
        public static readonly int[] Stufen = new[] { 80, 90, 100, 115, 130, 150 };

        private static int prozent = 100;

        /// <summary>Wird ausgelöst, wenn sich die Einstellung ändert.</summary>
        public static event EventHandler Geaendert;

        /// <summary>Aktuelle Stufe in Prozent.</summary>
        public static int Prozent => prozent;

        /// <summary>Faktor für Schriftgrößen (z.B. 1,15).</summary>
        public static float Faktor => prozent / 100f;

        /// <summary>Setzt die Stufe auf die nächstliegende erlaubte Stufe. Gibt true zurück wenn sich etwas änderte.</summary>
        public static bool Setze(int neu)
        {
            // Picks the step with the smallest distance; on a tie the smaller step wins because
            // OrderBy is stable, so 85 gives 80 and 1000 gives 150.
            var naehe = Stufen.OrderBy(s => Math.Abs(s - neu)).First();
            // Listeners are notified only on a real change.
            if (naehe == prozent) return false;
            prozent = naehe;
            // The sender is null because the class is static.
            Geaendert?.Invoke(null, EventArgs.Empty);
            return true;
        }

        /// <summary>Nächst größere Stufe. Gibt true zurück wenn sich etwas änderte.</summary>
        public static bool Groesser()
        {
            // Prozent is only ever set to a value from Stufen, so the index is found; at the top
            // step nothing changes.
            int i = Array.IndexOf(Stufen, prozent);
            return i < Stufen.Length - 1 && Setze(Stufen[i + 1]);
        }

        /// <summary>Nächst kleinere Stufe. Gibt true zurück wenn sich etwas änderte.</summary>
        public static bool Kleiner()
        {
            int i = Array.IndexOf(Stufen, prozent);
            return i > 0 && Setze(Stufen[i - 1]);
        }

        /// <summary>Setzt auf 100 % zurück. Gibt true zurück wenn sich etwas änderte.</summary>
        public static bool Zuruecksetzen() => Setze(100);

        /// <summary>Skaliert eine Float-Schriftgröße.</summary>
        public static float Skaliere(float basis) => basis * Faktor;

        /// <summary>Skaliert eine Int-Schriftgröße (z.B. Pixel).</summary>
        public static int Skaliere(int basis) => (int)Math.Round(basis * Faktor);

        /// <summary>
        /// Tastatur-Kürzel: Strg+Plus vergrößern, Strg+Minus verkleinern, Strg+0 zurücksetzen.
        /// Gibt true zurück wenn die Taste verarbeitet wurde.
        /// </summary>
        public static bool VerarbeiteTaste(System.Windows.Forms.Keys taste)
        {
            // Only Ctrl alone counts; Ctrl+Shift or Ctrl+Alt is not handled.
            if ((taste & System.Windows.Forms.Keys.Modifiers) != System.Windows.Forms.Keys.Control) return false;
            switch (taste & System.Windows.Forms.Keys.KeyCode)
            {
                case System.Windows.Forms.Keys.Oemplus:
                // The key counts as handled even when the step is already at its limit.
                case System.Windows.Forms.Keys.Add: Groesser(); return true;
                case System.Windows.Forms.Keys.OemMinus:
                case System.Windows.Forms.Keys.Subtract: Kleiner(); return true;
                case System.Windows.Forms.Keys.D0:
                case System.Windows.Forms.Keys.NumPad0: Zuruecksetzen(); return true;
                default: return false;
            }
        }
    }
}
