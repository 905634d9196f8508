/*
 * Turns security findings into display text and decides which of them a report shows and in what
 * order. ArtText and Loesung map each finding kind to a label and a remedy. Streifen, Passt and
 * Ordnen build on those two, so changing a label or remedy also changes what search matches and
 * how columns sort. Faellig, Neue and Gesehen share the report state kept in Einstellungen:
 * Gesehen stores the run time and the reported keys, which Faellig and Neue read on the next run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelraNo.Sicherheit;

namespace WelraNo.App
{
    // Reine Auswahl-, Such- und Sortierlogik: ohne Oberfläche, für den Sicherheitsbericht.
    internal static class BerichtHilfen
    {
        /// <summary>
        /// Special filter value: with it Passt keeps only findings whose key is in the postponed
        /// set, instead of comparing a kind name.
        /// </summary>
        internal const string FilterSpaeter = "Spaeter";

        internal static string ArtText(BefundArt art)
        {
            switch (art)
            {
                case BefundArt.Schwach: return "Schwach";
                case BefundArt.Doppelt: return "Doppelt";
                case BefundArt.Alt: return "Alt";
                case BefundArt.KeinHttps: return "Kein https";
                case BefundArt.Abgelaufen: return "Abgelaufen";
                case BefundArt.LaeuftBald: return "Läuft bald ab";
                // Any kind without its own case gets the data-leak label.
                default: return "Datenleck";
            }
        }

        // Was bei jeder Art zu tun ist.
        internal static string Loesung(Befund b)
        {
            switch (b.Art)
            {
                case BefundArt.Schwach: return "Neues, starkes Passwort vergeben.";
                case BefundArt.Doppelt: return "Hier ein eigenes Passwort vergeben.";
                case BefundArt.Alt: return "Passwort erneuern.";
                case BefundArt.KeinHttps: return "Adresse auf https umstellen.";
                case BefundArt.Abgelaufen: return "Neues Passwort vergeben und das Ablaufdatum anpassen.";
                case BefundArt.LaeuftBald: return "Rechtzeitig ein neues Passwort vergeben.";
                // Same fallback as in ArtText, so label and remedy stay paired for unlisted kinds.
                default: return "Sofort ändern: Das Passwort ist öffentlich bekannt.";
            }
        }

        // Problem und Lösung in einem Text.
        internal static string Streifen(Befund b) => "Problem: " + b.Text + " So behebst du es: " + Loesung(b);

        // true, wenn der Befund zum Filter und zur Suche passt. Filterwert ist der Name
        // einer Art oder FilterSpaeter.
        internal static bool Passt(Befund b, string filter, string suche, ICollection<string> spaeter)
        {
            // The postponed filter and a kind filter exclude each other. A null or empty filter
            // lets every kind through.
            if (filter == FilterSpaeter)
            {
                if (!spaeter.Contains(b.Schluessel))
                    return false;
            }
            else if (!string.IsNullOrEmpty(filter))
            {
                // Compares the enum member name, not the display text from ArtText, so the filter
                // must hold KeinHttps rather than Kein https.
                if (b.Art.ToString() != filter)
                    return false;
            }
            if (string.IsNullOrWhiteSpace(suche))
                return true;
            // Joined with spaces so that a search word, which never contains whitespace, cannot
            // match across the end of one field and the start of the next.
            var inhalt = (b.Eintrag.Titel + " " + ArtText(b.Art) + " "
                          + b.Text + " " + b.Eintrag.Webseite + " " + Loesung(b)).ToLowerInvariant();
            // A null separator splits on any whitespace. Every word must occur somewhere, in any
            // order: "bank kein" matches a Kein https finding whose title contains Bank.
            return suche.ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .All(w => inhalt.Contains(w));
        }

        /// <summary>
        /// Column 1 sorts by kind label, 2 by problem text and 3 by remedy. Any other value sorts
        /// by title.
        /// </summary>
        internal static List<Befund> Ordnen(IEnumerable<Befund> befunde, int spalte, bool absteigend,
            ICollection<string> spaeter)
        {
            var cmp = StringComparer.CurrentCultureIgnoreCase;
            // Untitled entries sort under a placeholder text instead of as empty strings.
            Func<Befund, string> titel = b => string.IsNullOrEmpty(b.Eintrag.Titel) ? "(ohne Titel)" : b.Eintrag.Titel;
            Func<Befund, string> schluessel;
            switch (spalte)
            {
                case 1: schluessel = b => ArtText(b.Art); break;
                case 2: schluessel = b => b.Text; break;
                case 3: schluessel = b => Loesung(b); break;
                default: schluessel = titel; break;
            }
            // Postponed findings always come last. The ascending or descending choice only affects
            // the column key that follows.
            IOrderedEnumerable<Befund> sortiert = befunde.OrderBy(b => spaeter.Contains(b.Schluessel) ? 1 : 0);
            sortiert = absteigend
                ? sortiert.ThenByDescending(schluessel, cmp)
                : sortiert.ThenBy(schluessel, cmp);
            // Ties fall back to title and then kind, always ascending. Two findings with the same
            // problem text therefore still get a fixed order.
            return sortiert.ThenBy(titel, cmp).ThenBy(b => b.Art).ToList();
        }

        // true, wenn der nächste Bericht fällig ist.
        internal static bool Faellig(Einstellungen e, DateTime jetztUtc)
        {
            // A missing settings object or an interval of zero or less turns scheduled reports
            // off.
            if (e == null || e.BerichtIntervallMonate <= 0)
                return false;
            if (e.BerichtZuletzt.HasValue)
                return e.BerichtZuletzt.Value.AddMonths(e.BerichtIntervallMonate) <= jetztUtc;
            // Never reported before means due right away.
            return true;
        }

        // Was seit dem letzten Mal dazugekommen ist. Vor dem ersten Lauf ist jeder Fund neu.
        internal static List<Befund> Neue(IEnumerable<Befund> befunde, IEnumerable<string> bekannt)
        {
            // A null list of known keys makes every finding new.
            var alt = new HashSet<string>(bekannt ?? Enumerable.Empty<string>());
            return befunde.Where(b => !alt.Contains(b.Schluessel)).ToList();
        }

        // Merkt sich jeden gemeldeten Befund und weitere Schlüssel, damit der nächste
        // Lauf seine Neuen erkennt.
        internal static void Gesehen(Einstellungen e, IEnumerable<Befund> befunde, DateTime jetztUtc,
            IEnumerable<string> zusaetzlich = null)
        {
            e.BerichtZuletzt = jetztUtc;
            // Replaces the stored keys instead of adding to them. A key that is neither reported
            // now nor passed in zusaetzlich counts as new again if it returns later.
            e.BerichtBekannt = befunde.Select(b => b.Schluessel).Concat(zusaetzlich ?? Enumerable.Empty<string>()).Distinct().ToList();
        }
    }
}
