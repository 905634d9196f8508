using System;
using System.Drawing;
using System.Windows.Forms;
using WelraNo.Sicherheit;
using PribeNex;

namespace WelraNo.App
{
	/// <summary>
	/// Zwei Felder für ein neues Hauptpasswort, Eingabe und Bestätigung, mit
	/// Stärkeanzeige. Ein vorgeschlagener Satz wird zum Abschreiben angezeigt
	/// und ins obere Feld gesetzt; zur Bestätigung wird er noch einmal getippt.
	/// </summary>
	internal sealed class HauptpasswortFelder : FlowLayoutPanel
	{
		private readonly TextBox _neu = Bau.Geheimfeld(360);
		private readonly TextBox _wiederholung = Bau.Geheimfeld(360);
		private readonly Label _staerke = new Label { AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 6, 0, 0) };
		private readonly Label _vorschlag = new Label
		{
			AutoSize = true,
			Font = new Font(FontFamily.GenericMonospace, 12.0f),
			Margin = new Padding(0, 6, 0, 0),
			Visible = false,
		};

		public HauptpasswortFelder(ToolTip hinweise)
		{
			FlowDirection = FlowDirection.TopDown;
			WrapContents = false;
			AutoSize = true;
			Margin = new Padding(0);

			Button vorschlag = Bau.Knopf("Passphrase vorschlagen", (_, _) => Vorschlagen());
			_neu.Anchor = AnchorStyles.Left;

			Label neuLabel = Bau.Beschriftung("Neues Hauptpasswort");
			Label wiederholungLabel = Bau.Beschriftung("Hauptpasswort wiederholen");
			Controls.Add(neuLabel);
			Controls.Add(PasswortFeld.Zeile(_neu, hinweise, vorschlag));
			Controls.Add(_vorschlag);
			Controls.Add(wiederholungLabel);
			Controls.Add(PasswortFeld.Zeile(_wiederholung, hinweise));
			Controls.Add(_staerke);

			hinweise.SetToolTip(_neu, "Mindestens 12 Zeichen. Am leichtesten zu merken ist eine Passphrase aus mehreren Wörtern.\n"
				+ "Das Hauptpasswort verlässt nie diesen Rechner und lässt sich nicht zurücksetzen.");
			hinweise.SetToolTip(vorschlag, "Schlägt sechs zufällige Wörter vor, zum Beispiel ocean-fabric-lunar-cable-mixed-north.\n"
				+ "Schreib sie ab und tippe sie unten zur Bestätigung noch einmal.");
			hinweise.SetToolTip(_wiederholung, "Noch einmal dasselbe Hauptpasswort, damit sich kein Tippfehler einschleicht.");
			hinweise.SetToolTip(neuLabel, hinweise.GetToolTip(_neu));
			hinweise.SetToolTip(wiederholungLabel, hinweise.GetToolTip(_wiederholung));
			hinweise.SetToolTip(_vorschlag, "Der Vorschlag zum Abschreiben. Er steht schon im Feld oben, tippe ihn unten noch einmal.");
			hinweise.SetToolTip(_staerke, "Wie schwer dein Hauptpasswort zu erraten ist. Ab „mittel“ kannst du weiter.");

			_neu.TextChanged += (_, _) => Bewerten();
			_wiederholung.TextChanged += (_, _) => Bewerten();
		}

		/// <summary>Feldinhalte haben sich geändert.</summary>
		public event EventHandler? Geaendert;

		/// <summary>Ob das Passwort stark genug ist und die Wiederholung übereinstimmt.</summary>
		public bool IstGueltig { get; private set; }

		/// <summary>
		/// Das neue Hauptpasswort, verschlüsselt gehalten. Aufrufer nehmen die
		/// Kopie in den eigenen <c>using</c>.
		/// </summary>
		public GeschuetzterWert Passwort()
		{
			return GeschuetzterWert.AusText(_neu.Text);
		}

		/// <summary>Leert beide Felder.</summary>
		public void Leeren()
		{
			_neu.Clear();
			_wiederholung.Clear();
			_vorschlag.Text = string.Empty;
			_vorschlag.Visible = false;
		}

		/// <summary>
		/// Prüft Stärke und Wiederholung und meldet, woran es scheitert. Das Feld
		/// bleibt dabei gefüllt, damit der Satz noch einmal gelesen werden kann.
		/// </summary>
		public bool PruefenUndZeigen()
		{
			if (IstGueltig)
			{
				return true;
			}

			TextBox falsches;
			string meldung;
			if (_neu.TextLength == 0)
			{
				falsches = _neu;
				meldung = "Gib ein neues Hauptpasswort ein, mindestens 12 Zeichen.";
			}
			else
			{
				Staerke staerke;
				using (GeschuetzterWert passwort = GeschuetzterWert.AusText(_neu.Text))
				{
					staerke = StaerkePruefung.Bewerten(passwort).Stufe;
				}

				if (staerke == Staerke.Schwach)
				{
					falsches = _neu;
					meldung = "Das Hauptpasswort ist noch zu schwach. Nimm ein längeres oder klick auf „Passphrase vorschlagen“.";
				}
				else
				{
					falsches = _wiederholung;
					meldung = _wiederholung.TextLength == 0
						? "Tippe das Hauptpasswort zur Bestätigung noch einmal ein."
						: "Die Wiederholung stimmt noch nicht überein.";
				}
			}

			_staerke.Text = meldung;
			_staerke.ForeColor = Farbschema.Farbe(Color.Firebrick);
			falsches.Focus();
			return false;
		}

		public static string Bezeichnung(Staerke stufe)
		{
			return stufe switch
			{
				Staerke.Stark => "stark",
				Staerke.Mittel => "mittel",
				_ => "schwach",
			};
		}

		private void Vorschlagen()
		{
			using (GeschuetzterWert vorschlag = PassphraseGenerator.Erzeugen(6, '-'))
			{
				string text = vorschlag.AlsText();
				_vorschlag.Text = text;
				_vorschlag.Visible = true;
				_neu.Text = text;
			}

			_wiederholung.Clear();
			_wiederholung.Focus();
		}

		private void Bewerten()
		{
			IstGueltig = false;

			if (_neu.TextLength == 0)
			{
				_staerke.Text = string.Empty;
			}
			else
			{
				StaerkeErgebnis staerke;
				using (GeschuetzterWert passwort = GeschuetzterWert.AusText(_neu.Text))
				{
					staerke = StaerkePruefung.Bewerten(passwort);
				}

				bool gleich = _wiederholung.Text == _neu.Text;
				string meldung = "Stärke: " + Bezeichnung(staerke.Stufe) + ". " + staerke.Hinweis;
				if (staerke.Stufe != Staerke.Schwach && _wiederholung.TextLength > 0 && !gleich)
				{
					meldung += " Die Wiederholung stimmt noch nicht überein.";
				}

				_staerke.Text = meldung;

				Color farbe = staerke.Stufe == Staerke.Schwach ? Color.Firebrick
					: staerke.Stufe == Staerke.Mittel ? Color.DarkGoldenrod
					: Color.ForestGreen;
				_staerke.ForeColor = Farbschema.Farbe(farbe);

				IstGueltig = staerke.Stufe != Staerke.Schwach && gleich;
			}

			Geaendert?.Invoke(this, EventArgs.Empty);
		}
	}
}
