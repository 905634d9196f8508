/*
 * Switches start at Windows logon on and off through the current user's Run key, and keeps a
 * separate marker value recording that the user turned it off. Setzen(true) writes the start
 * command and removes the marker; Setzen(false) removes the Run value and sets the marker to 1.
 * Wurzel and Programmpfad are settable fields, so another registry root or program path can be
 * used.
 */
using System;
using Microsoft.Win32;

namespace WelraNo.App
{
    /// <summary>Melden unter <c>HKCU\...\Run</c> an.</summary>
    internal static class Autostart
    {
        internal const string RunPfad = @"Software\Microsoft\Windows\CurrentVersion\Run";
        internal const string WertName = "WelraNo";

        internal static RegistryKey Wurzel = Registry.CurrentUser;

        /// <summary>Was beim Anmelden gestartet wird: die Anwendung im Infobereich.</summary>
        internal static string Befehl
        {
            // Example: a program path of C:\Apps\W.exe gives "C:\Apps\W.exe" --infobereich, with
            // the quotes keeping paths containing spaces intact.
            get { return "\"" + Programmpfad + "\" --infobereich"; }
        }

        internal static string Programmpfad = System.Windows.Forms.Application.ExecutablePath;

        internal static bool An
        {
            get
            {
                using (RegistryKey k = Wurzel.OpenSubKey(RunPfad, false))
                {
                    // Only a non-empty string value counts as on; a missing key, a missing value
                    // or a value of another type all read as off.
                    return k != null && ((k.GetValue(WertName) as string) ?? string.Empty).Length > 0;
                }
            }
        }

        // ----- Merker fuer einen bewusst abgeschalteten Autostart ------------------------------

        internal const string MerkerPfad = @"Software\PribeNex-820\WelraNo";
        internal const string MerkerName = "AutostartAus";

        internal static bool Abgeschaltet
        {
            get
            {
                using (RegistryKey k = Wurzel.OpenSubKey(MerkerPfad, false))
                {
                    // Only the presence of the marker matters, whatever its type or content.
                    return k != null && k.GetValue(MerkerName) != null;
                }
            }
        }

        internal static void Setzen(bool an)
        {
            if (an)
            {
                using (RegistryKey k = Wurzel.CreateSubKey(RunPfad))
                {
                    k.SetValue(WertName, Befehl, RegistryValueKind.String);
                }
                using (RegistryKey m = Wurzel.OpenSubKey(MerkerPfad, true))
                {
                    // Passing false means a missing marker is not an error.
                    if (m != null) { m.DeleteValue(MerkerName, false); }
                }
            }
            else
            {
                using (RegistryKey k = Wurzel.OpenSubKey(RunPfad, true))
                {
                    if (k != null) { k.DeleteValue(WertName, false); }
                }
                using (RegistryKey m = Wurzel.CreateSubKey(MerkerPfad))
                {
                    // Stored as DWORD 1; Abgeschaltet ignores the number and only checks that the
                    // value exists.
                    m.SetValue(MerkerName, 1, RegistryValueKind.DWord);
                }
            }
            Protokoll.Ereignis(an ? "Autostart eingeschaltet" : "Autostart abgeschaltet");
        }
    }
}
