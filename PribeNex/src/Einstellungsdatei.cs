using System;
using System.IO;
using System.Text;

namespace PribeNex
{
    /// <summary>
    /// Lesen und Schreiben kleiner Einstellungsdateien: fehlende Dateien ergeben null, geschrieben
    /// wird über eine Nebendatei, die die alte erst ersetzt, wenn sie vollständig auf der Platte steht.
    /// </summary>
    public static class Einstellungsdatei
    {
        public static readonly Encoding Utf8OhneMarke = new UTF8Encoding(false);

        /// <summary>
        /// Der Inhalt der Datei oder null, wenn es sie (oder ihren Ordner) nicht gibt. Andere
        /// Lesefehler kommen als IOException oder UnauthorizedAccessException beim Aufrufer an.
        /// </summary>
        public static string Lies(string pfad)
        {
            try
            {
                // UTF-8 by default; a byte order mark, if present, decides instead.
                return File.ReadAllText(pfad, Encoding.UTF8);
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }

        /// <summary>
        /// Ob der Text nach einem abgebrochenen Schreiben aussieht: leer, mit Nullzeichen, oder ein
        /// JSON-Objekt bzw. eine Liste ohne schließende Klammer.
        /// </summary>
        public static bool IstUnvollstaendig(string text)
        {
            string rumpf = (text ?? string.Empty).Trim();
            if (rumpf.Length == 0 || rumpf.IndexOf('\0') >= 0) return true;
            char erstes = rumpf[0], letztes = rumpf[rumpf.Length - 1];
            return (erstes == '{' && letztes != '}') || (erstes == '[' && letztes != ']');
        }

        /// <summary>
        /// Benennt eine unbrauchbare Datei mit Zeitstempel um, damit sie erhalten bleibt und nicht
        /// überschrieben wird. Eine fehlende Datei ist kein Fehler.
        /// </summary>
        public static void Beiseitelegen(string pfad)
        {
            if (!File.Exists(pfad)) return;
            File.Move(pfad, pfad + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".defekt");
        }

        /// <summary>Schreibt den Text so, dass ein Leser nie eine halb geschriebene Datei sieht.</summary>
        public static void Schreibe(string pfad, string text, Encoding kodierung)
        {
            string temp = pfad + "." + Guid.NewGuid().ToString("N") + ".neu";
            try
            {
                byte[] daten = kodierung.GetBytes(text ?? string.Empty);
                byte[] marke = kodierung.GetPreamble();
                using (FileStream strom = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                {
                    strom.Write(marke, 0, marke.Length);
                    strom.Write(daten, 0, daten.Length);
                    // Flushed to the disk before the swap, so a power loss leaves either the old or
                    // the new file.
                    strom.Flush(true);
                }
                if (File.Exists(pfad))
                    File.Replace(temp, pfad, null);
                else
                    File.Move(temp, pfad);
            }
            finally
            {
                // Only a failed write leaves the side file behind.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
