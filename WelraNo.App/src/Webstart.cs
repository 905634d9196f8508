using System;
using System.Diagnostics;
using System.Windows.Forms;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>Öffnet Webseiten im gewählten Browser oder im Standardbrowser.</summary>
    internal static class Webstart
    {
        /// <summary>
        /// Der Browser für den Eintrag: seine eigene Wahl, sonst die aus den Optionen; leer heißt
        /// der Windows-Standard.
        /// </summary>
        internal static string KennungFuer(Eintrag eintrag)
        {
            string eigene = Browserwahl.KennungVon(eintrag);
            return eigene.Length > 0 ? eigene : Oberflaeche.Einstellungen.Browser ?? string.Empty;
        }

        /// <summary>
        /// Öffnet die Adresse. Null, wenn sie geöffnet ist, sonst der Text für die Statuszeile.
        /// </summary>
        internal static string Oeffnen(IWin32Window besitzer, string kennung, string url)
        {
            string hinweis = null;
            if (!string.IsNullOrEmpty(kennung))
            {
                InstallierterBrowser browser = Browserwahl.Finden(Browserwahl.Installierte(), kennung);
                if (browser != null)
                {
                    try
                    {
                        using (Process.Start(new ProcessStartInfo(browser.Programm, "\"" + url + "\"") { UseShellExecute = false }))
                            return null;
                    }
                    catch (Exception ex) when (Oberflaeche.IstOeffnenFehler(ex))
                    {
                        Protokoll.Fehler("Browser starten", ex);
                        hinweis = browser.Name + " ließ sich nicht starten. Die Webseite ist im Standardbrowser geöffnet.";
                    }
                }
                else
                {
                    hinweis = "Der gewählte Browser „" + kennung + "“ ist nicht installiert. Die Webseite ist im Standardbrowser geöffnet.";
                }
            }
            return Oberflaeche.OeffnenMitHinweis(besitzer, url, "Die Webseite")
                ? hinweis
                : "Die Webseite ließ sich nicht öffnen.";
        }
    }
}
