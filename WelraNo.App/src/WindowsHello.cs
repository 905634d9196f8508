/*
 * Wraps the WinRT KeyCredentialManager for Windows Hello. A key is created under a name the caller
 * chooses, opened by that name to sign a challenge after the user confirms with PIN or biometrics,
 * and deleted by name. Failure statuses become HelloAusnahme, which carries both a coarse
 * HelloStatus and the raw status text. TpmFassung separately asks WMI for the TPM specification
 * version.
 */
using System;
using System.Management;
using System.Threading.Tasks;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace WelraNo.App
{
    /// <summary>
    /// Windows Hello über die WinRT-Schnittstelle: ein Schlüssel je Kennung, der eine
    /// Herausforderung nach PIN oder Fingerabdruck signiert.
    /// </summary>
    internal sealed class WindowsHello
    {
        /// <summary>
        /// Creates (or replaces) the key. False when the user cancels or prefers the password;
        /// any other failure throws HelloAusnahme. Windows places the prompt itself, so the
        /// window handle is not used.
        /// </summary>
        internal async Task<bool> Einrichten(string kennung, IntPtr hwnd)
        {
            // ReplaceExisting means a second setup under the same name overwrites the earlier key
            // rather than failing.
            KeyCredentialRetrievalResult ergebnis = await KeyCredentialManager.RequestCreateAsync(
                kennung, KeyCredentialCreationOption.ReplaceExisting).AsTask().ConfigureAwait(false);
            if (ergebnis.Status == KeyCredentialStatus.Success)
                return true;
            // Both ways the user can decline count as a plain false, so the caller reports a
            // cancel, not an error.
            if (ergebnis.Status == KeyCredentialStatus.UserCanceled || ergebnis.Status == KeyCredentialStatus.UserPrefersPassword)
                return false;
            throw new HelloAusnahme(Status(ergebnis.Status), ergebnis.Status.ToString());
        }

        /// <summary>Signs the challenge with the key; every failure throws HelloAusnahme.</summary>
        internal async Task<byte[]> Signieren(string kennung, byte[] herausforderung, IntPtr hwnd)
        {
            // Opening fails if the key no longer exists; a deleted key gives NotFound, which maps
            // to NichtGefunden.
            KeyCredentialRetrievalResult schluessel = await KeyCredentialManager.OpenAsync(kennung).AsTask().ConfigureAwait(false);
            if (schluessel.Status != KeyCredentialStatus.Success)
                throw new HelloAusnahme(Status(schluessel.Status), schluessel.Status.ToString());
            IBuffer daten = CryptographicBuffer.CreateFromByteArray(herausforderung);
            // Windows prompts the user at this step, and a cancel here throws rather than
            // returning false as it does in Einrichten.
            KeyCredentialOperationResult signatur = await schluessel.Credential.RequestSignAsync(daten).AsTask().ConfigureAwait(false);
            if (signatur.Status != KeyCredentialStatus.Success)
                throw new HelloAusnahme(Status(signatur.Status), signatur.Status.ToString());
            byte[] ergebnis;
            // The signature is copied out of the WinRT buffer into a new array that the caller
            // owns.
            CryptographicBuffer.CopyToByteArray(signatur.Result, out ergebnis);
            return ergebnis;
        }

        internal static async Task<string> OeffnenStatus(string kennung)
        {
            KeyCredentialRetrievalResult ergebnis = await KeyCredentialManager.OpenAsync(kennung).AsTask().ConfigureAwait(false);
            // Returns only the status name, such as Success or NotFound, without signing anything.
            return ergebnis.Status.ToString();
        }

        internal static Task LoeschenAsync(string kennung)
        {
            // Errors are not thrown here but surface on the returned task, so callers must observe
            // that task.
            return KeyCredentialManager.DeleteAsync(kennung).AsTask();
        }

        /// <summary>
        /// The TPM version from WMI ("2.0, 0, 1.38" gives "2.0"); "kein TPM" without an instance,
        /// "unbekannt" where WMI cannot be asked.
        /// </summary>
        internal static string TpmFassung()
        {
            try
            {
                ManagementScope bereich = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftTpm");
                using (ManagementObjectSearcher suche = new ManagementObjectSearcher(
                    bereich, new ObjectQuery("SELECT SpecVersion FROM Win32_Tpm")))
                using (ManagementObjectCollection objekte = suche.Get())
                {
                    // Only the first TPM instance is read, and the using statement releases it
                    // before returning.
                    foreach (ManagementBaseObject objekt in objekte)
                    {
                        using (objekt)
                        {
                            string fassung = objekt["SpecVersion"] as string;
                            if (string.IsNullOrWhiteSpace(fassung)) return "unbekannt";
                            // Keeps the text before the first comma, trimmed.
                            return fassung.Split(',')[0].Trim();
                        }
                    }
                    return "kein TPM";
                }
            }
            catch (Exception)
            {
                // Any failure, from connecting to WMI to reading the property, gives the same
                // answer as an empty version.
                return "unbekannt";
            }
        }

        private static HelloStatus Status(KeyCredentialStatus status)
        {
            switch (status)
            {
                case KeyCredentialStatus.UserCanceled:
                case KeyCredentialStatus.UserPrefersPassword:
                    return HelloStatus.Abgebrochen;
                case KeyCredentialStatus.NotFound:
                    return HelloStatus.NichtGefunden;
                case KeyCredentialStatus.SecurityDeviceLocked:
                    return HelloStatus.Gesperrt;
                // Every other status, including any not expected from a failed call, becomes the
                // generic error.
                default:
                    return HelloStatus.Fehler;
            }
        }
    }
}
