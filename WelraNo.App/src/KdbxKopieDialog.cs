/*
 * Dialog that writes an encrypted .kdbx copy of the open vault to a file chosen by the user or
 * preset by the caller. Speichern validates the new-password fields only when the checkbox is
 * ticked. It then picks the target and refuses the vault file and its .bak sibling. Next it passes
 * either key bytes derived from the new password or the plain bytes of the current key to
 * TresorDatei.KopieSpeichern. The key bytes are wiped in every case, failures are logged and shown
 * in the dialog, and Datei is set only after a successful write.
 */
using System;
using System.Windows.Forms;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
	/// <summary>
	/// Kopie als *.kdbx speichern. Ohne Schalter öffnet sich die Kopie mit demselben Hauptpasswort wie der Tresor;
	/// mit Schalter bekommt nur die Kopie ein anderes Hauptpasswort, der Tresor bleibt unangetastet
	/// </summary>
	internal sealed class KdbxKopieDialog : Dialog
	{
		private readonly Tresor _tresor;
		private readonly GeschuetzterWert _aktuellerSchluessel;
		private readonly HauptpasswortFelder _neu;
		/// <summary>
		/// Ticking the box shows the new-password fields; unticked, they are hidden and ignored
		/// when saving.
		/// </summary>
		private readonly CheckBox _anderes = new CheckBox
		{
			AutoSize = true,
			Text = "Neues Hauptpasswort für die Kopie"
		};
		private readonly Label _meldung = Bau.Meldung();

		public KdbxKopieDialog(Tresor tresor, GeschuetzterWert aktuellerSchluessel)
		{
			_tresor = tresor;
			_aktuellerSchluessel = aktuellerSchluessel;
			Text = "Kopie speichern unter";
			Hilfeabschnitt = "export";
			_neu = new HauptpasswortFelder(Hinweise);

			FlowLayoutPanel inhalt = Bau.Spalte();
			System.Windows.Forms.Label hinweis = Bau.Text("Die Kopie ist wie dein Tresor verschlüsselt und lässt sich auch in KeePassXC öffnen. Dein Tresor selbst bleibt, wie er ist.", 560);
			Hinweise.SetToolTip(hinweis, "Praktisch als Sicherung auf einem USB-Stick oder zum Mitnehmen.\nLege sie nicht in einen Ordner, der mit einem Online-Dienst abgeglichen wird, wenn du das nicht willst.");
			inhalt.Controls.Add(hinweis);
			inhalt.Controls.Add(_anderes);
			_neu.Visible = false;
			inhalt.Controls.Add(_neu);
			Hinweise.SetToolTip(_anderes, "Ohne Haken öffnet die Kopie dasselbe Hauptpasswort wie dein Tresor.\nMit Haken bekommt nur die Kopie ein neues Hauptpasswort.");
			_anderes.CheckedChanged += delegate { _neu.Visible = _anderes.Checked; };
			Hinweise.SetToolTip(_meldung, "Warum das Speichern nicht geklappt hat.");
			inhalt.Controls.Add(_meldung);

			Button speichern = Bau.Hauptknopf("Speichern unter …", delegate { Speichern(); });
			Button abbrechen = Bau.Knopf("Abbrechen", delegate { Close(); });
			abbrechen.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			AcceptButton = speichern;
			CancelButton = abbrechen;
			FlowLayoutPanel knoepfe = Bau.Zeile(speichern, abbrechen);
			knoepfe.Margin = new Padding(0, 12, 0, 0);
			inhalt.Controls.Add(knoepfe);

			Controls.Add(inhalt);
			Hinweise.SetToolTip(speichern, "Fragt nach dem Speicherort und schreibt dann die verschlüsselte Kopie.");
			Hinweise.SetToolTip(abbrechen, "Schließt das Fenster. Es wird nichts geschrieben.");
		}

		/// <summary>
		/// Dateiname, wenn geschrieben wurde, sonst null
		/// </summary>
		public string Datei { get; private set; }
		/// <summary>
		/// When set, this path is used directly and the save dialog is not shown.
		/// </summary>
		internal string ZielVorgabe { get; set; }
		/// <summary>
		/// Path of the open vault, used only to stop the copy from overwriting it or its backup.
		/// </summary>
		internal string Tresorpfad { get; set; }

		internal bool NeuesPasswortWaehlen
		{
			get { return _anderes.Checked; }
			set { _anderes.Checked = value; }
		}

		protected override void OnLoad(System.EventArgs e)
		{
			base.OnLoad(e);
			_meldung.Visible = _meldung.Text.Length > 0;
			_meldung.TextChanged += delegate { _meldung.Visible = _meldung.Text.Length > 0; };
		}
		protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
		{
			_neu.Leeren();
			base.OnFormClosed(e);
		}

		private void Speichern()
		{
			if (_aktuellerSchluessel == null || _aktuellerSchluessel.IstGeleert)
			{
				DialogResult = DialogResult.Cancel;
				Close();
				return;
			}

			_meldung.Text = string.Empty;
			if (_anderes.Checked && !_neu.PruefenUndZeigen())
			{
				return;
			}

			string datei = ZielVorgabe ?? Waehlen();
			if (datei == null)
			{
				return;
			}
			// For a vault at Daten.kdbx, both Daten.kdbx and Daten.kdbx.bak are refused as targets
			// and the dialog stays open.
			if (TresorDatei.GleicheDatei(datei, Tresorpfad) || TresorDatei.GleicheDatei(datei, Tresorpfad == null ? null : Tresorpfad + ".bak"))
			{
				_meldung.Text = "Das ist der geöffnete Tresor selbst. Wähle einen anderen Ort oder Namen für die Kopie.";
				return;
			}

			byte[] schluessel = null;
			try
			{
				if (_anderes.Checked)
				{
					using (GeschuetzterWert neu = _neu.Passwort())
					{
						schluessel = ZusammengesetzterSchluessel.AusHauptpasswort(neu);
					}
				}
				else
				{
					// Without a new password the copy is encrypted with the same key bytes as the
					// vault, so the vault's password opens it.
					schluessel = _aktuellerSchluessel.KlarBytes();
				}
				TresorDatei.KopieSpeichern(datei, _tresor, schluessel);
			}
			catch (Exception e)
			{
				Protokoll.Fehler("KDBX-Kopie speichern", e);
				// The exception text is shown to the user and the method returns before Datei is
				// set, so the dialog stays open for another try.
				_meldung.Text = "Die Kopie konnte nicht gespeichert werden: " + e.Message;
				return;
			}
			finally
			{
				// Runs after success and failure alike, so the plain key bytes are zeroed whether
				// or not the write worked; schluessel stays null if obtaining them failed.
				if (schluessel != null)
				{
					System.Array.Clear(schluessel, 0, schluessel.Length);
				}
			}

			// Nur der Vorgang, weder Name noch Ziel noch Hauptpasswort
			Protokoll.Ereignis("KDBX-Kopie geschrieben" + (_anderes.Checked ? " (neues Hauptpasswort)" : string.Empty));
			_neu.Leeren();
			Datei = datei;
			DialogResult = DialogResult.OK;
		}

		private string Waehlen()
		{
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				dialog.Filter = "KeePass-Tresor (*.kdbx)|*.kdbx";
				dialog.Title = "Kopie speichern unter";
				dialog.FileName = "Tresor-Kopie.kdbx";
				dialog.OverwritePrompt = true;
				// Returns null when the user cancels, which makes Speichern stop without a
				// message; overwriting an existing file is confirmed in the system dialog.
				return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
			}
		}
	}
}
