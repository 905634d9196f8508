/*
 * Runs one window with five pages: choice, registration, e-mail code, login and connected. Wechsle
 * switches between them by hiding every other page, clearing the target page's message and
 * choosing the Enter button. Registration and login both check first that the typed master
 * password opens the vault behind Schluessel. They then derive a login key off the UI thread, call
 * the server through a ServerVerbindung from the injected factory, and on success save the account
 * in Fertig and move to the connected page. The connected page reloads the stored account to show
 * devices and a pending master-password change. _salz, _schluessel, _email, _einladung and _verb
 * carry a registration from its first request to code confirmation, _beschaeftigt keeps to one
 * server call at a time, and Weg stops any action once the vault key has been cleared.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Abgleich;
using WelraNo.Sicherheit;

namespace WelraNo.App
{
    /// <summary>
    /// Fenster für Konto und Abgleich: Konto anlegen, mit E-Mail-Code
    /// bestätigen, anmelden, abgleichen, Fassungen holen, Konto löschen.
    /// Das Hauptpasswort bleibt auf dem PC; an den Server geht nur der
    /// daraus abgeleitete Anmeldeschlüssel.
    /// </summary>
    internal sealed class KontoDialog : Dialog
    {
        // Standardadresse der Datenschutzerklärung.
        private const string StandardDatenschutz =
            "https://anbieter.example/datenschutz/";

        /// <summary>
        /// Shown in the message label while a server call runs. MeldungAnfuegen compares the label
        /// text to this exact string to pick a waiting tooltip, so a change here changes both.
        /// </summary>
        private const string Verbinde = "Verbinde mit dem Server …";

        /// <summary>
        /// Text for a pending master-password change when the stored account still holds the
        /// previous login key. VerbundenAufbauen chooses between this text and the next one.
        /// </summary>
        private const string WechselHinweisNormal =
            "Dein neues Hauptpasswort gilt noch nicht beim Server. Schließe die Änderung ab, damit "
            + "sich deine anderen PCs mit dem neuen Passwort anmelden können.";

        /// <summary>
        /// Used when the stored account has a pending new key but no previous key. The finish
        /// button is then hidden and only discarding is left.
        /// </summary>
        private const string WechselHinweisOhneAlt =
            "Der Server wurde nicht umgestellt, weil er unzulässige Werte verlangt hat. Prüfe die "
            + "Serveradresse. Danach ändere das Hauptpasswort noch einmal oder verwirf die Änderung.";

        /// <summary>
        /// Path of the vault this dialog was opened for. It is compared without regard to case with
        /// KontoDaten.TresorPfad to tell whether the stored account belongs to this vault or to
        /// another one.
        /// </summary>
        private readonly string _tresorPfad;
        /// <summary>
        /// Turns a trimmed server address into a connection. It may throw ArgumentException or
        /// ServerFehler, and each caller catches both.
        /// </summary>
        private readonly Func<string, ServerVerbindung> _fabrik;

        /// <summary>
        /// Builds all five pages into _host, each followed by its own message label, then the
        /// footer, and finally shows the choice page. Wechsle reads _haupt, _meldungen and
        /// _wechselZeile, so it can only be called after all pages exist, which is why it comes
        /// last.
        /// </summary>
        public KontoDialog(string tresorPfad, Func<string, ServerVerbindung> verbindung)
        {
            _tresorPfad = tresorPfad;
            _fabrik = verbindung;
            Text = "Konto und Abgleich";
            Hilfeabschnitt = "konto";
            // Its DialogResult Cancel closes the modal dialog without a click handler.
            // CancelButton below makes Esc do the same.
            _schliessen = Bau.Knopf("Schließen", null);
            _schliessen.DialogResult = DialogResult.Cancel;
            Hinweise.SetToolTip(_schliessen,
                "Schließt das Fenster (Esc). Ein bestehendes Konto bleibt verbunden.");
            // A single server field serves registration and login alike: it sits on the choice
            // page, but RegistrierenKlick and AnmeldenKlick both read _server.Text.
            _server.Text = Einstellungen.ServerVorgabe(Oberflaeche.Einstellungen);
            Hinweise.SetToolTip(_server,
                "Adresse des Servers. Vorgegeben ist der Abgleichserver von PribeNex-820 "
                + "(" + Einstellungen.StandardServer + "); einen eigenen Server trägst du hier ein.");

            // Auswahl.
            var wahl = NeueSeite(KontoSeite.Wahl);
            // Hidden until FremdHinweisZeigen finds a stored account bound to a different vault
            // path.
            _fremdHinweis.Visible = false;
            Hinweise.SetToolTip(_fremdHinweis,
                "Dieser PC hat nur Platz für ein Konto. Verbindest du dieses, ersetzt es die "
                + "alte Verbindung; die Tresordatei dazu bleibt auf dem PC.");
            wahl.Controls.Add(_fremdHinweis);
            var wahlText = Bau.Text(
                "Mit einem Konto auf deinem Server hältst du den Tresor auf mehreren PCs gleich. "
                + "Der Server sieht nur den verschlüsselten Tresor.", 560);
            Hinweise.SetToolTip(wahlText,
                "Auf dem Server liegt nur die verschlüsselte Tresordatei. Dein Hauptpasswort "
                + "und die Einträge im Klartext sieht er nie.");
            wahl.Controls.Add(wahlText);
            var wahlServer = Bau.Beschriftung("Server");
            Hinweise.SetToolTip(wahlServer,
                "Adresse des Servers. Vorgegeben ist der Abgleichserver von PribeNex-820 "
                + "(" + Einstellungen.StandardServer + "); einen eigenen Server trägst du hier ein.");
            wahl.Controls.Add(wahlServer);
            wahl.Controls.Add(_server);
            var neu = Bau.Hauptknopf("Konto anlegen …", (s, e) => Wechsle(KontoSeite.Registrieren));
            var melden = Bau.Knopf("Ich habe schon ein Konto", (s, e) => Wechsle(KontoSeite.Anmelden));
            Hinweise.SetToolTip(neu,
                "Legt ein neues Konto auf dem Server an. Du brauchst einen Einladungscode.");
            Hinweise.SetToolTip(melden,
                "Meldet diesen PC mit einem vorhandenen Konto an, etwa wenn dein Tresor "
                + "schon auf einem anderen PC liegt.");
            var wahlZeile = Bau.Zeile(new Control[] { neu, melden });
            wahlZeile.Margin = new Padding(0, 12, 0, 0);
            wahl.Controls.Add(wahlZeile);
            // _haupt holds each page's main button, which Wechsle makes the AcceptButton so that
            // Enter triggers it.
            _haupt[KontoSeite.Wahl] = neu;
            // Added after the buttons, so the page's message label sits at its bottom.
            MeldungAnfuegen(KontoSeite.Wahl, wahl);

            // Registrieren.
            var reg = NeueSeite(KontoSeite.Registrieren);
            var regEmail = Bau.Beschriftung("E-Mail");
            var regEin = Bau.Beschriftung("Einladungscode");
            var regPwB = Bau.Beschriftung("Hauptpasswort");
            var regPwHin = Bau.Text("Dein Hauptpasswort verlässt diesen PC nie.", 560);
            reg.Controls.Add(regEmail);
            reg.Controls.Add(_regEmail);
            reg.Controls.Add(regEin);
            reg.Controls.Add(_regEinladung);
            reg.Controls.Add(regPwB);
            reg.Controls.Add(PasswortFeld.Zeile(_regPasswort, Hinweise));
            reg.Controls.Add(regPwHin);
            reg.Controls.Add(_datenschutz);
            reg.Controls.Add(_datenschutzLink);
            Hinweise.SetToolTip(_regEmail, "An diese Adresse schickt der Server den Bestätigungscode.");
            // Gives the label the same tooltip as its field, read back from the field so the two
            // cannot drift apart.
            Hinweise.SetToolTip(regEmail, Hinweise.GetToolTip(_regEmail));
            Hinweise.SetToolTip(regEin, "Den Einladungscode hast du vom Betreiber des Servers.");
            Hinweise.SetToolTip(regPwB, "Das Hauptpasswort deines offenen Tresors.");
            Hinweise.SetToolTip(regPwHin,
                "Aus dem Hauptpasswort bildet dieses Programm einen Anmeldeschlüssel. Nur der "
                + "geht an den Server.");
            Hinweise.SetToolTip(_regEinladung, "Den Einladungscode hast du vom Betreiber des Servers.");
            Hinweise.SetToolTip(_regPasswort,
                "Das Hauptpasswort deines offenen Tresors. Daraus bildet das Programm auf "
                + "diesem PC den Anmeldeschlüssel; das Passwort selbst wird nicht gesendet.");
            Hinweise.SetToolTip(_datenschutz,
                "Ohne dieses Häkchen legt das Programm kein Konto an.");
            Hinweise.SetToolTip(_datenschutzLink, "Öffnet die Datenschutzerklärung im Browser.");
            // The link reads _datenschutzUrl at click time, so an address that
            // DatenschutzNeuBestaetigen takes over from the server is opened from then on.
            _datenschutzLink.LinkClicked += (s, e) => LinkOeffnen(_datenschutzUrl);
            // The handler reads the field values only at click time, through RegistrierenKlick.
            var regLos = Bau.Hauptknopf("Weiter", async (s, e) => await RegistrierenKlick());
            var regZurueck = Bau.Knopf("Zurück", (s, e) => Wechsle(KontoSeite.Wahl));
            Hinweise.SetToolTip(regLos, "Schickt den Bestätigungscode an deine E-Mail-Adresse.");
            Hinweise.SetToolTip(regZurueck, "Zurück zur Auswahl.");
            var regZeile = Bau.Zeile(new Control[] { regLos, regZurueck });
            regZeile.Margin = new Padding(0, 12, 0, 0);
            reg.Controls.Add(regZeile);
            _haupt[KontoSeite.Registrieren] = regLos;
            MeldungAnfuegen(KontoSeite.Registrieren, reg);

            // Code bestätigen.
            var code = NeueSeite(KontoSeite.Code);
            var codeB = Bau.Beschriftung("Code (6 Ziffern)");
            Hinweise.SetToolTip(codeB, "Der sechsstellige Code aus der E-Mail. Er gilt nur kurz.");
            Hinweise.SetToolTip(_codeText,
                "Kommt nichts an, sieh im Spam-Ordner nach oder lass einen neuen Code senden.");
            // The text above the code field is set anew each time Wechsle enters the code page,
            // using the e-mail of the registration in progress.
            code.Controls.Add(_codeText);
            code.Controls.Add(codeB);
            code.Controls.Add(_codeFeld);
            Hinweise.SetToolTip(_codeFeld, "Der sechsstellige Code aus der E-Mail.");
            code.Controls.Add(_codeEinladungBeschriftung);
            code.Controls.Add(_codeEinladung);
            code.Controls.Add(_codeDatenschutz);
            code.Controls.Add(_codeDatenschutzLink);
            Hinweise.SetToolTip(_codeEinladung, "Den Einladungscode hast du vom Betreiber des Servers.");
            Hinweise.SetToolTip(_codeEinladungBeschriftung,
                "Den Einladungscode hast du vom Betreiber des Servers.");
            Hinweise.SetToolTip(_codeDatenschutz,
                "Ohne dieses Häkchen schickt das Programm keinen neuen Code.");
            Hinweise.SetToolTip(_codeDatenschutzLink, "Öffnet die Datenschutzerklärung im Browser.");
            _codeDatenschutzLink.LinkClicked += (s, e) => LinkOeffnen(_datenschutzUrl);
            // The invitation and consent fields of the code page start hidden. CodeNeuKlick shows
            // them only when a code must be resent and the invitation code is unknown, which
            // happens after login found an unconfirmed account.
            EinladungFelderZeigen(false);
            var codeOk = Bau.Hauptknopf("Bestätigen", async (s, e) => await BestaetigenKlick());
            // Kept in a field because Wechsle shows or hides it depending on whether _einladung is
            // null.
            _codeNeu = Bau.Knopf("Code neu senden", async (s, e) => await CodeNeuKlick());
            Hinweise.SetToolTip(codeOk, "Bestätigt die E-Mail-Adresse und meldet diesen PC am Konto an.");
            Hinweise.SetToolTip(_codeNeu, "Schickt einen neuen Code an die E-Mail-Adresse.");
            var codeZeile = Bau.Zeile(new Control[] { codeOk, _codeNeu });
            codeZeile.Margin = new Padding(0, 12, 0, 0);
            code.Controls.Add(codeZeile);
            _haupt[KontoSeite.Code] = codeOk;
            MeldungAnfuegen(KontoSeite.Code, code);

            // Anmelden.
            var melde = NeueSeite(KontoSeite.Anmelden);
            var anmEmail = Bau.Beschriftung("E-Mail");
            var anmPw = Bau.Beschriftung("Hauptpasswort");
            melde.Controls.Add(anmEmail);
            melde.Controls.Add(_anmEmail);
            melde.Controls.Add(anmPw);
            melde.Controls.Add(PasswortFeld.Zeile(_anmPasswort, Hinweise));
            melde.Controls.Add(_anmCodeBeschriftung);
            melde.Controls.Add(_anmCode);
            // The chained assignment hides the label and the TOTP field and clears _codeGefragt in
            // one step. AnmeldenKlick passes the code only while _codeGefragt is true.
            _anmCodeBeschriftung.Visible = _anmCode.Visible = _codeGefragt = false;
            Hinweise.SetToolTip(_anmEmail, "Die E-Mail-Adresse deines Kontos.");
            Hinweise.SetToolTip(anmEmail, "Die E-Mail-Adresse deines Kontos.");
            Hinweise.SetToolTip(anmPw, "Das Hauptpasswort deines Tresors. Es verlässt diesen PC nie.");
            Hinweise.SetToolTip(_anmCodeBeschriftung,
                "Der aktuelle Code aus deiner Authenticator-App. Dein Konto hat den zweiten "
                + "Faktor eingeschaltet.");
            Hinweise.SetToolTip(_anmPasswort, "Das Hauptpasswort deines Tresors. Es verlässt diesen PC nie.");
            Hinweise.SetToolTip(_anmCode,
                "Der aktuelle Code aus deiner Authenticator-App. Dein Konto hat den zweiten "
                + "Faktor eingeschaltet.");
            var anmLos = Bau.Hauptknopf("Anmelden", async (s, e) => await AnmeldenKlick());
            var anmZurueck = Bau.Knopf("Zurück", (s, e) => Wechsle(KontoSeite.Wahl));
            Hinweise.SetToolTip(anmLos, "Meldet diesen PC am Konto an.");
            Hinweise.SetToolTip(anmZurueck, "Zurück zur Auswahl.");
            var anmZeile = Bau.Zeile(new Control[] { anmLos, anmZurueck });
            anmZeile.Margin = new Padding(0, 12, 0, 0);
            melde.Controls.Add(anmZeile);
            _haupt[KontoSeite.Anmelden] = anmLos;
            MeldungAnfuegen(KontoSeite.Anmelden, melde);

            // Verbunden: Abgleichen im Vordergrund, der Rest dahinter.
            var ver = NeueSeite(KontoSeite.Verbunden);
            Hinweise.SetToolTip(_vInfo,
                "Konto, Server und Zeitpunkt des letzten erfolgreichen Abgleichs dieses PCs.");
            ver.Controls.Add(_vInfo);
            // The pending-change hint starts hidden with the normal text. VerbundenAufbauen sets
            // its text and visibility from the stored account.
            _wechselHinweis.Text = WechselHinweisNormal;
            _wechselHinweis.Visible = false;
            Hinweise.SetToolTip(_wechselHinweis,
                "Der Server kennt noch das bisherige Hauptpasswort. Dein Tresor und dein "
                + "Notfallblatt sind davon nicht betroffen.");
            ver.Controls.Add(_wechselHinweis);
            _wechselCodeBeschriftung.Visible = _wechselCode.Visible = false;
            Hinweise.SetToolTip(_wechselCode, "Der aktuelle Code aus deiner Authenticator-App.");
            Hinweise.SetToolTip(_wechselCodeBeschriftung, "Der aktuelle Code aus deiner Authenticator-App.");
            ver.Controls.Add(_wechselCodeBeschriftung);
            ver.Controls.Add(_wechselCode);
            // Passes the code only while its field is visible, and null otherwise, so
            // SchluesselwechselAbschliessen sends no TOTP when the account is not known to need
            // one.
            _wechselKnopf = Bau.Hauptknopf("Hauptpasswort-Änderung abschließen",
                async (s, e) => await SchluesselwechselAbschliessen(
                    _wechselCode.Visible ? _wechselCode.Text : null));
            Hinweise.SetToolTip(_wechselKnopf,
                "Teilt dem Server das neue Hauptpasswort mit. Du brauchst es dafür nicht noch "
                + "einmal einzugeben.");
            _wechselVerwerfen = Bau.Knopf("Änderung verwerfen",
                (s, e) => SchluesselwechselVerwerfen());
            Hinweise.SetToolTip(_wechselVerwerfen,
                "Verwirft die ausstehende Änderung. Dein Tresor behält das neue Hauptpasswort, "
                + "das Konto kennt weiter das bisherige. Ändere das Hauptpasswort noch einmal, "
                + "um beide wieder gleich zu machen.");
            _wechselZeile = Bau.Zeile(new Control[] { _wechselKnopf, _wechselVerwerfen });
            _wechselZeile.Margin = new Padding(0, 12, 0, 0);
            _wechselZeile.Visible = false;
            ver.Controls.Add(_wechselZeile);
            // Kept so that VerbundenAufbauen can move the account info and the pending-change
            // controls to the top of this page.
            _verbSeite = ver;
            var geraeteBezeichnung = Bau.Beschriftung("Geräte");
            Hinweise.SetToolTip(geraeteBezeichnung,
                "Die PCs, die an deinem Konto angemeldet sind.");
            ver.Controls.Add(geraeteBezeichnung);
            _geraete.Columns.Add("Gerät", 220);
            _geraete.Columns.Add("Zuletzt aktiv", 170);
            _geraete.Columns.Add("Hier", 110);
            SpaltenFuellen.Anbinden(_geraete);
            ver.Controls.Add(_geraete);
            Hinweise.SetToolTip(_geraete,
                "Spalten: Name des PCs, wann er zuletzt abgeglichen hat, und „dieser PC“ für "
                + "den PC, an dem du gerade sitzt.\nWähle einen anderen PC, um ihn abzumelden.");
            _geraetAbmelden = Bau.Knopf("Gerät abmelden", async (s, e) => await GeraetAbmeldenKlick());
            _geraetAbmelden.Visible = false;
            _geraetAbmelden.Margin = new Padding(0, 6, 0, 0);
            Hinweise.SetToolTip(_geraetAbmelden,
                "Meldet das gewählte Gerät vom Konto ab. Es muss sich dann neu anmelden.");
            ver.Controls.Add(_geraetAbmelden);
            // The logout button shows only when exactly one row is selected, its Tag is a Geraet
            // and that device is not this PC. GeraetAbmeldenKlick repeats the same check, so
            // calling it directly yields nothing the button would not allow.
            _geraete.SelectedIndexChanged += (s, e) => _geraetAbmelden.Visible =
                _geraete.SelectedItems.Count == 1 &&
                _geraete.SelectedItems[0].Tag is Geraet g && !g.Dieses;

            // This button does not sync here. It sets AbgleichGewuenscht and closes with OK, and
            // the caller reads the property to start the sync.
            _abgleichen = Bau.Hauptknopf("Jetzt abgleichen",
                (s, e) => { AbgleichGewuenscht = true; DialogResult = DialogResult.OK; Close(); });
            var codes = Bau.Knopf("Zweiter Faktor …", (s, e) => ZweiterFaktorOeffnen());
            var fassungen = Bau.Knopf("Ältere Fassung holen …", (s, e) => FassungenOeffnen());
            var diesesAb = Bau.Knopf("Dieses Gerät abmelden", async (s, e) => await DiesesGeraetAbmelden());
            // Toggles only the deletion area. MehrUmschalten hides that area again whenever the
            // "more" row collapses.
            var loeschenKnopf = Bau.Knopf("Konto löschen …",
                (s, e) => _loeschBereich.Visible = !_loeschBereich.Visible);
            Bau.Art(loeschenKnopf, Knopfart.Gefahr);
            Hinweise.SetToolTip(_abgleichen, "Gleicht den Tresor jetzt mit dem Server ab (Enter).");
            Hinweise.SetToolTip(codes,
                "Code aus einer Authenticator-App als zweiten Faktor für die Anmeldung einschalten, "
                + "neu einrichten oder ausschalten.");
            Hinweise.SetToolTip(fassungen,
                "Holt eine ältere Fassung deines Tresors vom Server und speichert sie als Datei.");
            Hinweise.SetToolTip(diesesAb,
                "Meldet nur diesen PC ab. Das Konto und die Tresordatei bleiben.");
            Hinweise.SetToolTip(loeschenKnopf,
                "Löscht das Konto und alle Tresorfassungen auf dem Server. Deine Tresordateien "
                + "auf deinen PCs bleiben. Nicht rückgängig zu machen.");
            _mehr = Bau.Knopf("Mehr …", (s, e) => MehrUmschalten());
            Hinweise.SetToolTip(_mehr,
                "Zeigt die seltenen Aktionen: dieses Gerät abmelden und das Konto löschen.");
            var verbZeile = Bau.Zeile(new Control[] { _abgleichen, codes, fassungen, _mehr });
            verbZeile.Margin = new Padding(0, 12, 0, 0);
            ver.Controls.Add(verbZeile);
            _mehrZeile = Bau.Zeile(new Control[] { diesesAb, loeschenKnopf });
            _mehrZeile.Margin = new Padding(0, 8, 0, 0);
            _mehrZeile.Visible = false;
            ver.Controls.Add(_mehrZeile);
            // A column under the "more" row. Its TOTP widgets follow the stored ZweiterFaktor
            // flag, or the server's demand once KontoLoeschen has seen it.
            _loeschBereich = Bau.Spalte();
            _loeschBereich.Padding = new Padding(0);
            _loeschBereich.Visible = false;
            var loeschPwB = Bau.Beschriftung("Hauptpasswort zur Bestätigung");
            Hinweise.SetToolTip(loeschPwB,
                "Dein Hauptpasswort. Der Server löscht das Konto nur gegen den daraus "
                + "abgeleiteten Anmeldeschlüssel.");
            Hinweise.SetToolTip(_loeschCodeBeschriftung,
                "Der aktuelle Code aus deiner Authenticator-App.");
            _loeschBereich.Controls.Add(loeschPwB);
            _loeschBereich.Controls.Add(PasswortFeld.Zeile(_loeschPasswort, Hinweise));
            _loeschBereich.Controls.Add(_loeschCodeBeschriftung);
            _loeschBereich.Controls.Add(_loeschCode);
            Hinweise.SetToolTip(_loeschPasswort,
                "Dein Hauptpasswort. Der Server löscht das Konto nur gegen den daraus "
                + "abgeleiteten Anmeldeschlüssel.");
            Hinweise.SetToolTip(_loeschCode, "Der aktuelle Code aus deiner Authenticator-App.");
            var loeschLos = Bau.Knopf("Konto endgültig löschen",
                async (s, e) => await LoeschenKlick());
            Bau.Art(loeschLos, Knopfart.Gefahr);
            loeschLos.Margin = new Padding(0, 8, 0, 0);
            Hinweise.SetToolTip(loeschLos,
                "Fragt noch einmal nach und löscht dann das Konto auf dem Server.");
            _loeschBereich.Controls.Add(loeschLos);
            ver.Controls.Add(_loeschBereich);
            // The sync button is Enter's default on this page only while no master-password change
            // is pending; Wechsle and VerbundenAufbauen choose one of the change buttons
            // otherwise.
            _haupt[KontoSeite.Verbunden] = _abgleichen;
            MeldungAnfuegen(KontoSeite.Verbunden, ver);

            // Fußzeile.
            var fuss = Bau.Zeile(new Control[] { _schliessen });
            fuss.Margin = new Padding(0, 12, 0, 0);
            fuss.Padding = new Padding(16, 0, 0, 0);
            _host.Controls.Add(fuss);

            CancelButton = _schliessen;
            Controls.Add(_host);
            // Starts on the choice page. OnLoad may then move on to the connected or the login
            // page.
            Wechsle(KontoSeite.Wahl);
        }

        private readonly Button _schliessen;
        private readonly FlowLayoutPanel _host = Bau.Spalte();
        private readonly Dictionary<KontoSeite, FlowLayoutPanel> _seiten = new Dictionary<KontoSeite, FlowLayoutPanel>();
        private readonly Dictionary<KontoSeite, Label> _meldungen = new Dictionary<KontoSeite, Label>();
        /// <summary>
        /// Main button for each page, used by Wechsle as the AcceptButton.
        /// </summary>
        private readonly Dictionary<KontoSeite, Button> _haupt = new Dictionary<KontoSeite, Button>();
        private readonly TextBox _server = Bau.Feld(360);
        private readonly TextBox _regEmail = Bau.Feld(360);
        private readonly TextBox _regEinladung = Bau.Feld(200);
        private readonly TextBox _regPasswort = Bau.Geheimfeld(360);
        private readonly CheckBox _datenschutz = new CheckBox
        {
            AutoSize = true,
            Text = "Ich habe die Datenschutzerklärung gelesen",
            Margin = new Padding(0, 10, 0, 0),
        };
        // Adresse der Datenschutzerklärung; eine vom Server genannte
        // ersetzt sie.
        private string _datenschutzUrl = StandardDatenschutz;
        private readonly LinkLabel _datenschutzLink = new LinkLabel
        {
            AutoSize = true,
            Text = "Datenschutzerklärung öffnen",
            Margin = new Padding(0, 4, 0, 0),
        };
        private readonly TextBox _codeFeld = Bau.Feld(160);
        /// <summary>
        /// Set once the server answered totp_noetig during login. From then on the code field is
        /// shown and its text is sent, until Wechsle enters the login page again.
        /// </summary>
        private bool _codeGefragt;
        private readonly Label _codeText = Bau.Text(string.Empty, 560);
        private readonly TextBox _codeEinladung = Bau.Feld(200);
        private readonly Label _codeEinladungBeschriftung = Bau.Beschriftung("Einladungscode");
        private readonly CheckBox _codeDatenschutz = new CheckBox
        {
            AutoSize = true,
            Text = "Ich habe die Datenschutzerklärung gelesen",
            Margin = new Padding(0, 10, 0, 0),
        };
        private readonly LinkLabel _codeDatenschutzLink = new LinkLabel
        {
            AutoSize = true,
            Text = "Datenschutzerklärung öffnen",
            Margin = new Padding(0, 4, 0, 0),
        };
        private readonly Button _codeNeu;
        private readonly TextBox _anmEmail = Bau.Feld(360);
        private readonly TextBox _anmPasswort = Bau.Geheimfeld(360);
        private readonly TextBox _anmCode = Bau.Feld(160);
        private readonly Label _anmCodeBeschriftung = Bau.Beschriftung("Code aus der Authenticator-App");
        private readonly Label _vInfo = Bau.Text(string.Empty, 560);
        private readonly Label _wechselHinweis = Bau.Meldung();
        private readonly Label _wechselCodeBeschriftung = Bau.Beschriftung("Code aus der Authenticator-App");
        private readonly TextBox _wechselCode = Bau.Feld(160);
        /// <summary>
        /// True when a pending change has no previous key stored. Enter then triggers discarding
        /// instead of finishing.
        /// </summary>
        private bool _wechselOhneAlt;
        private Button _wechselKnopf;
        private Button _wechselVerwerfen;
        private FlowLayoutPanel _wechselZeile;
        private FlowLayoutPanel _verbSeite;
        private readonly ListView _geraete = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            Width = 520,
            Height = 110,
        };
        private readonly Button _geraetAbmelden;
        private readonly TextBox _loeschPasswort = Bau.Geheimfeld(360);
        private readonly TextBox _loeschCode = Bau.Feld(160);
        private readonly FlowLayoutPanel _loeschBereich;
        private readonly Label _loeschCodeBeschriftung = Bau.Beschriftung("Code aus der Authenticator-App");
        /// <summary>
        /// Set once account deletion was told by the server that a code is needed.
        /// LoeschCodeSichtbar reports true from then on, whatever the field's visibility.
        /// </summary>
        private bool _loeschCodeGefragt;
        /// <summary>
        /// Privacy-policy version sent with a registration. An empty string means none has been
        /// confirmed yet, in which case RegistrierenMitFassung may take over the server's version
        /// on the first try.
        /// </summary>
        private string _fassung = string.Empty;
        /// <summary>
        /// Server for which _fassung counts. It stays null until the first registration attempt, so
        /// FassungZuServer resets only on a switch from one known server to another.
        /// </summary>
        private string _fassungServer;
        private readonly Label _fremdHinweis = Bau.Meldung();
        private Button _abgleichen;
        private Button _mehr;
        private FlowLayoutPanel _mehrZeile;
        /// <summary>
        /// The current connection, owned by this dialog. VerbindungSetzen disposes the previous
        /// one. Null means there is no usable connection, and the connected-page actions then
        /// return at once.
        /// </summary>
        private ServerVerbindung _verb;
        private string _serverAdresse;
        private string _email;
        /// <summary>
        /// Null outside a registration, empty when the code page was reached by login with the
        /// invitation code unknown, and otherwise the invitation code used. Wechsle shows the
        /// resend button only when this is not null.
        /// </summary>
        private string _einladung;
        /// <summary>
        /// Salt and derived login key kept from registration until code confirmation. Leeren zeroes
        /// both arrays and drops them.
        /// </summary>
        private byte[] _salz;
        private byte[] _schluessel;
        /// <summary>
        /// Set by Sperren. Each async action returns at once while it is true, so a second click
        /// cannot start a second server call.
        /// </summary>
        private bool _beschaeftigt;

        /// <summary>
        /// Replaceable yes/no prompt. When null, HauptFenster.Rueckfrage is used. Only a Yes answer
        /// lets the guarded action go on.
        /// </summary>
        internal Func<IWin32Window, string, string, MessageBoxButtons, MessageBoxIcon, DialogResult> RueckfrageFunktion;

        /// <summary>
        /// Creates a hidden, padded column, registers it under its page key and appends it to
        /// _host. The order of calls sets the order of pages inside _host, of which only one is
        /// visible at a time.
        /// </summary>
        private FlowLayoutPanel NeueSeite(KontoSeite s)
        {
            var seite = Bau.Spalte();
            seite.Padding = new Padding(16, 16, 16, 0);
            seite.Visible = false;
            _seiten[s] = seite;
            _host.Controls.Add(seite);
            return seite;
        }

        private void MeldungAnfuegen(KontoSeite s, FlowLayoutPanel seite)
        {
            var m = Bau.Meldung();
            m.Visible = false;
            Hinweise.SetToolTip(m,
                "Rückmeldung vom Server oder vom Programm zu deiner letzten Aktion. Der Text "
                + "sagt, was du ändern kannst.");
            // The label is visible only while its text is not empty, so setting an empty text
            // hides it. The tooltip switches to the waiting explanation while the text equals
            // Verbinde.
            m.TextChanged += (a, b) =>
            {
                m.Visible = m.Text.Length > 0;
                Hinweise.SetToolTip(m, m.Text == Verbinde
                    ? "Der Server antwortet gleich. Bei langsamer Verbindung kann es einige "
                        + "Sekunden dauern; das Fenster reagiert danach wieder."
                    : "Rückmeldung vom Server oder vom Programm zu deiner letzten Aktion. Der Text "
                        + "sagt, was du ändern kannst.");
            };
            _meldungen[s] = m;
            seite.Controls.Add(m);
        }

        /// <summary>
        /// The page last chosen by Wechsle. Melde writes to that page's label, so a message set
        /// after a switch lands on the new page.
        /// </summary>
        internal KontoSeite Seite { get; private set; }
        /// <summary>
        /// Set only by Fertig, once an account has been saved.
        /// </summary>
        internal bool KontoGeaendert { get; private set; }
        internal bool AbgleichGewuenscht { get; private set; }

        /// <summary>
        /// Hauptpasswort als geschütztes Byte-Feld des Hauptfensters.
        /// Ist es geleert, schließt das Fenster beim nächsten Schritt.
        /// </summary>
        internal GeschuetzterWert Schluessel { get; set; }

        internal string MeldungText => _meldungen[Seite].Text;

        /// <summary>
        /// Shows the target page alone, clears its message and picks the Enter button. Then it runs
        /// page-specific setup: it fills the code page, shows the foreign-account hint and refills
        /// the server on the choice page, hides the TOTP field on the login page, and rebuilds the
        /// connected page.
        /// </summary>
        private void Wechsle(KontoSeite ziel)
        {
            Seite = ziel;
            foreach (var paar in _seiten) paar.Value.Visible = paar.Key == ziel;
            // Messages meant for the new page must be set after this call, as NeuAnmeldenZeigen
            // and Anmelden do, because it clears them.
            _meldungen[ziel].Text = string.Empty;
            // Example: target Verbunden with the change row visible and _wechselOhneAlt true gives
            // the discard button; with no pending change it gives _haupt[Verbunden], the sync
            // button.
            AcceptButton = ziel == KontoSeite.Verbunden && _wechselZeile.Visible
                ? (_wechselOhneAlt ? _wechselVerwerfen : _wechselKnopf)
                : _haupt[ziel];
            if (ziel == KontoSeite.Code)
            {
                _codeText.Text = "Wir haben dir einen Code an " + _email + " geschickt.";
                // After a login that found an unconfirmed account, _einladung is an empty string,
                // so the button shows and CodeNeuKlick first asks for the invitation code. With
                // null it stays hidden.
                _codeNeu.Visible = CodeNeuMoeglich = _einladung != null;
                EinladungFelderZeigen(false);
                _codeFeld.Clear();
                _codeFeld.Focus();
            }
            if (ziel == KontoSeite.Wahl)
                FremdHinweisZeigen();
            // The server field is refilled from the settings only when it was emptied.
            if (ziel == KontoSeite.Wahl && string.IsNullOrEmpty(_server.Text))
                _server.Text = Einstellungen.ServerVorgabe(Oberflaeche.Einstellungen);
            if (ziel == KontoSeite.Anmelden)
            {
                _anmCodeBeschriftung.Visible = _anmCode.Visible = _codeGefragt = false;
                _anmCode.Clear();
            }
            // Runs after AcceptButton was set above and may set it again from the freshly loaded
            // account.
            if (ziel == KontoSeite.Verbunden) VerbundenAufbauen();
        }

        /// <summary>
        /// If the stored account has a token and belongs to this vault path, the connected page
        /// opens. Otherwise, when Abgleich.Abgemeldet reports a forced logout for this vault, the
        /// login page opens prefilled. In every other case the choice page stays.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var konto = KontoSpeicher.Laden();
            if (konto != null && !string.IsNullOrEmpty(konto.Token) &&
                string.Equals(konto.TresorPfad, _tresorPfad, StringComparison.OrdinalIgnoreCase))
            {
                Wechsle(KontoSeite.Verbunden);
                return;
            }
            if (Abgleich.Abgemeldet(konto, _tresorPfad))
                NeuAnmeldenZeigen(konto);
        }

        /// <summary>
        /// Vorbelegt den Anmeldeteil nach einer erzwungenen Abmeldung.
        /// </summary>
        private void NeuAnmeldenZeigen(KontoDaten d)
        {
            // Fills server and e-mail from the stored account, switches, and only then sets the
            // message, since Wechsle clears it.
            _server.Text = d.Server ?? string.Empty;
            _anmEmail.Text = d.Email ?? string.Empty;
            Wechsle(KontoSeite.Anmelden);
            Melde(d.AbgemeldetNachWechsel
                ? "Auf einem anderen Gerät wurde das Hauptpasswort geändert. Melde dich mit dem "
                    + "neuen Hauptpasswort an. Danach fragt das Programm einmal danach, um diesen "
                    + "Tresor darauf umzustellen."
                : "Dieser PC ist vom Server abgemeldet. Melde dich mit deinem Hauptpasswort neu an.");
            _anmPasswort.Focus();
        }

        /// <summary>
        /// Anmeldung mit dem Konto, das für diesen Tresor abgemeldet wurde,
        /// beim selben Server: dann ist das Anmelden erlaubt, auch wenn das
        /// Hauptpasswort nicht zum offenen Tresor passt.
        /// </summary>
        private bool Neuanmeldung(string server, string email)
        {
            var k = KontoSpeicher.Laden();
            if (!Abgleich.Abgemeldet(k, _tresorPfad) ||
                !string.Equals(k.Email, email, StringComparison.OrdinalIgnoreCase))
                return false;
            return string.Equals((k.Server ?? string.Empty).Trim(),
                (server ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ein gemerktes Konto für einen anderen Tresorpfad auf diesem
        /// PC, oder null.
        /// </summary>
        private KontoDaten FremdesKonto()
        {
            var k = KontoSpeicher.Laden();
            if (k == null || string.IsNullOrEmpty(k.Token) ||
                string.Equals(k.TresorPfad, _tresorPfad, StringComparison.OrdinalIgnoreCase))
                return null;
            return k;
        }

        private void FremdHinweisZeigen()
        {
            var k = FremdesKonto();
            // Only the file name of the other vault is shown, not its folder.
            _fremdHinweis.Text = k == null ? string.Empty :
                "Dieser PC ist schon mit einem Konto für den Tresor " + System.IO.Path.GetFileName(k.TresorPfad ?? string.Empty) +
                " verbunden. Verbindest du diesen Tresor, ersetzt das die alte Verbindung.";
            _fremdHinweis.Visible = k != null;
        }

        /// <summary>
        /// Bindung an ein anderes Konto: die alte Verbindung wird nur
        /// nach Rückfrage ersetzt.
        /// </summary>
        private bool ErsetzenErlaubt()
        {
            var k = FremdesKonto();
            if (k == null)
                return true;
            var rueckfrage = RueckfrageFunktion ?? HauptFenster.Rueckfrage;
            return rueckfrage(this,
                "Dieser PC ist mit dem Konto " + k.Email + " für den Tresor " +
                System.IO.Path.GetFileName(k.TresorPfad ?? string.Empty) + " verbunden. Verbindest du diesen Tresor,"
                + " wird die alte Verbindung auf diesem PC getrennt. Die Tresordateien bleiben.",
                "Verbindung ersetzen", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation)
                == DialogResult.Yes;
        }

        /// <summary>
        /// Fenster schließen, wenn der Tresor zugegangen ist. Danach
        /// ist der Dialog für diesen Tresor nichts mehr wert.
        /// </summary>
        private bool Weg()
        {
            if (IsDisposed) return true;
            if (Schluessel != null && Schluessel.IstGeleert)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Disables every page but not the footer, so Schließen stays usable while a call runs.
        /// </summary>
        private void Sperren(bool an)
        {
            _beschaeftigt = an;
            foreach (var seite in _seiten.Values) seite.Enabled = !an;
        }

        private void Melde(string text) { if (!IsDisposed) _meldungen[Seite].Text = text; }

        /// <summary>
        /// Maps three known error codes to fixed texts and shows the server's own message for any
        /// other code. The "adresse" error from Verbindung takes the default branch.
        /// </summary>
        private void MeldeFehler(ServerFehler f)
        {
            switch (f.Code)
            {
                case "offline":
                    Melde("Der Server ist nicht erreichbar. Stimmt die Adresse?");
                    break;
                case "anmeldung_falsch":
                    Melde("E-Mail-Adresse oder Hauptpasswort stimmen nicht.");
                    break;
                case "schluessel_geaendert":
                    Melde("Das Hauptpasswort wurde inzwischen auf einem anderen Gerät geändert. "
                        + "Melde dich neu an und ändere das Hauptpasswort danach noch einmal "
                        + "oder verwirf die Änderung.");
                    break;
                default:
                    Melde(f.Message);
                    break;
            }
        }

        /// <summary>
        /// Only absolute https addresses are started; anything else, http included, is ignored
        /// without a message. Failures to start a browser are swallowed.
        /// </summary>
        private static void LinkOeffnen(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            {
                try
                {
                    System.Diagnostics.Process.Start(uri.AbsoluteUri);
                }
                catch (Exception)
                {
                    // Kein Standardbrowser oder kein Recht, einen zu
                    // starten.
                }
            }
        }

        /// <summary>
        /// Anmeldeschlüssel aus dem Hauptpasswort, mit Salz und
        /// Kostenwerten, die der Server zur E-Mail-Adresse nennt.
        /// </summary>
        internal static async Task<byte[]> AnmeldeschluesselHolen(ServerVerbindung v, string email, string passwort)
        {
            var vorab = await v.Vorab(email);
            return await Task.Run(() => Ableiten(passwort, vorab.Salz, vorab.Iterationen, vorab.Speicher));
        }

        /// <summary>
        /// The password is wrapped in a GeschuetzterWert that is disposed right after the
        /// derivation.
        /// </summary>
        private static byte[] Ableiten(string passwort, byte[] salz, long iterationen, int speicher)
        {
            using (var wert = GeschuetzterWert.AusText(passwort))
                return Anmeldeschluessel.Ableiten(wert, salz, iterationen, speicher);
        }

        /// <summary>
        /// Zeroes the stored key and salt before dropping them. A second call finds both null and
        /// does nothing.
        /// </summary>
        private void Leeren()
        {
            if (_schluessel != null) { Array.Clear(_schluessel, 0, _schluessel.Length); _schluessel = null; }
            if (_salz != null) { Array.Clear(_salz, 0, _salz.Length); _salz = null; }
        }

        /// <summary>
        /// Setzt die Serververbindung und wirft die alte weg. Ist die
        /// neue dieselbe wie die alte, bleibt sie.
        /// </summary>
        private void VerbindungSetzen(ServerVerbindung neu)
        {
            if (ReferenceEquals(_verb, neu)) return;
            var alt = _verb;
            _verb = neu;
            if (alt != null) alt.Dispose();
        }

        /// <summary>
        /// Ob das eingetippte Hauptpasswort zum offenen Tresor passt. Ein
        /// Passwort für einen anderen Tresor darf kein Serverkonto an
        /// diesen Tresor binden.
        /// </summary>
        private Task<bool> PasstZumTresor(string hauptpasswort)
        {
            var tresor = Schluessel;
            return Task.Run(() =>
            {
                using (var wert = GeschuetzterWert.AusText(hauptpasswort))
                {
                    var zusammen = ZusammengesetzterSchluessel.AusHauptpasswort(wert);
                    try
                    {
                        using (var z = GeschuetzterWert.AusBytes(zusammen))
                            return z.GleichWie(tresor);
                    }
                    finally
                    {
                        Array.Clear(zusammen, 0, zusammen.Length);
                    }
                }
            });
        }

        /// <summary>
        /// Empty or blank input throws ServerFehler with code "adresse" and a readable message.
        /// Exceptions from the factory pass through to the caller.
        /// </summary>
        private ServerVerbindung Verbindung(string server)
        {
            var s = (server ?? string.Empty).Trim();
            if (s.Length == 0)
                throw new ServerFehler(0, "adresse", "Gib die Adresse deines Servers ein.");
            return _fabrik(s);
        }

        /// <summary>
        /// Text shown when the factory or a server call throws ArgumentException.
        /// </summary>
        private static string ServerMeldung()
        {
            return "Die Serveradresse ist nicht brauchbar.";
        }

        private Task RegistrierenKlick()
        {
            return Registrieren(_server.Text, _regEmail.Text, _regEinladung.Text, _regPasswort.Text,
                _datenschutz.Checked);
        }

        /// <summary>
        /// Steps in order: busy check, trimming, required fields, consent, open vault, replace
        /// prompt, lock, connection, privacy version reset per server, password check, new salt,
        /// key derivation, registration. Only on success do the salt, key and connection pass into
        /// the fields and the code page open. salz, schluessel, v and uebernommen decide in finally
        /// who zeroes or disposes what.
        /// </summary>
        internal async Task Registrieren(string server, string email, string einladung, string hauptpasswort,
            bool datenschutzGelesen)
        {
            if (_beschaeftigt) return;
            email = (email ?? string.Empty).Trim();
            einladung = (einladung ?? string.Empty).Trim();
            if (email.Length == 0 || einladung.Length == 0 || string.IsNullOrEmpty(hauptpasswort))
            {
                Melde("Fülle E-Mail, Einladungscode und Hauptpasswort aus.");
                return;
            }
            if (!datenschutzGelesen)
            {
                Melde("Bestätige bitte, dass du die Datenschutzerklärung gelesen hast.");
                return;
            }
            // Was das Programm mitschickt, muss zu dem Tresor passen,
            // der gerade am Bildschirm offen ist.
            if (Schluessel == null || Schluessel.IstGeleert) { Weg(); return; }
            if (!ErsetzenErlaubt()) return;
            Sperren(true);
            Melde(Verbinde);
            byte[] salz = null;
            byte[] schluessel = null;
            bool uebernommen = false;
            bool passwortBehalten = false;
            ServerVerbindung v = null;
            try
            {
                // Returns from inside the outer try, so the finally below still unlocks the pages.
                try { v = Verbindung(server); }
                catch (ServerFehler e) { MeldeFehler(e); return; }
                catch (ArgumentException) { Melde(ServerMeldung()); return; }
                // Called before any server call so that a version confirmed for another server is
                // dropped.
                FassungZuServer(server);
                var passt = await PasstZumTresor(hauptpasswort).ConfigureAwait(true);
                if (Weg()) return;
                if (!passt)
                {
                    Melde("Das ist nicht das Hauptpasswort dieses Tresors. Gib das Passwort "
                        + "ein, mit dem du ihn gerade geöffnet hast.");
                    return;
                }
                // A new salt for each attempt. Login later gets the same salt back from the server
                // through Vorab.
                salz = Anmeldeschluessel.NeuesSalz();
                // Registrieren nimmt immer 3 Durchgänge und 64 MiB.
                schluessel = await Task.Run(
                    () => Ableiten(hauptpasswort, salz, 3, 67108864))
                    .ConfigureAwait(true);
                if (Weg()) return;
                try
                {
                    await RegistrierenMitFassung(v, email, salz, schluessel, einladung)
                        .ConfigureAwait(true);
                }
                catch (ServerFehler ex) when (ex.Code == "datenschutz")
                {
                    if (Weg()) return;
                    DatenschutzNeuBestaetigen(ex, _datenschutz);
                    passwortBehalten = true;
                    return;
                }
                catch (ServerFehler e) { if (!Weg()) MeldeFehler(e); return; }
                catch (ArgumentException) { Melde(ServerMeldung()); return; }
                if (Weg()) return;
                // Zeroes the arrays of an earlier attempt before the new ones take their place.
                Leeren();
                VerbindungSetzen(v);
                _serverAdresse = server.Trim();
                _email = email;
                _einladung = einladung;
                _salz = salz;
                _schluessel = schluessel;
                uebernommen = true;
                Wechsle(KontoSeite.Code);
            }
            finally
            {
                // Unless taken over, the new salt and key are zeroed and the connection is
                // disposed, except when it is already _verb.
                if (!uebernommen)
                {
                    if (salz != null) Array.Clear(salz, 0, salz.Length);
                    if (schluessel != null) Array.Clear(schluessel, 0, schluessel.Length);
                    if (v != null && !ReferenceEquals(v, _verb)) v.Dispose();
                }
                // Muss die Datenschutzerklärung neu bestätigt werden,
                // behält der Nutzer das eingetippte Passwort.
                if (!IsDisposed)
                {
                    // The password field is cleared on every outcome except a renewed consent
                    // request.
                    if (!passwortBehalten) _regPasswort.Clear();
                    Sperren(false);
                }
            }
        }

        /// <summary>
        /// Registriert mit der bestätigten Fassung der Datenschutzerklärung.
        /// Kennt das Programm noch keine Fassung und nennt der Server die
        /// Adresse, die der Nutzer schon gesehen hat, übernimmt es dessen
        /// Fassung und versucht es einmal neu.
        /// </summary>
        private async Task RegistrierenMitFassung(ServerVerbindung v, string email, byte[] salz, byte[] schluessel, string einladung)
        {
            try
            {
                await v.Registrieren(email, salz, schluessel, einladung, _fassung)
                    .ConfigureAwait(true);
            }
            catch (ServerFehler ex) when (ex.Code == "datenschutz" && _fassung.Length == 0 &&
                !string.IsNullOrEmpty(ex.Fassung) && GleicheAdresse(ex.Url, _datenschutzUrl))
            {
                _fassung = ex.Fassung;
                await v.Registrieren(email, salz, schluessel, einladung, _fassung)
                    .ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Eine als bestätigt gemerkte Fassung gilt nur für den Server,
        /// für den sie bestätigt wurde.
        /// </summary>
        private void FassungZuServer(string server)
        {
            var s = (server ?? string.Empty).Trim();
            if (string.Equals(s, _fassungServer, StringComparison.OrdinalIgnoreCase))
                return;
            if (_fassungServer != null)
            {
                _fassung = string.Empty;
                _datenschutzUrl = StandardDatenschutz;
            }
            _fassungServer = s;
        }

        /// <summary>
        /// Gleiche Datenschutzerklärung, auch wenn die Adresse einmal
        /// mit und einmal ohne Ende-Schrägstrich kommt.
        /// </summary>
        internal static bool GleicheAdresse(string a, string b)
        {
            Uri ua, ub;
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) ||
                !Uri.TryCreate(a, UriKind.Absolute, out ua) ||
                !Uri.TryCreate(b, UriKind.Absolute, out ub))
                return false;
            return string.Equals(ua.Scheme, ub.Scheme, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ua.Host, ub.Host, StringComparison.OrdinalIgnoreCase) &&
                ua.Port == ub.Port &&
                string.Equals(ua.AbsolutePath.TrimEnd('/'), ub.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal) &&
                string.Equals(ua.Query, ub.Query, StringComparison.Ordinal);
        }

        /// <summary>
        /// Die Erklärung hat sich am Server geändert oder ist neu: die
        /// bisherige Bestätigung gilt nicht mehr, der Nutzer liest neu.
        /// </summary>
        private void DatenschutzNeuBestaetigen(ServerFehler ex, CheckBox haekchen)
        {
            var aktualisiert = _fassung.Length > 0;
            _fassung = ex.Fassung ?? string.Empty;
            if (!string.IsNullOrEmpty(ex.Url)) _datenschutzUrl = ex.Url;
            haekchen.Checked = false;
            Melde(aktualisiert
                ? "Die Datenschutzerklärung wurde aktualisiert. Lies sie bitte über den Link "
                    + "neu und bestätige sie wieder mit dem Häkchen."
                : "Dieser Server hat eine eigene Datenschutzerklärung. Lies sie bitte über den "
                    + "Link und bestätige sie mit dem Häkchen.");
        }

        private Task BestaetigenKlick()
        {
            return Bestaetigen(_codeFeld.Text);
        }

        internal bool EinladungFelderSichtbar { get; private set; }

        /// <summary>
        /// Sets the visibility of the invitation and consent widgets together. When shown, they are
        /// moved right behind the code field. Example: with the code field at index 2 they take
        /// indexes 3 to 6, above the button row. Hiding clears the invitation text and unticks
        /// consent.
        /// </summary>
        private void EinladungFelderZeigen(bool sichtbar)
        {
            EinladungFelderSichtbar = sichtbar;
            _codeDatenschutz.Visible = _codeEinladung.Visible = _codeEinladungBeschriftung.Visible =
                _codeDatenschutzLink.Visible = sichtbar;
            if (sichtbar && _codeFeld.Parent != null)
            {
                var bausteine = new Control[]
                {
                    _codeEinladungBeschriftung, _codeEinladung,
                    _codeDatenschutz, _codeDatenschutzLink,
                };
                var ziel = _codeFeld.Parent.Controls.GetChildIndex(_codeFeld) + 1;
                for (int i = 0; i < bausteine.Length; i++)
                    _codeFeld.Parent.Controls.SetChildIndex(bausteine[i], ziel + i);
            }
            if (!sichtbar)
            {
                _codeEinladung.Clear();
                _codeDatenschutz.Checked = false;
            }
        }

        /// <summary>
        /// Needs the state of a registration in progress. If the invitation code is empty, as after
        /// a login, the first click only reveals the fields and returns, and the second click reads
        /// them. Success keeps the invitation used and hides the fields again. A consent error
        /// moves a known invitation into the visible field and empties _einladung, so the next
        /// click checks the box again.
        /// </summary>
        internal async Task CodeNeuKlick()
        {
            if (_beschaeftigt || _verb == null || _salz == null || _schluessel == null ||
                _einladung == null)
                return;
            var einladung = _einladung;
            if (einladung.Length == 0)
            {
                if (!EinladungFelderSichtbar)
                {
                    EinladungFelderZeigen(true);
                    _codeEinladung.Focus();
                    Melde("Zum erneuten Senden brauchen wir deinen Einladungscode. "
                        + "Gib ihn ein und bestätige die Datenschutzerklärung.");
                    return;
                }
                einladung = _codeEinladung.Text.Trim();
                if (einladung.Length == 0 || !_codeDatenschutz.Checked)
                {
                    Melde("Gib den Einladungscode ein und bestätige die Datenschutzerklärung.");
                    return;
                }
            }
            Sperren(true);
            Melde(Verbinde);
            try
            {
                await RegistrierenMitFassung(_verb, _email, _salz, _schluessel, einladung)
                    .ConfigureAwait(true);
                if (Weg()) return;
                // Kept so that later resends do not ask for the invitation again.
                _einladung = einladung;
                EinladungFelderZeigen(false);
                Melde("Gleich kommt eine neue Mail mit einem neuen Code. Der vorige Code gilt nicht mehr.");
            }
            catch (ServerFehler ex) when (ex.Code == "datenschutz")
            {
                if (Weg()) return;
                // Only when an invitation was known; with an empty one the fields are already on
                // screen from the earlier click.
                if (_einladung.Length > 0)
                {
                    var alt = _einladung;
                    _einladung = string.Empty;
                    EinladungFelderZeigen(true);
                    _codeEinladung.Text = alt;
                }
                DatenschutzNeuBestaetigen(ex, _codeDatenschutz);
            }
            catch (ServerFehler e) { if (!Weg()) MeldeFehler(e); }
            finally { if (!IsDisposed) Sperren(false); }
        }

        /// <summary>
        /// The code is trimmed and must not be empty. Without a registration in progress the dialog
        /// goes back to the choice page. Confirmation is followed by a login under this PC's name
        /// with no TOTP, and then Fertig(false).
        /// </summary>
        internal async Task Bestaetigen(string code)
        {
            if (_beschaeftigt) return;
            code = (code ?? string.Empty).Trim();
            if (code.Length == 0) { Melde("Gib den Code aus der E-Mail ein."); return; }
            if (_verb == null || _schluessel == null || _salz == null) { Wechsle(KontoSeite.Wahl); return; }
            Sperren(true);
            Melde(Verbinde);
            try
            {
                await _verb.Bestaetigen(_email, code, _schluessel).ConfigureAwait(true);
                if (Weg()) return;
                await _verb.Anmelden(_email, _schluessel, Environment.MachineName, null)
                    .ConfigureAwait(true);
                if (Weg()) return;
                Fertig(false);
            }
            catch (ServerFehler e) { if (!Weg()) MeldeFehler(e); }
            finally { if (!IsDisposed) Sperren(false); }
        }

        /// <summary>
        /// Saves the account with version 0, LokalGeaendert true, the connection's token, the salt
        /// as Base64, this vault path and this PC's name. It expects _verb and _salz to be set.
        /// Afterward it zeroes key and salt, marks KontoGeaendert and opens the connected page.
        /// </summary>
        private void Fertig(bool zweiterFaktor)
        {
            KontoSpeicher.Speichern(new KontoDaten
            {
                Server = _serverAdresse,
                Email = _email,
                Token = _verb.Token,
                Salz = Convert.ToBase64String(_salz),
                TresorPfad = _tresorPfad,
                Version = 0,
                LokalGeaendert = true,
                Geraetename = Environment.MachineName,
                ZweiterFaktor = zweiterFaktor,
            });
            // The server just used becomes the default address in the settings.
            Oberflaeche.Einstellungen.ServerAdresse = _serverAdresse;
            Oberflaeche.EinstellungenSpeichern();
            // Anmeldeschlüssel und Salz im Dialog gehen, sobald sie
            // nicht mehr gebraucht werden.
            Leeren();
            KontoGeaendert = true;
            Wechsle(KontoSeite.Verbunden);
        }

        private Task AnmeldenKlick()
        {
            return Anmelden(_server.Text, _anmEmail.Text, _anmPasswort.Text,
                _codeGefragt ? _anmCode.Text : null);
        }

        /// <summary>
        /// If the password does not open the vault, login goes on only when Neuanmeldung allows it,
        /// and then only if the server already holds a vault version. totp_noetig without a code
        /// shows the code field and stops. nicht_bestaetigt with a matching password hands over to
        /// the code page with an empty invitation. The derived key is always zeroed at the end,
        /// since Fertig does not use it.
        /// </summary>
        internal async Task Anmelden(string server, string email, string hauptpasswort, string totp)
        {
            if (_beschaeftigt) return;
            email = (email ?? string.Empty).Trim();
            // A blank code counts as none, so the first attempt without a code can trigger the
            // totp_noetig path.
            totp = string.IsNullOrWhiteSpace(totp) ? null : totp.Trim();
            if (email.Length == 0 || string.IsNullOrEmpty(hauptpasswort))
            {
                Melde("Fülle E-Mail und Hauptpasswort aus.");
                return;
            }
            // Das Konto wird als Besitzer genau für diesen Tresorpfad
            // eingetragen. Es passt zum offenen Tresor nur, wenn das
            // eingetippte Hauptpasswort ihn aufschließt.
            if (Schluessel == null || Schluessel.IstGeleert) { Weg(); return; }
            if (!ErsetzenErlaubt()) return;
            Sperren(true);
            Melde(Verbinde);
            byte[] schluessel = null;
            byte[] salz = null;
            bool uebernommen = false;
            ServerVerbindung v = null;
            try
            {
                try { v = Verbindung(server); }
                catch (ServerFehler e) { MeldeFehler(e); return; }
                catch (ArgumentException) { Melde(ServerMeldung()); return; }
                // Zuerst prüfen, ob das Passwort den offenen Tresor
                // aufschließt.
                var passt = await PasstZumTresor(hauptpasswort).ConfigureAwait(true);
                if (Weg()) return;
                // Example: after a change on another device the new password does not open this
                // vault, but Neuanmeldung matches the logged-out account, so login may go on.
                if (!passt && !Neuanmeldung(server, email))
                {
                    Melde("Das ist nicht das Hauptpasswort dieses Tresors. Melde dich mit "
                        + "dem Passwort an, mit dem du ihn gerade geöffnet hast.");
                    return;
                }
                try
                {
                    var vorab = await v.Vorab(email).ConfigureAwait(true);
                    if (Weg()) return;
                    // The server's salt array. It is zeroed in finally unless it was handed over
                    // to _salz.
                    salz = vorab.Salz;
                    schluessel = await Task.Run(
                        () => Ableiten(hauptpasswort, vorab.Salz, vorab.Iterationen, vorab.Speicher))
                        .ConfigureAwait(true);
                    if (Weg()) return;
                    try { await v.Anmelden(email, schluessel, Environment.MachineName, totp)
                        .ConfigureAwait(true); }
                    catch (ServerFehler ex) when (ex.Code == "totp_noetig" && totp == null)
                    {
                        if (Weg()) return;
                        _anmCodeBeschriftung.Visible = _anmCode.Visible = _codeGefragt = true;
                        // Der Code rückt eine Zeile unter den Passworteintrag.
                        if (_anmCode.Parent != null)
                        {
                            // _anmPasswort.Parent is the row around the password field. Example:
                            // row at index 3 gives label 4 and field 5, right below the password.
                            var weit = _anmCode.Parent.Controls.GetChildIndex(_anmPasswort.Parent) + 1;
                            _anmCode.Parent.Controls.SetChildIndex(_anmCodeBeschriftung, weit);
                            _anmCode.Parent.Controls.SetChildIndex(_anmCode, weit + 1);
                        }
                        _anmCode.Focus();
                        Melde("Gib den Code aus deiner Authenticator-App ein.");
                        return;
                    }
                    catch (ServerFehler ex) when (ex.Code == "nicht_bestaetigt")
                    {
                        // Das Konto ist angelegt, aber noch nicht bestätigt:
                        // weiter mit der Code-Seite, aber nur mit dem
                        // Hauptpasswort dieses Tresors.
                        if (Weg()) return;
                        // An unconfirmed account is taken over only with this vault's password,
                        // even when Neuanmeldung allowed the login attempt.
                        if (!passt)
                        {
                            Melde("Das ist nicht das Hauptpasswort dieses Tresors. Melde dich mit "
                                + "dem Passwort an, mit dem du ihn gerade geöffnet hast.");
                            return;
                        }
                        Leeren();
                        VerbindungSetzen(v);
                        _serverAdresse = server.Trim();
                        _email = email;
                        _einladung = string.Empty;
                        _salz = salz;
                        // Cloned because finally zeroes the local key, while the code page still
                        // needs it for confirming and resending.
                        _schluessel = (byte[])schluessel.Clone();
                        uebernommen = true;
                        Wechsle(KontoSeite.Code);
                        Melde("Die E-Mail-Adresse ist noch nicht bestätigt. Gib den Code "
                            + "ein, den wir dir geschickt haben.");
                        return;
                    }
                    // A password that does not open the vault, accepted through Neuanmeldung, is
                    // only kept when the server already holds a vault.
                    if (!passt)
                    {
                        TresorStand stand;
                        try { stand = await v.Stand().ConfigureAwait(true); }
                        catch (ServerFehler)
                        {
                            // When reading the server state fails, the new token is logged out
                            // first and the error is thrown on to the outer catch, which reports
                            // it.
                            try { await v.Abmelden().ConfigureAwait(true); }
                            catch (ServerFehler) { }
                            throw;
                        }
                        if (Weg()) return;
                        if (stand.Version == 0)
                        {
                            // Das Konto hat noch keinen Tresor auf dem
                            // Server: den Token wieder abmelden.
                            try { await v.Abmelden().ConfigureAwait(true); }
                            catch (ServerFehler) { }
                            Melde("Das ist nicht das Hauptpasswort dieses Tresors. Melde dich mit "
                                + "dem Passwort an, mit dem du ihn gerade geöffnet hast.");
                            return;
                        }
                    }
                }
                catch (ServerFehler e) { if (!Weg()) MeldeFehler(e); return; }
                catch (ArgumentException) { Melde(ServerMeldung()); return; }
                if (Weg()) return;
                // Alte Verbindung ersetzen, dann das Konto speichern.
                Leeren();
                VerbindungSetzen(v);
                _serverAdresse = server.Trim();
                _email = email;
                _salz = salz;
                // Set to null so that finally does not zero the array now held in _salz. Fertig
                // clears it through Leeren after saving.
                salz = null;
                // The second-factor flag is stored as true only when this login used a code.
                Fertig(totp != null);
            }
            finally
            {
                if (schluessel != null) Array.Clear(schluessel, 0, schluessel.Length);
                if (!uebernommen && salz != null) Array.Clear(salz, 0, salz.Length);
                // A connection that did not become _verb is disposed on every exit.
                if (v != null && !ReferenceEquals(v, _verb)) v.Dispose();
                if (!IsDisposed)
                {
                    // The password field is cleared on every outcome.
                    _anmPasswort.Clear();
                    Sperren(false);
                }
            }
        }

        /// <summary>
        /// Reloads the stored account, and goes back to the choice page if there is none. _verb is
        /// reused only while its token matches the stored one; otherwise a new connection gets the
        /// stored token. If that fails, _verb stays null and the device list is not loaded.
        /// </summary>
        private void VerbundenAufbauen()
        {
            var konto = KontoSpeicher.Laden();
            if (konto == null) { Wechsle(KontoSeite.Wahl); return; }
            _email = konto.Email;
            _serverAdresse = konto.Server;
            // Die Verbindung muss den gespeicherten Token tragen; sonst
            // wird eine neue aufgebaut.
            if (_verb == null || _verb.Token != konto.Token)
            {
                try
                {
                    VerbindungSetzen(_fabrik(konto.Server));
                    _verb.Token = konto.Token;
                }
                catch (ArgumentException) { VerbindungSetzen(null); }
                catch (ServerFehler) { VerbindungSetzen(null); }
            }
            // Shown in local time with the short "g" format of the current culture, or "noch nie"
            // when there was no sync yet.
            var letzter = konto.ZuletztAbgeglichen == null
                ? "noch nie"
                : konto.ZuletztAbgeglichen.Value.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
            _vInfo.Text = "Angemeldet als " + konto.Email + Environment.NewLine +
                "Server: " + konto.Server + Environment.NewLine +
                "Zuletzt abgeglichen: " + letzter;
            _geraete.Items.Clear();
            _geraetAbmelden.Visible = false;
            _loeschBereich.Visible = false;
            // The deletion code field follows the stored second-factor flag.
            _loeschCodeBeschriftung.Visible = _loeschCode.Visible = konto.ZweiterFaktor;
            var ausstehend = !string.IsNullOrEmpty(konto.AusstehendNeu);
            // Ohne den bisherigen Anmeldeschlüssel am PC lässt sich der
            // Server nicht mehr umstellen; dann bleibt nur das Verwerfen.
            _wechselOhneAlt = ausstehend
                && string.IsNullOrEmpty(konto.AusstehendBisher);
            _wechselHinweis.Text = _wechselOhneAlt ? WechselHinweisOhneAlt : WechselHinweisNormal;
            _wechselHinweis.Visible = _wechselZeile.Visible = ausstehend;
            _wechselKnopf.Visible = !_wechselOhneAlt;
            _wechselVerwerfen.Visible = true;
            _mehrZeile.Visible = false;
            Bau.Art(_wechselKnopf, ausstehend && !_wechselOhneAlt
                ? Knopfart.Standard : Knopfart.Normal);
            Bau.Art(_wechselVerwerfen,
                _wechselOhneAlt ? Knopfart.Standard : Knopfart.Normal);
            Bau.Art(_abgleichen, ausstehend ? Knopfart.Normal : Knopfart.Standard);
            AcceptButton = ausstehend
                ? (_wechselOhneAlt ? _wechselVerwerfen : _wechselKnopf)
                : _abgleichen;
            // Kontoangaben und der ausstehende Wechsel stehen oben auf der
            // Seite, vor Geräteliste und Abgleich-Knopf.
            var nachVorn = new Control[] { _vInfo, _wechselHinweis, _wechselCodeBeschriftung,
                 _wechselCode, _wechselZeile };
            for (int i = 0; i < nachVorn.Length; i++)
                _verbSeite.Controls.SetChildIndex(nachVorn[i], i);
            _wechselCodeBeschriftung.Visible = _wechselCode.Visible = ausstehend && konto.ZweiterFaktor;
            _wechselCode.Clear();
            // Not awaited; GeraeteLaden catches its own errors.
            if (_verb != null) _ = GeraeteLaden();
        }

        /// <summary>
        /// Fills one row per device with its name, last activity in local time and a marker for
        /// this PC, then fits the list height. It expects _verb to be set. Errors show only while
        /// the connected page is current, so a late failure does not overwrite another page's
        /// message.
        /// </summary>
        internal async Task GeraeteLaden()
        {
            try
            {
                var liste = await _verb.Geraete().ConfigureAwait(true);
                if (Weg()) return;
                _geraete.Items.Clear();
                foreach (var g in liste)
                {
                    var item = new ListViewItem(g.Name ?? string.Empty) { Tag = g };
                    item.SubItems.Add(g.ZuletztAm.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture));
                    item.SubItems.Add(g.Dieses ? "dieser PC" : string.Empty);
                    _geraete.Items.Add(item);
                }
                GeraeteHoeheAnpassen();
            }
            catch (ServerFehler e) { if (!Weg() && Seite == KontoSeite.Verbunden) MeldeFehler(e); }
            catch (Exception e)
            {
                if (!Weg() && Seite == KontoSeite.Verbunden)
                    Melde("Die Geräteliste konnte nicht geladen werden: " + e.Message);
            }
        }

        internal const int GeraeteZeilen = 8;

        // Die Höhe folgt dem Inhalt bis zu acht Zeilen; ragt das
        // Fenster danach unten über den Arbeitsbereich, rückt es nach oben.
        internal void GeraeteHoeheAnpassen()
        {
            if (!_geraete.IsHandleCreated || _geraete.Items.Count == 0) return;
            var zeile = _geraete.GetItemRect(0);
            var zeilen = Math.Min(_geraete.Items.Count, GeraeteZeilen);
            var gewuenscht = zeile.Top + zeile.Height * zeilen + (_geraete.Height - _geraete.ClientSize.Height) + 2;
            _geraete.Height = Math.Max(LesehilfeFenster.Mass(_geraete, 110), gewuenscht);
            var flaeche = Screen.FromControl(this).WorkingArea;
            if (Visible && flaeche.IntersectsWith(Bounds) && Bottom > flaeche.Bottom)
                Top = Math.Max(flaeche.Top, flaeche.Bottom - Height);
        }

        internal int GeraeteHoehe => _geraete.Height;

        internal int GeraeteAnzahl => _geraete.Items.Count;

        internal bool GeraetAbmeldenSichtbar => _geraetAbmelden.Visible;

        /// <summary>
        /// Selecting a row raises the selection event, which updates the device logout button.
        /// </summary>
        internal void WaehleGeraet(int index)
        {
            _geraete.Items[index].Selected = true;
        }

        internal bool CodefeldSichtbar => _codeGefragt;

        internal bool CodeNeuMoeglich { get; private set; }

        // Hinweis auf ein anderes Konto, sobald die Auswahlseite
        // erscheint.
        internal bool FremdHinweisSichtbar => _fremdHinweis.Text.Length > 0;
        internal string FremdHinweisText => _fremdHinweis.Text;

        internal bool LoeschCodeSichtbar => _loeschCode.Visible || _loeschCodeGefragt;

        internal bool WechselSichtbar => Eigen(_wechselZeile) && Eigen(_wechselHinweis);
        internal bool WechselVerwerfenSichtbar => Eigen(_wechselZeile) && Eigen(_wechselVerwerfen);
        internal bool MehrSichtbar => Eigen(_mehrZeile);

        /// <summary>
        /// Reads the control's own visible flag through the non-public GetState, not Visible, which
        /// also reports false when any parent is hidden. The properties built on it report what the
        /// dialog set even while the connected page is not shown.
        /// </summary>
        private static bool Eigen(Control c) => (bool)typeof(Control).GetMethod("GetState",
            BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null)
            .Invoke(c, new object[] { 2 /* Visible */ });

        /// <summary>
        /// Collapsing the "more" row also hides the deletion area, so it does not stay open on its
        /// own.
        /// </summary>
        internal void MehrUmschalten()
        {
            _mehrZeile.Visible = !_mehrZeile.Visible;
            if (!_mehrZeile.Visible) _loeschBereich.Visible = false;
        }

        internal Button HauptAktion => (Button)AcceptButton;
        internal Button WechselKnopf => _wechselKnopf;
        internal bool WechselKnopfSichtbar => Eigen(_wechselKnopf);
        internal Button WechselVerwerfenKnopf => _wechselVerwerfen;
        internal string WechselHinweisText => _wechselHinweis.Text;
        internal Button AbgleichKnopf => _abgleichen;
        internal bool WechselCodeSichtbar => Eigen(_wechselCode) && Eigen(_wechselCodeBeschriftung);
        internal void VerbundenZeigen() => Wechsle(KontoSeite.Verbunden);

        internal string DatenschutzAdresse => _datenschutzUrl;

        internal string AnmeldeEmail => _anmEmail.Text;
        internal string ServerText => _server.Text;

        /// <summary>
        /// The same checks as the selection handler guard the call: exactly one selected device,
        /// and not this PC. After success the message is cleared and the list is loaded again.
        /// </summary>
        internal async Task GeraetAbmeldenKlick()
        {
            if (_beschaeftigt || _verb == null) return;
            if (_geraete.SelectedItems.Count != 1) return;
            if (!(_geraete.SelectedItems[0].Tag is Geraet g) || g.Dieses) return;
            Sperren(true);
            Melde(Verbinde);
            try
            {
                await _verb.GeraetAbmelden(g.Id).ConfigureAwait(true);
                if (Weg()) return;
                Melde(string.Empty);
                await GeraeteLaden().ConfigureAwait(true);
            }
            catch (ServerFehler e) { if (!Weg()) MeldeFehler(e); }
            finally { if (!IsDisposed) Sperren(false); }
        }

        /// <summary>
        /// Opens the second-factor dialog modally with this connection and e-mail. Afterward, still
        /// on the connected page, it reads the stored flag again so the deletion code field matches
        /// it.
        /// </summary>
        private void ZweiterFaktorOeffnen()
        {
            if (_verb == null) return;
            using (var dlg = new ZweiterFaktorDialog(_verb, _email) { Fensterschluessel = Schluessel })
                dlg.ShowDialog(this);
            if (!IsDisposed && Seite == KontoSeite.Verbunden)
            {
                var k = KontoSpeicher.Laden();
                _loeschCodeBeschriftung.Visible = _loeschCode.Visible = k != null && k.ZweiterFaktor;
            }
        }

        private void FassungenOeffnen()
        {
            if (_verb == null) return;
            using (var dlg = new FassungenDialog(_verb, _tresorPfad))
                dlg.ShowDialog(this);
        }

        /// <summary>
        /// An "offline" error stops and keeps the account on this PC. Any other server error is
        /// taken as an already logged-out token. Then the stored account is deleted, the connection
        /// dropped and the choice page shown.
        /// </summary>
        internal async Task DiesesGeraetAbmelden()
        {
            if (_beschaeftigt || _verb == null) return;
            Sperren(true);
            Melde(Verbinde);
            try
            {
                try { await _verb.Abmelden().ConfigureAwait(true); }
                catch (ServerFehler e) when (e.Code == "offline")
                {
                    if (!Weg()) MeldeFehler(e);
                    return;
                }
                catch (ServerFehler) { /* Token schon weg, Gerät ist abgemeldet */ }
                if (Weg()) return;
                KontoSpeicher.Loeschen();
                VerbindungSetzen(null);
                Wechsle(KontoSeite.Wahl);
            }
            finally { if (!IsDisposed) Sperren(false); }
        }

        private Task LoeschenKlick()
        {
            return KontoLoeschen(_loeschPasswort.Text, _loeschCode.Visible ? _loeschCode.Text : null);
        }

        /// <summary>
        /// Asks for confirmation before locking, derives the key from the server's salt and cost
        /// values, and deletes with an optional code. The account on this PC is forgotten only
        /// after the server succeeded; the derived key is zeroed in finally on every path.
        /// </summary>
        internal async Task KontoLoeschen(string hauptpasswort, string totp)
        {
            if (_beschaeftigt || _verb == null) return;
            if (string.IsNullOrEmpty(hauptpasswort)) { Melde("Gib dein Hauptpasswort ein."); return; }
            var rueckfrage = RueckfrageFunktion ?? HauptFenster.Rueckfrage;
            if (rueckfrage(this,
                    "Das Konto und alle Tresorfassungen auf dem Server werden endgültig gelöscht. "
                    + "Deine Tresordateien auf deinen PCs bleiben. Das lässt sich nicht rückgängig machen.",
                    "Konto löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                return;
            Sperren(true);
            Melde(Verbinde);
            byte[] schluessel = null;
            try
            {
                try
                {
                    schluessel = await AnmeldeschluesselHolen(_verb, _email, hauptpasswort).ConfigureAwait(true);
                    if (Weg()) return;
                    await _verb.KontoLoeschen(schluessel, string.IsNullOrWhiteSpace(totp) ? null : totp.Trim())
                        .ConfigureAwait(true);
                }
                catch (ServerFehler e) when (e.Code == "totp_noetig" && string.IsNullOrWhiteSpace(totp))
                {
                    // Der Server sagt, für diese Aktion ist der Code nötig.
                    // Das gemerkte Konto hatte ihn nicht; von jetzt an zeigt
                    // der Dialog ihn gleich.
                    KontoSpeicher.Aktualisieren(k =>
                    {
                        // Leaves the store unchanged when the flag is already set or the stored
                        // account has another e-mail.
                        if (k.ZweiterFaktor || k.Email != _email) return false;
                        k.ZweiterFaktor = true;
                        return true;
                    });
                    if (Weg()) return;
                    _loeschCodeBeschriftung.Visible = _loeschCode.Visible = _loeschCodeGefragt = true;
                    _loeschCode.Focus();
                    Melde("Gib den Code aus deiner Authenticator-App ein und lösche noch einmal.");
                    return;
                }
                catch (ServerFehler e) { if (!Weg()) MeldeFehler(e); return; }
                catch (ArgumentException) { Melde(ServerMeldung()); return; }
                // Erst nach Erfolg wird das Konto am PC vergessen.
                if (Weg()) return;
                KontoSpeicher.Loeschen();
                VerbindungSetzen(null);
                _loeschPasswort.Clear();
                _loeschCode.Clear();
                Wechsle(KontoSeite.Wahl);
            }
            finally
            {
                if (schluessel != null) Array.Clear(schluessel, 0, schluessel.Length);
                if (!IsDisposed) Sperren(false);
            }
        }

        /// <summary>
        /// Reads the pending change from the store; with none it only clears the message. It builds
        /// a connection with the stored token if needed, decodes the previous key, new salt and new
        /// key from Base64 and sends them. The stored salt is replaced only after the server
        /// accepted the change, and only while the pending value is still the one sent.
        /// </summary>
        internal async Task SchluesselwechselAbschliessen(string totp)
        {
            if (_beschaeftigt) return;
            var konto = KontoSpeicher.Laden();
            if (konto == null || string.IsNullOrEmpty(konto.AusstehendNeu))
            {
                Melde(string.Empty);
                return;
            }
            var neu = konto.AusstehendNeu;
            Sperren(true);
            Melde(Verbinde);
            try
            {
                if (_verb == null)
                {
                    try { VerbindungSetzen(_fabrik(konto.Server)); _verb.Token = konto.Token; }
                    catch (ArgumentException) { VerbindungSetzen(null);
                        Melde("Die gespeicherte Serveradresse ist nicht brauchbar."); return; }
                    catch (ServerFehler e) { VerbindungSetzen(null); MeldeFehler(e); return; }
                }
                // Die gemerkten Werte werden nach dem Senden gleich
                // überschrieben.
                byte[] bisherB = null, salzB = null, neuB = null;
                try
                {
                    // A missing previous key gives ArgumentNullException, bad Base64 gives
                    // FormatException; both lead to the unreadable-data message below.
                    bisherB = Convert.FromBase64String(konto.AusstehendBisher);
                    salzB = Convert.FromBase64String(konto.AusstehendSalz);
                    neuB = Convert.FromBase64String(neu);
                    await _verb.AnmeldeschluesselAendern(bisherB, salzB, neuB,
                        string.IsNullOrWhiteSpace(totp) ? null : totp.Trim()).ConfigureAwait(true);
                }
                catch (ServerFehler e) when ((e.Code == "totp_noetig" || e.Code == "totp_falsch")
                    && !IsDisposed)
                {
                    // Das gemerkte Konto dachte bisher, es gehe ohne den
                    // zweiten Faktor; ab jetzt zeigt der Dialog ihn gleich.
                    KontoSpeicher.Aktualisieren(k =>
                    {
                        if (k.AusstehendNeu != neu || k.ZweiterFaktor) return false;
                        k.ZweiterFaktor = true;
                        return true;
                    });
                    _wechselCodeBeschriftung.Visible = _wechselCode.Visible = true;
                    _wechselCode.Focus();
                    // The "wrong code" text appears only when a code was actually given; otherwise
                    // the plain request for a code.
                    Melde(e.Code == "totp_falsch" && !string.IsNullOrWhiteSpace(totp)
                        ? "Der Code stimmt nicht. Gib den aktuellen Code aus deiner Authenticator-App ein."
                        : "Gib den Code aus deiner Authenticator-App ein.");
                    return;
                }
                catch (ServerFehler e) { if (!Weg()) MeldeFehler(e); return; }
                catch (Exception e) when (e is FormatException || e is ArgumentNullException)
                {
                    Melde("Die gemerkten Daten sind unlesbar. Ändere das Hauptpasswort noch einmal.");
                    return;
                }
                finally
                {
                    // Zeroes the decoded arrays on every path, success or failure.
                    foreach (var b in new[] { bisherB, salzB, neuB })
                        if (b != null) Array.Clear(b, 0, b.Length);
                }
                // Das neue Salz erst übernehmen, wenn der Server die
                // Umstellung bestätigt hat.
                KontoSpeicher.Aktualisieren(k =>
                {
                    // Compares against the value sent, so a different pending change stored in the
                    // meantime is left untouched.
                    if (k.AusstehendNeu != neu) return false;
                    k.Salz = k.AusstehendSalz;
                    k.AusstehendNeu = k.AusstehendSalz = k.AusstehendBisher = null;
                    k.AusstehendNurMitEingabe = false;
                    return true;
                });
                Protokoll.Ereignis("Hauptpasswort-Wechsel beim Server abgeschlossen");
                // The store is already updated at this point, even if the window closes now.
                if (Weg()) return;
                _wechselHinweis.Visible = _wechselZeile.Visible
                    = _wechselCodeBeschriftung.Visible = _wechselCode.Visible = false;
                Bau.Art(_wechselKnopf, Knopfart.Normal);
                Bau.Art(_abgleichen, Knopfart.Standard);
                AcceptButton = _abgleichen;
                _wechselCode.Clear();
                Melde(string.Empty);
            }
            finally
            {
                if (!IsDisposed) Sperren(false);
            }
        }

        /// <summary>
        /// Asks first, then clears all pending-change fields in the store and hides the hint, both
        /// buttons and the code widgets. The vault keeps its new password; only the stored plan to
        /// tell the server is dropped.
        /// </summary>
        internal void SchluesselwechselVerwerfen()
        {
            if (_beschaeftigt) return;
            var rueckfrage = RueckfrageFunktion ?? HauptFenster.Rueckfrage;
            if (rueckfrage(this,
                    "Die ausstehende Hauptpasswort-Änderung verwerfen? Der Tresor behält das "
                    + "neue Hauptpasswort, das Konto kennt weiter das bisherige. Ändere das "
                    + "Hauptpasswort noch einmal, um beide wieder gleich zu machen.",
                    "Änderung verwerfen", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                return;
            KontoSpeicher.Aktualisieren(k =>
            {
                // Nothing changes when no change is pending.
                if (string.IsNullOrEmpty(k.AusstehendNeu)) return false;
                k.AusstehendNeu = k.AusstehendSalz = k.AusstehendBisher = null;
                k.AusstehendNurMitEingabe = false;
                return true;
            });
            Protokoll.Ereignis("Ausstehender Hauptpasswort-Wechsel verworfen");
            _wechselHinweis.Visible = _wechselKnopf.Visible = _wechselVerwerfen.Visible
                = _wechselCodeBeschriftung.Visible = _wechselCode.Visible = false;
            _wechselCode.Clear();
            Melde("Die ausstehende Änderung ist verworfen.");
        }

        /// <summary>
        /// Zeroes key and salt, empties the password and code fields and disposes the connection
        /// when the window closes.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Leeren();
            _regPasswort.Clear();
            _anmPasswort.Clear();
            _wechselCode.Clear();
            _loeschPasswort.Clear();
            VerbindungSetzen(null);
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the connection also when the form is disposed without closing; after
            // OnFormClosed it is already null and nothing more happens.
            if (disposing) VerbindungSetzen(null);
            base.Dispose(disposing);
        }
    }
}
