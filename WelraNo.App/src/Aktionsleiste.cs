using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PribeNex;

namespace WelraNo.App
{
	/// <summary>
	/// Einblendbare Schaltflächenleiste für den Tresor.
	/// </summary>
	/// <remarks>
	/// Die Leiste liegt unten am Fenster; ohne Aktionen ist sie unsichtbar.
	/// </remarks>
	internal sealed class Aktionsleiste : FlowLayoutPanel
	{
		private readonly ToolTip _hinweise;
		private readonly List<Button> _knoepfe = new List<Button>();

		/// <summary>
		/// Beschreibung einer Schaltfläche. Die Leiste kennt nur die Anzeige; was die
		/// Aktion tut, legt der Aufrufer fest.
		/// </summary>
		internal sealed class Aktion
		{
			/// <summary>Beschriftung.</summary>
			public string Text;

			/// <summary>Symbol des Knopfs; darf <c>null</c> sein.</summary>
			public string Symbol;

			/// <summary>Kurzer Hinweis zum Knopf.</summary>
			public string Hinweis;

			/// <summary>Durchzuführende Programmaktion.</summary>
			public Action Ausfuehren;
		}

		public Aktionsleiste(ToolTip hinweise)
		{
			_hinweise = hinweise;
			Dock = DockStyle.Bottom;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			// Eine Zeile; kein Umbruch beim Schmalziehen des Fensters.
			WrapContents = false;
			Padding = new Padding(0, 8, 0, 0);
			Visible = false;
		}

		/// <summary>
		/// Erhält den Fokus, wenn er beim Neuaufbau der Leiste noch in einem ihrer Knöpfe liegt.
		/// </summary>
		public Control Rueckfokus { get; set; }

		/// <summary>Hauptaktion; <c>null</c> wenn keine Schaltflächen angezeigt werden.</summary>
		public Aktion Hauptaktion { get; private set; }

		/// <summary>Aktuell vorhandene Schaltflächen.</summary>
		public IReadOnlyList<Button> Knoepfe => _knoepfe;

		/// <summary>
		/// Baut die Leiste aus der Aktionsliste neu auf; die erste Aktion ist die Hauptaktion.
		/// </summary>
		public void Zeigen(IReadOnlyList<Aktion> aktionen)
		{
			// Focus is moved out first, because the button holding it is disposed below.
			if (ContainsFocus && Rueckfokus != null)
			{
				Rueckfokus.Focus();
			}

			// Layout is suspended so the bar resizes once after all buttons are swapped.
			SuspendLayout();
			foreach (var knopf in _knoepfe)
			{
				Controls.Remove(knopf);
				knopf.Dispose();
			}
			_knoepfe.Clear();
			// The first action is the main one. An empty list leaves no main action and hides the
			// bar.
			Hauptaktion = aktionen.Count > 0 ? aktionen[0] : null;
			for (var i = 0; i < aktionen.Count; i++)
			{
				// Each action is copied per iteration for the click handler. Capturing the loop
				// variable i would leave it at aktionen.Count when the handler runs.
				var kopie = aktionen[i];
				var knopf = new Stilknopf(kopie.Symbol, i == 0 ? Knopfart.Haupt : Knopfart.Normal)
				{
					Text = kopie.Text,
					AutoSize = true,
					AutoSizeMode = AutoSizeMode.GrowAndShrink,
					Margin = new Padding(0, 0, 8, 0)
				};
				knopf.Click += (s, e) => kopie.Ausfuehren();
				_hinweise.SetToolTip(knopf, kopie.Hinweis);
				_knoepfe.Add(knopf);
				Controls.Add(knopf);
			}
			Visible = _knoepfe.Count > 0;
			ResumeLayout();
		}
	}
}
