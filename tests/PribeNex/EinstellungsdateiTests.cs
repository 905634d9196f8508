using System;
using System.IO;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    public class EinstellungsdateiTests : IDisposable
    {
        private readonly string ordner = Path.Combine(Path.GetTempPath(), "pn-" + Guid.NewGuid().ToString("N"));

        public EinstellungsdateiTests() { Directory.CreateDirectory(ordner); }

        public void Dispose() { Directory.Delete(ordner, true); }

        [Fact]
        public void FehlendeDateiOderFehlenderOrdnerGibtNull()
        {
            Assert.Null(Einstellungsdatei.Lies(Path.Combine(ordner, "einstellungen.json")));
            Assert.Null(Einstellungsdatei.Lies(Path.Combine(ordner, "fehlt", "einstellungen.json")));
        }

        [Fact]
        public void SchreibenErsetztDieDateiOhneMarkeUndOhneNebendatei()
        {
            string pfad = Path.Combine(ordner, "einstellungen.json");
            Einstellungsdatei.Schreibe(pfad, "{\"Dunkel\":false}", Einstellungsdatei.Utf8OhneMarke);
            Einstellungsdatei.Schreibe(pfad, "{\"Dunkel\":true}", Einstellungsdatei.Utf8OhneMarke);

            Assert.Equal("{\"Dunkel\":true}", Einstellungsdatei.Lies(pfad));
            Assert.Equal((byte)'{', File.ReadAllBytes(pfad)[0]);
            Assert.Single(Directory.GetFiles(ordner));
            Assert.False(Einstellungsdatei.IstUnvollstaendig(Einstellungsdatei.Lies(pfad) + "\r\n"));
        }

        [Fact]
        public void AbgebrochenesSchreibenWirdErkanntUndDieDateiBeiseitegelegt()
        {
            string pfad = Path.Combine(ordner, "einstellungen.json");
            File.WriteAllText(pfad, "{\"Dunkel\": true,");

            Assert.True(Einstellungsdatei.IstUnvollstaendig(Einstellungsdatei.Lies(pfad)));
            Assert.True(Einstellungsdatei.IstUnvollstaendig("\0\0\0\0"));
            Assert.True(Einstellungsdatei.IstUnvollstaendig(" \r\n"));

            Einstellungsdatei.Beiseitelegen(pfad);
            Assert.Null(Einstellungsdatei.Lies(pfad));
            Assert.Equal("{\"Dunkel\": true,", File.ReadAllText(Assert.Single(Directory.GetFiles(ordner, "*.defekt"))));
        }
    }
}
