using System;
using System.Collections.Generic;
using System.Linq;

namespace WelraNo.Sicherheit
{
    public sealed class StaerkeErgebnis
    {
        public StaerkeErgebnis(double bits, Staerke stufe, string hinweis)
        {
            Bits = bits;
            Stufe = stufe;
            Hinweis = hinweis;
        }

        public double Bits { get; }
        public Staerke Stufe { get; }
        public string Hinweis { get; }
    }

    /// <summary>
    /// Schätzt die Stärke eines Passwortes. Eine Passphrase aus Wörtern der
    /// BIP39-Liste (11 Bit je Wort) wird nach der Zahl ihrer Wörter bewertet,
    /// alles andere nach Zeichensatz-Breite und Länge.
    /// </summary>
    public static class StaerkePruefung
    {
        /// <summary>Unter dieser Länge ist ein Passwort schwach, egal wie divers die Zeichen sind.</summary>
        public const int MindestLaenge = 12;

        private static HashSet<string> _woerter;

        public static StaerkeErgebnis Bewerten(GeschuetzterWert passwort)
        {
            var text = passwort.AlsText();
            // The length rule comes first, so a short four-word passphrase is still weak.
            if (text.Length < MindestLaenge)
                return new StaerkeErgebnis(0, Staerke.Schwach, "Mindestens " + MindestLaenge + " Zeichen.");

            double? passphrase = PassphraseBits(text);
            // Passphrase bits replace the character estimate; the two are not added.
            double bits = passphrase ?? ZeichenBits(text);
            // Below 60 bits is weak, 60 to 79 is medium, 80 and up is strong. Four words give 44,
            // six give 66, eight give 88.
            if (bits < 60)
                return new StaerkeErgebnis(bits, Staerke.Schwach,
                    "Zu leicht zu erraten. Nimm mehr Zeichen oder eine Passphrase aus mehreren Wörtern.");
            if (bits < 80)
                return new StaerkeErgebnis(bits, Staerke.Mittel, "Ausreichend.");
            return new StaerkeErgebnis(bits, Staerke.Stark, "Stark.");
        }

        /// <summary>
        /// Besteht das Passwort aus mindestens vier Wörtern der BIP39-Liste,
        /// die Bits der Passphrase, sonst null.
        /// </summary>
        private static double? PassphraseBits(string text)
        {
            var teile = text.Split(new[] { '-', ' ', '_', '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length < 4)
                return null;
            if (_woerter == null)
                _woerter = new HashSet<string>(Wortliste.Bip39Englisch, StringComparer.Ordinal);
            // Words are lowercased before the ordinal lookup, so capitalised words still match.
            if (!teile.All(t => _woerter.Contains(t.ToLowerInvariant())))
                return null;
            return teile.Length * 11.0;
        }

        /// <summary>Entropieschätzung aus Zeichensatz-Breite mal Länge, mit Dämpfung wegen Wiederholungen.</summary>
        private static double ZeichenBits(string text)
        {
            int zeichensatz = 0;
            if (text.Any(c => c < 128 && char.IsLower(c))) zeichensatz += 26;
            if (text.Any(c => c < 128 && char.IsUpper(c))) zeichensatz += 26;
            if (text.Any(char.IsDigit)) zeichensatz += 10;
            if (text.Any(c => c < 128 && !char.IsLetterOrDigit(c))) zeichensatz += 33;
            if (text.Any(c => c >= 128)) zeichensatz += 30;
            // Twelve characters of lowercase letters and digits give 12 × log2(36) ≈ 62 bits.
            // Max(…, 2) keeps the logarithm at one bit or more.
            double bits = text.Length * Math.Log(Math.Max(zeichensatz, 2), 2);
            // Halved when fewer than half the characters are distinct, e.g. 12 characters with
            // only 5 different ones.
            if (text.Distinct().Count() * 2 < text.Length)
                bits /= 2; // viele wiederholte Zeichen
            return bits;
        }
    }
}
