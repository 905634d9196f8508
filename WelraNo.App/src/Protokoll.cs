/*
 * Appends log entries to a file log that is created on first use, in a folder under application
 * data or in the folder set through Ordner. Ereignis writes low-detail info entries and Fehler
 * writes error entries carrying Beschreibung's text. Both go through Schreiben, which creates the
 * folder and the log under the lock. I/O and access errors while logging are swallowed, so a
 * failed write does not reach the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using PribeNex;
using WelraNo.Kdbx;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>
    /// Schreibt Ereignisse und Fehler mit Ausnahmeart und Aufrufliste in eine Protokolldatei
    /// unter den Anwenderordnern.
    /// </summary>
    internal static class Protokoll
    {
        private static readonly object Sperre = new object();
        private static PribeNex.FileLog _log;
        private static string _ordner;

        public static string Ordner
        {
            get
            {
                return _ordner ?? Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "WelraNo", "Protokoll");
            }
            internal set
            {
                lock (Sperre)
                {
                    _ordner = value;
                    // Dropping the log makes the next write open it in the new folder.
                    _log = null;
                }
            }
        }

        public static void Ereignis(string ereignis) { Schreiben(ereignis, FileLog.EntryType.InfoLowDetail); }

        public static void Fehler(string ereignis, Exception ex) { Schreiben(ereignis + Environment.NewLine + Beschreibung(ex), FileLog.EntryType.Error); }

        internal static string Beschreibung(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            // Walks the whole inner-exception chain, outermost first. For each exception it writes
            // the type name, a KdbxFehler's Art, and the stack trace when there is one.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                sb.Append(e.GetType().FullName);
                KdbxFehler k = e as KdbxFehler;
                if (k != null) sb.Append(" (" + k.Art + ")");
                sb.AppendLine();
                if (e.StackTrace != null) sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }

        private static void Schreiben(string text, PribeNex.FileLog.EntryType art)
        {
            try
            {
                lock (Sperre)
                {
                    if (_log == null)
                    {
                        Directory.CreateDirectory(Ordner);
                        // Created once and reused until Ordner changes.
                        _log = new PribeNex.FileLog(Ordner, "protokoll.log", 1024, 5);
                    }
                    _log.WriteEntry(text, art);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
