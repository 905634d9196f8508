/*
 * Reads and writes vault files through KdbxDatei and puts bytes on disk by way of a temporary file
 * in the target folder. Speichern and KopieSpeichern serialize a Tresor, read the bytes back with
 * the same key and compare entry counts before any file is touched. AtomarSchreiben then moves the
 * temporary file into place, or replaces an existing target through the swappable Ersetzen
 * delegate. Also defines the result holder for a newly created vault and the exception raised when
 * the new master password is in effect but the emergency file could not be written.
 */
using System;
using System.IO;
using WelraNo.Kdbx;

namespace WelraNo.Tresore
{
    public static class TresorDatei
    {
        public static Tresor Oeffnen(string pfad, byte[] schluessel)
        {
            return KdbxDatei.Lesen(File.ReadAllBytes(pfad), schluessel);
        }

        /// <summary>Zuerst in eine Nachbardatei, dann ersetzen; die alte
        /// Datei bleibt als &lt;Pfad&gt;.bak liegen.</summary>
        public static void Speichern(string pfad, Tresor tresor, byte[] schluessel)
        {
            var inhalt = KdbxDatei.Schreiben(tresor, schluessel);
            // Gegenlesen, bevor die Datei überschrieben wird.
            using (var geschrieben = KdbxDatei.Lesen(inhalt, schluessel))
            {
                // Entry counts, recycle bin included, must match; the read-back Tresor is disposed
                // by the using whether the check passes or throws.
                if (geschrieben.AnzahlEintraegeGesamt() != tresor.AnzahlEintraegeGesamt())
                {
                    throw new KdbxFehler(KdbxFehlerArt.Beschaedigt,
                        "Beim Gegenlesen fehlten Einträge. Die Datei wurde nicht überschrieben.");
                }
            }
            // An existing file is kept as pfad.bak.
            AtomarSchreiben(pfad, inhalt, sicherung: true);
        }

        /// <summary>Schreibt eine Kopie ohne Sicherungsdatei.</summary>
        public static void KopieSpeichern(string pfad, Tresor tresor, byte[] schluessel)
        {
            // Same read-back check as Speichern, followed by a write that keeps no backup.
            var inhalt = KdbxDatei.Schreiben(tresor, schluessel);
            using (var geschrieben = KdbxDatei.Lesen(inhalt, schluessel))
            {
                if (geschrieben.AnzahlEintraegeGesamt() != tresor.AnzahlEintraegeGesamt())
                {
                    throw new KdbxFehler(KdbxFehlerArt.Beschaedigt,
                        "Beim Gegenlesen fehlten Einträge. Die Kopie wurde nicht geschrieben.");
                }
            }
            AtomarSchreiben(pfad, inhalt, sicherung: false);
        }

        public static void BytesAtomarSchreiben(string pfad, byte[] inhalt)
        {
            AtomarSchreiben(pfad, inhalt, sicherung: false);
        }

        /// <summary>Ob zwei Pfade auf dieselbe Datei zeigen.</summary>
        public static bool GleicheDatei(string a, string b)
        {
            // Null or empty paths never match. Full paths are compared ignoring case, and invalid
            // paths give false instead of throwing.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
        }

        internal static void AtomarSchreiben(string pfad, byte[] inhalt, bool sicherung)
        {
            var ziel = Path.GetFullPath(pfad);
            var ordner = Path.GetDirectoryName(ziel);
            Directory.CreateDirectory(ordner);
            // The temporary name sits in the target folder, starts with a dot and carries a fresh
            // GUID; FileMode.CreateNew throws rather than overwrite an existing file of that name.
            var zwischen = Path.Combine(ordner,
                "." + Path.GetFileName(ziel) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            var vorhanden = false;
            try
            {
                using (var strom = new FileStream(zwischen, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    strom.Write(inhalt, 0, inhalt.Length);
                    // Flush(true) writes the data through to disk before the file is moved into
                    // place.
                    strom.Flush(true);
                }
                vorhanden = File.Exists(ziel);
                if (vorhanden)
                {
                    // An existing target is replaced through Ersetzen, with ziel.bak as backup
                    // only when sicherung is set; a new target is simply moved.
                    Ersetzen(zwischen, ziel, sicherung ? ziel + ".bak" : null);
                }
                else
                {
                    File.Move(zwischen, ziel);
                }
            }
            catch
            {
                // Fehlt das Ziel nach einer gescheiterten Ersetzung, die
                // Zwischendatei an seine Stelle legen.
                if (vorhanden && !File.Exists(ziel) && File.Exists(zwischen))
                {
                    try { File.Move(zwischen, ziel); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // The original error is rethrown after the recovery attempt; errors from that
                // attempt are swallowed.
                throw;
            }
            finally
            {
                // The temporary file is kept only when a target existed and is gone, because it is
                // then the only copy of the data.
                if (File.Exists(zwischen) && (!vorhanden || File.Exists(ziel)))
                {
                    File.Delete(zwischen);
                }
            }
        }

        /// <summary>
        /// File.Replace is called with ignoreMetadataErrors set; a null backup path means no backup
        /// is written.
        /// </summary>
        internal static readonly Action<string, string, string> StandardErsetzen =
            (zwischen, ziel, sicherung) => File.Replace(zwischen, ziel, sicherung, true);

        /// <summary>
        /// AtomarSchreiben always calls through this internal mutable field, so the replace step
        /// can be swapped out.
        /// </summary>
        internal static Action<string, string, string> Ersetzen = StandardErsetzen;
    }

    /// <summary>Das Ergebnis eines Erstelldurchlaufs: der Tresor, sein
    /// Schlüssel und die Wörter der Wiederherstellung.</summary>
    public sealed class NeuerTresor
    {
        public Tresor Tresor { get; set; }
        public byte[] Schluessel { get; set; }
        public string[] Woerter { get; set; }
    }

    /// <summary>Das neue Hauptpasswort gilt bereits, die Notfalldatei ließ
    /// sich aber nicht schreiben; der neue Schlüssel wird mitgegeben.</summary>
    public sealed class UmschlagFehler : Exception
    {
        /// <summary>
        /// The new key travels with the exception so the caller can keep using it; the underlying
        /// error is kept as InnerException.
        /// </summary>
        public UmschlagFehler(byte[] neuerSchluessel, Exception ursache)
            : base("Das neue Hauptpasswort gilt. Die Notfalldatei ließ sich nicht schreiben: " +
                   "erstelle über Datei → Neues Notfallblatt erstellen ein neues.", ursache)
        {
            NeuerSchluessel = neuerSchluessel;
        }

        public byte[] NeuerSchluessel { get; }
    }
}
