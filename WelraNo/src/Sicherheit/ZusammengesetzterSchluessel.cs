/*
 * Turns the master password into the 32-byte composite key by hashing its plain bytes with SHA-256
 * and hashing that result again. The plain bytes and the first hash are wiped even if hashing
 * throws, and KdbxDatei passes the result on to Argon2.
 */
using System;
using System.Security.Cryptography;
using WelraNo.Sicherheit;

namespace WelraNo.Sicherheit
{
    /// <summary>
    /// Bildet aus dem Hauptpasswort den Schlüssel für einen KDBX-Tresor.
    /// </summary>
    public static class ZusammengesetzterSchluessel
    {
        /// <summary>SHA-256, zweimal hintereinander.</summary>
        public static byte[] AusHauptpasswort(GeschuetzterWert hauptpasswort)
        {
            if (hauptpasswort == null)
            {
                throw new ArgumentNullException(nameof(hauptpasswort));
            }

            var klar = hauptpasswort.KlarBytes();
            byte[] einmal = null;
            try
            {
                using (var sha = SHA256.Create())
                {
                    einmal = sha.ComputeHash(klar);
                    // One SHA256 instance serves both rounds, because ComputeHash resets its state
                    // after each call.
                    return sha.ComputeHash(einmal);
                }
            }
            finally
            {
                Array.Clear(klar, 0, klar.Length);
                if (einmal != null)
                {
                    Array.Clear(einmal, 0, einmal.Length);
                }
            }
        }
    }
}
