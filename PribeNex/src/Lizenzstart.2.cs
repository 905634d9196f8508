/*
 * Checks the program licence at startup and offers registration when it is missing or invalid.
 * Pruefe is the entry point: it first tries to adopt a licence stored under an earlier product
 * name, then starts or continues a trial period, and otherwise opens the email dialog before
 * PruefeMitNachfrist asks the server. Each server call runs as a Task with a time limit and
 * retries, and a run without a usable answer goes to OhneAntwort, which allows a start only within
 * the grace period after the last recorded success. Static fields keep the grace period, trial
 * days, texts and the last options, so the status and explanation methods give meaningful results
 * only after Pruefe or PruefeMitNachfrist has run. All dialogs and log lines go through Melde and
 * Schreibe, so callbacks in the options can take over both.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Prüft beim Start eines PribeNex-Programms die Lizenz und bietet notfalls die
    /// Registrierung an.
    /// </summary>
    /// <remarks>
    /// Erkennbare Serverantworten öffnen die jeweils passende Meldung: gültige oder abgelaufene
    /// Lizenz, unbekanntes Produkt, gesperrte oder nicht gefundene Lizenz oder Fehlermeldung des
    /// Servers. Ohne Serverantwort gilt eine Nachfrist ab der letzten erfolgreichen Prüfung,
    /// danach startet das Programm nicht mehr.
    /// </remarks>
    public static class Lizenzstart
    {
        /// <summary>Adresse der Datenschutzerklärung.</summary>
        public const string DatenschutzUrl = "https://lizenzdienst.example/datenschutz/";

        /// <summary>
        /// Tag value that Programmkopf puts on its panel, so OrdneAn can tell that header apart
        /// from the one built by Kopfbereich and use the smaller logo sizes.
        /// </summary>
        private const string Programmkopfkennung = "programmkopf";

        /// <summary>
        /// Result of Probezeitstart: Starten lets the program run in the trial or grace period,
        /// Abbrechen stops the start, Registrieren leads to the email dialog, and Registriert means
        /// the user already registered from the trial hint, so only the server check is still
        /// needed.
        /// </summary>
        private enum Probeweg { Starten, Abbrechen, Registrieren, Registriert }

        /// <summary>
        /// Läuft die Nachfrist, weil der Server beim Start nicht geantwortet hat.
        /// </summary>
        public static bool InNachfrist { get { return NachfristBis.HasValue; } }

        /// <summary>Ende der Nachfrist, für Programme, die es selbst anzeigen wollen.</summary>
        public static DateTime? NachfristBis { get; private set; }

        /// <summary>Zeitpunkt der letzten vom Server bestätigten Prüfung.</summary>
        public static DateTime? NachfristZuletztBestaetigt { get; private set; }

        /// <summary>
        /// Texts captured by the last call that reset the grace state; the grace status and
        /// explanation read them and fall back to a new Lizenztexte when none has run yet.
        /// </summary>
        private static Lizenztexte nachfristTexte;

        /// <summary>
        /// Short date in the current culture, used for the day of the last confirmed check.
        /// </summary>
        private static string Tag(DateTime zeitpunkt)
        {
            return zeitpunkt.ToString("d", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Short date plus time in the current culture, used for the end of the grace period.
        /// </summary>
        private static string Ende(DateTime zeitpunkt)
        {
            return zeitpunkt.ToString("g", CultureInfo.CurrentCulture);
        }

        /// <summary>Volle, noch nicht begonnene Tage der Nachfrist, für die Meldung im Programm.</summary>
        public static int NachfristRestTage(DateTime jetzt)
        {
            // Outside the grace period the remaining count is zero rather than null, so callers
            // can compare it without a null check.
            if (!NachfristBis.HasValue) return 0;
            // Partial days round up: an end 2.3 days after jetzt gives 3; an end at or before
            // jetzt gives 0.
            double rest = (NachfristBis.Value - jetzt).TotalDays;
            return rest <= 0 ? 0 : (int)Math.Ceiling(rest);
        }

        /// <summary>Fester Text für den gemeinsamen Rahmen der PribeNex-Programme.</summary>
        public static string NachfristStatustext()
        {
            // Computed before the grace check, but NachfristRestTage itself returns 0 without a
            // grace period, so the order does not change the result.
            int rest = NachfristRestTage(DateTime.Now);

            if (!InNachfrist) return null;

            // Uses the texts of the run that set the grace period, so the wording matches the
            // messages shown at startup.
            Lizenztexte texte = nachfristTexte ?? new Lizenztexte();
            // Only more than one day uses the counting text; 1 and also 0 remaining days, reached
            // in the last hours, both show the one-day text.
            return rest > 1 ? string.Format(texte.StatusNachfrist, rest)
                            : texte.StatusNachfristEinTag;
        }

        /// <summary>Probezeit ist im aktuellen Lauf aktiv.</summary>
        public static bool InProbezeit { get { return ProbezeitRestTage.HasValue; } }

        /// <summary>Wie viele Tage die Probezeit noch läuft, den letzten Tag mitgezählt.</summary>
        public static int? ProbezeitRestTage { get; private set; }

        /// <summary>Optionen der letzten Startprüfung.</summary>
        private static Lizenzstartoptionen startoptionen;

        /// <summary>Fester Text für den gemeinsamen Rahmen der PribeNex-Programme, leer außerhalb der Probezeit.</summary>
        public static string ProbezeitStatustext()
        {
            if (!InProbezeit) return null;

            // Uses the texts of the last Pruefe call; options without Texte, or no Pruefe yet,
            // fall back to default texts.
            Lizenztexte texte = startoptionen != null ? startoptionen.Texte : new Lizenztexte();
            texte = texte ?? new Lizenztexte();
            // With 3 days left the formatted counting text appears; with exactly 1 the separate
            // one-day text is used.
            return ProbezeitRestTage.Value > 1
                ? string.Format(texte.StatusProbezeit, ProbezeitRestTage.Value)
                : texte.StatusProbezeitEinTag;
        }

        /// <summary>
        /// Erklärung der Probezeit für die Status- und Erklärseite im gemeinsamen Rahmen,
        /// leer außerhalb der Probezeit.
        /// </summary>
        public static string ProbezeitErklaerung()
        {
            if (!InProbezeit) return null;

            // Same text fallback as ProbezeitStatustext, so both parts of the status page use one
            // set of texts.
            Lizenztexte texte = startoptionen != null ? startoptionen.Texte : new Lizenztexte();
            texte = texte ?? new Lizenztexte();
            return texte.StatusProbezeitTipp;
        }

        /// <summary>
        /// Erklärung der Nachfrist für die Status- und Erklärseite im gemeinsamen Rahmen,
        /// leer, wenn keine Nachfrist läuft.
        /// </summary>
        public static string NachfristErklaerung()
        {
            if (!InNachfrist) return null;

            Lizenztexte texte = nachfristTexte ?? new Lizenztexte();
            // OhneAntwort sets NachfristZuletztBestaetigt together with NachfristBis, and every
            // reset clears both, so both values are present whenever InNachfrist is true.
            return string.Format(texte.StatusNachfristTipp,
                Tag(NachfristZuletztBestaetigt.Value), Ende(NachfristBis.Value));
        }

        /// <summary>
        /// Registrierungsweg im Modul-Menü: die Lizenz muss nicht abgelaufen sein.
        /// Ist der Rechner schon registriert, wird nur darauf hingewiesen.
        /// </summary>
        public static bool JetztRegistrieren(Lizenzstartoptionen optionen = null)
        {
            // Explicit options win, then the options of the last startup check, then defaults, so
            // a menu call without arguments keeps the product and callbacks chosen at start.
            optionen = optionen ?? startoptionen ?? new Lizenzstartoptionen();
            Lizenztexte texte = optionen.Texte ?? new Lizenztexte();
            try
            {
                // A locally stored licence counts as already registered; the user only gets a
                // notice and the call reports success without contacting the server.
                if (OnlineLicenseManager.LadeLizenzInfo() != null)
                {
                    Melde(optionen, texte.SchonRegistriert,
                        texte.TitelHinweis, MessageBoxIcon.Information);
                    return true;
                }

                // Works on a copy, so changing the cancel tooltip for the trial period does not
                // alter the shared texts used elsewhere.
                Lizenztexte dialogTexte = texte.Kopie();
                // During the trial the cancel button gets the trial wording, since cancelling here
                // keeps the trial running.
                if (InProbezeit) dialogTexte.HinweisAbbrechen = texte.ProbezeitHinweisAbbrechen;
                // A cancelled dialog, a timeout or a rejected registration has already been
                // reported by Registriere, so this only returns false.
                if (!Registriere(optionen, dialogTexte)) return false;

                bool nurNachfrist;
                // After registration the server check runs with retries; an invalid or unanswered
                // result has been reported there and ends here without the success message.
                if (!PruefeMitNachfrist(optionen, texte, out nurNachfrist)) return false;

                // A confirmed registration ends the trial for this run, so the trial status texts
                // return null afterwards.
                ProbezeitRestTage = null;
                Melde(optionen, texte.RegistrierungErfolgreich,
                    texte.TitelHinweis, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from waited tasks arrive wrapped in AggregateException; the inner
                // message is shown because it names the actual cause.
                string fehler = ex is AggregateException
                    ? ((AggregateException)ex).InnerException != null
                        ? ((AggregateException)ex).InnerException.Message
                        : ((AggregateException)ex).Message
                    : ex.Message;
                Melde(optionen, string.Format(texte.RegistrierungFehlgeschlagen, fehler),
                    texte.TitelFehler, MessageBoxIcon.Error);
                Schreibe(optionen, "Lizenz: Fehler bei der Registrierung: " + fehler);
                return false;
            }
        }

        /// <summary>
        /// <c>true</c>, wenn das Programm weiterlaufen darf. Ohne lokale Lizenz wird eine
        /// frühere Lizenz übernommen, die Probezeit geprüft oder die Registrierung angeboten.
        /// </summary>
        public static bool Pruefe(Lizenzstartoptionen optionen, out bool istTestversion)
        {
            // Missing options or texts are replaced by defaults, so the rest of the check never
            // has to test them for null.
            optionen = optionen ?? new Lizenzstartoptionen();
            Lizenztexte texte = optionen.Texte ?? new Lizenztexte();
            istTestversion = false;
            // Kept for the status methods and for JetztRegistrieren from the program menu.
            startoptionen = optionen;
            // Cleared at every start, so only a trial confirmed in this run counts.
            ProbezeitRestTage = null;

            // Without the licence configuration file no server check is possible, so the start
            // stops with an error before any network call.
            if (!File.Exists(OnlineLicenseManager.LizenzKonfigPfadVoll))
            {
                Melde(optionen, texte.KonfigurationFehlt, texte.TitelFehler, MessageBoxIcon.Error);
                Schreibe(optionen, "Lizenz: lizenzconfig.bin fehlt unter "
                    + OnlineLicenseManager.LizenzKonfigPfadVoll);
                return false;
            }

            try
            {
                // Only without a local licence do the adoption, trial and registration paths run;
                // with one, the code goes straight to the server check.
                if (OnlineLicenseManager.LadeLizenzInfo() == null)
                {
                    string alterName;
                    // Adoption succeeds only if the server registered this machine with the old
                    // licence's email; the out name is set only when a usable old licence got no
                    // server answer.
                    if (UebernimmAlteLizenz(optionen, out alterName))
                    {
                        // Vorhandene Lizenz unter einem früheren Namen wurde übernommen.
                    }
                    else if (alterName != null)
                    {
                        // Die frühere Lizenz ist da, aber der Server hat nicht geantwortet:
                        // es gilt die Nachfrist unter dem alten Namen.
                        return OhneAntwortBeiUebernahme(optionen, texte, alterName, out istTestversion);
                    }
                    else
                    {
                        // Without the trial option the user goes straight to registration; with
                        // it, Probezeitstart decides between starting, stopping and registration.
                        Probeweg weg = optionen.Probezeit ? Probezeitstart(optionen, texte, out istTestversion) : Probeweg.Registrieren;
                        if (weg == Probeweg.Starten) return true;
                        if (weg == Probeweg.Abbrechen) return false;
                        // For Registriert the dialog is skipped, since the user has just
                        // registered from the trial hint.
                        if (weg == Probeweg.Registrieren && !Registriere(optionen, texte)) return false;
                        // Any registered path leaves the trial flag false before the server check
                        // sets it again.
                        istTestversion = false;
                    }
                }

                // Reached with a local licence, after adoption or after registration; the server
                // result decides whether the program may run.
                return PruefeMitNachfrist(optionen, texte, out istTestversion);
            }
            catch (Exception ex)
            {
                // Any unexpected exception stops the start with a message and a log line instead
                // of letting the program run unchecked.
                string fehler = ex is AggregateException
                    ? ((AggregateException)ex).InnerException != null
                        ? ((AggregateException)ex).InnerException.Message
                        : ((AggregateException)ex).Message
                    : ex.Message;
                Melde(optionen, string.Format(texte.PruefungFehler, fehler),
                    texte.TitelFehler, MessageBoxIcon.Error);
                Schreibe(optionen, "Lizenz: Fehler bei der Prüfung: " + fehler);
                return false;
            }
        }

        /// <summary>
        /// Prüft die Lizenz beim Server mit Wiederholungen; ohne Antwort gilt die Nachfrist.
        /// </summary>
        /// <param name="optionen">
        /// <see cref="Lizenzstartoptionen.Produkt"/>, <see cref="Lizenzstartoptionen.NachfristTage"/>,
        /// <see cref="Lizenzstartoptionen.StartenOhneServerantwort"/>, <see cref="Lizenzstartoptionen.WarteSekunden"/>,
        /// <see cref="Lizenzstartoptionen.Wiederholungen"/>, <see cref="Lizenzstartoptionen.Pruefung"/>, <see cref="Lizenzstartoptionen.Melden"/> und <see cref="Lizenzstartoptionen.Protokoll"/>.
        /// </param>
        public static bool PruefeMitNachfrist(Lizenzstartoptionen optionen, Lizenztexte texte, out bool istTestversion)
        {
            // Can be called on its own, so it repeats the default handling of Pruefe; texts fall
            // back from the argument to the options to defaults.
            optionen = optionen ?? new Lizenzstartoptionen();
            texte = texte ?? optionen.Texte ?? new Lizenztexte();
            istTestversion = false;
            // Resets the grace state of earlier calls; only OhneAntwort in this run may set it
            // again.
            NachfristBis = null;
            NachfristZuletztBestaetigt = null;
            nachfristTexte = texte;

            LizenzErgebnis ergebnis = null;
            string fehler = null;
            // One first attempt plus the retries, with negative values treated as zero:
            // Wiederholungen = 2 gives 3 attempts, -1 gives 1.
            int versuche = 1 + Math.Max(0, optionen.Wiederholungen);
            for (int versuch = 1; versuch <= versuche; versuch++)
            {
                if (versuch > 1)
                    Schreibe(optionen, "Lizenz: Versuch " + versuch + " von " + versuche + ".");

                // A check callback in the options replaces the server call, so the same path can
                // run without network access.
                Task<LizenzErgebnis> aufgabe = Task.Run(
                    optionen.Pruefung ?? OnlineLicenseManager.PruefeLizenzAsync);
                try
                {
                    // The wait is limited to WarteSekunden; on timeout the attempt is abandoned
                    // and the next one starts.
                    if (!aufgabe.Wait(TimeSpan.FromSeconds(optionen.WarteSekunden)))
                    {
                        // Cleared so that a timeout as the last failure leads OhneAntwort to the
                        // timeout message and not to an older error text.
                        fehler = null;
                        Schreibe(optionen, "Lizenz: Zeitüberschreitung bei der Prüfung.");
                        continue;
                    }
                }
                catch (AggregateException ex)
                {
                    // Wait rethrows a faulted task as AggregateException; its inner message is
                    // kept as the last error for the final message.
                    fehler = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                    Schreibe(optionen, "Lizenz: Verbindungsfehler bei der Prüfung: " + fehler);
                    continue;
                }

                // A result that only reports a communication error is retried like a timeout, and
                // its reason becomes the last error.
                if (aufgabe.Result != null
                    && aufgabe.Result.DialogModus == LizenzDialogModus.Kommunikationsfehler)
                {
                    // Ein Kommunikationsfehler zählt nicht als Antwort.
                    fehler = aufgabe.Result.Grund;
                    Schreibe(optionen, "Lizenz: keine verwertbare Antwort: " + fehler);
                    continue;
                }

                // Any other result, including a negative one, is the server's answer and ends the
                // retries; a null result also ends the loop and is then handled as no answer.
                ergebnis = aufgabe.Result;
                break;
            }

            // Every attempt timed out or failed to connect, so the grace period decides.
            if (ergebnis == null)
            {
                return OhneAntwort(optionen, texte, fehler);
            }

            // Shows the matching message for invalid results and sets the trial flag.
            bool gueltig = Werte(optionen, texte, ergebnis, out istTestversion);

            // Eine gültige Lizenz wird für die Nachfrist gemerkt, sonst wird die Merkung verworfen.
            try
            {
                // The success time is stored in UTC, so a change of time zone between starts does
                // not shift the grace period.
                if (gueltig) Lizenznachfrist.MerkeErfolg(optionen.Produkt, DateTime.UtcNow);
                else Lizenznachfrist.Vergiss(optionen.Produkt);
            }
            catch (Exception ex)
            {
                // A failure to store or delete the mark is only logged and does not change the
                // check result.
                Schreibe(optionen, "Lizenz: Nachfrist nicht gemerkt: " + ex.Message);
            }
            return gueltig;
        }

        /// <summary>
        /// Die Prüfung kam ohne verwertbare Antwort zurück: je nach Optionen starten, in der
        /// Nachfrist starten oder mit Meldung anhalten.
        /// </summary>
        private static bool OhneAntwort(Lizenzstartoptionen optionen, Lizenztexte texte, string fehler, bool nurNachfrist = false)
        {
            // This option lets the program start with a warning even without a server answer,
            // unless the caller allows only the grace period, as the trial start does.
            if (optionen.StartenOhneServerantwort && !nurNachfrist)
            {
                Melde(optionen, texte.PruefungZeitueberschreitungStartet,
                    texte.TitelHinweis, MessageBoxIcon.Warning);
                return true;
            }

            DateTime? zeitpunkt;
            // Lizenznachfrist.Gilt supplies the stored UTC time of the last success when it
            // reports the grace period as still valid.
            if (Lizenznachfrist.Gilt(
                optionen.Produkt, optionen.NachfristTage, DateTime.UtcNow, out zeitpunkt))
            {
                // Example: last success at 08:00 UTC shown as local time, NachfristTage = 7 gives
                // an end seven days after that local time; both values feed the status texts.
                DateTime zeitpunktLokal = zeitpunkt.Value.ToLocalTime();
                DateTime endeLokal = zeitpunktLokal.AddDays(optionen.NachfristTage);
                string bis = Ende(endeLokal);
                NachfristZuletztBestaetigt = zeitpunktLokal;
                NachfristBis = endeLokal;
                Schreibe(optionen, "Lizenz: keine Antwort, Nachfrist gilt (zuletzt bestätigt "
                    + zeitpunktLokal.ToString("dd.MM.yyyy HH:mm",
                      CultureInfo.CurrentCulture) + ").");
                Melde(optionen,
                    string.Format(texte.PruefungNachfrist, Tag(zeitpunktLokal), bis),
                    texte.TitelHinweis, MessageBoxIcon.Warning);
                return true;
            }

            Schreibe(optionen, "Lizenz: keine Antwort und keine gültige Nachfrist."
                + (fehler == null ? "" : " Letzter Fehler: " + fehler));
            // A null error means the last attempt timed out, which gets its own text; otherwise
            // the connection text is used.
            if (fehler == null)
            {
                Melde(optionen, texte.PruefungZeitueberschreitung,
                    texte.TitelFehler, MessageBoxIcon.Warning);
            }
            else
            {
                // A set PruefungKeineVerbindung text replaces the detailed error; only without it
                // does the formatted server error appear.
                Melde(optionen,
                    texte.PruefungKeineVerbindung
                        ?? string.Format(texte.PruefungFehler, fehler),
                    texte.TitelFehler, MessageBoxIcon.Warning);
            }
            return false;
        }

        /// <summary>
        /// Versucht, eine vorhandene Lizenz unter einem früheren Produktnamen zu übernehmen.
        /// Der Rechner wird dazu mit der E-Mail-Adresse der alten Lizenz registriert.
        /// </summary>
        private static bool UebernimmAlteLizenz(Lizenzstartoptionen optionen, out string alterNameOhneAntwort)
        {
            // Null means no old licence is waiting for the server, so the caller goes on to the
            // trial or the dialog.
            alterNameOhneAntwort = null;

            if (optionen.AlteNamen == null) return false;

            foreach (string alterName in optionen.AlteNamen)
            {
                // Blank entries in AlteNamen are skipped, as are names without stored info or
                // without an email address.
                if (string.IsNullOrWhiteSpace(alterName)) continue;

                OnlineLicenseManager.EmailKeyInfo alte =
                    OnlineLicenseManager.LadeLizenzInfo(alterName);
                if (alte == null || string.IsNullOrWhiteSpace(alte.Email)) continue;

                // Nur aktive Lizenzen und Testlizenzen werden übernommen.
                bool nutzbareLizenz = alte.Lizenzstatus == "aktiv"
                    || alte.Lizenzstatus == "test";
                if (!nutzbareLizenz)
                {
                    Schreibe(optionen, "Lizenz: alte Lizenz unter " + alterName + " ist "
                        + alte.Lizenzstatus + ", nächster früherer Name.");
                    continue;
                }

                // Same attempt count as the server check: 1 plus non-negative Wiederholungen.
                int versuche = 1 + Math.Max(0, optionen.Wiederholungen);
                bool ohneAntwort = false;
                for (int versuch = 1; versuch <= versuche; versuch++)
                {
                    if (versuch > 1)
                        Schreibe(optionen, "Lizenz: Übernahme von " + alterName
                            + ", Versuch " + versuch + " von " + versuche + ".");

                    // A registration callback in the options replaces the server call; the tuple
                    // is read as success, message and a no-answer flag.
                    Task<(bool, string, bool)> aufgabe = Task.Run(() =>
                        (optionen.Registrierung ?? OnlineLicenseManager.RegistriereNeueLizenzMitAntwortAsync)(alte.Email));
                    try
                    {
                        // The task is not waited on past WarteSekunden; a timeout leaves fertig
                        // false.
                        bool fertig = aufgabe.Wait(TimeSpan.FromSeconds(optionen.WarteSekunden));
                        // Success registers this machine under the old email, so the next
                        // LadeLizenzInfo finds a local licence.
                        if (fertig && aufgabe.Result.Item1)
                        {
                            // Der Server hat den Rechner unter der alten E-Mail-Zuordnung registriert.
                            Schreibe(optionen, "Lizenz: vom früheren Namen " + alterName
                                + " übernommen.");
                            return true;
                        }

                        // No answer means a timeout or the server reporting no answer through the
                        // third tuple value; a clear refusal counts as an answer.
                        ohneAntwort = !fertig || aufgabe.Result.Item3;
                        Schreibe(optionen, "Lizenz: Übernahme von " + alterName
                            + (ohneAntwort
                                ? " ohne Serverantwort"
                                    + (fertig ? ": " + aufgabe.Result.Item2
                                              : " (Zeitüberschreitung)")
                                : " nicht übernommen: " + aufgabe.Result.Item2)
                            + ".");
                    }
                    catch (Exception ex)
                    {
                        // An exception from the wait or the call is treated like a missing server
                        // answer, so it is retried.
                        ohneAntwort = true;
                        Schreibe(optionen, "Lizenz: Übernahme von " + alterName
                            + " gelang nicht: " + ex.Message);
                    }

                    // Only missing answers are retried; a refusal ends the attempts for this name
                    // at once.
                    if (!ohneAntwort) break;
                }

                // Ohne Serverantwort geht es unter dem alten Namen mit der Nachfrist weiter.
                // Hat der Server dagegen abgelehnt, kommt der nächste Name dran und am Ende
                // der Dialog.
                if (ohneAntwort && nutzbareLizenz)
                {
                    // The first usable old name without an answer is handed back, so Pruefe can
                    // apply the grace period under that name.
                    alterNameOhneAntwort = alterName;
                    return false;
                }

                // Reached after a refusal; the loop moves on to the next earlier name.
                Schreibe(optionen, "Lizenz: Übernahme von " + alterName + " nicht möglich"
                    + (nutzbareLizenz ? "" : " (alte Lizenz " + alte.Lizenzstatus + ")")
                    + ", nächster früherer Name.");
            }

            // No name could be adopted or got stuck without an answer, so Pruefe goes on with the
            // trial or the registration dialog.
            Schreibe(optionen, "Lizenz: keine Übernahme vom früheren Namen, weiter mit dem Dialog.");
            return false;
        }

        /// <summary>
        /// Start ohne Antwort des Servers bei noch nicht übernommener alter Lizenz:
        /// es gilt die Nachfrist unter dem früheren Namen, beim nächsten Start mit Netz
        /// wird die Übernahme erneut versucht.
        /// </summary>
        private static bool OhneAntwortBeiUebernahme(
            Lizenzstartoptionen optionen, Lizenztexte texte,
            string alterName, out bool istTestversion)
        {
            // Resets the same grace state as PruefeMitNachfrist, so the status texts reflect only
            // this run.
            istTestversion = false;
            NachfristBis = null;
            NachfristZuletztBestaetigt = null;
            nachfristTexte = texte;

            string ursprunglich = optionen.Produkt;
            // OhneAntwort and Lizenznachfrist read the product from the options, so the old name
            // is swapped in to use the grace mark stored under it.
            optionen.Produkt = alterName;
            try
            {
                // The null error makes a failed grace check show the timeout text.
                bool weiter = OhneAntwort(optionen, texte, null);
                if (weiter)
                    Schreibe(optionen, "Lizenz: Start ohne Serverantwort mit der Lizenz unter "
                        + alterName + ", Übernahme beim nächsten Start mit Netz.");
                return weiter;
            }
            finally
            {
                // Restored in finally, so the options keep the current product even if the grace
                // check throws.
                optionen.Produkt = ursprunglich;
            }
        }

        /// <summary>
        /// Asks the server about the trial with retries and turns the answer into a Probeweg; it
        /// also sets the trial days, the grace mark and the trial flag.
        /// </summary>
        private static Probeweg Probezeitstart(Lizenzstartoptionen optionen, Lizenztexte texte, out bool istTestversion)
        {
            istTestversion = false;
            NachfristBis = null;
            NachfristZuletztBestaetigt = null;
            nachfristTexte = texte;
            OnlineLicenseManager.Probezeitantwort antwort = null;
            string fehler = null;
            // Same retry scheme as the licence check: 1 plus non-negative Wiederholungen attempts,
            // each limited to WarteSekunden.
            int versuche = 1 + Math.Max(0, optionen.Wiederholungen);
            for (int versuch = 1; versuch <= versuche; versuch++)
            {
                if (versuch > 1) Schreibe(optionen, "Lizenz: Probezeit, Versuch " + versuch + " von " + versuche + ".");
                Task<OnlineLicenseManager.Probezeitantwort> aufgabe = Task.Run(
                    optionen.Probeabfrage ?? OnlineLicenseManager.HoleProbezeitAsync);
                try
                {
                    // A timeout clears the last error so the timeout message is chosen if no later
                    // attempt succeeds.
                    if (!aufgabe.Wait(TimeSpan.FromSeconds(optionen.WarteSekunden)))
                    {
                        fehler = null; Schreibe(optionen, "Lizenz: Zeitüberschreitung bei der Probezeit."); continue;
                    }
                }
                catch (AggregateException ex)
                {
                    // A faulted task surfaces here through Wait; the inner message becomes the
                    // last error.
                    fehler = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                    Schreibe(optionen, "Lizenz: Verbindungsfehler bei der Probezeit: " + fehler); continue;
                }
                // A null answer or one the server did not reach counts as no answer and is
                // retried.
                if (aufgabe.Result == null || !aufgabe.Result.Erreicht)
                {
                    fehler = aufgabe.Result == null ? null : aufgabe.Result.Grund;
                    Schreibe(optionen, "Lizenz: Probezeit ohne verwertbare Antwort: " + fehler);
                    continue;
                }
                antwort = aufgabe.Result;
                break;
            }

            // Every attempt failed, so the start depends on OhneAntwort.
            if (antwort == null)
            {
                // Ohne Antwort zur Probezeit startet das Programm nur in der Nachfrist.
                bool nurNachfrist = OhneAntwort(optionen, texte, fehler, nurNachfrist: true);
                // nurNachfrist: true skips StartenOhneServerantwort, so without a trial answer
                // only a valid grace period lets the program run, and that run counts as a test
                // version.
                istTestversion = nurNachfrist;
                return nurNachfrist ? Probeweg.Starten : Probeweg.Abbrechen;
            }
            // The server answered but grants no trial, so the user goes on to registration.
            if (!antwort.Erteilt)
            {
                Schreibe(optionen, "Lizenz: keine Probezeit (" + antwort.Grund + "), weiter mit der Registrierung.");
                return Probeweg.Registrieren;
            }
            // Nur eine Testlizenz mit Enddatum ist als Probezeit nutzbar.
            if (antwort.LizenzStatus != "test" || antwort.GueltigBis == null)
            {
                Schreibe(optionen, "Lizenz: Probezeit nicht nutzbar (Status " + (antwort.LizenzStatus ?? "unbekannt") + "), weiter mit der Registrierung.");
                // An unusable trial answer removes the stored grace mark, so a later start without
                // network cannot continue on the earlier trial success.
                VergissNachfrist(optionen);
                return Probeweg.Registrieren;
            }

            // Resttage vom Server, sonst aus dem Enddatum berechnet.
            DateTime heute = optionen.Heute == null ? DateTime.Today : optionen.Heute();
            // The Heute callback in the options replaces the system date; only the date part is
            // used for the day count.
            DateTime aktuell = heute.Date;
            // Server rest days take precedence; otherwise the count comes from the dates: valid
            // until the 15th, today the 12th, gives 3.
            int verbleibend = antwort.RestTage ?? (antwort.GueltigBis.Value.Date - aktuell).Days;
            // Zero or negative days means the trial is over, with a notice and the grace mark
            // removed before registration.
            if (verbleibend <= 0)
            {
                Schreibe(optionen, "Lizenz: Probezeit vorbei (bis " + antwort.GueltigBis.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + "), weiter mit der Registrierung.");
                VergissNachfrist(optionen);
                Melde(optionen, texte.ProbezeitAbgelaufen, texte.TitelProbezeit, MessageBoxIcon.Information);
                return Probeweg.Registrieren;
            }

            // Jeder Start in der laufenden Probezeit zählt wie eine erfolgreiche Prüfung.
            try { Lizenznachfrist.MerkeErfolg(optionen.Produkt, DateTime.UtcNow); }
            catch (Exception ex) { Schreibe(optionen, "Lizenz: Nachfrist nicht gemerkt: " + ex.Message); }

            // A running trial marks this start as a test version for the caller.
            istTestversion = true;
            Schreibe(optionen, "Lizenz: Probezeit, noch " + verbleibend + (verbleibend == 1 ? " Tag" : " Tage") + ".");
            // The hint appears only once the remaining days reach ProbezeitHinweisRestTage, and at
            // most once per day via HinweisHeuteFaellig.
            if (verbleibend <= optionen.ProbezeitHinweisRestTage && HinweisHeuteFaellig(optionen, aktuell))
            {
                string text = verbleibend == 1 ? texte.ProbezeitHinweisEinTag
                    : string.Format(texte.ProbezeitHinweis, verbleibend);
                // A question callback in the options replaces the built-in dialog; a true answer
                // means register now.
                if ((optionen.ProbezeitFragen ?? ((t, titel) => FrageProbezeit(t, titel, texte)))(text, texte.TitelProbezeit))
                {
                    Lizenztexte registrierungTexte = texte.Kopie();
                    registrierungTexte.HinweisAbbrechen = texte.ProbezeitHinweisAbbrechen;
                    // A completed registration leaves the trial days unset; Pruefe then runs the
                    // server check.
                    if (Registriere(optionen, registrierungTexte)) return Probeweg.Registriert;
                    Schreibe(optionen, "Lizenz: Registrierung aus der Probezeit nicht abgeschlossen, Probezeit läuft weiter.");
                }
            }
            // The trial days are set only when the program starts in the trial, which makes
            // InProbezeit true for the status texts.
            ProbezeitRestTage = verbleibend;
            return Probeweg.Starten;
        }

        /// <summary>
        /// Deletes the grace mark of the current product; a failure is only logged, so it never
        /// stops the start.
        /// </summary>
        private static void VergissNachfrist(Lizenzstartoptionen optionen)
        {
            try { Lizenznachfrist.Vergiss(optionen.Produkt); }
            catch (Exception ex) { Schreibe(optionen, "Lizenz: Nachfrist nicht gelöscht: " + ex.Message); }
        }

        /// <summary>Hinweis zur Probezeit höchstens einmal am Tag.</summary>
        private static bool HinweisHeuteFaellig(Lizenzstartoptionen optionen, DateTime heute)
        {
            // Invariant format, so the stored day compares the same whatever the culture.
            string stand = heute.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            try
            {
                // Without a product name the assembly file name is used; characters not allowed in
                // file names become underscores to form the marker file name.
                string produkt = optionen.Produkt ?? Self.GetAssemblyFileNameWithoutExtension();
                foreach (char zeichen in Path.GetInvalidFileNameChars())
                    produkt = produkt.Replace(zeichen, '_');
                string datei = Path.Combine(
                    Lizenznachfrist.Ordner, produkt + ".probezeithinweis");
                // The file holds the day of the last hint; an equal day means the hint was already
                // shown today.
                if (File.Exists(datei) && File.ReadAllText(datei).Trim() == stand) return false;
                Directory.CreateDirectory(Lizenznachfrist.Ordner);
                File.WriteAllText(datei, stand);
            }
            catch (Exception ex) { Schreibe(optionen, "Lizenz: Tag des Probezeit-Hinweises nicht gemerkt: " + ex.Message); }
            // If the marker cannot be read or written, the hint is still shown; it may then appear
            // more than once a day.
            return true;
        }

        /// <summary>
        /// Two buttons, register now and later; the first one is the default.
        /// </summary>
        private static bool FrageProbezeit(string text, string titel, Lizenztexte texte)
        {
            var schaltflaechen = new System.Collections.Generic.List<Meldungsknopf>();
            schaltflaechen.Add(new Meldungsknopf(texte.ProbezeitJetzt, DialogResult.Yes, null));
            schaltflaechen.Add(new Meldungsknopf(texte.ProbezeitSpaeter, DialogResult.No, null));
            // Only Yes counts as agreement; closing the window counts as later.
            return Meldung.Zeige(null, text, titel, Meldungsart.Hinweis, schaltflaechen, 0) == DialogResult.Yes;
        }

        /// <summary>
        /// Asks for the email, then registers the machine through the server within WarteSekunden;
        /// each failure has its own message, and false is returned.
        /// </summary>
        private static bool Registriere(Lizenzstartoptionen optionen, Lizenztexte texte)
        {
            string email = FrageEmail(optionen, texte);
            if (email == null)
            {
                Schreibe(optionen, "Lizenz: Registrierung abgebrochen.");
                return false;
            }

            // Unlike the adoption, the registration always goes to OnlineLicenseManager, with no
            // callback from the options.
            Task<(bool, string)> aufgabe = Task.Run(() => OnlineLicenseManager.RegistriereNeueLizenzAsync(email));
            // A timeout only reports failure; the registration task is not awaited further.
            if (!aufgabe.Wait(TimeSpan.FromSeconds(optionen.WarteSekunden)))
            {
                Melde(optionen, texte.RegistrierungZeitueberschreitung,
                    texte.TitelFehler, MessageBoxIcon.Warning);
                Schreibe(optionen, "Lizenz: Zeitüberschreitung bei der Registrierung.");
                return false;
            }

            // The first tuple value reports success, the second carries the server's reason shown
            // to the user.
            if (!aufgabe.Result.Item1)
            {
                Melde(optionen, string.Format(texte.RegistrierungFehlgeschlagen, aufgabe.Result.Item2),
                    texte.TitelFehler, MessageBoxIcon.Error);
                Schreibe(optionen, "Lizenz: Registrierung fehlgeschlagen: " + aufgabe.Result.Item2);
                return false;
            }
            Schreibe(optionen, "Lizenz: Rechner registriert.");
            return true;
        }

        /// <summary>
        /// Maps the server result to the start decision: only the two valid modes allow the start,
        /// and every other mode shows its message and is logged.
        /// </summary>
        private static bool Werte(Lizenzstartoptionen optionen, Lizenztexte texte, LizenzErgebnis ergebnis, out bool istTestversion)
        {
            istTestversion = false;
            switch (ergebnis.DialogModus)
            {
                case LizenzDialogModus.LizenzGueltigVollversion:
                    Schreibe(optionen, "Lizenz: Vollversion gültig.");
                    return true;
                // A test status from the server counts like a full licence, so the trial flag
                // stays false.
                case LizenzDialogModus.LizenzGueltigTestversion:
                    Schreibe(optionen, "Lizenz: gültig (Server meldet Status test, gilt wie eine volle Lizenz).");
                    return true;
                case LizenzDialogModus.LizenzAbgelaufen:
                    Melde(optionen, texte.Abgelaufen, texte.TitelFehler, MessageBoxIcon.Warning);
                    break;
                case LizenzDialogModus.ProduktUnbekannt:
                    Melde(optionen, texte.ProduktUnbekannt, texte.TitelFehler, MessageBoxIcon.Warning);
                    break;
                case LizenzDialogModus.LizenzNichtGefunden:
                    Melde(optionen, texte.NichtGefunden, texte.TitelFehler, MessageBoxIcon.Warning);
                    break;
                case LizenzDialogModus.LizenzGesperrt:
                    // Without its own text a blocked licence shows the not-found text.
                    Melde(optionen, texte.Gesperrt ?? texte.NichtGefunden,
                        texte.TitelFehler, MessageBoxIcon.Warning);
                    break;
                default:
                    Melde(optionen, string.Format(texte.PruefungFehler, ergebnis.Grund),
                        texte.TitelFehler, MessageBoxIcon.Warning);
                    break;
            }
            // Logged for every invalid mode, including the one shown through the default branch.
            Schreibe(optionen, "Lizenz ungültig: " + ergebnis.DialogModus
                + ", " + ergebnis.Grund);
            return false;
        }

        /// <summary>
        /// Eingabefenster der Registrierung: E-Mail-Adresse, Hinweis auf den
        /// Datenschutz und Knöpfe.
        /// </summary>
        private static string FrageEmail(Lizenzstartoptionen optionen, Lizenztexte texte)
        {
            // Builds the dialog on each call; using disposes it and, through the Disposed
            // handlers, the tooltips and the program icon.
            using (Form dialog = new Form())
            {
                dialog.Text = texte.TitelRegistrierung;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = true;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                // The dialog font follows the system message box font scaled by Lesehilfe.Faktor,
                // and all later sizes derive from it.
                dialog.Font = new Font(SystemFonts.MessageBoxFont.FontFamily,
                    SystemFonts.MessageBoxFont.Size * Lesehilfe.Faktor);

                Label beschriftung = new Label { Text = texte.EmailFrage, AutoSize = true };
                // 254 characters is a common upper limit for an email address.
                TextBox eingabe = new TextBox { MaxLength = 254 };

                ToolTip tipps = new ToolTip
                {
                    AutoPopDelay = 20000, InitialDelay = 400, ReshowDelay = 150
                };
                // The ToolTip is not a control of the form, so it is disposed together with the
                // dialog.
                dialog.Disposed += (s, e) => tipps.Dispose();

                // Die Adresse steht wörtlich im Hinweistext und ist als Link anklickbar.
                string datenschutz = texte.Datenschutzhinweis + "\n" + DatenschutzUrl;
                LinkLabel hinweis = new LinkLabel
                {
                    Text = datenschutz,
                    AutoSize = false,
                    ForeColor = Color.FromArgb(100, 100, 100),
                    LinkColor = Color.FromArgb(0, 103, 255)
                };
                // The link covers only the address inside the text; if it is not found, the link
                // area is empty and the text stays plain.
                int linkSeite = datenschutz.IndexOf(DatenschutzUrl, StringComparison.Ordinal);
                hinweis.LinkArea = linkSeite >= 0
                    ? new LinkArea(linkSeite, DatenschutzUrl.Length)
                    : new LinkArea(0, 0);
                hinweis.LinkClicked += (s, e) =>
                {
                    try
                    {
                        // UseShellExecute opens the address in the default browser; any failure is
                        // ignored.
                        Process.Start(new ProcessStartInfo(DatenschutzUrl) { UseShellExecute = true });
                    }
                    catch
                    {
                        // ohne Standardbrowser bleibt der Dialog bedienbar
                    }
                };


                // The button sizes itself to its text but stays at least the scaled minimum width;
                // its DialogResult closes the dialog with OK.
                Button registrieren = new Button
                {
                    Text = texte.Registrieren,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    MinimumSize = new Size(Lesehilfe.Skaliere(110), 0),
                    Padding = new Padding(8, 3, 8, 3),
                    DialogResult = DialogResult.OK
                };
                Button abbrechen = new Button
                {
                    Text = texte.Abbrechen,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    MinimumSize = new Size(Lesehilfe.Skaliere(110), 0),
                    Padding = new Padding(8, 3, 8, 3),
                    DialogResult = DialogResult.Cancel
                };

                dialog.Controls.Add(beschriftung);
                dialog.Controls.Add(eingabe);
                dialog.Controls.Add(hinweis);
                dialog.Controls.Add(registrieren);
                dialog.Controls.Add(abbrechen);
                tipps.SetToolTip(eingabe, texte.HinweisEingabe);
                tipps.SetToolTip(beschriftung, texte.HinweisEingabe);
                tipps.SetToolTip(registrieren, texte.HinweisRegistrieren);
                tipps.SetToolTip(abbrechen, texte.HinweisAbbrechen);
                tipps.SetToolTip(hinweis, texte.HinweisDatenschutz);
                // Applied after all tooltips are set, so it covers the whole dialog.
                Tooltipstil.Gestalten(dialog);

                // Without a custom design, the built-in header with the logo is used; with one,
                // the program's own icon, which may be missing, so kopfbereich can be null.
                Panel kopfbereich = optionen.Gestalten == null ? Kopfbereich(dialog, texte) : Programmkopf(dialog, texte);
                // Eigene Gestaltung des Programms, falls angegeben.
                optionen.Gestalten?.Invoke(dialog, registrieren, abbrechen, hinweis);
                // The flat colours and white background apply only to the built-in header, so a
                // custom design keeps its own look.
                if (kopfbereich != null && optionen.Gestalten == null)
                {
                    Knopffarbe(registrieren, true);
                    Knopffarbe(abbrechen, false);
                    // Eigener Kopfbereich: weißer Grund, flache Knöpfe und einfacher Eingaberahmen.
                    dialog.BackColor = Color.White;
                    eingabe.BorderStyle = BorderStyle.FixedSingle;
                }

                OrdneAn(dialog, kopfbereich, beschriftung, eingabe, hinweis,
                    registrieren, abbrechen);
                // Enter triggers Registrieren and Escape triggers Abbrechen.
                dialog.AcceptButton = registrieren;
                dialog.CancelButton = abbrechen;

                // The dialog reopens after each invalid input; cancelling or closing ends the loop
                // with null.
                while (dialog.ShowDialog() == DialogResult.OK)
                {
                    string adresse = eingabe.Text.Trim();
                    int at = adresse.IndexOf('@');
                    if (at > 0 && adresse.IndexOf('.', at) > at + 1
                        && !adresse.EndsWith("."))
                        return adresse;

                    Melde(optionen, texte.EmailUngueltig,
                        texte.TitelRegistrierung, MessageBoxIcon.Warning);
                    // Focus returns to the input before the dialog is shown again.
                    eingabe.Focus();
                }
                return null;
            }
        }

        /// <summary>
        /// Kopfbereich mit dem Logo aus der eigenen Assembly und dem Titel in PribeNex-Marine.
        /// </summary>
        private static Panel Kopfbereich(Form dialog, Lizenztexte texte)
        {
            // Header panel in the logo background colour, holding logo, title and subtitle;
            // OrdneAn finds them by the names set here.
            Panel kopf = new Panel { BackColor = LogoGrund };

            PictureBox logo = new PictureBox
            {
                Name = "logo",
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = LogoGrund
            };
            try
            {
                // The logo is an embedded resource of this assembly; a missing resource returns a
                // null stream and leaves the picture empty.
                using (Stream strom = typeof(Lizenzstart).Assembly
                    .GetManifestResourceStream("PribeNex.Bilder.logo.png"))
                {
                    if (strom != null) logo.Image = Image.FromStream(strom);
                }
            }
            catch (Exception)
            {
                // ohne Logo bleibt der Kopfbereich nur mit der Farbfläche
            }

            // The title uses the dialog font enlarged 1.45 times and bold, in the marine colour.
            Label titel = new Label
            {
                Name = "titel",
                Text = texte.TitelKopf,
                AutoSize = true,
                ForeColor = Marine,
                BackColor = LogoGrund,
                Font = new Font(dialog.Font.FontFamily, dialog.Font.Size * 1.45f,
                                FontStyle.Bold)
            };

            Label unterzeile = new Label
            {
                Name = "unterzeile",
                Text = texte.UnterzeileKopf,
                AutoSize = true,
                ForeColor = Color.FromArgb(104, 116, 124),
                BackColor = LogoGrund
            };

            kopf.Controls.Add(logo);
            kopf.Controls.Add(titel);
            kopf.Controls.Add(unterzeile);
            dialog.Controls.Add(kopf);
            return kopf;
        }

        /// <summary>
        /// Wie der Kopfbereich, aber mit dem Symbol des Programms auf durchsichtigem Grund;
        /// ohne Symbol gibt es keinen Kopfbereich.
        /// </summary>
        private static Panel Programmkopf(Form dialog, Lizenztexte texte)
        {
            // The 96-pixel program icon; without it the dialog has no header and OrdneAn starts
            // with the input.
            Bitmap bild = Programmsymbol.Bild(96);
            if (bild == null) return null;

            // The tag tells OrdneAn to use the smaller program header layout.
            Panel kopf = new Panel { Tag = Programmkopfkennung, BackColor = Color.Transparent };
            PictureBox logo = new PictureBox
            {
                Name = "logo",
                Image = bild,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            Label titel = new Label
            {
                Name = "titel",
                Text = texte.TitelKopf,
                AutoSize = true,
                BackColor = Color.Transparent,
                Font = new Font(dialog.Font.FontFamily, dialog.Font.Size * 1.45f,
                                FontStyle.Bold)
            };
            Label unterzeile = new Label
            {
                Name = "unterzeile",
                Text = texte.UnterzeileKopf,
                AutoSize = true,
                BackColor = Color.Transparent
            };

            kopf.Controls.Add(logo);
            kopf.Controls.Add(titel);
            kopf.Controls.Add(unterzeile);
            dialog.Controls.Add(kopf);
            // The bitmap belongs to this dialog and is disposed with it.
            dialog.Disposed += (s, e) => bild.Dispose();
            return kopf;
        }

        /// <summary>
        /// Marine is used for the title and the primary button, the darker shade for its hover
        /// state, LogoGrund as the header background.
        /// </summary>
        private static readonly Color Marine = Color.FromArgb(38, 72, 104);
        private static readonly Color MarineDunkel = Color.FromArgb(26, 52, 78);
        private static readonly Color LogoGrund = Color.FromArgb(245, 246, 247);

        /// <summary>
        /// Flat look for the built-in header: the primary button filled in marine with white text,
        /// the other one white with a grey border.
        /// </summary>
        private static void Knopffarbe(Button knopf, bool haupt)
        {
            knopf.FlatStyle = FlatStyle.Flat;
            knopf.FlatAppearance.BorderSize = 1;
            knopf.UseVisualStyleBackColor = false;
            if (haupt)
            {
                knopf.BackColor = Marine;
                knopf.ForeColor = Color.White;
                knopf.FlatAppearance.BorderColor = Marine;
                knopf.FlatAppearance.MouseOverBackColor = MarineDunkel;
            }
            else
            {
                knopf.BackColor = Color.White;
                knopf.ForeColor = Color.FromArgb(38, 48, 56);
                knopf.FlatAppearance.BorderColor = Color.FromArgb(200, 206, 212);
                knopf.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 242, 244);
            }
        }

        /// <summary>
        /// Gleichmäßige Seitenränder und darunter rechtsbündig Registrieren/Abbrechen.
        /// </summary>
        private static void OrdneAn(Form dialog, Panel kopf, Label beschriftung,
            TextBox eingabe, LinkLabel hinweis, Button registrieren, Button abbrechen)
        {
            // All spacing goes through Lesehilfe.Skaliere, so the layout grows with the enlarged
            // font.
            int rand = Lesehilfe.Skaliere(20);
            int abstand = Lesehilfe.Skaliere(10);
            int breite = Lesehilfe.Skaliere(420);
            // The content width is at least 420 scaled units, widened for a long label or for both
            // buttons side by side with their gap.
            breite = Math.Max(breite, beschriftung.PreferredWidth);
            breite = Math.Max(breite, registrieren.PreferredSize.Width
                                      + abstand + abbrechen.PreferredSize.Width);

            int y = rand;
            if (kopf != null)
            {
                PictureBox logo = (PictureBox)kopf.Controls["logo"];
                Label titel = (Label)kopf.Controls["titel"];
                Label unterzeile = (Label)kopf.Controls["unterzeile"];

                // Der Programmkopf zeigt ein kleineres Logo als der eigene Kopfbereich.
                bool programmkopf = object.Equals(kopf.Tag, Programmkopfkennung);
                // The program header uses a 48-unit logo and height; the built-in header a
                // 124-unit logo and 80-unit height.
                int logoGroesse = Lesehilfe.Skaliere(programmkopf ? 48 : 124);
                int kopfHoehe = Lesehilfe.Skaliere(programmkopf ? 48 : 80);
                int textX = rand + logoGroesse + Lesehilfe.Skaliere(programmkopf ? 14 : 18);
                // If title or subtitle next to the logo need more room, the content width grows so
                // the header text is not cut off.
                int passendeBreite = textX + Math.Max(titel.PreferredWidth,
                                                      unterzeile.PreferredWidth) + rand;
                breite = Math.Max(breite, passendeBreite - 2 * rand);
                // The header spans the full client width, with 14 scaled units of margin above and
                // below the logo height.
                kopf.SetBounds(0, 0, breite + 2 * rand, kopfHoehe + 2 * Lesehilfe.Skaliere(14));

                // The built-in logo is shifted 6 units left of the margin; the program icon sits
                // exactly on it.
                logo.SetBounds(programmkopf ? rand : rand - Lesehilfe.Skaliere(6), Lesehilfe.Skaliere(14),
                    logoGroesse, kopfHoehe);
                int textHoehe = titel.PreferredHeight + Lesehilfe.Skaliere(4)
                              + unterzeile.PreferredHeight;
                // Title and subtitle together are centred vertically within the header.
                int textY = (kopf.Height - textHoehe) / 2;
                titel.Location = new Point(textX, textY);
                unterzeile.Location = new Point(textX, titel.Bottom + Lesehilfe.Skaliere(4));

                // The input area starts 18 scaled units below the header, or at the top margin
                // without one.
                y = kopf.Bottom + Lesehilfe.Skaliere(18);
            }

            beschriftung.Location = new Point(rand, y);
            eingabe.SetBounds(rand, beschriftung.Bottom + Lesehilfe.Skaliere(6),
                              breite, eingabe.PreferredHeight);
            hinweis.Width = breite;
            hinweis.Left = rand;
            hinweis.Top = eingabe.Bottom + Lesehilfe.Skaliere(12);
            // Höhe des umbrochenen Texts plus Rand unten, damit die letzte Zeile nicht abgeschnitten wird.
            hinweis.Height = TextRenderer.MeasureText(hinweis.Text, hinweis.Font,
                new Size(breite - Lesehilfe.Skaliere(8), int.MaxValue),
                TextFormatFlags.WordBreak).Height + hinweis.Font.Height / 2 + 6;

            // Both buttons take the taller preferred height, so they line up on one row.
            int knopfHoehe = Math.Max(registrieren.PreferredSize.Height,
                                      abbrechen.PreferredSize.Height);
            registrieren.Height = abbrechen.Height = knopfHoehe;
            registrieren.Top = abbrechen.Top = hinweis.Bottom + Lesehilfe.Skaliere(16);
            // Abbrechen sits flush with the right edge of the content, Registrieren to its left
            // with the gap between them.
            abbrechen.Left = rand + breite - abbrechen.Width;
            registrieren.Left = abbrechen.Left - registrieren.Width - abstand;

            // The client size follows the content: width plus both margins, height down to the
            // buttons plus the bottom margin.
            dialog.ClientSize = new Size(breite + 2 * rand, registrieren.Bottom + rand);
        }

        /// <summary>Zeigt eine Meldung über die Optionen oder sonst als Meldungsfenster.</summary>
        private static void Melde(Lizenzstartoptionen optionen, string text, string titel, MessageBoxIcon symbol)
        {
            // A Melden callback in the options replaces the message window entirely.
            if (optionen.Melden != null) optionen.Melden(text, titel, symbol);
            else Meldung.Zeige(text, titel, MessageBoxButtons.OK, symbol);
        }

        private static void Schreibe(Lizenzstartoptionen optionen, string zeile)
        {
            // Exceptions from the log callback are caught, so logging cannot change any result.
            try { if (optionen.Protokoll != null) optionen.Protokoll(zeile); }
            catch { /* Protokoll überschreibt nie die eigentliche Prüfung */ }
        }


    }

}
