using System;
using System.Security.Cryptography;
using System.Text;
using WelraNo.Sicherheit;

namespace WelraNo.App
{
    /// <summary>
    /// Der Code aus der Authentifizierungs-App als Schloss vor dem Tresorschlüssel: Geheimnis und
    /// Schlüssel liegen zusammen, für den Windows-Benutzer geschützt, im Blob; ein richtiger Code
    /// gibt den Schlüssel frei, jeder Code nur einmal.
    /// </summary>
    internal static class CodeSchloss
    {
        private const int GeheimnisLaenge = 20;
        private const int SchluesselLaenge = 32;
        private static readonly DateTime Epoche = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>The clock the codes are checked against (UTC); settable.</summary>
        internal static Func<DateTime> Uhr = () => DateTime.UtcNow;

        private static byte[] Entropie()
        {
            return Encoding.UTF8.GetBytes("WelraNo.Code.v1|" + Schnellentsperren.Benutzerkennung());
        }

        /// <summary>
        /// A new random secret for this PC. The otpauth link for the app comes back in uri; the
        /// entry holds secret and key in memory and, protected, in Blob.
        /// </summary>
        internal static CodeEintrag Einrichten(byte[] schluessel, out string uri)
        {
            if (schluessel == null || schluessel.Length != SchluesselLaenge)
            {
                throw new ArgumentException("Schlüssel fehlt.", "schluessel");
            }
            var geheimnis = new byte[GeheimnisLaenge];
            using (var zufall = RandomNumberGenerator.Create()) zufall.GetBytes(geheimnis);
            var totp = new Totp(geheimnis, TotpAlgorithmus.Sha1, Totp.StandardStellen, Totp.StandardPeriode,
                "WelraNo", Environment.MachineName);
            try
            {
                uri = totp.ZuUri();
            }
            finally
            {
                totp.Leeren();
            }
            var klar = new byte[GeheimnisLaenge + SchluesselLaenge];
            try
            {
                Buffer.BlockCopy(geheimnis, 0, klar, 0, GeheimnisLaenge);
                Buffer.BlockCopy(schluessel, 0, klar, GeheimnisLaenge, SchluesselLaenge);
                return new CodeEintrag
                {
                    Geheimnis = geheimnis,
                    Schluessel = (byte[])schluessel.Clone(),
                    Blob = ProtectedData.Protect(klar, Entropie(), DataProtectionScope.CurrentUser),
                };
            }
            finally
            {
                Array.Clear(klar, 0, klar.Length);
            }
        }

        /// <summary>Das Geheimnis in Base32, in Vierergruppen zum Abtippen.</summary>
        internal static string GeheimnisText(CodeEintrag e)
        {
            string text = Totp.Base32Kodieren(e.Geheimnis);
            var gruppen = new StringBuilder();
            for (int i = 0; i < text.Length; i += 4)
            {
                if (i > 0) gruppen.Append(' ');
                gruppen.Append(text, i, Math.Min(4, text.Length - i));
            }
            return gruppen.ToString();
        }

        /// <summary>
        /// Checks a 6-digit code against the time step of jetztUtc and one step either side. A
        /// step that is not newer than the last accepted one is Wiederholt; a right code moves
        /// LetzterSchritt on. Needs Geheimnis (from Einrichten or Oeffnen).
        /// </summary>
        internal static CodePruefung Pruefen(CodeEintrag e, string code, DateTime jetztUtc)
        {
            if (e == null || e.Geheimnis == null || code == null) return CodePruefung.Falsch;
            code = code.Trim();
            if (code.Length != Totp.StandardStellen) return CodePruefung.Falsch;
            foreach (char c in code)
            {
                if (c < '0' || c > '9') return CodePruefung.Falsch;
            }
            long jetzt = (long)Math.Floor((jetztUtc.ToUniversalTime() - Epoche).TotalSeconds) / Totp.StandardPeriode;
            var totp = new Totp(e.Geheimnis);
            try
            {
                for (long schritt = jetzt - 1; schritt <= jetzt + 1; schritt++)
                {
                    string erwartet = totp.Code(Epoche.AddSeconds(schritt * Totp.StandardPeriode));
                    if (!Gleich(erwartet, code)) continue;
                    if (schritt <= e.LetzterSchritt) return CodePruefung.Wiederholt;
                    e.LetzterSchritt = schritt;
                    return CodePruefung.Richtig;
                }
                return CodePruefung.Falsch;
            }
            finally
            {
                totp.Leeren();
            }
        }

        /// <summary>In fester Zeit verglichen.</summary>
        private static bool Gleich(string a, string b)
        {
            if (a.Length != b.Length) return false;
            int abweichung = 0;
            for (int i = 0; i < a.Length; i++) abweichung |= a[i] ^ b[i];
            return abweichung == 0;
        }

        /// <summary>Stores the protected entry (Blob and last step) as this PC's code way.</summary>
        internal static void Speichern(CodeEintrag e)
        {
            if (e == null || e.Blob == null) throw new ArgumentException("Der Eintrag ist unvollständig.", "e");
            var gespeichert = new CodeEintrag { Blob = (byte[])e.Blob.Clone(), LetzterSchritt = e.LetzterSchritt };
            Schnellentsperren.Aktualisieren(s =>
            {
                if (s.Code != null) s.Code.Leeren();
                s.Code = gespeichert;
                return true;
            });
            Protokoll.Ereignis("Code aus der App eingerichtet");
        }

        /// <summary>
        /// Unprotects Blob into Geheimnis and Schluessel. False when it belongs to another user or
        /// is damaged.
        /// </summary>
        internal static bool Oeffnen(CodeEintrag e)
        {
            if (e == null || e.Blob == null) return false;
            byte[] klar;
            try
            {
                klar = ProtectedData.Unprotect(e.Blob, Entropie(), DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException ex)
            {
                Protokoll.Ereignis("Code: Schloss nicht lesbar (" + ex.GetType().Name + ")");
                return false;
            }
            try
            {
                if (klar.Length != GeheimnisLaenge + SchluesselLaenge) return false;
                Schnellentsperren.Leeren(e.Geheimnis);
                Schnellentsperren.Leeren(e.Schluessel);
                e.Geheimnis = new byte[GeheimnisLaenge];
                e.Schluessel = new byte[SchluesselLaenge];
                Buffer.BlockCopy(klar, 0, e.Geheimnis, 0, GeheimnisLaenge);
                Buffer.BlockCopy(klar, GeheimnisLaenge, e.Schluessel, 0, SchluesselLaenge);
                return true;
            }
            finally
            {
                Array.Clear(klar, 0, klar.Length);
            }
        }
    }
}
