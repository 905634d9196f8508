using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>
    /// Anlegen oder Ändern eines Eintrags. Geschützte Felder bekommen ein Auge zum Ansehen, und
    /// wer ein Passwort neu setzt, kann sich direkt eines erzeugen lassen.
    /// </summary>
    sealed partial class EintragDialog : Dialog
    {
        readonly Tresor _tresor;
        readonly Eintrag _eintrag;
        readonly EintragsArt _art;
        /// <summary>
        /// Field key to its TextBox for every field of this kind, protected ones included.
        /// </summary>
        readonly Dictionary<string, TextBox> _felder = new Dictionary<string, TextBox>();

        /// <summary>Geschützte Felder, die im Fenster geändert wurden.</summary>
        readonly HashSet<string> _geaenderteGeheimnisse = new HashSet<string>();

        /// <summary>Felder, die verborgen angezeigt und geschützt gespeichert werden.</summary>
        readonly HashSet<string> _geheim = new HashSet<string>();

        /// <summary>
        /// Status line under the fields for errors and hints.
        /// </summary>
        readonly Label _meldung = Bau.Meldung();

        /// <summary>Die Browserauswahl dieses Eintrags, für Tests.</summary>
        internal ComboBox BrowserFuerTest { get { return _browser; } }

        ComboBox _browser;
        bool _favorit;
        Button _favoritKnopf;

        /// <summary>Der Favorit-Knopf, für Tests.</summary>
        internal Button FavoritKnopfFuerTest { get { return _favoritKnopf; } }

        /// <summary>Die Zwischenablage, in die kopiert wird.</summary>
        internal Zwischenablage Ablage { get; set; }

        // Der Schlüssel für den sechsstelligen Einmalcode (TOTP), den eine Webseite mit Zwei-Faktor-Anmeldung verlangt.
        TextBox _totpFeld;

        /// <summary>Das Eingabefeld des TOTP-Schlüssels, für Tests.</summary>
        internal TextBox TotpFeldFuerTest { get { return _totpFeld; } }

        /// <summary>Der aktuelle Einmalcode als Text oder Platzhalter, für Tests.</summary>
        internal string TotpCodeText { get { return _totpCode == null ? null : _totpCode.Text; } }

        Label _totpCode;
        Button _totpKopieren;
        Totp _totp;
        Totp _totpNeu;

        /// <summary>Der Knopf „Code kopieren“, für Tests.</summary>
        internal Button TotpKopierenFuerTest { get { return _totpKopieren; } }

        CheckBox _laeuftAb;
        DateTimePicker _ablaufTag;
        CheckBox _ignorieren;
        CheckBox _keinLeck;
        Button _verlaufKnopf;
        readonly Befundhinweis _befund;
        Button _papierkorbKnopf;

        Label _streifenText;

        /// <summary>Das Kästchen „Läuft ab am“, für Tests.</summary>
        internal CheckBox LaeuftAbFuerTest { get { return _laeuftAb; } }

        /// <summary>Das Ablaufdatum, für Tests.</summary>
        internal DateTimePicker AblaufTagFuerTest { get { return _ablaufTag; } }

        /// <summary>Das Kästchen „im Sicherheitsbericht nicht anzeigen“, für Tests.</summary>
        internal CheckBox IgnorierenFuerTest { get { return _ignorieren; } }

        /// <summary>Das Kästchen „nie online auf Datenlecks prüfen“, für Tests.</summary>
        internal CheckBox KeinLeckFuerTest { get { return _keinLeck; } }

        /// <summary>Der Hinweis, warum die Datenleck-Prüfung gerade mit ausgeschaltet ist, für Tests.</summary>
        internal Label KeinLeckGrundFuerTest { get { return _keinLeckGrund; } }

        internal const string KeinLeckGrundText = "Ist mit an, weil dieser Eintrag im Sicherheitsbericht nicht angezeigt wird. Dort wird er dann auch nicht online geprüft.";

        /// <summary>Die eigene Wahl zur Datenleck-Prüfung, unabhängig vom Ausblenden im Bericht.</summary>
        bool _keinLeckEigen;
        Label _keinLeckGrund;

        /// <summary>Steht in einem mehrzeiligen geschützten Feld, bis jemand auf das Auge klickt.</summary>
        internal const string GeheimPlatzhalter = "Gespeichert und verborgen. Zum Ansehen oder Ändern klicke auf das Auge.";

        /// <summary>Liefert das nächste Passwort statt des Generators. Für Tests.</summary>
        internal Func<string> GeneratorErsatz;
        /// <summary>
        /// Set when the strip put in a generated password; OnFormClosing then asks before
        /// discarding it.
        /// </summary>
        bool _streifenErzeugt;

        /// <summary>Fragt, ob das neu erzeugte, noch nicht gespeicherte Passwort gesichert werden soll.</summary>
        internal Func<string, DialogResult> NochSpeichernFragen;

        /// <summary>Das Ablaufkästchen wurde anders gestellt als der Eintrag war.</summary>
        bool _ablaufGeaendert;

        /// <summary>
        /// Öffnet den Dialog für einen neuen Eintrag (<paramref name="eintrag"/> null, dann gilt
        /// <paramref name="art"/>) oder zum Ändern.
        /// </summary>
        public EintragDialog(Tresor tresor, Eintrag eintrag, EintragsArt art) : this(tresor, eintrag, art, null) { }

        /// <summary>Hält die Uhr an und leert die Einmalcode-Schlüssel aus dem Speicher.</summary>
        protected override void Dispose(bool disposing)
        {
            // The timer is stopped first, so no tick computes a code from a key already wiped
            // below.
            if (disposing && _totpUhr != null)
            {
                _totpUhr.Stop();
                _totpUhr.Dispose();
                _totpUhr = null;
            }

            if (disposing)
            {
                if (_totp != null)
                {
                    _totp.Leeren();
                    _totp = null;
                }
                if (_totpNeu != null)
                {
                    _totpNeu.Leeren();
                    _totpNeu = null;
                }
                // Removes a typed key from the text box as well.
                if (_totpFeld != null) { _totpFeld.Clear(); }
            }

            base.Dispose(disposing);
        }
    }
}
