/*
 * Redirects mouse-wheel messages from closed drop-down lists, number fields and date pickers to
 * the nearest scrolling container, and also holds an older local license-key scheme. Umleiten
 * checks the message type, walks up from the control owning the message's window to find such a
 * field, then walks up from that field's parent to the first auto-scrolling container or grid and
 * sends it the same message; true means the original should be dropped. LicenseManager is marked
 * obsolete with error, so any reference to it fails to compile; it builds keys from hash, date and
 * machine name, checks them by rebuilding, and keeps them in the current user's registry.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PribeNex
{
    // Leitet das Mausrad von Auswahlfeldern an den scrollbaren Bereich darueber
    // weiter, damit beim Rollen des Formulars kein Wert versehentlich geaendert wird.
    //   • zugeklappte Auswahlliste (ComboBox) -> weiterleiten
    //   • aufgeklappte oder einfache Auswahlliste -> nicht weiterleiten, die Liste rollt selbst
    //   • Zahlen- und Datumsfelder -> weiterleiten
    //   • alles andere -> nicht weiterleiten
    public static class Mausrad
    {
        /// <summary>
        /// Win32 number for a vertical wheel turn; horizontal wheel messages use another number and
        /// pass through untouched.
        /// </summary>
        private const int WmMouseWheel = 0x20A;

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>True, wenn die Nachricht umgeleitet wurde und nicht mehr verarbeitet werden soll.</summary>
        public static bool Umleiten(ref Message m)
        {
            if (m.Msg != WmMouseWheel)
                return false;

            // FromChildHandle also finds the owning control when the handle belongs to an inner
            // native window, such as a combo's edit part; a window without a control gives null
            // and ends the search.
            Control auswahl = Auswahlfeld(Control.FromChildHandle(m.HWnd));
            if (auswahl == null)
                return false;

            Control bereich = ScrollbarerBereich(auswahl.Parent);
            // Testing IsHandleCreated first keeps the Handle property from creating a window just
            // for this message; without a container the wheel stays with the field.
            if (bereich == null || !bereich.IsHandleCreated)
                return false;
            // SendMessage is synchronous and passes wParam and lParam unchanged, so the container
            // has scrolled by the same distance before true is returned.
            SendMessage(bereich.Handle, WmMouseWheel, m.WParam, m.LParam);
            return true;
        }

        private static Control Auswahlfeld(Control control)
        {
            for (Control c = control; c != null && !(c is Form); c = c.Parent)
            {
                // The answer for a combo is final: a closed drop-down forwards, while an open list
                // or the Simple style, whose list is always shown, keeps the wheel.
                ComboBox combo = c as ComboBox;
                if (combo != null)
                    return !combo.DroppedDown && combo.DropDownStyle != ComboBoxStyle.Simple
                        ? (Control)combo : null;

                // UpDownBase derives from ContainerControl and so from ScrollableControl; this
                // test must come before the next one, or a NumericUpDown would count as a
                // container and keep the wheel.
                if (c is UpDownBase || c is DateTimePicker)
                    return c;

                // Formblatt, Bereich oder Tabelle: kein Auswahlfeld, das Rad
                // bleibt beim Steuerelement selbst.
                if (c is ScrollableControl || c is DataGridView)
                    return null;
            }
            return null;
        }

        private static Control ScrollbarerBereich(Control control)
        {
            for (Control c = control; c != null; c = c.Parent)
            {
                // A panel without AutoScroll cannot scroll and is skipped; DataGridView is named
                // separately because it does not derive from ScrollableControl.
                if ((c is ScrollableControl && ((ScrollableControl)c).AutoScroll)
                    || c is DataGridView)
                    return c;
            }
            return null;
        }
    }

    /// <summary>Alter Stand des Programmstarts.</summary>
    /// <remarks>
    ///   Diese Klasse prueft den Lizenzschluessel ganz im Programm: das Geheimnis
    ///   steht dabei im Programmcode und das Datum steht im Klartext im
    ///   Lizenzschluessel. Beides laesst sich aus der exe ablesen, daher muss
    ///   die Pruefung auf dem Server liegen.
    /// </remarks>
    [Obsolete("Unsicher: der Schluessel steht im Programm. OnlineLicenseManager verwenden.", true)]
    public static class LicenseManager
    {
        private const string secretKey = "your-secret-key";

        // Registry-Key für die Programmlizenz
        private const string RegKey = @"SOFTWARE\MCodeFragments";
        private const string SecKey = @"SOFTWARE\Microsoft\Notepad";

        /// <summary>
        /// The key is three parts joined by '|': Base64 of a SHA-1 hash over the HMAC-SHA256 of
        /// email, date and machine name, then the date as yyyy-MM-dd, then the machine name; the
        /// email appears only inside the hash.
        /// </summary>
        public static string GenerateLicenseKey(string email, DateTime expirationDate)
        {
            string deviceId = Environment.MachineName;
            // Invariant culture fixes the date text regardless of user settings; the time of day
            // is dropped, so two times on one day give the same key.
            string data = email + "|" + expirationDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "|" + deviceId;

            using (HMACSHA256 hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(secretKey)))
            {
                byte[] signxxx = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data));
                using (System.Security.Cryptography.SHA1Managed sha = new System.Security.Cryptography.SHA1Managed())
                {
                    byte[] hashh = sha.ComputeHash(signxxx);
                    return Convert.ToBase64String(hashh) + "|" + expirationDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "|" + deviceId;
                    }
            }


         }

        public static bool ValidateLicenseKey(string licenseKey, string email)
        {
            if (string.IsNullOrEmpty(licenseKey) || !licenseKey.Contains("|"))
                return false;

            string[] parts = licenseKey.Split('|');
            // A key with an extra '|' splits into more than three parts and fails here.
            if (parts.Length != 3)
                return false;

            string storedSignature = parts[0];
            DateTime expirationDate;
            if (!DateTime.TryParseExact(parts[1], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out expirationDate))
                return false;

            // The parsed date is midnight at its start, so a key stops passing from the first
            // moment of its stated day, compared in local time.
            if (DateTime.Now > expirationDate) // Lizenz abgelaufen?
                return false;

            string deviceId = Environment.MachineName;
            // Rebuilding from the given email, parsed date and current machine name means a
            // different email or a renamed computer gives another string and fails the ordinal
            // comparison.
            string expectedLicenseKey = GenerateLicenseKey(email, expirationDate);
            return string.Equals(licenseKey, expectedLicenseKey, StringComparison.Ordinal);
        }

        public static void SaveLicenseInfo(string email, DateTime expirationDate, string licenseKey)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegKey))
            {
                key.SetValue("Email", email);
                key.SetValue("ExpirationDate", expirationDate.ToString("yyyy-MM-dd"));
                key.SetValue("LicenseKey", licenseKey);
            }
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(SecKey))
            {
                key.SetValue("MInstallation", "1");
            }
        }

        public static Tuple<string, DateTime, string> LoadLicenseInfo()
        {
            string email = null;
            DateTime expDate = DateTime.MinValue;
            string licenseKey = null;

            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey))
            {
                if (key != null)
                {
                    email = key.GetValue("Email") as string;
                    // A missing or non-string value casts to null, TryParseExact fails and expDate
                    // ends at DateTime.MinValue, which GetLicenseExpirationDate treats as no date.
                    DateTime.TryParseExact(key.GetValue("ExpirationDate") as string, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out expDate);
                    licenseKey = key.GetValue("LicenseKey") as string;
                }
            }
            return Tuple.Create(email, expDate, licenseKey);
        }

        public static string GetSecKey()
        {
            string licenseKey = null;

            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SecKey))
            {
                if (key != null)                 
                {
                    licenseKey = key.GetValue("MInstallation") as string;
                }
            }
            return licenseKey;
        }

        public static DateTime? GetLicenseExpirationDate()
        {
            var license = LoadLicenseInfo();
            // A date is returned only when both an email and a parsed date were found.
            if (license.Item1 != null && license.Item2 != DateTime.MinValue)
                return license.Item2;
            return null;
        }

    }
}
