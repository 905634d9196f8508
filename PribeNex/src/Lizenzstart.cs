/*
 * Holds the data that the license start passes around: an enum naming what the license dialog
 * shows or what the server check returned, a result object carrying that mode together with
 * validity, dates and reason, and a set of replaceable message texts with format placeholders. A
 * check fills LizenzErgebnis, its DialogModus picks what the dialog shows, and Lizenztexte
 * supplies the wording; Kopie gives a program its own instance to change without altering the one
 * it was copied from.
 */
using System;

namespace PribeNex
{
    /// <summary>Was der Dialog anzeigen soll.</summary>
    public enum LizenzDialogModus
    {
        /// <summary>Kostenlose Lizenz anfordern (Erstanmeldung).</summary>
        Registrieren,

        /// <summary>Die kostenlose Lizenz ist schon da, die Adresse nur ändern.</summary>
        Aendern,

        /// <summary>Hinweis ohne Eingabe.</summary>
        Hinweis,

        /// <summary>Eine Fehlermeldung, zum Beispiel keine Verbindung.</summary>
        Fehler,

        // Results of the server check (OnlineLicenseManager.PruefeLizenzAsync). A valid answer is
        // set under the Aktiv names and read under the Gueltig names: each pair is one value.
        Kommunikationsfehler,
        /// <summary>
        /// Counting from Registrieren as 0, the server results follow the dialog modes:
        /// Kommunikationsfehler is 4 and this one is 5, so inserting a member above shifts every
        /// later number.
        /// </summary>
        LizenzNichtGefunden,
        ProduktUnbekannt,
        LizenzAbgelaufen,
        LizenzGesperrt,
        LizenzUngueltig,
        LizenzGueltigVollversion,
        /// <summary>
        /// An alias, not a new value: both names equal 10, so a switch may list only one of them as
        /// a case, and Enum.ToString may return either name.
        /// </summary>
        LizenzAktiv = LizenzGueltigVollversion,
        LizenzGueltigTestversion,
        /// <summary>
        /// Same as above with 11: ProbezeitAktiv and LizenzGueltigTestversion compare equal.
        /// </summary>
        ProbezeitAktiv = LizenzGueltigTestversion
    }

    /// <summary>Ergebnis der Lizenzprüfung im Starter.</summary>
    public class LizenzErgebnis
    {
        /// <summary>
        /// Plain settable properties without checks, so any of them may be left unset: strings stay
        /// null, GueltigBis stays null and DialogModus falls back to Registrieren, the enum's zero
        /// value.
        /// </summary>
        public bool IstGueltig { get; set; }
        public bool IstTestversion { get; set; }
        public string LizenzStatus { get; set; }
        public DateTime? GueltigBis { get; set; }
        public string ProduktName { get; set; }
        public string Email { get; set; }
        public string Grund { get; set; }

        /// <summary>Was der Email-Dialog anzeigen soll.</summary>
        public LizenzDialogModus DialogModus { get; set; }
    }

    /// <summary>
    /// Texte aller sichtbaren Meldungen der Lizenzsteuerung, pro Programm änderbar.
    /// {0} und {1} werden mit Datum, Uhrzeit oder Grund gefüllt.
    /// </summary>
    public sealed class Lizenztexte
    {
        // --- Anmelde- und Hinweisdialog ---
        public string TitelRegistrierung = "Lizenzregistrierung";
        /// <summary>
        /// Every member is a string field with a default, so the MemberwiseClone in Kopie yields a
        /// separate copy: assigning a field on the copy leaves the original unchanged.
        /// </summary>
        public string TitelHinweis = "Lizenz";
        public string TitelTestversion = "Testversion";
        public string TitelFehler = "Lizenz";
        public string EmailFrage = "Deine E-Mail-Adresse";
        public string TitelKopf = "Lizenz registrieren";
        public string UnterzeileKopf = "Einmalig und kostenlos, danach startet das Programm.";
        public string HinweisEingabe = "An diese Adresse wird die kostenlose Lizenz gebunden. Sie bleibt bei mir und geht an niemanden weiter.";
        public string HinweisRegistrieren = "Holt die kostenlose Lizenz und startet danach das Programm.";
        public string HinweisAbbrechen = "Schließt das Fenster, ohne zu registrieren. Das Programm startet dann nicht.";
        public string HinweisDatenschutz = "Öffnet die Datenschutzerklärung auf lizenzportal.example im Browser.";
        public string Datenschutzhinweis = "Deine E-Mail-Adresse und eine Gerätekennung werden gespeichert, um dir eine kostenlose Lizenz zuzuteilen. Wir verwenden die Adresse nicht für Werbung und geben sie nicht weiter. Näheres unter";
        public string Registrieren = "Registrieren";
        public string Abbrechen = "Abbrechen";
        public string EmailUngueltig = "Bitte gib eine gültige E-Mail-Adresse ein.";
        public string KonfigurationFehlt = "Die Datei lizenzconfig.bin fehlt neben dem Programm. Ohne sie lässt sich die Lizenz nicht prüfen.\n\nBitte installiere das Programm neu.";
        public string RegistrierungZeitueberschreitung = "Die Registrierung konnte nicht abgeschlossen werden, der Lizenzserver hat nicht rechtzeitig geantwortet.\n\nBitte prüfe die Internetverbindung und starte das Programm erneut.";
        /// <summary>
        /// One placeholder; string.Format fills {0} with the reason, and a replacement text without
        /// {0} simply drops it.
        /// </summary>
        public string RegistrierungFehlgeschlagen = "Die Registrierung ist fehlgeschlagen.\n\n{0}";

        // --- Prüfung über den Lizenzserver ---
        public string PruefungZeitueberschreitung = "Der Lizenzserver hat nicht rechtzeitig geantwortet.\n\nBitte prüfe die Internetverbindung und starte das Programm erneut.";
        public string PruefungZeitueberschreitungStartet = "Der Lizenzserver hat nicht rechtzeitig geantwortet. Das Programm startet trotzdem.\n\nBitte prüfe die Internetverbindung.";
        /// <summary>
        /// Needs two arguments, the date of the last confirmation for {0} and the time limit for
        /// {1}; formatted with only one argument, string.Format throws a FormatException because
        /// index 1 has no value.
        /// </summary>
        public string PruefungNachfrist = "Der Lizenzserver hat nicht geantwortet. Das Programm startet trotzdem, weil die Lizenz auf diesem Rechner am {0} zuletzt bestätigt wurde. Ohne Verbindung geht das bis {1} Uhr.\n\nBitte prüfe die Internetverbindung.";
        /// <summary>
        /// This template reads in the plural, so a separate text without a placeholder covers
        /// exactly one remaining day.
        /// </summary>
        public string StatusNachfrist = "Lizenz offline geprüft, noch {0} Tage";
        public string StatusNachfristEinTag = "Lizenz offline geprüft, noch 1 Tag";
        /// <summary>
        /// Same two placeholders as PruefungNachfrist: last confirmation for {0}, time limit for
        /// {1}.
        /// </summary>
        public string StatusNachfristTipp = "Der Lizenzserver war beim Start nicht erreichbar. Die Lizenz wurde auf diesem Rechner zuletzt am {0} bestätigt.\n\nBeim nächsten Start mit Internetverbindung prüft das Programm wieder, dann verschwindet dieser Hinweis.\n\nOhne Verbindung startet das Programm bis {1} Uhr. Danach startet es erst wieder, wenn der Lizenzserver erreichbar ist.";
        public string TestversionAktiv = "Die Testversion ist aktiv.";
        public string GueltigBis = "Gültig bis {0}.";
        public string Abgelaufen = "Deine Lizenz ist abgelaufen.\n\nBitte wende dich an den Support.";
        public string ProduktUnbekannt = "Der Lizenzserver kennt dieses Programm nicht.\n\nBitte wende dich an den Support.";
        public string NichtGefunden = "Für diesen Rechner wurde keine Lizenz gefunden.\n\nBitte wende dich an den Support.";
        public string Gesperrt = "Deine Lizenz ist gesperrt oder nicht aktiv.\n\nBitte wende dich an den Support.";
        public string PruefungFehler = "Die Lizenz konnte nicht geprüft werden.\n\n{0}\n\nBitte prüfe die Internetverbindung und starte das Programm erneut.";
        public string PruefungKeineVerbindung = "Die Lizenz konnte nicht geprüft werden, weil der Lizenzserver nicht erreichbar ist.\n\nBitte prüfe die Internetverbindung und starte das Programm erneut.";

        // --- Probezeit ohne Lizenz ---
        public string TitelProbezeit = "Probezeit";
        /// <summary>
        /// {0} is the number of remaining days; the one-day case has its own text below, which
        /// takes no argument.
        /// </summary>
        public string ProbezeitHinweis = "Noch {0} Tage kannst du das Programm ohne Anmeldung nutzen.\n\nDanach brauchst du die kostenlose Lizenz. Dafür trägst du einmal deine E-Mail-Adresse ein. Das geht auch gleich jetzt.";
        public string ProbezeitHinweisEinTag = "Heute ist der letzte Tag, an dem du das Programm ohne Anmeldung nutzen kannst.\n\nAb morgen brauchst du die kostenlose Lizenz. Dafür trägst du einmal deine E-Mail-Adresse ein. Das geht auch gleich jetzt.";
        public string ProbezeitJetzt = "Jetzt registrieren";
        public string ProbezeitSpaeter = "Später";
        public string ProbezeitHinweisAbbrechen = "Schließt das Fenster, ohne zu registrieren. Die Probezeit läuft weiter.";
        public string ProbezeitAbgelaufen = "Deine Probezeit ist vorbei.\n\nAb jetzt brauchst du die kostenlose Lizenz. Trag dafür einmal deine E-Mail-Adresse ein, dann läuft das Programm wie gewohnt weiter.";
        /// <summary>
        /// Status line variant of the same rule: {0} days here, the next field for the last day.
        /// </summary>
        public string StatusProbezeit = "Probezeit: noch {0} Tage · Jetzt registrieren";
        public string StatusProbezeitEinTag = "Probezeit: heute letzter Tag · Jetzt registrieren";
        public string StatusProbezeitTipp = "Das Programm läuft in der Probezeit. Ein Klick öffnet die Registrierung: einmal die E-Mail-Adresse eintragen, dann gilt die kostenlose Lizenz ohne Ablauf.";
        public string RegistrierungErfolgreich = "Danke, die Lizenz ist registriert. Das Programm läuft ab jetzt ohne Probezeit.";

        // --- Bereits registriert ---
        public string SchonRegistriert = "Die Lizenz für diesen Rechner ist schon registriert.";

        /// <summary>Kopie für einzelne Programme.</summary>
        internal Lizenztexte Kopie() => (Lizenztexte)MemberwiseClone();
    }
}
