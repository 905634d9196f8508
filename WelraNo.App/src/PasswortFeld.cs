using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PribeNex;

namespace WelraNo.App
{
	/// <summary>
	/// Passwortfeld, dessen Inhalt sich über ein Auge zeigen und wieder verbergen
	/// lässt. Beim Sperren lassen sich alle Felder auf einmal verbergen.
	/// </summary>
	internal sealed class PasswortFeld
	{
		private readonly TextBox _feld;
		private readonly Stilknopf _auge;
		private Action? _vorErstemZeigen;

		/// <summary>
		/// Ob neue Passwortfelder ihren Inhalt gleich im Klartext zeigen.
		/// </summary>
		public static bool BeimOeffnenAnzeigen { get; set; }

		private PasswortFeld(TextBox feld, ToolTip? hinweise)
		{
			_feld = feld;
			_auge = new Stilknopf("eye", Knopfart.PasswortAnzeigen)
			{
				AutoSize = false,
				TabStop = false,
				Margin = new Padding(0, 0, 8, 0),
				Name = "augeKnopf",
				AccessibleName = "Passwort anzeigen",
			};
			_auge.Click += (_, _) => Umschalten();

			_feld.SizeChanged += (_, _) => Anpassen();
			_feld.FontChanged += (_, _) => Anpassen();
			Anpassen();
			// Schrift und Größe stehen oft erst fest, wenn Feld oder Auge ein Handle
			// oder einen Container haben; das Auge passt sich dann an.
			_feld.HandleCreated += (_, _) => Anpassen();
			_feld.ParentChanged += (_, _) => Anpassen();
			_auge.FontChanged += (_, _) => Anpassen();
			_auge.SizeChanged += (_, _) => Anpassen();
			_auge.HandleCreated += (_, _) => Anpassen();

			hinweise?.SetToolTip(_auge, Hinweis());
			// Runs before Fuer sets _vorErstemZeigen, hence the check there.
			Setze(BeimOeffnenAnzeigen);

			// Weak references let the fields of closed forms be collected; the lock guards the
			// shared list.
			lock (Alle)
			{
				Alle.Add(new WeakReference<PasswortFeld>(this));
			}
		}

		/// <summary>Der kleine Schalter fürs Passwortfeld.</summary>
		public Button Auge => _auge;

		/// <summary>Ob das Passwort gerade im Klartext steht.</summary>
		public bool Sichtbar => !_feld.UseSystemPasswordChar;

		/// <summary>
		/// Verbindet ein Passwortfeld mit einem Auge.
		/// <paramref name="vorErstemZeigen"/> läuft vor dem ersten Einblenden des
		/// Klartexts.
		/// </summary>
		public static PasswortFeld Fuer(TextBox feld, ToolTip? hinweise, Action? vorErstemZeigen = null)
		{
			PasswortFeld ergebnis = new PasswortFeld(feld, hinweise) { _vorErstemZeigen = vorErstemZeigen };
			if (ergebnis.Sichtbar && vorErstemZeigen != null)
			{
				// Im Konstruktor stand der Auftrag noch nicht fest; ist das Feld
				// schon sichtbar, läuft er jetzt.
				ergebnis.VorZeigen();
			}

			return ergebnis;
		}

		/// <summary>
		/// Eine Zeile aus Eingabefeld, Auge und weiteren Steuerelementen.
		/// </summary>
		public static FlowLayoutPanel Zeile(TextBox feld, ToolTip? hinweise, params Control[] weitere)
		{
			PasswortFeld verbunden = Fuer(feld, hinweise);

			List<Control> alle = new List<Control>
			{
				feld,
				verbunden._auge,
			};
			alle.AddRange(weitere);
			return Bau.Zeile(alle.ToArray());
		}

		/// <summary>
		/// Verbirgt jedes noch sichtbare Passwortfeld, etwa wenn das Programm
		/// gesperrt wird.
		/// </summary>
		public static void AlleVerbergen()
		{
			lock (Alle)
			{
				// Dead and disposed fields are dropped first, so only live ones are touched.
				Alle.RemoveAll(w => !w.TryGetTarget(out PasswortFeld? f) || f._feld.IsDisposed);
				foreach (WeakReference<PasswortFeld> w in Alle)
				{
					if (w.TryGetTarget(out PasswortFeld? f))
					{
						f.Setze(false);
					}
				}
			}
		}

		/// <summary>
		/// Zeigt oder verbirgt den Klartext.
		/// </summary>
		public void Setze(bool sichtbar)
		{
			if (sichtbar)
			{
				VorZeigen();
			}
			// Turning UseSystemPasswordChar off is what shows the plain text; Sichtbar reads the
			// same flag.
			_feld.UseSystemPasswordChar = !sichtbar;
			_auge.Symbol = sichtbar ? "eye_off" : "eye";
			_auge.AccessibleName = sichtbar ? "Passwort verbergen" : "Passwort anzeigen";
			Anpassen();
		}

		private void Umschalten()
		{
			Setze(!Sichtbar);
			// The eye is not a tab stop, so focus goes back to the field.
			_feld.Focus();
		}

		private void VorZeigen()
		{
			// Cleared before invoking so the action runs at most once, even if it shows the field
			// again.
			Action? anzeigen = _vorErstemZeigen;
			_vorErstemZeigen = null;
			anzeigen?.Invoke();
		}

		/// <summary>
		/// Der QuickInfo-Text des Auges.
		/// </summary>
		private static string Hinweis()
		{
			return "Passwort anzeigen oder wieder verbergen.\nBeim Sperren wird es automatisch verborgen.";
		}

		/// <summary>
		/// Macht das Auge so hoch wie das Feld und übernimmt dessen Außenabstände
		/// oben und unten.
		/// </summary>
		private void Anpassen()
		{
			// The floor of 8 keeps a minimum size before the field has a height; with a
			// PreferredHeight of 23 the eye is 29 × 23.
			int hoehe = Math.Max(_feld.PreferredHeight, 8);
			Size groesse = new Size(hoehe + 6, hoehe);
			if (_auge.Size != groesse)
			{
				_auge.Size = groesse;
			}
			// The same top and bottom margins as the field keep both aligned in the row.
			_auge.Margin = new Padding(0, _feld.Margin.Top, 8, _feld.Margin.Bottom);
		}

		private static readonly List<WeakReference<PasswortFeld>> Alle = new List<WeakReference<PasswortFeld>>();
	}
}
