using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace WelraNo.Sicherheit
{
    /// <summary>
    /// Eingebettete BIP39-Wortliste (2048 Wörter). Sie dient zwei Zwecken:
    /// dem Notfallblatt und dem Erkennen von Passphrasen.
    /// </summary>
    public static class Wortliste
    {
        private const string Ressource = "WelraNo.Wortlisten.bip39-english.txt";

        private static string[] _woerter;
        private static Dictionary<string, int> _index;

        /// <summary>Die 2048 Wörter in ihrer Reihenfolge.</summary>
        public static IReadOnlyList<string> Bip39Englisch
        {
            get
            {
                if (_woerter == null)
                    Laden();
                return _woerter;
            }
        }

        /// <summary>Rohfassung der eingebetteten Datei, für Tests.</summary>
        internal static byte[] RohdatenFuerTest()
        {
            using (var strom = typeof(Wortliste).Assembly.GetManifestResourceStream(Ressource))
            using (var speicher = new MemoryStream())
            {
                strom.CopyTo(speicher);
                return speicher.ToArray();
            }
        }

        private static void Laden()
        {
            using (var strom = typeof(Wortliste).Assembly.GetManifestResourceStream(Ressource))
            using (var leser = new StreamReader(strom, Encoding.UTF8))
            {
                // Zeilenenden beider Arten werden als Trenner behandelt.
                var zeilen = leser.ReadToEnd().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // Exactly 2048 is needed because an 11-bit value ranges from 0 to 2047.
                if (zeilen.Length != 2048)
                    throw new InvalidOperationException("Die eingebettete Wortliste ist unvollständig.");
                var index = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < zeilen.Length; i++)
                    index[zeilen[i]] = i;
                // The index is set before _woerter because callers check _woerter for null to
                // decide whether to load.
                _index = index;
                _woerter = zeilen;
            }
        }

        /// <summary>
        /// Ordinalzahl eines Wortes, -1 wenn es nicht auf der Liste steht. Akzeptiert
        /// wie BIP39 auch einen Anfang ab vier Buchstaben, wenn er genau zu einem
        /// Wort passt.
        /// </summary>
        internal static int Index(string wort)
        {
            if (_woerter == null)
                Laden();
            // Input is lowercased, so its case does not matter against the ordinal lookup.
            var w = (wort ?? string.Empty).Trim().ToLowerInvariant();
            int exakt;
            if (_index.TryGetValue(w, out exakt))
                return exakt;
            // Fewer than four letters must match a word exactly.
            if (w.Length < 4)
                return -1;
            var treffer = Enumerable.Range(0, _woerter.Length)
                .Where(k => _woerter[k].StartsWith(w, StringComparison.Ordinal)).Take(2).ToArray();
            return treffer.Length == 1 ? treffer[0] : -1;
        }
    }
}
