using System;
using System.IO;
using System.Linq;
using System.Text;

namespace PribeNex
{
    /// <summary>
    /// Zeichenkodierung von Textdateien erkennen und Textdateien damit lesen.
    /// Reihenfolge: Bytereihenfolgen-Markierung, Nullbyte-Muster für UTF-16 ohne
    /// Markierung, gültiges UTF-8, sonst Windows-1252.
    /// </summary>
    public static class Textkodierung
    {
        /// <summary>
        /// Kodierung einer Textdatei: Bytereihenfolgen-Markierung zuerst, dann Nullbyte-
        /// Muster, dann gültiges UTF-8; Windows-1252 ist der Rückfall.
        /// </summary>
        public static Encoding Erkenne(byte[] daten)
        {
            if (daten == null || daten.Length == 0) return new UTF8Encoding(false);

            // Bytereihenfolgen-Markierung haben immer recht
            if (daten.Length >= 3 && daten[0] == 0xEF && daten[1] == 0xBB && daten[2] == 0xBF) return new UTF8Encoding(true);
            if (daten.Length >= 4 && daten[0] == 0xFF && daten[1] == 0xFE && daten[2] == 0 && daten[3] == 0) return new UTF32Encoding(false, true);
            if (daten.Length >= 4 && daten[0] == 0 && daten[1] == 0 && daten[2] == 0xFE && daten[3] == 0xFF) return new UTF32Encoding(true, true);
            if (daten.Length >= 2 && daten[0] == 0xFF && daten[1] == 0xFE) return new UnicodeEncoding(false, true);
            if (daten.Length >= 2 && daten[0] == 0xFE && daten[1] == 0xFF) return new UnicodeEncoding(true, true);

            // Nullbyte-Muster der ersten 4 KB: UTF-16 ohne Markierung hat bei lateinischem
            // Text in der einen Hälfte der Bytes fast überall 0, in der anderen kaum
            int n = Math.Min(daten.Length, 4096);
            int geradeNull = 0, ungeradeNull = 0;
            for (int i = 0; i < n; i++)
                if (daten[i] == 0)
                {
                    if (i % 2 == 0) geradeNull++; else ungeradeNull++;
                }

            if (ungeradeNull > n / 4 && geradeNull * 50 < n) return new UnicodeEncoding(false, false); // UTF-16 LE
            if (geradeNull > n / 4 && ungeradeNull * 50 < n) return new UnicodeEncoding(true, false);  // UTF-16 BE

            // Nullbytes are valid UTF-8, so the pattern above comes first
            if (GueltigesUtf8(daten)) return new UTF8Encoding(false);

            return Encoding.GetEncoding(1252);
        }

        /// <summary>
        /// Ist der Block gültiges UTF-8? Strenger Zustandsautomat mit Überlängen-,
        /// Ersatzwert- und Bereichsprüfung. Eine am Blockende abgeschnittene
        /// Mehrbytefolge gilt noch als gültig.
        /// </summary>
        private static bool GueltigesUtf8(byte[] d)
        {
            int i = 0;
            while (i < d.Length)
            {
                byte b = d[i];
                if (b < 0x80) { i++; continue; }

                int folge;
                if (b >= 0xC2 && b <= 0xDF) folge = 1;
                else if (b >= 0xE0 && b <= 0xEF) folge = 2;
                else if (b >= 0xF0 && b <= 0xF4) folge = 3;
                else return false;

                for (int k = 1; k <= folge; k++)
                {
                    if (i + k >= d.Length) return true;
                    byte f = d[i + k];
                    if ((f & 0xC0) != 0x80) return false;
                    if (k == 1)
                    {
                        if (b == 0xE0 && f < 0xA0) return false;
                        if (b == 0xED && f > 0x9F) return false;
                        if (b == 0xF0 && f < 0x90) return false;
                        if (b == 0xF4 && f > 0x8F) return false;
                    }
                }
                i += folge + 1;
            }
            return true;
        }

        /// <summary>
        /// Datei mit der erkannten Kodierung lesen; steht die Bytereihenfolgen-Markierung
        /// in den Daten, wird sie dem Text vorher abgezogen.
        /// </summary>
        public static string LiesDatei(string pfad)
        {
            byte[] daten;
            using (var strom = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                daten = new byte[Math.Min(strom.Length, 20000000L)];
                int gelesen = 0;
                while (gelesen < daten.Length)
                {
                    int r = strom.Read(daten, gelesen, daten.Length - gelesen);
                    if (r <= 0) break;
                    gelesen += r;
                }
                if (gelesen < daten.Length) Array.Resize(ref daten, gelesen);
            }
            Encoding kod = Erkenne(daten);
            int praeambel = kod.GetPreamble().Length;
            if (praeambel > 0 && daten.Length >= praeambel && daten.Take(praeambel).SequenceEqual(kod.GetPreamble()))
                return kod.GetString(daten, praeambel, daten.Length - praeambel);
            return kod.GetString(daten);
        }
    }
}
