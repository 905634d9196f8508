/*
 * Defines, for each entry kind, the ordered list of fields with storage key, display label, and
 * protected and multi-line flags, plus a display name per kind. The lists are static and built
 * once, so every call hands out the same shared arrays.
 */
using System.Collections.Generic;

namespace WelraNo.Tresore
{
    /// <summary>Ein Feld einer Eintragsart.</summary>
    public sealed class FeldDefinition
    {
        /// <summary>
        /// By default a field is plain text and single-line.
        /// </summary>
        public FeldDefinition(string schluessel, string anzeigename, bool geschuetzt = false, bool mehrzeilig = false)
        {
            Schluessel = schluessel;
            Anzeigename = anzeigename;
            Geschuetzt = geschuetzt;
            Mehrzeilig = mehrzeilig;
        }

        public string Schluessel { get; }
        public string Anzeigename { get; }
        public bool Geschuetzt { get; }
        public bool Mehrzeilig { get; }
    }

    /// <summary>
    /// Die Felder je Eintragsart in ihrer Reihenfolge.
    /// </summary>
    public static class EintragsFelder
    {
        /// <summary>
        /// These shared definitions appear in several kinds' lists.
        /// </summary>
        private static readonly FeldDefinition Titel = new FeldDefinition("Title", "Titel");
        private static readonly FeldDefinition Notizen = new FeldDefinition("Notes", "Notizen", false, true);
        /// <summary>
        /// Same key as Notizen but protected, so a Notiz entry's notes are treated as protected
        /// while other kinds keep Notes in plain text.
        /// </summary>
        private static readonly FeldDefinition NotizInhalt = new FeldDefinition("Notes", "Notizen", true, true);

        /// <summary>
        /// Title, UserName, URL and Notes are the keys read by Eintrag's Titel, Benutzer, Webseite
        /// and Notizen properties; card and identity fields use their German labels as keys.
        /// </summary>
        private static readonly Dictionary<EintragsArt, FeldDefinition[]> Liste = new Dictionary<EintragsArt, FeldDefinition[]>
        {
            [EintragsArt.Anmeldung] = new[]
            {
                Titel,
                new FeldDefinition("UserName", "Benutzer"),
                new FeldDefinition("Password", "Passwort", geschuetzt: true),
                new FeldDefinition("URL", "Webseite"),
                Notizen,
            },
            [EintragsArt.Notiz] = new[] { Titel, NotizInhalt },
            [EintragsArt.Zahlungskarte] = new[]
            {
                Titel,
                new FeldDefinition("Karteninhaber", "Karteninhaber"),
                new FeldDefinition("Kartennummer", "Kartennummer", geschuetzt: true),
                new FeldDefinition("Gültig bis", "Gültig bis"),
                new FeldDefinition("Prüfnummer", "Prüfnummer", geschuetzt: true),
                new FeldDefinition("PIN", "PIN", geschuetzt: true),
                Notizen,
            },
            [EintragsArt.Identitaet] = new[]
            {
                Titel,
                new FeldDefinition("Vorname", "Vorname"),
                new FeldDefinition("Nachname", "Nachname"),
                new FeldDefinition("Straße", "Straße"),
                new FeldDefinition("PLZ", "PLZ"),
                new FeldDefinition("Ort", "Ort"),
                new FeldDefinition("Land", "Land"),
                new FeldDefinition("Telefon", "Telefon"),
                new FeldDefinition("E-Mail", "E-Mail"),
                new FeldDefinition("Geburtsdatum", "Geburtsdatum"),
                Notizen,
            },
        };

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for any EintragsArt value without a
        /// list.
        /// </summary>
        public static IReadOnlyList<FeldDefinition> Fuer(EintragsArt art) { return Liste[art]; }

        /// <summary>Der Anzeigename einer Eintragsart.</summary>
        public static string Anzeigename(EintragsArt art)
        {
            // Any value not listed, including an undefined numeric one, falls back to "Anmeldung",
            // whereas Fuer throws for it.
            switch (art)
            {
                case EintragsArt.Notiz: return "Sichere Notiz";
                case EintragsArt.Zahlungskarte: return "Zahlungskarte";
                case EintragsArt.Identitaet: return "Adresse/Identität";
                default: return "Anmeldung";
            }
        }
    }
}
