/*
 * Keeps account data across runs as JSON, encrypted with Windows DPAPI for the current user and a
 * fixed entropy value. All file access runs under one lock. Aktualisieren holds that lock across
 * load, change and save, and because C# locks are reentrant the nested Laden and
 * SpeichernOhneVerlauf calls take it again without blocking. Writes go to a temporary file that
 * then takes the target's place. Saving a different server or e-mail, or deleting, calls
 * AnmeldeverlaufSpeicher.KontoGewechselt, and DpapiAblage exposes these static methods through
 * IKontoAblage.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using WelraNo.Kdbx;

namespace WelraNo.App
{
    /// <summary>
    /// Merkt sich die Kontodaten zwischen den Starts, für den Benutzer verschlüsselt
    /// unter %APPDATA%.
    /// </summary>
    internal static class KontoSpeicher
    {
        /// <summary>
        /// Settable, so the file location can be redirected. The default lies under the roaming
        /// application data folder.
        /// </summary>
        internal static string Pfad { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WelraNo", "konto.dat");
        internal static IKontoAblage Ablage { get; } = new DpapiAblage();

        /// <summary>Lädt, ändert und speichert unter derselben Sperre. Gibt false, wo nichts
        /// geladen wurde oder `aenderung` nichts änderte.</summary>
        public static bool Aktualisieren(Func<KontoDaten, bool> aenderung)
        {
            lock (Sperre)
            {
                KontoDaten d = LadenOhneSperre();
                // If nothing is stored, the file is unreadable, or the change reports no change,
                // the file is left untouched.
                if (d == null || !aenderung(d)) return false;
                Speichern(d);
                return true;
            }
        }

        /// <summary>
        /// Used as DPAPI entropy for both protect and unprotect, so data written with a different
        /// value cannot be read back.
        /// </summary>
        private static readonly byte[] Zusatz = Encoding.ASCII.GetBytes("WelraNo.Konto.v1");
        private static readonly object Sperre = new object();

        private sealed class DpapiAblage : IKontoAblage
        {
            public KontoDaten Laden() { return KontoSpeicher.Laden(); }
            public void Speichern(KontoDaten daten) { KontoSpeicher.Speichern(daten); }
            public bool Aktualisieren(Func<KontoDaten, bool> aenderung)
            { return KontoSpeicher.Aktualisieren(aenderung); }
            public void Loeschen() { KontoSpeicher.Loeschen(); }
        }

        public static KontoDaten Laden()
        {
            lock (Sperre) { return LadenOhneSperre(); }
        }

        private static KontoDaten LadenOhneSperre()
        {
            if (!File.Exists(Pfad)) return null;
            try
            {
                byte[] alt = ProtectedData.Unprotect(File.ReadAllBytes(Pfad),
                    Zusatz, DataProtectionScope.CurrentUser);
                try
                {
                    return JsonConvert.DeserializeObject<KontoDaten>(Encoding.UTF8.GetString(alt));
                }
                finally
                {
                    // Clears the decrypted JSON bytes whether or not parsing succeeds.
                    Array.Clear(alt, 0, alt.Length);
                }
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                || ex is IOException || ex is JsonException
                || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is NotSupportedException)
            {
                // A file that cannot be decrypted, read or parsed is logged and treated as if no
                // account were stored.
                Protokoll.Fehler("Konto lesen", ex);
                return null;
            }
        }

        public static void Speichern(KontoDaten d)
        {
            // Reads the previous state first, so the comparison below sees what was stored before
            // this write.
            KontoDaten alt = Laden();
            SpeichernOhneVerlauf(d);
            // Server and e-mail are compared ignoring case, and a first save also counts as a
            // change.
            if (d != null && (alt == null
                || !string.Equals(alt.Server, d.Server, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(alt.Email, d.Email, StringComparison.OrdinalIgnoreCase)))
                AnmeldeverlaufSpeicher.KontoGewechselt();
        }

        private static void SpeichernOhneVerlauf(KontoDaten d)
        {
            byte[] klar = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(d));
            byte[] geschuetzt;
            try
            {
                // Encrypts outside the lock; the plaintext is cleared even when Protect throws.
                geschuetzt = ProtectedData.Protect(klar, Zusatz, DataProtectionScope.CurrentUser);
            }
            finally
            {
                Array.Clear(klar, 0, klar.Length);
            }
            lock (Sperre)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Pfad));
                // Eine vorhandene, aber unlesbare Datei wird beiseitegelegt statt überschrieben.
                if (File.Exists(Pfad) && LadenOhneSperre() == null)
                    PribeNex.Einstellungsdatei.Beiseitelegen(Pfad);
                // The data is written and flushed to disk first, so an interruption leaves the old
                // file intact rather than a partial one.
                string tausch = Pfad + ".neu";
                try
                {
                    using (FileStream fs = new FileStream(tausch,
                        FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        fs.Write(geschuetzt, 0, geschuetzt.Length);
                        fs.Flush(true);
                    }
                    if (File.Exists(Pfad))
                        File.Replace(tausch, Pfad, null, ignoreMetadataErrors: true);
                    else
                        File.Move(tausch, Pfad);
                }
                catch
                {
                    // Removes the temporary file, ignoring a failed delete, and rethrows the
                    // original error.
                    try { File.Delete(tausch); } catch (Exception) { }
                    throw;
                }
            }
        }

        public static void Loeschen()
        {
            lock (Sperre)
            {
                if (File.Exists(Pfad)) File.Delete(Pfad);
            }
            // Notifies even when there was no file to delete.
            AnmeldeverlaufSpeicher.KontoGewechselt();
        }
    }
}
