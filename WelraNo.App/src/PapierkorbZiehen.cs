using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Tresore;

namespace WelraNo.App
{
	/// <summary>
	/// Ziehen von Einträgen auf den Papierkorb der Seitenleiste. Gezogen wird ein
	/// eigenes Datenpaket, das nur der Papierkorb annimmt.
	/// </summary>
	internal sealed class PapierkorbZiehen
	{
		/// <summary>
		/// Das Datenformat des Ziehpakets.
		/// </summary>
		internal const string Format = "WelraNo.Eintraege";

		private readonly ListView _liste;
		private readonly Seitenleiste _leiste;
		private readonly Func<bool> _erlaubt;
		private readonly Func<Seiteneintrag?> _korb;
		private readonly Action<bool> _ziehtGeaendert;
		private readonly Action<IReadOnlyList<Eintrag>> _ablegen;
		private Seiteneintrag? _aktivVorher;
		private bool _hervorgehoben;
		private bool _abgelegt;

		/// <summary>
		/// Die Ziehschleife; standardmäßig <c>DoDragDrop</c> der Liste, austauschbar
		/// etwa für Tests.
		/// </summary>
		internal Func<DataObject, DragDropEffects> Ziehschleife;

		internal PapierkorbZiehen(ListView liste, Seitenleiste leiste, Func<bool> erlaubt, Func<Seiteneintrag?> korb, Action<bool> ziehtGeaendert, Action<IReadOnlyList<Eintrag>> ablegen)
		{
			_liste = liste;
			_leiste = leiste;
			_erlaubt = erlaubt;
			_korb = korb;
			_ziehtGeaendert = ziehtGeaendert;
			_ablegen = ablegen;
			// Set before the Moeglich check so Ziehschleife is never null, even when dragging
			// stays off.
			Ziehschleife = daten => _liste.DoDragDrop(daten, DragDropEffects.Move);

			if (!Moeglich)
			{
				// Ohne IndexBei der Seitenleiste bleibt die Liste ohne Ziehen.
				return;
			}

			liste.ItemDrag += Beginnen;

			_leiste.AllowDrop = true;
			_leiste.DragEnter += Ueber;
			_leiste.DragOver += Ueber;
			_leiste.DragLeave += (_, _) => Hervorheben(false);
			_leiste.DragDrop += Loslassen;
		}

		/// <summary>
		/// Ob sich die private Methode <c>IndexBei</c> der Seitenleiste finden ließ.
		/// </summary>
		internal static bool Moeglich => IndexBeiMethode != null;

		/// <summary>
		/// Looked up once by name and exact signature; if IndexBei is renamed or its parameter
		/// changes, Moeglich turns false and dragging is disabled without any message.
		/// </summary>
		private static readonly MethodInfo? IndexBeiMethode = typeof(Seitenleiste).GetMethod(
			"IndexBei", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Point) }, null);

		internal bool Hervorgehoben => _hervorgehoben;

		/// <summary>
		/// Die Einträge der gewählten Zeilen der Liste.
		/// </summary>
		internal static List<Eintrag> Gewaehlte(ListView liste)
		{
			return liste.SelectedItems.Cast<ListViewItem>().Select(z => z.Tag).OfType<Eintrag>().ToList();
		}

		internal static DataObject Daten(IReadOnlyList<Eintrag> eintraege)
		{
			return new DataObject(Format, new Paket(eintraege));
		}

		internal void Beginnen(object? sender, ItemDragEventArgs e)
		{
			if (e.Button != MouseButtons.Left || !_erlaubt() || Gewaehlte(_liste).Count == 0)
			{
				return;
			}

			IReadOnlyList<Eintrag> eintraege = Gewaehlte(_liste);

			// Stays None if the loop throws, so nothing is handed to _ablegen.
			DragDropEffects wirkung = DragDropEffects.None;
			ZiehenBeginnt();
			try
			{
				wirkung = Ziehschleife(Daten(eintraege));
			}
			finally
			{
				// Runs even when the loop throws, so the highlight and the dragging state are
				// always reset.
				ZiehenEndet();
			}

			// Abgelegt wird erst nach der Ziehschleife, nicht aus ihr heraus.
			if (wirkung == DragDropEffects.Move && _abgelegt && !_liste.IsDisposed)
			{
				_liste.BeginInvoke(new Action(() => _ablegen(eintraege)));
			}
		}

		internal void ZiehenBeginnt()
		{
			// Reset for each drag so a drop from an earlier drag cannot count.
			_abgelegt = false;
			_ziehtGeaendert(true);
		}

		internal void ZiehenEndet()
		{
			Hervorheben(false);
			_ziehtGeaendert(false);
		}

		internal void Ueber(object? sender, DragEventArgs e)
		{
			// DragEventArgs gives screen coordinates; UeberKorb converts them to client
			// coordinates.
			bool annehmen = Annehmen(e.Data, new Point(e.X, e.Y));
			e.Effect = annehmen ? DragDropEffects.Move : DragDropEffects.None;
			Hervorheben(annehmen);
		}

		internal void Loslassen(object? sender, DragEventArgs e)
		{
			bool annehmen = Annehmen(e.Data, new Point(e.X, e.Y));
			e.Effect = annehmen ? DragDropEffects.Move : DragDropEffects.None;
			_abgelegt = annehmen;
			Hervorheben(false);
		}

		internal bool Abgelegt => _abgelegt;

		internal bool Annehmen(IDataObject? daten, Point bildschirm)
		{
			// _erlaubt is asked on every move, so a drag started while allowed is refused once it
			// no longer is.
			if (daten == null || !daten.GetDataPresent(Format) || !_erlaubt())
			{
				return false;
			}

			return UeberKorb(bildschirm);
		}

		/// <summary>
		/// Ob der Zeiger über dem Papierkorbeintrag der Seitenleiste steht.
		/// </summary>
		internal bool UeberKorb(Point bildschirm)
		{
			Seiteneintrag? korb = _korb();
			// PointToClient needs a window handle.
			if (korb == null || !Moeglich || !_leiste.IsHandleCreated)
			{
				return false;
			}

			// The reflected method must return int, because the cast unboxes its result.
			int index = (int)IndexBeiMethode!.Invoke(_leiste, new object[] { _leiste.PointToClient(bildschirm) });
			// Indexes outside the entry list count as not over the trash.
			return index >= 0 && index < _leiste.Eintraege.Count && _leiste.Eintraege[index] == korb;
		}

		internal void Hervorheben(bool an)
		{
			// Repeated DragOver calls leave the saved entry untouched because _hervorgehoben is
			// already set.
			if (an && !_hervorgehoben)
			{
				Seiteneintrag? korb = _korb();
				if (korb == null)
				{
					return;
				}

				_aktivVorher = _leiste.Aktiv;
				_leiste.Aktiv = korb;
				_hervorgehoben = true;
			}
			else if (!an && _hervorgehoben)
			{
				_hervorgehoben = false;
				// Den vorher aktiven Eintrag zurückholen, sofern es ihn noch gibt.
				if (_leiste.Eintraege.Contains(_aktivVorher) || _aktivVorher == null)
				{
					_leiste.Aktiv = _aktivVorher;
				}
				_aktivVorher = null;
			}
		}

		/// <summary>
		/// Das Ziehpaket mit den gezogenen Einträgen.
		/// </summary>
		internal sealed class Paket
		{
			internal Paket(IReadOnlyList<Eintrag> eintraege)
			{
				Eintraege = eintraege;
			}

			internal IReadOnlyList<Eintrag> Eintraege { get; private set; }
		}
	}
}
