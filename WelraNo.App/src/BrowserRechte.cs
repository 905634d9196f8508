using System;
using System.Collections.Generic;
using WelraNo.Browser;
using Newtonsoft.Json.Linq;

namespace WelraNo.App
{
    /// <summary>Wozu eine Anfrage des Browsers gehört.</summary>
    internal enum BrowserKlasse
    {
        /// <summary>Open, state, unlock, the running procedure, lock.</summary>
        Zustand,
        /// <summary>Search, list, one entry without its password.</summary>
        Lesen,
        /// <summary>Fill and show: the password leaves the program.</summary>
        Geheimnis,
        Kopieren,
        Schreiben,
        /// <summary>Logins reported for saving; these work while locked.</summary>
        Kandidat
    }

    /// <summary>Welche Anfragen der Browser stellen darf, und woher.</summary>
    internal static class BrowserRechte
    {
        private static readonly Dictionary<string, BrowserKlasse> Arten = new Dictionary<string, BrowserKlasse>(StringComparer.Ordinal)
        {
            ["oeffnen"] = BrowserKlasse.Zustand,
            ["zustand"] = BrowserKlasse.Zustand,
            ["entsperren"] = BrowserKlasse.Zustand,
            ["vorgang"] = BrowserKlasse.Zustand,
            ["vorgang_abbrechen"] = BrowserKlasse.Zustand,
            ["sperren"] = BrowserKlasse.Zustand,
            ["suchen"] = BrowserKlasse.Lesen,
            ["liste"] = BrowserKlasse.Lesen,
            ["eintrag"] = BrowserKlasse.Lesen,
            ["fuellen"] = BrowserKlasse.Geheimnis,
            ["zeigen"] = BrowserKlasse.Geheimnis,
            ["kopieren"] = BrowserKlasse.Kopieren,
            ["kopieren_text"] = BrowserKlasse.Kopieren,
            ["anlegen"] = BrowserKlasse.Schreiben,
            ["aendern"] = BrowserKlasse.Schreiben,
            ["loeschen"] = BrowserKlasse.Schreiben,
            ["kandidat_uebernehmen"] = BrowserKlasse.Schreiben,
            ["kandidat_melden"] = BrowserKlasse.Kandidat,
            ["kandidaten"] = BrowserKlasse.Kandidat,
            ["kandidat_verwerfen"] = BrowserKlasse.Kandidat,
        };

        /// <summary>
        /// Null when the request may pass, else the reason for the browser: "unbekannt" for no
        /// request or an unknown kind, "herkunft" when the origin the bridge stamped is not our
        /// extension.
        /// </summary>
        internal static string Pruefen(JObject anfrage)
        {
            JToken art = anfrage == null ? null : anfrage["art"];
            if (art == null || art.Type != JTokenType.String || !Arten.ContainsKey((string)art))
            {
                return "unbekannt";
            }
            JToken herkunft = anfrage["herkunft"];
            if (herkunft == null || herkunft.Type != JTokenType.String
                || !BrowserVerbindung.IstErlaubteHerkunft((string)herkunft))
            {
                return "herkunft";
            }
            return null;
        }

        internal static BrowserKlasse? Klasse(string art)
        {
            BrowserKlasse klasse;
            return art != null && Arten.TryGetValue(art, out klasse) ? klasse : (BrowserKlasse?)null;
        }

        /// <summary>Everything that reads, hands out, copies or writes entries.</summary>
        internal static bool BrauchtOffenenTresor(string art)
        {
            BrowserKlasse? klasse = Klasse(art);
            return klasse != null && klasse != BrowserKlasse.Zustand && klasse != BrowserKlasse.Kandidat;
        }
    }
}
