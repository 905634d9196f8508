using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelraNo.Browser;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.Import
{
    /// <summary>
    /// Der Norton-Export mit seinen Abschnitten je Eintragsart, die Spaltenzuordnung und das
    /// Übernehmen einer Vorschau (jedes Formats) in den Tresor.
    /// </summary>
    /// <remarks>
    /// Jeder Abschnitt des Norton-Exports beginnt mit einer eigenen Kopfzeile, in der die Spalte
    /// „Element-Typ“ steht; sie nennt in jeder Zeile die Art des Elements.
    /// </remarks>
    public static class NortonImport
    {
        private const string TypSpalte = "Element-Typ";

        /// <summary>The item type names of the export, in German and English.</summary>
        private static readonly Dictionary<string, EintragsArt> Arten =
            new Dictionary<string, EintragsArt>(StringComparer.OrdinalIgnoreCase)
            {
                ["Anmeldung"] = EintragsArt.Anmeldung, ["Anmeldungen"] = EintragsArt.Anmeldung,
                ["Login"] = EintragsArt.Anmeldung, ["Logins"] = EintragsArt.Anmeldung,
                ["Notiz"] = EintragsArt.Notiz, ["Notizen"] = EintragsArt.Notiz,
                ["Sichere Notiz"] = EintragsArt.Notiz, ["Note"] = EintragsArt.Notiz, ["Notes"] = EintragsArt.Notiz,
                ["Zahlungskarte"] = EintragsArt.Zahlungskarte, ["Zahlungskarten"] = EintragsArt.Zahlungskarte,
                ["Kreditkarte"] = EintragsArt.Zahlungskarte, ["Kreditkarten"] = EintragsArt.Zahlungskarte,
                ["Credit Card"] = EintragsArt.Zahlungskarte, ["Wallet"] = EintragsArt.Zahlungskarte,
            };

        /// <summary>Columns every kind shares.</summary>
        private static readonly Dictionary<string, ImportZiel> Gemeinsam = CsvImport.Tabelle(
            "Name", ImportZiel.Titel, "Titel", ImportZiel.Titel, "Title", ImportZiel.Titel,
            "Notizen", ImportZiel.Notizen, "Notiz", ImportZiel.Notizen, "Notes", ImportZiel.Notizen,
            "Ordner", ImportZiel.Gruppe, "Gruppe", ImportZiel.Gruppe, "Folder", ImportZiel.Gruppe,
            "Favorit", ImportZiel.Favorit, "Favorite", ImportZiel.Favorit,
            "Erstellt", ImportZiel.Erstellt, "Erstellt am", ImportZiel.Erstellt,
            "Geändert", ImportZiel.Geaendert, "Geändert am", ImportZiel.Geaendert,
            "Zuletzt verwendet", ImportZiel.Verwendet);

        private static readonly Dictionary<string, ImportZiel> Anmeldung = CsvImport.Tabelle(
            "URL", ImportZiel.Webseite, "Webseite", ImportZiel.Webseite, "Website", ImportZiel.Webseite,
            "Benutzername", ImportZiel.Benutzer, "Benutzer", ImportZiel.Benutzer, "Username", ImportZiel.Benutzer,
            "Passwort", ImportZiel.Passwort, "Kennwort", ImportZiel.Passwort, "Password", ImportZiel.Passwort,
            "TOTP", ImportZiel.Totp, "Einmalcode", ImportZiel.Totp);

        private static readonly Dictionary<string, ImportZiel> Karte = CsvImport.Tabelle(
            "Karteninhaber", ImportZiel.Karteninhaber, "Name auf der Karte", ImportZiel.Karteninhaber,
            "Kartennummer", ImportZiel.Kartennummer, "Ablaufmonat", ImportZiel.AblaufMonat,
            "Ablaufjahr", ImportZiel.AblaufJahr, "Prüfnummer", ImportZiel.Pruefnummer,
            "Sicherheitscode", ImportZiel.Pruefnummer, "CVV", ImportZiel.Pruefnummer, "CVC", ImportZiel.Pruefnummer,
            "PIN", ImportZiel.Pin);

        /// <summary>Parts of column names that hold secrets.</summary>
        private static readonly string[] Geheim =
            { "passw", "kennw", "kartennummer", "card number", "prüfnummer", "sicherheitscode", "cvv", "cvc", "totp", "geheim", "secret" };

        private static string Rein(string s)
        {
            return CsvImport.Rein(s).Trim();
        }

        /// <summary>
        /// Baut die Vorschau eines Norton-Exports: ein Abschnitt je Kopfzeile und Element-Typ.
        /// Zeilen vor der ersten Kopfzeile zählen nicht.
        /// </summary>
        public static ImportVorschau Vorbereiten(List<List<string>> zeilen)
        {
            var abschnitte = new List<ImportAbschnitt>();
            List<string> kopf = null;
            var typSpalte = -1;
            // Sections of the current header, by item type in order of appearance.
            var jeTyp = new Dictionary<string, ImportAbschnitt>(StringComparer.OrdinalIgnoreCase);
            foreach (var zeile in zeilen ?? new List<List<string>>())
            {
                var spalte = zeile.FindIndex(z => string.Equals(Rein(z), TypSpalte, StringComparison.OrdinalIgnoreCase));
                if (spalte >= 0)
                {
                    kopf = zeile;
                    typSpalte = spalte;
                    jeTyp.Clear();
                    continue;
                }

                if (kopf == null || zeile.All(string.IsNullOrWhiteSpace)) continue;
                var typ = typSpalte < zeile.Count ? Rein(zeile[typSpalte]) : string.Empty;
                ImportAbschnitt abschnitt;
                if (!jeTyp.TryGetValue(typ, out abschnitt))
                {
                    EintragsArt art;
                    abschnitt = new ImportAbschnitt(kopf, Arten.TryGetValue(typ, out art) ? art : (EintragsArt?) null);
                    jeTyp[typ] = abschnitt;
                    abschnitte.Add(abschnitt);
                }
                abschnitt.Zeilen.Add(zeile);
            }

            if (kopf == null)
                throw new FormatException("Das ist kein Norton-Export: Die Spalte „" + TypSpalte + "“ fehlt.");
            if (abschnitte.Count == 0)
                throw new FormatException("Der Norton-Export enthält keine Einträge.");
            return new ImportVorschau(abschnitte);
        }

        /// <summary>Das Ziel einer Norton-Spalte für diese Eintragsart.</summary>
        public static ImportZiel Erkennen(string spalte, EintragsArt? art)
        {
            if (art == null) return ImportZiel.Ignorieren;
            var name = Rein(spalte);
            ImportZiel ziel;
            if (Gemeinsam.TryGetValue(name, out ziel)) return ziel;
            var tabelle = art == EintragsArt.Anmeldung ? Anmeldung : art == EintragsArt.Zahlungskarte ? Karte : null;
            return tabelle != null && tabelle.TryGetValue(name, out ziel) ? ziel : ImportZiel.Ignorieren;
        }

        /// <summary>Ob der Spaltenname auf ein Geheimnis schließen lässt.</summary>
        public static bool IstGeheimeSpalte(string spalte)
        {
            var name = Rein(spalte).ToLowerInvariant();
            return name == "pin" || Geheim.Any(g => name.Contains(g));
        }

        /// <summary>
        /// Die Ziele, die für die Art des Abschnitts Sinn ergeben, samt allen schon zugeordneten.
        /// </summary>
        public static IReadOnlyList<ImportZiel> MoeglicheZiele(ImportAbschnitt abschnitt)
        {
            return Enum.GetValues(typeof(ImportZiel)).Cast<ImportZiel>()
                .Where(z => Passt(z, abschnitt.Art) || abschnitt.Zuordnung.Contains(z))
                .ToList();
        }

        private static bool Passt(ImportZiel ziel, EintragsArt? art)
        {
            switch (ziel)
            {
                case ImportZiel.Ignorieren:
                    return true;
                case ImportZiel.Benutzer: case ImportZiel.Passwort: case ImportZiel.Webseite: case ImportZiel.Totp:
                    return art == EintragsArt.Anmeldung;
                case ImportZiel.Karteninhaber: case ImportZiel.Kartennummer: case ImportZiel.AblaufMonat:
                case ImportZiel.AblaufJahr: case ImportZiel.Pruefnummer: case ImportZiel.Pin:
                    return art == EintragsArt.Zahlungskarte;
                default:
                    return art != null;
            }
        }

        /// <summary>Der Name eines Ziels in der Auswahlliste.</summary>
        public static string Anzeigename(ImportZiel ziel)
        {
            switch (ziel)
            {
                case ImportZiel.Ignorieren: return "nicht übernehmen";
                case ImportZiel.Webseite: return "Webseite";
                case ImportZiel.AblaufMonat: return "Gültig bis (Monat)";
                case ImportZiel.AblaufJahr: return "Gültig bis (Jahr)";
                case ImportZiel.Pruefnummer: return "Prüfnummer";
                case ImportZiel.Pin: return "PIN";
                case ImportZiel.Zusatz: return "Zusatzfelder";
                case ImportZiel.Totp: return "Einmalcode (TOTP)";
                case ImportZiel.Erstellt: return "Erstellt am";
                case ImportZiel.Geaendert: return "Geändert am";
                case ImportZiel.Verwendet: return "Zuletzt verwendet";
                // The remaining targets are named as their enum member.
                default: return ziel.ToString();
            }
        }

        /// <summary>
        /// Legt für jede Zeile der erkannten Abschnitte einen Eintrag an. Zeilen ohne Wert und
        /// Einträge, die es in derselben Gruppe schon gibt, werden nur gezählt.
        /// </summary>
        public static ImportErgebnis Uebernehmen(Tresor tresor, ImportVorschau vorschau)
        {
            if (tresor == null) throw new ArgumentNullException(nameof(tresor));
            if (vorschau == null) throw new ArgumentNullException(nameof(vorschau));
            var ergebnis = new ImportErgebnis();
            foreach (var abschnitt in vorschau.Abschnitte)
            {
                if (abschnitt.Art == null)
                {
                    ergebnis.Uebersprungen += abschnitt.AnzahlZeilen;
                    continue;
                }

                var art = abschnitt.Art.Value;
                foreach (var zeile in abschnitt.Zeilen)
                {
                    // The last non-empty value per target wins; ignored columns do not count.
                    var werte = new Dictionary<ImportZiel, string>();
                    for (var i = 0; i < abschnitt.Zuordnung.Length; i++)
                    {
                        var wert = i < zeile.Count ? (zeile[i] ?? string.Empty).Trim() : string.Empty;
                        if (abschnitt.Zuordnung[i] != ImportZiel.Ignorieren && wert.Length > 0)
                            werte[abschnitt.Zuordnung[i]] = wert;
                    }

                    if (werte.Count == 0)
                    {
                        ergebnis.Leer++;
                        continue;
                    }

                    var felder = Felder(art, werte);
                    var pfad = CsvImport.Gruppenpfad(abschnitt.Format, Wert(werte, ImportZiel.Gruppe));
                    // The title is compared first, because comparing protected values is costly.
                    if (tresor.Eintraege().Any(e => e.Art == art && e.Titel == felder["Title"]
                        && Gruppenpfad(e) == pfad && Gleich(e, felder)))
                    {
                        ergebnis.Doppelt++;
                        continue;
                    }

                    var gruppe = CsvImport.GruppeFuer(tresor, abschnitt.Format, Wert(werte, ImportZiel.Gruppe));
                    var eintrag = tresor.NeuerEintrag(art, gruppe);
                    foreach (var feld in felder)
                    {
                        if (eintrag.IstGeschuetzt(feld.Key))
                        {
                            using (var g = GeschuetzterWert.AusText(feld.Value)) eintrag.SetzeGeschuetzt(feld.Key, g);
                        }
                        else
                        {
                            eintrag.SetzeFeld(feld.Key, feld.Value);
                        }
                    }

                    if (werte.ContainsKey(ImportZiel.Totp)) CsvImport.TotpUebernehmen(eintrag, werte[ImportZiel.Totp]);
                    // Last, so the times from the file are not overwritten by the steps above.
                    CsvImport.ZusatzSetzen(eintrag, Wert(werte, ImportZiel.Favorit), Wert(werte, ImportZiel.Erstellt),
                        Wert(werte, ImportZiel.Geaendert), Wert(werte, ImportZiel.Verwendet));
                    ergebnis.Uebernommen++;
                }
            }
            return ergebnis;
        }

        private static string Wert(Dictionary<ImportZiel, string> werte, ImportZiel ziel)
        {
            string wert;
            return werte.TryGetValue(ziel, out wert) ? wert : string.Empty;
        }

        /// <summary>The entry fields (key, value) a row sets.</summary>
        private static Dictionary<string, string> Felder(EintragsArt art, Dictionary<ImportZiel, string> werte)
        {
            var felder = new Dictionary<string, string>(StringComparer.Ordinal);
            var titel = Wert(werte, ImportZiel.Titel);
            // Browser exports have no title column; the host of the address stands in for it.
            if (titel.Length == 0) titel = RegistrierbareDomain.HostAusAdresse(Wert(werte, ImportZiel.Webseite)) ?? Wert(werte, ImportZiel.Webseite);
            felder["Title"] = titel;
            foreach (var paar in new[]
            {
                Tuple.Create(ImportZiel.Benutzer, "UserName"), Tuple.Create(ImportZiel.Passwort, "Password"),
                Tuple.Create(ImportZiel.Webseite, "URL"), Tuple.Create(ImportZiel.Notizen, "Notes"),
                Tuple.Create(ImportZiel.Karteninhaber, "Karteninhaber"), Tuple.Create(ImportZiel.Kartennummer, "Kartennummer"),
                Tuple.Create(ImportZiel.Pruefnummer, "Prüfnummer"), Tuple.Create(ImportZiel.Pin, "PIN"),
            })
            {
                if (werte.ContainsKey(paar.Item1)) felder[paar.Item2] = werte[paar.Item1];
            }

            // Month and year become one field in the form 08/29.
            var monat = Wert(werte, ImportZiel.AblaufMonat);
            var jahr = Wert(werte, ImportZiel.AblaufJahr);
            if (monat.Length > 0 || jahr.Length > 0)
                felder["Gültig bis"] = (monat.Length == 1 ? "0" + monat : monat) + "/" + (jahr.Length == 4 ? jahr.Substring(2) : jahr);

            // Extra fields: lines "Name: Wert" become fields of their own, other lines and names of
            // the kind's own fields go to the notes.
            foreach (var zeile in Wert(werte, ImportZiel.Zusatz).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trenner = zeile.IndexOf(':');
                var name = trenner > 0 ? zeile.Substring(0, trenner).Trim() : string.Empty;
                string notizen;
                if (name.Length > 0 && !felder.ContainsKey(name) && !EintragsFelder.Fuer(art).Any(f => f.Schluessel == name))
                    felder[name] = zeile.Substring(trenner + 1).Trim();
                else
                    felder["Notes"] = felder.TryGetValue("Notes", out notizen) ? notizen + "\n" + zeile : zeile;
            }
            return felder;
        }

        /// <summary>Ob der Eintrag in jedem dieser Felder denselben Wert hat.</summary>
        private static bool Gleich(Eintrag e, Dictionary<string, string> felder)
        {
            foreach (var feld in felder)
            {
                using (var vorhanden = e.LiesGeschuetzt(feld.Key))
                using (var neu = GeschuetzterWert.AusText(feld.Value))
                {
                    if (!vorhanden.GleichWie(neu)) return false;
                }
            }
            return true;
        }

        /// <summary>The group names from below the root group down to the entry, joined by '/'.</summary>
        private static string Gruppenpfad(Eintrag e)
        {
            return string.Join("/", e.Element.Ancestors("Group").Reverse().Skip(1)
                .Select(g => ((string) g.Element("Name") ?? string.Empty).Trim()));
        }
    }
}
