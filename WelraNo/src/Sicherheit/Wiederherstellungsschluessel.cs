using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Sodium;

namespace WelraNo.Sicherheit
{
    /// <summary>
    /// Notfallblatt: 32 Zufallsbytes in 24 Wörter der BIP39-Liste kodiert. Kein
    /// Schutz gegen eigene Unachtsamkeit (wer die Wörter auf dem Schreibtisch liegen hat,
    /// braucht kein Passwort mehr).
    ///
    /// Kodierung wie in BIP39: 256 Bit Nutzbytes + 8 Bit Prüfbyte (SHA256, erstes
    /// Byte) in 264 Bits, je 11 Bits sind ein Wort. Die acht Prüfbits erkennen
    /// die meisten Lesefehler.
    /// </summary>
    public static class Wiederherstellungsschluessel
    {
        public const int Bytes = 32;
        public const int Woerter = 24;

        /// <summary>Ein frischer Schlüssel aus dem Zufallsgenerator von libsodium.</summary>
        public static byte[] Erzeugen()
        {
            return SodiumCore.GetRandomBytes(Bytes);
        }

        /// <summary>Die 24 einzelnen Wörter des Schlüssels.</summary>
        public static string[] ZuWoertern(byte[] schluessel)
        {
            if (schluessel == null || schluessel.Length != Bytes)
                throw new ArgumentException("32 Byte erwartet.", "schluessel");
            byte pruef = Pruefbyte(schluessel);
            var wortliste = Wortliste.Bip39Englisch;
            var ergebnis = new string[Woerter];
            // 24 words × 11 bits = 264 bits, which is 256 key bits plus 8 check bits.
            for (int w = 0; w < Woerter; w++)
            {
                int wert = 0;
                for (int bit = 0; bit < 11; bit++)
                    wert = (wert << 1) | Bit(schluessel, pruef, w * 11 + bit);
                ergebnis[w] = wortliste[wert];
            }
            return ergebnis;
        }

        /// <summary>
        /// Die 32 Byte aus den 24 Wörtern des Notfallblatts. FormatException, wenn ein Wort
        /// nicht auf der Liste steht, nicht genau 24 da sind oder die Prüfsumme
        /// nicht aufgeht.
        /// </summary>
        public static byte[] AusWoertern(IEnumerable<string> eingabe)
        {
            // Null and blank entries are removed before counting, so extra spaces do not change
            // the word count.
            var woerter = (eingabe ?? Enumerable.Empty<string>())
                .Select(w => (w ?? string.Empty).Trim()).Where(w => w.Length > 0).ToArray();
            if (woerter.Length != Woerter)
                throw new FormatException("Das Notfallblatt hat 24 Wörter, eingegeben sind " + woerter.Length + ".");

            var bits = new int[Woerter * 11];
            for (int w = 0; w < Woerter; w++)
            {
                // Index also accepts an unambiguous prefix of four or more letters.
                int index = Wortliste.Index(woerter[w]);
                if (index < 0)
                    throw new FormatException("Wort " + (w + 1) + " („" + woerter[w] + "“) steht nicht auf der Liste.");
                for (int bit = 0; bit < 11; bit++)
                    bits[w * 11 + bit] = (index >> (10 - bit)) & 1;
            }
            var schluessel = new byte[Bytes];
            for (int i = 0; i < 256; i++)
                if (bits[i] == 1)
                    schluessel[i / 8] |= (byte)(0x80 >> (i % 8));
            int pruef = 0;
            for (int bit = 0; bit < 8; bit++)
                pruef = (pruef << 1) | bits[256 + bit];
            // The bit array is cleared before the comparison, so it is wiped on both outcomes.
            Array.Clear(bits, 0, bits.Length);
            if (pruef != Pruefbyte(schluessel))
            {
                // The key is wiped before the exception leaves the method.
                Array.Clear(schluessel, 0, schluessel.Length);
                throw new FormatException("Die Prüfsumme passt nicht. Ein Wort ist falsch oder zwei sind vertauscht.");
            }
            return schluessel;
        }

        private static byte Pruefbyte(byte[] schluessel)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(schluessel)[0];
        }

        /// <summary>Bit <paramref name="position"/>, die ersten 256 aus dem Schlüssel, danach die acht Prüfbits.</summary>
        private static int Bit(byte[] schluessel, byte pruef, int position)
        {
            var quelle = position < 256 ? schluessel[position / 8] : pruef;
            return (quelle >> (7 - (position % 8))) & 1;
        }
    }
}
