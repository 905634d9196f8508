/*
 * Derives laenge bytes from input key material in two steps. First, HMAC-SHA256 of the input under
 * the salt gives a pseudorandom key. That key then drives a chain of HMAC blocks until enough
 * output bytes exist.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace WelraNo.Abgleich
{
    /// <summary>
    /// HKDF nach RFC 5869 mit SHA-256
    /// </summary>
    public static class Hkdf
    {
        public static byte[] Ableiten(byte[] eingabe, byte[] salz, byte[] info, int laenge)
        {
            if (eingabe == null) throw new ArgumentNullException("eingabe");
            // The one-byte counter allows at most 255 blocks of 32 bytes, which is 8160 bytes.
            if (laenge < 1 || laenge > 255 * 32) throw new ArgumentOutOfRangeException("laenge");
            info = info ?? new byte[0];

            byte[] prk;
            // A null or empty salt becomes 32 zero bytes, the SHA-256 output length.
            using (var hmac = new HMACSHA256(salz == null || salz.Length == 0 ? new byte[32] : salz))
                prk = hmac.ComputeHash(eingabe);

            var ergebnis = new byte[laenge];
            var block = new byte[0];
            try
            {
                using (var hmac = new HMACSHA256(prk))
                {
                    int erzeugt = 0;
                    int zaehler = 1;
                    while (erzeugt < laenge)
                    {
                        // Each block hashes the previous block, then info, then the counter byte.
                        // For example, laenge 40 takes block 1 whole and the first 8 bytes of
                        // block 2.
                        byte[] daten = new byte[block.Length + info.Length + 1];
                        Buffer.BlockCopy(block, 0, daten, 0, block.Length);
                        Buffer.BlockCopy(info, 0, daten, block.Length, info.Length);
                        daten[daten.Length - 1] = (byte)zaehler;
                        // Intermediate buffers are zeroed as soon as they are used, and the
                        // pseudorandom key is zeroed in the finally block, so only the output
                        // array survives.
                        Array.Clear(block, 0, block.Length);
                        block = hmac.ComputeHash(daten);
                        Array.Clear(daten, 0, daten.Length);
                        int n = Math.Min(block.Length, laenge - erzeugt);
                        Buffer.BlockCopy(block, 0, ergebnis, erzeugt, n);
                        erzeugt += n;
                        zaehler++;
                    }
                }
            }
            finally
            {
                Array.Clear(prk, 0, prk.Length);
                Array.Clear(block, 0, block.Length);
            }
            return ergebnis;
        }
    }
}
