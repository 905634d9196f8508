/*
 * Holds passwords reported from new-password forms as pending candidates, each under a random hex
 * id, until the user confirms or discards them. Melden adds a candidate after evicting
 * same-origin-and-user, over-limit and stale entries. Fuer and Kennungen list the candidates, and
 * Fuer also works out against an open vault whether each one would create or change an entry.
 * Uebernehmen writes a confirmed candidate into the vault. Melden, Fuer, Kennungen, Enthaelt and
 * Uebernehmen first call Aufraeumen with the caller's clock, so expiry follows the jetzt values
 * passed in. The list owns the protected values: every removal disposes them, and Dispose disposes
 * all that remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using WelraNo.Browser;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>
    /// Passwörter, die ein Formular mit `autocomplete="new-password"` beim Speichern
    /// meldet, bis der Anwender bestätigt.
    ///
    /// Derselbe Eintrag in derselben Seitenherkunft wird ersetzt, nicht gehäuft.
    /// </summary>
    internal sealed class Kandidaten : IDisposable
    {
        /// <summary>Wie lange ein Vorschlag gilt.</summary>
        internal static readonly TimeSpan Lebensdauer = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Upper bound across all sites. Melden drops the oldest candidates until a new one fits,
        /// so the list holds at most 10 after an add.
        /// </summary>
        internal const int Hoechstzahl = 10;

        /// <summary>Je Seite, unabhängig vom Benutzernamen. Sonst sperrt ein Anmeldeformular
        /// mit erfundenem fremdem Namen alle anderen Kandidaten derselben Seite aus.</summary>
        internal const int HoechstzahlJeHerkunft = 3;

        /// <summary>
        /// One pending save. Passwort is the new password and Alt the optional old one; both are
        /// owned here and disposed on removal.
        /// </summary>
        private sealed class Kandidat
        {
            internal string Id;
            internal string Seite;
            internal string Benutzer;
            internal GeschuetzterWert Passwort;
            internal GeschuetzterWert Alt;
            /// <summary>
            /// Report time from the caller's clock; it drives expiry and oldest-first eviction.
            /// </summary>
            internal DateTime Gemeldet;

            /// <summary>
            /// Disposes both values and nulls the fields, so a second call finds nothing to
            /// dispose.
            /// </summary>
            internal void Entsorgen()
            {
                if (Passwort != null) Passwort.Dispose();
                if (Alt != null) Alt.Dispose();
                Passwort = null;
                Alt = null;
            }
        }

        private readonly List<Kandidat> _liste = new List<Kandidat>();

        internal int Anzahl => _liste.Count;

        /// <summary>
        /// Nimmt einen Speichervorgang aus einem Formular mit `new-password` in die Auswahl auf
        /// und meldet die Kennung, unter der er bestätigt werden kann.
        ///
        /// Derselbe Eintrag derselben Seitenherkunft ersetzt den älteren, statt ihn zu
        /// häufen. Verschiedene Benutzernamen derselben Seite bleiben mehrere.
        /// </summary>
        internal string Melden(string seite, string benutzer,
            GeschuetzterWert passwort, GeschuetzterWert alt, DateTime jetzt)
        {
            // Only the new password is required and alt may be null. The candidate takes over both
            // values, and they are disposed when it is later removed.
            if (passwort == null) throw new ArgumentNullException(nameof(passwort));
            Aufraeumen(jetzt);
            // Null becomes empty, so username-less reports from one origin also replace each
            // other.
            benutzer = (benutzer ?? "").Trim();
            string herkunft = BrowserSchreiben.HerkunftAusSeite(seite);
            // Same origin plus a case-insensitively equal username counts as the same entry, so
            // the older candidate is disposed and dropped. ToList copies the matches first because
            // Entfernen changes _liste.
            foreach (Kandidat k in _liste.Where(k =>
                BrowserSchreiben.HerkunftAusSeite(k.Seite) == herkunft &&
                string.Equals(k.Benutzer, benutzer, StringComparison.OrdinalIgnoreCase))
                .ToList()) Entfernen(k);
            // Nach Herkunft kappen, bevor der Gesamtvorrat kommt.
            List<Kandidat> derselbe = _liste.Where(k =>
                BrowserSchreiben.HerkunftAusSeite(k.Seite) == herkunft)
                .OrderBy(k => k.Gemeldet).ToList();
            // Drops the oldest so that at most three remain once the new one is added. With 3
            // present, i runs from 0 to 0 and removes one, leaving 2 plus the new one; with 2
            // present the loop does not run.
            for (int i = 0; i <= derselbe.Count - HoechstzahlJeHerkunft; i++) Entfernen(derselbe[i]);
            while (_liste.Count >= Hoechstzahl) Entfernen(_liste.OrderBy(k => k.Gemeldet).First());
            // At most Hoechstzahl - 1 candidates remain here, because the global loop drops the
            // oldest while the count is 10 or more.
            var v = new Kandidat
            {
                Id = NeueKennung(),
                Seite = seite,
                Benutzer = benutzer,
                Passwort = passwort,
                Alt = alt,
                Gemeldet = jetzt
            };
            _liste.Add(v);
            // This id is what Fuer lists and what Uebernehmen, Enthaelt and Verwerfen expect.
            return v.Id;
        }

        /// <summary>
        /// Was die Bestätigung als Ziel vorschlägt. Mit einem offenen Tresor wird der
        /// Zielabgleich gleich mitgerechnet.
        /// </summary>
        internal IReadOnlyList<KandidatInfo> Fuer(string seite, Tresor offenOderNull, DateTime jetzt)
        {
            Aufraeumen(jetzt);
            var treffer = new List<KandidatInfo>();
            // Iterates over a copy because a candidate already stored in the vault is removed
            // inside the loop.
            foreach (Kandidat k in _liste.ToList())
            {
                // Nach der Herkunft verglichen, nicht nach dem rohen Text.
                if (!SeitePasst(k, seite)) continue;
                // Title and key are empty strings, not null, when there is no target. Art stays
                // unset when no vault is open.
                var info = new KandidatInfo
                {
                    Id = k.Id, Host = Host(k.Seite), Benutzer = k.Benutzer,
                    EintragTitel = "", EintragKennung = ""
                };
                if (offenOderNull != null)
                {
                    bool gleich;
                    Eintrag z = Ziel(offenOderNull, k.Seite, k.Benutzer, k.Passwort, k.Alt, out gleich);
                    // The vault already holds this password for the matching entry, so the
                    // candidate is dropped and not offered.
                    if (gleich) { Entfernen(k); continue; }
                    // No matching entry means a new entry would be created; otherwise the password
                    // of z would be changed.
                    info.Art = z == null ? "neu" : "aendern";
                    if (z != null)
                    {
                        info.EintragTitel = z.Titel;
                        info.EintragKennung = z.Kennung;
                    }
                }
                treffer.Add(info);
            }
            return treffer;
        }

        internal IReadOnlyList<string> Kennungen(DateTime jetzt)
        {
            Aufraeumen(jetzt);
            // Returns a copy, so later removals do not affect the caller's list.
            return _liste.Select(k => k.Id).ToList();
        }

        internal bool Enthaelt(string id, DateTime jetzt)
        {
            Aufraeumen(jetzt);
            return _liste.Any(k => k.Id == id);
        }

        internal Uebernahme Uebernehmen(string id, Tresor t, string benutzerNachtrag, DateTime jetzt)
        {
            return Uebernehmen(id, t, benutzerNachtrag, jetzt, null, null);
        }

        /// <summary>
        /// `bestaetigt` ist, was der Aufrufer angezeigt bekam: `neu` oder `aendern`, und
        /// bei `aendern` aus welchem Eintrag.
        /// </summary>
        internal Uebernahme Uebernehmen(string id, Tresor t, string benutzerNachtrag, DateTime jetzt,
            string bestaetigt, string eintragKennung)
        {
            if (t == null) throw new System.ArgumentNullException(nameof(t));
            Aufraeumen(jetzt);
            Kandidat v = _liste.FirstOrDefault(x => x.Id == id);
            // Unknown ids, including expired ones removed just above, report abgelaufen without
            // touching the vault.
            if (v == null) return new Uebernahme { Fehler = "abgelaufen" };
            bool rueckfrage = false;
            try
            {
                // The reported username wins; the caller's addition is used only when the form
                // reported none.
                string benutzer = !string.IsNullOrEmpty(v.Benutzer) ? v.Benutzer
                    : (benutzerNachtrag ?? "").Trim();
                bool gleich;
                Eintrag ziel = Ziel(t, v.Seite, benutzer, v.Passwort, v.Alt, out gleich);
                // Already stored, so nothing is written, and the finally block still removes the
                // candidate.
                if (gleich) return new Uebernahme { Art = "gleich", Eintrag = ziel };
                // With a confirmation, the target is checked again. If its kind differs, or for
                // aendern with a given key the entry differs from what the user saw, nothing is
                // written. Example: the user confirmed neu, but an entry with that username
                // appeared meanwhile, so the result is neu_fragen with Art aendern.
                if (bestaetigt != null)
                {
                    string art = ziel == null ? "neu" : "aendern";
                    if (art != bestaetigt ||
                        (art == "aendern" && !string.IsNullOrEmpty(eintragKennung) &&
                                               ziel.Kennung != eintragKennung))
                    {
                        // Keeps the candidate so the caller can ask again with the same id.
                        rueckfrage = true;
                        return new Uebernahme { Fehler = "neu_fragen", Art = art, Eintrag = ziel };
                    }
                }
                if (ziel == null)
                {
                    // Creates a new login entry, titled from the page and carrying the page's
                    // origin.
                    Eintrag n = BrowserSchreiben.Anlegen(t,
                        BrowserSchreiben.TitelAusSeite(v.Seite), benutzer, v.Passwort,
                        BrowserSchreiben.HerkunftAusSeite(v.Seite));
                    return new Uebernahme { Art = "neu", Eintrag = n };
                }
                ziel.AenderungBeginnen();
                ziel.SetzeGeschuetzt("Password", v.Passwort);
                // Ein vorhandener Benutzername bleibt unberührt; nur ein leerer wird ergänzt.
                if (string.IsNullOrEmpty(ziel.Benutzer) && !string.IsNullOrEmpty(benutzer))
                    ziel.SetzeFeld("UserName", benutzer);
                return new Uebernahme { Art = "aendern", Eintrag = ziel };
            }
            finally
            {
                // Runs on every exit, including exceptions, except the neu_fragen case, so a
                // confirmed candidate cannot be applied twice.
                if (!rueckfrage) Entfernen(v);
            }
        }

        internal void Verwerfen(string id)
        {
            // Unknown ids are ignored, and no expiry cleanup happens here.
            if (_liste.FirstOrDefault(x => x.Id == id) is Kandidat v) Entfernen(v);
        }

        /// <summary>
        /// Drops candidates at least Lebensdauer old and those reported more than five minutes
        /// after jetzt, which happens when the clock moved back. Example: one reported at 10:00 is
        /// gone at 10:03, and with jetzt 9:54 it is gone as well.
        /// </summary>
        internal void Aufraeumen(DateTime jetzt)
        {
            foreach (Kandidat k in _liste.Where(k => jetzt - k.Gemeldet >= Lebensdauer
                || jetzt < k.Gemeldet - TimeSpan.FromMinutes(5)).ToList()) Entfernen(k);
        }

        public void Dispose()
        {
            // Calls Entsorgen directly, because Entfernen would change the list while it is being
            // enumerated.
            foreach (Kandidat v in _liste) v.Entsorgen();
            _liste.Clear();
        }

        /// <summary>
        /// Derselbe Eintrag derselben Seite, gesucht über den Benutzernamen oder das alte Passwort.
        /// `gleich` meldet, was schon gespeichert ist.
        /// </summary>
        internal static Eintrag Ziel(Tresor t, string seite, string benutzer,
            GeschuetzterWert passwort, GeschuetzterWert alt, out bool gleich)
        {
            gleich = false;
            // Only login entries whose website matches the page can become the target.
            List<Eintrag> anlage = t.Eintraege().Where(e => e.Art == EintragsArt.Anmeldung
                && SeitenAbgleich.Passt(e.Webseite, seite)).ToList();
            List<Eintrag> treffer = new List<Eintrag>();
            if (!string.IsNullOrEmpty(benutzer))
                treffer = anlage.Where(e => string.Equals(e.Benutzer, benutzer,
                    StringComparison.OrdinalIgnoreCase)).ToList();
            // Sonst über das alte Passwort.
            if (treffer.Count == 0 && alt != null && !alt.IstLeer)
                treffer = anlage.Where(e => BrowserSchreiben.PasswortGleich(e, alt)).ToList();
            // No target found. With no username, an entry on the site that already has the new
            // password marks the save as already stored.
            if (treffer.Count == 0)
            {
                if (string.IsNullOrEmpty(benutzer) && anlage.Any(e =>
                    BrowserSchreiben.PasswortGleich(e, passwort))) gleich = true;
                return null;
            }
            // Among several matches the most recently used wins, and ties go to the most recent
            // change.
            Eintrag ziel = treffer.OrderByDescending(e => e.ZuletztVerwendetAm)
                .ThenByDescending(e => e.GeaendertAm).First();
            // The target has been found, and gleich now tells whether it already holds the new
            // password.
            gleich = BrowserSchreiben.PasswortGleich(ziel, passwort);
            return ziel;
        }

        private static bool SeitePasst(Kandidat k, string seite)
        {
            return SeitenAbgleich.Passt(BrowserSchreiben.HerkunftAusSeite(k.Seite), seite);
        }

        /// <summary>Hostname der Seite. Nur für die Anzeige.</summary>
        private static string Host(string seite)
        {
            // Empty when the address cannot be parsed.
            Uri u = SeitenAbgleich.SeitenAdresse(seite);
            return u != null ? u.Host : "";
        }

        private void Entfernen(Kandidat k)
        {
            k.Entsorgen();
            _liste.Remove(k);
        }

        private static string NeueKennung()
        {
            // 16 random bytes, returned as 32 lowercase hex characters.
            byte[] b = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }
    }
}
