/*
 * Derives key material from a composite key with Argon2id through libsodium's binary password
 * hash. The salt, iterations and memory come from the KDF parameters. The public overload fixes
 * the output at 32 bytes, and the internal one lets the caller choose the length. Size limits,
 * parameters libsodium refuses and out-of-memory all surface as KdbxFehler of kind
 * NichtUnterstuetzt.
 */
using System;

namespace WelraNo.Kdbx
{
    /// <summary>
    /// Die speicherharte Schlüsselableitung Argon2id (RFC 9106).
    /// </summary>
    public static class Argon2
    {
        /// <summary>Leitet aus dem zusammengesetzten Schlüssel einen 32 Byte langen Transformationsschlüssel ab.</summary>
        public static byte[] Ableiten(byte[] zusammengesetzterSchluessel, KdfParameter p)
        {
            return Ableiten(zusammengesetzterSchluessel, p, 32);
        }

        internal static byte[] Ableiten(byte[] eingabe, KdfParameter p, int laenge)
        {
            if (eingabe == null)
            {
                throw new ArgumentNullException(nameof(eingabe));
            }

            // Speicher is cast to int for libsodium below, so values above int.MaxValue are turned
            // away here instead of wrapping into a wrong memory size.
            if (p.Speicher > int.MaxValue || p.Iterationen > long.MaxValue)
            {
                throw new KdbxFehler(KdbxFehlerArt.NichtUnterstuetzt, "Die Schlüsselableitung dieses Tresors braucht mehr als 2 GiB Speicher.");
            }

            try
            {
                return Sodium.PasswordHash.ArgonHashBinary(
                    eingabe, p.Salz, (long)p.Iterationen, (int)p.Speicher, laenge,
                    Sodium.PasswordHash.ArgonAlgorithm.Argon_2ID13);
            }
            catch (ArgumentException ex)
            {
                // Parameter values the Sodium wrapper refuses arrive as ArgumentException and are
                // reported by exception type name only.
                throw new KdbxFehler(KdbxFehlerArt.NichtUnterstuetzt, "Die Schlüsselableitung dieses Tresors lässt sich mit libsodium nicht berechnen (" + ex.GetType().Name + ").");
            }
            catch (OutOfMemoryException)
            {
                throw new KdbxFehler(KdbxFehlerArt.NichtUnterstuetzt, "Für die Schlüsselableitung reicht der freie Arbeitsspeicher nicht.");
            }
        }
    }
}
