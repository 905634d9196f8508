/*
 * Orders entries for the list by the chosen column. Text is compared without regard to case in the
 * current culture, and dates in their natural order. Sortieren picks the key, Nach applies
 * ascending or descending order, and every sort except the one by title breaks ties by title. The
 * result is a lazy LINQ sequence that is sorted only when enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>
    /// Die Reihenfolge der Eintragsliste. Spalten: 0 Titel, 1 Benutzer, 2 Webseite, 3 Art,
    /// 4 Geändert, 5 Zuletzt verwendet.
    /// </summary>
    internal static class Sortierung
    {
        internal static IEnumerable<Eintrag> Sortieren(IEnumerable<Eintrag> eintraege, int spalte, bool absteigend)
        {
            StringComparer text = StringComparer.CurrentCultureIgnoreCase;
            IOrderedEnumerable<Eintrag> folge;
            switch (spalte)
            {
                case HauptFenster.SpalteBenutzer: folge = Nach(eintraege, e => e.Benutzer, absteigend, text); break;
                case HauptFenster.SpalteWebseite: folge = Nach(eintraege, e => e.Webseite, absteigend, text); break;
                case HauptFenster.SpalteArt: folge = Nach(eintraege, e => EintragsFelder.Anzeigename(e.Art), absteigend, text); break;
                case HauptFenster.SpalteGeaendert: folge = Nach(eintraege, e => e.GeaendertAm, absteigend, Comparer<DateTime>.Default); break;
                case Einstellungen.SortierZuletzt:
                    folge = Nach(eintraege, e => e.ZuletztVerwendetAm, absteigend, Comparer<DateTime>.Default); break;
                // Title and unknown columns sort by title alone, where a title tie-break would add
                // nothing.
                default: return Nach(eintraege, e => e.Titel, absteigend, text);
            }
            // Equal keys fall back to the title, always ascending.
            return folge.ThenBy(e => e.Titel, text);
        }

        /// <summary>
        /// The generic key type lets strings and DateTime share one path, and the returned
        /// IOrderedEnumerable is what allows ThenBy in Sortieren.
        /// </summary>
        private static IOrderedEnumerable<Eintrag> Nach<T>(IEnumerable<Eintrag> eintraege, Func<Eintrag, T> schluessel,
            bool absteigend, IComparer<T> vergleich)
        {
            return absteigend ? eintraege.OrderByDescending(schluessel, vergleich) : eintraege.OrderBy(schluessel, vergleich);
        }
    }
}
