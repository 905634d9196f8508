/*
 * Lets the user switch the account's second factor on or off. SchluesselHolen derives the login
 * key from the master password through KontoDialog.AnmeldeschluesselHolen. EinrichtenKlick gets a
 * secret from the server, shows it as a QR image and as grouped text, and sets the mode to
 * Einrichten. AusschaltenKlick only sets the mode to Ausschalten. BestaetigenKlick then sends the
 * code and the key to the server, records the new state in KontoSpeicher and closes with OK.
 * _modus, _schluessel and _beschaeftigt carry state between these handlers, and Weg is checked
 * after every await because the window may have closed meanwhile.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraNo.Abgleich;
using PribeNex;

namespace WelraNo.App
{
	/// <summary>
	/// Schaltet den zweiten Faktor am Konto ein und aus.
	/// </summary>
	/// <remarks>
	/// Der Server verlangt für das Einschalten und Ausschalten einen aktuellen Code aus der
	/// Authenticator-App des Nutzers. Darum fragt dieser Dialog das Hauptpasswort ab, um den
	/// Anmeldeschlüssel auf diesem PC herzuleiten; beides bleibt im Speicher des Programms und
	/// wird mit dem Ende des Dialogs geleert.
	/// </remarks>
	internal sealed class ZweiterFaktorDialog : Dialog
	{
		/// <summary>
		/// Worauf der nächste Klick auf <b>Bestätigen</b> zielt.
		/// </summary>
		private enum Modus
		{
			/// <summary>Noch nichts gewählt.</summary>
			Keiner,
			/// <summary>Das Geheimnis ist erzeugt; Bestätigen schaltet den zweiten Faktor ein.</summary>
			Einrichten,
			/// <summary>Bestätigen schaltet den zweiten Faktor aus.</summary>
			Ausschalten,
		}

		/// <summary>
		/// Used for the key derivation and for every server call; the dialog never changes them.
		/// </summary>
		private readonly ServerVerbindung _verbindung;
		private readonly string _email;

		private readonly TextBox _passwort = Bau.Geheimfeld();
		private readonly TextBox _code = Bau.Feld(160);

		private readonly Button _einrichten;
		private readonly Button _ausschalten;
		private readonly Button _bestaetigen;

		private readonly FlowLayoutPanel _codeBereich;
		private readonly FlowLayoutPanel _qrBereich;
		private readonly PictureBox _qr = new PictureBox
		{
			SizeMode = PictureBoxSizeMode.AutoSize,
			Margin = new Padding(0, 4, 0, 4)
		};
		private readonly Label _geheimnis = new Label
		{
			AutoSize = true,
			Font = new Font(FontFamily.GenericMonospace, 11F, FontStyle.Bold),
			Margin = new Padding(0, 0, 0, 4)
		};
		private readonly Label _meldung = Bau.Meldung();

		/// <summary>
		/// Picks which server call Bestätigen makes. It stays Keiner until a setup succeeds or
		/// Ausschalten is clicked, and BestaetigenKlick does nothing while it is Keiner.
		/// </summary>
		private Modus _modus = Modus.Keiner;
		/// <summary>
		/// The derived login key. Only SchluesselHolen sets it, and Leeren zeroes the bytes and
		/// sets it back to null, so null means no key is held.
		/// </summary>
		private byte[] _schluessel;

		/// <summary>
		/// Sperrt die Knöpfe gegen Doppelklicks, solange ein Serveraufruf läuft.
		/// </summary>
		private bool _beschaeftigt;

		/// <summary>
		/// Ob der Code-Bereich schon gezeigt wurde.
		/// </summary>
		private bool _codeGezeigt;

		public ZweiterFaktorDialog(ServerVerbindung verbindung, string email)
		{
			_verbindung = verbindung;
			_email = email;

			Text = "Zweiter Faktor";
			Hilfeabschnitt = "konto";

			var spalte = Bau.Spalte();
			var erklaerung = Bau.Text("Mit dem zweiten Faktor braucht die Anmeldung am Server zusätzlich einen Code aus einer Authenticator-App. Dafür fragen wir dein Hauptpasswort ab; es verlässt diesen PC nie.", 560);
			Hinweise.SetToolTip(erklaerung,
				"Der Server prüft den Code bei jeder Anmeldung und beim Ändern des Hauptpassworts.");
			spalte.Controls.Add(erklaerung);

			var beschriftung = Bau.Beschriftung("Hauptpasswort");
			Hinweise.SetToolTip(beschriftung, "Das Hauptpasswort deines Tresors, nicht ein Serverpasswort.");
			spalte.Controls.Add(beschriftung);
			spalte.Controls.Add(PasswortFeld.Zeile(_passwort, Hinweise));
			Hinweise.SetToolTip(_passwort, "Dein Hauptpasswort. Daraus bildet das Programm auf diesem PC den Anmeldeschlüssel für den Server; das Passwort selbst wird nicht gesendet.");

			// The async lambdas only await the internal handlers, which tests can also call
			// directly.
			_einrichten = Bau.Hauptknopf("Einschalten",
				async (s, e) => await EinrichtenKlick());
			_ausschalten = Bau.Knopf("Ausschalten …", (s, e) => AusschaltenKlick());
			Hinweise.SetToolTip(_einrichten, "Erzeugt ein Geheimnis mit QR-Code für die Authenticator-App.\nIst der zweite Faktor schon an, lehnt der Server das ab: Schalte ihn dann zuerst aus.");
			Hinweise.SetToolTip(_ausschalten, "Schaltet den zweiten Faktor aus. Dafür brauchst du das Hauptpasswort und einen aktuellen Code.");
			var oben = Bau.Zeile(_einrichten, _ausschalten);
			oben.Margin = new Padding(0, 12, 0, 0);
			spalte.Controls.Add(oben);

			_qrBereich = Bau.Spalte();
			_qrBereich.Padding = new Padding(0);
			_qrBereich.Visible = false;
			var qrErklaerung = Bau.Text("Scanne den QR-Code mit einer Authenticator-App. Geht das nicht, tippe das Geheimnis dort ein.", 560);
			Hinweise.SetToolTip(qrErklaerung, "Die App zeigt danach alle 30 Sekunden einen neuen Code.");
			_qrBereich.Controls.Add(qrErklaerung);
			_qrBereich.Controls.Add(_qr);
			_qrBereich.Controls.Add(_geheimnis);
			Hinweise.SetToolTip(_qr, "Mit Google Authenticator oder einer anderen Authenticator-App einscannen");
			Hinweise.SetToolTip(_geheimnis, "Das Geheimnis in Vierergruppen, zum Abtippen in der Authenticator-App.");
			spalte.Controls.Add(_qrBereich);

			_bestaetigen = Bau.Hauptknopf("Bestätigen",
				async (s, e) => await BestaetigenKlick());
			Hinweise.SetToolTip(_code, "Der aktuelle sechsstellige Code aus der Authenticator-App.");
			var codeBeschriftung = Bau.Beschriftung("Code aus der Authenticator-App");
			Hinweise.SetToolTip(codeBeschriftung, Hinweise.GetToolTip(_code));
			Hinweise.SetToolTip(_bestaetigen, "Prüft den Code beim Server und schließt das Einschalten oder Ausschalten ab.");
			_codeBereich = Bau.Spalte();
			_codeBereich.Padding = new Padding(0);
			_codeBereich.Visible = false;
			_codeBereich.Controls.Add(codeBeschriftung);
			_codeBereich.Controls.Add(Bau.Zeile(_code, _bestaetigen));
			spalte.Controls.Add(_codeBereich);

			spalte.Controls.Add(_meldung);
			Hinweise.SetToolTip(_meldung, "Was beim letzten Schritt passiert ist.");
			_meldung.Visible = false;
			// Visibility follows the text, so assigning string.Empty is how the handlers hide the
			// status line.
			_meldung.TextChanged += (s, e) => _meldung.Visible = _meldung.Text.Length > 0;

			// No click handler is needed: the Cancel DialogResult alone closes the form.
			var schliessen = Bau.Knopf("Schließen", null);
			schliessen.DialogResult = DialogResult.Cancel;
			Hinweise.SetToolTip(schliessen, "Schließt das Fenster.");
			var unten = Bau.Zeile(schliessen);
			unten.Margin = new Padding(0, 12, 0, 0);
			spalte.Controls.Add(unten);

			// At the start, Enter triggers Einschalten.
			HauptSetzen(_einrichten);
			CancelButton = schliessen;
			Controls.Add(spalte);
		}

		/// <summary>
		/// Schlüssel des Fensters. Ist er geleert, schließt sich der Dialog nach dem nächsten
		/// Serveraufruf.
		/// </summary>
		internal Sicherheit.GeschuetzterWert Fensterschluessel { get; set; }

		/// <summary>Meldung in der Statuszeile (Test-Handgriff).</summary>
		internal string MeldungText => _meldung.Text;

		/// <summary>Ob der Code-Bereich sichtbar ist oder schon sichtbar war (Test-Handgriff).</summary>
		internal bool CodefeldSichtbar => _codeBereich.Visible || _codeGezeigt;

		/// <summary>Ob der QR-Bereich sichtbar ist und ein Bild zeigt (Test-Handgriff).</summary>
		internal bool QrSichtbar => _qrBereich.Visible && _qr.Image != null;

		// Test-Handgriffe.
		internal string Hauptpasswort
		{
			get => _passwort.Text;
			set => _passwort.Text = value;
		}

		internal string Code
		{
			get => _code.Text;
			set => _code.Text = value;
		}

		private void HauptSetzen(Button haupt)
		{
			// Exactly one of the three buttons gets the Haupt style and becomes AcceptButton, so
			// Enter always triggers the step the dialog currently expects.
			foreach (Button knopf in new[] { _einrichten, _ausschalten, _bestaetigen })
			{
				Bau.Art(knopf, ReferenceEquals(knopf, haupt) ? Knopfart.Haupt : Knopfart.Normal);
			}
			AcceptButton = haupt;
		}

		/// <summary>Prüft nach einem Serveraufruf, ob das Fenster noch lebt.</summary>
		private bool Weg()
		{
			// After a disposal no control may be touched, so callers stop at once when this
			// returns true.
			if (IsDisposed)
			{
				return true;
			}
			// A set but cleared Fensterschluessel closes the dialog as Cancel. A null
			// Fensterschluessel never closes it here.
			if (Fensterschluessel != null && Fensterschluessel.IstGeleert)
			{
				DialogResult = DialogResult.Cancel;
				Close();
				return true;
			}
			return false;
		}

		private void Sperren(bool an)
		{
			_beschaeftigt = an;
			// The controls are disabled for the user. The _beschaeftigt flag also guards the
			// handlers when they are invoked directly.
			_einrichten.Enabled = _ausschalten.Enabled = _bestaetigen.Enabled = !an;
			_passwort.Enabled = _code.Enabled = !an;
		}

		private void Fehler(ServerFehler f)
		{
			// The "offline" code gets a fixed text; any other error shows the exception's message.
			_meldung.Text = f.Code == "offline"
				? "Der Server ist nicht erreichbar. Stimmt die Adresse?"
				: f.Message;
		}

		/// <summary>
		/// Leitet aus dem Hauptpasswort den Anmeldeschlüssel ab. Ergebnis <c>true</c>, wenn der
		/// Schlüssel bereitliegt; bei <c>false</c> steht die Ursache in der Statuszeile.
		/// </summary>
		private async Task<bool> SchluesselHolen()
		{
			// An empty password makes no server call and leaves any held key untouched.
			if (_passwort.Text.Length == 0)
			{
				_meldung.Text = "Gib dein Hauptpasswort ein.";
				return false;
			}
			_meldung.Text = "Verbinde mit dem Server …";
			byte[] schluessel;
			try
			{
				schluessel = await KontoDialog.AnmeldeschluesselHolen(_verbindung, _email, _passwort.Text);
			}
			catch (ServerFehler e)
			{
				if (!Weg())
				{
					Fehler(e);
				}
				return false;
			}
			catch (ArgumentException)
			{
				if (!Weg())
				{
					_meldung.Text = "Der Server nennt unbrauchbare Werte für die Anmeldung.";
				}
				return false;
			}
			// If the window went away during the derivation, the fresh key is zeroed instead of
			// stored.
			if (Weg())
			{
				Array.Clear(schluessel, 0, schluessel.Length);
				return false;
			}
			// The previous key is zeroed before the new one is assigned, so at most one key stays
			// in memory.
			Leeren();
			_schluessel = schluessel;
			_meldung.Text = string.Empty;
			return true;
		}

		private void Leeren()
		{
			if (_schluessel != null)
			{
				Array.Clear(_schluessel, 0, _schluessel.Length);
				_schluessel = null;
			}
		}

		internal async Task EinrichtenKlick()
		{
			if (_beschaeftigt)
			{
				return;
			}
			Sperren(true);
			try
			{
				// SchluesselHolen has already written the reason; the finally block still unlocks
				// the controls.
				if (!await SchluesselHolen())
				{
					return;
				}
				TotpEinrichtung eingerichtet;
				try
				{
					eingerichtet = await _verbindung.TotpEinrichten(_schluessel);
				}
				catch (ServerFehler e) when (e.Status == 409 || e.Code == "totp_aktiv")
				{
					// Der Server meldet, dass der zweite Faktor schon an ist.
					if (Weg())
					{
						return;
					}
					// Status 409 or code "totp_aktiv" means the factor is already on. The local
					// account store records that, and the main button moves to Ausschalten.
					KontoSpeicher.Aktualisieren(d => { d.ZweiterFaktor = true; return true; });
					_meldung.Text = "Der zweite Faktor ist schon eingeschaltet. Zum Neueinrichten schalte ihn zuerst mit Ausschalten aus.";
					HauptSetzen(_ausschalten);
					return;
				}
				catch (ServerFehler e)
				{
					if (!Weg())
					{
						Fehler(e);
					}
					return;
				}
				if (Weg())
				{
					return;
				}

				// The mode switches only after a successful server reply and a passing Weg check.
				_modus = Modus.Einrichten;
				if (_qr.Image != null)
				{
					// The image is detached from the PictureBox before it is disposed, so the box
					// never shows a disposed image.
					var altes = _qr.Image;
					_qr.Image = null;
					altes.Dispose();
				}
				_qr.Image = QrCode.Bild(eingerichtet.Uri, 6, 4);
				// Text for manual entry in the app, for example "ABCD EFGH IJ".
				_geheimnis.Text = Gruppen(eingerichtet.Geheim);
				_qrBereich.Visible = true;
				// _codeGezeigt stays true even if the area is hidden later; CodefeldSichtbar
				// relies on it.
				_codeBereich.Visible = _codeGezeigt = true;
				_code.Clear();
				_meldung.Text = string.Empty;
				_bestaetigen.Text = "Bestätigen";
				HauptSetzen(_bestaetigen);
				_code.Focus();
			}
			finally
			{
				// The form may have closed during an await, and then its controls must not be
				// touched.
				if (!IsDisposed)
				{
					Sperren(false);
				}
			}
		}

		internal void AusschaltenKlick()
		{
			if (_beschaeftigt)
			{
				return;
			}
			// Any key from a setup is discarded. The Ausschalten path derives the key again from
			// the password when the user confirms.
			Leeren();
			_modus = Modus.Ausschalten;
			_qrBereich.Visible = false;
			_codeBereich.Visible = _codeGezeigt = true;
			_bestaetigen.Text = "Ausschalten";
			HauptSetzen(_bestaetigen);
			_meldung.Text = string.Empty;
			_code.Focus();
		}

		internal async Task BestaetigenKlick()
		{
			if (_beschaeftigt || _modus == Modus.Keiner)
			{
				return;
			}

			// Only an empty code is rejected here; its format is left to the server.
			var code = _code.Text.Trim();
			if (code.Length == 0)
			{
				_meldung.Text = "Gib den Code aus der Authenticator-App ein.";
				return;
			}

			Sperren(true);
			try
			{
				var ausschalten = _modus == Modus.Ausschalten;
				// Ausschalten always derives a fresh key, while Einrichten reuses the key stored
				// by EinrichtenKlick.
				if (ausschalten && !await SchluesselHolen())
				{
					return;
				}
				// Without a key no server call is made.
				if (_schluessel == null)
				{
					_meldung.Text = "Gib dein Hauptpasswort ein und richte den zweiten Faktor zuerst ein.";
					return;
				}

				_meldung.Text = "Verbinde mit dem Server …";
				// The mode is read once before the call and used again afterwards, when the new
				// state is written to the account store.
				var einschalten = _modus == Modus.Einrichten;
				try
				{
					if (einschalten)
					{
						await _verbindung.TotpEinschalten(_schluessel, code);
					}
					else
					{
						await _verbindung.TotpAusschalten(_schluessel, code);
					}
				}
				catch (ServerFehler e) when (e.Code == "totp_noetig")
				{
					// Mode and key are kept, so the user can enter the current code and confirm
					// again without repeating the setup.
					if (Weg())
					{
						return;
					}
					_codeGezeigt = _codeBereich.Visible = true;
					_code.Focus();
					_meldung.Text = "Der Server verlangt einen Code. Gib den aktuellen Code aus deiner Authenticator-App ein und bestätige noch einmal.";
					return;
				}
				catch (ServerFehler e)
				{
					if (!Weg())
					{
						Fehler(e);
					}
					return;
				}
				if (Weg())
				{
					return;
				}

				// After success the store records on or off, the key is zeroed, and the dialog
				// closes with OK.
				KontoSpeicher.Aktualisieren(d => { d.ZweiterFaktor = einschalten; return true; });
				Leeren();
				DialogResult = DialogResult.OK;
				Close();
			}
			finally
			{
				if (!IsDisposed)
				{
					Sperren(false);
				}
			}
		}

		/// <summary>
		/// Teilt das Base32-Geheimnis in Gruppen zu je vier Zeichen zum Abtippen.
		/// </summary>
		internal static string Gruppen(string geheim)
		{
			// Null or empty input gives an empty string.
			if (string.IsNullOrEmpty(geheim))
			{
				return string.Empty;
			}
			var zeile = new StringBuilder();
			// Math.Min shortens the last group: "ABCDEFGHIJ" becomes "ABCD EFGH IJ", and a length
			// of 8 gives "ABCD EFGH" with no trailing space.
			for (var a = 0; a < geheim.Length; a += 4)
			{
				if (a > 0)
				{
					zeile.Append(' ');
				}
				zeile.Append(geheim, a, Math.Min(4, geheim.Length - a));
			}
			return zeile.ToString();
		}

		/// <summary>
		/// Runs however the dialog was closed (OK, Cancel or through Weg), so the password, code,
		/// key and QR image are released on every path.
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			// Hauptpasswort, Code und Schlüssel werden beim Schließen geleert.
			_passwort.Clear();
			_code.Clear();
			Leeren();
			if (_qr.Image != null)
			{
				var bild = _qr.Image;
				_qr.Image = null;
				bild.Dispose();
			}
			base.OnFormClosed(e);
		}
	}
}
