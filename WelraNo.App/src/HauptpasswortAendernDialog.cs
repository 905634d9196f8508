/*
 * Dialog that checks the password of the open vault and collects a new one, without writing the
 * vault itself. Aendern turns the typed old password into key bytes and compares them with the key
 * passed in. Only on a match are both passwords handed out through the two properties and the
 * dialog closed with OK. Both input fields are cleared on every close, whether the change went
 * through or was cancelled.
 */
using System;
using System.Windows.Forms;
using WelraNo.Sicherheit;

namespace WelraNo.App
{
	/// <summary>
	/// Hauptpasswort ändern. Nur für den Tresor, der gerade offen ist
	/// </summary>
	internal sealed class HauptpasswortAendernDialog : Dialog
	{
		/// <summary>
		/// Key of the open vault, compared against the key derived from the typed old password; the
		/// dialog never changes or disposes it.
		/// </summary>
		private readonly GeschuetzterWert _aktuellerSchluessel;
		private readonly HauptpasswortFelder _neu;
		private readonly System.Windows.Forms.Button _aendern;
		private readonly System.Windows.Forms.TextBox _bisher = Bau.Geheimfeld(360);
		private readonly System.Windows.Forms.Label _meldung = Bau.Meldung();

		public HauptpasswortAendernDialog(GeschuetzterWert aktuellerSchluessel)
		{
			_aktuellerSchluessel = aktuellerSchluessel;
			Text = "Hauptpasswort ändern";
			Hilfeabschnitt = "hauptpasswort";
			_neu = new HauptpasswortFelder(Hinweise);

			FlowLayoutPanel inhalt = Bau.Spalte();

			System.Windows.Forms.Label hinweis = Bau.Text("Das bisherige Hauptpasswort öffnet danach weder den Tresor noch dessen Sicherung. Dein Notfallblatt bleibt gültig.", 560);
			Hinweise.SetToolTip(hinweis, "Das neue Hauptpasswort gilt sofort, auch in KeePassXC und anderen Programmen, die den Tresor öffnen.");
			inhalt.Controls.Add(hinweis);
			System.Windows.Forms.Label bisherText = Bau.Beschriftung("Bisheriges Hauptpasswort");
			inhalt.Controls.Add(bisherText);
			inhalt.Controls.Add(PasswortFeld.Zeile(_bisher, Hinweise));
			inhalt.Controls.Add(_neu);
			Hinweise.SetToolTip(_meldung, "Warum das Ändern nicht geklappt hat.");
			inhalt.Controls.Add(_meldung);

			_aendern = Bau.Hauptknopf("Ändern", delegate { Aendern(); });
			System.Windows.Forms.Button abbrechen = Bau.Knopf("Abbrechen", delegate { Close(); });
			// Together with CancelButton this makes Escape and the button close the dialog with
			// Cancel.
			abbrechen.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			AcceptButton = _aendern;
			CancelButton = abbrechen;
			FlowLayoutPanel knoepfe = Bau.Zeile(_aendern, abbrechen);
			knoepfe.Margin = new System.Windows.Forms.Padding(0, 12, 0, 0);
			inhalt.Controls.Add(knoepfe);

			Controls.Add(inhalt);
			Hinweise.SetToolTip(_bisher, "Zur Sicherheit noch einmal das Hauptpasswort, mit dem du den Tresor gerade geöffnet hast.");
			Hinweise.SetToolTip(bisherText, Hinweise.GetToolTip(_bisher));
			Hinweise.SetToolTip(_aendern, "Speichert den Tresor mit dem neuen Hauptpasswort. Das bisherige gilt danach nicht mehr.");
			Hinweise.SetToolTip(abbrechen, "Schließt das Fenster. Das bisherige Hauptpasswort bleibt gültig.");
		}

		/// <summary>
		/// Both values are created only after a successful check and stay null otherwise; the
		/// dialog does not dispose them, so the caller owns them.
		/// </summary>
		public GeschuetzterWert NeuesPasswort { get; private set; }
		public GeschuetzterWert BisherigesPasswort { get; private set; }

		protected override void OnLoad(System.EventArgs e)
		{
			base.OnLoad(e);
			_meldung.Visible = _meldung.Text.Length > 0;
			// The message label is shown only while it holds text, so an empty label leaves no gap
			// in the column.
			_meldung.TextChanged += delegate { _meldung.Visible = _meldung.Text.Length > 0; };
		}
		protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
		{
			_bisher.Clear();
			_neu.Leeren();
			base.OnFormClosed(e);
		}

		private void Aendern()
		{
			// Without a usable current key nothing can be checked, so the dialog closes as
			// cancelled without a message.
			if (_aktuellerSchluessel == null || _aktuellerSchluessel.IstGeleert)
			{
				DialogResult = DialogResult.Cancel;
				Close();
				return;
			}

			if (_bisher.TextLength == 0)
			{
				_meldung.Text = "Gib zuerst dein bisheriges Hauptpasswort ein.";
				_bisher.Focus();
				return;
			}

			// The previous message is cleared before the new-password fields are validated; if
			// they fail, the method stops and the dialog stays open.
			_meldung.Text = string.Empty;
			if (!_neu.PruefenUndZeigen())
			{
				return;
			}

			bool passt;
			using (GeschuetzterWert bisher = GeschuetzterWert.AusText(_bisher.Text))
			{
				byte[] schluessel = ZusammengesetzterSchluessel.AusHauptpasswort(bisher);
				using (GeschuetzterWert pruefung = GeschuetzterWert.AusBytes(schluessel))
				{
					passt = pruefung.GleichWie(_aktuellerSchluessel);
				}
				// The plain key bytes are overwritten with zeros right after the comparison.
				System.Array.Clear(schluessel, 0, schluessel.Length);
			}

			if (!passt)
			{
				_meldung.Text = "Das bisherige Hauptpasswort stimmt nicht.";
				_bisher.SelectAll();
				_bisher.Focus();
				return;
			}

			BisherigesPasswort = GeschuetzterWert.AusText(_bisher.Text);
			NeuesPasswort = _neu.Passwort();
			_bisher.Clear();
			_neu.Leeren();
			// Setting DialogResult on a modal dialog closes it, which then runs the clearing in
			// OnFormClosed.
			DialogResult = DialogResult.OK;
		}
	}
}
