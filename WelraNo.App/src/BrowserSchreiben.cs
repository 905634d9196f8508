using System;
using System.Linq;
using WelraNo.Browser;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>Einträge, die der Browser findet, anlegt, ändert und löscht.</summary>
    internal static class BrowserSchreiben
    {
        /// <summary>An entry outside the bin and history by its key (the UUID text), or null.</summary>
        internal static Eintrag Finden(Tresor t, string kennung)
        {
            if (string.IsNullOrEmpty(kennung)) { return null; }
            return t.Eintraege().FirstOrDefault(e => string.Equals(e.Kennung, kennung, StringComparison.Ordinal));
        }

        /// <summary>A new login; the entry keeps its own copy of the password.</summary>
        internal static Eintrag Anlegen(Tresor t, string titel, string benutzer, GeschuetzterWert passwort, string webseite)
        {
            Eintrag neu = t.NeuerEintrag(EintragsArt.Anmeldung);
            neu.SetzeFeld("Title", titel ?? string.Empty);
            neu.SetzeFeld("UserName", benutzer ?? string.Empty);
            neu.SetzeFeld("URL", webseite ?? string.Empty);
            neu.SetzeGeschuetzt("Password", passwort);
            return neu;
        }

        /// <summary>False when the key finds no entry. A value left null stays as it is.</summary>
        internal static bool Aendern(Tresor t, string kennung, string titel, string benutzer,
            GeschuetzterWert passwort, string webseite)
        {
            Eintrag eintrag = Finden(t, kennung);
            if (eintrag == null) { return false; }
            // The previous state goes into the history first.
            eintrag.AenderungBeginnen();
            if (titel != null) { eintrag.SetzeFeld("Title", titel); }
            if (benutzer != null) { eintrag.SetzeFeld("UserName", benutzer); }
            if (webseite != null) { eintrag.SetzeFeld("URL", webseite); }
            if (passwort != null) { eintrag.SetzeGeschuetzt("Password", passwort); }
            return true;
        }

        /// <summary>Moves the entry to the bin.</summary>
        internal static bool Loeschen(Tresor t, string kennung)
        {
            Eintrag eintrag = Finden(t, kennung);
            if (eintrag == null) { return false; }
            t.Loeschen(eintrag);
            return true;
        }

        /// <summary>
        /// scheme://host[:port] of a page, without path and user info, so that two addresses of
        /// one site compare equal; null for anything that is no web page.
        /// </summary>
        internal static string HerkunftAusSeite(string seite)
        {
            Uri adresse = SeitenAbgleich.SeitenAdresse(seite);
            return adresse == null ? null : adresse.Scheme + "://" + adresse.Authority;
        }

        /// <summary>The title of a new entry: the registrable domain, else the host.</summary>
        internal static string TitelAusSeite(string seite)
        {
            Uri adresse = SeitenAbgleich.SeitenAdresse(seite);
            if (adresse == null) { return string.Empty; }
            return RegistrierbareDomain.Ermitteln(adresse.Host) ?? adresse.Host;
        }

        internal static bool PasswortGleich(Eintrag eintrag, GeschuetzterWert passwort)
        {
            using (GeschuetzterWert gespeichert = eintrag.LiesGeschuetzt("Password"))
            {
                return gespeichert.GleichWie(passwort);
            }
        }
    }
}
