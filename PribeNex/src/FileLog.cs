using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PribeNex
{
    /// <summary>
    /// Eine Protokolldatei mit Zeitstempel und Art je Zeile. Wird sie größer als erlaubt, wird sie
    /// zu „name.1.endung“ weitergereicht; ältere rücken nach, die älteste über der Anzahl fällt weg.
    /// </summary>
    public sealed class FileLog
    {
        public enum EntryType
        {
            Error,
            Information,
            InfoLowDetail,
            Debug
        }

        private readonly object sperre = new object();
        private readonly string ordner;
        private readonly string datei;
        private readonly long hoechstBytes;
        private readonly int anzahl;

        /// <param name="ordner">Ordner der Protokolldateien.</param>
        /// <param name="datei">Name der aktuellen Datei, zum Beispiel „protokoll.log“.</param>
        /// <param name="hoechstKilobyte">Größe in KB, ab der die Datei weitergereicht wird.</param>
        /// <param name="anzahl">Wie viele Dateien es höchstens gibt, die aktuelle mitgezählt.</param>
        public FileLog(string ordner, string datei, int hoechstKilobyte, int anzahl)
        {
            this.ordner = ordner;
            this.datei = datei;
            hoechstBytes = Math.Max(1, hoechstKilobyte) * 1024L;
            this.anzahl = Math.Max(1, anzahl);
        }

        private string Pfad
        {
            get { return Path.Combine(ordner, datei); }
        }

        public void WriteEntry(string text, EntryType art)
        {
            string zeile = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + " [" + art + "] " + text + Environment.NewLine;
            lock (sperre)
            {
                Directory.CreateDirectory(ordner);
                FileInfo info = new FileInfo(Pfad);
                if (info.Exists && info.Length + Encoding.UTF8.GetByteCount(zeile) > hoechstBytes)
                    Weiterreichen();
                File.AppendAllText(Pfad, zeile, Encoding.UTF8);
            }
        }

        /// <summary>
        /// With anzahl 5, protokoll.4.log is dropped, 3 becomes 4, …, and protokoll.log becomes
        /// protokoll.1.log. With anzahl 1 the file is simply started anew.
        /// </summary>
        private void Weiterreichen()
        {
            for (int i = anzahl - 1; i >= 1; i--)
            {
                string von = Alte(i - 1), nach = Alte(i);
                if (File.Exists(nach) && i == anzahl - 1) File.Delete(nach);
                if (File.Exists(von) && !File.Exists(nach)) File.Move(von, nach);
            }
            if (File.Exists(Pfad)) File.Delete(Pfad);
        }

        private string Alte(int nummer)
        {
            if (nummer == 0) return Pfad;
            return Path.Combine(ordner, Path.GetFileNameWithoutExtension(datei) + "." + nummer + Path.GetExtension(datei));
        }
    }
}
