/*
 * Moves program data to a new name by copying a folder tree, a single file or a registry branch
 * under the current user, and by renaming the autostart entry in the Run key. Each public method
 * checks that the source exists and the target does not, does the work, and returns false instead
 * of throwing. Success or the exception message goes to the optional protokoll callback. Folder
 * and registry copies recurse through the private helpers and leave the old items in place; only
 * Autostart removes the old entry.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace PribeNex
{
    // Gemeinsame Stelle fuer den Umzug auf einen neuen Programmnamen: Dateinamen,
    // Registrierungsteile, Ordnernamen und den Autostart. Ordner, Dateien und
    // Registrierungsteile werden kopiert, das Alte bleibt stehen.
    public static class Namensumzug
    {
        // Ein Ordner mit allem Inhalt wird kopiert. Liefert wahr, wenn er kopiert wurde.
        public static bool Ordner(string alterPfad, string neuerPfad, Action<string> protokoll = null)
        {
            try
            {
                // Nothing is overwritten. An empty path, a missing source or an existing target
                // returns false without logging, so a second call after a successful copy does
                // nothing.
                if (string.IsNullOrEmpty(alterPfad) || string.IsNullOrEmpty(neuerPfad)
                    || !Directory.Exists(alterPfad) || Directory.Exists(neuerPfad)) return false;
                KopiereOrdner(alterPfad, neuerPfad);
                if (protokoll != null) protokoll("Namensumzug: Ordner " + alterPfad + " nach " + neuerPfad + " kopiert.");
                return true;
            }
            catch (Exception ausnahme)
            {
                // If copying fails partway, the files already copied stay under neuerPfad, and
                // later calls return false because that folder now exists.
                if (protokoll != null) protokoll("Namensumzug: Ordner " + alterPfad + " nicht kopiert: " + ausnahme.Message);
                return false;
            }
        }

        public static bool Datei(string alterPfad, string neuerPfad, Action<string> protokoll = null)
        {
            try
            {
                // These are the same guards as in Ordner, so File.Copy is only reached when the
                // target file does not exist yet.
                if (string.IsNullOrEmpty(alterPfad) || string.IsNullOrEmpty(neuerPfad)
                    || !File.Exists(alterPfad) || File.Exists(neuerPfad)) return false;
                File.Copy(alterPfad, neuerPfad);
                if (protokoll != null) protokoll("Namensumzug: Datei " + alterPfad + " nach " + neuerPfad + " kopiert.");
                return true;
            }
            catch (Exception ausnahme)
            {
                if (protokoll != null) protokoll("Namensumzug: Datei " + alterPfad + " nicht kopiert: " + ausnahme.Message);
                return false;
            }
        }

        // Eine Registerstelle unter HKEY_CURRENT_USER mit ihren Werten und Unterschluesseln
        // zum neuen Namen kopieren. Das Alte bleibt.
        public static bool Registry(string alterSchluessel, string neuerSchluessel, Action<string> protokoll = null)
        {
            try
            {
                // The source is opened read-only. zielVorher only tests whether the target key
                // already exists, so an existing branch is left untouched and false is returned.
                using (RegistryKey quelle = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(alterSchluessel))
                using (RegistryKey zielVorher = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(neuerSchluessel))
                {
                    if (quelle == null || zielVorher != null) return false;
                    using (RegistryKey ziel = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(neuerSchluessel))
                        KopiereSchluessel(quelle, ziel);
                }
                if (protokoll != null) protokoll("Namensumzug: Registry " + alterSchluessel + " nach " + neuerSchluessel + " kopiert.");
                return true;
            }
            catch (Exception ausnahme)
            {
                if (protokoll != null) protokoll("Namensumzug: Registry " + alterSchluessel + " nicht kopiert: " + ausnahme.Message);
                return false;
            }
        }

        public static bool Autostart(string alterName, string neuerName, string exePfad, Action<string> protokoll = null)
        {
            try
            {
                using (RegistryKey lauf = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // Without an old entry there is nothing to switch, so no new autostart entry
                    // is created either.
                    if (lauf == null || lauf.GetValue(alterName) == null) return false;
                    // The new value is written before the old one is removed, so if SetValue
                    // throws, the old entry stays. The quotes keep a path with spaces together as
                    // one program path.
                    lauf.SetValue(neuerName, "\"" + exePfad + "\"");
                    lauf.DeleteValue(alterName, false);
                }
                if (protokoll != null) protokoll("Namensumzug: Autostart " + alterName + " auf " + neuerName + " umgestellt.");
                return true;
            }
            catch (Exception ausnahme)
            {
                if (protokoll != null) protokoll("Namensumzug: Autostart " + alterName + " nicht umgestellt: " + ausnahme.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies every file of quelle into ziel, then each subfolder under its own last path
        /// segment. File.Copy without overwrite throws on a name clash, and the public callers
        /// catch that.
        /// </summary>
        static void KopiereOrdner(string quelle, string ziel)
        {
            Directory.CreateDirectory(ziel);
            foreach (string datei in Directory.GetFiles(quelle))
                File.Copy(datei, Path.Combine(ziel, Path.GetFileName(datei)));
            foreach (string ordner in Directory.GetDirectories(quelle))
                KopiereOrdner(ordner, Path.Combine(ziel, Path.GetFileName(ordner)));
        }

        /// <summary>
        /// Each value keeps its kind. DoNotExpandEnvironmentNames reads expandable strings in their
        /// raw %VAR% form, so they are not written back as already-expanded paths. Subkeys are
        /// copied depth-first, and each key pair is disposed once its branch is done.
        /// </summary>
        static void KopiereSchluessel(RegistryKey quelle, RegistryKey ziel)
        {
            foreach (string wert in quelle.GetValueNames())
                ziel.SetValue(wert, quelle.GetValue(wert, null, RegistryValueOptions.DoNotExpandEnvironmentNames), quelle.GetValueKind(wert));
            foreach (string unter in quelle.GetSubKeyNames())
            using (RegistryKey quelleUnter = quelle.OpenSubKey(unter))
            using (RegistryKey zielUnter = ziel.CreateSubKey(unter))
                KopiereSchluessel(quelleUnter, zielUnter);
        }
    }
}
