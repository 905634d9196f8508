using System;
using System.Collections.Generic;
using System.Text;
using Sodium;

namespace WelraNo.Sicherheit {

    /// <summary>
    /// Erzeugt eine Passphrase aus Wörtern der BIP-39-Liste (2048 Wörter). Jedes Wort
    /// trägt 11 Bit, 6 Wörter ergeben also 66 Bit.
    /// </summary>
    public static class PassphraseGenerator {

        /// <summary>
        /// Wörter für eine starke Hauptpassphrase – 66 Bit.
        /// </summary>
        public const int StandardWoerter = 6;

        public static GeschuetzterWert Erzeugen(int woerter = StandardWoerter, char trenner = '-') {
            // Allows 4 to 12 words, which is 44 to 132 bits at 11 bits each.
            if (woerter < 4 || woerter > 12)
                throw new ArgumentOutOfRangeException(nameof(woerter), "Zwischen 4 und 12 Wörtern.");

            IReadOnlyList<string> liste = Wortliste.Bip39Englisch;
            var sb = new StringBuilder();
            for (var i = 0; i < woerter; i++) {
                if (i > 0) sb.Append(trenner);
                // The index is drawn uniformly below liste.Count, so each of the 2048 words is
                // equally likely.
                sb.Append(liste[SodiumCore.GetRandomNumber(liste.Count)]);
            }
            var ergebnis = sb.ToString();

            // Der lesbare Text kann nicht sicher gelöscht werden (string); er wird sofort
            // in einen GeschuetzterWert umgewandelt.
            sb.Clear();
            return GeschuetzterWert.AusText(ergebnis);
        }
    }
}
