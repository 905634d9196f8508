/*
 * Provides the ChaCha20 keystream that masks protected XML values, and the steps that move those
 * values between the XML text and annotations. InnererStrom hashes a 64-byte key with SHA-512 to
 * get the ChaCha20 key and nonce. GeschuetzteKnoten then XORs each protected Value element in
 * document order against one shared, advancing keystream. The position carries over from value to
 * value, so reading and writing must visit the protected elements in the same order, each starting
 * from a fresh stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using WelraNo.Sicherheit;
using Sodium;

namespace WelraNo.Kdbx
{
    /// <summary>
    /// Der ChaCha20-Byteschlüsselstrom des KDBX-Formats (IETF-Variante, RFC 8439).
    /// Der Schlüsselstrom wird erst bei Bedarf erzeugt und dabei schrittweise vergrößert.
    /// </summary>
    internal sealed class ChaCha20Schluesselstrom : IDisposable
    {
        private readonly byte[] _schluessel;
        private readonly byte[] _nonce;
        /// <summary>
        /// Offset of the next unused keystream byte; it only grows, so within one instance no
        /// keystream byte serves two values.
        /// </summary>
        private int _position;
        /// <summary>
        /// Keystream generated so far, always starting at stream offset zero; it is regenerated as
        /// a whole when it must grow.
        /// </summary>
        private byte[] _vorrat = new byte[0];

        public ChaCha20Schluesselstrom(byte[] schluessel32, byte[] nonce12)
        {
            if (schluessel32 == null || schluessel32.Length != 32)
            {
                throw new ArgumentException("32 Byte Schlüssel erwartet.", nameof(schluessel32));
            }

            if (nonce12 == null || nonce12.Length != 12)
            {
                throw new ArgumentException("12 Byte Nonce erwartet.", nameof(nonce12));
            }

            _schluessel = (byte[])schluessel32.Clone();
            _nonce = (byte[])nonce12.Clone();
        }

        /// <summary>
        /// XORs the data in place with the next keystream bytes, so the same call both encrypts and
        /// decrypts. Example: after a 10-byte value, a following 5-byte value uses keystream bytes
        /// 10 to 14.
        /// </summary>
        public void Verknuepfen(byte[] daten)
        {
            Sicherstellen(_position + daten.Length);
            for (var i = 0; i < daten.Length; i++)
            {
                daten[i] ^= _vorrat[_position + i];
            }

            _position += daten.Length;
        }

        private void Sicherstellen(int benoetigt)
        {
            if (_vorrat.Length >= benoetigt)
            {
                return;
            }

            // Grows to at least twice the old size and at least 4096 bytes, so small requests do
            // not regenerate the stream each time; with 4096 bytes held and 5000 needed, 8192 are
            // produced.
            var neu = Math.Max(benoetigt, Math.Max(4096, _vorrat.Length * 2));
            var altVorrat = _vorrat;
            // Encrypting zeros yields the raw keystream from its start, so the new buffer repeats
            // the old one as its prefix and offsets already used keep their bytes.
            _vorrat = StreamEncryption.EncryptChaCha20Ietf(new byte[neu], _nonce, _schluessel);
            // The old buffer is wiped only after the replacement exists, so no keystream copy
            // stays behind in memory.
            Array.Clear(altVorrat, 0, altVorrat.Length);
        }

        public void Dispose()
        {
            Array.Clear(_vorrat, 0, _vorrat.Length);
            Array.Clear(_schluessel, 0, _schluessel.Length);
            Array.Clear(_nonce, 0, _nonce.Length);
        }
    }

    /// <summary>
    /// Der innere Schlüsselstrom, mit dem die geschützten Werte des Tresors verschlüsselt werden.
    /// </summary>
    internal static class InnererStrom
    {
        public const uint ChaCha20Kennung = 3;

        /// <summary>Schlüssel und Nonce werden aus einem einzigen SHA-512-Aufruf abgeschnitten.</summary>
        public static ChaCha20Schluesselstrom Erzeugen(byte[] schluessel64)
        {
            byte[] hash;
            using (var sha512 = SHA512.Create())
            {
                hash = sha512.ComputeHash(schluessel64);
            }

            // Bytes 0 to 31 of the 64-byte hash become the key and bytes 32 to 43 the nonce; the
            // last 20 bytes are not used.
            var schluessel = new byte[32];
            var nonce = new byte[12];
            Buffer.BlockCopy(hash, 0, schluessel, 0, 32);
            Buffer.BlockCopy(hash, 32, nonce, 0, 12);
            try
            {
                return new ChaCha20Schluesselstrom(schluessel, nonce);
            }
            finally
            {
                // The constructor clones key and nonce, so the hash and the local key can be wiped
                // even though the stream is returned.
                Array.Clear(hash, 0, hash.Length);
                Array.Clear(schluessel, 0, schluessel.Length);
            }
        }
    }

    /// <summary>
    /// Geschützte Texte und andere Knoten mit <c>Protected="True"</c> werden mit dem inneren Schlüsselstrom
    /// Base64-kodiert eingefügt.
    /// </summary>
    internal static class GeschuetzteKnoten
    {
        public static bool IstGeschuetzt(System.Xml.Linq.XElement wert)
        {
            // The attribute is compared case-insensitively, so "true" also counts; a missing
            // attribute means unprotected.
            var attribut = wert.Attribute("Protected");
            return attribut != null && string.Equals(attribut.Value, "True", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Direkt nach dem Lesen des XML-Baums: Geheim in den Annotationsspeicher, Knoten leeren.</summary>
        public static void NachDemLesenSchuetzen(System.Xml.Linq.XDocument dokument, ChaCha20Schluesselstrom strom)
        {
            // The matches are collected into a list first, so the loop does not enumerate the tree
            // while it changes element values.
            var geschuetzt = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(dokument.Descendants("Value"), IstGeschuetzt));
            foreach (var wert in geschuetzt)
            {
                // Invalid Base64 throws FormatException, which KdbxDatei.Lesen reports as a
                // damaged protected value. The decrypted bytes move into a GeschuetzterWert
                // annotation, and the element text is emptied so the XML no longer holds them.
                var bytes = Convert.FromBase64String(wert.Value);
                strom.Verknuepfen(bytes);
                wert.AddAnnotation(GeschuetzterWert.AusBytes(bytes));
                Array.Clear(bytes, 0, bytes.Length);
                wert.Value = string.Empty;
            }
        }

        /// <summary>
        /// Direkt vor dem Schreiben: geschützte Werte Base64-kodiert einsetzen. Das Ergebnis zurückgeben, damit
        /// der Aufrufer die Knoten danach wieder leert und der Geschützte Speicher nicht doppelt im Klartext liegt.
        /// </summary>
        public static List<System.Xml.Linq.XElement> ZumSchreibenFuellen(System.Xml.Linq.XDocument dokument, ChaCha20Schluesselstrom strom)
        {
            var gefuellt = new List<System.Xml.Linq.XElement>();
            foreach (var wert in System.Linq.Enumerable.ToList(dokument.Descendants("Value")))
            {
                var annotation = wert.Annotation<GeschuetzterWert>();
                var istGeschuetzt = IstGeschuetzt(wert);
                // Elements with neither the Protected flag nor an annotation are left untouched.
                // An annotated element without the flag is written as plain Base64 without the
                // keystream.
                if (!istGeschuetzt && annotation == null)
                {
                    continue;
                }

                // A Protected element without an annotation yields zero bytes, consumes no
                // keystream and is written as an empty string.
                var bytes = annotation != null ? annotation.KlarBytes() : new byte[0];
                if (istGeschuetzt)
                {
                    strom.Verknuepfen(bytes);
                }

                wert.Value = Convert.ToBase64String(bytes);
                Array.Clear(bytes, 0, bytes.Length);
                gefuellt.Add(wert);
            }

            return gefuellt;
        }
        /// <summary>
        /// KdbxDatei calls this in a finally after saving, so the Base64 text leaves the tree again
        /// even when saving throws.
        /// </summary>
        public static void NachDemSchreibenLeeren(List<System.Xml.Linq.XElement> gefuellt)
        {
            foreach (var wert in gefuellt)
            {
                wert.Value = string.Empty;
            }
        }
    }
}
