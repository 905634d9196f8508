/*
 * Dialog that asks for the master password again before the caller continues with the emergency
 * sheet, and saves nothing itself. Pruefen turns the typed text into key bytes, compares them with
 * the key passed in, wipes the bytes and closes with OK only on a match. The caller learns the
 * outcome only from DialogResult; no password is handed out.
 */
using System;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Sicherheit;

namespace WelraNo.App
{
	/// <summary>
	/// Hauptpasswort noch einmal eintippen, ohne den Tresor selbst zu speichern
	/// </summary>
	internal sealed class HauptpasswortBestaetigenDialog : Dialog
	{
		private readonly GeschuetzterWert _aktuellerSchluessel;
		private readonly System.Windows.Forms.Button _weiter;
		private readonly System.Windows.Forms.TextBox _passwort = Bau.Geheimfeld(360);
		private readonly System.Windows.Forms.Label _meldung = Bau.Meldung();

		/// <summary>
		/// anlass is the caller's text shown above the password field, explaining why the password
		/// is asked for.
		/// </summary>
		public HauptpasswortBestaetigenDialog(GeschuetzterWert aktuellerSchluessel, string anlass)
		{
			_aktuellerSchluessel = aktuellerSchluessel;
			Text = "Hauptpasswort bestätigen";
			Hilfeabschnitt = "notfall";

			FlowLayoutPanel inhalt = Bau.Spalte();
			System.Windows.Forms.Label hinweis = Bau.Text(anlass, 560);
			Hinweise.SetToolTip(hinweis, "Wer die 24 Wörter und die Notfalldatei hat, öffnet deinen Tresor.");
			inhalt.Controls.Add(hinweis);
			System.Windows.Forms.Label passwortText = Bau.Beschriftung("Hauptpasswort");
			inhalt.Controls.Add(passwortText);
			inhalt.Controls.Add(PasswortFeld.Zeile(_passwort, Hinweise));
			Hinweise.SetToolTip(_passwort, "Das Hauptpasswort, mit dem du den Tresor geöffnet hast.");
			Hinweise.SetToolTip(passwortText, Hinweise.GetToolTip(_passwort));
			Hinweise.SetToolTip(_meldung, "Warum es nicht weitergeht.");
			inhalt.Controls.Add(_meldung);

			_weiter = Bau.Hauptknopf("Weiter", delegate { Pruefen(); });
			System.Windows.Forms.Button abbrechen = Bau.Knopf("Abbrechen", delegate { Close(); });
			abbrechen.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			AcceptButton = _weiter;
			CancelButton = abbrechen;
			Hinweise.SetToolTip(_weiter, "Prüft das Hauptpasswort und macht dann mit dem Notfallblatt weiter.");
			Hinweise.SetToolTip(abbrechen, "Schließt das Fenster. Am Notfallblatt ändert sich nichts.");
			FlowLayoutPanel knoepfe = Bau.Zeile(_weiter, abbrechen);
			knoepfe.Margin = new System.Windows.Forms.Padding(0, 12, 0, 0);
			inhalt.Controls.Add(knoepfe);

			Controls.Add(inhalt);
		}

		protected override void OnLoad(System.EventArgs e)
		{
			base.OnLoad(e);
			_meldung.Visible = _meldung.Text.Length > 0;
			_meldung.TextChanged += delegate { _meldung.Visible = _meldung.Text.Length > 0; };
		}
		protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
		{
			_passwort.Clear();
			base.OnFormClosed(e);
		}

		private void Pruefen()
		{
			// With no current key, or one that has been cleared, no comparison is possible, so the
			// dialog ends as cancelled.
			if (_aktuellerSchluessel == null || _aktuellerSchluessel.IstGeleert)
			{
				DialogResult = DialogResult.Cancel;
				Close();
				return;
			}

			if (_passwort.TextLength == 0)
			{
				_meldung.Text = "Gib dein Hauptpasswort ein.";
				_passwort.Focus();
				return;
			}

			bool passt;
			// The typed text is turned into key bytes and compared with the key of the open vault.
			using (GeschuetzterWert herkunft = GeschuetzterWert.AusText(_passwort.Text))
			{
				byte[] schluessel = ZusammengesetzterSchluessel.AusHauptpasswort(herkunft);
				using (GeschuetzterWert pruefung = GeschuetzterWert.AusBytes(schluessel))
				{
					passt = pruefung.GleichWie(_aktuellerSchluessel);
				}
				System.Array.Clear(schluessel, 0, schluessel.Length);
			}

			if (!passt)
			{
				_meldung.Text = "Das Hauptpasswort stimmt nicht.";
				// On a mismatch the text is selected so the next attempt overwrites it.
				_passwort.SelectAll();
				_passwort.Focus();
				return;
			}

			// The field is emptied before closing; OnFormClosed clears it again on the cancel
			// path.
			_passwort.Clear();
			DialogResult = DialogResult.OK;
		}
	}
}
