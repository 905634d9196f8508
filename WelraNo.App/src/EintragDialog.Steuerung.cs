/*
 * Handles the controls of the entry window and saving it. The constructor calls BrowserZeile and
 * ZusatzZeilen to build rows, and GeheimfeldBauen for protected fields. Edits are collected in
 * shared fields: _felder, _geheim, _geaenderteGeheimnisse, _keinLeckEigen, _ablaufGeaendert and
 * the TOTP state. Uebernehmen later reads all of them. It checks the title and any TOTP input
 * error first. Only then does it create or open the entry, write plain fields, protected fields
 * that are new or changed, browser, favourite, TOTP, expiry and report flags. It finishes by
 * setting DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>Die Bedienung im Fenster: Browserwahl, Zusatzzeilen, geschützte Felder, Speichern und der Papierkorb.</summary>
    sealed partial class EintragDialog
    {
        /// <summary>Der Papierkorb-Knopf im Fenster, für Tests.</summary>
        internal Button PapierkorbKnopfFuerTest => _papierkorbKnopf;

        /// <summary>Legt den Eintrag nach einer Rückfrage in den Papierkorb und schließt das Fenster.</summary>
        internal void InPapierkorb()
        {
            // A new entry has nothing to move to the trash, so the method also returns when there
            // is no entry. It returns as well when the user declines the question.
            if (_eintrag == null || !HauptFenster.PapierkorbFragen(this, new[] { _eintrag }, Text)) { return; }

            // Abort closes the modal window with a result that differs from OK and Cancel, so the
            // caller can tell a trashed entry apart. OnFormClosing also skips its unsaved-password
            // question for Abort.
            DialogResult = DialogResult.Abort;
        }

        /// <summary>Bekommt das Ergebnis des Dialogs, nachdem ShowDialog einen Erfolg zurückgegeben hat. Null bei Abbruch.</summary>
        public Eintrag Ergebnis { get; private set; }

        /// <summary>Strg+S speichert, genau wie im Hauptfenster.</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+S runs the same checks as the Save button. Returning true keeps the key away
            // from the focused text box. If a check fails, Uebernehmen only shows a message and
            // the window stays open.
            if (keyData == (Keys.S | Keys.Control))
            {
                Uebernehmen();
                return true;
            }

            // Ctrl+T only acts when the TOTP row was built and its copy button is enabled. In
            // every other case the key goes on to the base handling.
            if (keyData == (Keys.T | Keys.Control) && _totpKopieren != null && _totpKopieren.Enabled)
            {
                TotpKopieren();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Die Zeile „Öffnen mit“: in welchem Browser dieser Eintrag geöffnet wird.</summary>
        void BrowserZeile(TableLayoutPanel raster)
        {
            // DropDownList lets the user pick only the listed items, so every selection is a
            // BrowserAuswahl.
            _browser = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 280,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 3, 3, 8),
            };
            // The first item has an empty id and stands for the global choice. Uebernehmen writes
            // that empty id only when the entry already has an MPM_Browser field.
            _browser.Items.Add(new EinstellungenDialog.BrowserAuswahl { Kennung = string.Empty, Name = "wie in den Optionen" });

            IList<InstallierterBrowser> installiert = Browserwahl.Installierte();
            foreach (InstallierterBrowser browser in installiert)
            {
                _browser.Items.Add(new EinstellungenDialog.BrowserAuswahl { Kennung = browser.Kennung, Name = browser.Name });
            }

            // An empty id from the entry leaves index 0 selected.
            string gewaehlt = Browserwahl.KennungVon(_eintrag);
            _browser.SelectedIndex = 0;
            if (gewaehlt.Length > 0)
            {
                // A stored browser that is not installed still gets its own item, marked as not
                // installed. Without it the selection would fall back to item 0, and saving would
                // replace the stored id.
                if (Browserwahl.Finden(installiert, gewaehlt) == null)
                {
                    _browser.Items.Add(new EinstellungenDialog.BrowserAuswahl { Kennung = gewaehlt, Name = gewaehlt + " (nicht installiert)" });
                }

                // The comparison ignores case and runs over every item, including the one just
                // added. If several items match, the last one stays selected.
                foreach (EinstellungenDialog.BrowserAuswahl auswahl in _browser.Items)
                {
                    if (string.Equals(auswahl.Kennung, gewaehlt, StringComparison.OrdinalIgnoreCase))
                    {
                        _browser.SelectedItem = auswahl;
                    }
                }
            }

            Label feldname = new Label { Text = "Öffnen mit", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 12, 8) };
            const string hinweis = "Browser, in dem „Webseite öffnen“ nur diesen Eintrag öffnet.\n„wie in den Optionen“ nimmt die Wahl unter Extras, Optionen.";
            Hinweise.SetToolTip(feldname, hinweis);
            Hinweise.SetToolTip(_browser, hinweis);
            // The grid has two columns, so each name label followed by its control fills exactly
            // one row; the order of the Add calls sets the layout.
            raster.Controls.Add(feldname);
            raster.Controls.Add(_browser);
        }

        /// <summary>Die Zeilen unter den Feldern: Einmalcode, Ablaufdatum und die Schalter für den Sicherheitsbericht.</summary>
        void ZusatzZeilen(TableLayoutPanel raster)
        {
            // The TOTP row is built only for existing login entries that already hold a TOTP
            // field. Otherwise _totpFeld, _totpCode, _totpKopieren and _totpUhr stay null.
            // TotpZeigen, ProcessCmdKey and Uebernehmen check for that null.
            if (_art == EintragsArt.Anmeldung && _eintrag != null && _eintrag.HatTotpFeld)
            {
                // Inside this branch the value is true, so TotpEntfernen will ask before removing
                // the stored key.
                _totpVorhanden = _eintrag.HatTotpFeld;
                // The stored key is kept in memory for computing codes. Dispose clears it with
                // Leeren.
                _totp = _eintrag.LiesTotp();
                bool steam = _eintrag.TotpIstSteam;

                _totpFeld = Bau.Feld(260);
                _totpFeld.UseSystemPasswordChar = true;
                _totpFeld.Anchor = AnchorStyles.Left;
                // The hint text is set once the window handle exists. It depends on whether the
                // stored key is a Steam code.
                _totpFeld.HandleCreated += (s, e) => Bau.CueBanner(_totpFeld,
                    !_totpVorhanden ? "otpauth-Link oder Schlüssel einfügen"
                    : steam ? "Steam-Code vorhanden, wird nicht unterstützt"
                    : "eingerichtet, zum Ersetzen neuen Link einfügen");
                // Every edit is parsed again by TotpGeaendert, which sets either a new key or an
                // error message.
                _totpFeld.TextChanged += (s, e) => TotpGeaendert();

                // The reveal callback does nothing, because the stored key is never put into this
                // box. The eye only shows what the user typed.
                PasswortFeld auge = PasswortFeld.Fuer(_totpFeld, Hinweise, () => { });
                Hinweise.SetToolTip(auge.Auge, "Zeigt den eingefügten Link oder Schlüssel im Klartext. Noch einmal klicken verbirgt ihn wieder.");

                // A monospaced font keeps the digits and the countdown from shifting when they
                // change every second.
                _totpCode = new Label
                {
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(8, 0, 8, 0),
                    Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 10f),
                };
                _totpKopieren = Bau.Knopf("Code kopieren", (s, e) => TotpKopieren());
                _totpEntfernen = Bau.Knopf("Entfernen", (s, e) => TotpEntfernen());
                Hinweise.SetToolTip(_totpKopieren, "Kopiert den aktuellen Einmalcode (im Hauptfenster Strg+T). Die Zwischenablage wird nach der eingestellten Zeit geleert.");
                Hinweise.SetToolTip(_totpCode, "Der aktuelle Einmalcode und die Sekunden, die er noch gilt. Berechnet auf diesem Rechner nach RFC 6238.");
                Hinweise.SetToolTip(_totpFeld, "Schlüssel der Zwei-Faktor-Anmeldung (Text unter dem QR-Code oder otpauth-Link), etwa aus einem anderen Passwortmanager mitgebracht. Daraus zeigt das Programm die 6-stelligen Codes.");
                Hinweise.SetToolTip(_totpEntfernen, "Löscht den Einmalcode aus diesem Eintrag. Gilt erst nach Speichern.");

                Label totpName = new Label { Text = "Einmalcode (TOTP)", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 12, 8) };
                Hinweise.SetToolTip(totpName, "Einmalcode (TOTP) für die Anmeldung in zwei Schritten.");
                raster.Controls.Add(totpName);
                raster.Controls.Add(Bau.Zeile(_totpFeld, auge.Auge, _totpKopieren, _totpEntfernen, _totpCode));

                _totpHinweis = Bau.Meldung();
                _totpHinweis.Margin = new Padding(0, 0, 0, 8);
                _totpHinweis.Visible = false;
                Hinweise.SetToolTip(_totpHinweis, "Solange das Feld so nicht lesbar ist, lässt sich der Eintrag nicht speichern.");
                // An empty label fills the first column, so the hint sits under the TOTP controls
                // in the second column.
                raster.Controls.Add(new Label { AutoSize = true });
                raster.Controls.Add(_totpHinweis);

                // The one-second tick refreshes the code and the remaining seconds. Dispose stops
                // and releases this timer.
                _totpUhr = new Timer { Interval = 1000 };
                _totpUhr.Tick += (s, e) => TotpZeigen();
                _totpUhr.Start();
                // Shows the first code at once, without waiting a second for the first tick.
                TotpZeigen();
            }

            _laeuftAb = new CheckBox
            {
                Text = "Läuft ab am",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Checked = _eintrag != null && _eintrag.Ablaeuft,
            };
            _ablaufTag = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Width = 120,
                Anchor = AnchorStyles.Left,
                Enabled = _laeuftAb.Checked,
            };
            // An existing expiry is shown as its local calendar day; otherwise the default is one
            // year from today. KlemmeTag keeps the value inside the picker's range, because the
            // picker rejects values outside it. The value is set before the ValueChanged handler
            // is attached, so filling the control does not count as a change.
            _ablaufTag.Value = _laeuftAb.Checked
                ? KlemmeTag(_eintrag.AblaufAm.ToLocalTime().Date)
                : KlemmeTag(DateTime.Today.AddYears(1));
            _laeuftAb.CheckedChanged += (s, e) =>
            {
                _ablaufTag.Enabled = _laeuftAb.Checked;
                // Any toggle marks the expiry as changed, even one that is undone. Uebernehmen
                // then writes the expiry again.
                _ablaufGeaendert = true;
            };
            _ablaufTag.ValueChanged += (s, e) => _ablaufGeaendert = true;
            Hinweise.SetToolTip(_laeuftAb, "Setzt ein Ablaufdatum, zum Beispiel für ein Passwort mit Frist. Die Liste markiert abgelaufene Einträge, der Sicherheitsbericht warnt vorher.");
            Hinweise.SetToolTip(_ablaufTag, "Bis zum Ende dieses Tages gilt der Eintrag, danach gilt er als abgelaufen.");
            raster.Controls.Add(new Label());
            raster.Controls.Add(Bau.Zeile(_laeuftAb, _ablaufTag));

            _ignorieren = new CheckBox
            {
                Text = "Diesen Eintrag im Sicherheitsbericht nicht anzeigen",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Checked = _eintrag != null && _eintrag.BerichtIgnorieren,
            };
            Hinweise.SetToolTip(_ignorieren, "Der Eintrag erscheint nicht mehr im Sicherheitsbericht, weder als schwach, doppelt, ohne https noch bei der Prüfung auf Datenlecks.");

            // The user's own leak-check choice is kept apart from the checkbox. While the entry is
            // hidden from the report, the checkbox is forced on.
            _keinLeckEigen = _eintrag != null && _eintrag.DatenleckAusschliessen;
            _keinLeck = new CheckBox
            {
                Text = "Passwort nie online auf Datenlecks prüfen",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Checked = _keinLeckEigen,
            };
            Hinweise.SetToolTip(_keinLeck, "Das Programm fragt für dieses Passwort nie online nach, ob es in einem bekannten Datenleck vorkommt. Schwache oder doppelte Passwörter meldet der Sicherheitsbericht trotzdem.");

            _keinLeckGrund = new Label
            {
                Text = KeinLeckGrundText,
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(520, 0),
                ForeColor = System.Drawing.SystemColors.GrayText,
                Margin = new Padding(0, 0, 0, 8),
                Visible = false,
            };
            Hinweise.SetToolTip(_keinLeckGrund, "Nimmst du den Haken „im Sicherheitsbericht nicht anzeigen“ weg, gilt wieder deine eigene Wahl.");

            // The choice is recorded only while the entry is not hidden from the report. Otherwise
            // the forced checking in KeinLeckAbgleichen would overwrite the user's own choice.
            _keinLeck.CheckedChanged += (s, e) =>
            {
                if (!_ignorieren.Checked) { _keinLeckEigen = _keinLeck.Checked; }
            };
            _ignorieren.CheckedChanged += (s, e) => KeinLeckAbgleichen();

            raster.Controls.Add(new Label());
            raster.Controls.Add(_ignorieren);
            raster.Controls.Add(new Label());
            raster.Controls.Add(_keinLeck);
            raster.Controls.Add(new Label());
            raster.Controls.Add(_keinLeckGrund);
            // Sets the starting state. Take an entry with BerichtIgnorieren true and
            // DatenleckAusschliessen false: the leak box is shown checked and disabled with the
            // reason below, while _keinLeckEigen stays false.
            KeinLeckAbgleichen();
        }

        /// <summary>Wer den Eintrag im Bericht ausblendet, prüft ihn auch nicht online; die eigene Wahl bleibt gemerkt.</summary>
        void KeinLeckAbgleichen()
        {
            // Example: hiding an entry whose own choice is false disables the leak box and checks
            // it. Removing the hiding enables the box again and sets it back to false from
            // _keinLeckEigen.
            bool ignoriert = _ignorieren.Checked;
            _keinLeck.Enabled = !ignoriert;
            _keinLeck.Checked = ignoriert || _keinLeckEigen;
            _keinLeckGrund.Visible = ignoriert;
        }

        /// <summary>Hält den Tag in dem Bereich, den das Datumsfeld annimmt.</summary>
        static DateTime KlemmeTag(DateTime tag)
        {
            // An old or default expiry becomes the picker's minimum, and a far-future one becomes
            // its maximum.
            if (tag < DateTimePicker.MinimumDateTime) { return DateTimePicker.MinimumDateTime; }
            if (tag > DateTimePicker.MaximumDateTime) { return DateTimePicker.MaximumDateTime; }
            return tag;
        }

        /// <summary>Zeigt den Stern passend zum Favoritenstand.</summary>
        void FavoritZeigen()
        {
            // Only a Stilknopf can show the star symbol. Any other button still gets the matching
            // tooltip.
            if (_favoritKnopf is Stilknopf symbolisch)
            {
                symbolisch.Symbol = _favorit ? "star" : "star_off";
            }
            Hinweise.SetToolTip(_favoritKnopf, _favorit
                ? "Dieser Eintrag ist ein Favorit. Klicken nimmt den Stern weg. Gilt erst nach Speichern."
                : "Markiert den Eintrag als Favorit. Er erscheint dann unter „Favoriten“ in der Seitenleiste. Gilt erst nach Speichern.");
        }

        /// <summary>Das Eingabefeld zu einem Feldschlüssel, für Tests.</summary>
        internal TextBox FeldFuerTest(string schluessel)
        {
            // An unknown key throws, because every field of the entry type was put into _felder by
            // the constructor.
            return _felder[schluessel];
        }

        /// <summary>Prüft die Eingaben, schreibt sie in den Eintrag und schließt das Fenster mit OK.</summary>
        internal void Uebernehmen()
        {
            // The title is trimmed, so a title of only spaces counts as empty and blocks saving.
            // The trimmed text is also what gets stored.
            string titel = _felder["Title"].Text.Trim();
            if (titel.Length == 0)
            {
                _meldung.Text = "Gib dem Eintrag einen Titel, damit du ihn wiederfindest.";
                _felder["Title"].Focus();
                return;
            }

            // A TOTP input that could not be read blocks saving and moves the focus to the TOTP
            // field.
            if (_totpFehler != null)
            {
                _meldung.Text = _totpFehler;
                _totpFeld.Focus();
                return;
            }

            // A new entry is created in the vault only after both checks have passed.
            Eintrag ziel = _eintrag;
            if (ziel == null)
            {
                ziel = _tresor.NeuerEintrag(_art, null);
            }
            else
            {
                // For an existing entry, AenderungBeginnen is called before any field is written.
                ziel.AenderungBeginnen();
            }

            // Every field definition of the type has a text box in _felder, which the constructor
            // filled from the same list.
            foreach (FeldDefinition f in EintragsFelder.Fuer(_art))
            {
                TextBox box = _felder[f.Schluessel];
                // Plain fields are always written, whether or not they changed.
                if (!_geheim.Contains(f.Schluessel))
                {
                    ziel.SetzeFeld(f.Schluessel, f.Schluessel == "Title" ? titel : box.Text);
                    continue;
                }

                // Unveränderte Geheimnisse eines vorhandenen Eintrags bleiben, wie sie sind.
                if (_eintrag == null || _geaenderteGeheimnisse.Contains(f.Schluessel))
                {
                    // The typed text is wrapped in a GeschuetzterWert, handed to the entry and
                    // disposed at the end of the using block.
                    using (GeschuetzterWert wert = GeschuetzterWert.AusText(box.Text))
                    {
                        ziel.SetzeGeschuetzt(f.Schluessel, wert);
                    }
                }
                // Each protected box is emptied after the loop step, whether its value was written
                // or not.
                box.Clear();
            }

            // _browser exists only for login entries, whose URL row triggered BrowserZeile.
            if (_browser != null)
            {
                EinstellungenDialog.BrowserAuswahl auswahl = _browser.SelectedItem as EinstellungenDialog.BrowserAuswahl;
                string kennung = auswahl == null ? string.Empty : auswahl.Kennung;
                // An empty id is written only to overwrite an existing MPM_Browser field. Example:
                // an entry that never had the field, saved with the global choice, gets no new
                // field.
                if (kennung.Length > 0 || ziel.FeldSchluessel.Contains("MPM_Browser"))
                {
                    ziel.SetzeFeld("MPM_Browser", kennung);
                }
            }

            ziel.Favorit = _favorit;

            // For login entries a newly typed key wins over a removal. With neither, the stored
            // otp field is left unchanged.
            if (_art == EintragsArt.Anmeldung)
            {
                if (_totpNeu != null) { ziel.SetzeTotp(_totpNeu); }
                else if (_totpEntfernt) { ziel.EntferneFeld("otp"); }
            }

            // Empties the field and clears the new key from memory once it has been handed to the
            // entry. Setting it to null keeps Dispose from clearing it again.
            if (_totpFeld != null) { _totpFeld.Clear(); }
            if (_totpNeu != null)
            {
                _totpNeu.Leeren();
                _totpNeu = null;
            }

            // The expiry is written only when the checkbox or date was touched. Example: a chosen
            // day becomes 23:59:59 local time on that day, which is then converted to UTC. An
            // unchecked box writes null.
            if (_ablaufGeaendert)
            {
                // Gilt bis zum Ende des gewählten Tages.
                ziel.SetzeAblauf(_laeuftAb.Checked
                    ? _ablaufTag.Value.Date.AddDays(1).AddSeconds(-1).ToUniversalTime()
                    : (DateTime?)null);
            }

            // Flags are assigned only when they differ, so unchanged settings do not touch the
            // entry. The stored leak setting is the user's own choice, not the checkbox. Hiding an
            // entry therefore does not itself turn on DatenleckAusschliessen.
            if (_ignorieren.Checked != ziel.BerichtIgnorieren) { ziel.BerichtIgnorieren = _ignorieren.Checked; }
            if (_keinLeckEigen != ziel.DatenleckAusschliessen) { ziel.DatenleckAusschliessen = _keinLeckEigen; }

            Ergebnis = ziel;
            DialogResult = DialogResult.OK;
        }

        /// <summary>Baut ein geschütztes Feld mit Auge und beim Passwort mit dem Generatorknopf.</summary>
        Control GeheimfeldBauen(FeldDefinition f, TextBox box)
        {
            // The box is masked and anchored left before the row is built around it.
            box.UseSystemPasswordChar = true;
            box.Anchor = AnchorStyles.Left;
            string schluessel = f.Schluessel;

            // A multiline box is not masked by the password character, so an existing value is not
            // loaded. A read-only placeholder stands in its place until the eye is clicked.
            if (box.Multiline && _eintrag != null)
            {
                box.Text = GeheimPlatzhalter;
                box.ReadOnly = true;
            }
            else if (_eintrag != null)
            {
                // A single-line field of an existing entry stays empty, with a cue hint. The
                // stored value is loaded only through the eye.
                box.HandleCreated += (s, e) => Bau.CueBanner(box, "gespeichert, zum Ansehen auf das Auge klicken");
            }

            // The handler is attached after the placeholder was set, so the placeholder does not
            // count as a change. Typed text, generated passwords and values loaded by GeheimLaden
            // all mark the key as changed.
            box.TextChanged += (s, e) => _geaenderteGeheimnisse.Add(schluessel);

            List<Control> teile = new List<Control> { box };
            // A multiline field of a new entry gets no eye, since it holds only what the user
            // types.
            if (!box.Multiline || _eintrag != null)
            {
                PasswortFeld auge = PasswortFeld.Fuer(box, Hinweise, () => GeheimLaden(schluessel, box));
                Hinweise.SetToolTip(auge.Auge, box.Multiline
                    ? "Zeigt „" + f.Anzeigename + "“ zum Lesen und Ändern. Mehrzeilige Felder lassen sich danach nicht wieder verbergen."
                    : "Zeigt „" + f.Anzeigename + "“ im Klartext. Noch einmal klicken verbirgt es wieder.");
                teile.Add(auge.Auge);
                if (box.Multiline)
                {
                    // For multiline fields the eye hides itself after the first click, because the
                    // revealed text cannot be masked again.
                    auge.Auge.Click += (s, e) => ((Control)s).Visible = false;
                }
            }

            // Only the field with key "Password" gets the generator button.
            if (schluessel == "Password")
            {
                Button erzeugen = Bau.Knopf("Erzeugen …", (s, e) => Erzeugen(box));
                Hinweise.SetToolTip(erzeugen, "Öffnet den Passwortgenerator und setzt ein neues, zufälliges Passwort ein.");
                teile.Add(erzeugen);
            }

            return Bau.Zeile(teile.ToArray());
        }

        /// <summary>Der Tooltip-Text zu einem Feld.</summary>
        static string Feldhinweis(FeldDefinition f)
        {
            // Known keys get fixed texts. Any other key falls to the default, which is worded by
            // whether the field is protected.
            switch (f.Schluessel)
            {
                case "Title": return "So heißt der Eintrag in der Liste und in der Suche.";
                case "UserName": return "Dein Benutzername oder deine E-Mail-Adresse für dieses Konto.";
                case "Password": return "Das Passwort für dieses Konto. Bleibt verborgen, bis du auf das Auge klickst.";
                case "URL": return "Adresse der Anmeldeseite, zum Beispiel https://www.beispiel.de.";
                case "Notes": return "Freier Text, zum Beispiel Hinweise, Sicherheitsfragen oder Kundennummern.";
                case "Karteninhaber": return "Der Name, wie er auf der Karte steht.";
                case "Kartennummer": return "Die lange Nummer vorn auf der Karte. Bleibt verborgen, bis du auf das Auge klickst.";
                case "Gültig bis": return "Monat und Jahr, bis zu dem die Karte gilt, zum Beispiel 08/29.";
                case "Prüfnummer": return "Die drei- oder vierstellige Prüfnummer auf der Karte. Bleibt verborgen, bis du auf das Auge klickst.";
                case "PIN": return "Die Geheimzahl der Karte. Bleibt verborgen, bis du auf das Auge klickst.";
                case "Vorname": return "Dein Vorname oder der Vorname der Person, um die es geht.";
                case "Nachname": return "Der Nachname zu dieser Adresse.";
                case "Straße": return "Straße und Hausnummer.";
                case "PLZ": return "Die Postleitzahl.";
                case "Ort": return "Der Wohnort zu dieser Adresse.";
                case "Land": return "Das Land, zum Beispiel Österreich.";
                case "Telefon": return "Telefonnummer, am besten mit Vorwahl.";
                case "E-Mail": return "E-Mail-Adresse zu dieser Adresse oder Person.";
                case "Geburtsdatum": return "Das Geburtsdatum, zum Beispiel 01.02.1990.";
                default:
                    return f.Geschuetzt
                        ? f.Anzeigename + ". Bleibt verborgen, bis du auf das Auge klickst."
                        : f.Anzeigename + " dieses Eintrags.";
            }
        }

        /// <summary>Lädt das gespeicherte Geheimnis ins Feld, sobald jemand auf das Auge klickt.</summary>
        void GeheimLaden(string schluessel, TextBox box)
        {
            // The stored value is loaded only for existing entries and only until the field has
            // been changed. Setting the text also adds the key to _geaenderteGeheimnisse, so later
            // clicks do not reload it over the user's edits.
            if (_eintrag != null && !_geaenderteGeheimnisse.Contains(schluessel))
            {
                using (GeschuetzterWert wert = _eintrag.LiesGeschuetzt(schluessel))
                {
                    box.Text = wert.AlsText();
                }
            }

            // After loading, a multiline field becomes editable, and its placeholder has been
            // replaced by the value.
            if (box.Multiline) { box.ReadOnly = false; }
        }

        /// <summary>Öffnet den Passwortgenerator und setzt das Ergebnis ins Feld.</summary>
        void Erzeugen(TextBox box)
        {
            using (GeneratorDialog generator = new GeneratorDialog())
            {
                // Cancelling the generator leaves the box as it was.
                if (generator.ShowDialog(this) != DialogResult.OK) { return; }

                using (GeschuetzterWert neu = generator.Ergebnis)
                {
                    // Setting the text marks the field as changed through the TextChanged handler
                    // from GeheimfeldBauen. StreifenErzeugen checks for exactly that.
                    box.Text = neu.AlsText();
                }
            }
        }
    }
}
