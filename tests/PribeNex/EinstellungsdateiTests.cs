/*
 * Covers the settings-file helper in a temporary folder. Lies returns null when the file or its
 * folder is missing. Schreibe replaces the content in place as UTF-8 without a byte-order mark and
 * leaves no other file behind. IstUnvollstaendig flags text that is cut off, blank or made of null
 * bytes, and Beiseitelegen moves such a file aside under a ".defekt" name.
 */
using System;
using System.IO;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    public class EinstellungsdateiTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own folder, which xUnit removes through Dispose after the test.
        /// </summary>
        readonly Kern.Ordner ordner = new Kern.Ordner();

        public void Dispose() { ordner.Dispose(); }

        [Fact]
        public void FehlendeDateiOderFehlenderOrdnerGibtNull()
        {
            Assert.Null(Einstellungsdatei.Lies(ordner.Datei("einstellungen.json")));
            Assert.Null(Einstellungsdatei.Lies(Path.Combine(ordner.Pfad, "fehlt", "einstellungen.json")));
        }

        [Fact]
        public void SchreibenErsetztDieDateiOhneMarkeUndOhneNebendatei()
        {
            string pfad = ordner.Datei("einstellungen.json");
            Einstellungsdatei.Schreibe(pfad, "{\"Dunkel\":false}", Einstellungsdatei.Utf8OhneMarke);
            Einstellungsdatei.Schreibe(pfad, "{\"Dunkel\":true}", Einstellungsdatei.Utf8OhneMarke);

            Assert.Equal("{\"Dunkel\":true}", Einstellungsdatei.Lies(pfad));
            // The first byte is the brace itself, so no byte-order mark comes before it.
            Assert.Equal((byte)'{', File.ReadAllBytes(pfad)[0]);
            Assert.Single(Directory.GetFiles(ordner.Pfad));
            // Line breaks after complete JSON do not count as an unfinished write.
            Assert.False(Einstellungsdatei.IstUnvollstaendig(Einstellungsdatei.Lies(pfad) + "\r\n"));
        }

        [Fact]
        public void AbgebrochenesSchreibenWirdErkanntUndDieDateiBeiseitegelegt()
        {
            string pfad = ordner.Datei("einstellungen.json");
            File.WriteAllText(pfad, "{\"Dunkel\": true,");

            Assert.True(Einstellungsdatei.IstUnvollstaendig(Einstellungsdatei.Lies(pfad)));
            Assert.True(Einstellungsdatei.IstUnvollstaendig("\0\0\0\0"));
            Assert.True(Einstellungsdatei.IstUnvollstaendig(" \r\n"));

            Einstellungsdatei.Beiseitelegen(pfad);
            // After Beiseitelegen nothing is left at the path, so Lies returns null as for a
            // missing file, while the broken content survives unchanged in the only ".defekt"
            // file.
            Assert.Null(Einstellungsdatei.Lies(pfad));
            Assert.Equal("{\"Dunkel\": true,", File.ReadAllText(Assert.Single(Directory.GetFiles(ordner.Pfad, "*.defekt"))));
        }
    }
}
