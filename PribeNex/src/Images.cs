/*
 * Holds the result types for image processing, moves files into the Windows Recycle Bin, checks
 * paths and drives, and splits semicolon-separated text. Papierkorb.Verschieben turns the given
 * paths into full paths and checks each one with Moeglich before anything is deleted. Moeglich
 * uses Pfadpruefung.ZuLang and AufEingehaengtemLaufwerk, so a file that could only be deleted for
 * good is rejected up front. Only when every file passes is SHFileOperationW called once for all
 * of them, and afterwards each path is checked again on disk. Csv splits a single line or a whole
 * text; both methods share Fertig for the optional trimming of fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PribeNex {
    /// <summary>
    /// Result object with public getters and internal setters, so only this assembly fills it in;
    /// code outside can only read it.
    /// </summary>
    public sealed class AufbereitetesBild {
        public byte[] Inhalt { get; internal set; }
        public string MimeType { get; internal set; }
        public string Endung { get; internal set; }
        public int Breite { get; internal set; }
        public int Hoehe { get; internal set; }
        public byte[] Vorschau { get; internal set; }
        public byte[] InhaltSha256 { get; internal set; }
        public byte[] QuelleSha256 { get; internal set; }
        public long? OriginalBytes { get; internal set; }
        public int OriginalBreite { get; internal set; }
        public int OriginalHoehe { get; internal set; }
        public DateTime? AufnahmeAm { get; internal set; }
        public int Stellung { get; internal set; }
        public bool Verkleinert { get; internal set; }
    }

    /// <summary>
    /// Exception that carries a BildFehlerArt alongside the message; the kind must survive
    /// serialization, so it is written and read under the key "Art".
    /// </summary>
    [Serializable]
    public sealed class BildFehler : Exception {
        public BildFehler(BildFehlerArt art, string meldung) : base(meldung) => Art = art;
        /// <summary>
        /// Restores Art as an int from the same "Art" key that GetObjectData writes; if one of the
        /// two keys changes, deserialization fails.
        /// </summary>
        private BildFehler(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext kontext) : base(info, kontext) => Art = (BildFehlerArt)info.GetInt32("Art");

        /// <summary>
        /// Adds Art as an int after the base data, so the private constructor can cast it back to
        /// BildFehlerArt.
        /// </summary>
        [System.Security.SecurityCritical]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) { base.GetObjectData(info, context); info.AddValue("Art", (int)Art); }

        public BildFehlerArt Art { get; private set; }
    }

    /// <summary>
    /// Read-only findings for one image; its values are set inside this assembly.
    /// </summary>
    public sealed class Bildbefund {
        public Bildart Art { get; internal set; }
        public int Breite { get; internal set; }
        public int Hoehe { get; internal set; }
        public int Stellung { get; internal set; }
        public string Format { get; internal set; }
        public long Bytes { get; internal set; }
        public string Grund { get; internal set; }
        /// <summary>
        /// Derived rather than stored: for 4000 × 3000 it yields 4000, and for 1200 × 1600 it
        /// yields 1600.
        /// </summary>
        public int LaengsteKante => Math.Max(Breite, Hoehe);
    }

    /// <summary>
    /// Result of a downscaling step, with size and byte counts from before and after; the setters
    /// are internal, as in the other result types.
    /// </summary>
    public sealed class VerkleinertesBild {
        public bool Geaendert { get; internal set; }
        public byte[] Inhalt { get; internal set; }
        public string Endung { get; internal set; }
        public bool GleichesFormat { get; internal set; }
        public Bildart Art { get; internal set; }
        public int VorherBreite { get; internal set; }
        public int VorherHoehe { get; internal set; }
        public int Breite { get; internal set; }
        public int Hoehe { get; internal set; }
        public long VorherBytes { get; internal set; }
        public long NachherBytes { get; internal set; }
        public string Grund { get; internal set; }
    }

    /// <summary>
    /// Dateien in den Papierkorb legen, so daß sie sich wiederherstellen lassen.
    /// Das geht über „SHFileOperation“ von Windows, über das auch der Explorer löscht.
    /// Es nimmt aber nur Pfade von höchstens <see cref="Pfadpruefung.Hoechstlaenge"/> Zeichen;
    /// längere weist <see cref="Moeglich"/> ab.
    /// </summary>
    public static class Papierkorb {
        /// <summary>
        /// FO_DELETE selects deletion; the FOF_ flags are combined into Schalter at the call site.
        /// </summary>
        private const uint FO_DELETE = 0x0003;
        private const ushort FOF_SILENT = 0x0004;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOERRORUI = 0x0400;
        private const ushort FOF_WANTNUKEWARNING = 0x4000;

        /// <summary>
        /// Struct passed to SHFileOperationW in a 32-bit process; Pack = 1 lays it out byte-packed,
        /// unlike Vorgang64, which keeps the default alignment.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct Vorgang32 {
            public IntPtr Fenster;
            public uint Art;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string Von;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string Nach;
            public ushort Schalter;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] public bool Abgebrochen;
            public IntPtr Namen;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string Titel;
        }

        /// <summary>
        /// Same fields as Vorgang32 with default alignment, used when IntPtr.Size is 8.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct Vorgang64 {
            public IntPtr Fenster;
            public uint Art;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string Von;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string Nach;
            public ushort Schalter;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] public bool Abgebrochen;
            public IntPtr Namen;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string Titel;
        }

        /// <summary>
        /// Both imports bind to the same entry point SHFileOperationW and differ only in the struct
        /// layout they pass.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "SHFileOperationW")]
        private static extern int Ausfuehren64(ref Vorgang64 vorgang);

        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "SHFileOperationW")]
        private static extern int Ausfuehren32(ref Vorgang32 vorgang);

        /// <summary>
        /// Ob der Papierkorb die Datei wirklich aufnehmen kann, und sonst warum nicht. Wenn er sie nicht kann, würde
        /// ein Löschen die Datei endgültig löschen, und genau das ist hier nicht erwünscht.
        /// <para>Netzwerkpfade, zu lange Pfade, eingehängte Laufwerke und Laufwerke, die nicht fest eingebaut sind, werden abgewiesen.</para>
        /// </summary>
        public static bool Moeglich(string pfad, out string grund) {
            // Starts empty, so grund is empty exactly when the method returns true.
            grund = "";
            try {
                // A missing file or a blank path is rejected before GetFullPath can throw on it.
                if (string.IsNullOrWhiteSpace(pfad) || !System.IO.File.Exists(pfad)) { grund = "Die Datei gibt es nicht mehr."; return false; }
                string voll = System.IO.Path.GetFullPath(pfad);
                // A full path that starts with two backslashes is a UNC path, and it is rejected
                // before the drive is looked at.
                if (voll.StartsWith(@"\\", StringComparison.Ordinal)) { grund = "Die Datei liegt im Netzwerk; dort gibt es keinen Papierkorb."; return false; }

                // Rejected when the full path is longer than Pfadpruefung.Hoechstlaenge; a
                // 260-character path fails, a 259-character one passes.
                if (Pfadpruefung.ZuLang(voll)) {
                    grund = "Der Pfad ist " + voll.Length + " Zeichen lang; der Papierkorb von Windows nimmt höchstens " + Pfadpruefung.Hoechstlaenge + ".";
                    return false;
                }
                // A drive mounted into a folder is rejected before DriveInfo is checked, because
                // GetPathRoot would report the drive letter of the host folder instead.
                if (Pfadpruefung.AufEingehaengtemLaufwerk(voll, out string einhaengeordner)) {
                    grund = "Die Datei liegt auf einem Laufwerk, das in den Ordner „" + einhaengeordner + "“ eingehängt ist. Ob Windows dort einen Papierkorb hat, lässt sich nicht sicher prüfen; damit nichts endgültig gelöscht wird, bleibt sie.";
                    return false;
                }
                // DriveInfo is built from the path root; for example, on a removable drive D: the
                // reason reads "(D:, Wechseldatenträger)", since TrimEnd drops the trailing
                // backslash of "D:\".
                System.IO.DriveInfo lw = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(voll));
                if (lw.DriveType != System.IO.DriveType.Fixed) {
                    grund = "Die Datei liegt auf einem Laufwerk ohne Papierkorb (" + lw.Name.TrimEnd('\\') + ", " + LaufwerkArt(lw.DriveType) + ").";
                    return false;
                }
                return true;
            } catch (Exception ex) when (ex is ArgumentException || ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is NotSupportedException) {
                grund = "Der Ort der Datei lässt sich nicht prüfen: " + ex.Message;
                return false;
            }
        }

        /// <summary>Diese einzelne Datei in den Papierkorb legen. Fehlschlag über Ausnahme, nicht über Rückgabewert.</summary>
        public static void Verschieben(string pfad) => Verschieben(new[] { pfad });

        /// <summary>Mehrere Dateien in einem Vorgang in den Papierkorb legen.</summary>
        public static void Verschieben(System.Collections.Generic.IEnumerable<string> pfade) => Verschieben(pfade, IntPtr.Zero);

        /// <summary>
        /// Wie <see cref="Verschieben(IEnumerable{string})"/>, mit einem Besitzerfenster für den Vorgang.
        /// <para>Jede Datei wird vorher mit <see cref="Moeglich"/> geprüft; liegt danach noch eine da, gibt es eine Ausnahme.</para>
        /// </summary>
        public static void Verschieben(System.Collections.Generic.IEnumerable<string> pfade, IntPtr besitzer) {
            // A null sequence throws, while blank entries are dropped below without an error.
            if (pfade == null) throw new ArgumentNullException(nameof(pfade));
            // Blank entries are skipped, each path is made absolute, and duplicates are removed
            // ignoring case, so "C:\A.txt" and "c:\a.txt" count as one. An invalid path makes
            // GetFullPath throw out of this method.
            System.Collections.Generic.List<string> voll = pfade.Where(p => !string.IsNullOrWhiteSpace(p)).Select(System.IO.Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // An empty list returns without calling Windows.
            if (voll.Count == 0) return;

            // Erst alle Dateien prüfen, damit keine endgültig gelöscht wird.
            foreach (string p in voll)
            {
             // Checks every file before any deletion; the first file that fails throws, and no
             // file is touched.
             string grund;
             if (!Moeglich(p, out grund))
             {
              throw new System.IO.IOException("„" + System.IO.Path.GetFileName(p) + "“ kommt nicht in den Papierkorb: " + grund);
             }
            }

            // SHFileOperation expects its source as a list of paths, each ending in a null
            // character, with an extra null at the end; "C:\a" and "C:\b" become "C:\a\0C:\b\0\0".
            System.Text.StringBuilder quellen = new System.Text.StringBuilder();
            foreach (string p in voll) { quellen.Append(p).Append('\0'); }
            quellen.Append('\0');

            // ALLOWUNDO routes the files to the Recycle Bin; the other flags suppress
            // confirmation, progress and error dialogs, and request a warning if a file would be
            // deleted for good.
            ushort schalter = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI | FOF_WANTNUKEWARNING);
            int rueckgabe;
            bool abgebrochen;
            // The process width decides which struct layout is marshaled; Nach, Namen and Titel
            // are left at their defaults.
            if (IntPtr.Size == 8) {
                Vorgang64 v = new Vorgang64 { Fenster = besitzer, Art = FO_DELETE, Von = quellen.ToString(), Schalter = schalter };
                rueckgabe = Ausfuehren64(ref v);
                // Abgebrochen is read back from the struct after the call, because the API reports
                // cancellation there rather than in the return value.
                abgebrochen = v.Abgebrochen;
            } else {
                Vorgang32 v = new Vorgang32 { Fenster = besitzer, Art = FO_DELETE, Von = quellen.ToString(), Schalter = schalter };
                rueckgabe = Ausfuehren32(ref v);
                abgebrochen = v.Abgebrochen;
            }

            // Auch bei Erfolg nachsehen, ob noch Dateien liegen geblieben sind.
            System.Collections.Generic.List<string> liegengeblieben = System.Linq.Enumerable.ToList(
             System.Linq.Enumerable.Where(voll, System.IO.File.Exists));
            // Throws if any of three signals is set: a nonzero return value, a cancellation, or a
            // file still present on disk; a return value of 0 alone does not count as success.
            if (rueckgabe != 0 || abgebrochen || liegengeblieben.Count > 0)
            {
             // Lists the leftover files by name only; if every file is gone, the list text stays
             // empty.
             string rest = liegengeblieben.Count == 0 ? "" : " Noch da: " +
              string.Join(", ", System.Linq.Enumerable.Select(liegengeblieben, System.IO.Path.GetFileName)) + ".";
             // A cancellation takes precedence in the message; otherwise the return value is
             // translated through Fehlertext.
             throw new System.IO.IOException(abgebrochen ? "Abgebrochen, nicht alles ist im Papierkorb." + rest
                : "Windows hat nicht alles in den Papierkorb gelegt: " + Fehlertext(rueckgabe) + rest);
            }
        }

        /// <summary>
        /// Der Rückgabewert von SHFileOperation als lesbarer Text, mit der Zahl in Klammern;
        /// unbekannte Werte nur mit der Zahl.
        /// </summary>
        public static string Fehlertext(int code) {
            // Maps the known codes to German text with the hex value in brackets; any other value
            // gives, for example, 0x1234 → "Unbekannter Fehler (0x1234).". Both 0x4C7 and 0x75
            // report a cancellation.
            switch (code) {
                case 0x0: return "Kein Fehler.";
                case 0x2: return "Die Datei wurde nicht gefunden (0x2).";
                case 0x3: return "Der Ordner wurde nicht gefunden (0x3).";
                case 0x5: return "Zugriff verweigert: Die Datei ist schreibgeschützt oder du hast keine Berechtigung (0x5).";
                case 0x20: return "Die Datei ist gerade in einem anderen Programm geöffnet (0x20).";
                case 0x21: return "Ein Teil der Datei ist von einem anderen Programm gesperrt (0x21).";
                case 0x4C7: return "Der Vorgang wurde abgebrochen (0x4C7).";
                case 0x71: return "Quelle und Ziel sind dieselbe Datei (0x71).";
                case 0x72: return "Mehrere Quellen, aber nur ein Ziel angegeben (0x72).";
                case 0x73: return "Beim Umbenennen liegt das Ziel in einem anderen Ordner (0x73).";
                case 0x74: return "Der Stammordner eines Laufwerks lässt sich nicht verschieben oder umbenennen (0x74).";
                case 0x75: return "Der Vorgang wurde abgebrochen (0x75).";
                case 0x76: return "Das Ziel liegt innerhalb der Quelle (0x76).";
                case 0x78: return "Die Sicherheitseinstellungen verweigern den Zugriff auf die Datei (0x78).";
                case 0x79: return "Der Pfad ist zu lang (über 260 Zeichen) (0x79).";
                case 0x7A: return "Mehrere Ziele angegeben (0x7A).";
                case 0x7C: return "Der Pfad ist ungültig (0x7C).";
                case 0x7D: return "Quelle und Ziel liegen im selben Ordner (0x7D).";
                case 0x7E: return "Das Ziel ist eine vorhandene Datei, erwartet war ein Ordner (0x7E).";
                case 0x80: return "Das Ziel ist ein vorhandener Ordner, erwartet war eine Datei (0x80).";
                case 0x81: return "Der Dateiname ist zu lang (über 260 Zeichen) (0x81).";
                case 0x82: return "Das Ziel ist eine schreibgeschützte CD (0x82).";
                case 0x83: return "Das Ziel ist eine schreibgeschützte DVD (0x83).";
                case 0x84: return "Das Ziel ist eine beschreibbare CD, die nicht bereit ist (0x84).";
                case 0x85: return "Die Datei ist zu groß für das Ziel (0x85).";
                case 0x86: return "Die Quelle ist eine schreibgeschützte CD (0x86).";
                case 0x87: return "Die Quelle ist eine schreibgeschützte DVD (0x87).";
                case 0x88: return "Die Quelle ist eine beschreibbare CD, die nicht bereit ist (0x88).";
                case 0xB7: return "Unterwegs wurde ein Pfad zu lang (über 260 Zeichen) (0xB7).";
                case 0x402: return "Unbekannter Fehler, meist ein ungültiger Pfad (0x402).";
                case 0x10000: return "Fehler am Ziel (0x10000).";
                case 0x10074: return "Das Ziel ist ein Stammordner und lässt sich nicht umbenennen (0x10074).";
                default: return "Unbekannter Fehler (0x" + code.ToString("X") + ").";
            }
        }

        /// <summary>
        /// German name of the drive type for the reason in Moeglich; Fixed, Unknown and
        /// NoRootDirectory all end up in the default branch.
        /// </summary>
        private static string LaufwerkArt(System.IO.DriveType art) {
            switch (art) {
                case System.IO.DriveType.Removable: return "Wechseldatenträger";
                case System.IO.DriveType.Network: return "Netzlaufwerk";
                case System.IO.DriveType.CDRom: return "CD oder DVD";
                case System.IO.DriveType.Ram: return "RAM-Laufwerk";
                default: return "unbekannte Art";
            }
        }
    }
}

namespace PribeNex {
    /// <summary>
    /// Path checks built on Path.GetFullPath and kernel32 calls; the public methods catch only
    /// specific exception types and otherwise return null, false or Unknown.
    /// </summary>
    public static class Pfadpruefung {
        /// <summary>
        /// The limit applies to the full path: ZuLang counts a path as too long only when it is
        /// longer than this value, so 259 characters is the most that passes.
        /// </summary>
        public const int Hoechstlaenge = 259;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathName(string datei, System.Text.StringBuilder wurzel, int laenge);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string einhaengepunkt, System.Text.StringBuilder name, int laenge);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint GetDriveType(string wurzel);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string name, uint zugriff, uint teilen, IntPtr sicherheit, uint art, uint schalter, IntPtr vorlage);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(IntPtr datei, System.Text.StringBuilder pfad, uint laenge, uint art);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Null or empty counts as not too long. If GetFullPath fails because the path is too long,
        /// the result is true; for any other invalid path, the raw length is compared instead.
        /// </summary>
        public static bool ZuLang(string pfad) {
            if (string.IsNullOrEmpty(pfad)) return false;
            try { return System.IO.Path.GetFullPath(pfad).Length > Hoechstlaenge; } catch (System.IO.PathTooLongException) { return true; } catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException) { return pfad.Length > Hoechstlaenge; }
        }

        /// <summary>
        /// Ein Satz, der sagt, dass der Pfad zu lang ist und was hilft.
        /// </summary>
        public static string ZuLangText(string pfad) {
            // If GetFullPath fails, the raw length is used; a null pfad gives 0, and Kurz turns it
            // into an empty string.
            int laenge;
            try { laenge = System.IO.Path.GetFullPath(pfad).Length; }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is System.IO.PathTooLongException) { laenge = pfad == null ? 0 : pfad.Length; }
            // The path is cut to at most 90 characters for display, while the stated length is
            // that of the full path.
            return "Der Pfad „" + Kurz(pfad, 90) + "“ hätte " + laenge + " Zeichen. Windows-Programme wie der Explorer und der Papierkorb verarbeiten höchstens " + Hoechstlaenge + ". Kürzere Ordner- oder Dateinamen helfen.";
        }

        /// <summary>Die Wurzel des Laufwerks, zu dem der Pfad gehört, wie „C:\“ oder ein Einhängeordner, oder null.</summary>
        public static string Laufwerkswurzel(string pfad) {
            // Any failure is reported as null rather than an exception; callers treat null as
            // "root unknown".
            if (string.IsNullOrWhiteSpace(pfad)) return null;
            try {
                string voll = System.IO.Path.GetFullPath(pfad);
                // The buffer holds 32768 characters, and that capacity is passed as its length to
                // GetVolumePathName.
                System.Text.StringBuilder wurzel = new System.Text.StringBuilder(32768);
                // GetVolumePathName gives the mount point of the volume holding the path, for
                // example "C:\" or a folder such as "C:\Mnt\Disk\".
                if (GetVolumePathName(voll, wurzel, wurzel.Capacity)) return wurzel.ToString();
            } catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is System.IO.PathTooLongException) { }
            return null;
        }

        /// <summary>Ob das Laufwerk, auf dem der Pfad liegt, in einen Ordner eingehängt ist, und wenn ja, in welchen.</summary>
        public static bool AufEingehaengtemLaufwerk(string pfad, out string einhaengeordner) {
            // A root that cannot be found counts as not mounted, so Moeglich goes on to the
            // drive-type check.
            einhaengeordner = null;
            string wurzel = Laufwerkswurzel(pfad);
            if (wurzel == null) return false;
            string wurzelOhneStrich = wurzel.TrimEnd('\\');
            // A bare drive root such as "C:\" trims to "C:" (2 characters) and is not a mount
            // folder; UNC roots are excluded too. Only a longer root such as "C:\Mnt\Disk" counts.
            if (wurzelOhneStrich.Length <= 2 || wurzel.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            einhaengeordner = wurzelOhneStrich;
            return true;
        }

        /// <summary>
        /// True only if GetVolumeNameForVolumeMountPoint accepts the folder, i.e. a volume is
        /// mounted there.
        /// </summary>
        public static bool IstEinhaengepunkt(string ordner) {
            if (string.IsNullOrWhiteSpace(ordner)) return false;
            try {
                // The API wants a trailing backslash, so exactly one is appended whether or not
                // the input had one.
                string voll = System.IO.Path.GetFullPath(ordner).TrimEnd('\\') + "\\";
                // Drive roots such as "C:\" (3 characters) are excluded, so only folders are
                // tested.
                if (voll.Length <= 3) return false;
                System.Text.StringBuilder name = new System.Text.StringBuilder(64);
                // The 64-character buffer receives the volume name, but only the success flag is
                // returned.
                return GetVolumeNameForVolumeMountPoint(voll, name, name.Capacity);
            } catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is System.IO.PathTooLongException) { return false; }
        }

        /// <summary>
        /// Asks Windows for the type of the volume root, not of the path itself, so a
        /// folder-mounted drive reports its own type.
        /// </summary>
        public static System.IO.DriveType Laufwerksart(string pfad) {
            string wurzel = Laufwerkswurzel(pfad);
            if (wurzel == null) return System.IO.DriveType.Unknown;
            uint art = GetDriveType(wurzel);
            // Raw values from 0 to 6 are cast directly to DriveType; anything larger maps to
            // Unknown.
            return art <= 6 ? (System.IO.DriveType)(int)art : System.IO.DriveType.Unknown;
        }

        /// <summary>
        /// Den Pfad, unter dem Windows die Datei wirklich führt, auch für lange Pfade; null, wo sie sich nicht öffnen lässt.
        /// </summary>
        public static string EchterPfad(string pfad) {
            // The handle is opened without read or write access, so only existence and
            // accessibility matter.
            if (string.IsNullOrWhiteSpace(pfad)) return null;
            string zugriffspfad = pfad;
            // Only paths longer than the limit and not yet prefixed get the extended-length
            // prefix; for example, "\\srv\share\…" becomes "\\?\UNC\srv\share\…".
            if (pfad.Length > Hoechstlaenge && !pfad.StartsWith(@"\\?\", StringComparison.Ordinal)) {
                try {
                    string voll = System.IO.Path.GetFullPath(pfad);
                    zugriffspfad = voll.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + voll.Substring(2) : @"\\?\" + voll;
                } catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is System.IO.PathTooLongException) { return null; }
            }
            // FILE_FLAG_BACKUP_SEMANTICS, damit auch Ordner geöffnet werden.
            uint teilen = 0x1 | 0x2 | 0x4;
            // Sharing all access and using the backup-semantics flag lets the open succeed for
            // files held open by other programs and for folders alike.
            IntPtr handle = CreateFile(zugriffspfad, 0, teilen, IntPtr.Zero, 3, 0x2000000, IntPtr.Zero);
            // An invalid handle (-1) means the path could not be opened; the result is null rather
            // than an exception.
            if (handle == new IntPtr(-1)) return null;
            try {
                System.Text.StringBuilder puffer = new System.Text.StringBuilder(1024);
                // Erst mit Laufwerksbuchstaben, dann mit dem GUID-Namen des Laufwerks.
                foreach (uint art in new uint[] { 0x0, 0x1 }) {
                    // When the buffer is too small, the return value is the required size
                    // including the terminator, so the call is repeated once with a larger
                    // capacity.
                    uint laenge = GetFinalPathNameByHandle(handle, puffer, (uint)puffer.Capacity, art);
                    if (laenge > puffer.Capacity) { puffer.Capacity = (int)laenge + 1; laenge = GetFinalPathNameByHandle(handle, puffer, (uint)puffer.Capacity, art); }
                    // On success, the return value is the length without the terminator, so it
                    // must be positive and below the capacity; a 0 falls through to the next form.
                    if (laenge > 0 && laenge < puffer.Capacity) {
                        string echt = puffer.ToString(0, (int)laenge);
                        // The prefixes added by Windows are stripped again: "\\?\UNC\srv\x"
                        // becomes "\\srv\x" and "\\?\C:\x" becomes "C:\x", while a volume GUID
                        // path is returned as it is, since it cannot be used without the prefix.
                        if (echt.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + echt.Substring(8);
                        if (echt.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase)) return echt;
                        return echt.StartsWith(@"\\?\", StringComparison.Ordinal) ? echt.Substring(4) : echt;
                    }
                }
                // Neither form gave a usable path; the finally block still closes the handle.
                return null;
            } finally { CloseHandle(handle); }
        }

        /// <summary>
        /// Keeps the start and end of the text around an ellipsis; for n = 90, teil is 44, so the
        /// result has 44 + 1 + 44 = 89 characters. A null text becomes an empty string.
        /// </summary>
        private static string Kurz(string text, int n) {
            if (string.IsNullOrEmpty(text) || text.Length <= n) return text ?? string.Empty;
            int teil = (n - 1) / 2;
            return text.Substring(0, teil) + "…" + text.Substring(text.Length - teil);
        }
    }

    /// <summary>
    /// Splits separated text, with a semicolon as the default separator; the quote character is
    /// fixed as a double quote.
    /// </summary>
    public static class Csv {
        public const char StandardTrennzeichen = ';';

        /// <summary>
        /// Eine Zeile in ihre Felder zerlegen.
        /// <para>Ein doppeltes Anführungszeichen in einem gefassten Feld steht für eines.</para>
        /// </summary>
        public static System.Collections.Generic.List<string> ZerlegeZeile(string zeile, char trennzeichen = StandardTrennzeichen, bool felderKuerzen = false) {
            // Null gives an empty list, while an empty string gives one empty field, because the
            // last field is always added after the loop.
            System.Collections.Generic.List<string> felder = new System.Collections.Generic.List<string>();
            if (zeile == null) return felder;
            System.Text.StringBuilder feld = new System.Text.StringBuilder();
            // Tracks whether we are inside quotes; separators there count as text, and quotes
            // themselves are never copied except as a doubled pair.
            bool gefasst = false;
            for (int i = 0; i < zeile.Length; i++) {
                char z = zeile[i];
                if (z == '"') {
                    // Only inside quotes does a doubled quote become one literal quote; elsewhere
                    // each quote just toggles the state, so "a;\"b;c\";\"d\"\"e\"" yields a, b;c
                    // and d"e.
                    if (gefasst && i + 1 < zeile.Length && zeile[i + 1] == '"') { feld.Append('"'); i++; } else { gefasst = !gefasst; }
                } else if (z == trennzeichen && !gefasst) {
                    felder.Add(Fertig(feld, felderKuerzen));
                    feld.Clear();
                } else {
                    feld.Append(z);
                }
            }
            // The last field is added after the loop, so "a;" yields two fields: "a" and an empty
            // one.
            felder.Add(Fertig(feld, felderKuerzen));
            return felder;
        }

        /// <summary>
        /// Einen ganzen Text in Zeilen und Felder zerlegen.
        /// <para>Zeilenumbrüche in gefassten Feldern bleiben im Feld; leere Zeilen werden übergangen.</para>
        /// </summary>
        public static System.Collections.Generic.List<System.Collections.Generic.List<string>> ZerlegeText(string text, char trennzeichen = StandardTrennzeichen, bool felderKuerzen = false) {
            // Unlike ZerlegeZeile, a null or empty text gives no rows at all.
            System.Collections.Generic.List<System.Collections.Generic.List<string>> zeilen = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
            if (string.IsNullOrEmpty(text)) return zeilen;
            System.Collections.Generic.List<string> zeile = new System.Collections.Generic.List<string>();
            System.Text.StringBuilder feld = new System.Text.StringBuilder();
            bool gefasst = false;
            // Records whether the current line had a quote, separator or character, so a line
            // holding only "" still yields one empty field while a truly empty line is skipped.
            bool etwasDa = false;
            for (int i = 0; i < text.Length; i++) {
                char z = text[i];
                if (z == '"') {
                    // Quote handling matches ZerlegeZeile; a quote alone marks the line as having
                    // content.
                    if (gefasst && i + 1 < text.Length && text[i + 1] == '"') { feld.Append('"'); i++; } else { gefasst = !gefasst; }
                    etwasDa = true;
                } else if (z == trennzeichen && !gefasst) {
                    zeile.Add(Fertig(feld, felderKuerzen));
                    feld.Clear();
                    etwasDa = true;
                } else if ((z == '\r' || z == '\n') && !gefasst) {
                    // CR LF is consumed as a single break, so Windows line endings do not produce
                    // empty rows; a break inside quotes stays in the field.
                    if (z == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    // A row is emitted only if the line had content, so blank lines vanish and
                    // "a\n\nb" yields two rows.
                    if (etwasDa || feld.Length > 0 || zeile.Count > 0) { zeile.Add(Fertig(feld, felderKuerzen)); zeilen.Add(zeile); }
                    zeile = new System.Collections.Generic.List<string>();
                    feld.Clear();
                    etwasDa = false;
                } else {
                    feld.Append(z);
                    etwasDa = true;
                }
            }
            // Flushes the last line when the text does not end with a break; a trailing break adds
            // no extra row.
            if (etwasDa || feld.Length > 0 || zeile.Count > 0) { zeile.Add(Fertig(feld, felderKuerzen)); zeilen.Add(zeile); }
            return zeilen;
        }

        /// <summary>
        /// Trimming happens only at the end of a field, so spaces inside quotes are removed too
        /// when kuerzen is true.
        /// </summary>
        private static string Fertig(System.Text.StringBuilder feld, bool kuerzen) {
            string wert = feld.ToString();
            if (!kuerzen) return wert;
            return wert.Trim();
        }
    }
}
