/*
 * Holds small nested types for the main window and the undo step that puts the most recently
 * deleted entries back from the trash and saves the vault.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
	internal sealed partial class HauptFenster : System.Windows.Forms.Form
	{
		private sealed partial class ArtEintrag
		{
			public ArtEintrag(EintragsArt art, string text, string symbol, string hinweis, string einzahl, string menuetext)
			{
				Art = art;
				Text = text;
				Symbol = symbol;
				Hinweis = hinweis;
				Einzahl = einzahl;
				Menuetext = menuetext;
			}
		}

		internal enum Ansicht
		{
			Alle,
			Favoriten,
			Papierkorb
		}

		internal sealed class NotfallblattAntwort
		{
			internal Tresor Tresor;
			internal GeschuetzterWert Schluessel;
			internal bool NotfalldateiNichtGeschrieben;
		}

		private sealed class Statusleiste : System.Windows.Forms.StatusStrip
		{
			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint(e);
				// Im dunklen Thema eine Trennkante am oberen Rand, damit die Leiste nicht mit dem Fenster verschwimmt
				if (!Farbschema.Dunkel)
				{
					return;
				}
				// Draws a one-pixel line along the top edge across the full width, in the strip's
				// own background colour.
				using (Pen stift = new Pen(this.BackColor))
				{
					e.Graphics.DrawLine(stift, 0, 0, this.Width, 0);
				}
			}
		}

		private async void GeloeschteZurueckholen()
		{
			// The vault is captured once so that the check after the await can tell whether
			// another vault was opened in the meantime.
			Tresor t = _tresor;
			// Only entries still in this vault's trash are restored; with no vault open the list
			// is empty and only the undo offer is hidden.
			List<Eintrag> gleich = (t == null)
				? new List<Eintrag>()
				: _letztGeloeschte.Where(t.IstImPapierkorb).ToList();
			if (gleich.Count == 0)
			{
				RueckgaengigVerbergen();
				return;
			}

			foreach (Eintrag e in gleich)
			{
				t.Wiederherstellen(e);
			}

			RueckgaengigVerbergen();
			if (!(await Speichern()))
			{
				return;
			}

			// After the await the window may be closed or showing another vault, so the list is
			// refreshed and the first restored entry selected only when both still match.
			if (IsDisposed || !object.ReferenceEquals(_tresor, t))
			{
				return;
			}

			ListeFuellen();
			Waehle(gleich[0]);
			_status.Text = Benennung(gleich) + " zurückgeholt.";
		}
	}
}
