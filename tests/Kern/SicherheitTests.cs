/*
 * Tests the password and passphrase generators, the strength levels, TOTP codes, the security
 * report and the leaked-password check. The report test builds one entry per kind of finding and
 * checks which titles each kind lists. The leak test feeds DatenleckPruefung a fake HTTP handler
 * that records every path requested, so the test sees both the counts found and the requests that
 * went out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Xunit;

namespace WelraNo.Tests.Kern
{
    public class SicherheitTests
    {
        [Fact]
        public void PasswortUndPassphrase()
        {
            using (var pw = PasswortGenerator.Erzeugen(new PasswortOptionen { Laenge = 16, Sonderzeichen = false }))
            {
                var text = pw.AlsText();
                Assert.Equal(16, text.Length);
                // With special characters off, 16 characters still hold at least one upper-case
                // letter, one lower-case letter and one digit.
                Assert.True(text.Any(char.IsUpper) && text.Any(char.IsLower) && text.Any(char.IsDigit));
                Assert.True(text.All(char.IsLetterOrDigit));
            }
            using (var satz = PassphraseGenerator.Erzeugen(7, '.'))
            {
                var woerter = satz.AlsText().Split('.');
                Assert.Equal(7, woerter.Length);
                // Seven words joined by '.', each one taken from the BIP39 English list.
                Assert.All(woerter, w => Assert.Contains(w, Wortliste.Bip39Englisch));
            }
            // With every character class switched off there is nothing to draw from, so an
            // ArgumentException is expected.
            Assert.Throws<ArgumentException>(() => PasswortGenerator.Erzeugen(new PasswortOptionen
                { Grossbuchstaben = false, Kleinbuchstaben = false, Ziffern = false, Sonderzeichen = false }));
        }

        /// <summary>
        /// Six words from the list rate Mittel, and eight rate Stark.
        /// </summary>
        [Theory]
        [InlineData("Sommer2024!", Staerke.Schwach)]
        [InlineData("abandon-ability-able-about-above-absent", Staerke.Mittel)]
        [InlineData("abandon-ability-able-about-above-absent-absorb-abstract", Staerke.Stark)]
        [InlineData("kX9#mQ2$vL7@pR4!", Staerke.Stark)]
        public void StaerkeStufen(string passwort, Staerke erwartet)
        {
            using (var pw = Hilfen.Text(passwort)) Assert.Equal(erwartet, StaerkePruefung.Bewerten(pw).Stufe);
        }

        [Fact]
        public void TotpAusUri()
        {
            // RFC 6238 test vector (SHA-1, secret "12345678901234567890").
            Totp totp;
            Assert.True(Totp.TryParse("otpauth://totp/Bank:anna?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&digits=8&issuer=Bank", out totp));
            var epoche = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The codes at 59 s and at 1111111109 s after the epoch match the 8-digit SHA-1
            // values.
            Assert.Equal("94287082", totp.Code(epoche.AddSeconds(59)));
            Assert.Equal("07081804", totp.Code(epoche.AddSeconds(1111111109)));
            // With a 30-second step, 59 s lies 29 s into its window, which leaves 1 second.
            Assert.Equal(1, totp.RestSekunden(epoche.AddSeconds(59)));
            // A URI asking for the steam encoder is refused.
            Assert.False(Totp.TryParse("otpauth://totp/x?secret=GEZDGNBV&encoder=steam", out totp));
        }

        [Fact]
        public void BerichtFindetJedeArt()
        {
            using (var t = Tresor.Neu("t", Hilfen.Kdf()))
            {
                var schwach = Hilfen.Anmeldung(t, "A", "a", "kurz", "https://a.example");
                var doppelt1 = Hilfen.Anmeldung(t, "B", "b", "Lange-Sichere-Phrase-99!", "https://b.example");
                Hilfen.Anmeldung(t, "C", "c", "Lange-Sichere-Phrase-99!", "https://c.example");
                var http = Hilfen.Anmeldung(t, "D", "d", "Anderes-Sicheres-Pw-77?", "http://d.example");
                Hilfen.Anmeldung(t, "Router", "r", "Noch-Ein-Sicheres-Pw-55", "http://192.168.1.1");
                var abgelaufen = Hilfen.Anmeldung(t, "E", "e", "Ganz-Anderes-Pw-Nummer-1", "https://e.example");
                abgelaufen.SetzeAblauf(DateTime.UtcNow.AddDays(-1));
                var bald = Hilfen.Anmeldung(t, "F", "f", "Ganz-Anderes-Pw-Nummer-2", "https://f.example");
                // An expiry 5 days away counts as LaeuftBald, and one a day past counts as
                // Abgelaufen.
                bald.SetzeAblauf(DateTime.UtcNow.AddDays(5));
                // Leak counts are keyed by the entry's Kennung, and 12 known leaks mark D.
                var leck = new Dictionary<string, long> { [http.Kennung] = 12 };

                var befunde = Sicherheitsbericht.Erstellen(t, new BerichtOptionen(), DateTime.UtcNow, leck);
                Func<BefundArt, IEnumerable<string>> titel = art => befunde.Where(b => b.Art == art).Select(b => b.Eintrag.Titel);
                Assert.Equal(new[] { "A" }, titel(BefundArt.Schwach));
                Assert.Equal(new[] { "B", "C" }, titel(BefundArt.Doppelt));
                Assert.Equal(new[] { "D" }, titel(BefundArt.KeinHttps));
                Assert.Equal(new[] { "E" }, titel(BefundArt.Abgelaufen));
                Assert.Equal(new[] { "F" }, titel(BefundArt.LaeuftBald));
                Assert.Equal(new[] { "D" }, titel(BefundArt.Datenleck));
                // No password is old yet at creation.
                Assert.Empty(titel(BefundArt.Alt));

                // A year on, every password counts as old; an ignored entry gives nothing.
                schwach.BerichtIgnorieren = true;
                var spaeter = Sicherheitsbericht.Erstellen(t, new BerichtOptionen(), DateTime.UtcNow.AddDays(400));
                // 400 days on, the six entries that are not ignored all count as old, and A,
                // marked as ignored, gives no finding of any kind.
                Assert.Equal(6, spaeter.Count(b => b.Art == BefundArt.Alt));
                Assert.DoesNotContain(spaeter, b => b.Eintrag.Titel == "A");
            }
        }

        private sealed class Bereiche : HttpMessageHandler
        {
            internal readonly List<string> Anfragen = new List<string>();

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken abbruch)
            {
                // Every requested path is recorded, so the test can count the requests and see
                // what was sent.
                Anfragen.Add(anfrage.RequestUri.AbsolutePath);
                // SHA-1("password") = 5BAA61E4C9B93F3F0682250B6CF8331B7EE68FD8
                var text = anfrage.RequestUri.AbsolutePath == "/range/5BAA6"
                    ? "0018A45C4D1DEF81644B54AB7F969B88D65:1\r\n1E4C9B93F3F0682250B6CF8331B7EE68FD8:3861493\r\n"
                    : "0018A45C4D1DEF81644B54AB7F969B88D65:0\r\n";
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(text) });
            }
        }

        [Fact]
        public async Task DatenleckPruefungFragtNurDenAnfang()
        {
            var bereiche = new Bereiche();
            using (var pruefung = new DatenleckPruefung(bereiche))
            using (var bekannt = Hilfen.Text("password"))
            using (var unbekannt = Hilfen.Text("Lange-Sichere-Phrase-99!"))
            {
                // The request path carries only the first five hex digits of the hash, and the
                // count comes from the line with the matching suffix.
                Assert.Equal(3861493, await pruefung.AnzahlAsync(bekannt));
                Assert.Equal(3861493, await pruefung.AnzahlAsync(bekannt));
                Assert.Equal(0, await pruefung.AnzahlAsync(unbekannt));
            }
            // The second call for the same prefix is answered from the cache.
            Assert.Equal(2, bereiche.Anfragen.Count);
            Assert.Equal("/range/5BAA6", bereiche.Anfragen[0]);
        }
    }
}
