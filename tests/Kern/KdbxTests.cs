/*
 * Tests reading KDBX files with altered headers: changed KDF settings must be reported as
 * unsupported, and broken or cut files as damaged. Aendern patches bytes in a freshly written file
 * and recomputes the header hash, so only the intended change remains. Eintrag builds the header
 * entries to search for and swap in. The calibration test checks the iteration count and how salts
 * are handled.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using WelraNo.Kdbx;
using WelraNo.Tresore;
using Xunit;

namespace WelraNo.Tests.Kern
{
    public class KdbxTests
    {
        /// <summary>
        /// The test searches for the first byte sequence and swaps in the second.
        /// </summary>
        private static readonly byte[] Argon2id = { 0x9E, 0x29, 0x8B, 0x19, 0x56, 0xDB, 0x47, 0x73, 0xB2, 0x3D, 0xFC, 0x3E, 0xC6, 0xF0, 0xA1, 0xE6 };
        private static readonly byte[] Argon2d = { 0xEF, 0x63, 0x6D, 0xDF, 0x8C, 0x29, 0x44, 0x4B, 0x91, 0xF7, 0xA9, 0xA4, 0x03, 0xE3, 0x0A, 0x0C };

        private static byte[] Datei(byte[] schluessel)
        {
            using (var t = Tresor.Neu("t", Hilfen.Kdf())) return KdbxDatei.Schreiben(t, schluessel);
        }

        /// <summary>Replaces the first occurrence of alt and fixes the header checksum, as another program would write it.</summary>
        private static byte[] Aendern(byte[] datei, byte[] alt, byte[] neu, bool pruefsummeAnpassen = true)
        {
            var d = (byte[])datei.Clone();
            // Finds the first match, and First throws if alt is absent; only neu.Length bytes are
            // overwritten, so a shorter neu changes just the start of the match.
            var stelle = Enumerable.Range(0, d.Length - alt.Length).First(i => d.Skip(i).Take(alt.Length).SequenceEqual(alt));
            Buffer.BlockCopy(neu, 0, d, stelle, neu.Length);
            // Header fields: id byte, 4-byte length, data; id 0 ends the header.
            var pos = 12;
            while (true)
            {
                var id = d[pos];
                pos += 5 + BitConverter.ToInt32(d, pos + 1);
                if (id == 0) break;
            }
            if (pruefsummeAnpassen)
                using (var sha = SHA256.Create()) Buffer.BlockCopy(sha.ComputeHash(d, 0, pos), 0, d, pos, 32);
            return d;
        }

        private static byte[] Eintrag(byte typ, char name, byte[] wert)
        {
            // The layout is a type byte, a 32-bit name length of 1, the one-character name, a
            // 32-bit value length with only its low byte set (so values of up to 255 bytes), then
            // the value.
            return new byte[] { typ, 1, 0, 0, 0, (byte)name, (byte)wert.Length, 0, 0, 0 }.Concat(wert).ToArray();
        }

        public static TheoryData<byte[], byte[], KdbxFehlerArt> Faelle()
        {
            // Each case pairs bytes found in a normally written file with their replacement and
            // the error kind expected.
            return new TheoryData<byte[], byte[], KdbxFehlerArt>
            {
                // Parallelism 2, Argon2d and two passes are refused, not reported as a wrong password.
                { Eintrag(4, 'P', BitConverter.GetBytes(1u)), Eintrag(4, 'P', BitConverter.GetBytes(2u)), KdbxFehlerArt.NichtUnterstuetzt },
                { Argon2id, Argon2d, KdbxFehlerArt.NichtUnterstuetzt },
                { Eintrag(5, 'I', BitConverter.GetBytes(3ul)), Eintrag(5, 'I', BitConverter.GetBytes(2ul)), KdbxFehlerArt.NichtUnterstuetzt },
                { Eintrag(4, 'V', BitConverter.GetBytes(0x13u)), Eintrag(4, 'V', BitConverter.GetBytes(0x10u)), KdbxFehlerArt.NichtUnterstuetzt },
            };
        }

        [Theory]
        [MemberData(nameof(Faelle))]
        public void AndereKdfWirdAlsNichtUnterstuetztGemeldet(byte[] alt, byte[] neu, KdbxFehlerArt erwartet)
        {
            var schluessel = Hilfen.Schluessel("pw");
            var datei = Aendern(Datei(schluessel), alt, neu);
            Assert.Equal(erwartet, Assert.Throws<KdbxFehler>(() => KdbxDatei.Lesen(datei, schluessel)).Art);
        }

        [Fact]
        public void KopfFehlerUndAbgeschnitteneDateiSindBeschaedigt()
        {
            var schluessel = Hilfen.Schluessel("pw");
            var datei = Datei(schluessel);
            // Changing one byte without fixing the checksum must give Beschaedigt.
            var verfaelscht = Aendern(datei, Argon2id, new byte[] { 0x9F }, pruefsummeAnpassen: false);
            Assert.Equal(KdbxFehlerArt.Beschaedigt, Assert.Throws<KdbxFehler>(() => KdbxDatei.Lesen(verfaelscht, schluessel)).Art);
            // A file cut short by 40 bytes and a three-byte file both count as damaged too.
            Assert.Equal(KdbxFehlerArt.Beschaedigt, Assert.Throws<KdbxFehler>(() => KdbxDatei.Lesen(datei.Take(datei.Length - 40).ToArray(), schluessel)).Art);
            Assert.Equal(KdbxFehlerArt.Beschaedigt, Assert.Throws<KdbxFehler>(() => KdbxDatei.Lesen(new byte[] { 1, 2, 3 }, schluessel)).Art);
        }

        [Fact]
        public void KalibrierungUndVergleich()
        {
            // A 300 ms target gives more than the minimum number of passes; the salt is 16 bytes,
            // and MitNeuemSalz draws a different one.
            var kdf = KdfKalibrierung.Messen(TimeSpan.FromMilliseconds(300), 1024 * 1024);
            Assert.True(kdf.Iterationen > 3);
            Assert.Equal(16, kdf.Salz.Length);
            Assert.False(KdfParameter.Gleich(kdf.Salz, kdf.MitNeuemSalz().Salz));
            // Gleich is false for null and for arrays of different lengths, and true only for
            // equal bytes.
            Assert.False(KdfParameter.Gleich(null, null));
            Assert.False(KdfParameter.Gleich(new byte[2], new byte[3]));
            Assert.True(KdfParameter.Gleich(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
        }
    }
}
