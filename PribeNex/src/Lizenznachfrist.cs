/*
 * Keeps a per-product, per-machine record of the last successful license-server contact so a grace
 * period can be checked offline, and guards it against the system clock being turned back.
 * MerkeErfolg stores a success time as both "last" and "latest". Gilt reads the record through
 * Lies, rejects a clock earlier than the stored latest time, and on success writes the latest time
 * forward again. Every record is DPAPI-protected for the current Windows user and salted with
 * product and machine name. The latest time is also mirrored in HKCU so that restoring an older
 * file alone does not roll it back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PribeNex;

public static class Lizenznachfrist
{
    /// <summary>
    /// Settable so callers can redirect where the record files are kept; Datei and Vergiss read it
    /// on every call.
    /// </summary>
    public static string Ordner { get; set; } = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "BelriFen",
            "Lizenz");

    /// <summary>
    /// Current record format, with five fields: version, product, machine, last success ticks and
    /// latest-seen ticks.
    /// </summary>
    private const string Fassung = "v2";
    /// <summary>
    /// Older four-field format with a single time; Lies still accepts it and uses that time as both
    /// last and latest.
    /// </summary>
    private const string FassungAlt = "v1";
    /// <summary>
    /// Clock tolerance: the current time may lie up to 5 minutes before the stored latest time, or
    /// the last success up to 5 minutes in the future.
    /// </summary>
    private static readonly System.TimeSpan Uhrspiel = System.TimeSpan.FromMinutes(5);
    /// <summary>
    /// Minimum step by which Gilt pushes the latest time forward on each successful check.
    /// </summary>
    private static readonly System.TimeSpan Schritt = System.TimeSpan.FromSeconds(10);

    /// <summary>Hält die letzte erfolgreiche Kommunikation mit dem Lizenzserver fest.</summary>
    public static void MerkeErfolg(string produkt, System.DateTime zeitpunktUtc)
    {
        // A fresh success resets both times to the same instant, so any raised latest time is
        // dropped in the file, although the registry mirror is only overwritten with this new
        // value.
        Schreibe(produkt, zeitpunktUtc.ToUniversalTime(), zeitpunktUtc.ToUniversalTime());
    }

    /// <summary>
    /// Protects the record and writes it through a temporary file that replaces or becomes the
    /// target, then updates the registry mirror.
    /// </summary>
    private static void Schreibe(string produkt, System.DateTime letzteUtc, System.DateTime spaetesteUtc)
    {
        var daten = string.Join("|",
            Fassung,
            Name(produkt),
            System.Environment.MachineName,
            letzteUtc.Ticks.ToString(CultureInfo.InvariantCulture),
            spaetesteUtc.Ticks.ToString(CultureInfo.InvariantCulture));
        // The entropy from Wuerze ties the blob to product and machine name; reading it as another
        // user, or with a different product or machine name, makes Unprotect throw.
        var geschuetzt = ProtectedData.Protect(Encoding.UTF8.GetBytes(daten),
            Wuerze(produkt), DataProtectionScope.CurrentUser);
        System.IO.Directory.CreateDirectory(Ordner);
        var pfad = Datei(produkt);
        // A random suffix keeps the temporary name unique, so parallel writers do not overwrite
        // each other's temporary file.
        var temp = pfad + "." + System.Guid.NewGuid().ToString("N") + ".neu";
        // Up to three attempts with a 50 ms pause; the exception filter lets a failure on the
        // third attempt propagate to the caller.
        for (int versuch = 1; ; versuch++)
        {
            try
            {
                // Clears the read-only flag of an existing target before it is replaced.
                OhneSchreibschutz(pfad);
                File.WriteAllBytes(temp, geschuetzt);
                // An existing file is swapped in with File.Replace; on first use there is nothing
                // to replace, so the temporary file is moved into place.
                if (File.Exists(pfad))
                    File.Replace(temp, pfad, null);
                else
                    File.Move(temp, pfad);
                break;
            }
            catch (Exception) when (versuch < 3)
            {
                Thread.Sleep(50);
            }
            finally
            {
                // Runs after each attempt, so a temporary file left by a failed write does not
                // pile up in the folder; a failing delete is ignored.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (Exception) { }
            }
        }
        // Only reached after the file was written; errors in the mirror are swallowed inside
        // SchreibeSpiegel.
        SchreibeSpiegel(produkt, spaetesteUtc);
    }

    /// <summary>Hebt den Schreibschutz der Datei auf.</summary>
    private static void OhneSchreibschutz(string pfad)
    {
        // Only touches the attributes when the file exists and is actually read-only.
        if (File.Exists(pfad) && (File.GetAttributes(pfad) & System.IO.FileAttributes.ReadOnly) != 0)
            File.SetAttributes(pfad, File.GetAttributes(pfad) & ~System.IO.FileAttributes.ReadOnly);
    }

    /// <summary>Zweitmerker unter HKCU: hält den spätesten Zeitpunkt zusätzlich zur Datei fest.</summary>
    private const string Spiegelschluessel = @"Software\BelriFen\Lizenz";

    /// <summary>
    /// Stores only the latest time in four fields, under a value named after the product, with the
    /// same protection and entropy as the file.
    /// </summary>
    private static void SchreibeSpiegel(string produkt, System.DateTime spaetesteUtc)
    {
        try
        {
            var daten = string.Join("|", Fassung, Name(produkt), System.Environment.MachineName,
                spaetesteUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            var geschuetzt = ProtectedData.Protect(Encoding.UTF8.GetBytes(daten), Wuerze(produkt),
                DataProtectionScope.CurrentUser);
            using var schluessel = Registry.CurrentUser.CreateSubKey(Spiegelschluessel);
            schluessel?.SetValue(Name(produkt) + ".spaetester", geschuetzt, RegistryValueKind.Binary);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns 0 when the value is missing, malformed, for another product or machine, or cannot be
    /// unprotected, so in the Max in Lies it never wins.
    /// </summary>
    private static long LiesSpiegel(string produkt)
    {
        try
        {
            using var schluessel = Registry.CurrentUser.OpenSubKey(Spiegelschluessel);
            if (schluessel?.GetValue(Name(produkt) + ".spaetester") is not byte[] geschuetzt)
                return 0;
            var daten = Encoding.UTF8.GetString(ProtectedData.Unprotect(geschuetzt,
                Wuerze(produkt), DataProtectionScope.CurrentUser)).Split('|');
            return daten.Length == 4 && daten[0] == Fassung
                && daten[1] == Name(produkt)
                && string.Equals(daten[2], System.Environment.MachineName, System.StringComparison.OrdinalIgnoreCase)
                && Zeitpunkt(daten[3], out var tp) ? tp : 0;
        }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Removes only this product's mirror value; the false argument means a missing value does not
    /// throw.
    /// </summary>
    private static void LoescheSpiegel(string produkt)
    {
        try
        {
            using var schluessel = Registry.CurrentUser.OpenSubKey(Spiegelschluessel, true);
            schluessel?.DeleteValue(Name(produkt) + ".spaetester", false);
        }
        catch (Exception) { }
    }

    /// <summary>Der letzte glaubwürdige Zeitpunkt erfolgreicher Lizenzkommunikation.</summary>
    public static System.DateTime? LetzteErfolgreiche(string produkt)
    {
        // Returns the last success time from the file; the latest time is discarded.
        return Lies(produkt, out _);
    }

    public static System.DateTime? SpaetesterZeitpunkt(string produkt)
    {
        // Gives the latest time only when the file record itself is valid; a mirror value without
        // a file yields null.
        return Lies(produkt, out var spaetester).HasValue ? spaetester : null;
    }

    /// <summary>
    /// Returns the last success time, or null for a missing, foreign, malformed or unreadable file;
    /// the out value is the largest of file last, file latest and mirror time.
    /// </summary>
    private static System.DateTime? Lies(string produkt, out System.DateTime? spaetesteUtc)
    {
        spaetesteUtc = null;
        try
        {
            var pfad = Datei(produkt);
            if (!File.Exists(pfad)) return null;
            var b = System.Security.Cryptography.ProtectedData.Unprotect(
                File.ReadAllBytes(pfad), Wuerze(produkt), DataProtectionScope.CurrentUser);
            var daten = Encoding.UTF8.GetString(b).Split('|');
            long spaetesterTicks = 0;
            // Accepts either five fields starting with "v2" or four fields starting with "v1";
            // every other shape is rejected.
            bool neueFassung = daten.Length == 5 && daten[0] == Fassung;
            if (!((daten.Length == 4 && daten[0] == FassungAlt) || neueFassung)
                || daten[1] != Name(produkt)
                || !string.Equals(daten[2], System.Environment.MachineName, System.StringComparison.OrdinalIgnoreCase)
                || !Zeitpunkt(daten[3], out long ticks)
                || (neueFassung && !Zeitpunkt(daten[4], out spaetesterTicks)))
                return null;
            if (!neueFassung)
                spaetesterTicks = ticks;
            // The mirror can only raise the latest time. Example: file latest at ticks 100, mirror
            // at 250 gives a latest of 250.
            spaetesteUtc = new System.DateTime(
                System.Math.Max(System.Math.Max(ticks, spaetesterTicks), LiesSpiegel(produkt)),
                DateTimeKind.Utc);
            return new System.DateTime(ticks, DateTimeKind.Utc);
        }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
        catch (System.IO.IOException) { return null; }
        catch (System.UnauthorizedAccessException) { return null; }
        catch (System.ArgumentException) { return null; }
    }

    /// <summary>
    /// Parses invariant integer ticks and rejects both DateTime.MinValue and DateTime.MaxValue
    /// themselves, not only values outside them.
    /// </summary>
    private static bool Zeitpunkt(string text, out long ticks)
    {
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) &&
               ticks > System.DateTime.MinValue.Ticks && ticks < System.DateTime.MaxValue.Ticks;
    }

    /// <summary>
    /// Prüft, ob der Zeitraum seit der letzten erfolgreichen Lizenzkommunikation
    /// <paramref name="tage"/> Tage noch nicht überschritten hat. Liegt die Systemuhr
    /// vor dem spätesten festgehaltenen Zeitpunkt, scheitert die Prüfung.
    /// </summary>
    public static bool Gilt(string produkt, int tage, System.DateTime jetztUtc, out System.DateTime? letzteUtc)
    {
        // The out parameter receives the last success time, not the latest time.
        var spaetesterVorher = Lies(produkt, out var spaetester);
        letzteUtc = spaetesterVorher;
        // Zero or negative grace days, or a missing or unreadable record, always fail.
        if (tage <= 0 || !letzteUtc.HasValue || !spaetester.HasValue) return false;
        var jetzt = jetztUtc.ToUniversalTime();
        // Rejects a clock turned back. Example: latest at 12:00, now at 11:50 gives 11:55 < 12:00
        // and fails; now at 11:57 passes.
        if (jetzt.Add(Uhrspiel) < spaetester.Value) return false;
        // Also fails when the last success lies more than 5 minutes in the future, or when more
        // than tage days have passed. Example: tage 30 and 31 days elapsed fails.
        if (letzteUtc.Value > jetzt.Add(Uhrspiel) || jetzt - letzteUtc.Value > System.TimeSpan.FromDays(tage)) return false;
        var neuerZeitpunkt = spaetester.Value.Add(Schritt);
        // The last success time is kept unchanged; if the write fails, the check fails as well.
        try { Schreibe(produkt, letzteUtc.Value, jetzt > neuerZeitpunkt ? jetzt : neuerZeitpunkt); } catch (Exception) { return false; }
        return true;
    }

    /// <summary>Löscht den Nachweis samt Zweitmerker; lässt sich die Datei nicht löschen, wird sie geleert.</summary>
    public static void Vergiss(string produkt)
    {
        var pfad = Datei(produkt);
        // The mirror is removed first; if the file cannot be deleted, it is overwritten with zero
        // bytes instead.
        LoescheSpiegel(produkt);
        try
        {
            OhneSchreibschutz(pfad);
            if (File.Exists(pfad)) File.Delete(pfad);
        }
        catch (System.IO.IOException) { try { File.WriteAllBytes(pfad, new byte[0]); } catch (System.IO.IOException) { } catch (System.UnauthorizedAccessException) { } }
        catch (System.UnauthorizedAccessException) { try { File.WriteAllBytes(pfad, new byte[0]); } catch (System.IO.IOException) { } catch (System.UnauthorizedAccessException) { } }
    }

    private static string Datei(string produkt)
    {
        return Path.Combine(Ordner, Name(produkt) + ".nachfrist");
    }

    /// <summary>
    /// An empty or blank product falls back to the assembly file name; characters not allowed in
    /// file names and '|' become '_', so the name can neither break the path nor shift the record
    /// fields.
    /// </summary>
    private static string Name(string produkt)
    {
        var n = string.IsNullOrWhiteSpace(produkt) ? Self.GetAssemblyFileNameWithoutExtension() : produkt.Trim();
        foreach (var ungueltig in System.IO.Path.GetInvalidFileNameChars())
            n = n.Replace(ungueltig, '_');
        return n.Replace('|', '_');
    }

    private static byte[] Wuerze(string produkt)
    {
        // Uses the machine name in upper case, while the record fields compare it ignoring case.
        return Encoding.UTF8.GetBytes("PribeNex.Lizenznachfrist|" + Name(produkt) + "|" + System.Environment.MachineName.ToUpperInvariant());
    }
}
