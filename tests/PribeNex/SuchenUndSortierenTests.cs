/*
 * Checks two helpers. Fundstellen.Finde returns hits as offset and length pairs. SortierbareListe,
 * together with Wertvergleich, sorts mixed text values the way a bound grid column would. Both
 * sorting tests switch the thread to de-DE and restore it in finally, because decimal commas,
 * thousands points and dd.MM.yyyy dates are read that way only under that culture.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    public class SuchenUndSortierenTests
    {
        [Fact]
        public void FundstellenErstDerGanzeBegriffDannDieWoerterOhneUeberschneidung()
        {
            string text = "Die rote Rose und die rote Tulpe, ein Rosenbeet.";
            Func<string, Func<string, bool>, string> finde = (begriff, ignoriert) =>
                string.Join(" ", Fundstellen.Finde(text, begriff, ignoriert).Select(s => s.Key + "+" + s.Value));
            // Trace: the whole phrase matches once, at 4 with length 9. The word pass then adds
            // "rote" at 22 and "Rose" at 38, inside "Rosenbeet". Word hits inside the first match
            // are dropped as overlaps. Surrounding quotes and spaces do not change the result.
            Assert.Equal("4+9 22+4 38+4", finde(" \"rote Rose\" ", null));
            // Matching ignores case, since "Die" is found at 0. The ignore predicate removes "die"
            // from the word pass, but the full phrase still matches at 0 and 18.
            Assert.Equal("0+8 18+8", finde("die rote", w => w == "die"));
            // A one-word term is still found even when every word is ignored, so the filter
            // affects only the word pass.
            Assert.Equal("0+3 18+3", finde("die", w => true));
            // "a" occurs nowhere in the text, so only the two "Rose" hits remain.
            Assert.Equal("9+4 38+4", finde("a Rose", null));
            Assert.Equal("", finde("  ", null));
        }

        sealed class Posten
        {
            public string Name { get; set; }
            public object Wert { get; set; }
        }

        /// <summary>
        /// The items are named a, b, c and so on in argument order, so each expected string reads
        /// directly as the order of the input values.
        /// </summary>
        static SortierbareListe<Posten> Liste(params object[] werte)
        {
            return new SortierbareListe<Posten>(werte.Select((w, i) => new Posten { Name = ((char)('a' + i)).ToString(), Wert = w }));
        }

        static string Namen(SortierbareListe<Posten> liste) { return string.Concat(liste.Select(p => p.Name)); }

        [Fact]
        public void TextzahlenMitVorzeichenLeereZuerstUndDieAlteReihenfolgeKommtZurueck()
        {
            CultureInfo vorher = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Ascending should give cadebf. The blank c comes first. The numbers are read with
                // sign, thousands point, decimal comma and unit: -1200.50, -85, 3.5, 85. The plain
                // text Zins comes last.
                SortierbareListe<Posten> liste = Liste("-1.200,50 €", "85", " ", "-85", "3,5 %", "Zins");
                IBindingList bindung = liste;
                int meldungen = 0;
                // Counts ListChanged events. Each sort is expected to raise exactly one, so the
                // count is two after both sorts.
                liste.ListChanged += (s, e) => meldungen++;
                // The way a DataGridView sorts by a column.
                bindung.ApplySort(TypeDescriptor.GetProperties(typeof(Posten))["Wert"], ListSortDirection.Ascending);
                Assert.Equal("cadebf", Namen(liste));
                Assert.True(bindung.IsSorted);
                Assert.True(liste.Sortieren("Wert", ListSortDirection.Descending));
                Assert.Equal("fbedac", Namen(liste));
                Assert.Equal(2, meldungen);
                // The list changes while sorted: RemoveAt(0) removes f, the first item in
                // descending order. After RemoveSort the original order returns without f and with
                // g at the end.
                liste.Add(new Posten { Name = "g" });
                liste.RemoveAt(0);
                bindung.RemoveSort();
                Assert.Equal("abcdeg", Namen(liste));
                // An unknown property name is reported by returning false rather than by throwing.
                Assert.False(liste.Sortieren("Fehlt", ListSortDirection.Ascending));
            }
            finally { Thread.CurrentThread.CurrentCulture = vorher; }
        }

        [Fact]
        public void EigeneReihenfolgeSowieDatumZahlUndText()
        {
            CultureInfo vorher = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                SortierbareListe<Posten> liste = Liste("niedrig", "unbekannt", "Hoch", null, " mittel ");
                // VergleichFestlegen returns the list, which allows the chained sort. Expected
                // dceab: null comes first, then the listed values in the given order, ignoring
                // case and outer spaces, and the unlisted "unbekannt" last.
                liste.VergleichFestlegen("Wert", Wertvergleich.NachReihenfolge("hoch", "mittel", "niedrig")).Sortieren("Wert", ListSortDirection.Ascending);
                Assert.Equal("dceab", Namen(liste));
                // German dates compare as dates: 1 February comes after 15 January, although "01"
                // sorts before "15" as text.
                Assert.True(Wertvergleich.Vergleiche("01.02.2024", "15.01.2024") > 0);
                // An int and a double compare by their numeric value.
                Assert.True(Wertvergleich.Vergleiche(5, 10.5) < 0);
                // Text compares without regard to case, so b comes after A.
                Assert.True(Wertvergleich.Vergleiche("b", "A") > 0);
                // DBNull sorts before every number, even a negative one.
                Assert.True(Wertvergleich.Vergleiche(DBNull.Value, -1) < 0);
            }
            finally { Thread.CurrentThread.CurrentCulture = vorher; }
        }
    }
}
