using System;
using System.IO;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;

namespace WelraNo.Tresore
{
    /// <summary>
    /// Prüft, ob die Notfalldatei neben dem Tresor zu ihm passt.
    /// </summary>
    public static class TresorPruefung
    {
        public enum Notfallstand
        {
            /// <summary>Die Notfalldatei öffnet sich mit dem Wiederherstellungsschlüssel des Tresors und enthält dessen Schlüssel.</summary>
            Passt,
            DateiFehlt,
            /// <summary>Die Datei ist unlesbar, gehört zu anderen Wörtern oder enthält einen anderen Schlüssel; oder der Tresor hat keinen Wiederherstellungsschlüssel.</summary>
            PasstNicht,
        }

        /// <summary>
        /// Opens the emergency file with the vault's recovery key and compares what it holds with
        /// the vault's current composite key.
        /// </summary>
        public static Notfallstand Notfalldatei(string pfad, Tresor tresor, GeschuetzterWert schluessel)
        {
            if (tresor == null) throw new ArgumentNullException(nameof(tresor));
            if (schluessel == null) throw new ArgumentNullException(nameof(schluessel));
            var notfallPfad = Notfallumschlag.PfadZu(pfad);
            if (!File.Exists(notfallPfad)) return Notfallstand.DateiFehlt;

            byte[] wiederherstellung = null;
            byte[] darin = null;
            byte[] aktuell = null;
            try
            {
                using (var wiederherstellungsWert = tresor.Wiederherstellungsschluessel)
                {
                    if (wiederherstellungsWert == null) return Notfallstand.PasstNicht;
                    wiederherstellung = wiederherstellungsWert.KlarBytes();
                }
                darin = Notfallumschlag.Oeffnen(File.ReadAllBytes(notfallPfad), wiederherstellung);
                aktuell = schluessel.KlarBytes();
                return KdfParameter.Gleich(darin, aktuell) ? Notfallstand.Passt : Notfallstand.PasstNicht;
            }
            catch (KdbxFehler)
            {
                return Notfallstand.PasstNicht;
            }
            catch (IOException)
            {
                return Notfallstand.PasstNicht;
            }
            catch (UnauthorizedAccessException)
            {
                return Notfallstand.PasstNicht;
            }
            finally
            {
                foreach (var b in new[] { wiederherstellung, darin, aktuell })
                {
                    if (b != null) Array.Clear(b, 0, b.Length);
                }
            }
        }
    }
}
