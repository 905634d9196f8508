/*
 * Checks grouping of domains by the public suffix list, matching of pages by scheme, host and
 * port, and the length-prefixed message framing used toward the browser.
 */
using System.IO;
using System.Text;
using WelraNo.Browser;
using Xunit;

namespace WelraNo.Tests.Kern
{
    public class BrowserTests
    {
        [Fact]
        public void RegistrierbareDomainNachSuffixliste()
        {
            // Case and a trailing dot are dropped, and co.uk counts as one suffix, so the single
            // label before it forms the domain; the suffix alone gives null.
            Assert.Equal("bank.co.uk", RegistrierbareDomain.Ermitteln("login.Bank.co.uk."));
            Assert.Null(RegistrierbareDomain.Ermitteln("co.uk"));
            Assert.True(RegistrierbareDomain.GleicheDomain("a.example.com", "b.example.com"));
            // Private suffixes: two sites on github.io belong to different owners.
            Assert.False(RegistrierbareDomain.GleicheDomain("anna.github.io", "bert.github.io"));
            Assert.True(SeitenAbgleich.Passt("bank.example", "https://login.bank.example/start"));
            // A different scheme or a different port fails to match, even when the host is the
            // same.
            Assert.False(SeitenAbgleich.Passt("https://bank.example", "http://bank.example/"));
            Assert.False(SeitenAbgleich.Passt("http://192.168.1.1:8080", "http://192.168.1.1/"));
        }

        [Fact]
        public void Nachrichtenrahmen()
        {
            var strom = new MemoryStream();
            WelraNo.Browser.Nachrichtenrahmen.Schreiben(strom, Encoding.UTF8.GetBytes("{\"art\":\"zustand\"}"));
            // The first four bytes hold the length 17 of the JSON text, least significant byte
            // first.
            Assert.Equal(new byte[] { 17, 0, 0, 0 }, new[] { strom.ToArray()[0], strom.ToArray()[1], strom.ToArray()[2], strom.ToArray()[3] });
            strom.Position = 0;
            Assert.Equal("{\"art\":\"zustand\"}", Encoding.UTF8.GetString(WelraNo.Browser.Nachrichtenrahmen.Lesen(strom, 64)));
            // At a clean end of stream Lesen gives null; a limit of 16 below the 17-byte message,
            // a body shorter than its stated 5 bytes, and a cut-off length prefix all throw.
            Assert.Null(WelraNo.Browser.Nachrichtenrahmen.Lesen(strom, 64));

            strom.Position = 0;
            Assert.Throws<InvalidDataException>(() => WelraNo.Browser.Nachrichtenrahmen.Lesen(strom, 16));
            Assert.Throws<InvalidDataException>(() => WelraNo.Browser.Nachrichtenrahmen.Lesen(new MemoryStream(new byte[] { 5, 0, 0, 0, 1 }), 64));
            Assert.Throws<InvalidDataException>(() => WelraNo.Browser.Nachrichtenrahmen.Lesen(new MemoryStream(new byte[] { 5, 0 }), 64));
        }
    }
}
