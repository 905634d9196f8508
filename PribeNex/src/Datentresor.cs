using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PribeNex
{
/// <summary>
/// Das Kennwort passt nicht zu den Daten.
/// </summary>
public sealed class FalschesKennwortException : CryptographicException
{
    public FalschesKennwortException()
        : base("Das Kennwort passt nicht zu diesen Daten.") { }
}

/// <summary>
/// Diese Daten gehören zu einer anderen Lizenz. Getrennt von der falschen Kennworteingabe
/// gemeldet.
/// </summary>
public sealed class FremderSchluesselException : CryptographicException
{
    public FremderSchluesselException()
        : base("Diese Daten gehören zu einer anderen Lizenz.") { }
}

/// <summary>
/// Symmetrischer Schutz für Daten in Dateien: AES-CBC plus HMAC-SHA256. Mit Kennwort
/// wird der Schlüssel zusätzlich über PBKDF2-SHA256 aus dem Kennwort abgeleitet.
///
/// <para>Aufbau: Kennung (4 Byte), Kennwortmerkmal (1 Byte), Schlüsselkennung (8 Byte),
/// Salz (16 Byte), IV (16 Byte), Geheimtext und zuletzt die 32 Byte lange Prüfsumme
/// über alles davor.</para>
/// </summary>
public static class Datentresor
{
    private const int Durchlaeufe = 200000;
    /// <summary>
    /// The header is 45 bytes: magic at 0–3, flag at 4, key id at 5–12, salt at 13–28 and IV at
    /// 29–44. Ciphertext starts at 45.
    /// </summary>
    private const int KopfLaenge = 4 + 1 + 8 + 16 + 16;

    private static readonly byte[] Magie = Encoding.ASCII.GetBytes("MTD1");

    /// <summary>
    /// Ob die Daten mit der Kennung des Datentresors beginnen und lang genug sind.
    /// </summary>
    public static bool IstTresor(byte[] daten)
    {
        // The shortest accepted input is 77 bytes, the 45-byte header plus the 32-byte MAC.
        if (daten == null || daten.Length < KopfLaenge + 32)
        {
            return false;
        }
        for (int i = 0; i < Magie.Length; i++)
        {
            if (daten[i] != Magie[i])
            {
                return false;
            }
        }
        return true;
    }

    public static bool BrauchtKennwort(byte[] daten)
    {
        // Only bit 0 of the flag byte marks password protection.
        return IstTresor(daten) && (daten[4] & 1) != 0;
    }

    /// <summary>
    /// Ob diese Daten zum angegebenen Datenschlüssel gehören - nachprüfbar, ohne den
    /// Inhalt entschlüsseln zu müssen.
    /// </summary>
    public static bool GehoertZu(byte[] daten, byte[] datenschluessel)
    {
        if (!IstTresor(daten))
        {
            return false;
        }
        byte[] kennung = Schluesselkennung(datenschluessel);
        // Compares against the first 8 bytes of HMAC-SHA256(data key, "id").
        for (int i = 0; i < 8; i++)
        {
            if (daten[5 + i] != kennung[i])
            {
                return false;
            }
        }
        return true;
    }

    public static byte[] Verschluesseln(byte[] klar, byte[] datenschluessel, string kennwort)
    {
        bool kennwortgeschuetzt = !string.IsNullOrEmpty(kennwort);
        byte[] salz = Zufall(16);
        byte[] iv = Zufall(16);
        // The salt is new on every call, so the same password yields a different base key each
        // time. The salt is stored unencrypted in the header.
        byte[] grundschluessel = Grundschluessel(datenschluessel, kennwort, salz);
        using (var ms = new MemoryStream())
        {
            ms.Write(Magie, 0, Magie.Length);
            ms.WriteByte(kennwortgeschuetzt ? (byte)1 : (byte)0);
            byte[] kennung = Schluesselkennung(datenschluessel);
            ms.Write(kennung, 0, 8);
            ms.Write(salz, 0, salz.Length);
            ms.Write(iv, 0, iv.Length);
            using (var aes = Aes.Create())
            {
                // Separate encryption and MAC keys are derived from the base key through purpose
                // labels. Each is 32 bytes, so AES runs with a 256-bit key.
                aes.Key = Ableiten(grundschluessel, "enc");
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var schreiber = aes.CreateEncryptor())
                {
                    byte[] block = schreiber.TransformFinalBlock(klar, 0, klar.Length);
                    ms.Write(block, 0, block.Length);
                }
            }
            // The MAC covers magic, flag, key id, salt, IV and ciphertext, so changing any header
            // byte also fails verification.
            byte[] vorgehend = ms.ToArray();
            using (var mac = new HMACSHA256(Ableiten(grundschluessel, "mac")))
            {
                byte[] pruefsumme = mac.ComputeHash(vorgehend);
                ms.Write(pruefsumme, 0, pruefsumme.Length);
            }
            return ms.ToArray();
        }
    }

    public static byte[] Entschluesseln(byte[] daten, byte[] datenschluessel, string kennwort)
    {
        if (!IstTresor(daten))
        {
            throw new CryptographicException("Die Daten stammen nicht aus dem Datentresor.");
        }
        if (!GehoertZu(daten, datenschluessel))
        {
            // Vor dem Kennwort prüfen, damit ein fremder Schlüssel nicht als falsches
            // Kennwort gemeldet wird.
            throw new FremderSchluesselException();
        }
        bool kennwortgeschuetzt = (daten[4] & 1) != 0;
        if (kennwortgeschuetzt && string.IsNullOrEmpty(kennwort))
        {
            throw new FalschesKennwortException();
        }
        byte[] salz = new byte[16];
        byte[] iv = new byte[16];
        Buffer.BlockCopy(daten, 4 + 1 + 8, salz, 0, 16);
        Buffer.BlockCopy(daten, 4 + 1 + 8 + 16, iv, 0, 16);
        byte[] grundschluessel = Grundschluessel(datenschluessel,
            kennwortgeschuetzt ? kennwort : null, salz);
        // Everything before the last 32 bytes is authenticated.
        int nutzteile = daten.Length - 32;
        byte[] pruefsumme;
        using (var mac = new HMACSHA256(Ableiten(grundschluessel, "mac")))
        {
            pruefsumme = mac.ComputeHash(daten, 0, nutzteile);
            // Vergleich in konstanter Zeit.
            int unterschied = 0;
            for (int i = 0; i < 32; i++)
            {
                unterschied |= pruefsumme[i] ^ daten[nutzteile + i];
            }
            if (unterschied != 0)
            {
                // With a password, altered data cannot be told apart from a wrong password, so
                // both are reported as a wrong password.
                if (kennwortgeschuetzt)
                {
                    throw new FalschesKennwortException();
                }
                throw new CryptographicException("Die Daten sind beschädigt.");
            }
        }
        // Decryption runs only after the MAC matched, so altered data never reaches the padding
        // check.
        using (var aes = Aes.Create())
        {
            aes.Key = Ableiten(grundschluessel, "enc");
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (var leser = aes.CreateDecryptor())
            {
                return leser.TransformFinalBlock(daten, KopfLaenge, nutzteile - KopfLaenge);
            }
        }
    }

    /// <summary>
    /// Ohne Kennwort der Datenschlüssel selbst, sonst ein HMAC-SHA256 mit dem
    /// Datenschlüssel über den per PBKDF2-SHA256 aus dem Kennwort abgeleiteten Wert.
    /// </summary>
    private static byte[] Grundschluessel(byte[] datenschluessel, string kennwort, byte[] salz)
    {
        if (string.IsNullOrEmpty(kennwort))
        {
            // Without a password, the data key itself is the base key.
            return datenschluessel;
        }
        using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(kennwort), salz,
            Durchlaeufe, HashAlgorithmName.SHA256))
        using (var mac = new HMACSHA256(datenschluessel))
        {
            // PBKDF2 with 200000 iterations runs on every encryption and decryption that uses a
            // password. The HMAC binds the result to the data key, so the password alone does not
            // give the base key.
            return mac.ComputeHash(pbkdf2.GetBytes(32));
        }
    }

    private static byte[] Schluesselkennung(byte[] datenschluessel)
    {
        return Ableiten(datenschluessel, "id");
    }

    private static byte[] Ableiten(byte[] schluessel, string zweck)
    {
        using (var mac = new HMACSHA256(schluessel))
        {
            return mac.ComputeHash(Encoding.ASCII.GetBytes(zweck));
        }
    }

    private static byte[] Zufall(int laenge)
    {
        byte[] ergebnis = new byte[laenge];
        using (var g = RandomNumberGenerator.Create())
        {
            g.GetBytes(ergebnis);
        }
        return ergebnis;
    }
}
}
