/*
 * A Windows Forms wizard that sets up a password vault in one of three ways: it creates a new KDBX
 * file with a master password and recovery words, it picks an existing file, or it fetches a vault
 * from a server account. All pages are panels built once in the constructor. ZeigeSeite swaps them
 * and wipes the secrets of the page being left, and Weiter dispatches on the current page. The
 * outcome goes back to the caller as an AssistentErgebnis with DialogResult.OK. Long work runs
 * through Task.Run and await, and while it runs, closing is refused and the Next button is
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Abgleich;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>
    /// Anlegen oder Holen, Hauptpasswort, Notfallblatt, Fertig.
    ///
    /// Alle Schritte während des Anlegens und Holens passieren im Assistent,
    /// der Hauptform wird erst das Ergebnis übergeben (Ergebnis → DialogResult.OK).
    /// Vom Fertig-Bildschirm nach dem Anlegen kann der Assistent über
    /// Ergebnis.NortonImportStarten gleich zum Import aus dem Norton-CSV weiterleiten.
    /// </summary>
    internal sealed class EinrichtungsAssistent : Dialog
    {
        /// <summary>
        /// Die drei gezählten Schritte.
        /// </summary>
        private static readonly Seite[] Schritte = { Seite.Willkommen, Seite.Hauptpasswort,
            Seite.Notfallblatt };

        /// <summary>
        /// Willkommen, Hauptpasswort and Notfallblatt are the counted steps in Schritte. Anlegen is
        /// a transit page shown while the vault is written. KontoHolen and FertigGeholt form the
        /// server branch, and Fertig ends the create branch.
        /// </summary>
        private enum Seite
        {
            Willkommen,
            Hauptpasswort,
            Anlegen,
            Notfallblatt,
            Fertig,
            /// <summary>
            /// Zugangsdaten und Speicherort des Servertresors.
            /// </summary>
            KontoHolen,
            /// <summary>
            /// Der Tresor ist vom Server geholt.
            /// </summary>
            FertigGeholt
        }

        /// <summary>
        /// Holds one panel per page. All panels sit stacked in _flaeche, and ZeigeSeite makes
        /// exactly one of them visible.
        /// </summary>
        private readonly Dictionary<Seite, FlowLayoutPanel> _seiten = new Dictionary<Seite, FlowLayoutPanel>();
        /// <summary>
        /// Fixed area that every page fills through DockStyle.Fill, so switching pages does not
        /// resize the window.
        /// </summary>
        private readonly Panel _flaeche = new Panel { Width = 620, Height = 460, Margin = new Padding(0) };
        private readonly Button _zurueck;
        private readonly Button _weiter;
        /// <summary>
        /// Created in the constructor rather than here, because it needs the Hinweise tooltip
        /// component of the base dialog.
        /// </summary>
        private readonly HauptpasswortFelder _hauptpasswort;

        /// <summary>
        /// Target path shared by both branches. SpeicherortPruefen normalizes it and writes it
        /// back, and Anlegen and TresorHolen then read it from here.
        /// </summary>
        private readonly TextBox _pfad = Bau.Feld(440);
        private readonly Label _pfadMeldung = Bau.Meldung();
        /// <summary>
        /// Marquee style, because the duration of the KDF calibration is not known in advance.
        /// </summary>
        private readonly ProgressBar _fortschritt = new ProgressBar { Style = ProgressBarStyle.Marquee, Width = 440 };
        /// <summary>
        /// The page currently shown. OnFormClosing, KnoepfeAnpassen, Weiter and the finally block
        /// of Anlegen all decide by it.
        /// </summary>
        private Seite _aktuell = Seite.Willkommen;

        // Notfallblatt: die 24 Wörter
        private readonly TableLayoutPanel _woerterRaster = new TableLayoutPanel { ColumnCount = 4, RowCount = 6, AutoSize = true,
            Margin = new Padding(0, 4, 0, 8) };
        /// <summary>
        /// One label per recovery word. The grid above has 4 columns and 6 rows, and
        /// WortFelderAnlegen places the labels by that row count.
        /// </summary>
        private readonly Label[] _wortFelder = new Label[Wiederherstellungsschluessel.Woerter];
        /// <summary>
        /// Created here and disposed in Dispose, and shared by every word label.
        /// </summary>
        private readonly Font _wortSchrift = new Font(FontFamily.GenericMonospace, 13f, FontStyle.Bold);
        private readonly CheckBox _verwahrt = new CheckBox { Text = "Ich habe das Notfallblatt ausgedruckt oder abgeschrieben und sicher verwahrt.",
            AutoSize = true, MaximumSize = new Size(580, 0), Margin = new Padding(0, 8, 0, 0) };
        private readonly Label _verwahrtMeldung = Bau.Meldung();

        // Helfer auf der Willkommensseite
        private readonly Figur _willkommenFigur = new Figur { Size = new Size(96, 96) };
        /// <summary>
        /// Guard so the greeting pose plays at most once, and only while the welcome page is still
        /// showing.
        /// </summary>
        private bool _gewunken;
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_gewunken)
            {
                return;
            }
            _gewunken = true;
            if (_aktuell == Seite.Willkommen)
            {
                _willkommenFigur.Zeigen(Figurpose.Gruss);
            }
        }

        // Fertig
        private readonly Label _fertigOrt = Bau.Text("Dein Tresor liegt hier:", 580);
        /// <summary>
        /// FertigZeigen fills this with the vault path once a new vault exists.
        /// </summary>
        private readonly Label _fertigText = Bau.Text(string.Empty, 580);
        private readonly Label _fertigTipp = Bau.Text("Tipp: Dein Tresor ist eine KeePass-Datei. Sollte WelraNo einmal nicht starten, öffnest du ihn mit KeePassXC und deinem Hauptpasswort.", 580);
        private readonly Label _fertigWeiter = Bau.Text("Mit „Los geht's“ öffnest du deinen Tresor und legst dort den ersten Eintrag an. Hast du deine Passwörter bisher im Norton Password Manager, übernimm sie gleich mit „Aus Norton übernehmen …“.", 580);


        /// <summary>
        /// Recovery words of the vault just created. Anlegen sets them and the print button reads
        /// them. WoerterLeeren nulls them entry by entry when the recovery page is left, when
        /// creation fails or when the form closes.
        /// </summary>
        private string[] _woerter;

        /// <summary>
        /// Fertig nach dem Holen vom Server.
        /// </summary>
        private readonly Label _geholtOrt = Bau.Text("Dein Tresor liegt hier:", 580);
        /// <summary>
        /// FertigZeigen(geholt: true) fills this with the path, and the label below with a text
        /// that depends on whether the recovery file was written.
        /// </summary>
        private readonly Label _geholtText = Bau.Text(string.Empty, 580);
        private readonly Label _geholtNotfall = Bau.Text(string.Empty, 580);
        private readonly Label _geholtWeiter = Bau.Text("Mit „Los geht's“ öffnest du deinen Tresor. Er ist so, wie du ihn auf dem Server abgelegt hast.", 580);

        /// <summary>
        /// Replaceable creation step. By default it calibrates the KDF, which is the slow part,
        /// creates the target folder and creates the vault, named after the file name without
        /// extension. For example, …\WelraNo\Tresor.kdbx gives the name "Tresor". Anlegen calls it
        /// on a worker thread, so it must not touch controls.
        /// </summary>
        internal Func<string, GeschuetzterWert, NeuerTresor> TresorAnlegen = (pfad, passwort) =>
        {
            KdfParameter kdf = KdfFuerNeuenTresor();
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            return TresorVerwaltung.Anlegen(pfad, Path.GetFileNameWithoutExtension(pfad), passwort, kdf);
        };

        /// <summary>
        /// TOTP: Der Code-Block nebst zugehöriger Beschriftung wird erst
        /// sichtbar, sobald der Server ihn verlangt.
        /// </summary>
        private readonly TextBox _kServer = Bau.Feld(440);
        /// <summary>
        /// The server, e-mail, password and code fields all belong to the KontoHolen page.
        /// TresorHolen reads them through KontoHolenStarten.
        /// </summary>
        private readonly TextBox _kEmail = Bau.Feld(440);
        private readonly TextBox _kPasswort = Bau.Geheimfeld(440);
        private readonly Label _kCodeBeschriftung = Bau.Beschriftung("Code aus deiner Authenticator-App");
        private readonly TextBox _kCode = Bau.Feld(160);
        private readonly FlowLayoutPanel _kCodeBlock = Bau.Spalte();
        private readonly Label _kOrt = Bau.Text(string.Empty, 580);
        private readonly Label _kMeldung = Bau.Meldung();
        /// <summary>
        /// True while TresorHolen runs. It blocks closing, disables Weiter and makes
        /// KontoHolenStarten ignore further clicks.
        /// </summary>
        private bool _kBeschaeftigt;
        /// <summary>
        /// Set once the server has asked for a TOTP code. Only then does KontoHolenStarten send the
        /// code field.
        /// </summary>
        private bool _kCodeAngefordert;

        /// <summary>
        /// Replaceable factory for the server connection, called with the trimmed address at the
        /// start of TresorHolen.
        /// </summary>
        internal Func<string, ServerVerbindung> Verbindung = adresse => new ServerVerbindung(adresse);

        /// <summary>
        /// Builds every page once, adds all of them hidden to the drawing area, and starts on the
        /// welcome page.
        /// </summary>
        public EinrichtungsAssistent()
        {
            Text = "WelraNo einrichten";
            Hilfeabschnitt = "start";
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            _hauptpasswort = new HauptpasswortFelder(Hinweise);
            _zurueck = Bau.Knopf("Zurück", (s, e) => Zurueck());
            _weiter = Bau.Hauptknopf("Weiter", (s, e) => Weiter());
            _weiter.Margin = new Padding(0);
            Hinweise.SetToolTip(_zurueck, "Zurück zum vorigen Schritt. Ein schon eingegebenes Hauptpasswort tippst du danach noch einmal.");

            // Pre-fills the default location. It is only validated when the user moves on.
            _pfad.Text = StandardPfad;

            _seiten[Seite.Willkommen] = WillkommenSeite();
            _seiten[Seite.Hauptpasswort] = Seitenspalte(Seite.Hauptpasswort, "Hauptpasswort festlegen",
                "Das Hauptpasswort ist der einzige Schlüssel zu deinem Tresor. Niemand kann es dir zurücksetzen. Für den Notfall bekommst du gleich danach ein Notfallblatt.", _hauptpasswort);
            Hinweise.SetToolTip(_fortschritt, "Läuft, bis der Tresor gespeichert ist. Schließen geht erst danach.");
            _seiten[Seite.Anlegen] = Seitenspalte(Seite.Anlegen, "Tresor wird angelegt",
                "Das dauert ein paar Sekunden. Dabei wird gemessen, wie stark dieser Rechner das Hauptpasswort schützen kann.", _fortschritt);
            WortFelderAnlegen();
            _seiten[Seite.Notfallblatt] = NotfallblattSeite();
            // Must be set before FertigSeite runs, because FertigSeite copies this tooltip onto
            // _fertigOrt.
            Hinweise.SetToolTip(_fertigText, "Hier liegt dein Tresor. Daneben liegen die Sicherung (.bak) und die Notfalldatei (.notfall).");
            _seiten[Seite.Fertig] = FertigSeite();
            _seiten[Seite.KontoHolen] = KontoHolenSeite();
            _seiten[Seite.FertigGeholt] = FertigGeholtSeite();

            // Every page fills the area and starts hidden, and ZeigeSeite later shows exactly one.
            foreach (FlowLayoutPanel seite in _seiten.Values)
            {
                seite.Dock = DockStyle.Fill;
                seite.Visible = false;
                _flaeche.Controls.Add(seite);
            }

            FlowLayoutPanel spalte = Bau.Spalte();
            spalte.Controls.Add(_flaeche);
            FlowLayoutPanel leiste = Bau.Zeile(_zurueck, _weiter);
            leiste.Margin = new Padding(0, 12, 0, 0);
            leiste.Anchor = AnchorStyles.Right;
            spalte.Controls.Add(leiste);
            Controls.Add(spalte);
            // Enter triggers Weiter on every page, so the same page-dependent dispatch applies.
            AcceptButton = _weiter;

            // Refreshes the button state and the Next tooltip on every edit in the password
            // fields.
            _hauptpasswort.Geaendert += (s, e) => KnoepfeAnpassen();
            ZeigeSeite(Seite.Willkommen);
        }

        /// <summary>
        /// Was der Assistent herausgibt. Null, wenn das Schließkreuz gedrückt wurde.
        /// </summary>
        public AssistentErgebnis Ergebnis { get; private set; }

        internal static string StandardPfad
        {
            // Resolves to the user's Documents folder plus WelraNo\Tresor.kdbx.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "WelraNo", "Tresor.kdbx"); }
        }

        /// <summary>
        /// Der KDF-Aufwand für einen neuen Tresor.
        /// </summary>
        internal static KdfParameter KdfFuerNeuenTresor()
        {
            // Measures against the PC target duration with a fixed second parameter. The
            // measurement takes time, which is why Anlegen runs it on a worker thread through
            // TresorAnlegen.
            return KdfKalibrierung.Messen(KdfKalibrierung.ZielDauerPc, 67108864ul);
        }

        /// <summary>
        /// Decides whether the window may close and what result a close through the X returns.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Während des Anlegens geht nichts zu — sonst läge der Tresor ohne
            // Zugang auf der Platte. Dasselbe gilt fürs Holen vom Server.
            if (_aktuell == Seite.Anlegen || _kBeschaeftigt)
            {
                e.Cancel = true;
                return;
            }
            // Warns only when a vault was created in this session (opening an existing file leaves
            // Tresor null), the recovery page is showing and the checkbox is unset. Any answer
            // other than Yes keeps the window open.
            if (Ergebnis != null && Ergebnis.Tresor != null && _aktuell == Seite.Notfallblatt
                && !_verwahrt.Checked
                && Meldung.Zeige(this, "Ohne Notfallblatt kommst du bei vergessenem Hauptpasswort nicht mehr an deine Passwörter. Du kannst es später über Datei → Notfallblatt drucken nachholen. Trotzdem schließen?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            if (Ergebnis != null)
            {
                // Der Tresor ist da. Ein Beenden über das Kreuz heißt „so bleibt es“,
                // nicht „später noch einmal von vorn“.
                DialogResult = DialogResult.OK;
            }
            // The base call comes last, so a Cancel set above still takes effect.
            base.OnFormClosing(e);
        }

        /// <summary>
        /// However the window closes, it wipes the master password fields, the server password, the
        /// TOTP code and the recovery words.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _hauptpasswort.Leeren();
            _kPasswort.Clear();
            _kCode.Clear();
            WoerterLeeren();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Disposes the word font and the helper figure, both created by this class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _wortSchrift.Dispose();
                _willkommenFigur.Dispose();
            }
            base.Dispose(disposing);
        }

        // --- Seitenaufbau --------------------------------------------------

        private FlowLayoutPanel WillkommenSeite()
        {
            LinkLabel vorhanden = new LinkLabel { Text = "Ich habe schon einen Tresor (KDBX-Datei) und will ihn öffnen", AutoSize = true,
                Margin = new Padding(0, 12, 0, 0) };
            // This shortcut skips every step: VorhandenenOeffnen closes the wizard straight away
            // with only a path.
            vorhanden.LinkClicked += (s, e) => VorhandenenOeffnen();
            Hinweise.SetToolTip(vorhanden, "Zum Beispiel einen Tresor von einem anderen Rechner. Er muss mit WelraNo angelegt worden sein.");

            Button aendern = Bau.Knopf("Ändern …", (s, e) => SpeicherortWaehlen());
            _pfad.Anchor = AnchorStyles.Left;
            Hinweise.SetToolTip(aendern, "Anderen Ordner oder Dateinamen wählen.");
            Hinweise.SetToolTip(_pfad, "Hier liegt der verschlüsselte Tresor. Daneben legt das Programm eine Sicherung (.bak) und die Notfalldatei (.notfall) ab.");
            Hinweise.SetToolTip(_pfadMeldung, "Was am gewählten Speicherort nicht passt.");

            LinkLabel vomServer = new LinkLabel { Text = "Ich habe schon ein Konto auf einem Server", AutoSize = true,
                Margin = new Padding(0, 12, 0, 0) };
            vomServer.LinkClicked += (s, e) => KontoSeiteZeigen();
            Hinweise.SetToolTip(vomServer, "Holt deinen Tresor von deinem Server auf diesen Rechner. Du brauchst Serveradresse, E-Mail-Adresse und Hauptpasswort deines Kontos.");

            // The welcome page holds the path row with its message line, then the server link and
            // the existing-file link.
            FlowLayoutPanel seite = Seitenspalte(Seite.Willkommen, "Willkommen",
                "Deine Passwörter liegen verschlüsselt in einem Tresor auf diesem Rechner, ohne Konto und ohne Server. Wo soll der Tresor liegen? Der Vorschlag in deinen Dokumenten passt für die meisten.",
                Bau.Zeile(_pfad, aendern), _pfadMeldung, vomServer, vorhanden);
            // Der Helfer gehört an den Rand der Seite, neben die Überschrift.
            Hinweise.SetToolTip(_willkommenFigur, "Dein Helfer begrüßt dich.");
            seite.Controls.Add(_willkommenFigur);
            // Moving the figure to index 0 puts it before the heading in flow order.
            seite.Controls.SetChildIndex(_willkommenFigur, 0);
            return seite;
        }

        private FlowLayoutPanel NotfallblattSeite()
        {
            // Reads _woerter and Ergebnis.Pfad. Both are set by a successful Anlegen before this
            // page is shown.
            Button druckknopf = Bau.Knopf("Drucken …", (s, e) =>
            {
                using (NotfallblattDruck druck = new NotfallblattDruck(_woerter, Ergebnis.Pfad))
                {
                    druck.Drucken(this);
                }
            });
            Hinweise.SetToolTip(druckknopf, "Druckt das Notfallblatt mit den 24 Wörtern und einer kurzen Anleitung.");
            Hinweise.SetToolTip(_verwahrt, "Erst mit Haken geht es weiter. Die Wörter verschwinden danach aus diesem Fenster.");
            Hinweise.SetToolTip(_verwahrtMeldung, "Was noch fehlt, bevor es weitergeht.");
            // Clears the warning once the box is checked. Unchecking it again does not bring the
            // warning back.
            _verwahrt.CheckedChanged += (s, e) =>
            {
                if (_verwahrt.Checked)
                {
                    _verwahrtMeldung.Text = string.Empty;
                }
            };
            return Seitenspalte(Seite.Notfallblatt, "Dein Notfallblatt",
                "Mit diesen 24 Wörtern kommst du an deinen Tresor, falls du das Hauptpasswort vergisst. Drucke das Blatt oder schreib die Wörter ab. Später kannst du es über Datei → Notfallblatt drucken noch einmal drucken.",
                _woerterRaster, druckknopf, _verwahrt, _verwahrtMeldung);
        }

        private FlowLayoutPanel FertigSeite()
        {
            // Sets the import flag on Ergebnis and closes with OK. The Fertig page is only reached
            // after creation, so Ergebnis is set here.
            Button nortonImport = Bau.Knopf("Aus Norton übernehmen …", (s, e) =>
            {
                Ergebnis.NortonImportStarten = true;
                DialogResult = DialogResult.OK;
            });
            nortonImport.Margin = new Padding(0, 8, 0, 0);
            Hinweise.SetToolTip(nortonImport, "Schließt den Assistenten und öffnet gleich den Import.\nDu brauchst dafür einen CSV-Export aus dem Norton Password Manager.");
            _fertigOrt.Margin = new Padding(0);
            // Relies on the constructor having set the tooltip of _fertigText before this method
            // was called.
            Hinweise.SetToolTip(_fertigOrt, Hinweise.GetToolTip(_fertigText));
            Hinweise.SetToolTip(_fertigTipp, "Der Notausgang, falls dieses Programm einmal nicht startet. Mehr dazu in der Hilfe unter „Notausgang KeePassXC“.");
            Hinweise.SetToolTip(_fertigWeiter, "„Los geht's“ öffnet den Tresor. Ist er leer, legst du dort mit „Ersten Eintrag anlegen“ los.");
            return Seitenspalte(Seite.Fertig, "Fertig", null,
                _fertigOrt, _fertigText, _fertigTipp, _fertigWeiter, nortonImport);
        }

        private FlowLayoutPanel FertigGeholtSeite()
        {
            _geholtOrt.Margin = new Padding(0);
            Hinweise.SetToolTip(_geholtOrt, "Hier liegt der Tresor, den du vom Server geholt hast.");
            // Copies the tooltip that was set on _geholtOrt one line above.
            Hinweise.SetToolTip(_geholtText, Hinweise.GetToolTip(_geholtOrt));
            Hinweise.SetToolTip(_geholtNotfall, "Das Notfallblatt öffnet deinen Tresor auf jedem PC, falls du das Hauptpasswort vergisst. Gedruckt wird es über Datei → Notfallblatt drucken.");
            Hinweise.SetToolTip(_geholtWeiter, "„Los geht's“ öffnet den Tresor.");
            return Seitenspalte(Seite.FertigGeholt, "Fertig", null,
                _geholtOrt, _geholtText, _geholtNotfall, _geholtWeiter);
        }

        /// <summary>
        /// Builds a page column with a heading, an optional explanation and the given controls, in
        /// that order.
        /// </summary>
        private FlowLayoutPanel Seitenspalte(Seite seite, string titel, string text, params Control[] inhalt)
        {
            FlowLayoutPanel spalte = Bau.Spalte();
            // Außerhalb von Flow-/TableLayoutPanel ohne AutoSize bekommen die Steuerelemente
            // ihre natürliche Größe und würden links über das Fenster hinausragen.
            spalte.AutoSize = false;
            Label ueberschrift = new Label { Text = titel, AutoSize = true,
                Font = new Font(Font.FontFamily, Font.Size * 1.5f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 10) };
            // The position in Schritte gives the step text. For example, Hauptpasswort is at index
            // 1, which gives "Schritt 2 von 3". Pages not in Schritte get the fixed texts below,
            // and Fertig gets the last fallback.
            int schrittNr = Array.IndexOf(Schritte, seite);
            Hinweise.SetToolTip(ueberschrift, schrittNr >= 0 ? ("Schritt " + (schrittNr + 1) + " von " + Schritte.Length + ".")
                : seite == Seite.FertigGeholt ? "Der Tresor ist geholt."
                : seite == Seite.KontoHolen ? "Der Tresor kommt von deinem Server auf diesen Rechner."
                : seite == Seite.Anlegen ? "Nach Schritt 2: der Tresor wird gespeichert." : "Alle drei Schritte erledigt.");
            spalte.Controls.Add(ueberschrift);
            if (text != null)
            {
                Label erklaerung = Bau.Text(text, 580);
                // The explanation shows the same tooltip as its heading.
                Hinweise.SetToolTip(erklaerung, Hinweise.GetToolTip(ueberschrift));
                spalte.Controls.Add(erklaerung);
            }
            spalte.Controls.AddRange(inhalt);
            return spalte;
        }

        // --- Seitenwechsel -------------------------------------------------

        private void ZeigeSeite(Seite seite)
        {
            // Geheime Werte räumt die Seite selbst ab, die sie wegschickt.
            if (_aktuell == Seite.Hauptpasswort && seite != Seite.Hauptpasswort)
            {
                // Leaving the password page wipes its fields. Anlegen takes the password as a
                // GeschuetzterWert before it switches to the Anlegen page, so the wipe does not
                // affect creation.
                _hauptpasswort.Leeren();
            }
            if (_aktuell == Seite.KontoHolen && seite != Seite.KontoHolen)
            {
                // Wiped on every exit from KontoHolen, including after a successful fetch.
                // TresorHolen has already received the password as a string by then.
                _kPasswort.Clear();
                _kCode.Clear();
            }
            if (_aktuell == Seite.Notfallblatt && seite != Seite.Notfallblatt)
            {
                // Leaving the recovery page removes the words from the labels and from memory, so
                // they cannot be shown again in this window.
                WoerterLeeren();
            }
            _aktuell = seite;
            foreach (KeyValuePair<Seite, FlowLayoutPanel> paar in _seiten)
            {
                // Exactly one panel stays visible: the one for the requested page.
                paar.Value.Visible = paar.Key == seite;
            }
            KnoepfeAnpassen();
        }

        private void KnoepfeAnpassen()
        {
            // Back is offered only on the two pages that Zurueck can leave, and both lead to
            // Willkommen.
            _zurueck.Visible = _aktuell == Seite.Hauptpasswort || _aktuell == Seite.KontoHolen;
            // Next is disabled while the vault is being created and while a fetch is running.
            _weiter.Enabled = _aktuell != Seite.Anlegen && !_kBeschaeftigt;
            // The caption changes per page: "Los geht's" on both finish pages, "Tresor holen" on
            // the server page, and "Weiter" elsewhere.
            _weiter.Text = _aktuell == Seite.Fertig || _aktuell == Seite.FertigGeholt ? "Los geht's"
                : _aktuell == Seite.KontoHolen ? "Tresor holen" : "Weiter";
            Hinweise.SetToolTip(_weiter, WeiterHinweis());
        }

        /// <summary>
        /// Sagt, was „Weiter“ auf der gerade gezeigten Seite tut und
        /// unter welchen Bedingungen es geht.
        /// </summary>
        private string WeiterHinweis()
        {
            // The default branch covers Willkommen.
            switch (_aktuell)
            {
                case Seite.Hauptpasswort:
                    return "Legt den Tresor mit diesem Hauptpasswort an.\nGeht, sobald die Stärke mindestens „mittel“ ist und die Wiederholung passt.";
                case Seite.Notfallblatt:
                    return "Geht weiter, sobald der Haken beim Notfallblatt gesetzt ist.";
                case Seite.KontoHolen:
                    return "Meldet dich beim Server an, lädt deinen Tresor und speichert ihn am Speicherort.";
                case Seite.FertigGeholt:
                    return "Schließt den Assistenten und öffnet deinen Tresor.";
                case Seite.Anlegen:
                    return "Geht von selbst weiter, sobald der Tresor angelegt ist.";
                case Seite.Fertig:
                    return "Schließt den Assistenten und öffnet deinen Tresor. Dort legst du deinen ersten Eintrag an.";
                default:
                    return "Prüft den Speicherort und geht weiter zum Hauptpasswort.";
            }
        }

        private void Zurueck()
        {
            // Returns to the welcome page, where the path can be changed. Other pages ignore the
            // call.
            if (_aktuell == Seite.Hauptpasswort || _aktuell == Seite.KontoHolen)
            {
                ZeigeSeite(Seite.Willkommen);
            }
        }

        // --- Aktionen ------------------------------------------------------

        private void Weiter()
        {
            // Runs the action for the current page. Pages without a case, such as Anlegen, do
            // nothing.
            switch (_aktuell)
            {
                case Seite.Willkommen:
                    if (SpeicherortPruefen())
                    {
                        ZeigeSeite(Seite.Hauptpasswort);
                    }
                    break;
                case Seite.Hauptpasswort:
                    // Creation starts only when the password fields pass their check.
                    if (_hauptpasswort.PruefenUndZeigen())
                    {
                        Anlegen();
                    }
                    break;
                case Seite.KontoHolen:
                    KontoHolenStarten();
                    break;
                case Seite.Notfallblatt:
                    // The checkbox gates moving on. Without it, a message appears and focus goes
                    // to the box.
                    if (_verwahrt.Checked)
                    {
                        FertigZeigen();
                    }
                    else
                    {
                        _verwahrtMeldung.Text = "Setz zuerst den Haken: Erst wenn das Notfallblatt sicher verwahrt ist, geht es weiter.";
                        _verwahrt.Focus();
                    }
                    break;
                case Seite.Fertig:
                case Seite.FertigGeholt:
                    // Both finish pages have Ergebnis set, so OK hands it to the caller.
                    DialogResult = DialogResult.OK;
                    break;
            }
        }

        /// <summary>
        /// Normalizes and checks the target path, and returns false with a message in _pfadMeldung.
        /// For example, "  D:\Daten\mein  " becomes "D:\Daten\mein.kdbx". A relative path resolves
        /// against the current directory, and an empty field fails in GetFullPath with an
        /// ArgumentException.
        /// </summary>
        private bool SpeicherortPruefen()
        {
            string pfad = _pfad.Text.Trim();
            try
            {
                pfad = Path.GetFullPath(pfad);
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                _pfadMeldung.Text = "Das ist kein gültiger Dateipfad.";
                return false;
            }
            // The check ignores case, so "X.KDBX" is kept as it is.
            if (!pfad.EndsWith(".kdbx", StringComparison.OrdinalIgnoreCase))
            {
                pfad += ".kdbx";
            }
            // An existing file is refused, so neither creation nor the fetch ever writes over a
            // file that was there before.
            if (File.Exists(pfad))
            {
                _pfadMeldung.Text = "Dort liegt schon eine Datei. Öffne sie unten über „Ich habe schon einen Tresor“ oder wähle einen anderen Namen.";
                return false;
            }
            // The normalized path is written back, because every later step reads it from
            // _pfad.Text.
            _pfad.Text = pfad;
            _pfadMeldung.Text = string.Empty;
            return true;
        }

        private void SpeicherortWaehlen()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "KeePass-Tresor (*.kdbx)|*.kdbx" })
            {
                dialog.FileName = Path.GetFileName(_pfad.Text);
                dialog.InitialDirectory = Path.GetDirectoryName(_pfad.Text);
                // No overwrite prompt here, because SpeicherortPruefen rejects existing files
                // later.
                dialog.OverwritePrompt = false;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The chosen name is only checked on Weiter or on the server link.
                    _pfad.Text = dialog.FileName;
                }
            }
        }

        private void VorhandenenOeffnen()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "KeePass-Tresor (*.kdbx)|*.kdbx",
                Title = "Vorhandenen Tresor öffnen" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // Only the path is returned. Tresor and Schluessel stay null, which also keeps
                // OnFormClosing from showing the recovery-sheet warning.
                Ergebnis = new AssistentErgebnis { Pfad = dialog.FileName };
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Der lange Schritt. Die Kalibrierung misst den KDF-Aufwand — im
        /// Hintergrundthread, damit die Oberfläche (auch die kreisende Leiste)
        /// weiterläuft.
        /// </summary>
        private async void Anlegen()
        {
            // Runs as async void from Weiter. Everything after each await continues on the UI
            // thread.
            _pfadMeldung.Text = string.Empty;
            // Lag dort schon vorher eine Datei, ist sie nach einem Fehlschlag
            // kein liegengebliebener Rest dieses Versuchs.
            string pfad = _pfad.Text;
            // Records whether a file was already there, so that a file found after a failure can
            // be attributed to this attempt.
            bool warDa = DateiDa(pfad);
            // The password is taken before ZeigeSeite(Anlegen) wipes the fields, and it is
            // disposed only after the awaited work has finished.
            using (GeschuetzterWert passwort = _hauptpasswort.Passwort())
            {
                ZeigeSeite(Seite.Anlegen);
                NeuerTresor neu = null;
                try
                {
                    // Copies the delegate to a local, so the worker uses the value current at this
                    // moment.
                    Func<string, GeschuetzterWert, NeuerTresor> anlegen = TresorAnlegen;
                    // Runs calibration and writing on a worker thread, so the marquee keeps
                    // moving.
                    neu = await Task.Run(() => anlegen(pfad, passwort));
                    // The key is wrapped into a GeschuetzterWert, and then the raw array is
                    // zeroed.
                    Ergebnis = new AssistentErgebnis
                    {
                        Pfad = pfad,
                        Tresor = neu.Tresor,
                        Schluessel = GeschuetzterWert.AusBytes(neu.Schluessel)
                    };
                    Array.Clear(neu.Schluessel, 0, neu.Schluessel.Length);
                    // The words are kept by reference for display and printing, and WoerterLeeren
                    // clears them later.
                    _woerter = neu.Woerter;
                    WoerterZeigen();
                    Protokoll.Ereignis("Tresor angelegt");
                    // Leaving the Anlegen page here means the finally block below does not send
                    // the user back.
                    ZeigeSeite(Seite.Notfallblatt);
                }
                catch (Exception e)
                {
                    Protokoll.Fehler("Tresor anlegen", e);
                    // neu is null when the delegate itself threw. It is set when a step after it
                    // failed, and then its key, words and vault are wiped too.
                    Verwerfen(neu);
                    // IO, access and KDBX errors get the message about the location, and
                    // everything else gets a generic retry message.
                    bool eigenerFehlschlag = e is IOException || e is UnauthorizedAccessException || e is KdbxFehler;
                    _pfadMeldung.Text = eigenerFehlschlag
                        ? "Der Tresor ließ sich hier nicht anlegen. Prüfe, ob du in diesen Ordner schreiben darfst, oder wähle einen anderen Speicherort."
                        : "Beim Anlegen ist etwas Unerwartetes schiefgegangen. Versuch es noch einmal, am besten mit einem anderen Speicherort oder Dateinamen.";
                    // The leftover hint appears only if the file was absent before and exists now.
                    if (!warDa && DateiDa(pfad))
                    {
                        _pfadMeldung.Text += " Dabei ist eine unvollständige Tresordatei ohne Notfallblatt liegen geblieben. Lösche sie, bevor du es dort noch einmal versuchst, oder wähle einen anderen Dateinamen.";
                    }
                }
                finally
                {
                    // Auch im Fehlerfall nicht am Anlegeschritt stehenbleiben.
                    if (_aktuell == Seite.Anlegen)
                    {
                        // After a failure the user lands on the welcome page, where _pfadMeldung
                        // shows the message.
                        ZeigeSeite(Seite.Willkommen);
                    }
                }
            }
        }

        private static bool DateiDa(string pfad)
        {
            // An empty or null path counts as absent and never reaches File.Exists.
            return !string.IsNullOrEmpty(pfad) && File.Exists(pfad);
        }

        /// <summary>
        /// Räumt Ergebnis, Schlüssel, Wörter und Tresor eines gescheiterten Anlegens ab.
        /// </summary>
        private void Verwerfen(NeuerTresor neu)
        {
            // The key held by Ergebnis is disposed before the result is dropped.
            if (Ergebnis != null)
            {
                if (Ergebnis.Schluessel != null)
                {
                    Ergebnis.Schluessel.Dispose();
                }
                Ergebnis = null;
            }
            // Clears the shown words. The loop below also covers the case where neu.Woerter was
            // never assigned to _woerter.
            WoerterLeeren();
            if (neu == null)
            {
                return;
            }
            if (neu.Schluessel != null)
            {
                Array.Clear(neu.Schluessel, 0, neu.Schluessel.Length);
            }
            if (neu.Woerter != null)
            {
                for (int n = 0; n < neu.Woerter.Length; n++)
                {
                    neu.Woerter[n] = null;
                }
            }
            if (neu.Tresor != null)
            {
                neu.Tresor.Dispose();
            }
        }

        private void FertigZeigen(bool geholt = false, bool notfallDa = false)
        {
            // Both branches read Ergebnis.Pfad, so Ergebnis must already be set.
            if (geholt)
            {
                _geholtText.Text = Ergebnis.Pfad;
                _geholtNotfall.Text = notfallDa
                    ? "Das Notfallblatt, das du schon hast, gilt auch für diesen PC. Fehlt es dir, druckst du es über Datei → Notfallblatt drucken noch einmal."
                    : "Die Notfalldatei ließ sich hier nicht anlegen. Über Datei → Notfallblatt drucken holst du das nach, das Blatt gilt für alle deine PCs.";
                ZeigeSeite(Seite.FertigGeholt);
                return;
            }
            _fertigText.Text = Ergebnis.Pfad;
            ZeigeSeite(Seite.Fertig);
        }

        // --- Notfallblatt-Wörter -------------------------------------------

        private void WortFelderAnlegen()
        {
            // Creates the labels once. WoerterZeigen and WoerterLeeren only change their text.
            for (int i = 0; i < _wortFelder.Length; i++)
            {
                _wortFelder[i] = new Label { AutoSize = true, Font = _wortSchrift, Margin = new Padding(0, 4, 18, 4) };
                Hinweise.SetToolTip(_wortFelder[i], "Wort " + (i + 1) + " von " + _wortFelder.Length + ". Die Reihenfolge zählt.");
                // Spaltenweise gefüllt, damit von oben gelesen werden kann.
                _woerterRaster.Controls.Add(_wortFelder[i], i / _woerterRaster.RowCount, i % _woerterRaster.RowCount);
            }
        }

        private void WoerterZeigen()
        {
            for (int i = 0; i < _wortFelder.Length; i++)
            {
                // The two-digit number keeps the order visible. For example, the third word shows
                // as "03 …".
                _wortFelder[i].Text = (i + 1).ToString("00") + " " + _woerter[i];
            }
        }

        /// <summary>
        /// Works when no words are set. It blanks the labels and nulls each array entry before
        /// dropping the reference.
        /// </summary>
        private void WoerterLeeren()
        {
            foreach (Label feld in _wortFelder)
            {
                feld.Text = string.Empty;
            }
            if (_woerter != null)
            {
                for (int i = 0; i < _woerter.Length; i++)
                {
                    _woerter[i] = null;
                }
            }
            _woerter = null;
        }

        // --- Tresor vom Server holen ---------------------------------------

        private FlowLayoutPanel KontoHolenSeite()
        {
            // Pre-fills the server address from the settings.
            _kServer.Text = Einstellungen.ServerVorgabe(Oberflaeche.Einstellungen);
            Hinweise.SetToolTip(_kServer, "Adresse des Servers. Vorgegeben ist der Abgleichserver des Anbieters (" + Einstellungen.StandardServer + "); einen eigenen Server trägst du hier ein.");
            Hinweise.SetToolTip(_kEmail, "Die E-Mail-Adresse, mit der dein Konto angelegt wurde.");
            Hinweise.SetToolTip(_kPasswort, "Dein Hauptpasswort. Es verlässt diesen Rechner nicht, der Server bekommt nur einen daraus abgeleiteten Schlüssel.");
            Hinweise.SetToolTip(_kCode, "Der sechsstellige Code aus deiner Authenticator-App.");
            Hinweise.SetToolTip(_kCodeBeschriftung, Hinweise.GetToolTip(_kCode));
            Hinweise.SetToolTip(_kOrt, "Hier wird der Tresor gespeichert. Den Ort änderst du über „Zurück“ auf der Willkommensseite.");
            Hinweise.SetToolTip(_kMeldung, "Was beim Holen des Tresors nicht geklappt hat.");
            _kCodeBlock.Padding = Padding.Empty;
            _kCodeBlock.Margin = Padding.Empty;
            // Adds the code label and field only if the block is still empty.
            if (_kCodeBlock.Controls.Count == 0)
            {
                _kCodeBlock.Controls.Add(_kCodeBeschriftung);
                _kCodeBlock.Controls.Add(_kCode);
            }
            // The code block stays hidden until the server asks for a code.
            _kCodeBlock.Visible = _kCodeAngefordert = false;
            return Seitenspalte(Seite.KontoHolen, "Tresor vom Server holen",
                "Melde dich mit deinem Konto an. Dein Tresor wird auf diesen Rechner geladen und mit deinem Hauptpasswort geöffnet.",
                KLabel("Serveradresse", _kServer), _kServer, KLabel("E-Mail-Adresse", _kEmail), _kEmail,
                KLabel("Hauptpasswort", _kPasswort), PasswortFeld.Zeile(_kPasswort, Hinweise),
                _kCodeBlock, _kMeldung, _kOrt);
        }

        /// <summary>
        /// Copies the field's tooltip onto its label, so the field's tooltip must be set before
        /// this call, as it is above.
        /// </summary>
        private Label KLabel(string text, Control feld)
        {
            Label beschriftung = Bau.Beschriftung(text);
            Hinweise.SetToolTip(beschriftung, Hinweise.GetToolTip(feld));
            return beschriftung;
        }

        private void KontoSeiteZeigen()
        {
            // Der Speicherort wird auf der Willkommensseite gewählt und hier geprüft.
            if (!SpeicherortPruefen())
            {
                return;
            }
            _kOrt.Text = "Speicherort: " + _pfad.Text;
            _kMeldung.Text = string.Empty;
            // After switching, focus goes to the server field if it is empty, otherwise to the
            // e-mail field if that is empty, otherwise to the password field.
            ZeigeSeite(Seite.KontoHolen);
            (_kServer.Text.Length == 0 ? _kServer : _kEmail.Text.Length == 0 ? _kEmail : _kPasswort).Focus();
        }

        /// <summary>
        /// Testzugang: setzt den Speicherort.
        /// </summary>
        internal void KontoFelderSetzen(string speicherort)
        {
            // Sets the raw path. TresorHolen still runs it through SpeicherortPruefen.
            _pfad.Text = speicherort;
        }

        /// <summary>
        /// Test accessors for the message line, the current page name and whether a TOTP code is
        /// being asked for.
        /// </summary>
        internal string KontoMeldung => _kMeldung.Text;
        internal string AktuelleSeite => _aktuell.ToString();
        internal bool KontoCodeSichtbar => _kCodeAngefordert;

        /// <summary>
        /// Click handler as async void around TresorHolen. The busy check drops clicks while a
        /// fetch runs.
        /// </summary>
        private async void KontoHolenStarten()
        {
            if (_kBeschaeftigt)
            {
                return;
            }
            await TresorHolen(_kServer.Text.Trim(), _kEmail.Text.Trim(), _kPasswort.Text,
                _kCodeAngefordert ? _kCode.Text.Trim() : null);
        }

        /// <summary>
        /// Meldet sich beim Server an, lädt den Tresor, öffnet ihn mit dem Hauptpasswort
        /// und speichert ihn am Speicherort. Scheitert es danach, wird die geschriebene
        /// Datei wieder entfernt und die Sitzung abgemeldet.
        /// </summary>
        internal async Task<bool> TresorHolen(string server, string email, string passwort, string code)
        {
            // Order of work: pre-login data, key derivation, login, download, decryption, save to
            // disk, recovery file, account data, settings, result. The flags below record progress
            // so that the finally block can undo it.
            _kMeldung.Text = string.Empty;
            // Server and e-mail are trimmed, the password is not. All three must be non-empty.
            if (server.Length == 0 || email.Length == 0 || passwort.Length == 0)
            {
                _kMeldung.Text = "Trag Serveradresse, E-Mail-Adresse und Hauptpasswort ein.";
                return false;
            }
            // Runs the same path check as the welcome page and shows its message here.
            if (!SpeicherortPruefen())
            {
                // Die Datei-Meldung landet in der Meldungszeile des Holen-Dialogs.
                _kMeldung.Text = _pfadMeldung.Text;
                return false;
            }
            string pfad = _pfad.Text;
            // Set before the first await and cleared in the finally block, so closing and Next
            // stay blocked for the whole run.
            _kBeschaeftigt = true;
            KnoepfeAnpassen();
            byte[] anmeldeschluessel = null;
            byte[] zusammengesetzt = null;
            Tresor tresor = null;
            // true: der Tresor ist am Speicherort geschrieben.
            bool tresorSteht = false;
            // true: daneben liegt die Notfalldatei.
            bool notfalldateiDa = false;
            // Becomes true after a successful login, so a later failure logs the session out
            // again.
            bool abmeldungNoetig = false;
            ServerVerbindung verbindung = null;
            try
            {
                verbindung = Verbindung(server);
                using (GeschuetzterWert pw = GeschuetzterWert.AusText(passwort))
                {
                    // The server returns salt, iterations and memory for this e-mail. The login
                    // key is derived from them on a worker thread.
                    VorabAntwort vorab = await verbindung.Vorab(email);
                    anmeldeschluessel = await Task.Run(() => Anmeldeschluessel.Ableiten(pw, vorab.Salz, vorab.Iterationen, vorab.Speicher));
                    // Sends the derived key, the machine name and the code if one was given.
                    await verbindung.Anmelden(email, anmeldeschluessel, Environment.MachineName,
                        string.IsNullOrEmpty(code) ? null : code);
                    abmeldungNoetig = true;
                    ServerDatei datei = await verbindung.Laden();
                    // Derives the composite key from the same password. It opens the downloaded
                    // KDBX and, if everything succeeds, goes into Ergebnis.
                    zusammengesetzt = ZusammengesetzterSchluessel.AusHauptpasswort(pw);
                    try
                    {
                        tresor = await Task.Run(() => KdbxDatei.Lesen(datei.Daten, zusammengesetzt));
                    }
                    catch (KdbxFehler e)
                    {
                        // Each KDBX error kind gets its own message. The return still runs the
                        // finally block, which logs out and disposes.
                        _kMeldung.Text = e.Art == KdbxFehlerArt.FalschesHauptpasswort
                            ? "Das Hauptpasswort öffnet den Tresor vom Server nicht."
                            : e.Art == KdbxFehlerArt.NichtUnterstuetzt
                                ? "Der Tresor auf dem Server hat ein Format, das dieses Programm nicht öffnet. " + e.Message
                                : "Der Tresor auf dem Server ist beschädigt und lässt sich nicht lesen. Das Hauptpasswort ist nicht der Grund.";
                        return false;
                    }
                    // Stops if the form was disposed during the awaits, before anything is written
                    // to disk.
                    if (IsDisposed)
                    {
                        return false;
                    }
                    // The worker threads get a copy of the key, which is zeroed right after both
                    // writes. The original stays for Ergebnis.
                    byte[] kopie = (byte[])zusammengesetzt.Clone();
                    try
                    {
                        await Task.Run(() => TresorDatei.Speichern(pfad, tresor, kopie));
                        // Set right after the save, so a later failure deletes the file again.
                        tresorSteht = true;
                        try
                        {
                            // A failed recovery file is only logged. notfalldateiDa stays false,
                            // and the finish page tells the user.
                            notfalldateiDa = await Task.Run(() => TresorVerwaltung.NotfalldateiSchreiben(pfad, tresor, kopie));
                        }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                        {
                            Protokoll.Fehler("Notfalldatei nach dem Holen", e);
                        }
                    }
                    finally
                    {
                        Array.Clear(kopie, 0, kopie.Length);
                    }
                    // Stores the account with its token, the salt as Base64 and the server
                    // version. If this throws an IO error, the catch below reports it and the
                    // finally block removes the saved files.
                    KontoSpeicher.Speichern(new KontoDaten
                    {
                        Server = server,
                        Email = email,
                        Token = verbindung.Token,
                        Salz = Convert.ToBase64String(vorab.Salz),
                        TresorPfad = pfad,
                        Version = datei.Version,
                        LokalGeaendert = false,
                        Geraetename = Environment.MachineName,
                        ZweiterFaktor = !string.IsNullOrEmpty(code)
                    });
                    // Die Serveradresse auch in den Programmeinstellungen merken.
                    if (Oberflaeche.Einstellungen != null)
                    {
                        Oberflaeche.Einstellungen.ServerAdresse = server;
                        try
                        {
                            Oberflaeche.EinstellungenSpeichern();
                        }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                        {
                            Protokoll.Fehler("Serveradresse merken", e);
                        }
                    }
                    // Ergebnis is set last and takes over the vault. Nulling tresor keeps the
                    // finally block from disposing it, and a non-null Ergebnis also prevents the
                    // file deletion and the logout.
                    Ergebnis = new AssistentErgebnis
                    {
                        Pfad = pfad,
                        Tresor = tresor,
                        Schluessel = GeschuetzterWert.AusBytes(zusammengesetzt)
                    };
                    tresor = null;
                    Protokoll.Ereignis("Tresor vom Server geholt");
                }
                // Runs after the password wrapper has been disposed, and shows the page that
                // matches the recovery-file outcome.
                FertigZeigen(geholt: true, notfallDa: notfalldateiDa);
                return true;
            }
            catch (ServerFehler e)
            {
                if (e.Code == "totp_noetig" || e.Code == "totp_falsch")
                {
                    // Both TOTP codes reveal the code field. The next click sends its content.
                    _kCodeAngefordert = _kCodeBlock.Visible = true;
                    _kCode.Focus();
                    _kMeldung.Text = e.Code == "totp_noetig"
                        ? "Gib den Code aus deiner Authenticator-App ein und hol den Tresor noch einmal."
                        : "Der Code stimmt nicht. Gib den aktuellen Code ein.";
                }
                else if (e.Code == "offline")
                {
                    _kMeldung.Text = "Der Server ist nicht erreichbar. Stimmt die Adresse?";
                }
                else if (e.Code == "anmeldung_falsch")
                {
                    _kMeldung.Text = "E-Mail-Adresse oder Hauptpasswort stimmen nicht.";
                }
                else if (e.Code == "kein_tresor")
                {
                    _kMeldung.Text = "Auf dem Server liegt für dieses Konto noch kein Tresor.";
                }
                else
                {
                    // Any other server code shows the server's own message.
                    _kMeldung.Text = e.Message;
                }
                return false;
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the connection or its calls is reported as a bad
                // address.
                _kMeldung.Text = "Die Serveradresse passt nicht. Sie beginnt mit https://.";
                return false;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Protokoll.Fehler("Tresor vom Server speichern", e);
                _kMeldung.Text = "Der Tresor ließ sich hier nicht speichern. Prüfe, ob du in diesen Ordner schreiben darfst.";
                return false;
            }
            finally
            {
                // The derived keys are zeroed on every path, including success.
                if (anmeldeschluessel != null)
                {
                    Array.Clear(anmeldeschluessel, 0, anmeldeschluessel.Length);
                }
                if (zusammengesetzt != null)
                {
                    Array.Clear(zusammengesetzt, 0, zusammengesetzt.Length);
                }
                // Gelesen, aber nie übergeben (Fehlschlag unterwegs): wird hier zerstört.
                if (tresor != null)
                {
                    tresor.Dispose();
                }
                // Ein gespeicherter, aber nicht übergebener Tresor wird wieder entfernt.
                if (tresorSteht && Ergebnis == null)
                {
                    try
                    {
                        File.Delete(pfad);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    if (notfalldateiDa)
                    {
                        try
                        {
                            // Deletes the recovery file at the path that Notfallumschlag.PfadZu
                            // gives for the vault.
                            File.Delete(Notfallumschlag.PfadZu(pfad));
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
                // Logs out only if the login went through and no result was handed over. A logout
                // failure is only logged.
                if (abmeldungNoetig && Ergebnis == null && verbindung != null)
                {
                    try
                    {
                        await verbindung.Abmelden();
                    }
                    catch (Exception e)
                    {
                        Protokoll.Ereignis("Abmelden nach gescheitertem Holen nicht möglich: " + e.GetType().Name);
                    }
                }
                // The connection is disposed on every path. After a success the token has already
                // been stored with the account data.
                if (verbindung != null)
                {
                    verbindung.Dispose();
                }
                // Cleared last, and the buttons are refreshed so Next becomes usable again.
                _kBeschaeftigt = false;
                KnoepfeAnpassen();
            }
        }
    }
}
