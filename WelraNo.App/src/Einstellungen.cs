/*
 * Loads, repairs and saves the per-user application settings as indented JSON under the roaming
 * application-data folder. Laden reads the file through Lies, which retries failed reads and sets
 * aside files it cannot parse. Laden then replaces out-of-range or null values with defaults and
 * remembers the path for Speichern. A failed read marks the instance read-only, so Speichern never
 * overwrites a file that exists but could not be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace WelraNo.App
{
    internal sealed class Einstellungen
    {
        /// <summary>
        /// LesePause and Leseversuche also control the read retries in GeraeteEinstellungen.Laden,
        /// so changing them affects both settings files.
        /// </summary>
        internal static readonly TimeSpan LesePause = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Highest valid SortierSpalte index; Laden resets any column outside 0 to 5.
        /// </summary>
        internal const int SortierZuletzt = 5;
        internal const string StandardServer = "https://sync.example/";
        internal const int Leseversuche = 3;

        /// <summary>
        /// These initial values apply when a key is missing from the JSON; Laden resets
        /// out-of-range loaded values to the same defaults.
        /// </summary>
        public int SperreNachMinuten { get; set; } = 5;
        public string TresorPfad { get; set; }
        public bool Dunkel { get; set; }
        public int SortierSpalte { get; set; }
        public bool SortierAbsteigend { get; set; }
        public bool SeitenleisteEingeklappt { get; set; }
        public int Schriftgroesse { get; set; } = 100;
        public string ServerAdresse { get; set; } = string.Empty;
        public string Browser { get; set; } = string.Empty;
        public bool FeldsymbolZeigen { get; set; } = true;
        public bool BildschirmfotosErlauben { get; set; }
        public bool ErsterEintragGefeiert { get; set; }
        public bool ErsterImportGefeiert { get; set; }
        public int ZwischenablageSekunden { get; set; } = 20;
        public bool PasswoerterAnzeigen { get; set; }
        public bool SperrenBeimMinimieren { get; set; }
        public bool DatenleckPruefungErlauben { get; set; }
        public int AlterGrenzeTage { get; set; } = 365;
        public int AblaufVorlaufTage { get; set; } = 14;
        public int BerichtSortSpalte { get; set; }
        public bool BerichtAbsteigend { get; set; }
        public string BerichtFilter { get; set; } = string.Empty;
        public List<string> BerichtSpaeter { get; set; } = new List<string>();
        public List<string> BerichtBekannt { get; set; } = new List<string>();
        public int BerichtIntervallMonate { get; set; }
        public bool BerichtAutomatisch { get; set; }
        public DateTime? BerichtZuletzt { get; set; }
        /// <summary>
        /// Set only by Laden and excluded from JSON, so Speichern needs an instance that came from
        /// Laden.
        /// </summary>
        [JsonIgnore] public string Pfad { get; private set; }
        // Bei einem Lesefehler am ursprünglichen Ort wird dort nichts geschrieben.
        [JsonIgnore] public bool NurLesen { get; private set; }

        public static string StandardPfad
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "WelraNo", "einstellungen.json");
            }
        }

        /// <summary>
        /// Accepts a null instance. Returns the configured address unless it is null, empty or
        /// whitespace, in which case StandardServer is used.
        /// </summary>
        internal static string ServerVorgabe(Einstellungen e)
        {
            string adresse = e == null ? null : e.ServerAdresse;
            if (!string.IsNullOrWhiteSpace(adresse)) return adresse;
            return StandardServer;
        }

        // Falsche Werte nicht übernehmen; bei Nicht-Lesbarkeit des
        // ursprünglichen Ortes dort nichts schreiben.
        public static Einstellungen Laden(string pfad = null)
        {
            pfad = pfad ?? StandardPfad;
            bool nichtLesbar;
            // Lies returns null for a corrupt file, for a missing text, and after repeated read
            // errors; only the out flag tells these cases apart.
            var e = Lies(pfad, out nichtLesbar) ?? new Einstellungen();
            e.Pfad = pfad;
            e.NurLesen = nichtLesbar;
            // Example: a stored value of 0 or 121 becomes 5, while 120 is kept.
            if (e.SperreNachMinuten < 1 || e.SperreNachMinuten > 120)
                e.SperreNachMinuten = 5;
            if (e.ZwischenablageSekunden < 10 || e.ZwischenablageSekunden > 60)
                e.ZwischenablageSekunden = 20;
            if (e.AlterGrenzeTage < 0 || e.AlterGrenzeTage > 3650)
                e.AlterGrenzeTage = 365;
            if (e.AblaufVorlaufTage < 0 || e.AblaufVorlaufTage > 365)
                e.AblaufVorlaufTage = 14;
            // Column and direction are reset together, so an invalid column never keeps a stale
            // descending flag.
            if (e.SortierSpalte < 0 || e.SortierSpalte > SortierZuletzt)
            {
                e.SortierSpalte = 0;
                e.SortierAbsteigend = false;
            }
            // JSON can carry an explicit null that overrides the property initializer, so
            // collections and strings are checked again here.
            if (e.Fensterlagen == null)
                e.Fensterlagen = new Dictionary<string, string>();
            // The report table accepts only columns 0 to 3.
            if (e.BerichtSortSpalte < 0 || e.BerichtSortSpalte > 3)
            {
                e.BerichtSortSpalte = 0;
                e.BerichtAbsteigend = false;
            }
            if (e.BerichtFilter == null)
                e.BerichtFilter = string.Empty;
            if (e.BerichtSpaeter == null)
                e.BerichtSpaeter = new List<string>();
            if (e.BerichtBekannt == null)
                e.BerichtBekannt = new List<string>();
            // Only 1, 3 or 6 months are kept; any other value, such as 2, becomes 0.
            if (e.BerichtIntervallMonate != 1 && e.BerichtIntervallMonate != 3 && e.BerichtIntervallMonate != 6)
                e.BerichtIntervallMonate = 0;
            return e;
        }

        // Nach dem dritten Fehlversuch gilt der Ort als nicht lesbar.
        private static Einstellungen Lies(string pfad, out bool nichtLesbar)
        {
            nichtLesbar = false;
            string text = null;
            // Only IOException and UnauthorizedAccessException are retried; any other exception
            // leaves the method at once.
            for (int b = 1; ; b++)
            {
                try
                {
                    text = PribeNex.Einstellungsdatei.Lies(pfad);
                    break;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // With Leseversuche = 3, attempts 1 and 2 are each followed by a 200 ms pause,
                    // and the third failure ends the loop.
                    if (b >= Leseversuche)
                    {
                        Protokoll.Fehler("Einstellungen lesen", ex);
                        nichtLesbar = true;
                        return null;
                    }
                    System.Threading.Thread.Sleep(LesePause);
                }
            }
            // A null text yields null, so Laden falls back to a new default instance.
            if (text == null) return null;
            try
            {
                // An incomplete text is set aside rather than parsed, so the next save starts a
                // fresh file.
                if (PribeNex.Einstellungsdatei.IstUnvollstaendig(text))
                {
                    PribeNex.Einstellungsdatei.Beiseitelegen(pfad);
                    return null;
                }
                return JsonConvert.DeserializeObject<Einstellungen>(text);
            }
            catch (JsonException)
            {
                // Kaputt geschriebene Datei beiseitelegen, dem Nutzer nichts
                // melden, Standardwerte.
                PribeNex.Einstellungsdatei.Beiseitelegen(pfad);
                return null;
            }
        }

        public void Speichern()
        {
            // A read-only instance saves nothing, so settings changed in this session are lost
            // instead of replacing an unreadable file.
            if (NurLesen) return;
            // The folder may not exist on first run, so it is created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Pfad));
            PribeNex.Einstellungsdatei.Schreibe(Pfad, JsonConvert.SerializeObject(this, Formatting.Indented),
                PribeNex.Einstellungsdatei.Utf8OhneMarke);
        }

        /// <summary>
        /// Declared last but serialized like the other public properties; Laden replaces a null
        /// value with an empty dictionary.
        /// </summary>
        public Dictionary<string, string> Fensterlagen { get; set; } = new Dictionary<string, string>();
    }
}
