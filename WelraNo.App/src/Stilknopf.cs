using System;
using System.Drawing;
using System.Windows.Forms;
using PribeNex;

namespace WelraNo.App
{
	/// <summary>
	/// Ein Knopf, dessen Aussehen <see cref="Knopfstil"/> nach Symbol und Art festlegt.
	/// </summary>
	internal sealed class Stilknopf : Button
	{
		private string _symbol;
		private Knopfart _art;

		/// <summary>
		/// Erzeugt einen Knopf mit Symbol und Art.
		/// </summary>
		public Stilknopf(string symbol, Knopfart art)
		{
			_symbol = symbol;
			_art = art;
			// The style is applied at construction, so a button already looks right before it is
			// first shown.
			Knopfstil.Anwenden(this, symbol, art, null);
		}

		/// <summary>
		/// Symbol des Knopfs; ein Wechsel wendet den Stil neu an.
		/// </summary>
		public string Symbol
		{
			get => _symbol;
			set
			{
				// An unchanged symbol skips restyling.
				if (_symbol == value)
				{
					return;
				}
				_symbol = value;
				Knopfstil.Anwenden(this, _symbol, _art, null);
			}
		}

		/// <summary>Art des Knopfs; ein Wechsel wendet den Stil neu an.</summary>
		public Knopfart Art
		{
			get => _art;
			set
			{
				if (_art == value)
				{
					return;
				}
				_art = value;
				Knopfstil.Anwenden(this, _symbol, value, null);
			}
		}

		/// <summary>
		/// Bevorzugte Größe, mindestens so breit wie <see cref="Knopfstil.NoetigeBreite"/> verlangt.
		/// </summary>
		public override Size GetPreferredSize(Size proposedSize)
		{
			var groesse = base.GetPreferredSize(proposedSize);
			// The width is never less than Knopfstil.NoetigeBreite, and the height comes from the
			// base size.
			return new Size(Math.Max(groesse.Width, Knopfstil.NoetigeBreite(this)), groesse.Height);
		}
	}
}
