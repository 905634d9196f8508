using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PribeNex;

namespace WelraNo.App
{
	/// <summary>
	/// Kleine Helfer zum Zusammenbau der Nebenfenster; sie halten die Formulare untereinander einheitlich.
	/// </summary>
	internal static class Bau
	{
		[DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

		/// <summary>
		/// Beschriftung über einem Eingabefeld.
		/// </summary>
		public static Label Beschriftung(string text)
		{
			return new Label
			{
				Text = text,
				AutoSize = true,
				Margin = new Padding(0, 10, 0, 3)
			};
		}

		/// <summary>Normales Einzeilen-Textfeld.</summary>
		public static TextBox Feld(int breite = 360)
		{
			return new TextBox
			{
				Width = breite,
				Margin = new Padding(0, 0, 8, 0)
			};
		}

		/// <summary>Ein Passwortfeld, dessen Zeichen nicht auf dem Bildschirm stehen.</summary>
		public static TextBox Geheimfeld(int breite = 360)
		{
			var feld = Feld(breite);
			feld.UseSystemPasswordChar = true;
			return feld;
		}

		/// <summary>Normaler Knopf.</summary>
		public static Button Knopf(string text, EventHandler klick)
		{
			return Knopf(text, klick, Knopfart.Normal);
		}

		/// <summary>Knopf für die Hauptaktion.</summary>
		public static Button Hauptknopf(string text, EventHandler klick)
		{
			return Knopf(text, klick, Knopfart.Haupt);
		}

		/// <summary>
		/// Knopf in der vorgegebenen Art.
		/// </summary>
		private static Button Knopf(string text, EventHandler klick, Knopfart art)
		{
			var knopf = new Stilknopf(null, art)
			{
				Text = text,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Padding = new Padding(8, 2, 8, 2),
				Margin = new Padding(0, 0, 8, 0)
			};
			// A null handler adds nothing. The Schließen button relies on its DialogResult
			// instead.
			knopf.Click += klick;
			return knopf;
		}

		/// <summary>
		/// Schaltet die Art eines bereits eingerichteten Knopfs um.
		/// </summary>
		public static void Art(Button knopf, Knopfart art)
		{
			// Buttons that are not a Stilknopf keep their look unchanged.
			if (knopf is Stilknopf stilknopf)
			{
				stilknopf.Art = art;
			}
		}

		public static Label Meldung()
		{
			return new Label
			{
				AutoSize = true,
				MaximumSize = new Size(560, 0),
				ForeColor = Farbschema.Farbe(Color.Firebrick),
				Margin = new Padding(0, 8, 0, 0)
			};
		}

		/// <summary>
		/// Umbrechende Textzeile im Inhaltsteil eines Fensters.
		/// </summary>
		public static Label Text(string text, int breite = 560)
		{
			return new Label
			{
				Text = text,
				AutoSize = true,
				MaximumSize = new Size(breite, 0),
				Margin = new Padding(0, 0, 0, 8)
			};
		}

		/// <summary>Senkrechter Stapel mit Innenabstand.</summary>
		public static FlowLayoutPanel Spalte()
		{
			return new FlowLayoutPanel
			{
				FlowDirection = FlowDirection.TopDown,
				WrapContents = false,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Padding = new Padding(16)
			};
		}

		/// <summary>Waagrechte Zeile mit den gegebenen Steuerelementen.</summary>
		public static FlowLayoutPanel Zeile(params Control[] inhalt)
		{
			var zeile = new FlowLayoutPanel
			{
				FlowDirection = FlowDirection.LeftToRight,
				WrapContents = false,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Margin = new Padding(0)
			};
			zeile.Controls.AddRange(inhalt);
			return zeile;
		}

		/// <summary>
		/// Setzt die Steuerelemente in der gegebenen Reihenfolge an den Anfang des Elternelements.
		/// </summary>
		public static void Reihenfolge(Control eltern, params Control[] reihe)
		{
			eltern.SuspendLayout();
			foreach (var element in reihe)
			{
				// Reading Handle creates the control's window handle. The value itself is not
				// used.
				if (!element.IsHandleCreated)
				{
					// Handle anlegen.
					var handle = element.Handle;
				}
			}
			for (var i = 0; i < reihe.Length; i++)
			{
				// Index i puts each control at position i, so reihe ends up at the front in its
				// given order and the remaining children move behind it.
				eltern.Controls.SetChildIndex(reihe[i], i);
			}
			eltern.ResumeLayout(true);
		}

		/// <summary>
		/// Setzt einen Hinweistext, der im leeren Feld steht.
		/// </summary>
		public static void CueBanner(TextBox feld, string text)
		{
			// EM_SETCUEBANNER is ECM_FIRST + 1. A wParam of 1 keeps the hint visible while the
			// empty field has focus. Reading feld.Handle creates the handle if it does not exist
			// yet.
			const int ECM_FIRST = 0x1500;
			const int EM_SETCUEBANNER = ECM_FIRST + 1;
			SendMessage(feld.Handle, EM_SETCUEBANNER, new IntPtr(1), text);
		}
	}
}
