/*
 * Tests pairing a PC key with the phone and opening the phone's sealed answer. Koppeln yields the
 * key pair together with a salt and a MAC that the phone can verify using Z. Antwort builds an
 * answer the way the phone would. Oeffnen must accept that answer only for the right nonce, within
 * its time window, and unaltered.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sodium;
using WelraNo.Abgleich;
using WelraNo.Freigabe;
using Xunit;

namespace WelraNo.Tests.Kern
{
    public class FreigabeTests
    {
        /// <summary>What the phone sends: Z ‖ nonce ‖ Unix seconds (big-endian), sealed to the PC key.</summary>
        private static byte[] Antwort(byte[] z, byte[] nonce, DateTime zeit, byte[] oeffentlich)
        {
            var sekunden = BitConverter.GetBytes(new DateTimeOffset(zeit).ToUnixTimeSeconds());
            // BitConverter gives the machine's byte order, and reversing it gives big-endian order
            // on little-endian machines.
            Array.Reverse(sekunden);
            return SealedPublicKeyBox.Create(z.Concat(nonce).Concat(sekunden).ToArray(), oeffentlich);
        }

        [Fact]
        public void KoppelnUndAntwortOeffnen()
        {
            var z = Hilfen.Schluessel("Hauptpasswort");
            var k = FreigabeKrypto.Koppeln(z, "anna@example.org");
            Assert.Equal(new[] { 32, 32, 16, 32 }, new[] { k.Oeffentlich.Length, k.Geheim.Length, k.Salz.Length, k.Mac.Length });
            // The phone, knowing Z, can check that the key belongs to this account.
            using (var hmac = new HMACSHA256(Hkdf.Ableiten(z, k.Salz, Encoding.ASCII.GetBytes("WelraNo Freigabe v1"), 32)))
                Assert.Equal(k.Mac, hmac.ComputeHash(k.Oeffentlich.Concat(Encoding.UTF8.GetBytes("anna@example.org")).ToArray()));

            var nonce = FreigabeKrypto.NeueNonce();
            var code = FreigabeKrypto.Abgleichcode(nonce, k.Oeffentlich);
            Assert.Matches("^[0-9]{6}$", code);
            // The display form splits the six digits three and three, so 123456 shows as 123 456.
            Assert.Equal(code.Substring(0, 3) + " " + code.Substring(3), FreigabeKrypto.CodeAnzeige(code));

            var jetzt = DateTime.UtcNow;
            var antwort = Antwort(z, nonce, jetzt, k.Oeffentlich);
            // A sealed box adds 48 bytes to the plaintext, which is Z, the nonce and the 8 time
            // bytes.
            Assert.Equal(120, antwort.Length);
            var pc = new Kopplung { Oeffentlich = k.Oeffentlich, Geheim = k.Geheim };
            Assert.Equal(z, FreigabeKrypto.Oeffnen(antwort, pc, nonce, jetzt.AddSeconds(30)));

            // Another request's nonce, a stale answer, a changed byte: refused.
            Assert.Null(FreigabeKrypto.Oeffnen(antwort, pc, FreigabeKrypto.NeueNonce(), jetzt));
            // An answer opened 30 seconds late is accepted, but one opened 121 seconds late is
            // refused.
            Assert.Null(FreigabeKrypto.Oeffnen(antwort, pc, nonce, jetzt.AddSeconds(121)));
            antwort[50] ^= 1;
            Assert.Null(FreigabeKrypto.Oeffnen(antwort, pc, nonce, jetzt));
            pc.Leeren();
            // Checked through k.Geheim, the same array that was handed to pc.
            Assert.True(k.Geheim.All(b => b == 0));
        }
    }
}
