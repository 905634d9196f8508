/*
 * Provides a BindingList that bound controls can sort by any property of T and later return to
 * insertion order. A shadow list keeps the items in the order they were added. Sorting rebuilds
 * the visible items from a LINQ ordering, removing the sort rebuilds them from the shadow list,
 * and each ends with a single Reset event. Values are compared by Wertvergleich, which puts empty
 * values first, then numbers including numeric text, then dates, then text by culture, unless a
 * comparer has been registered for that property name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;


namespace PribeNex
{


	/// <summary>
	/// BindingList mit vorzeichentreuem Sortieren für Winforms-DGVs und -Steuerelemente.
	/// </summary>
	public class SortierbareListe<T> : BindingList<T>
	{
		/// <summary>
		/// Insertion order, kept in step by the InsertItem, RemoveItem and ClearItems overrides.
		/// Ersetze writes to Items directly, so sorting never changes it.
		/// </summary>
		private readonly List<T> ursprung;
		private bool sortiert;
		private ListSortDirection richtung;
		private PropertyDescriptor eigenschaft;
		/// <summary>
		/// Keyed by property name with ordinal comparison, so "Status" and "status" are separate
		/// entries.
		/// </summary>
		private readonly Dictionary<string, IComparer<object>> vergleiche =
			new Dictionary<string, IComparer<object>>(StringComparer.Ordinal);


		public SortierbareListe(IEnumerable<T> inhalt)
			: base(new List<T>(inhalt ?? Enumerable.Empty<T>()))
		{
			// The base constructor wraps the list without calling InsertItem, so the shadow list
			// has to be filled here. The input is copied, and a null input gives an empty list.
			ursprung = new List<T>(Items);
		}


		/// <summary>Eigenen Vergleich für eine Spalte festlegen (z. B. definierte Reihenfolge).</summary>
		public SortierbareListe<T> VergleichFestlegen(string eigenschaft, IComparer<object> vergleich)
		{
			if (string.IsNullOrEmpty(eigenschaft))
				throw new ArgumentException("Der Name der Eigenschaft fehlt.", nameof(eigenschaft));
			// A null comparer removes the entry, and the property falls back to Wertvergleich.
			// Returning this allows calls to be chained.
			if (vergleich == null) vergleiche.Remove(eigenschaft);
			else vergleiche[eigenschaft] = vergleich;
			return this;
		}


		/// <summary>Programmseitige Sortierung nach Eigenschaftsname.</summary>
		public bool Sortieren(string eigenschaft, ListSortDirection richtung)
		{
			// Find is case-sensitive; an unknown or empty name returns false and leaves the
			// current sort untouched.
			var descriptor = string.IsNullOrEmpty(eigenschaft) ? null
				: TypeDescriptor.GetProperties(typeof(T)).Find(eigenschaft, false);
			if (descriptor == null) return false;
			ApplySortCore(descriptor, richtung);
			return true;
		}


		protected override bool SupportsSortingCore { get { return true; } }
		protected override bool IsSortedCore { get { return sortiert; } }
		protected override ListSortDirection SortDirectionCore { get { return richtung; } }
		protected override PropertyDescriptor SortPropertyCore { get { return eigenschaft; } }


		/// <summary>
		/// The sort state is stored only after the items are rebuilt, and the single Reset event
		/// comes last so bound controls read the new IsSorted and SortProperty values.
		/// </summary>
		protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
		{
			if (prop == null) return;
			IComparer<object> vergleich;
			if (!vergleiche.TryGetValue(prop.Name, out vergleich))
				vergleich = Wertvergleich.Instanz;
			// OrderBy is stable, so rows with equal keys keep their current order, which may come
			// from an earlier sort.
			var sortiertes = direction == ListSortDirection.Ascending
				? Items.OrderBy(x => prop.GetValue(x), vergleich).ToList()
				: Items.OrderByDescending(x => prop.GetValue(x), vergleich).ToList();
			Ersetze(sortiertes);
			eigenschaft = prop;
			richtung = direction;
			sortiert = true;
			OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
		}


		protected override void InsertItem(int index, T item)
		{
			base.InsertItem(index, item);
			// New items are always appended to the shadow list whatever their index, so an item
			// inserted at position 0 appears last after RemoveSort.
			ursprung.Add(item);
		}


		protected override void RemoveItem(int index)
		{
			// List.Remove takes out the first element equal to the item, and must run before the
			// base call while Items[index] still holds it.
			ursprung.Remove(Items[index]);
			base.RemoveItem(index);
		}


		protected override void ClearItems()
		{
			ursprung.Clear();
			base.ClearItems();
		}


		protected override void RemoveSortCore()
		{
			// Restores insertion order; the last sort direction stays stored but no longer matters
			// because IsSorted becomes false.
			Ersetze(new List<T>(ursprung));
			eigenschaft = null;
			sortiert = false;
			OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
		}


		private void Ersetze(List<T> neu)
		{
			// Events are switched off while the list is rebuilt and restored in finally even if
			// adding fails; the callers raise one Reset event afterwards.
			var vorher = RaiseListChangedEvents;
			RaiseListChangedEvents = false;
			try
			{
				Items.Clear();
				foreach (var eintrag in neu) Items.Add(eintrag);
			}
			finally { RaiseListChangedEvents = vorher; }
		}
	}


	/// <summary>
	/// Wertvergleich, der je nach Datentyp vorzeichentreu sortiert: Zahlen numerisch, Datum zeitlich,
	/// Text je nach aktueller Kultur. Positive und negative Zahlen werden nicht verwechselt.
	/// </summary>
	public sealed class Wertvergleich : IComparer<object>
	{
		/// <summary>
		/// Single shared instance; the constructor is private.
		/// </summary>
		public static readonly Wertvergleich Instanz = new Wertvergleich();


		private Wertvergleich() { }


		public int Compare(object x, object y) { return Vergleiche(x, y); }


		/// <summary>Vergleich nach definierter Reihenfolge; unbekannte Werte kommen danach.</summary>
		public static IComparer<object> NachReihenfolge(params object[] reihenfolge)
		{
			return new Reihenfolgevergleich(reihenfolge ?? new object[0]);
		}


		/// <summary>
		/// Checks in a fixed order: empty values, then the same non-string type, then numbers,
		/// dates and finally text. For example, the strings "10" and "9" both parse as numbers, so
		/// 9 sorts first, and -5 against "3" compares as -5 &lt; 3.
		/// </summary>
		public static int Vergleiche(object a, object b)
		{
			bool aLeer = IstLeer(a), bLeer = IstLeer(b);
			if (aLeer || bLeer)
			{
				// Leere Werte gelten als kleiner als alle anderen.
				return aLeer == bLeer ? 0 : (aLeer ? -1 : 1);
			}
			// Gleicher Typ: direkt vergleichen (String ausgenommen, der
			// unten kulturabhängig ohne Groß-/Kleinschreibung verglichen wird).
			if (a.GetType() == b.GetType() && a is IComparable && !(a is string))
				return ((IComparable)a).CompareTo(b);


			decimal zahlA, zahlB;
			bool alsZahlA = AlsZahl(a, out zahlA), alsZahlB = AlsZahl(b, out zahlB);
			if (alsZahlA && alsZahlB) return zahlA.CompareTo(zahlB);
			// When only one side is numeric, the number sorts first, so such a pair never reaches
			// the date or text checks.
			if (alsZahlA != alsZahlB) return alsZahlA ? -1 : 1;


			DateTime datumA, datumB;
			if (AlsDatum(a, out datumA) && AlsDatum(b, out datumB))
				return datumA.CompareTo(datumB);


			// The final fallback compares the values as text in the current culture, ignoring
			// case.
			return string.Compare(Convert.ToString(a, CultureInfo.CurrentCulture),
				Convert.ToString(b, CultureInfo.CurrentCulture),
				CultureInfo.CurrentCulture,
				CompareOptions.IgnoreCase);
		}


		private static bool IstLeer(object wert)
		{
			// A string of only whitespace counts as empty, like null and DBNull.
			return wert == null || wert is DBNull || (wert is string && ((string)wert).Trim().Length == 0);
		}


		private static bool AlsZahl(object wert, out decimal zahl)
		{
			zahl = 0m;
			if (wert is decimal || wert is double || wert is float ||
				wert is int || wert is long || wert is short || wert is byte)
			{
				// Only mixed types reach this line; a double outside the decimal range makes
				// Convert.ToDecimal throw OverflowException.
				zahl = Convert.ToDecimal(wert, CultureInfo.InvariantCulture);
				return true;
			}
			// Textliche Zahlen erkennen, inklusive Tausendertrenner im Zahlenformat.
			string text = wert as string;
			if (text == null) return false;
			// Removes the euro and percent signs and two kinds of no-break space. In de-DE, "1
			// 234,50 €" written with a no-break space becomes "1234,50", which parses to 1234.50.
			string bereinigt = text.Replace("€", string.Empty).Replace("%", string.Empty).Replace("\u00A0", string.Empty).Replace("\u202F", string.Empty).Trim();
			if (bereinigt.Length == 0) return false;
			// Datum ist keine Zahl, kann aber wie eine aussehen; dort greift der Datumsvergleich.
			if (bereinigt.Count(c => c == '.') > 1 && !bereinigt.Contains(",")) return false;
			// NumberStyles.Number accepts a sign, thousands separators and a decimal point, all in
			// the current culture's format.
			return decimal.TryParse(bereinigt, NumberStyles.Number, CultureInfo.CurrentCulture, out zahl);
		}

		private static bool AlsDatum(object wert, out DateTime datum)
		{
			datum = DateTime.MinValue;
			if (wert is DateTime) { datum = (DateTime)wert; return true; }
			var text = wert as string;
			// Only boxed DateTime values or text that parses in the current culture count as
			// dates.
			return text != null && DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out datum);
		}

		private sealed class Reihenfolgevergleich : IComparer<object>
		{
			private readonly object[] reihenfolge;

			public Reihenfolgevergleich(object[] reihenfolge)
			{
				// The array is copied, so later changes to the caller's array do not change the
				// order.
				this.reihenfolge = (object[])reihenfolge.Clone();
			}

			public int Compare(object x, object y)
			{
				// Leere Werte gelten als kleiner – dieselbe Regel wie beim
				// Zahlen- und Datumsvergleich.
				bool xLeer = IstLeer(x), yLeer = IstLeer(y);
				if (xLeer || yLeer)
					return xLeer == yLeer ? 0 : (xLeer ? -1 : 1);
				// Listed values sort by their position in the list and come before unlisted ones;
				// two unlisted values fall back to Wertvergleich. With the order ("Hoch",
				// "Mittel"), "mittel" gets 1, "Hoch" gets 0, and "Sonstig" sorts after both.
				int stelleX = Stelle(x), stelleY = Stelle(y);
				if (stelleX >= 0 && stelleY >= 0) return stelleX.CompareTo(stelleY);
				// Unbekannte Werte kommen nach den bekannten.
				if (stelleX >= 0 || stelleY >= 0) return stelleX >= 0 ? -1 : 1;
				return Wertvergleich.Vergleiche(x, y);
			}

			private int Stelle(object wert)
			{
				var text = wert as string;
				for (int i = 0; i < reihenfolge.Length; i++)
				{
					var eintrag = reihenfolge[i] as string;
					// Strings match when equal after trimming, ignoring case; other values match
					// with object.Equals, so a boxed int 1 does not match a long 1L.
					if (text != null && eintrag != null)
					{
						if (string.Equals(text.Trim(), eintrag.Trim(), StringComparison.CurrentCultureIgnoreCase))
							return i;
					}
					else if (object.Equals(wert, reihenfolge[i]))
					{
						return i;
					}
				}
				// -1 marks a value that is not in the list.
				return -1;
			}
		}
	}
}
