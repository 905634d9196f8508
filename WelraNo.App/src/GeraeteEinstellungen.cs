/*
 * Holds per-device options for each unlock way, plus whether the tray notice was already shown.
 * They are stored as JSON under the local rather than the roaming application-data folder. Laden
 * uses the same retry, set-aside and read-only rules as Einstellungen, with its retry count and
 * pause. ImBrowser and ImBrowserSetzen map an EntsperrWeg value to one of the three switches.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace WelraNo.App
{
    /// <summary>
    /// Die Optionen „Entsperren im Browser“, je Entsperrweg ein eigener Schalter.
    /// Gehört zum Gerät, nicht zum Tresor.
    /// </summary>
    internal sealed class GeraeteEinstellungen
    {
        public bool BrowserHello { get; set; }
        public bool BrowserHandy { get; set; }
        public bool BrowserCode { get; set; }
        public bool InfobereichHinweisGezeigt { get; set; }
        /// <summary>
        /// Set by Laden and not serialized; Speichern writes back to this file.
        /// </summary>
        [JsonIgnore] internal string Datei { get; private set; }
        /// <summary>
        /// True when the file could not be read after all retries; Speichern then writes nothing.
        /// </summary>
        [JsonIgnore] internal bool NurLesen { get; private set; }

        /// <summary>
        /// Static and settable, so every Laden call reads from whatever path is assigned at that
        /// moment.
        /// </summary>
        internal static string Pfad { get; set; } = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "WelraNo", "geraet.json");

        /// <summary>
        /// Any unlock way other than Hello, Handy and Code counts as allowed in the browser.
        /// </summary>
        internal bool ImBrowser(EntsperrWeg weg)
        {
            switch (weg)
            {
                case EntsperrWeg.Hello:
                    return BrowserHello;
                case EntsperrWeg.Handy:
                    return BrowserHandy;
                case EntsperrWeg.Code:
                    return BrowserCode;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Setting an unlock way without its own switch changes nothing.
        /// </summary>
        internal void ImBrowserSetzen(EntsperrWeg weg, bool an)
        {
            switch (weg)
            {
                case EntsperrWeg.Hello:
                    BrowserHello = an;
                    break;
                case EntsperrWeg.Handy:
                    BrowserHandy = an;
                    break;
                case EntsperrWeg.Code:
                    BrowserCode = an;
                    break;
            }
        }

        internal static GeraeteEinstellungen Laden()
        {
            string datei = Pfad;
            GeraeteEinstellungen g = null;
            bool nichtLesbar = false;
            string text = null;
            // Unlike Einstellungen.Lies, the final failure breaks out of the loop instead of
            // returning, so the code below still builds a default instance.
            for (int versuch = 1; ; versuch++)
            {
                try
                {
                    text = PribeNex.Einstellungsdatei.Lies(datei);
                    break;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (versuch >= Einstellungen.Leseversuche)
                    {
                        Protokoll.Fehler("Geräte-Optionen lesen", ex);
                        nichtLesbar = true;
                        break;
                    }
                    System.Threading.Thread.Sleep(Einstellungen.LesePause);
                }
            }
            // Text stays null after a failed read, which skips parsing and leaves g null.
            if (text != null)
            {
                try
                {
                    if (PribeNex.Einstellungsdatei.IstUnvollstaendig(text))
                        PribeNex.Einstellungsdatei.Beiseitelegen(datei);
                    else
                        g = JsonConvert.DeserializeObject<GeraeteEinstellungen>(text);
                }
                catch (JsonException)
                {
                    PribeNex.Einstellungsdatei.Beiseitelegen(datei);
                }
            }
            // Every path returns an instance. Parse failures and incomplete text give defaults
            // that may be saved, while read failures give defaults marked read-only.
            g = g ?? new GeraeteEinstellungen();
            g.Datei = datei;
            g.NurLesen = nichtLesbar;
            return g;
        }

        internal void Speichern()
        {
            if (NurLesen) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Datei));
            PribeNex.Einstellungsdatei.Schreibe(Datei, JsonConvert.SerializeObject(this, Formatting.Indented),
                PribeNex.Einstellungsdatei.Utf8OhneMarke);
        }
    }
}
