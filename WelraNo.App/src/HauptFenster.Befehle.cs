/*
 * These are the main window's menu commands: the trash, favourites and duplicates, copying fields
 * to the clipboard, opening websites, import and export, the emergency sheet, and recording a
 * pending account key change. The handlers that save capture _tresor in a local first, change it,
 * await Speichern, and then touch the UI only if the window is not disposed and _tresor is still
 * that captured vault, because it can be locked or replaced during the await. The export-style
 * actions ask for the master password through HauptpasswortBestaetigen before any dialog opens.
 * Arrays holding emergency words or key bytes are cleared in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Abgleich;
using WelraNo.Import;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
	internal sealed partial class HauptFenster : Form
	{
		/// <summary>
		/// Drops every recently deleted entry that Gleich matches with one of the given entries. If
		/// deleted A and B were pending and A is restored, B keeps the undo button visible; once B
		/// is also restored the list is empty and the button is hidden.
		/// </summary>
		private void RueckgaengigOhne(IReadOnlyList<Eintrag> eintraege)
		{
			_letztGeloeschte.RemoveAll(g => eintraege.Any(e => Gleich(e, g)));
			if (_letztGeloeschte.Count == 0)
			{
				RueckgaengigVerbergen();
			}
		}

		private void RueckgaengigVerbergen()
		{
			// Assigns a new empty list instead of clearing the old one.
			_letztGeloeschte = new List<Eintrag>();
			_rueckgaengig.Visible = false;
		}

		private async void Wiederherstellen()
		{
			Tresor t = _tresor;
			List<Eintrag> eintraege = Gewaehlte;
			// Restoring is only allowed from the trash view and with at least one selected entry.
			if (t == null || eintraege.Count == 0 || _ansicht != Ansicht.Papierkorb)
			{
				return;
			}
			foreach (Eintrag eintrag in eintraege)
			{
				t.Wiederherstellen(eintrag);
			}
			// Restored entries must leave the undo list, so undo no longer offers them.
			RueckgaengigOhne(eintraege);
			await Speichern();
			// After the await the window may be closed or another vault open; the check compares
			// against the vault captured before saving.
			if (IsDisposed || _tresor != t)
			{
				return;
			}
			ListeFuellen();
			_status.Text = Benennung(eintraege) + " wiederhergestellt.";
		}

		private async void PapierkorbLeeren()
		{
			Tresor t = _tresor;
			if (t == null)
			{
				return;
			}
			int anzahl = t.AnzahlPapierkorb();
			if (anzahl == 0)
			{
				return;
			}
			// The count sets the wording: 1 gives "Ein Eintrag wird", 3 gives "3 Einträge werden".
			string frage = "Papierkorb leeren? "
				+ (anzahl == 1 ? "Ein Eintrag wird" : anzahl + " Einträge werden")
				+ " endgültig gelöscht. Das lässt sich nicht rückgängig machen.";
			if (Rueckfrage(this, frage, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
			{
				return;
			}
			// While the modal question was open the vault could have been locked or swapped, so it
			// is checked again before the permanent delete.
			if (_tresor != t)
			{
				return;
			}
			t.PapierkorbLeeren();
			// After emptying, nothing left in the undo list can be restored, so the undo option is
			// dropped.
			RueckgaengigVerbergen();
			await Speichern();
			if (IsDisposed || _tresor != t)
			{
				return;
			}
			ListeFuellen();
			_status.Text = "Papierkorb geleert.";
		}

		private async void FavoritUmschalten()
		{
			Tresor t = _tresor;
			Eintrag e = Gewaehlt;
			if (t == null || e == null)
			{
				return;
			}
			// The flag is flipped in memory first and then persisted by Speichern.
			e.Favorit = !e.Favorit;
			await Speichern();
			if (IsDisposed || _tresor != t)
			{
				return;
			}
			ListeFuellen();
			// Refilling the list loses the selection, so the same entry is selected again.
			Waehle(e);
		}

		private async void Duplizieren()
		{
			Tresor t = _tresor;
			Eintrag vorlage = Gewaehlt;
			if (t == null || vorlage == null)
			{
				return;
			}
			// The copy comes back from the vault so it can be selected and named in the status
			// line after saving.
			Eintrag kopie = t.Duplizieren(vorlage);
			await Speichern();
			if (IsDisposed || _tresor != t)
			{
				return;
			}
			// The search box is cleared before the list is refilled and the new copy is selected.
			_suche.Clear();
			ListeFuellen();
			Waehle(kopie);
			_status.Text = "„" + kopie.Titel + "“ angelegt.";
		}

		private void BenutzerKopieren()
		{
			Eintrag e = Gewaehlt;
			if (e != null)
			{
				FeldKopieren(e, "UserName", "Benutzer");
			}
		}

		private void PasswortKopieren()
		{
			Eintrag e = Gewaehlt;
			if (e != null)
			{
				FeldKopieren(e, "Password", "Passwort");
			}
		}

		/// <summary>
		/// Protected fields are read as a GeschuetzterWert directly, and plain fields are wrapped
		/// with AusText, so both paths reach the clipboard the same way. The using block disposes
		/// the value whether the copy succeeds, finds it empty, or fails.
		/// </summary>
		private void FeldKopieren(Eintrag e, string schluessel, string anzeigename)
		{
			if (!Offen)
			{
				return;
			}
			using (GeschuetzterWert wert = e.IstGeschuetzt(schluessel)
				? e.LiesGeschuetzt(schluessel)
				: GeschuetzterWert.AusText(e.LiesFeld(schluessel)))
			{
				if (wert.IstLeer)
				{
					_status.Text = anzeigename + " ist leer, nichts kopiert.";
					return;
				}
				try
				{
					// ExternalException is what the Windows clipboard raises when another process
					// holds it open; the user gets a retry hint and the error is logged.
					_zwischenablage.Kopieren(wert);
				}
				catch (ExternalException ex)
				{
					_status.Text = "Die Zwischenablage ist gerade von einem anderen Programm belegt. Versuch es gleich noch einmal.";
					Protokoll.Fehler("Feld kopieren", ex);
					return;
				}
			}
			// The entry is marked as used only after a successful copy; an empty field or a busy
			// clipboard returns earlier.
			e.Verwendet();
			_nutzungOffen = true;
			// The shown delay comes from HaltezeitAus applied to the configured seconds, not from
			// the raw setting.
			_status.Text = anzeigename + " kopiert. Die Zwischenablage wird in "
				+ Zwischenablage.HaltezeitAus(Oberflaeche.Einstellungen.ZwischenablageSekunden).TotalSeconds
				+ " Sekunden geleert.";
			Protokoll.Ereignis("Feld kopiert");
		}

		private void FelderEinsetzen(ToolStripMenuItem menue)
		{
			menue.DropDownItems.Clear();
			Eintrag e = Gewaehlt;
			if (e == null)
			{
				return;
			}
			// Maps each field key of the entry's kind to its display name; keys not in the map are
			// shown as the raw key.
			Dictionary<string, string> namen = EintragsFelder.Fuer(e.Art).ToDictionary(f => f.Schluessel, f => f.Anzeigename);
			foreach (string schluessel in e.FeldSchluessel)
			{
				// These two keys never get a copy item in the menu.
				if (schluessel == "MPM_Browser" || schluessel == "otp")
				{
					continue;
				}
				// Each menu item's lambda captures its own key and display name, so every item
				// copies its own field.
				string k = schluessel;
				string anzeige = namen.ContainsKey(k) ? namen[k] : k;
				menue.DropDownItems.Add(Punkt(anzeige, () => FeldKopieren(e, k, anzeige),
					"Kopiert " + anzeige + ". Die Zwischenablage wird nach der eingestellten Zeit geleert."));
			}
		}

		private void WebseiteOeffnen()
		{
			// Null means "use the browser stored for this entry", because of the ?? in
			// WebseiteOeffnenMit.
			WebseiteOeffnenMit(null);
		}

		private void BrowserMenueFuellen(ToolStripMenuItem menue)
		{
			menue.DropDownItems.Clear();
			// string.Empty, unlike null, skips the per-entry choice in WebseiteOeffnenMit and is
			// passed on as the identifier for the Windows default.
			ToolStripMenuItem standard = Punkt("Windows-Standard", () => WebseiteOeffnenMit(string.Empty),
				"Öffnet die Webseite im Browser, den Windows dafür eingestellt hat.");
			menue.DropDownItems.Add(standard);
			foreach (InstallierterBrowser browser in Browserwahl.Installierte())
			{
				string kennung = browser.Kennung;
				menue.DropDownItems.Add(Punkt(browser.Name, () => WebseiteOeffnenMit(kennung),
					"Öffnet die Webseite einmalig in " + browser.Name + ". Gespeichert wird nichts."));
			}
		}

		private void WebseiteOeffnenMit(string einmalig)
		{
			Eintrag e = Gewaehlt;
			if (e == null)
			{
				return;
			}
			string adresse = e.Webseite.Trim();
			if (adresse.Length == 0)
			{
				_status.Text = "In diesem Eintrag ist keine Webseite eingetragen.";
				return;
			}
			if (!adresse.Contains("://"))
			{
				adresse = "https://" + adresse;
			}
			Uri ziel;
			// Only absolute http and https URIs pass; an address with any other scheme, such as
			// mailto, is refused with a status message.
			if (!Uri.TryCreate(adresse, UriKind.Absolute, out ziel)
				|| (ziel.Scheme != Uri.UriSchemeHttp && ziel.Scheme != Uri.UriSchemeHttps))
			{
				_status.Text = "Die Webseite ist keine http- oder https-Adresse und wird nicht geöffnet.";
				return;
			}
			e.Verwendet();
			_nutzungOffen = true;
			// A non-null return is a hint for the user and goes to the status line; null leaves
			// the status unchanged.
			string hinweis = Webstart.Oeffnen(this, einmalig ?? Webstart.KennungFuer(e), ziel.AbsoluteUri);
			if (hinweis != null)
			{
				_status.Text = hinweis;
			}
		}

		private void Oeffnen(string ziel)
		{
			Oberflaeche.OeffnenMitHinweis(this, ziel, "Die Webseite");
		}

		private void NortonImport()
		{
			ImportStarten(default(ImportFormat));
		}

		private async void ImportStarten(ImportFormat format)
		{
			Tresor t = _tresor;
			if (t == null)
			{
				return;
			}
			string datei;
			ImportErgebnis ergebnis;
			ImportFormat erkannt;
			// The file, the result and the detected format are read before the dialog is disposed,
			// and the import is finished only after the dialog has closed.
			using (NortonImportDialog dialog = new NortonImportDialog(t, format))
			{
				if (dialog.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}
				datei = dialog.ImportierteDatei;
				ergebnis = dialog.Ergebnis;
				erkannt = dialog.ErkanntesFormat;
			}
			await ImportAbschliessen(t, datei, ergebnis, erkannt);
		}

		internal void CsvExportieren()
		{
			Tresor t = _tresor;
			if (t == null)
			{
				return;
			}
			// The master password is checked before the export dialog opens, because the CSV holds
			// every password in plain text.
			if (!HauptpasswortBestaetigen("Die CSV-Datei enthält alle Passwörter im Klartext. Bestätige deshalb vorher, dass du es bist."))
			{
				return;
			}
			using (CsvExportDialog dialog = new CsvExportDialog(t) { Tresorpfad = _pfad })
			{
				if (dialog.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}
				_status.Text = "CSV-Datei gespeichert: " + dialog.Datei;
			}
		}

		internal void KdbxKopieSpeichern()
		{
			Tresor t = _tresor;
			if (t == null)
			{
				return;
			}
			if (!HauptpasswortBestaetigen("Die Kopie enthält alle deine Einträge. Bestätige deshalb vorher, dass du es bist."))
			{
				return;
			}
			// The current key is handed to the dialog so the copy can be written with it.
			using (KdbxKopieDialog dialog = new KdbxKopieDialog(t, _schluessel) { Tresorpfad = _pfad })
			{
				if (dialog.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}
				_status.Text = "Kopie gespeichert: " + dialog.Datei;
			}
		}

		/// <summary>
		/// The import is saved only if the vault passed in is still open. The gespeichert flag is
		/// false when the vault changed or Speichern reported failure.
		/// </summary>
		internal async Task ImportAbschliessen(Tresor t, string datei, ImportErgebnis ergebnis, ImportFormat format = default(ImportFormat))
		{
			bool gespeichert = _tresor == t;
			if (gespeichert)
			{
				gespeichert = await Speichern();
			}
			if (_tresor == t)
			{
				ListeFuellen();
			}
			// The celebration is shown at most once per installation: the flag is set and saved
			// before it appears, and only after a saved import took over at least one entry.
			if (gespeichert && _tresor == t && ergebnis != null && ergebnis.Uebernommen > 0
				&& !Oberflaeche.Einstellungen.ErsterImportGefeiert)
			{
				Oberflaeche.Einstellungen.ErsterImportGefeiert = true;
				Oberflaeche.EinstellungenSpeichern();
				Erfolg(Figurpose.Jubeln, NortonImportDialog.Anzahl(ergebnis.Uebernommen, "Eintrag", "Einträge")
					+ " aus " + CsvImport.Anzeigename(format) + " übernommen.");
			}
			// Deleting the CSV is offered only after a successful save; otherwise the file stays
			// so the import can be repeated.
			if (gespeichert)
			{
				NortonImportDialog.CsvNachSpeichernLoeschen(this, datei, ergebnis, format);
			}
			else
			{
				Rueckfrage(this,
					"Die übernommenen Einträge sind nicht gespeichert. Deshalb bleibt die CSV-Datei liegen:"
					+ Environment.NewLine + datei + Environment.NewLine + Environment.NewLine
					+ "Übernimm sie später noch einmal. Schon vorhandene Einträge werden dabei übersprungen.",
					NortonImportDialog.Titel(format), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

		private void NotfallblattDrucken()
		{
			Tresor t = _tresor;
			if (t == null)
			{
				return;
			}
			if (!HauptpasswortBestaetigen("Das Notfallblatt öffnet deinen Tresor ohne Hauptpasswort. Bestätige deshalb vor dem Drucken, dass du es bist."))
			{
				return;
			}
			// A null result means this vault has no emergency words stored yet.
			string[] woerter = TresorVerwaltung.NotfallWoerter(t);
			if (woerter == null)
			{
				Rueckfrage(this, "In diesem Tresor ist noch kein Notfallblatt hinterlegt. Erstelle eines über Datei → Neues Notfallblatt erstellen.",
					Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}
			try
			{
				// Before printing, the emergency file next to the vault is compared with the words
				// stored in the vault. If it is missing or does not match, it is rewritten so the
				// printed sheet can actually open the vault.
				TresorPruefung.Notfallstand stand = TresorPruefung.Notfalldatei(_pfad, t, _schluessel);
				if (stand != TresorPruefung.Notfallstand.Passt)
				{
					string fehler = NotfalldateiNeuAnlegen(t);
					if (fehler != null)
					{
						Rueckfrage(this, fehler, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						return;
					}
					_status.Text = stand == TresorPruefung.Notfallstand.DateiFehlt
						? "Die Notfalldatei neben dem Tresor fehlte. Sie ist jetzt aus den Wörtern im Tresor angelegt."
						: "Die Notfalldatei passte nicht zu den Wörtern im Tresor und ist neu geschrieben. Ein früher hier gedrucktes Blatt mit anderen Wörtern gilt nicht mehr.";
				}
				// The predicate lets Druck stop once the vault is locked or replaced while
				// printing.
				Druck(this, woerter, _pfad, () => _tresor != t || !Offen);
			}
			finally
			{
				// The words are nulled in the array on every exit path, including errors and early
				// returns.
				for (int i = 0; i < woerter.Length; i++)
				{
					woerter[i] = null;
				}
			}
		}

		/// <summary>
		/// Returns null on success or a message for the user. Only I/O and access errors are turned
		/// into a message; other exceptions propagate. The plain key bytes are zeroed in every
		/// case.
		/// </summary>
		private string NotfalldateiNeuAnlegen(Tresor t)
		{
			if (_tresor != t || _schluessel == null)
			{
				return "Der Tresor wurde inzwischen gesperrt.";
			}
			byte[] schluessel = _schluessel.KlarBytes();
			try
			{
				TresorVerwaltung.NotfalldateiSchreiben(_pfad, t, schluessel);
				Protokoll.Ereignis("Notfalldatei aus den Wörtern im Tresor angelegt");
				return null;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				Protokoll.Fehler("Notfalldatei anlegen", ex);
				return "Die Notfalldatei „" + Path.GetFileName(Notfallumschlag.PfadZu(_pfad))
					+ "“ neben deinem Tresor ließ sich nicht schreiben. Ohne sie öffnet ein Notfallblatt den Tresor nicht."
					+ Environment.NewLine + Environment.NewLine
					+ "Prüfe, ob du in den Ordner des Tresors schreiben darfst, und drucke dann noch einmal.";
			}
			finally
			{
				Array.Clear(schluessel, 0, schluessel.Length);
			}
		}

		private bool HauptpasswortBestaetigen(string anlass)
		{
			Tresor t = _tresor;
			if (t == null || !Offen)
			{
				return false;
			}
			// The vault is checked again after the dialog because it can be locked while the
			// confirmation is open.
			return Bestaetigen(this, _schluessel, anlass) && _tresor == t && Offen;
		}

		private async void NotfallblattErneuern()
		{
			Tresor t = _tresor;
			if (t == null)
			{
				return;
			}
			if (Rueckfrage(this, "Neue 24 Wörter erzeugen? Das bisherige Notfallblatt gilt danach nicht mehr. Vernichte es, sobald das neue gedruckt ist.",
				Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
			{
				return;
			}
			if (_tresor != t)
			{
				return;
			}
			if (!HauptpasswortBestaetigen("Neue Wörter für das Notfallblatt öffnen deinen Tresor ohne Hauptpasswort. Bestätige deshalb vorher, dass du es bist."))
			{
				return;
			}
			string[] woerter = null;
			// The current recovery key is kept so NotfallblattZuruecksetzen can put it back if
			// saving the new words fails.
			GeschuetzterWert bisher = t.Wiederherstellungsschluessel;
			try
			{
				// ImHintergrund returns null on success or an error text; the lambda fills woerter
				// through the closure.
				string fehler = await ImHintergrund("Notfallblatt erneuert",
					k => woerter = TresorVerwaltung.NotfallblattErneuern(_pfad, t, k));
				if (fehler != null)
				{
					await NotfallblattZuruecksetzen(t, bisher, fehler);
					return;
				}
				// The new words are already saved at this point, so a lock before printing only
				// delays printing.
				if (_tresor != t)
				{
					Rueckfrage(this, "Das neue Notfallblatt ist gespeichert, aber der Tresor wurde vor dem Drucken gesperrt. Entsperre ihn und drucke es über Datei → Notfallblatt drucken. Das bisherige gilt nicht mehr.",
						Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return;
				}
				bool gedruckt = Druck(this, woerter, _pfad, () => _tresor != t || !Offen);
				if (!IsDisposed)
				{
					_status.Text = gedruckt
						? "Neues Notfallblatt gilt. Vernichte das bisherige."
						: "Neues Notfallblatt gilt, ist aber noch nicht gedruckt. Drucke es über Datei → Notfallblatt drucken.";
				}
			}
			finally
			{
				if (bisher != null)
				{
					bisher.Dispose();
				}
				if (woerter != null)
				{
					for (int i = 0; i < woerter.Length; i++)
					{
						woerter[i] = null;
					}
				}
			}
		}

		/// <summary>
		/// Puts the previous recovery key back and saves the vault again, but only if that vault is
		/// still open. A null zurueck means the old sheet is valid again; otherwise the message
		/// warns not to reprint it.
		/// </summary>
		private async Task NotfallblattZuruecksetzen(Tresor t, GeschuetzterWert bisher, string fehler)
		{
			string zurueck = "Der Tresor wurde inzwischen gesperrt.";
			if (_tresor == t)
			{
				t.Wiederherstellungsschluessel = bisher;
				zurueck = await ImHintergrund("Notfallblatt zurückgesetzt", k => TresorDatei.Speichern(_pfad, t, k));
			}
			if (IsDisposed || _aufgeraeumt)
			{
				return;
			}
			string meldung = "Das neue Notfallblatt ließ sich nicht speichern. " + fehler + Environment.NewLine + Environment.NewLine;
			if (zurueck == null)
			{
				meldung += "Dein bisheriges Notfallblatt gilt weiter.";
			}
			else
			{
				meldung += "Dein bisheriges Notfallblatt öffnet den Tresor weiter. Drucke es aber nicht neu aus, bevor du über Datei → Neues Notfallblatt erstellen ein neues angelegt hast, sobald du in den Ordner des Tresors schreiben kannst.";
			}
			Rueckfrage(this, meldung, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}

		private async void HauptpasswortAendern()
		{
			if (_tresor == null)
			{
				return;
			}
			GeschuetzterWert neues;
			GeschuetzterWert bisheriges;
			// Both passwords are taken from the dialog before it is disposed and then passed to
			// HauptpasswortSetzen.
			using (HauptpasswortAendernDialog dialog = new HauptpasswortAendernDialog(_schluessel))
			{
				if (dialog.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}
				neues = dialog.NeuesPasswort;
				bisheriges = dialog.BisherigesPasswort;
			}
			await HauptpasswortSetzen(neues, bisheriges);
		}

		/// <summary>
		/// Status writes after an await go through this guard, because the window may be disposed
		/// or cleaned up by then.
		/// </summary>
		private void StatusSetzen(string text)
		{
			if (!IsDisposed && !_aufgeraeumt)
			{
				_status.Text = text;
			}
		}

		private async Task KontoSchluesselWechseln(GeschuetzterWert bisheriges, GeschuetzterWert neues, Tresor t)
		{
			// The flag is reset so the failure message mentions the account dialog only if this
			// run stored a pending change through AusstehendMerken.
			_kontoWechselAusstehend = false;
			try
			{
				await KontoSchluesselWechselnAusfuehren(bisheriges, neues, t);
			}
			catch (Exception ex)
			{
				// Only the exception type name is logged, not its message.
				Protokoll.Ereignis("Hauptpasswort beim Server nicht nachgezogen: " + ex.GetType().Name);
				StatusSetzen(_kontoWechselAusstehend
					? "Das Hauptpasswort ist geändert. Beim Server ließ es sich nicht nachziehen. Extras → Konto und Abgleich … zeigt, was noch fehlt."
					: "Das Hauptpasswort ist geändert. Beim Server ließ es sich nicht nachziehen.");
			}
		}

		private void AusstehendMerken(string server, string email, string pfad, byte[] bisher, byte[] salzNeu, byte[] neu, bool zweiterFaktor, bool nurMitEingabe)
		{
			KontoAusstehend(server, email, pfad, bisher, salzNeu, neu, zweiterFaktor, nurMitEingabe);
			_kontoWechselAusstehend = true;
		}

		/// <summary>
		/// Server and email must match exactly; the vault path is compared case-insensitively.
		/// </summary>
		private static bool KontoPasst(KontoDaten k, string server, string email, string pfad)
		{
			return k != null
				&& k.Server == server
				&& k.Email == email
				&& string.Equals(k.TresorPfad, pfad, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The key bytes are stored as Base64 text, and a null previous key stays null. The update
		/// applies only to the stored account that matches server, email and vault path.
		/// ZweiterFaktor can be set to true here but is never cleared.
		/// </summary>
		private static void KontoAusstehend(string server, string email, string pfad, byte[] bisher, byte[] salzNeu, byte[] neu, bool zweiterFaktor, bool nurMitEingabe)
		{
			string bisherText = bisher == null ? null : Convert.ToBase64String(bisher);
			string salzText = Convert.ToBase64String(salzNeu);
			string neuText = Convert.ToBase64String(neu);
			KontoSpeicher.Aktualisieren(k =>
			{
				if (!KontoPasst(k, server, email, pfad))
				{
					return false;
				}
				k.AusstehendBisher = bisherText;
				k.AusstehendSalz = salzText;
				k.AusstehendNeu = neuText;
				k.AusstehendNurMitEingabe = nurMitEingabe;
				if (zweiterFaktor)
				{
					k.ZweiterFaktor = true;
				}
				k.LokalGeaendert = true;
				return true;
			});
		}
	}
}
