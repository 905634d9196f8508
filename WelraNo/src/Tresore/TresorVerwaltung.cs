using System;
using System.IO;
using System.Linq;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;

namespace WelraNo.Tresore {

    /// <summary>
    /// Anlegen, Hauptpasswort ändern, Notfallblatt erneuern und Notfall benutzen.
    /// </summary>
    /// <remarks>
    /// <b>Wiederherstellungsschlüssel und Umschlag gehören zusammen.</b> Sobald das
    /// Hauptpasswort sich ändert, gilt der zusammengesetzte Schlüssel, unter dem der Umschlag
    /// abgelegt ist, nicht mehr, und damit auch das alte Notfallblatt nicht mehr. Jeder dieser
    /// Rufe erneuert deshalb Tresor und Umschlag in einem Zug.
    /// </remarks>
    public static class TresorVerwaltung {

        /// <summary>
        /// Legt einen neuen Tresor an: erzeugt den Wiederherstellungsschlüssel, schreibt den
        /// Umschlag und liefert die Wörter für das Notfallblatt.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Wenn ein neuer Tresor nicht sauber versorgt werden kann, bleibt nichts zurück. Der
        /// Tresor wird dann wieder gelöscht, samt seinen Nebendateien: Eine Datei mit zwar einem
        /// Passwort, aber ohne Wiederherstellung und ohne Notfalldatei wäre ein Versprechen, das
        /// der Anwender erst viel später entdeckt.
        /// </para>
        /// <para>
        /// <b>Am Zielort liegt schon etwas?</b> Dann wird nichts überschrieben. Geht das Anlegen
        /// schief, bleiben Nebendateien, die vorher schon da waren, wo sie waren.
        /// </para>
        /// </remarks>
        public static NeuerTresor Anlegen(string pfad, string name,
                                          GeschuetzterWert hauptpasswort,
                                          KdfParameter kdf) {
            // This check is the only guard against overwriting. The cleanup below may later delete
            // pfad, so it must not be reached when a vault already exists there.
            if (File.Exists(pfad))
                throw new IOException("Am gewählten Ort liegt schon eine Datei mit diesem Namen.");

            var notfallPfad = Notfallumschlag.PfadZu(pfad);
            // Side files that exist before the call are recorded here so the cleanup below leaves
            // them in place. Only files this call produced are removed.
            var schonDa     = new[] { pfad + ".bak", notfallPfad }
                                .Where(File.Exists).ToList();

            var tresor  = Tresor.Neu(name, kdf);
            byte[] schluessel = null;
            try {
                // Assigned inside the try so the catch can tell whether there is a key to clear.
                schluessel = WelraNo.Sicherheit.ZusammengesetzterSchluessel.AusHauptpasswort(hauptpasswort);
                // Sets the recovery key on the vault before saving, so both the saved file and the
                // envelope carry it.
                var woerter = NeuenWiederherstellungsschluesselSetzen(tresor);

                TresorDatei.Speichern(pfad, tresor, schluessel);
                // This runs after the vault file is written. UmschlagSchreiben writes nothing if
                // the vault has no recovery key, and the call above has just set one.
                UmschlagSchreiben(pfad, tresor, schluessel);

                // On success the caller owns both the vault and the key bytes and has to clear the
                // key.
                return new NeuerTresor { Tresor = tresor, Schluessel = schluessel, Woerter = woerter };
            } catch {
                // Delete failures are swallowed so that the original exception leaves this method,
                // not a cleanup error.
                foreach (var entstanden in new[] { pfad, pfad + ".bak", notfallPfad }) {
                    if (schonDa.Contains(entstanden) || !File.Exists(entstanden)) continue;
                    try { File.Delete(entstanden); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }

                tresor.Dispose();
                if (schluessel != null) Array.Clear(schluessel, 0, schluessel.Length);
                // throw; rethrows the original exception with its stack trace.
                throw;
            }
        }

        /// <summary>Ändert das Hauptpasswort: speichert unter neuem Schlüssel und erneuert den Umschlag.</summary>
        /// <remarks>
        /// Der Tresor wird zuerst unter dem neuen Schlüssel gespeichert. Misslingt danach das
        /// Schreiben des Umschlags, meldet <see cref="UmschlagFehler"/> den neuen Schlüssel mit,
        /// denn der Tresor steht dann schon unter ihm.
        /// </remarks>
        public static byte[] HauptpasswortAendern(string pfad, Tresor tresor,
                                                  GeschuetzterWert neuesPasswort) {
            // If the first save fails, this key is cleared and never reaches the caller.
            var neuerSchluessel =
                WelraNo.Sicherheit.ZusammengesetzterSchluessel.AusHauptpasswort(neuesPasswort);
            try {
                TresorDatei.Speichern(pfad, tresor, neuerSchluessel);
            } catch {
                Array.Clear(neuerSchluessel, 0, neuerSchluessel.Length);
                throw;
            }
            try {
                // Hier steht der Tresor unter dem neuen Schlüssel, der Umschlag aber noch unter dem alten.
                TresorDatei.Speichern(pfad, tresor, neuerSchluessel);
                UmschlagSchreiben(pfad, tresor, neuerSchluessel);
            } catch (Exception e) {
                // The key is not cleared here. The vault is already saved under it, so the caller
                // receives it through UmschlagFehler and has to clear it.
                throw new UmschlagFehler(neuerSchluessel, e);
            }
            // The caller owns the returned key and clears it.
            return neuerSchluessel;
        }

        /// <summary>
        /// Erzeugt den Wiederherstellungsschlüssel neu, schreibt Tresor und Umschlag und liefert
        /// die Wörter des neuen Notfallblatts.
        /// </summary>
        /// <remarks>
        /// Der Tresor wird zuerst mit dem bestehenden Schlüssel gespeichert und danach erst der
        /// Umschlag unter dem neuen Wiederherstellungsschlüssel erstellt.
        /// </remarks>
        public static string[] NotfallblattErneuern(string pfad, Tresor tresor,
                                                    byte[] schluessel) {
            // The new recovery key is set in memory first, so the save below stores it and the
            // envelope is wrapped under it. The words reach the caller only if both writes
            // succeed.
            var woerter = NeuenWiederherstellungsschluesselSetzen(tresor);
            TresorDatei.Speichern(pfad, tresor, schluessel);
            UmschlagSchreiben(pfad, tresor, schluessel);
            return woerter;
        }

        /// <summary>
        /// Erstellt bei bereits freigegebenem Hauptpasswort eine frische
        /// <c>.notfall</c>-Datei.
        /// </summary>
        /// <remarks>
        /// Anders als <see cref="NotfallblattErneuern"/> erzeugt dieser Ruf <b>keinen</b> neuen
        /// Wiederherstellungsschlüssel: Der bestehende Wiederherstellungsschlüssel wickelt nur
        /// den übergebenen Schlüssel neu ein. Fehlt er, wird nichts geschrieben.
        /// </remarks>
        public static bool NotfalldateiSchreiben(string pfad, Tresor tresor,
                                                 byte[] schluessel) {
            if (tresor == null) throw new ArgumentNullException(nameof(tresor));
            if (schluessel == null) throw new ArgumentNullException(nameof(schluessel));

            // Only the null check matters here. The value read is disposed when the block ends.
            using (var wiederherstellungsWert = tresor.Wiederherstellungsschluessel) {
                // Without a recovery key there is nothing to wrap the key under, so no file is
                // written and false is returned.
                if (wiederherstellungsWert == null) return false;
            }

            UmschlagSchreiben(pfad, tresor, schluessel);
            return true;
        }

        /// <summary>Die Wörter des aktuellen Notfallblatts – oder <c>null</c>, wenn noch kein
        /// Wiederherstellungsschlüssel da ist.</summary>
        public static string[] NotfallWoerter(Tresor tresor) {
            using (var key = tresor.Wiederherstellungsschluessel) {
                if (key == null) return null;
                // The plain bytes are cleared in the finally, even if the conversion throws.
                byte[] schluesselBytes = key.KlarBytes();
                try { return Wiederherstellungsschluessel.ZuWoertern(schluesselBytes);
                } finally { Array.Clear(schluesselBytes, 0, schluesselBytes.Length); }
            }
        }

        /// <summary>Öffnet einen Tresor mit dem Notfallblatt. Braucht die <c>.notfall</c>-Datei
        /// neben dem Tresor – das Blatt allein genügt nicht.</summary>
        /// <remarks>
        /// Liegt die Datei nicht da, bekommt das eine eigene Meldung: nicht das
        /// Notfallblatt ist falsch, sondern die Nebendatei fehlt.
        /// </remarks>
        public static Tresor MitNotfallblattOeffnen(string pfad, System.Collections.Generic.IEnumerable<string> woerter,
                                                    out byte[] schluessel) {
            // Invalid words fail here, before any file is touched. The finally below clears this
            // key on every path.
            byte[] wiederherstellungsschluessel = Wiederherstellungsschluessel.AusWoertern(woerter);
            try {
                // Das Blatt öffnet die Notfalldatei neben dem Tresor – ihn selbst nie.
                string notfallPfad = Notfallumschlag.PfadZu(pfad);
                // A missing file gets its own message, separate from the one for wrong words.
                if (!File.Exists(notfallPfad))
                    throw new WelraNo.Kdbx.KdbxFehler(
                        WelraNo.Kdbx.KdbxFehlerArt.NotfallblattPasstNicht,
                        "Neben dem Tresor fehlt die Datei " + Path.GetFileName(notfallPfad)
                        + ". Ohne sie hilft das Notfallblatt nicht.");

                // The key leaves through the out parameter only when the vault opens. On every
                // failure below it is cleared first.
                schluessel = Notfallumschlag.Oeffnen(File.ReadAllBytes(notfallPfad), wiederherstellungsschluessel);
                try {
                    return TresorDatei.Oeffnen(pfad, schluessel);
                } catch (WelraNo.Kdbx.KdbxFehler e)
                    when (e.Art == WelraNo.Kdbx.KdbxFehlerArt.FalschesHauptpasswort) {
                    // Der Schlüssel aus dem Umschlag und der Tresor passen nicht zusammen: Das
                    // passiert, wenn das Hauptpasswort nach dem Anlegen des Umschlags geändert
                    // worden ist. Der Umschlag alleine beweist nicht, dass der Tresor auch
                    // wirklich der dazugehörige ist.
                    Array.Clear(schluessel, 0, schluessel.Length);
                    // The wrong-password error is replaced by NotfallblattPasstNicht. An exception
                    // thrown from this handler is not caught by the general catch below, so the
                    // key is cleared only once.
                    throw new WelraNo.Kdbx.KdbxFehler(
                        WelraNo.Kdbx.KdbxFehlerArt.NotfallblattPasstNicht,
                        "Das Notfallblatt passt nicht mehr zu diesem Tresor. Das passiert, wenn das"
                        + " Hauptpasswort in einem anderen Programm geändert wurde.");
                } catch {
                    Array.Clear(schluessel, 0, schluessel.Length);
                    throw;
                }
            } finally {
                Array.Clear(wiederherstellungsschluessel, 0, wiederherstellungsschluessel.Length);
            }
        }

        private static string[] NeuenWiederherstellungsschluesselSetzen(Tresor tresor) {
            // roh is cleared in the finally, after the words are derived from it. wert is
            // disposed as soon as the assignment returns.
            var roh = Wiederherstellungsschluessel.Erzeugen();
            try {
                using (var wert = GeschuetzterWert.AusBytes(roh))
                    tresor.Wiederherstellungsschluessel = wert;
                return Wiederherstellungsschluessel.ZuWoertern(roh);
            } finally {
                Array.Clear(roh, 0, roh.Length);
            }
        }

        /// <summary>
        /// Writes nothing when the vault has no recovery key, so callers that need the file must
        /// set the key first.
        /// </summary>
        private static void UmschlagSchreiben(string pfad, Tresor tresor,
                                              byte[] schluessel) {
            using (var wiederherstellungsWert = tresor.Wiederherstellungsschluessel) {
                if (wiederherstellungsWert == null) return;
                byte[] bytes = wiederherstellungsWert.KlarBytes();
                try {
                    TresorDatei.AtomarSchreiben(
                        Notfallumschlag.PfadZu(pfad),
                        Notfallumschlag.Erstellen(schluessel, bytes),
                        sicherung: false);
                } finally {
                    Array.Clear(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
