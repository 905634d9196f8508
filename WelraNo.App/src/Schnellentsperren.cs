/*
 * Data classes for quick unlock. SchnellentsperrStand is the JSON-serialized state: a
 * failed-attempt count, an optional Windows Hello entry, an optional code entry and a pending hint
 * with its shown flags. EinrichtErgebnis reports the outcome of a setup. Byte arrays are cleared
 * through Schnellentsperren.Leeren when the state is disposed or its ways are removed.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using WelraNo.Kdbx;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>
    /// Gespeicherter Stand der Schnellentsperrung: Windows Hello oder ein Kurzcode statt
    /// des Hauptpassworts.
    /// </summary>
    internal sealed class SchnellentsperrStand : IDisposable
    {
        public int Fehlversuche;

        public bool NurHauptpasswort;

        public string TresorPfad;

        public HelloEintrag Hello;
        public CodeEintrag Code;
        /// <summary>
        /// Derived from the two entries and excluded from JSON, so it is never stored.
        /// </summary>
        [JsonIgnore] internal bool HatGespeichertenWeg { get { return Hello != null || Code != null; } }

        public string Hinweis;
        public bool HinweisImFensterGezeigt;
        public bool HinweisImBrowserGezeigt;

        public void Dispose()
        {
            if (Hello != null) Hello.Leeren();
            if (Code != null) Code.Leeren();
        }

        /// <summary>
        /// Clears the byte arrays first, then drops both entries, so HatGespeichertenWeg becomes
        /// false.
        /// </summary>
        internal void WegeLoeschen() { Dispose(); Hello = null; Code = null; }

        /// <summary>
        /// A new hint resets both shown flags, so it is shown again in the window and in the
        /// browser.
        /// </summary>
        internal void HinweisSetzen(string text) { Hinweis = text; HinweisImFensterGezeigt = HinweisImBrowserGezeigt = false; }
    }

    internal sealed class HelloEintrag
    {
        public string Kennung;
        public byte[] Herausforderung;
        public byte[] Nonce;
        public byte[] Inhalt;

        internal void Leeren()
        {
            Schnellentsperren.Leeren(Herausforderung);
            Schnellentsperren.Leeren(Nonce);
            Schnellentsperren.Leeren(Inhalt);
        }
    }

    internal sealed class CodeEintrag
    {
        public byte[] Blob;
        public long LetzterSchritt;

        /// <summary>Nur im Speicher, nie gespeichert.</summary>
        [JsonIgnore] public byte[] Geheimnis;
        /// <summary>
        /// Also kept only in memory; Leeren clears it together with Geheimnis and the stored Blob.
        /// </summary>
        [JsonIgnore] public byte[] Schluessel;

        internal void Leeren() { Schnellentsperren.Leeren(Geheimnis); Schnellentsperren.Leeren(Schluessel); Schnellentsperren.Leeren(Blob); }
    }

    internal sealed class EinrichtErgebnis
    {
        internal bool Eingerichtet { get; private set; }
        internal string Meldung { get; private set; }

        /// <summary>
        /// Abgebrochen and Fehler both leave Eingerichtet false; only Fehler carries a Meldung.
        /// </summary>
        internal static EinrichtErgebnis Ok() { return new EinrichtErgebnis { Eingerichtet = true }; }
        internal static EinrichtErgebnis Abgebrochen() { return new EinrichtErgebnis(); }
        internal static EinrichtErgebnis Fehler(string meldung) { return new EinrichtErgebnis { Meldung = meldung }; }
    }
}
