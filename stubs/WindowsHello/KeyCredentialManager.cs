// Stand-in for Windows Hello, the WinRT API Windows.Security.Credentials (KeyCredentialManager,
// KeyCredential and their result and status types), which does not exist off Windows. It keeps one
// RSA key (2048 bits) per name in a file under the user's local application data
// (WindowsHello-Stellvertreter/<name in hex>.xml) and signs with it deterministically (PKCS#1 v1.5,
// SHA-256), as a Hello key does. There is no PIN or fingerprint prompt: consent is always given.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Security.Credentials
{
    /// <summary>
    /// Windows' own enum also has UnknownError (1) and CredentialAlreadyExists (5); this stub
    /// defines neither, so neither status can come from it.
    /// </summary>
    public enum KeyCredentialStatus
    {
        Success = 0,
        NotFound = 2,
        UserCanceled = 3,
        UserPrefersPassword = 4,
        SecurityDeviceLocked = 6,
    }

    /// <summary>
    /// Windows also offers FailIfExists (1). This stub has only ReplaceExisting, and
    /// RequestCreateAsync ignores the option and always overwrites the key file.
    /// </summary>
    public enum KeyCredentialCreationOption
    {
        ReplaceExisting = 0,
    }

    public enum KeyCredentialAttestationStatus
    {
        NotSupported = 2,
    }

    public sealed class KeyCredentialRetrievalResult
    {
        internal KeyCredentialRetrievalResult(KeyCredentialStatus status, KeyCredential credential)
        {
            Status = status;
            Credential = credential;
        }

        public KeyCredentialStatus Status { get; }
        public KeyCredential Credential { get; }
    }

    public sealed class KeyCredentialOperationResult
    {
        internal KeyCredentialOperationResult(KeyCredentialStatus status, IBuffer result)
        {
            Status = status;
            Result = result;
        }

        public KeyCredentialStatus Status { get; }
        public IBuffer Result { get; }
    }

    public sealed class KeyCredentialAttestationResult
    {
        internal KeyCredentialAttestationResult(KeyCredentialAttestationStatus status) { Status = status; }

        public KeyCredentialAttestationStatus Status { get; }
    }

    public sealed class KeyCredential
    {
        private readonly string _datei;

        internal KeyCredential(string datei) { _datei = datei; }

        public IAsyncOperation<KeyCredentialOperationResult> RequestSignAsync(IBuffer data)
        {
            byte[] daten;
            Windows.Security.Cryptography.CryptographicBuffer.CopyToByteArray(data, out daten);
            return new Vorgang<KeyCredentialOperationResult>(Task.Run(() =>
            {
                // The key may have been deleted since it was opened.
                if (!File.Exists(_datei))
                    return new KeyCredentialOperationResult(KeyCredentialStatus.NotFound, null);
                using (RSA rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(File.ReadAllText(_datei, Encoding.UTF8));
                    byte[] signatur = rsa.SignData(daten, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    return new KeyCredentialOperationResult(KeyCredentialStatus.Success,
                        Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(signatur));
                }
            }));
        }

        /// <summary>There is no TPM behind this stand-in, so there is nothing to attest.</summary>
        public IAsyncOperation<KeyCredentialAttestationResult> GetAttestationAsync()
        {
            return new Vorgang<KeyCredentialAttestationResult>(Task.FromResult(
                new KeyCredentialAttestationResult(KeyCredentialAttestationStatus.NotSupported)));
        }
    }

    public static class KeyCredentialManager
    {
        private static string Datei(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Der Name fehlt.", nameof(name));
            StringBuilder hex = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(name)) hex.Append(b.ToString("x2"));
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WindowsHello-Stellvertreter", hex + ".xml");
        }

        /// <summary>
        /// Always true here; on Windows the answer is false where Windows Hello is not set up on
        /// the device.
        /// </summary>
        public static IAsyncOperation<bool> IsSupportedAsync()
        {
            return new Vorgang<bool>(Task.FromResult(true));
        }

        public static IAsyncOperation<KeyCredentialRetrievalResult> RequestCreateAsync(string name, KeyCredentialCreationOption option)
        {
            string datei = Datei(name);
            return new Vorgang<KeyCredentialRetrievalResult>(Task.Run(() =>
            {
                using (RSA rsa = new RSACryptoServiceProvider(2048))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(datei));
                    File.WriteAllText(datei, rsa.ToXmlString(true), Encoding.UTF8);
                }
                return new KeyCredentialRetrievalResult(KeyCredentialStatus.Success, new KeyCredential(datei));
            }));
        }

        public static IAsyncOperation<KeyCredentialRetrievalResult> OpenAsync(string name)
        {
            string datei = Datei(name);
            return new Vorgang<KeyCredentialRetrievalResult>(Task.FromResult(File.Exists(datei)
                ? new KeyCredentialRetrievalResult(KeyCredentialStatus.Success, new KeyCredential(datei))
                : new KeyCredentialRetrievalResult(KeyCredentialStatus.NotFound, null)));
        }

        /// <summary>Like Windows, deleting a key that does not exist fails.</summary>
        public static IAsyncAction DeleteAsync(string name)
        {
            string datei = Datei(name);
            return new Aktion(Task.Run(() =>
            {
                if (!File.Exists(datei)) throw new FileNotFoundException("Kein Schlüssel mit diesem Namen.", datei);
                File.Delete(datei);
            }));
        }
    }
}
