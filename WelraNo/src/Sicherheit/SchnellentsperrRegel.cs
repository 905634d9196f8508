using System;

namespace WelraNo.Sicherheit {

    /// <summary>
    /// Zählt Fehlversuche beim schnellen Entsperren; nach fünf gilt nur noch das
    /// Hauptpasswort, bis es richtig eingegeben wurde.
    /// </summary>
    public sealed class SchnellentsperrRegel {

        public const int HoechstFehlversuche = 5;

        public SchnellentsperrRegel() : this(0, false) { }

        /// <param name="nurHauptpasswort">
        /// Bereits bekannter Zustand; bei ausgeschöpften Fehlversuchen gilt er ohnehin.
        /// </param>
        public SchnellentsperrRegel(int fehlversuche, bool nurHauptpasswort) {
            // Clamps a stored count into range: 9 becomes 5 and locks, and -3 becomes 0.
            Fehlversuche     = Math.Max(0, Math.Min(HoechstFehlversuche, fehlversuche));
            // A true passed in keeps the lock even with 0 failures, until Zuruecksetzen runs.
            NurHauptpasswort = nurHauptpasswort || Fehlversuche >= HoechstFehlversuche;
        }

        public int  Fehlversuche     { get; private set; }
        public bool NurHauptpasswort { get; private set; }

        public void Fehlversuch() {
            // The count stops at 5. Further failures only keep the lock in place.
            if (Fehlversuche < HoechstFehlversuche) Fehlversuche++;
            if (Fehlversuche >= HoechstFehlversuche) NurHauptpasswort = true;
        }

        public void HauptpasswortRichtig() => Zuruecksetzen();

        public void Zuruecksetzen() {
            Fehlversuche     = 0;
            NurHauptpasswort = false;
        }
    }
}
