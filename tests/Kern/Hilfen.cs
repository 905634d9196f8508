/*
 * Shared test helpers: a temporary folder that deletes itself, cheap KDF settings, keys derived
 * from a master password, and setting and reading login entries. Every protected value made here
 * is disposed as soon as it has been used.
 */
using System;
using System.IO;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.Tests.Kern
{
    /// <summary>A temporary folder for vault files, removed afterwards.</summary>
    internal sealed class Ordner : IDisposable
    {
        /// <summary>
        /// The GUID in N form keeps folders from parallel tests apart.
        /// </summary>
        internal readonly string Pfad = Path.Combine(Path.GetTempPath(), "welrano-test-" + Guid.NewGuid().ToString("N"));

        internal Ordner() { Directory.CreateDirectory(Pfad); }

        internal string Datei(string name) { return Path.Combine(Pfad, name); }

        /// <summary>
        /// Deletes recursively, together with every file written inside.
        /// </summary>
        public void Dispose() { Directory.Delete(Pfad, true); }
    }

    internal static class Hilfen
    {
        /// <summary>Cheap KDF settings: the calibration with no target time gives the minimum passes.</summary>
        internal static KdfParameter Kdf() { return KdfKalibrierung.Messen(TimeSpan.Zero, 64 * 1024); }

        internal static GeschuetzterWert Text(string s) { return GeschuetzterWert.AusText(s); }

        internal static byte[] Schluessel(string passwort)
        {
            // The protected password is disposed once the key has been derived.
            using (var pw = Text(passwort)) return ZusammengesetzterSchluessel.AusHauptpasswort(pw);
        }

        internal static Eintrag Anmeldung(Tresor t, string titel, string benutzer, string passwort, string url)
        {
            var e = t.NeuerEintrag(EintragsArt.Anmeldung);
            // The field names are the standard ones that the vault and the importers read, such as
            // Title and Password.
            e.SetzeFeld("Title", titel);
            e.SetzeFeld("UserName", benutzer);
            e.SetzeFeld("URL", url);
            using (var pw = Text(passwort)) e.SetzeGeschuetzt("Password", pw);
            return e;
        }

        internal static string Passwort(Eintrag e)
        {
            using (var pw = e.LiesGeschuetzt("Password")) return pw.AlsText();
        }
    }
}
