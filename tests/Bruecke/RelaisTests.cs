using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using WelraNo.Browser;
using WelraNo.Bruecke;
using Xunit;

namespace WelraNo.Tests.Bruecke
{
    /// <summary>
    /// The relay's parts before the pipe. The bridge process against the program's channel:
    /// App.BrowserTests.BrueckeLeitetWeiter.
    /// </summary>
    public class RelaisTests
    {
        private const string Chrome = "chrome-extension://" + BrowserVerbindung.EntwicklungKennung + "/";

        internal static byte[] Rahmen(string text)
        {
            var aus = new MemoryStream();
            Nachrichtenrahmen.Schreiben(aus, Encoding.UTF8.GetBytes(text));
            return aus.ToArray();
        }

        /// <summary>Runs the relay on one browser frame; no pipe of this name exists.</summary>
        private static byte[] Weiterleiten(byte[] eingabe)
        {
            var aus = new MemoryStream();
            Weiterleitung.Ausfuehren(new MemoryStream(eingabe), aus, Chrome, "WelraNo.Test.keiner", Path.GetTempPath());
            return aus.ToArray();
        }

        [Fact]
        public void UnbrauchbareAnfragenGebenUnbekanntImRahmen()
        {
            // No JSON, and an "art" that is no string: both answered by the bridge itself, framed.
            foreach (var anfrage in new[] { "abc", "{\"art\":5,\"seite\":\"https://a.example\"}" })
            {
                var antwort = Weiterleiten(Rahmen(anfrage));
                Assert.Equal(Rahmen("{\"ok\":false,\"fehler\":\"unbekannt\"}"), antwort);
            }
            // A closed input writes nothing.
            Assert.Empty(Weiterleiten(new byte[0]));
            // Over 64 KiB is refused before anything is read or sent.
            var zuLang = new byte[] { 1, 0, 1, 0 };
            Assert.Throws<InvalidDataException>(() => Weiterleiten(zuLang));
        }

        [Fact]
        public void HerkunftKommtAusDerBefehlszeile()
        {
            Assert.Equal(Chrome, Weiterleitung.Herkunft(new[] { Chrome }));
            // Firefox passes the manifest path first and the extension id second.
            Assert.Equal(BrowserVerbindung.FirefoxKennung,
                Weiterleitung.Herkunft(new[] { "/pfad/browser-firefox.json", BrowserVerbindung.FirefoxKennung }));
            Assert.Equal(string.Empty, Weiterleitung.Herkunft(new string[0]));
        }

        [Fact]
        public void GestartetWirdNurFuerUnsereErweiterungUndDieRechtenArten()
        {
            var leer = new JObject();
            Assert.True(Weiterleitung.DarfStarten(leer, "oeffnen", Chrome));
            Assert.True(Weiterleitung.DarfStarten(leer, "entsperren", Chrome));
            Assert.False(Weiterleitung.DarfStarten(leer, "entsperren", "chrome-extension://fremd/"));
            Assert.False(Weiterleitung.DarfStarten(leer, "suchen", Chrome));
            // "zustand" starts only with the JSON boolean true.
            Assert.False(Weiterleitung.DarfStarten(leer, "zustand", Chrome));
            Assert.False(Weiterleitung.DarfStarten(JObject.Parse("{\"starten\":\"true\"}"), "zustand", Chrome));
            Assert.True(Weiterleitung.DarfStarten(JObject.Parse("{\"starten\":true}"), "zustand", Chrome));
        }
    }
}
