using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelraNo.App
{
	/// <summary>
	/// Beschriftung für einen Dateipfad, der in eine Zeile soll, ohne deshalb
	/// abgeschnitten zu werden. Gekürzt wird in der Mitte und bezogen auf die
	/// Breite in Pixeln — ein Zeichenzähler griffe zu kurz, weil ein M nirgends
	/// so breit ist wie ein i und eine Proportionalschrift so nicht auf volle
	/// Zeilen käme.
	/// </summary>
	internal sealed class KurzPfadLabel : Label
	{
		private string _pfad = string.Empty;

		public KurzPfadLabel()
		{
			AutoSize = false;
			// The label's own ellipsis stays off because Kuerzen shortens in the middle instead.
			AutoEllipsis = false;
			// Without this an ampersand in a path would be read as a mnemonic prefix and vanish
			// from the display.
			UseMnemonic = false;
		}

		/// <summary>Der volle Pfad, der gekürzt angezeigt wird.</summary>
		public string Pfad { get => _pfad; set { _pfad = value ?? string.Empty; Aktualisieren(); } }

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			Aktualisieren();
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			Aktualisieren();
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			Aktualisieren();
		}

		/// <summary>
		/// Behält die zugeteilte Breite und verlangt genau eine Zeile Höhe.
		/// </summary>
		public override Size GetPreferredSize(Size proposedSize)
		{
			return new Size(Width, Zeilenhoehe(Font));
		}

		internal static int Zeilenhoehe(Font schrift)
		{
			return TextRenderer.MeasureText("Ag", schrift, new Size(int.MaxValue, int.MaxValue),
				TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height + 2;
		}

		private void Aktualisieren()
		{
			if (Font == null)
			{
				return;
			}

			int zeile = Zeilenhoehe(Font);
			// A docked label gets its height from the container, so only an undocked one is
			// resized here.
			if (Height != zeile && Dock == DockStyle.None)
			{
				Height = zeile;
				return; // die Größenverhandlung kommt als OnSizeChanged zurück
			}

			// The floor of 1 keeps the measuring width positive when the label is squeezed to
			// nothing.
			string anzeige = Kuerzen(_pfad, Font, Math.Max(1, Width - Padding.Horizontal - 14));
			if (Text != anzeige)
			{
				Text = anzeige;
			}
		}

		internal static string Kuerzen(string pfad, Font schrift, int breite)
		{
			if (string.IsNullOrEmpty(pfad) || Passt(pfad, schrift, breite))
			{
				return pfad ?? string.Empty;
			}

			// Binary search for the largest kept character count whose shortened form still fits;
			// 0 means even one character plus the ellipsis is too wide.
			int behalten = 0;
			int obergrenze = pfad.Length;
			while (behalten < obergrenze)
			{
				int versuch = (behalten + obergrenze + 1) / 2;
				if (Passt(Gekuerzt(pfad, versuch), schrift, breite))
				{
					behalten = versuch;
				}
				else
				{
					obergrenze = versuch - 1;
				}
			}

			return behalten == 0 ? "…" : Gekuerzt(pfad, behalten);
		}

		private static string Gekuerzt(string pfad, int zeichen)
		{
			// Das Ende verrät mit dem Dateinamen, um was es in der Meldung geht.
			int vorn = (zeichen * 2 + 4) / 5;
			// With 10 characters kept, vorn = (20 + 4) / 5 = 4 and hinten = 6, so the end gets the
			// larger share.
			int hinten = zeichen - vorn;
			return pfad.Substring(0, vorn) + "…" + pfad.Substring(pfad.Length - hinten);
		}

		private static bool Passt(string text, Font schrift, int breite)
		{
			return TextRenderer.MeasureText(text, schrift, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine).Width <= breite;
		}
	}
}
