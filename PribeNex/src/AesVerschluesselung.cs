using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PribeNex
{
    /// <summary>
    /// AES-CBC mit PKCS7-Auffüllung über einen festen Schlüssel und Startvektor; Texte werden
    /// als UTF-8 verschlüsselt.
    /// </summary>
    public sealed class AesVerschluesselung
    {
        private readonly byte[] schluessel;
        private readonly byte[] iv;

        public AesVerschluesselung(byte[] key, byte[] iv)
        {
            schluessel = (byte[])key.Clone();
            this.iv = (byte[])iv.Clone();
        }

        /// <summary>Ein neuer zufälliger 256-Bit-Schlüssel.</summary>
        public static byte[] GenerateKey()
        {
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.GenerateKey();
                return aes.Key;
            }
        }

        /// <summary>Ein neuer zufälliger Startvektor (16 Byte).</summary>
        public static byte[] GenerateIV()
        {
            using (Aes aes = Aes.Create())
            {
                aes.GenerateIV();
                return aes.IV;
            }
        }

        /// <summary>
        /// Liest Schlüssel und Startvektor aus einer Schlüsseldatei. Aufbau wie in mconfig.bin
        /// (<see cref="SmtpMail.ErzeugeSmtpKonfigDatei"/>): Länge (Int32) und Bytes des
        /// Schlüssels, dann Länge und Bytes des Startvektors.
        /// </summary>
        public static AesVerschluesselung AesVerschluesselungAusDateiLesen(string pfad)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(pfad)))
            {
                byte[] key = reader.ReadBytes(reader.ReadInt32());
                byte[] iv = reader.ReadBytes(reader.ReadInt32());
                return new AesVerschluesselung(key, iv);
            }
        }

        public byte[] Verschluesseln(string text)
        {
            byte[] klar = Encoding.UTF8.GetBytes(text ?? string.Empty);
            using (Aes aes = Erzeuge())
            using (ICryptoTransform wandler = aes.CreateEncryptor())
                return wandler.TransformFinalBlock(klar, 0, klar.Length);
        }

        /// <summary>
        /// A wrong key or damaged data almost always fails the padding check and throws
        /// CryptographicException.
        /// </summary>
        public string Entschluesseln(byte[] daten)
        {
            using (Aes aes = Erzeuge())
            using (ICryptoTransform wandler = aes.CreateDecryptor())
                return Encoding.UTF8.GetString(wandler.TransformFinalBlock(daten, 0, daten.Length));
        }

        private Aes Erzeuge()
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = schluessel;
            aes.IV = iv;
            return aes;
        }
    }
}
