/*
 * Answers browser extension requests: Beantworten reads the "art" field and hands the request to
 * one handler, and every answer is a JObject whose "ok" flag says whether it succeeded. Apart from
 * "zustand", every request on a locked vault (null) gets the error "gesperrt", and an unknown or
 * null request gets "unbekannt". Search and list answers carry at most 50 hits with text fields
 * cut to 256 characters, the entry lookup only reports whether a password exists, and the password
 * in plain text goes out only through "zeigen" and "fuellen".
 */
using System;
using System.Linq;
using WelraNo.Browser;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Newtonsoft.Json.Linq;

namespace WelraNo.App
{
    /// <summary>Beantwortet die Anfragen der Browser-Erweiterung.</summary>
    internal static class BrowserAnfragen
    {
        public static JObject Beantworten(JObject anfrage, Tresor offen)
        {
            // A null request yields a null kind, which lands in the default branch.
            switch ((string)(anfrage == null ? null : anfrage["art"]))
            {
                case "zustand":
                    // Always ok, with "entsperrt" telling whether a vault is open.
                    return Ok(offen != null);
                case "suchen":
                    return Suchen((string)anfrage["seite"], offen);
                case "fuellen":
                    return Fuellen((string)anfrage["kennung"], (string)anfrage["seite"], offen);
                case "liste":
                    return Liste((string)anfrage["text"], offen);
                case "eintrag":
                    return EintragLesen((string)anfrage["kennung"], offen);
                case "zeigen":
                    return Zeigen((string)anfrage["kennung"], offen);
                default:
                    return Fehler("unbekannt");
            }
        }

        internal const int HoechstTreffer = 50;
        internal const int HoechstTextlaenge = 256;

        private static string Kurz(string text)
        {
            // Null passes through unchanged; a 300-character title is cut to its first 256
            // characters.
            return text != null && text.Length > HoechstTextlaenge ? text.Substring(0, HoechstTextlaenge) : text;
        }

        internal static JObject Ok(bool entsperrt)
        {
            return new JObject { ["ok"] = true, ["entsperrt"] = entsperrt };
        }

        internal static JObject Fehler(string grund)
        {
            return new JObject { ["ok"] = false, ["fehler"] = grund };
        }

        internal static JObject Fehler(string grund, TimeSpan warten)
        {
            // Wartezeit in ganzen Sekunden, aufgerundet.
            JObject a = Fehler(grund);
            // The error gets a "sekunden" field, for example 1.2 seconds of waiting becomes 2.
            a["sekunden"] = BrowserBremse.Sekunden(warten);
            return a;
        }

        private static JObject Suchen(string seite, Tresor offen)
        {
            if (offen == null) { return Fehler("gesperrt"); }

            // Nie mehr als HoechstTreffer Treffer.
            var treffer = new JArray(SeitenAbgleich.Treffer(offen, seite)
                .Take(HoechstTreffer)
                .Select(e => new JObject
                {
                    ["kennung"] = e.Kennung,
                    ["titel"] = Kurz(e.Titel),
                    ["benutzer"] = Kurz(e.Benutzer),
                }));

            JObject ergebnis = Ok(true);
            ergebnis["treffer"] = treffer;
            return ergebnis;
        }

        private static JObject Liste(string text, Tresor offen)
        {
            if (offen == null) { return Fehler("gesperrt"); }

            // All hits are collected first so the answer can tell whether more exist than are
            // sent; for 73 hits the list holds 50 rows and "mehr" is true.
            var treffer = offen.Suchen(text ?? string.Empty).ToList();
            JArray zeilen = new JArray(treffer.Take(HoechstTreffer)
                .Select(e => new JObject
                {
                    ["kennung"] = e.Kennung,
                    ["titel"] = Kurz(e.Titel),
                    ["benutzer"] = Kurz(e.Benutzer),
                    ["host"] = Kurz(HostVon(e.Webseite)),
                    ["art"] = ArtText(e.Art),
                }));

            JObject ergebnis = Ok(true);
            ergebnis["treffer"] = zeilen;
            ergebnis["mehr"] = treffer.Count > HoechstTreffer;
            return ergebnis;
        }

        private static JObject EintragLesen(string kennung, Tresor offen)
        {
            if (offen == null) { return Fehler("gesperrt"); }
            // An unknown identifier gives "kein_eintrag", unlike Fuellen, which answers
            // "kein_treffer".
            Eintrag eintrag = BrowserSchreiben.Finden(offen, kennung);
            if (eintrag == null) { return Fehler("kein_eintrag"); }

            JObject a = Ok(true);
            a["kennung"] = eintrag.Kennung;
            a["titel"] = eintrag.Titel;
            a["benutzer"] = eintrag.Benutzer;
            a["webseite"] = eintrag.Webseite;
            a["art"] = ArtText(eintrag.Art);
            // Only a flag is sent for notes, never their text.
            a["notizen_vorhanden"] = !string.IsNullOrEmpty(eintrag.Notizen);
            // Nur ob ein Passwort vorliegt, nicht das Passwort selbst.
            using (GeschuetzterWert pw = eintrag.LiesGeschuetzt("Password"))
            {
                a["hat_passwort"] = !pw.IstLeer;
            }
            return a;
        }

        /// <summary>Das Passwort selbst, gesondert abgefragt.</summary>
        private static JObject Zeigen(string kennung, Tresor offen)
        {
            if (offen == null) { return Fehler("gesperrt"); }
            Eintrag eintrag = BrowserSchreiben.Finden(offen, kennung);
            if (eintrag == null) { return Fehler("kein_eintrag"); }

            JObject a = Ok(true);
            using (GeschuetzterWert pw = eintrag.LiesGeschuetzt("Password"))
            {
                // The protected value is disposed after conversion, but the plain text copy stays
                // in the returned JObject.
                a["passwort"] = pw.AlsText();
            }
            return a;
        }

        private static string HostVon(string webseite)
        {
            var adresse = SeitenAbgleich.EintragsAdresse(webseite);
            // Entries without a usable web address get an empty host.
            return adresse != null ? adresse.Host : string.Empty;
        }

        internal static string ArtText(EintragsArt art)
        {
            switch (art)
            {
                case EintragsArt.Notiz:
                    return "notiz";
                case EintragsArt.Zahlungskarte:
                    return "karte";
                case EintragsArt.Identitaet:
                    return "identitaet";
                default:
                    // Anmeldung and any other kind not listed above are reported as "anmeldung".
                    return "anmeldung";
            }
        }

        private static JObject Fuellen(string kennung, string seite, Tresor offen)
        {
            if (offen == null) { return Fehler("gesperrt"); }
            // An empty identifier gives the same error as an entry that does not fit the page.
            if (string.IsNullOrEmpty(kennung)) { return Fehler("kein_treffer"); }

            Eintrag eintrag = offen.Eintraege().FirstOrDefault(x => x.Kennung == kennung);
            // Filling needs all three: the entry exists, it is a login entry, and
            // SeitenAbgleich.Passt matches its website to the requesting page; any other case
            // gives "kein_treffer".
            if (eintrag == null || eintrag.Art != EintragsArt.Anmeldung || !SeitenAbgleich.Passt(eintrag.Webseite, seite))
            {
                return Fehler("kein_treffer");
            }

            JObject ergebnis = Ok(true);
            ergebnis["benutzer"] = eintrag.Benutzer;
            using (GeschuetzterWert pw = eintrag.LiesGeschuetzt("Password"))
            {
                ergebnis["passwort"] = pw.AlsText();
            }
            return ergebnis;
        }
    }
}
