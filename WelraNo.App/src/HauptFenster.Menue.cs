/*
 * Builds the main window's menu bar from the entry types, import formats, view filters and sort
 * columns, and sets up the other state this part of the window needs. Nearly every item comes from
 * Punkt, which pairs a caption, a click action and a tooltip. NurOffen records an item in
 * _nurOffen, and the entry commands built by EintragsPunkte go into shared lists such as
 * _nurEintrag, _loeschenPunkte and the context fields, so other code can switch them as a group.
 * The View menu keeps its items in _ansichtArten, _ansichtFavoriten, _ansichtPapierkorb and
 * _ansichtSortierung, and AnsichtAnpassen refreshes their ticks and visibility each time that menu
 * opens. The rest of the file covers the trial-period label, a new-version link whose address must
 * pass IstEigeneSeite, locking on minimize, starting the browser channel once the handle exists,
 * and the first focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PribeNex;
using WelraNo.Import;
using WelraNo.Tresore;

namespace WelraNo.App
{
    internal sealed partial class HauptFenster
    {
        /// <summary>
        /// Fills _menue with five top menus plus the gear item, then turns on tooltips in every
        /// nested drop-down. It also fills the lists that AnsichtAnpassen and the availability code
        /// read, so it has to run before those are used.
        /// </summary>
        private void MenueBauen()
        {
            ToolStripMenuItem datei = new ToolStripMenuItem("&Datei")
            {
                ToolTipText = "Neue Einträge, Importieren, Exportieren, Notfallblatt, Hauptpasswort, Sperren und Beenden.",
            };

            ToolStripMenuItem neu = new ToolStripMenuItem("&Neuer Eintrag")
            {
                ToolTipText = "Legt einen neuen Eintrag an. Wähle die Art: Anmeldung, Zahlungskarte und so weiter.",
            };
            // Adds one submenu item per EintragsArt value, in the enum's declared order.
            foreach (EintragsArt art in Enum.GetValues(typeof(EintragsArt)).Cast<EintragsArt>())
            {
                // Each lambda captures its own copy, so every item creates the type it is labelled
                // with.
                EintragsArt erste = art;
                ToolStripMenuItem punkt = Punkt(EintragsFelder.Anzeigename(art), () => Neu(erste),
                    "Legt einen neuen Eintrag der Art „" + EintragsFelder.Anzeigename(art) + "“ an.");
                // Only the first entry type gets Ctrl+N. The others are reached through the
                // submenu.
                if (art == EintragsArt.Anmeldung)
                {
                    punkt.ShortcutKeys = Keys.Control | Keys.N;
                }
                neu.DropDownItems.Add(punkt);
            }
            // Only the parent submenu is recorded in _nurOffen. Its child items are not recorded
            // one by one.
            datei.DropDownItems.Add(NurOffen(neu));

            ToolStripMenuItem import = new ToolStripMenuItem("&Importieren")
            {
                ToolTipText = "Übernimmt Passwörter aus der CSV-Datei eines anderen Programms.\n"
                    + "Vorher siehst du eine Vorschau.",
            };
            import.DropDownItems.Add(Punkt("Aus Norton …", NortonImport,
                "Übernimmt Passwörter aus einem CSV-Export des Norton Password Manager.\n"
                + "Vorher siehst du eine Vorschau."));
            // The import formats are a fixed array, and its order sets the order of the submenu
            // items.
            foreach (ImportFormat format in new[] { ImportFormat.Firefox, ImportFormat.KeePass, ImportFormat.Bitwarden, ImportFormat.ChromeEdge })
            {
                // A per-iteration copy for the lambda, like the one the entry-type loop makes.
                ImportFormat gewaehltes = format;
                import.DropDownItems.Add(Punkt("Aus " + CsvImport.Anzeigename(format) + " …", () => ImportStarten(gewaehltes),
                    "Übernimmt Passwörter aus einem CSV-Export von " + CsvImport.Anzeigename(format) + ".\nVorher siehst du eine Vorschau."));
            }
            // Import and export are recorded as whole submenus, so a closed vault disables them as
            // one unit.
            datei.DropDownItems.Add(NurOffen(import));

            ToolStripMenuItem export = new ToolStripMenuItem("&Exportieren")
            {
                ToolTipText = "Speichert deine Einträge als Kopie oder als CSV-Datei. Nichts davon geht ins Netz.",
            };
            export.DropDownItems.Add(Punkt("KDBX-Kopie speichern unter …", KdbxKopieSpeichern,
                "Speichert eine verschlüsselte Kopie deines Tresors, auf Wunsch mit neuem Hauptpasswort.\n"
                + "Die Kopie öffnet auch KeePassXC."));
            export.DropDownItems.Add(Punkt("CSV-Datei …", CsvExportieren,
                "Schreibt alle Einträge als CSV-Datei im KeePassXC-Format.\n"
                + "Achtung: Die Datei enthält alle Passwörter im Klartext."));
            datei.DropDownItems.Add(NurOffen(export));

            datei.DropDownItems.Add(new ToolStripSeparator());
            // The emergency-sheet and master-password items all need an open vault, so each goes
            // through NurOffen.
            datei.DropDownItems.Add(NurOffen(Punkt("Notfallblatt drucken …", NotfallblattDrucken,
                "Druckt die 24 Wörter, mit denen du den Tresor ohne Hauptpasswort öffnest.")));
            datei.DropDownItems.Add(NurOffen(Punkt("Neues Notfallblatt erstellen …", NotfallblattErneuern,
                "Erzeugt neue 24 Wörter. Das bisherige Notfallblatt gilt danach nicht mehr.\n"
                + "Sinnvoll, wenn das alte verloren gegangen ist.")));
            datei.DropDownItems.Add(NurOffen(Punkt("Hauptpasswort ändern …", HauptpasswortAendern,
                "Setzt ein neues Hauptpasswort. Dein Notfallblatt bleibt gültig.")));
            datei.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem sperren = Punkt("Sperren", Sperren,
                "Sperrt den Tresor sofort. Zum Öffnen brauchst du wieder das Hauptpasswort.");
            sperren.ShortcutKeys = Keys.Control | Keys.L;
            datei.DropDownItems.Add(NurOffen(sperren));
            // Quit is left out of _nurOffen, so the program can be exited while the vault is
            // locked.
            datei.DropDownItems.Add(Punkt("Beenden", Beenden,
                "Sperrt den Tresor und beendet das Programm, auch wenn Schließen es sonst in den Infobereich legt."));

            ToolStripMenuItem bearbeiten = new ToolStripMenuItem("&Bearbeiten")
            {
                ToolTipText = "Kopieren, Webseite öffnen, Ändern und Löschen für den gewählten Eintrag, dazu Suchen.",
            };
            // The same builder also serves the context menu. Passing false stores the items in
            // _nurEintrag and in the _menue… fields instead of the context fields.
            bearbeiten.DropDownItems.AddRange(EintragsPunkte(false).ToArray());
            bearbeiten.DropDownItems.Add(new ToolStripSeparator());

            ToolStripMenuItem suche = Punkt("Suchen", SucheFokussieren,
                "Setzt den Cursor ins Suchfeld. Gesucht wird in Titel, Benutzer, Webseite und Notizen.");
            // This only sets the shortcut text shown beside the item. No ShortcutKeys are assigned
            // to it here.
            suche.ShortcutKeyDisplayString = "Strg+F";
            bearbeiten.DropDownItems.Add(NurOffen(suche));

            ToolStripMenuItem ansicht = new ToolStripMenuItem("&Ansicht")
            {
                ToolTipText = "Welche Einträge die Liste zeigt und wonach sie sortiert ist. Dasselbe "
                    + "wie die Leiste links und ein Klick auf die Spaltenköpfe.",
            };
            // The "all entries" item sets the filter to null, meaning no type filter.
            ToolStripMenuItem alle = Punkt("Alle Einträge", () => FilterSetzen(null),
                "Zeigt alle Einträge des Tresors, wie „Alle“ in der Leiste links.");
            // The null key marks this item in _ansichtArten. AnsichtAnpassen ticks it when _art is
            // null and never hides it.
            _ansichtArten.Add(new KeyValuePair<EintragsArt?, ToolStripMenuItem>(null, alle));
            ansicht.DropDownItems.Add(NurOffen(alle));
            foreach (ArtEintrag eintrag in Arten)
            {
                EintragsArt art = eintrag.Art;
                // Each filter item captures its own art variable, so clicking it filters on that
                // type.
                ToolStripMenuItem punkt = Punkt(eintrag.Menuetext, () => FilterSetzen(art),
                    eintrag.Hinweis + "\nWie „" + eintrag.Text + "“ in der Leiste links.\n"
                    + "Erscheint nur, wenn es Einträge dieser Art gibt.");
                _ansichtArten.Add(new KeyValuePair<EintragsArt?, ToolStripMenuItem>(art, punkt));
                ansicht.DropDownItems.Add(NurOffen(punkt));
            }
            // The Favorites and Trash items are kept in fields so that AnsichtAnpassen can show,
            // hide and tick them later.
            _ansichtFavoriten = Punkt("Favoriten", () => AnsichtSetzen(Ansicht.Favoriten),
                "Zeigt nur die Einträge mit Stern, wie „Favoriten“ in der Leiste links.\n"
                + "Erscheint nur, wenn es Favoriten gibt.");
            _ansichtPapierkorb = Punkt("Papierkorb", () => AnsichtSetzen(Ansicht.Papierkorb),
                "Zeigt die gelöschten Einträge. Dort holst du sie zurück oder löschst sie endgültig.\n"
                + "Erscheint nur, wenn der Papierkorb nicht leer ist.");
            ansicht.DropDownItems.Add(NurOffen(_ansichtFavoriten));
            ansicht.DropDownItems.Add(NurOffen(_ansichtPapierkorb));

            ansicht.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem sortiert = new ToolStripMenuItem("Sortieren nach")
            {
                ToolTipText = "Wonach die Liste sortiert ist. Wie ein Klick auf den Spaltenkopf.",
            };
            // An item's position in this array is the column id passed to NachSpalteSortieren and
            // compared with SortierSpalte, so the order must match the list's columns.
            string[] spalten = new[] { "Titel", "Benutzer", "Webseite", "Art", "Geändert", "Zuletzt verwendet" };
            for (int id = 0; id < spalten.Length; id++)
            {
                // The copy is needed because a for variable is shared by all iterations. Without
                // it, every item would capture id after the loop ends, which is 6, one past the
                // last column.
                int spalte = id;
                ToolStripMenuItem punkt = Punkt(spalten[id], () => NachSpalteSortieren(spalte),
                    "Sortiert die Liste nach „" + spalten[id] + "“"
                    + (id == SpalteGeaendert || id == Einstellungen.SortierZuletzt ? ", das neueste zuerst." : ", von A bis Z.")
                    + (id == Einstellungen.SortierZuletzt ? "\nVerwendet heißt: Passwort oder Feld kopiert." : string.Empty)
                    + "\nIst sie schon danach sortiert, dreht ein Klick die Reihenfolge um.");
                // The list position equals the column id, and AnsichtAnpassen relies on that when
                // it ticks the active sort.
                _ansichtSortierung.Add(punkt);
                sortiert.DropDownItems.Add(punkt);
            }
            ansicht.DropDownItems.Add(NurOffen(sortiert));

            // The items are refreshed each time the menu opens, because the entries, favorites and
            // trash can change while the menu is closed.
            ansicht.DropDownOpening += delegate { AnsichtAnpassen(); };

            ToolStripMenuItem extras = new ToolStripMenuItem("E&xtras")
            {
                ToolTipText = "Optionen des Programms: Sperrzeit, Bildschirmfotos und Browser für "
                    + "Webseiten, mit Konto auch der Abgleich. Dazu die Browser-Erweiterung.",
            };
            // Options and the extension-folder item stay usable without an open vault, so they are
            // not passed to NurOffen.
            extras.DropDownItems.Add(Punkt("Optionen …", EinstellungenOeffnen,
                "Nach wie vielen Minuten ohne Eingabe sich der Tresor sperrt und ob Bildschirmfotos erlaubt sind.\n"
                + "Auch welcher Browser Webseiten öffnet.\n"
                + "Dasselbe wie „Einstellungen …“ im Zahnrad."));
            extras.DropDownItems.Add(NurOffen(Punkt("Sicherheitsbericht …", BerichtOeffnen,
                "Zeigt schwache, doppelte und alte Passwörter, Adressen ohne https und abgelaufene "
                + "Einträge. Die Prüfung läuft nur auf deinem Rechner.")));
            extras.DropDownItems.Add(NurOffen(Punkt("Konto und Abgleich …", KontoOeffnen,
                "Konto auf deinem Server anlegen oder anmelden, damit der Tresor auf mehreren PCs gleich bleibt.")));
            extras.DropDownItems.Add(NurOffen(Punkt("Anmeldeverlauf …", AnmeldeverlaufOeffnen,
                "Zeigt, wann dein Tresor entsperrt und dein Konto angemeldet wurde, auch fehlgeschlagene Versuche.\n"
                + "Mit Konto siehst du alle deine Geräte samt IP-Adresse, ohne Konto nur diesen PC.")));
            extras.DropDownItems.Add(Punkt("Browser-Erweiterung …", BrowserErweiterungOrdnerOeffnen,
                "Öffnet den Ordner mit der Erweiterung für Chrome, Edge und Firefox.\n"
                + "Sie füllt Anmeldungen auf Klick aus. Wie du sie lädst, steht in der Hilfe unter "
                + "„Im Browser ausfüllen“."));
            _abgleichenPunkt = Punkt("Jetzt abgleichen", () => AbgleichAnstossen(true),
                "Gleicht den Tresor sofort mit dem Server ab. Das geschieht sonst nach dem "
                + "Entsperren, nach jeder Änderung und alle 5 Minuten.");
            _abgleichenPunkt.ShortcutKeyDisplayString = "F5";
            // The sync item starts hidden. It appears only when the Extras menu opens while the
            // vault is open and KontoFuerDiesenTresor returns true.
            _abgleichenPunkt.Available = false;
            extras.DropDownItems.Add(NurOffen(_abgleichenPunkt));
            extras.DropDownOpening += delegate { _abgleichenPunkt.Available = Offen && KontoFuerDiesenTresor(); };

            ToolStripMenuItem hilfe = new ToolStripMenuItem("&Hilfe")
            {
                ToolTipText = "Hilfe, Nutzungsbedingungen und Version.",
            };
            // F1 opens the help directly from the Help menu item.
            ToolStripMenuItem hilfeAnzeigen = Punkt("Hilfe", () => Oberflaeche.HilfeOeffnen(this, null),
                "Öffnet die Hilfe im Browser.");
            hilfeAnzeigen.ShortcutKeys = Keys.F1;
            hilfe.DropDownItems.Add(hilfeAnzeigen);
            hilfe.DropDownItems.Add(Punkt("Nutzungsbedingungen",
                () => Oberflaeche.NutzungsbedingungenOeffnen(this),
                "Öffnet die Nutzungsbedingungen von WelraNo."));
            hilfe.DropDownItems.Add(Punkt("Lizenz registrieren …", LizenzRegistrieren,
                "Registriert diesen PC mit deiner E-Mail-Adresse. Geht jederzeit, auch mitten in der Probezeit."));
            hilfe.DropDownItems.Add(Punkt("Über WelraNo", () =>
            {
                // The about dialog is modal to this window and is disposed when it closes.
                using (UeberDialog fenster = new UeberDialog()) { fenster.ShowDialog(this); }
            }, "Version, Copyright, Homepage, Spenden und Notausgang KeePassXC."));

            // The gear item gets its own callbacks for settings and help, which lead to the same
            // handlers as the menu items.
            _zahnrad = Zahnradmenue.Leistenpunkt(new Zahnradoptionen
            {
                Einstellungen = (s, e) => EinstellungenOeffnen(),
                HinweisEinstellungen = "Nach wie vielen Minuten ohne Eingabe sich der Tresor sperrt "
                    + "und ob Bildschirmfotos erlaubt sind.",
                Hilfe = (s, e) => Oberflaeche.HilfeOeffnen(this, null),
                HinweisHilfe = "Öffnet die Hilfe im Browser (F1).",
            });
            _zahnrad.ToolTipText = "Einstellungen, Schriftgröße, Hell oder Dunkel und Hilfe.";

            // The gear item goes last, so it sits after the text menus in the bar.
            _menue.Items.AddRange(new ToolStripItem[] { datei, bearbeiten, ansicht, extras, hilfe, _zahnrad });
            // Tooltips are switched on only for items that are ToolStripMenuItem. Any other item
            // type in the bar is skipped.
            foreach (ToolStripMenuItem menue in _menue.Items.OfType<ToolStripMenuItem>())
            {
                TooltipsZeigen(menue);
            }
        }

        /// <remarks>
        /// Vor dem Anzeigen des Menüs aufgerufen, weil sich die Liste ändern kann, während das Menü zu ist.
        /// </remarks>
        internal void AnsichtAnpassen()
        {
            // When the vault is closed the list is empty, so every type filter and the Favorites
            // item end up hidden.
            List<Eintrag> eintraege = Offen ? _tresor.Eintraege().ToList() : new List<Eintrag>();
            foreach (KeyValuePair<EintragsArt?, ToolStripMenuItem> punkt in _ansichtArten)
            {
                // A lifted comparison. For the null-keyed "all" item it is true when _art is null,
                // so "all" gets the tick only in the Alle view with no type filter.
                punkt.Value.Checked = Offen && punkt.Key == _art && _ansicht == Ansicht.Alle;
                // The "all" item has no key and keeps its Available state. Type items are shown
                // only when at least one entry has that type.
                if (punkt.Key.HasValue)
                {
                    punkt.Value.Available = eintraege.Any(delegate (Eintrag e) { return e.Art == punkt.Key.Value; });
                }
            }
            // The fields are null until MenueBauen has run. The trash item is set in the same
            // place as the favorites item, so one check covers both.
            if (_ansichtFavoriten != null)
            {
                _ansichtFavoriten.Available = eintraege.Any(delegate (Eintrag e) { return e.Favorit; });
                _ansichtFavoriten.Checked = Offen && _ansicht == Ansicht.Favoriten;
                // Trash is offered only while the open vault holds at least one deleted entry.
                _ansichtPapierkorb.Available = Offen && _tresor.AnzahlPapierkorb() > 0;
                _ansichtPapierkorb.Checked = Offen && _ansicht == Ansicht.Papierkorb;
            }
            for (int id = 0; id < _ansichtSortierung.Count; id++)
            {
                // The tick goes to the item whose index equals the stored sort column. If that
                // value is outside 0 to 5, no item is ticked.
                _ansichtSortierung[id].Checked = id == Oberflaeche.Einstellungen.SortierSpalte;
            }
        }

        private void SucheFokussieren()
        {
            // Nothing happens when the vault is locked.
            if (!Offen) { return; }
            _suche.Focus();
            // Selecting all the text lets the next typed character replace the previous query.
            _suche.SelectAll();
        }

        /// <summary>
        /// Recurses only into items that have child items when it is called, enabling hints at
        /// every nested level under the given menu.
        /// </summary>
        private static void TooltipsZeigen(ToolStripMenuItem menue)
        {
            menue.DropDown.ShowItemToolTips = true;
            foreach (ToolStripMenuItem spalte in menue.DropDownItems.OfType<ToolStripMenuItem>().Where(p => p.HasDropDownItems))
            {
                TooltipsZeigen(spalte);
            }
        }

        /// <summary>
        /// Builds a fresh set of entry commands for either the main menu or the context menu. Every
        /// call also adds its delete, favorite and trash items to the shared lists, so both menus
        /// are reached when those lists are updated as a group.
        /// </summary>
        private List<ToolStripItem> EintragsPunkte(bool kontext)
        {
            ToolStripMenuItem kopBenutzer = Punkt("Benutzer kopieren", BenutzerKopieren,
                "Kopiert den Benutzernamen. Die Zwischenablage wird nach der eingestellten Zeit geleert.");
            kopBenutzer.ShortcutKeyDisplayString = "Strg+B";
            ToolStripMenuItem kopPasswort = Punkt("Passwort kopieren", PasswortKopieren,
                "Kopiert das Passwort, ohne es anzuzeigen. Die Zwischenablage wird nach der eingestellten Zeit geleert.");
            kopPasswort.ShortcutKeyDisplayString = "Strg+C";
            // Das Untermenü füllt sich beim Öffnen mit den Feldern des gewählten Eintrags.
            ToolStripMenuItem feld = new ToolStripMenuItem("Feld kopieren")
                { ToolTipText = "Kopiert ein anderes Feld, etwa Kartennummer oder PIN." };
            feld.DropDown.ShowItemToolTips = true;
            // A placeholder so the item has a submenu that can open. Its DropDownOpening handler
            // then fills it from the selected entry.
            feld.DropDownItems.Add(new ToolStripMenuItem("…"));
            feld.DropDownOpening += delegate { FelderEinsetzen(feld); };
            ToolStripMenuItem webseite = Punkt("Webseite öffnen", WebseiteOeffnen,
                "Öffnet die eingetragene Webseite im Browser.");
            webseite.ShortcutKeys = Keys.Control | Keys.U;
            ToolStripMenuItem oeffnenMit = new ToolStripMenuItem("Öffnen mit")
                { ToolTipText = "Öffnet die Webseite einmalig in einem anderen Browser. Gespeichert wird nichts." };
            oeffnenMit.DropDown.ShowItemToolTips = true;
            // This placeholder plays the same role. BrowserMenueFuellen runs each time the submenu
            // opens.
            oeffnenMit.DropDownItems.Add(new ToolStripMenuItem("…")
                { ToolTipText = "Die Browser werden beim Öffnen des Menüs geladen." });
            oeffnenMit.DropDownOpening += delegate { BrowserMenueFuellen(oeffnenMit); };
            ToolStripMenuItem kopTotp = Punkt("TOTP-Code kopieren", TotpKopieren,
                "Kopiert den aktuellen Einmalcode (TOTP) des Eintrags. Die Zwischenablage wird nach der eingestellten Zeit geleert.");
            kopTotp.ShortcutKeyDisplayString = "Strg+T";
            ToolStripMenuItem verlauf = Punkt("Verlauf …", VerlaufOeffnen,
                "Zeigt frühere Fassungen des Eintrags. Eine davon lässt sich als aktuelle wiederherstellen.");
            ToolStripMenuItem leck = Punkt("Auf Datenlecks prüfen", DatenleckEinmaligStart,
                "Prüft das Passwort dieses Eintrags einmalig bei Have I Been Pwned. Gesendet werden nur die ersten 5 Zeichen der Prüfsumme.");
            ToolStripMenuItem aendern = Punkt("Ändern …", Aendern,
                "Öffnet den Eintrag zum Ändern. Die vorige Fassung bleibt im Verlauf.");
            aendern.ShortcutKeys = Keys.Control | Keys.E;
            ToolStripMenuItem loeschen = Punkt("Löschen", Loeschen,
                "Verschiebt den Eintrag in den Papierkorb des Tresors, mehrere gewählte auf einmal.");
            loeschen.ShortcutKeyDisplayString = "Entf";
            // Kept in _loeschenPunkte so delete items from both menus can be changed together.
            _loeschenPunkte.Add(loeschen);
            ToolStripMenuItem favorit = Punkt("Als Favorit markieren", FavoritUmschalten,
                "Setzt einen Stern an den Eintrag. Favoriten findest du links unter „Favoriten“.");
            favorit.ShortcutKeys = Keys.Control | Keys.D;
            // The favorite items from both menus are collected in _favoritPunkte.
            _favoritPunkte.Add(favorit);
            ToolStripMenuItem duplizieren = Punkt("Duplizieren", Duplizieren,
                "Legt eine Kopie des Eintrags an, mit „ (Kopie)“ hinter dem Titel. Der Verlauf wird nicht mitkopiert.");
            ToolStripMenuItem wiederherstellen = Punkt("Wiederherstellen", Wiederherstellen,
                "Holt den Eintrag aus dem Papierkorb zurück in seine frühere Gruppe.");
            // This item calls the same Loeschen handler as the normal delete item.
            ToolStripMenuItem endgueltig = Punkt("Endgültig löschen …", Loeschen,
                "Löscht den Eintrag für immer. Das lässt sich nicht rückgängig machen.");
            endgueltig.ShortcutKeyDisplayString = "Entf";
            ToolStripMenuItem leeren = Punkt("Papierkorb leeren …", PapierkorbLeeren,
                "Löscht alle Einträge im Papierkorb für immer. Das lässt sich nicht rückgängig machen.");
            // The trash items from every call are collected, so both menus can show or hide them
            // as a group.
            _binEintragPunkte.Add(wiederherstellen);
            _binEintragPunkte.Add(endgueltig);
            _binLeerenPunkte.Add(leeren);

            List<ToolStripItem> eintragsPunkte = new List<ToolStripItem>
            {
                kopBenutzer, kopPasswort, feld, webseite, oeffnenMit, kopTotp, new ToolStripSeparator(),
                favorit, verlauf, leck, duplizieren, aendern, loeschen,
            };
            List<ToolStripItem> binPunkte = new List<ToolStripItem> { wiederherstellen, endgueltig, leeren };
            // The context call records all items, separators included, in _kontextPunkte. The
            // main-menu call filters separators out before filling _nurEintrag.
            if (kontext)
            {
                _kontextPunkte.AddRange(eintragsPunkte);
            }
            else
            {
                _nurEintrag.AddRange(eintragsPunkte
                    .Where(delegate (ToolStripItem p) { return !(p is ToolStripSeparator); }));
            }
            // The trash items are added only after that recording, so they are in neither
            // _kontextPunkte nor _nurEintrag and are controlled only through the _bin… lists.
            eintragsPunkte.AddRange(binPunkte);
            // Only some items are kept in fields per menu. The context menu keeps five, and the
            // main menu keeps TOTP and the browser submenu.
            if (kontext)
            {
                _kontextTotp = kopTotp;
                _kontextLeck = leck;
                _kontextWebseite = webseite;
                _kontextOeffnenMit = oeffnenMit;
                _kontextBenutzer = kopBenutzer;
            }
            else
            {
                _menueTotp = kopTotp;
                _menueOeffnenMit = oeffnenMit;
            }
            return eintragsPunkte;
        }

        /// <summary>
        /// The click handler ignores sender and event arguments and just runs the given action.
        /// </summary>
        private ToolStripMenuItem Punkt(string text, System.Action aktion, string hinweis)
        {
            ToolStripMenuItem punkt = new ToolStripMenuItem(text) { ToolTipText = hinweis };
            punkt.Click += delegate { aktion(); };
            return punkt;
        }

        /// <summary>Merkt den Punkt als einen, der nur bei offenem Tresor verfügbar ist.</summary>
        private ToolStripItem NurOffen(ToolStripItem punkt)
        {
            _nurOffen.Add(punkt);
            return punkt;
        }

        internal void ProbezeitAnzeigen()
        {
            // A null text means no trial notice, which hides the label and clears its text.
            string rest = Lizenzstart.ProbezeitStatustext();
            _probezeit.Text = rest ?? string.Empty;
            _probezeit.ToolTipText = Lizenzstart.ProbezeitErklaerung();
            _probezeit.Visible = rest != null;
        }

        /// <remarks>
        /// Auch mitten in der Probezeit, damit sich die Lizenz nicht erst meldet, wenn nichts mehr geht.
        /// </remarks>
        private void LizenzRegistrieren()
        {
            // The trial label is refreshed only when registration reports success.
            if (Lizenzstart.JetztRegistrieren(null))
            {
                ProbezeitAnzeigen();
            }
        }

        /// <remarks>
        /// Die Zeile erscheint erst nach dem Abgleich und springt dann beim Klick auf die Produktseite.
        /// </remarks>
        private void UpdateHinweisAnmelden()
        {
            _neueVersion.Font = new System.Drawing.Font(_statusleiste.Font, System.Drawing.FontStyle.Bold);
            // The new Font object is recorded in _schriften.
            _schriften.Add(_neueVersion.Font);
            _neueVersion.LinkColor = Farbschema.Farbe(System.Drawing.Color.FromArgb(200, 90, 0));
            _neueVersion.Click += delegate
            {
                string ziel = _neueVersion.Tag as string;
                // A missing Tag or a target that fails the check never opens the browser. In that
                // case only the status text names where to look.
                if (IstEigeneSeite(ziel))
                {
                    Oeffnen(ziel);
                }
                else
                {
                    _status.Text = "Die neue Version findest du auf www.hersteller.example.";
                }
            };
            Versionsabgleich.BeimAnzeigen(this, "WelraNo", Oberflaeche.Version,
                Oberflaeche.VersionsAdresse, delegate (Versionsabgleich.NeueVersion neu)
                {
                    _neueVersion.Text = "Neue Version " + neu.Version + " herunterladen";
                    // Der Link springt in den Browser, also nur auf meine eigene Seite.
                    _neueVersion.Tag = neu.Produktseite;
                    _neueVersion.ToolTipText = "Öffnet die Produktseite mit der neuen Version. "
                        + "Dein Tresor bleibt beim Aktualisieren, wie er ist.";
                    _neueVersion.Visible = true;
                });
        }

        /// <summary>
        /// Accepts only an absolute https address on the default port, with no user info and one of
        /// two host names compared case-insensitively. An http address, an address with an explicit
        /// port such as 8443, an address with a user before an at sign, or any other host returns
        /// false. Null and empty also return false.
        /// </summary>
        internal static bool IstEigeneSeite(string ziel)
        {
            Uri uri;
            if (string.IsNullOrEmpty(ziel) || !Uri.TryCreate(ziel, UriKind.Absolute, out uri)
                || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort)
            {
                return false;
            }
            // Zugangsdaten vorm Hostnamen sehen aus wie eine eigene Seite, springen aber woanders hin.
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }
            string host = uri.Host.ToLowerInvariant();
            return host == "hersteller.example" || host == "www.hersteller.example";
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The initial state has to be set here because the handler below reacts only to later
            // changes. The label is hidden whenever it has no text.
            _sperrMeldung.Visible = _sperrMeldung.Text.Length > 0;
            _sperrMeldung.TextChanged += delegate { _sperrMeldung.Visible = _sperrMeldung.Text.Length > 0; };
            Bau.Reihenfolge(_leerKnoepfe, new Control[] { _ersterEintrag, _leerNorton, _sucheLeeren });
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Locks only if the vault is open and the setting is on. Minimizing while the vault is
            // locked does nothing.
            if (WindowState == FormWindowState.Minimized && Offen && Oberflaeche.Einstellungen.SperrenBeimMinimieren)
            {
                Sperren();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // A window handle can be created more than once. The null check makes sure only one
            // channel is started, and it is skipped in the designer and after cleanup or disposal.
            if (_browserKanal == null && !DesignMode && !_aufgeraeumt && !IsDisposed)
            {
                _browserKanal = new BrowserKanal(BrowserBeantworten,
                    System.Threading.SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext(),
                    KanalName, null);
                _browserKanal.Starten();
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // When no vault is loaded, focus goes to the password field so the user can unlock
            // right away.
            if (_tresor == null)
            {
                _passwortFeld.Focus();
            }
            else
            {
                // Mit Suchfeld beginnen, damit sofort getippt werden kann.
                _suche.Focus();
            }
        }
    }
}
