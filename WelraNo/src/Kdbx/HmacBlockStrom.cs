/*
 * Splits data into authenticated blocks and reads them back. Each block holds a 32-byte
 * HMAC-SHA-256, a 4-byte length and its bytes, and an empty block ends the sequence. Every block
 * has its own HMAC key, the SHA-512 of its index followed by the 64-byte HMAC key, and the MAC
 * also covers the index and length. A block moved to another position therefore fails
 * verification. The same file supplies the SHA-256, SHA-512 and HMAC helpers that the container
 * code uses for its header checks.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace WelraNo.Kdbx
{
    internal static class HmacBlockStrom
    {
        /// <summary>Feste Blockgröße der HMAC-Blockströme.</summary>
        public const int BlockGroesse = 1024 * 1024;

        /// <summary>Größter Block, der beim Lesen angenommen wird.</summary>
        public const int BlockGrenze = 64 * 1024 * 1024;

        /// <summary>
        /// KdbxDatei also calls this with index ulong.MaxValue to key the header HMAC, an index the
        /// block counter does not reach in practice.
        /// </summary>
        public static byte[] BlockSchluessel(ulong index, byte[] hmacSchluessel64)
        {
            return Sha512(BitConverter.GetBytes(index), hmacSchluessel64);
        }

        public static byte[] Schreiben(byte[] daten, byte[] hmacSchluessel64)
        {
            using (var aus = new MemoryStream())
            {
                ulong index = 0;
                var geschrieben = 0;
                // Cuts the data into 1 MiB blocks; for 2.5 MiB that gives blocks 0 and 1 of 1 MiB,
                // block 2 of 0.5 MiB and then the empty block 3.
                while (geschrieben < daten.Length)
                {
                    var laenge = Math.Min(BlockGroesse, daten.Length - geschrieben);
                    var block = new byte[laenge];
                    Buffer.BlockCopy(daten, geschrieben, block, 0, laenge);
                    BlockSchreiben(aus, index++, block, hmacSchluessel64);
                    // Each block copy is wiped once written, so the plaintext pieces do not pile
                    // up in memory.
                    Array.Clear(block, 0, block.Length);
                    geschrieben += laenge;
                }

                // The empty block with the next index marks the end. It is written even for empty
                // input, which then produces only block 0 with length zero.
                BlockSchreiben(aus, index, new byte[0], hmacSchluessel64);
                return aus.ToArray();
            }
        }

        /// <summary>
        /// Reads blocks up to the authenticated empty end block and returns the joined contents;
        /// the reader is left just past that block.
        /// </summary>
        public static byte[] Lesen(BinaryReader r, byte[] hmacSchluessel64)
        {
            try
            {
                using (var aus = new MemoryStream())
                {
                    ulong index = 0;
                    while (true)
                    {
                        var mac = r.ReadBytes(32);
                        if (mac.Length != 32)
                        {
                            throw Abgeschnitten();
                        }

                        var laenge = r.ReadInt32();
                        // The length is checked before ReadBytes, so a forged length cannot force
                        // a huge allocation. A negative length, one over 64 MiB or one beyond the
                        // remaining stream is reported as truncation.
                        if (laenge < 0 || laenge > BlockGrenze || laenge > r.BaseStream.Length - r.BaseStream.Position)
                        {
                            throw Abgeschnitten();
                        }

                        var block = r.ReadBytes(laenge);
                        if (block.Length != laenge)
                        {
                            throw Abgeschnitten();
                        }

                        // The MAC is verified before the block is used, and this includes the
                        // empty end block, so an unauthenticated end marker cannot cut the data
                        // short.
                        if (!KdfParameter.Gleich(BlockHmac(index, block, hmacSchluessel64), mac))
                        {
                            throw new KdbxFehler(KdbxFehlerArt.Beschaedigt, "Die Datei wurde verändert oder ist beschädigt (Block " + index + ").");
                        }

                        if (laenge == 0)
                        {
                            return aus.ToArray();
                        }

                        aus.Write(block, 0, laenge);
                        index++;
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // ReadInt32 at the end of the stream throws EndOfStreamException, which is turned
                // into the same truncation error.
                throw Abgeschnitten();
            }
        }

        internal static byte[] Sha256(params byte[][] teile)
        {
            using (var sha = SHA256.Create())
            {
                return Ueber(sha, teile);
            }
        }

        internal static byte[] Sha512(params byte[][] teile)
        {
            using (var sha = SHA512.Create())
            {
                return Ueber(sha, teile);
            }
        }

        internal static byte[] Hmac(byte[] schluessel, byte[] daten)
        {
            using (var mac = new HMACSHA256(schluessel))
            {
                return mac.ComputeHash(daten);
            }
        }

        /// <summary>
        /// Feeds the parts in order into one hash, which matches hashing their concatenation; with
        /// no parts the result is the hash of empty input.
        /// </summary>
        private static byte[] Ueber(HashAlgorithm h, byte[][] teile)
        {
            foreach (var t in teile)
            {
                h.TransformBlock(t, 0, t.Length, null, 0);
            }

            h.TransformFinalBlock(new byte[0], 0, 0);
            return h.Hash;
        }

        private static void BlockSchreiben(Stream aus, ulong index, byte[] daten, byte[] hmacSchluessel64)
        {
            var mac = BlockHmac(index, daten, hmacSchluessel64);
            aus.Write(mac, 0, 32);
            aus.Write(BitConverter.GetBytes(daten.Length), 0, 4);
            aus.Write(daten, 0, daten.Length);
        }

        /// <summary>
        /// The MAC runs over the 8-byte index, the 4-byte length and then the data under the
        /// per-block key. The derived key is wiped even if hashing throws.
        /// </summary>
        private static byte[] BlockHmac(ulong index, byte[] daten, byte[] hmacSchluessel64)
        {
            var schluessel = BlockSchluessel(index, hmacSchluessel64);
            try
            {
                using (var mac = new HMACSHA256(schluessel))
                {
                    var idx = BitConverter.GetBytes(index);
                    var len = BitConverter.GetBytes(daten.Length);
                    mac.TransformBlock(idx, 0, 8, null, 0);
                    mac.TransformBlock(len, 0, 4, null, 0);
                    mac.TransformFinalBlock(daten, 0, daten.Length);
                    return mac.Hash;
                }
            }
            finally
            {
                Array.Clear(schluessel, 0, schluessel.Length);
            }
        }

        private static KdbxFehler Abgeschnitten()
        {
            return new KdbxFehler(KdbxFehlerArt.Beschaedigt, "Die Datei ist abgeschnitten oder beschädigt.");
        }
    }
}
