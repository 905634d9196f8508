using System;
using System.Security.Cryptography;
using System.Text;
using Sodium;

namespace WelraNo.Sicherheit {
    /// <summary>
    /// Hält ein Geheimnis im Arbeitsspeicher unkenntlich: als Rohdaten und eine
    /// gleich lange Maske, die bei jedem Erzeugen neu ausgewürfelt wird. Ohne die
    /// Maske ist nur Zufall zu sehen. Nur kurz entschlüsseln, Kopie benutzen,
    /// nicht referenzieren.
    /// </summary>
    public sealed class GeschuetzterWert : IDisposable {

        private byte[] _maske;
        private byte[] _daten;

        private GeschuetzterWert(byte[] klar) {
            // The mask is at least one byte long, even for empty input. Only its first klar.Length
            // bytes are used.
            _maske = SodiumCore.GetRandomBytes(Math.Max(klar.Length, 1));
            _daten = new byte[klar.Length];
            // Each byte is stored XORed with its mask byte. KlarBytes XORs again to restore it.
            for (var i = 0; i < klar.Length; i++) _daten[i] = (byte)(klar[i] ^ _maske[i]);
        }

        public static GeschuetzterWert AusBytes(byte[] klar) {
            if (klar == null) throw new ArgumentNullException(nameof(klar));
            return new GeschuetzterWert(klar);
        }

        public static GeschuetzterWert AusText(string text) {
            // null is treated as empty text and gives an empty value.
            var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            try { return new GeschuetzterWert(bytes); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        public int  Laenge    { get { Pruefen(); return _daten.Length; } }
        /// <summary>
        /// IstLeer throws ObjectDisposedException after Dispose. IstGeleert is the check that never
        /// throws.
        /// </summary>
        public bool IstLeer   => Laenge == 0;
        /// <summary>Die Rohdaten sind gelöscht; <see cref="Dispose"/> ist idempotent.</summary>
        public bool IstGeleert => _daten == null;

        /// <summary>Kopie der maskierten Rohdaten.</summary>
        internal byte[] RohdatenFuerTest {
            get {
                Pruefen();
                return (byte[])_daten.Clone();
            }
        }

        /// <summary>Entschlüsselte Kopie. Aufrufer putzen sie sofort wieder.</summary>
        public byte[] KlarBytes() {
            Pruefen();
            var ergebnis = new byte[_daten.Length];
            for (var i = 0; i < ergebnis.Length; i++) ergebnis[i] = (byte)(_daten[i] ^ _maske[i]);
            return ergebnis;
        }

        /// <summary>String kann nicht gezielt gelöscht werden – Aufrufer hält ihn nicht lange.</summary>
        public string AlsText() {
            var bytes = KlarBytes();
            try { return Encoding.UTF8.GetString(bytes); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// The copy gets a fresh mask, so its stored bytes differ from this instance's.
        /// </summary>
        public GeschuetzterWert Kopie() {
            var bytes = KlarBytes();
            try { return new GeschuetzterWert(bytes); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>Zeitunabhängiger Vergleich bei gleicher Länge.</summary>
        public bool GleichWie(GeschuetzterWert anderer) {
            if (anderer == null) return false;
            var a = KlarBytes();
            var b = anderer.KlarBytes();
            try {
                // Zwei leere Werte gelten als gleich.
                if (a.Length != b.Length) return false;
                if (a.Length == 0) return true;
                // Reached only with equal lengths that are not zero.
                return Utilities.Compare(a, b);
            }
            finally {
                Array.Clear(a, 0, a.Length);
                Array.Clear(b, 0, b.Length);
            }
        }

        public void Dispose() {
            // A second call returns here, so Dispose may be called any number of times. After it,
            // every member that reads the data throws.
            if (_daten == null) return;
            Array.Clear(_daten, 0, _daten.Length);
            Array.Clear(_maske, 0, _maske.Length);
            _daten = null;
            _maske = null;
        }

        private void Pruefen() {
            if (_daten == null) throw new ObjectDisposedException(nameof(GeschuetzterWert));
        }
    }
}
