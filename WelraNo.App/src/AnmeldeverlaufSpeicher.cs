/*
 * Stores the local login history: the base class works with plain bytes, and this subclass
 * encrypts them with Windows DPAPI for the current user, using extra entropy tied to the current
 * account identifier. Writes go to a side file that is flushed and then swapped in, and read
 * failures of the expected kinds are logged and treated as no data. Erfassen records one login
 * event and, when this vault has no server login, marks it uploaded at once; KontoGewechselt marks
 * everything still pending as uploaded. Both static entry points log the expected I/O, access and
 * crypto errors instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WelraNo.Abgleich;
using WelraNo.Browser;

namespace WelraNo.App
{
    /// <summary>Legt den Anmeldeverlauf auf diesem Geraet verschluesselt ab.</summary>
    internal sealed class AnmeldeverlaufSpeicher : VerlaufAblageBasis
    {
        /// <summary>
        /// Settable, so another location can be used; by default it is anmeldeverlauf.dat in a
        /// WelraNo folder under the local application data directory.
        /// </summary>
        internal static string Pfad { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelraNo", "anmeldeverlauf.dat");

        internal static readonly AnmeldeverlaufSpeicher Ablage = new AnmeldeverlaufSpeicher();

        /// <summary>An das angemeldete Windows-Konto gebunden.</summary>
        private static byte[] Entropie()
        {
            // Unprotect must receive the same entropy as Protect, so if Kontokennung.Aktuell()
            // returns a different value the existing file no longer decrypts and RohLesen logs and
            // returns null.
            return Encoding.UTF8.GetBytes("WelraNo.Anmeldeverlauf.v1|" + Kontokennung.Aktuell());
        }

        protected override byte[] RohLesen()
        {
            // A missing file and an unreadable or undecryptable file give the same result, null.
            if (!File.Exists(Pfad)) { return null; }
            try
            {
                return ProtectedData.Unprotect(File.ReadAllBytes(Pfad), Entropie(), DataProtectionScope.CurrentUser);
            }
            catch (Exception ex) when (ex is CryptographicException || ex is IOException || ex is UnauthorizedAccessException)
            {
                Protokoll.Fehler("Anmeldeverlauf lesen", ex);
                return null;
            }
        }

        protected override void RohSchreiben(byte[] daten)
        {
            byte[] geschuetzt;
            try
            {
                geschuetzt = ProtectedData.Protect(daten, Entropie(), DataProtectionScope.CurrentUser);
            }
            finally
            {
                // The caller's plaintext buffer is wiped even when Protect throws, so callers must
                // not use daten again after this call.
                System.Array.Clear(daten, 0, daten.Length);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Pfad));
            // Writing the full content to a side file, forcing it to disk and then replacing or
            // moving it means Pfad holds either the complete old or the complete new data.
            string neu = Pfad + ".neu";
            try
            {
                using (FileStream f = new FileStream(neu, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    f.Write(geschuetzt, 0, geschuetzt.Length);
                    f.Flush(true);
                }
                // File.Replace needs an existing target, so the first write uses File.Move
                // instead; no backup copy is kept.
                if (File.Exists(Pfad)) { File.Replace(neu, Pfad, null, true); } else { File.Move(neu, Pfad); }
            }
            catch
            {
                // Removing the side file is best effort and its own failure is ignored, so the
                // original exception is the one that propagates.
                try { File.Delete(neu); } catch (Exception) { }
                throw;
            }
        }

        /// <summary>Nimmt ein Anmeldeereignis auf; ohne Anmeldung beim Server fuer diesen Tresor gilt es gleich als hochgeladen.</summary>
        internal static void Erfassen(AnmeldeArt art, bool erfolg, string grund, string tresorPfad)
        {
            try
            {
                KontoDaten konto = KontoSpeicher.Laden();
                // Counts as logged in only if a token exists, a vault path was given, and the
                // account's vault path equals it ignoring case.
                bool angemeldet = konto != null && !string.IsNullOrEmpty(konto.Token)
                    && !string.IsNullOrEmpty(tresorPfad)
                    && string.Equals(konto.TresorPfad, tresorPfad, StringComparison.OrdinalIgnoreCase);
                // A blank stored device name falls back to the Windows machine name.
                string geraet = konto != null && !string.IsNullOrWhiteSpace(konto.Geraetename) ? konto.Geraetename : Environment.MachineName;
                AnmeldeEreignis e = Anmeldeverlauf.AmGeraet(art, erfolg, grund, geraet, DateTime.UtcNow);
                Ablage.Hinzufuegen(e);
                if (!angemeldet) { Ablage.AlsHochgeladenMarkieren(new[] { e.Kennung }); }
                // With a null reason a failed attempt is logged as "fehlgeschlagen (-)".
                Protokoll.Ereignis("Anmeldeverlauf: " + Anmeldeverlauf.ArtText(art)
                    + (erfolg ? " erfolgreich" : " fehlgeschlagen (" + (grund ?? "-") + ")"));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException || ex is InvalidOperationException)
            {
                Protokoll.Fehler("Anmeldeverlauf erfassen", ex);
            }
        }

        /// <summary>Markiert alle ausstehenden Ereignisse als hochgeladen.</summary>
        internal static void KontoGewechselt()
        {
            try
            {
                // Marks by event identifier in one call, and skips the write entirely when nothing
                // is pending.
                IReadOnlyList<AnmeldeEreignis> ausstehend = Ablage.Ausstehend();
                if (ausstehend.Count > 0) { Ablage.AlsHochgeladenMarkieren(ausstehend.Select(e => e.Kennung)); }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException || ex is InvalidOperationException)
            {
                Protokoll.Fehler("Anmeldeverlauf Kontowechsel", ex);
            }
        }
    }
}
