/*
 * Builds and reads the recovery file. The combined vault key is sealed with libsodium's secret box
 * under the recovery key, behind a 29-byte header of four identification bytes, one version byte
 * and the 24-byte nonce. Oeffnen checks the header and reverses Erstellen, and it reports a bad
 * header or a failed decryption as a KdbxFehler.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Sodium;
using WelraNo.Kdbx;

namespace WelraNo.Sicherheit {

    /// <summary>
    /// Wickelt den Tresor-Schlüssel in einen Umschlag, den nur der
    /// Wiederherstellungsschlüssel öffnet (XSalsa20-Poly1305).
    /// </summary>
    /// <remarks>
    /// Dieser Umschlag steht <b>getrennt von der KDBX-Datei</b> in einer eigenen
    /// Notfalldatei neben dem Tresor.
    /// </remarks>
    public static class Notfallumschlag {

        /// <summary>Dateiversion des Umschlags.</summary>
        private const byte Version = 1;
        private const int  NonceLaenge  = 24;
        /// <summary>
        /// The header is 4 + 1 + 24 = 29 bytes, and the sealed data starts at this offset.
        /// </summary>
        private const int  Kopf         = 4 + 1 + NonceLaenge;

        /// <summary>
        /// Pfad der Notfalldatei zu einem Tresor – per Konvention neben der Datei.
        /// </summary>
        public static string PfadZu(string tresorPfad) => tresorPfad + ".notfall";

        public static byte[] Erstellen(byte[] zusammengesetzterSchluessel,
                                       byte[] wiederherstellungsschluessel) {
            var nonce = SecretBox.GenerateNonce();
            var box   = SecretBox.Create(zusammengesetzterSchluessel, nonce,
                                         wiederherstellungsschluessel);

            // Example: a 32-byte key yields a 48-byte box because the 16-byte authentication tag
            // is added, so the file has 29 + 48 = 77 bytes.
            var datei = new byte[Kopf + box.Length];
            Buffer.BlockCopy(Kennung, 0, datei, 0, Kennung.Length);
            datei[4] = Version;
            Buffer.BlockCopy(nonce, 0, datei, 5, NonceLaenge);
            Buffer.BlockCopy(box,   0, datei, Kopf, box.Length);
            return datei;
        }

        public static byte[] Oeffnen(byte[] umschlag, byte[] wiederherstellungsschluessel) {
            // Kopf + 16 = 45 bytes is the shortest file that can hold the header plus an
            // authentication tag. Shorter, foreign or other-version files are rejected before any
            // decryption is tried.
            if (umschlag == null || umschlag.Length < Kopf + 16
                || !umschlag.Take(4).SequenceEqual(Kennung) || umschlag[4] != Version)
                throw new KdbxFehler(KdbxFehlerArt.NotfallblattPasstNicht,
                    "Die Notfalldatei neben dem Tresor ist beschädigt.");

            var nonce  = new byte[NonceLaenge];
            var box    = new byte[umschlag.Length - Kopf];
            Buffer.BlockCopy(umschlag, 5, nonce, 0, NonceLaenge);
            Buffer.BlockCopy(umschlag, Kopf, box, 0, box.Length);

            try {
                return SecretBox.Open(box, nonce, wiederherstellungsschluessel);
            } catch (CryptographicException) {
                throw new KdbxFehler(KdbxFehlerArt.NotfallblattPasstNicht,
                    "Diese Wörter passen nicht zu diesem Tresor. Gilt vielleicht ein neueres Notfallblatt?");
            }
        }

        private static readonly byte[] Kennung = { 0x4D, 0x50, 0x4D, 0x4E };
    }
}
