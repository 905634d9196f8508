using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.Abgleich
{
    /// <summary>
    /// Der Abgleich im Hintergrund: er holt den Stand vom Server, führt eine an beiden Seiten
    /// eingetretene Änderung zusammen, speichert den vereinigten Stand und lädt ihn hoch.
    /// </summary>
    public sealed class AbgleichAblauf
    {
        private readonly Func<string, ServerVerbindung> _verbindung;
        private readonly IKontoAblage _konto;
        private readonly Action<string> _ereignis;
        private readonly Action<string, Exception> _fehler;
        private readonly AbgleichTexte _texte;
        private readonly Func<DateTime> _uhr;

        /// <summary>
        /// Der Tresor, dessen zusammengeführter Stand lokal noch nicht gespeichert werden
        /// konnte. Ein schwacher Zeiger: der Abgleich hält den offenen Tresor nicht am Leben.
        /// </summary>
        private WeakReference<Tresor>? _nichtGespeichert;

        /// <summary>
        /// Der Tresor, dessen Wiederherstellungsschlüssel sich durch eine Zusammenführung
        /// geändert hat und dessen Notfalldatei noch neu zu schreiben ist. Ein schwacher
        /// Zeiger wie oben.
        /// </summary>
        private WeakReference<Tresor>? _notfallOffen;

        /// <summary>
        /// Der Abgleich. <paramref name="verbindung"/> baut die Verbindung zur gespeicherten
        /// Serveradresse auf.
        /// </summary>
        public AbgleichAblauf(Func<string, ServerVerbindung> verbindung, IKontoAblage konto,
                              Action<string>? protokoll = null, Action<string, Exception>? fehlerProtokoll = null, AbgleichTexte? texte = null,
                              Func<DateTime>? uhr = null)
        {
            _verbindung = verbindung ?? throw new ArgumentNullException(nameof(verbindung));
            _konto = konto ?? throw new ArgumentNullException(nameof(konto));
            _ereignis = protokoll ?? (_ => { });
            // The default error log records only the exception type name, not its message.
            _fehler = fehlerProtokoll ?? ((ort, ex) => _ereignis(ort + ": " + ex.GetType().Name));
            _texte = texte ?? new AbgleichTexte();
            _uhr = uhr ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Ein Abgleich mit festem Schlüssel; die Anbindung wird daraus gebaut.
        /// </summary>
        public Task<AbgleichErgebnis> Ausfuehren(string pfad, Tresor offen, byte[] schluessel, Func<Task<bool>> lokalSpeichern)
            => Ausfuehren(new AbgleichAnbindung
            {
                Pfad = pfad, Offen = offen,
                Schluessel = () => (byte[])schluessel.Clone(),
                LokalSpeichern = lokalSpeichern
            });

        /// <summary>
        /// Ein Abgleich: einen ausstehenden Schlüsselwechsel nachholen, einen neueren
        /// Serverstand holen und zusammenführen, eigene Änderungen hochladen und danach
        /// den Anmeldeverlauf hochladen.
        /// </summary>
        public async Task<AbgleichErgebnis> Ausfuehren(AbgleichAnbindung a)
        {
            var basis = _konto.Laden();
            // Checked before Passt, because Passt requires a token and a signed-out account has
            // none.
            if (Abgemeldet(basis, a.Pfad))
            {
                // Abgemeldet: nur den Grund der Abmeldung nachholen.
                var ergebnis = new AbgleichErgebnis { Zustand = AbgleichZustand.Abgemeldet };
                ergebnis.HauptpasswortAnderswo = await AbmeldegrundNachholen(basis);
                return ergebnis;
            }
            if (!Passt(basis, a.Pfad))
                return new AbgleichErgebnis { Zustand = AbgleichZustand.KeinKonto };
            var ergebnisse = new AbgleichErgebnis { Zustand = AbgleichZustand.Aktuell };
            ServerVerbindung server;
            try { server = _verbindung(basis.Server); }
            catch (Exception ex) when (ex is ServerFehler or ArgumentException)
            {
                // A ServerFehler contributes its code; an ArgumentException is logged as
                // "adresse".
                _ereignis("Abgleich: gespeicherte Serveradresse unbrauchbar (" + (ex is ServerFehler sf ? sf.Code : "adresse") + ")");
                return Mit(ergebnisse, AbgleichZustand.Fehler, _texte.ServeradresseUnbrauchbar);
            }
            using (server)
            {
                server.Token = basis.Token;
                var kontakt = new Kontakt();
                var ergebnis = await MitServer(server, a, basis, ergebnisse, kontakt);
                // Der Anmeldeverlauf nur, wenn der Server geantwortet hat.
                if (kontakt.Ok && VerlaufHochladenErlaubt(ergebnis.Zustand))
                    await VerlaufHochladen(server, a.Verlauf, basis);
                return ergebnis;
            }
        }

        /// <summary>
        /// Ob nach diesem Ergebnis der Anmeldeverlauf hochgeladen wird: nicht offline,
        /// gesperrt, abgemeldet, ohne Konto oder abgebrochen.
        /// </summary>
        private static bool VerlaufHochladenErlaubt(AbgleichZustand z) => z switch
        {
            AbgleichZustand.Offline or AbgleichZustand.Gesperrt or AbgleichZustand.KeinKonto
                or AbgleichZustand.Abgemeldet or AbgleichZustand.Abgebrochen => false,
            _ => true,
        };

        /// <summary>
        /// Lädt die noch nicht hochgeladenen Anmeldeereignisse in Stapeln hoch; jeder
        /// bestätigte Stapel wird als hochgeladen markiert.
        /// </summary>
        private async Task VerlaufHochladen(ServerVerbindung server, IVerlaufAblage? verlauf, KontoDaten basis)
        {
            if (verlauf is null)
                return;
            try
            {
                // Reloaded, because a sign-out or account switch during the sync must stop the
                // history from going to the old account.
                if (!GleichesKonto(_konto.Laden(), basis))
                    return;
                // Old entries are trimmed against the current time before the pending ones are
                // collected.
                verlauf.Kuerzen(_uhr());
                var offen = verlauf.Ausstehend();
                // Batches of 500: 1203 pending events go up as 500, 500 and 203.
                for (int i = 0; i < offen.Count; i += Anmeldeverlauf.Block)
                {
                    var block = offen.Skip(i).Take(Anmeldeverlauf.Block).ToList();
                    await server.VerlaufHochladen(block);
                    // Each batch is marked only after the server confirmed it, so a failure midway
                    // leaves just the unconfirmed batches pending.
                    verlauf.AlsHochgeladenMarkieren(block.Select(e => e.Kennung));
                }
            }
            catch (ServerFehler ex)
            {
                _ereignis("Anmeldeverlauf: Hochladen ging nicht (" + ex.Code + ")");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                              or InvalidOperationException or CryptographicException)
            {
                _fehler("Anmeldeverlauf", ex);
            }
        }

        private async Task<AbgleichErgebnis> MitServer(ServerVerbindung server, AbgleichAnbindung a,
                                                       KontoDaten basis, AbgleichErgebnis ergebnis, Kontakt kontakt)
        {
            try
            {
                await SchluesselwechselNachholen(server, basis, ergebnis);
                if (!a.NochOffen())
                    return Abbruch();
                bool fertig = false;
                // At most three rounds. A "konflikt" on upload leaves fertig false and starts the
                // next round with a fresh server state.
                for (int runde = 0; runde < 3 && !fertig; runde++)
                {
                    var stand = await server.Stand();
                    // Set only after Stand answered. The history upload in Ausfuehren depends on
                    // it, so an offline run uploads nothing.
                    kontakt.Ok = true; // der Server hat geantwortet
                    if (runde == 0)
                        SperreAufheben(basis);
                    if (!a.NochOffen())
                        return Abbruch();
                    var aktuell = _konto.Laden();
                    // The account can change during any await, so it is reloaded and compared each
                    // round.
                    if (!GleichesKonto(aktuell, basis))
                        return Abbruch();
                    // Ein kleinerer Server als die gemerkte Version (zurückgespielte Sicherung):
                    // neu beginnen, ab dem Stand davor.
                    if (stand.Version < aktuell.Version)
                    {
                        _ereignis("Abgleich: Server kleiner als bekannt, neue Basis");
                        // A server at version 7 while 12 is remembered gives base 6, so the next
                        // check sees 7 > 6 and fetches and merges first. A server at 0 gives base
                        // 0, and the upload goes ahead directly because LokalGeaendert is now set.
                        int basisVersion = stand.Version > 0 ? stand.Version - 1 : 0;
                        Aktualisieren(basis, k => { k.Version = basisVersion; k.LokalGeaendert = true; });
                        aktuell = _konto.Laden();
                        if (!GleichesKonto(aktuell, basis))
                            return Abbruch();
                    }
                    if (stand.Version > aktuell.Version)
                    {
                        var fremd = await Holen(server, a, basis, ergebnis);
                        if (fremd is not null)
                            return fremd;
                        aktuell = _konto.Laden();
                        if (!GleichesKonto(aktuell, basis))
                            return Abbruch();
                    }

                    if (!aktuell.LokalGeaendert)
                    {
                        fertig = true;
                        break;
                    }
                    // Hochladen, solange eigene Änderungen ausstehen.
                    if (!await WartenBisNichtGespeichert(a))
                        return a.NochOffen() ? Verschoben() : Abbruch();
                    aktuell = _konto.Laden();
                    if (!GleichesKonto(aktuell, basis))
                        return Abbruch();
                    int zaehler = aktuell.Aenderungen, wechsel = aktuell.WechselOhneHochladen;
                    // The file is read only after waiting for saves to finish. The buffer is
                    // cleared in the finally block below.
                    var daten = System.IO.File.ReadAllBytes(a.Pfad);
                    try
                    {
                        // The upload is based on the remembered version; if the server has moved
                        // past it, "konflikt" comes back.
                        int neu = await server.Hochladen(daten, aktuell.Version);
                        Aktualisieren(basis, k =>
                        {
                            k.Version = neu;
                            // The counters were read before the file was; if a save raised
                            // Aenderungen during the upload, say from 5 to 6, the flag stays set
                            // and the next round uploads again.
                            if (k.Aenderungen == zaehler) k.LokalGeaendert = false;
                            // Likewise, WechselOhneHochladen is only reset if no further key
                            // change came in while uploading.
                            if (k.WechselOhneHochladen == wechsel) k.WechselOhneHochladen = 0;
                        });
                        if (ergebnis.Zustand == AbgleichZustand.Aktuell)
                            ergebnis.Zustand = AbgleichZustand.Hochgeladen;
                        fertig = true;
                    }
                    catch (ServerFehler ex) when (ex.Code == "konflikt")
                    {
                        // Jemand anders hat geschrieben. Mit dem frischen Stand von vorn.
                    }
                    finally { Array.Clear(daten, 0, daten.Length); }
                    // Closed after this round: a finished upload still records the sync time
                    // before the run aborts.
                    if (!a.NochOffen())
                    {
                        if (fertig)
                            Aktualisieren(basis, k => k.ZuletztAbgeglichen = _uhr());
                        return Abbruch();
                    }
                }
                // Three conflicts in a row: the server state keeps moving, so report that instead
                // of looping on.
                if (!fertig)
                    return Mit(ergebnis, AbgleichZustand.Fehler, _texte.StandAendertSichLaufend);
                Aktualisieren(basis, k => k.ZuletztAbgeglichen = _uhr());
                return ergebnis;
            }
            catch (ServerFehler ex) when (ex.Code == "offline")
            {
                return Mit(ergebnis, AbgleichZustand.Offline, null);
            }
            catch (ServerFehler ex) when (ServerVerbindung.IstGesperrt(ex))
            {
                _ereignis("Abgleich: Zugang vom Betreiber gesperrt");
                Aktualisieren(basis, k => k.Gesperrt = true);
                // Der Hinweis aus der Serverantwort trägt den Grund zur Anzeige.
                return Mit(ergebnis, AbgleichZustand.Gesperrt, ex.Message);
            }
            catch (ServerFehler ex) when (ex.Code == "nicht_angemeldet" || ex.Code == "token")
            {
                // Das Token gilt nicht mehr. Hat der Server ein anderes Anmeldesalz als das
                // gemerkte, wurde das Hauptpasswort anderswo geändert - dann steht der
                // Hinweis dazu an, sonst bleibt es bei der schlichten Abmeldung.
                bool? anderswo = await SalzGeaendert(server, basis);
                Aktualisieren(basis, k =>
                {
                    // A login that happened meanwhile has put a new token in place, and that token
                    // must not be removed.
                    if (k.Token == basis.Token) // nur dann, wenn es noch das gescheiterte Token ist
                    {
                        k.Token = null;
                        k.AbgemeldetNachWechsel = anderswo == true;
                        // Unbekannt: der Server war für die Ermittlung nicht zu erreichen.
                        k.AbgemeldetGrundOffen = anderswo is null;
                    }
                });
                var abgemeldet = Mit(ergebnis, AbgleichZustand.Abgemeldet, null);
                abgemeldet.HauptpasswortAnderswo = anderswo == true;
                return abgemeldet;
            }
            catch (ServerFehler ex)
            {
                _fehler("Abgleich", ex);
                return Mit(ergebnis, AbgleichZustand.Fehler, ex.Message);
            }
            catch (WelraNo.Kdbx.KdbxFehler ex)
            {
                _fehler("Abgleich", ex);
                return Mit(ergebnis, AbgleichZustand.Fehler, _texte.ServerdateiUnlesbar);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _fehler("Abgleich", ex);
                return Mit(ergebnis, AbgleichZustand.Fehler, _texte.TresordateiUnlesbar);
            }
        }

        /// <summary>
        /// Holt den neueren Stand vom Server und führt ihn mit dem offenen Tresor zusammen.
        /// Gibt <c>null</c> zurück, wenn der Abgleich weiterläuft, sonst dessen Ergebnis.
        /// </summary>
        private async Task<AbgleichErgebnis?> Holen(ServerVerbindung server, AbgleichAnbindung a,
                                                    KontoDaten basis, AbgleichErgebnis ergebnis)
        {
            var fern = await server.Laden();
            try
            {
                if (!a.NochOffen())
                    return Abbruch();
                var schluessel = a.Schluessel();
                if (schluessel is null)
                    return Abbruch();
                Tresor? fremd = null;
                try
                {
                    // The read runs on the thread pool, so decryption does not block the calling
                    // context.
                    fremd = await Task.Run(() => KdbxDatei.Lesen(fern.Daten, schluessel));
                }
                catch (KdbxFehler ex) when (ex.Art == KdbxFehlerArt.FalschesHauptpasswort)
                {
                }
                finally { Array.Clear(schluessel, 0, schluessel.Length); }
                bool mitBisherigem = false;
                // Stimmt das aktuelle Hauptpasswort nicht, wird das bisherige versucht.
                bool bisherigerVersucht = false;
                if (fremd is null)
                {
                    if (!a.NochOffen())
                        return Abbruch();
                    // BisherigerSchluessel is optional; without it, only the current key is tried.
                    var bisher = a.BisherigerSchluessel is null ? null : a.BisherigerSchluessel();
                    if (bisher is not null)
                    {
                        bisherigerVersucht = true;
                        try
                        {
                            fremd = await Task.Run(() => KdbxDatei.Lesen(fern.Daten, bisher));
                            mitBisherigem = true;
                            _ereignis("Abgleich: Serverstand mit dem bisherigen Hauptpasswort gelesen");
                        }
                        catch (KdbxFehler ex) when (ex.Art == KdbxFehlerArt.FalschesHauptpasswort)
                        {
                        }
                        finally { Array.Clear(bisher, 0, bisher.Length); }
                    }
                }
                if (fremd is null)
                {
                    if (!a.NochOffen())
                        return Abbruch();
                    // Once the previous master password was tried and also failed, the change is
                    // never counted as this device's own.
                    bool eigener = !bisherigerVersucht
                        && await EigenerWechselNochGueltig(server, basis);
                    if (!a.NochOffen())
                        return Abbruch();
                    var neuHier = Mit(ergebnis, AbgleichZustand.NeuesHauptpasswort, null);
                    neuHier.EigenerWechsel = eigener;
                    neuHier.Fremd = fern;
                    // Clearing the local reference keeps the finally block from wiping the buffer
                    // that is handed on in neuHier.Fremd.
                    fern = null; // der Stand geht in die Hand des Wechselvorgangs
                    return neuHier;
                }
                bool fernFehltEtwas;
                using (fremd)
                {
                    if (!a.NochOffen())
                        return Abbruch();
                    if (!await WartenBisNichtGespeichert(a))
                        return a.NochOffen() ? Verschoben() : Abbruch();
                    // An open entry window defers the merge to a later run.
                    if (a.FensterOffen())
                        return Verschoben(); // ein Eintragsfenster ist offen
                    ZusammenfuehrungsErgebnis zus;
                    // Hat die Zusammenführung den Wiederherstellungsschlüssel geändert, ist
                    // die Notfalldatei neu zu schreiben.
                    using (var vorher = a.Offen.Wiederherstellungsschluessel)
                    {
                        zus = Zusammenfuehrung.Zusammenfuehren(a.Offen, fremd);
                        using var nachher = a.Offen.Wiederherstellungsschluessel;
                        if (nachher is not null && (vorher is null || !vorher.GleichWie(nachher)))
                            _notfallOffen = new WeakReference<Tresor>(a.Offen);
                    }
                    // Merging the other way only serves to learn whether the server lacks
                    // something from here. The result in fremd is discarded when it is disposed.
                    fernFehltEtwas = Zusammenfuehrung.Zusammenfuehren(fremd, a.Offen).Geaendert;
                    // A state from an earlier run that was merged but not saved is saved again
                    // here, even when this merge changed nothing.
                    if (zus.Geaendert || NichtGespeichert(a.Offen))
                    {
                        // Den Stand behalten, bis er lokal gespeichert ist.
                        _nichtGespeichert = new WeakReference<Tresor>(a.Offen);
                        bool gespeichert = await a.LokalSpeichern();
                        if (!a.NochOffen())
                            return Abbruch();
                        // _nichtGespeichert stays set, so the next run retries the save.
                        if (!gespeichert)
                            return Mit(ergebnis, AbgleichZustand.Fehler, _texte.ZusammengefuehrtNichtGespeichert);
                        _nichtGespeichert = null;
                        if (zus.Geaendert)
                        {
                            ergebnis.Zustand = AbgleichZustand.Zusammengefuehrt;
                            ergebnis.Zusammenfuehrung = Summe(ergebnis.Zusammenfuehrung, zus);
                        }
                    }
                    // Die Notfalldatei erst schreiben, wenn der zusammengeführte Stand
                    // gespeichert ist.
                    if (NotfallOffen(a.Offen) && !NichtGespeichert(a.Offen))
                        NotfalldateiSchreiben(a, ergebnis);
                    // The fetched version becomes the base, even when nothing changed locally.
                    int version = fern.Version;
                    Aktualisieren(basis, kd =>
                    {
                        kd.Version = version;
                        // Fehlt dem Server etwas oder galt dort noch das bisherige
                        // Hauptpasswort, ist hochzuladen.
                        if (fernFehltEtwas || mitBisherigem)
                            kd.LokalGeaendert = true;
                    });
                }
                return null; // neuer Stand geholt, Abgleich läuft weiter
            }
            finally
            {
                // Der bekommene Stand steckt nach dem Lesen noch in diesem Puffer.
                if (fern is not null && fern.Daten is not null)
                    Array.Clear(fern.Daten, 0, fern.Daten.Length);
            }
        }

        /// <summary>
        /// Holt einen beim Server noch ausstehenden Wechsel des Anmeldeschlüssels nach.
        /// Braucht er eine Eingabe, wird er nur als offen gemeldet.
        /// </summary>
        private async Task SchluesselwechselNachholen(ServerVerbindung server, KontoDaten konto, AbgleichErgebnis ergebnis)
        {
            if (string.IsNullOrEmpty(konto.AusstehendNeu))
                return;
            // With a second factor, or after an earlier failure, nothing is sent automatically.
            // The change is only reported as open.
            if (konto.ZweiterFaktor || konto.AusstehendNurMitEingabe)
            {
                ergebnis.SchluesselwechselOffen = true;
                return;
            }
            string neu = konto.AusstehendNeu;
            // These are the decoded copies; the finally block clears them whatever the outcome.
            byte[]? bisherB = null, salzB = null, neuB = null; // Kopien der gemerkten Werte
            try
            {
                bisherB = Convert.FromBase64String(konto.AusstehendBisher);
                salzB = Convert.FromBase64String(konto.AusstehendSalz);
                neuB = Convert.FromBase64String(neu);
                await server.AnmeldeschluesselAendern(bisherB, salzB, neuB, null);
                Aktualisieren(konto, k =>
                {
                    // Nur wenn es noch derselbe Wechsel ist: sonst ist der gemerkte
                    // schon durch einen anderen Abgleich zu Ende gebracht worden.
                    if (k.AusstehendNeu != neu) return;
                    k.Salz = k.AusstehendSalz;
                    k.AusstehendBisher = k.AusstehendSalz = k.AusstehendNeu = null;
                    k.AusstehendNurMitEingabe = false;
                });
                _ereignis("Hauptpasswort-Wechsel beim Server nachgeholt");
            }
            catch (ServerFehler ex) when (ex.Code is not ("offline" or "nicht_angemeldet" or "token")
                                                       && !ServerVerbindung.IstGesperrt(ex))
            {
                _ereignis("Hauptpasswort-Wechsel beim Server nicht nachgeholt: " + ex.Code);
                bool neuerCode = ex.Code is "totp_falsch" or "totp_noetig";
                // Ein „Server" ist ein vorübergehender Ausfall, der von selbst wieder
                // nachgeholt wird: das Merken bleibt, die Oberflächenbitte entfällt.
                if (ex.Code != "server")
                    Aktualisieren(konto, k =>
                    {
                        if (k.AusstehendNeu != neu) return;
                        k.AusstehendNurMitEingabe = true;
                        if (neuerCode) k.ZweiterFaktor = true;
                    });
                ergebnis.SchluesselwechselOffen = true;
            }
            catch (Exception ex) when (ex is FormatException or ArgumentNullException)
            {
                // Beschädigtes Merken: nie lautlos liegen lassen.
                _ereignis("Hauptpasswort-Wechsel beim Server: gemerkte Daten unlesbar");
                // The flag is set only if the broken pending change is still the current one.
                Aktualisieren(konto, k => { if (k.AusstehendNeu == neu) k.AusstehendNurMitEingabe = true; });
                ergebnis.SchluesselwechselOffen = true;
            }
            finally
            {
                foreach (var b in new[] { bisherB, salzB, neuB })
                    if (b is not null) Array.Clear(b, 0, b.Length);
            }
        }

        /// <summary>
        /// Wartet bis zu 30 Sekunden, solange gespeichert wird. Wird der Tresor währenddessen
        /// geschlossen, endet das Warten.
        /// </summary>
        /// <returns>Nur <c>true</c>, wenn der Tresor noch offen ist und nichts mehr schreibt.</returns>
        private static async Task<bool> WartenBisNichtGespeichert(AbgleichAnbindung a)
        {
            // 600 waits of 50 ms each make at most 30 seconds.
            for (int i = 0; i < 600 && a.Speichert(); i++)
            {
                await Task.Delay(50);
                if (!a.NochOffen())
                    return false;
            }
            // If saving is still going on after the limit, this gives false.
            return !a.Speichert() && a.NochOffen();
        }

        /// <summary>Ob der Tresor einen zusammengeführten, noch nicht gespeicherten Stand hält.</summary>
        private bool NichtGespeichert(Tresor t) => _nichtGespeichert is not null
            && _nichtGespeichert.TryGetTarget(out var vorgemerkt) && ReferenceEquals(vorgemerkt, t);

        /// <summary>
        /// Ob ein Wechsel des Anmeldeschlüssels am Server von diesem Gerät stammen kann: der
        /// Server zeigt das gemerkte oder das ausstehende Salz.
        /// </summary>
        private async Task<bool> EigenerWechselNochGueltig(ServerVerbindung server, KontoDaten basis)
        {
            var konto = _konto.Laden();
            if (konto is null || !GleichesKonto(konto, basis))
                return false;
            bool ausstehend = !string.IsNullOrEmpty(konto.AusstehendNeu);
            // With no key change pending from this device, a different server key cannot be this
            // device's own.
            if (konto.WechselOhneHochladen == 0 && !ausstehend)
                return false;
            var antwort = await server.Vorab(konto.Email);
            // A missing salt from the server is compared as an empty value.
            string salz = Convert.ToBase64String(antwort.Salz ?? new byte[0]);
            bool eigener = salz == konto.Salz || (ausstehend && salz == konto.AusstehendSalz);
            if (!eigener)
                _ereignis("Abgleich: Anmeldeschlüssel auf dem Server von einem anderen Gerät geändert");
            return eigener;
        }

        /// <summary>Ob für den Tresor die Notfalldatei noch neu zu schreiben ist.</summary>
        private bool NotfallOffen(Tresor t) => _notfallOffen is not null
            && _notfallOffen.TryGetTarget(out var vorgemerkt) && ReferenceEquals(vorgemerkt, t);

        /// <summary>Die Notfalldatei nach dem Abgleich aktualisieren.</summary>
        private void NotfalldateiSchreiben(AbgleichAnbindung a, AbgleichErgebnis ergebnis)
        {
            // Eine Kopie des Schlüssels; sie wird danach gelöscht.
            var schluessel = a.Schluessel();
            if (schluessel is null)
                return;
            try
            {
                TresorVerwaltung.NotfalldateiSchreiben(a.Pfad, a.Offen, schluessel);
                _notfallOffen = null;
                ergebnis.WoerterNeu = true;
                ergebnis.NotfalldateiFehlt = false;
                _ereignis("Abgleich: Notfalldatei für die Wörter vom anderen Gerät geschrieben");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _fehler("Notfalldatei nach dem Abgleich", ex);
                ergebnis.NotfalldateiFehlt = true;
            }
            finally { Array.Clear(schluessel, 0, schluessel.Length); }
        }

        /// <summary>
        /// Ob das Konto zu diesem Tresor gehört, aber abgemeldet ist (kein Token).
        /// </summary>
        public static bool Abgemeldet(KontoDaten konto, string pfad)
            => konto is not null && string.IsNullOrEmpty(konto.Token)
               && !string.IsNullOrEmpty(konto.Email)
               && string.Equals(konto.TresorPfad, pfad, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hat der Server für das gemerkte Konto ein anderes Anmeldesalz als das beim Einrichten
        /// gemerkte? <c>null</c>, wenn der Server nicht zu erreichen war.
        /// </summary>
        private static async Task<bool?> SalzGeaendert(ServerVerbindung server, KontoDaten basis)
        {
            // Without a stored salt the result is false, not null, so the reason is never left
            // open.
            if (string.IsNullOrEmpty(basis.Salz) || string.IsNullOrEmpty(basis.Email))
                return false; // ohne gemerktes Salz gibt es nichts rauszufinden
            try
            {
                var antwort = await server.Vorab(basis.Email);
                // A missing salt in the answer counts as unchanged, not as unknown.
                return antwort.Salz is not null
                    && Convert.ToBase64String(antwort.Salz) != basis.Salz;
            }
            catch (ServerFehler) { return null; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Ermittelt einen noch offenen Grund der Abmeldung, sobald der Server erreichbar ist,
        /// und merkt ihn beim Konto.
        /// </summary>
        private async Task<bool> AbmeldegrundNachholen(KontoDaten basis)
        {
            // The reason is already settled, so the stored answer is returned without contacting
            // the server.
            if (!basis.AbgemeldetGrundOffen)
                return basis.AbgemeldetNachWechsel;
            bool? anderswo;
            try
            {
                using var server = _verbindung(basis.Server);
                anderswo = await SalzGeaendert(server, basis);
            }
            catch (Exception ex) when (ex is ServerFehler or ArgumentException)
            {
                anderswo = null;
            }
            // Still unreachable: the reason stays open for a later run, and no hint is shown
            // meanwhile.
            if (anderswo is null)
                return false;
            // Nur wenn dieselbe Abmeldung noch gilt: eine Anmeldung zwischendurch
            // macht den Grund gegenstandslos.
            _konto.Aktualisieren(k =>
            {
                // Returning false leaves the stored account data as it is.
                if (!Abgemeldet(k, basis.TresorPfad) || k.Server != basis.Server
                    || k.Email != basis.Email || !k.AbgemeldetGrundOffen)
                    return false;
                k.AbgemeldetNachWechsel = anderswo == true;
                k.AbgemeldetGrundOffen = false;
                return true;
            });
            return anderswo == true;
        }

        /// <summary>
        /// Gehört das angemeldete Konto zu diesem Tresor?
        /// </summary>
        private static bool Passt(KontoDaten? konto, string pfad)
            => konto is not null && !string.IsNullOrEmpty(konto.Token)
               && string.Equals(konto.TresorPfad, pfad, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Unlike Aktualisieren, this also requires a token, so it turns false once the account is
        /// signed out.
        /// </summary>
        private static bool GleichesKonto(KontoDaten? k, KontoDaten basis)
            => k is not null && !string.IsNullOrEmpty(k.Token) && k.Server == basis.Server
               && k.Email == basis.Email
               && string.Equals(k.TresorPfad, basis.TresorPfad, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ändert die Kontodaten nur, wenn sie noch zum selben Konto und Tresor gehören.
        /// </summary>
        private void Aktualisieren(KontoDaten basis, Action<KontoDaten> aenderung)
            => _konto.Aktualisieren(k =>
            {
                // No token check here, so updates such as the lock flag or clearing the token
                // still apply to a signed-out account with the same server, e-mail and vault path.
                if (k.Server != basis.Server || k.Email != basis.Email
                    || !string.Equals(k.TresorPfad, basis.TresorPfad, StringComparison.OrdinalIgnoreCase))
                    return false;
                aenderung(k);
                return true;
            });

        private void SperreAufheben(KontoDaten basis)
            => _konto.Aktualisieren(k =>
            {
                // The event fires only when a lock was actually set for the same account.
                if (!k.Gesperrt || k.Server != basis.Server || k.Email != basis.Email
                    || !string.Equals(k.TresorPfad, basis.TresorPfad, StringComparison.OrdinalIgnoreCase))
                    return false;
                k.Gesperrt = false; // der Server hat dieses Konto gerade zugelassen: Sperre aufgehoben
                _ereignis("Abgleich: Sperre durch den Betreiber aufgehoben");
                return true;
            });

        private static AbgleichErgebnis Abbruch() => new() { Zustand = AbgleichZustand.Abgebrochen };

        private static AbgleichErgebnis Verschoben() => new() { Zustand = AbgleichZustand.Verschoben };

        /// <summary>
        /// The result keeps merge counts and flags from earlier steps; Abbruch and Verschoben drop
        /// them.
        /// </summary>
        private static AbgleichErgebnis Mit(AbgleichErgebnis bisher, AbgleichZustand zustand, string? text)
            => new()
            {
                Zustand = zustand,
                Text = text,
                Zusammenfuehrung = bisher.Zusammenfuehrung,
                SchluesselwechselOffen = bisher.SchluesselwechselOffen,
                WoerterNeu = bisher.WoerterNeu,
                NotfalldateiFehlt = bisher.NotfalldateiFehlt
            };

        private sealed class Kontakt { public bool Ok; }

        /// <summary>
        /// Der gemeinsame Zwischenstand zweier Ergebnisse: der Abgleich läuft in mehreren
        /// Schritten über denselben Tresor, und für die Anzeige zählt die Summe.
        /// </summary>
        public static ZusammenfuehrungsErgebnis? Summe(ZusammenfuehrungsErgebnis? a, ZusammenfuehrungsErgebnis? b)
        {
            // A null side counts as no change, and the other side is returned as it is.
            if (a is null) return b;
            if (b is null) return a;
            return new ZusammenfuehrungsErgebnis
            {
                Neu = a.Neu + b.Neu,
                Aktualisiert = a.Aktualisiert + b.Aktualisiert,
                Geloescht = a.Geloescht + b.Geloescht,
                Verschoben = a.Verschoben + b.Verschoben,
                Gruppen = a.Gruppen + b.Gruppen,
                MetaGeaendert = a.MetaGeaendert || b.MetaGeaendert
            };
        }
    }

    /// <summary>
    /// Die Ableitung, mit der der Schlüssel für die Anmeldung entsteht.
    /// </summary>
    public static class Anmeldeschluessel
    {
        /// <summary>
        /// Die Mindestkosten der Ableitung: Durchläufe und Speicher.
        /// </summary>
        public const long Iterationen = 3;
        /// <summary>
        /// 64 MiB, which is 67,108,864 bytes.
        /// </summary>
        public const int Speicher = 64 * 1024 * 1024;

        /// <summary>
        /// Die Obergrenzen, die der Server für die Ableitung verlangen darf.
        /// </summary>
        public const long HoechstIterationen = 10;
        /// <summary>
        /// 256 MiB, which is 268,435,456 bytes.
        /// </summary>
        public const int HoechstSpeicher = 256 * 1024 * 1024;

        /// <summary>Ein frisches Salz für einen neuen Anmeldeschlüssel.</summary>
        public static byte[] NeuesSalz()
        {
            var salz = new byte[16];
            using var zufall = RandomNumberGenerator.Create();
            zufall.GetBytes(salz);
            return salz;
        }

        /// <summary>
        /// Prüft die vom Server genannten Werte gegen Unter- und Obergrenze.
        /// </summary>
        public static void WertePruefen(long iterationen, int speicher)
        {
            // Both bounds apply, so a server cannot push the cost below the minimum or above what
            // the device takes.
            if (iterationen < Iterationen || iterationen > HoechstIterationen
                || speicher < Speicher || speicher > HoechstSpeicher)
                throw new ServerFehler(0, "ableitung",
                    "Der Server verlangt für die Anmeldung Werte, die das Programm nicht annimmt. Prüfe die Serveradresse.");
        }

        /// <summary>Das Hauptpasswort als Anmeldeschlüssel, 32 Bytes.</summary>
        public static byte[] Ableiten(GeschuetzterWert hauptpasswort, byte[] salz, long iterationen, int speicher)
        {
            if (hauptpasswort is null) throw new ArgumentNullException(nameof(hauptpasswort));
            // Exactly 16 bytes, the length NeuesSalz produces.
            if (salz is null || salz.Length != 16) throw new ArgumentException("Das Salz muss 16 Byte lang sein.", nameof(salz));
            WertePruefen(iterationen, speicher);
            var pw = hauptpasswort.KlarBytes();
            byte[]? basis = null;
            try
            {
                // Argon2id yields 32 bytes. The HKDF step below binds them to the purpose label
                // and gives the 32-byte sign-in key.
                basis = Sodium.PasswordHash.ArgonHashBinary(pw, salz, iterationen, speicher, 32,
                    Sodium.PasswordHash.ArgonAlgorithm.Argon_2ID13);
                return Hkdf.Ableiten(basis, null, Zweck, 32);
            }
            finally
            {
                // The plaintext password bytes and the intermediate hash are cleared on success
                // and on failure.
                Array.Clear(pw, 0, pw.Length);
                if (basis is not null) Array.Clear(basis, 0, basis.Length);
            }
        }

        /// <summary>
        /// Changing this label changes every derived sign-in key, so keys already held by the
        /// server would no longer match.
        /// </summary>
        private static readonly byte[] Zweck = Encoding.ASCII.GetBytes("WelraNo Anmeldung v1");
    }

    // AnmeldeEreignis stands in Anmeldeverlauf.cs too; that copy is the one built.
#if false
    /// <summary>
    /// Ein Anmeldeereignis für den Anmeldeverlauf.
    /// </summary>
    public sealed class AnmeldeEreignis
    {
        /// <summary>
        /// The identifier by which uploaded events are marked as uploaded.
        /// </summary>
        public string Kennung = null!;
        public DateTime ZeitpunktUtc;
        public AnmeldeArt Art;
        public bool Erfolg;
        public string? Grund;
        public string? Geraetename;
        /// <summary>Die Adresse, über die die Anmeldung kam.</summary>
        public string? Ip;
        public bool AmGeraet;
    }
#endif
}
