/*
 * Builds a plain-text diagnostic report on whether Windows Hello works from the program itself and
 * which TPM version this PC reports. Automatisch never prompts the user. It asks
 * KeyCredentialManager whether Hello is supported, reads the TPM version through both WMI and TBS,
 * and opens the probe key expecting NotFound. MitAbfrage creates the probe key with a prompt,
 * requests attestation, signs one random challenge twice and compares the results. It then deletes
 * the key in a finally block. The two ...Warten methods run these on the thread pool and block
 * until the text is ready.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Security.Credentials;

namespace WelraNo.App
{
    // Fundamente prüfen: geht Windows Hello aus dem Programm selbst (nicht aus
    // der Browser-Erweiterung), und was meldet dieser PC bei TPM?
    internal static class HelloProbe
    {
        // Name des Schlüssels, den nur dieser Abschnitt anlegt, und dann wieder löscht.
        internal const string Kennung = "WelraNo.Probe";

        /// <summary>
        /// Native TBS call. TpmAusTbs treats any non-zero return as an error code.
        /// </summary>
        [DllImport("tbs.dll")]
        private static extern uint Tbsi_GetDeviceInfo(uint groesse, ref TpmGeraeteInfo info);

        /// <summary>
        /// Fields are laid out in declaration order, so Marshal.SizeOf yields the size handed to
        /// Tbsi_GetDeviceInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TpmGeraeteInfo
        {
            public uint StrukturFassung;
            public uint TpmVersion;  // 1 = 1.2, 2 = 2.0
            public uint Schnittstelle;
            public uint Revision;
        }

        /// <summary>
        /// Task.Run starts Automatisch off the caller's context, and its awaits use
        /// ConfigureAwait(false). Blocking here therefore never waits for the caller's own
        /// synchronization context to resume the work.
        /// </summary>
        internal static string AutomatischWarten()
        {
            return Task.Run(Automatisch).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Same blocking wrapper for MitAbfrage. The caller waits through every Hello prompt and
        /// the user's answers.
        /// </summary>
        internal static string MitAbfrageWarten()
        {
            return Task.Run(MitAbfrage).GetAwaiter().GetResult();
        }

        // Ohne Abfrage: nichts öffnen, nichts eintragen. Prüft, ob Hello erreichbar ist und ob
        // ein fremder Schlüssel als „nicht da“ zurückkommt.
        internal static async Task<string> Automatisch()
        {
            StringBuilder aus = new StringBuilder();
            aus.AppendLine("Teil 1, automatisch (ohne Abfrage), " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            aus.AppendLine("Windows: " + Environment.OSVersion.Version + ", 64 Bit: " + (Environment.Is64BitProcess ? "ja" : "nein") + ", interaktive Sitzung: " + (Environment.UserInteractive ? "ja" : "nein"));

            // One stopwatch is restarted before the OpenAsync step, so each reported duration
            // covers only its own call.
            Stopwatch uhr = Stopwatch.StartNew();
            try
            {
                // An exception is written into the report instead of propagating, so the TPM and
                // OpenAsync lines are still produced.
                bool verfuegbar = await KeyCredentialManager.IsSupportedAsync().AsTask().ConfigureAwait(false);
                aus.AppendLine("IsSupportedAsync: " + (verfuegbar ? "true" : "false") + " (" + uhr.ElapsedMilliseconds + " ms)");
            }
            catch (Exception ex)
            {
                aus.AppendLine("IsSupportedAsync: Ausnahme " + ex.GetType().Name + " (" + uhr.ElapsedMilliseconds + " ms)");
            }

            // Puts the raw WMI SpecVersion string next to the version WindowsHello.TpmFassung
            // derives from it.
            aus.AppendLine("TPM (Win32_Tpm.SpecVersion): " + TpmRoh() + " → " + WindowsHello.TpmFassung());
            // Second, independent TPM source. Its label says it needs no admin rights.
            aus.AppendLine("TPM (Tbsi_GetDeviceInfo, ohne Adminrechte): " + TpmAusTbs());

            uhr.Restart();
            try
            {
                // The probe name is created only by MitAbfrage and deleted again there. Opening it
                // here shows how Hello answers for an absent key.
                string status = await WindowsHello.OeffnenStatus(Kennung).ConfigureAwait(false);
                aus.AppendLine("OpenAsync(„" + Kennung + "“): " + status + " (" + uhr.ElapsedMilliseconds + " ms, erwartet NotFound)");
            }
            catch (Exception ex)
            {
                aus.AppendLine("OpenAsync(„" + Kennung + "“): Ausnahme " + ex.GetType().Name + " (" + uhr.ElapsedMilliseconds + " ms)");
            }

            return aus.ToString();
        }

        internal static async Task<string> MitAbfrage()
        {
            StringBuilder aus = new StringBuilder();
            aus.AppendLine("Teil 2, mit Abfrage, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            WindowsHello hello = new WindowsHello();
            // The challenge is 32 random bytes. The same buffer is signed twice so the two
            // signatures can be compared.
            byte[] herausforderung = new byte[32];
            using (RandomNumberGenerator zufall = RandomNumberGenerator.Create())
                zufall.GetBytes(herausforderung);

            // Declared outside the try so the finally block can wipe any obtained signatures and
            // know whether a key must be deleted.
            byte[] signaturA = null, signaturB = null;
            bool angelegt = false;
            try
            {
                Stopwatch uhr = Stopwatch.StartNew();
                try
                {
                    // IntPtr.Zero passes no owner window for the prompt. A false result is logged
                    // as cancellation, and an exception as its Windows status via Fehler.
                    angelegt = await hello.Einrichten(Kennung, IntPtr.Zero).ConfigureAwait(false);
                    aus.AppendLine("RequestCreateAsync: "
                        + (angelegt ? "Success" : "abgebrochen (UserCanceled oder UserPrefersPassword)")
                        + " (" + uhr.ElapsedMilliseconds + " ms)");
                }
                catch (Exception ex)
                {
                    aus.AppendLine("RequestCreateAsync: " + Fehler(ex) + " (" + uhr.ElapsedMilliseconds + " ms)");
                }

                // Erst wenn der Schlüssel wirklich da ist.
                if (!angelegt)
                    return aus.ToString();

                // Bescheinigung reopens the key itself and never throws, so a failed attestation
                // still lets signing proceed.
                string bescheinigung = await Bescheinigung().ConfigureAwait(false);
                aus.AppendLine("Bescheinigung (GetAttestationAsync): " + bescheinigung);

                // Signieren returns null on failure. Then the comparison is skipped and "nicht
                // prüfbar" is written.
                signaturA = await Signieren(hello, herausforderung, "RequestSignAsync 1", aus).ConfigureAwait(false);
                signaturB = await Signieren(hello, herausforderung, "RequestSignAsync 2", aus).ConfigureAwait(false);

                // Equal signatures over the same challenge mean the key signs deterministically.
                // The report treats exactly that as the Hello approach being usable.
                if (signaturA != null && signaturB != null)
                    aus.AppendLine("Signaturen gleich: "
                        + (Gleich(signaturA, signaturB)
                            ? "ja (deterministisch, Hello-Weg geht)"
                            : "nein (Hello-Weg geht hier nicht)"));
                else
                    aus.AppendLine("Signaturen gleich: nicht prüfbar");
            }
            finally
            {
                // Signatures and challenge are zeroed on every exit, including the early return
                // when no key was created.
                if (signaturA != null) Array.Clear(signaturA, 0, signaturA.Length);
                if (signaturB != null) Array.Clear(signaturB, 0, signaturB.Length);
                Array.Clear(herausforderung, 0, herausforderung.Length);

                // Dauerhaft bliebe ein Schlüssel liegen. Die Prüfung hat
                // ihn nur als Probe gebraucht - also wieder weg.
                if (angelegt)
                {
                    // Runs only after a successful creation. A delete failure is logged rather
                    // than thrown, so the finally block cannot replace the report with an
                    // exception.
                    Stopwatch loesch = Stopwatch.StartNew();
                    try
                    {
                        await WindowsHello.LoeschenAsync(Kennung).ConfigureAwait(false);
                        aus.AppendLine("DeleteAsync: Success (" + loesch.ElapsedMilliseconds + " ms)");
                    }
                    catch (Exception ex)
                    {
                        aus.AppendLine("DeleteAsync: Ausnahme " + ex.GetType().Name + " (" + loesch.ElapsedMilliseconds + " ms)");
                    }
                }
            }

            return aus.ToString();
        }

        /// <summary>
        /// Signs with the probe key and logs duration and signature length. On any exception it
        /// logs Fehler's text and returns null, so the second attempt still runs.
        /// </summary>
        private static async Task<byte[]> Signieren(
            WindowsHello hello, byte[] herausforderung, string name, StringBuilder aus)
        {
            Stopwatch uhr = Stopwatch.StartNew();
            try
            {
                byte[] signatur = await hello.Signieren(Kennung, herausforderung, IntPtr.Zero)
                    .ConfigureAwait(false);
                aus.AppendLine(name + ": Success (" + uhr.ElapsedMilliseconds + " ms, Signatur "
                    + signatur.Length + " Byte)");
                return signatur;
            }
            catch (Exception ex)
            {
                aus.AppendLine(name + ": " + Fehler(ex) + " (" + uhr.ElapsedMilliseconds + " ms)");
                return null;
            }
        }

        /// <summary>
        /// Opens the probe key and returns the attestation status with its duration. A failed open
        /// returns "OpenAsync" plus that status instead, and exceptions become their type name.
        /// </summary>
        private static async Task<string> Bescheinigung()
        {
            Stopwatch uhr = Stopwatch.StartNew();
            try
            {
                KeyCredentialRetrievalResult schluessel =
                    await KeyCredentialManager.OpenAsync(Kennung).AsTask().ConfigureAwait(false);
                if (schluessel.Status != KeyCredentialStatus.Success)
                    return "OpenAsync " + schluessel.Status;

                KeyCredentialAttestationResult attest =
                    await schluessel.Credential.GetAttestationAsync().AsTask().ConfigureAwait(false);
                return attest.Status + " (" + uhr.ElapsedMilliseconds + " ms)";
            }
            catch (Exception ex)
            {
                return "Ausnahme " + ex.GetType().Name + " (" + uhr.ElapsedMilliseconds + " ms)";
            }
        }

        // Windows' Fehlernummern nennen.
        private static string Fehler(Exception ex)
        {
            // Unwraps only one level of AggregateException, so a HelloAusnahme directly inside it
            // is still recognised.
            AggregateException sammel = ex as AggregateException;
            if (sammel != null && sammel.InnerException != null) ex = sammel.InnerException;
            HelloAusnahme hello = ex as HelloAusnahme;
            // A HelloAusnahme yields its Windows status, then the program status in parentheses.
            // Any other exception yields only its type name.
            return hello == null
                ? "Ausnahme " + ex.GetType().Name
                : hello.WindowsStatus + " (" + hello.Status + ")";
        }

        // In fester Zeit.
        private static bool Gleich(byte[] a, byte[] b)
        {
            // Different lengths return at once. Otherwise each byte pair is XORed into one
            // accumulator over the whole array, wherever a difference lies. Example: 0x5A and 0x5B
            // give 0x01, so the result is false.
            if (a.Length != b.Length) return false;
            int abweichung = 0;
            for (int i = 0; i < a.Length; i++) abweichung |= a[i] ^ b[i];
            return abweichung == 0;
        }

        /// <summary>
        /// Reads the TPM version without WMI. Version code 1 prints as 1.2 and 2 as 2.0; any other
        /// code is shown as its raw number.
        /// </summary>
        internal static string TpmAusTbs()
        {
            TpmGeraeteInfo info = new TpmGeraeteInfo();
            try
            {
                uint ergebnis = Tbsi_GetDeviceInfo(
                    (uint)Marshal.SizeOf(typeof(TpmGeraeteInfo)), ref info);
                // A non-zero result is printed as eight hex digits, without interpreting it.
                if (ergebnis != 0)
                    return "kein TPM oder Fehler 0x" + ergebnis.ToString("X8");
                return info.TpmVersion == 1 ? "1.2"
                    : info.TpmVersion == 2 ? "2.0"
                    : "Fassung " + info.TpmVersion;
            }
            catch (Exception ex)
            {
                return "Ausnahme " + ex.GetType().Name;
            }
        }

        // Was liefert WMI hier wirklich, vor unserer Auslegung.
        private static string TpmRoh()
        {
            try
            {
                // Win32_Tpm lives in its own WMI namespace below root\CIMV2, not in root\CIMV2
                // itself.
                ManagementScope bereich = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftTpm");
                using (ManagementObjectSearcher suche = new ManagementObjectSearcher(
                    bereich, new ObjectQuery("SELECT SpecVersion FROM Win32_Tpm")))
                using (ManagementObjectCollection objekte = suche.Get())
                {
                    // Only the first instance is read. A null or non-string SpecVersion shows as
                    // empty quotes.
                    foreach (ManagementBaseObject objekt in objekte)
                    {
                        using (objekt)
                            return "„" + (objekt["SpecVersion"] as string) + "“";
                    }
                    // Reached when the query returns no instance at all.
                    return "keine Instanz";
                }
            }
            catch (ManagementException ex)
            {
                return "WMI-Fehler " + ex.ErrorCode;
            }
            catch (UnauthorizedAccessException)
            {
                // Reported apart from other WMI errors, with its own hint about missing admin
                // rights.
                return "Zugriff verweigert (ohne Adminrechte)";
            }
            catch (Exception ex)
            {
                return "Ausnahme " + ex.GetType().Name;
            }
        }
    }
}
