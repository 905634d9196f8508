/*
 * Answers JSON requests from a browser extension inside the main window. BrowserBeantworten checks
 * each request with BrowserRechte, sends it to a handler chosen by its "art" value and, whatever
 * the outcome, blanks the secret string fields of the request. The handlers cover showing the
 * window, page state, locking and unlocking, clipboard copies, writes to the vault and reported
 * login candidates. Vault writes all pass through BrowserSchreibenAusfuehren, which refuses when
 * the vault is locked or the form is busy, then saves and refills the list. Hello and phone
 * unlocks start a background run and report through _browserVorgang, which the browser polls with
 * "vorgang".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraNo.Browser;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Newtonsoft.Json.Linq;

namespace WelraNo.App;

internal sealed partial class HauptFenster : Form
{
    /// <summary>
    /// Entry point for each browser request; it returns either an Ok answer from BrowserAnfragen or
    /// an error answer whose code names the reason.
    /// </summary>
    internal async Task<JObject> BrowserBeantworten(JObject anfrage)
    {
        // Pruefen returns null when the request may proceed and an error code otherwise.
        string fehler = BrowserRechte.Pruefen(anfrage);
        if (fehler != null)
        {
            // The try/finally below starts only after this check, so a rejected request has to
            // blank its secret fields here itself.
            BrowserGeheimeFelderLeeren(anfrage);
            Protokoll.Ereignis("Browser: Anfrage abgewiesen");
            return BrowserAnfragen.Fehler(fehler);
        }

        string art = (string)anfrage["art"];
        try
        {
            // Auch die ablehnenden Zweige unten sollen nichts liegen lassen.
            switch (art)
            {
            // This first switch handles kinds that need neither the class lookup nor the lock
            // check nor the brake, so "entsperren" and "zustand" still work while the vault is
            // locked.
            case "oeffnen":
                Vordergrund();
                return BrowserAnfragen.Ok(Offen);
            case "zustand":
                return await BrowserZustand(anfrage);
            case "vorgang":
                // The browser polls here for the state of a Hello or phone unlock that
                // HelloVorgangAusfuehren or HandyVorgangAusfuehren is still running.
                return _browserVorgang.Antwort(BrowserUhr());
            case "vorgang_abbrechen":
                _browserVorgang.Abbrechen();
                return BrowserAnfragen.Ok(Offen);
            case "entsperren":
                return await BrowserEntsperren(anfrage);
            case "sperren":
                Protokoll.Ereignis("Browser: Sperren");
                Sperren();
                return BrowserAnfragen.Ok(Offen);
            }

            // Candidate kinds are sent on before the lock check and the brake, so reporting and
            // listing logins works on a locked vault.
            BrowserKlasse klasse = BrowserRechte.Klasse(art).Value;
            if (klasse == BrowserKlasse.Kandidat)
            {
                return BrowserKandidat(art, anfrage);
            }
            if (BrowserRechte.BrauchtOffenenTresor(art) && !Offen)
            {
                return BrowserAnfragen.Fehler("gesperrt");
            }

            // Only secret-revealing and copying kinds count against _browserBremse; a refusal is
            // logged with the request kind.
            if (klasse == BrowserKlasse.Geheimnis || klasse == BrowserKlasse.Kopieren)
            {
                if (!_browserBremse.GeheimnisErlaubt(BrowserUhr()))
                {
                    Protokoll.Ereignis("Browser: " + art + " → gebremst");
                    return BrowserAnfragen.Fehler("gebremst");
                }
            }

            // Kinds that change the vault or the clipboard have their own handlers; every other
            // kind is answered generically by BrowserAnfragen.Beantworten.
            switch (art)
            {
            case "kopieren":
                return BrowserKopieren(anfrage);
            case "kopieren_text":
                return BrowserKopierenText(anfrage);
            case "anlegen":
                return await BrowserAnlegen(anfrage);
            case "aendern":
                return await BrowserAendern(anfrage);
            case "loeschen":
                return await BrowserLoeschen(anfrage);
            case "kandidat_uebernehmen":
                return await BrowserKandidatUebernehmen(anfrage);
            }

            // The vault is handed over only while it is open, so a locked vault is passed as null.
            JObject antwort = BrowserAnfragen.Beantworten(anfrage, Offen ? _tresor : null);
            // The cast to bool? makes a missing or null "ok" count as a failure, so the status
            // line changes only on real success.
            if (art == "fuellen" && (bool?)antwort["ok"] == true)
            {
                Protokoll.Ereignis("Browser: Anmeldung übergeben");
                _status.Text = "Anmeldung an den Browser übergeben.";
            }
            if (art == "zeigen" && (bool?)antwort["ok"] == true)
            {
                // The entry is looked up again only to get its title for the status line; if it is
                // not found, an empty title is shown.
                Eintrag gezeigt = BrowserSchreiben.Finden(_tresor, (string)anfrage["kennung"]);
                Protokoll.Ereignis("Browser: Passwort gezeigt");
                _status.Text = "Passwort von „" + (gezeigt == null ? string.Empty : gezeigt.Titel) + "“ im Browser gezeigt.";
            }
            return antwort;
        }
        finally
        {
            // Runs on every return and on any exception, including the handlers that have already
            // taken their secret out.
            BrowserGeheimeFelderLeeren(anfrage);
        }
    }

    /// <summary>
    /// Blanks each field named in BrowserGeheimeFelder that holds a JSON string, replacing it with
    /// an empty string. Absent fields and fields of other token types stay as they are, and a null
    /// request is ignored.
    /// </summary>
    private static void BrowserGeheimeFelderLeeren(JObject anfrage)
    {
        if (anfrage == null)
        {
            return;
        }
        foreach (string feld in BrowserGeheimeFelder)
        {
            if (anfrage[feld] != null && anfrage[feld].Type == JTokenType.String)
            {
                anfrage[feld] = string.Empty;
            }
        }
    }

    /// <summary>
    /// Wraps the string in field feld as a GeschuetzterWert and then blanks that field in the
    /// request. It returns null, leaving the field untouched, when the field is missing or is not a
    /// string. The caller must dispose the result.
    /// </summary>
    private static GeschuetzterWert BrowserGeheimnisNehmen(JObject anfrage, string feld)
    {
        JToken wert = anfrage[feld];
        if (wert == null || wert.Type != JTokenType.String)
        {
            return null;
        }
        GeschuetzterWert inhalt = GeschuetzterWert.AusText((string)wert);
        anfrage[feld] = string.Empty;
        return inhalt;
    }

    /// <summary>
    /// Returns the field only if it is a JSON string; for {"titel": 5}, a null token or a missing
    /// field it returns null.
    /// </summary>
    private static string BrowserText(JObject anfrage, string feld)
    {
        JToken wert = anfrage[feld];
        return wert != null && wert.Type == JTokenType.String ? (string)wert : null;
    }

    internal Zwischenablage Ablage => _zwischenablage;

    internal int KandidatenAnzahl => _kandidaten.Anzahl;

    /// <summary>
    /// Copies either the entry's password or its user name to the clipboard, then marks the entry
    /// as used.
    /// </summary>
    private JObject BrowserKopieren(JObject anfrage)
    {
        Eintrag eintrag = BrowserSchreiben.Finden(_tresor, (string)anfrage["kennung"]);
        if (eintrag == null)
        {
            return BrowserAnfragen.Fehler("kein_eintrag");
        }
        string feld = (string)anfrage["feld"];
        // Any "feld" value other than "passwort", including a missing one, copies the user name,
        // and a null user name is treated as empty.
        using (GeschuetzterWert wert = feld == "passwort"
            ? eintrag.LiesGeschuetzt("Password")
            : GeschuetzterWert.AusText(eintrag.Benutzer ?? string.Empty))
        {
            // Both the empty and the failed-copy answers leave the using block early, and the
            // protected value is still disposed.
            if (wert.IstLeer)
            {
                return BrowserAnfragen.Fehler("leer");
            }
            if (!BrowserAblageSetzen(wert))
            {
                return BrowserAnfragen.Fehler("ablage");
            }
        }
        // Reached only after a successful copy, so usage and _nutzungOffen change only when
        // something really went to the clipboard.
        eintrag.Verwendet();
        _nutzungOffen = true;
        Protokoll.Ereignis("Browser: kopiert (" + feld + ")");
        _status.Text = (feld == "passwort" ? "Passwort" : "Benutzername") + " von „" + eintrag.Titel + "“ aus dem Browser kopiert.";
        return BrowserKopiert();
    }

    // Nutzung und Eintrag bleiben hier unberührt.
    private JObject BrowserKopierenText(JObject anfrage)
    {
        // The suggested text comes from the request field "wert", which BrowserGeheimnisNehmen
        // blanks as it reads it.
        using (GeschuetzterWert inhalt = BrowserGeheimnisNehmen(anfrage, "wert"))
        {
            // inhalt is null when "wert" is missing or is not a string; both cases are answered
            // like an empty value.
            if (inhalt == null || inhalt.IstLeer)
            {
                return BrowserAnfragen.Fehler("leer");
            }
            if (!BrowserAblageSetzen(inhalt))
            {
                return BrowserAnfragen.Fehler("ablage");
            }
        }
        Protokoll.Ereignis("Browser: Vorschlag kopiert");
        return BrowserKopiert();
    }

    /// <summary>
    /// Only ExternalException and ThreadStateException become a false result, which callers turn
    /// into the error "ablage". Any other exception travels up to BrowserBeantworten, whose finally
    /// block still runs.
    /// </summary>
    private bool BrowserAblageSetzen(GeschuetzterWert wert)
    {
        try
        {
            _zwischenablage.Kopieren(wert);
            return true;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException
            || ex is System.Threading.ThreadStateException)
        {
            Protokoll.Fehler("Zwischenablage für den Browser", ex);
            return false;
        }
    }

    /// <summary>
    /// The copy answer also carries _zwischenablage.HaltezeitSekunden under "sekunden".
    /// </summary>
    private JObject BrowserKopiert()
    {
        JObject antwort = BrowserAnfragen.Ok(Offen);
        antwort["sekunden"] = _zwischenablage.HaltezeitSekunden;
        return antwort;
    }

    private Task<JObject> BrowserAnlegen(JObject anfrage)
    {
        // The password is taken out of the request at once, so even a refusal from the frame
        // leaves no text in the request, and the frame disposes it on every path.
        GeschuetzterWert passwort = BrowserGeheimnisNehmen(anfrage, "passwort");
        string titel = BrowserText(anfrage, "titel");
        string benutzer = BrowserText(anfrage, "benutzer");
        string webseite = BrowserText(anfrage, "webseite");
        return BrowserSchreibenAusfuehren("anlegen", passwort, t =>
        {
            // This check runs only after the frame's own checks. A locked vault therefore answers
            // "gesperrt" before an empty password would answer "leer".
            if (passwort == null || passwort.IstLeer)
            {
                return BrowserAnfragen.Fehler("leer");
            }
            Eintrag neu = BrowserSchreiben.Anlegen(t, titel, benutzer, passwort, webseite);
            JObject antwort = BrowserAnfragen.Ok(true);
            // The new entry's Kennung goes back to the browser so that later requests can name the
            // entry.
            antwort["kennung"] = neu.Kennung;
            return antwort;
        });
    }

    private Task<JObject> BrowserAendern(JObject anfrage)
    {
        // The password may be null here, for example when the request has none, and it is passed
        // to BrowserSchreiben.Aendern as it is.
        GeschuetzterWert passwort = BrowserGeheimnisNehmen(anfrage, "passwort");
        string kennung = (string)anfrage["kennung"];
        string titel = BrowserText(anfrage, "titel");
        string benutzer = BrowserText(anfrage, "benutzer");
        string webseite = BrowserText(anfrage, "webseite");
        return BrowserSchreibenAusfuehren("ändern", passwort, t =>
            BrowserSchreiben.Aendern(t, kennung, titel, benutzer, passwort, webseite)
                ? BrowserAnfragen.Ok(true) : BrowserAnfragen.Fehler("kein_eintrag"));
    }

    private Task<JObject> BrowserLoeschen(JObject anfrage)
    {
        string kennung = (string)anfrage["kennung"];
        // No secret is involved, so null is passed. The label "in den Papierkorb" appears in the
        // log and the status line.
        return BrowserSchreibenAusfuehren("in den Papierkorb", null, t =>
            BrowserSchreiben.Loeschen(t, kennung) ? BrowserAnfragen.Ok(true)
                : BrowserAnfragen.Fehler("kein_eintrag"));
    }

    private Task<JObject> BrowserKandidatUebernehmen(JObject anfrage)
    {
        string id = (string)anfrage["id"];
        string benutzer = BrowserText(anfrage, "benutzer");
        string bestaetigt = BrowserText(anfrage, "bestaetigt");
        string eintrag = BrowserText(anfrage, "eintrag");
        return BrowserSchreibenAusfuehren("Anmeldung übernehmen", null, t =>
        {
            // Uebernehmen receives the vault, the user name, the current time and the browser's
            // "bestaetigt" and "eintrag" fields.
            Uebernahme uebernahme = _kandidaten.Uebernehmen(id, t, benutzer, BrowserUhr(), bestaetigt, eintrag);
            // "neu_fragen" is an error answer that also carries the kind of takeover, the title
            // and the Kennung of the entry concerned, each set to an empty string when there is no
            // entry.
            if (uebernahme.Fehler == "neu_fragen")
            {
                JObject frage = BrowserAnfragen.Fehler(uebernahme.Fehler);
                frage["neu_art"] = uebernahme.Art;
                frage["titel"] = uebernahme.Eintrag == null ? string.Empty : uebernahme.Eintrag.Titel;
                frage["eintrag"] = uebernahme.Eintrag == null ? string.Empty : uebernahme.Eintrag.Kennung;
                return frage;
            }
            if (uebernahme.Fehler != null)
            {
                return BrowserAnfragen.Fehler(uebernahme.Fehler);
            }
            JObject antwort = BrowserAnfragen.Ok(true);
            antwort["art"] = uebernahme.Art;
            antwort["titel"] = uebernahme.Eintrag == null ? string.Empty : uebernahme.Eintrag.Titel;
            // The kind "gleich" sets "ungeaendert". BrowserSchreibenAusfuehren then returns this
            // Ok answer without saving and logs "ungeändert".
            if (uebernahme.Art == "gleich")
            {
                antwort["ungeaendert"] = true;
            }
            return antwort;
        });
    }

    // Die gemeinsame Rahmung jeder Tresor-Änderung aus dem Browser: kein
    // anderes Fenster offen, nichts in Arbeit, danach speichern und die Liste
    // nachziehen. Das Geheimnis wird am Ende verworfen.
    private async Task<JObject> BrowserSchreibenAusfuehren(string was, GeschuetzterWert geheimnis,
        Func<Tresor, JObject> aendern)
    {
        try
        {
            // The vault is read once, so the change and the check after the save both refer to the
            // same instance, even if _tresor changes during the await.
            Tresor t = _tresor;
            if (t == null)
            {
                return BrowserAnfragen.Fehler("gesperrt");
            }
            if (FensterOffen)
            {
                Protokoll.Ereignis("Browser: " + was + " → fenster_offen");
                return BrowserAnfragen.Fehler("fenster_offen");
            }
            // Writing while a save, an open or a sync is running is refused, so the vault is not
            // changed during those steps.
            if (_speichert || _oeffnet || _imAbgleich)
            {
                Protokoll.Ereignis("Browser: " + was + " → beschaeftigt");
                return BrowserAnfragen.Fehler("beschaeftigt");
            }

            JObject antwort = aendern(t);
            // Failed answers and answers marked unchanged are returned without saving; the log
            // shows the "fehler" code, or "ungeändert" when there is none.
            if ((bool?)antwort["ok"] != true || (bool?)antwort["ungeaendert"] == true)
            {
                Protokoll.Ereignis("Browser: " + was + " → "
                    + ((string)antwort["fehler"] ?? "ungeändert"));
                return antwort;
            }
            bool gespeichert = await SpeichernOhneRueckfrage();
            Protokoll.Ereignis("Browser: " + was + (gespeichert ? " gespeichert" : " nicht gespeichert"));
            // After the await the form may have been disposed or another vault loaded, for example
            // after locking. The list is refilled only if the same vault is still loaded.
            if (!IsDisposed && _tresor == t)
            {
                ListeFuellen();
                if (gespeichert)
                {
                    _status.Text = "Aus dem Browser gespeichert (" + was + ").";
                }
            }
            // If the save fails, the success answer is replaced by "nicht_gespeichert", even
            // though the change has already been applied to t in memory.
            return gespeichert ? antwort : BrowserAnfragen.Fehler("nicht_gespeichert");
        }
        finally
        {
            // Runs on every path, including the early refusals before aendern is called, so a
            // secret passed in is always disposed here.
            if (geheimnis != null)
            {
                geheimnis.Dispose();
            }
        }
    }

    // Die drei rahmenlosen Teilbefehle: melden, die Liste hergeben, verwerfen.
    private JObject BrowserKandidat(string art, JObject anfrage)
    {
        // One timestamp is used for the whole request, so reporting, listing and checking age all
        // see the same moment.
        DateTime jetzt = BrowserUhr();
        if (art == "kandidat_melden")
        {
            string seite = BrowserText(anfrage, "seite");
            GeschuetzterWert passwort = BrowserGeheimnisNehmen(anfrage, "passwort");
            GeschuetzterWert alt = BrowserGeheimnisNehmen(anfrage, "alt");
            // A report needs a non-empty password and a page from which
            // SeitenAbgleich.SeitenAdresse can derive an address. Otherwise both taken secrets are
            // disposed and the answer is "unbekannt".
            if (passwort == null || passwort.IstLeer || SeitenAbgleich.SeitenAdresse(seite) == null)
            {
                if (passwort != null) passwort.Dispose();
                if (alt != null) alt.Dispose();
                return BrowserAnfragen.Fehler("unbekannt");
            }
            // An empty old password is treated as no old password at all.
            if (alt != null && alt.IstLeer)
            {
                alt.Dispose();
                alt = null;
            }
            // After Melden this method no longer disposes passwort or alt; they have been handed
            // to _kandidaten.
            string kandidat = _kandidaten.Melden(seite, BrowserText(anfrage, "benutzer"), passwort, alt, jetzt);
            _kandidatenUhr.Start();
            Protokoll.Ereignis("Browser: Anmeldung zum Speichern gemeldet");
            JObject meldung = BrowserAnfragen.Ok(Offen);
            meldung["id"] = kandidat;
            return meldung;
        }
        if (art == "kandidaten")
        {
            string seite = BrowserText(anfrage, "seite");
            JObject liste = BrowserAnfragen.Ok(Offen);
            // Candidates for the page are matched against the vault only while it is open; a null
            // Art is written as an explicit JSON null.
            liste["kandidaten"] = new JArray(_kandidaten.Fuer(seite, Offen ? _tresor : null, jetzt)
                .Select(k => new JObject
                {
                    ["id"] = k.Id,
                    ["host"] = k.Host,
                    ["benutzer"] = k.Benutzer,
                    ["art"] = k.Art == null ? (JToken)JValue.CreateNull() : k.Art,
                    ["titel"] = k.EintragTitel,
                    ["eintrag"] = k.EintragKennung,
                }));
            // "bekannt" lists the Kennungen that _kandidaten returns for the current time.
            liste["bekannt"] = new JArray(_kandidaten.Kennungen(jetzt).ToArray());
            return liste;
        }
        if (art == "kandidat_verwerfen")
        {
            _kandidaten.Verwerfen((string)anfrage["id"]);
            Protokoll.Ereignis("Browser: Anmeldung nicht gespeichert (Nicht jetzt)");
            return BrowserAnfragen.Ok(Offen);
        }
        // Reached for a candidate-class kind that is none of the three handled above.
        return BrowserAnfragen.Fehler("unbekannt");
    }

    // Der Zustand einer Seite: er wartet kurz auf die Hintergrundprobe von
    // Windows Hello.
    private async Task<JObject> BrowserZustand(JObject anfrage)
    {
        // Waits for the unlock ways first, so a still-running Hello probe can add "hello" to the
        // list.
        IReadOnlyList<string> wege = await BrowserWegeAbwarten();
        JObject antwort = BrowserAnfragen.Ok(Offen);
        antwort["wege"] = new JArray(wege.ToArray());
        antwort["feldsymbol"] = Oberflaeche.Einstellungen.FeldsymbolZeigen;
        TimeSpan verbleibend;
        // "gebremst_sekunden" is added only while the brake blocks the main password, converted
        // from the remaining TimeSpan by BrowserBremse.Sekunden.
        if (!_browserBremse.HauptpasswortErlaubt(BrowserUhr(), out verbleibend))
        {
            antwort["gebremst_sekunden"] = BrowserBremse.Sekunden(verbleibend);
        }
        {
            // Only a JSON boolean true counts; the string "true" or a missing field fetches no
            // hint.
            JToken starten = anfrage["starten"];
            if (starten != null && starten.Type == JTokenType.Boolean && (bool)starten)
            {
                string aufforderung = Schnellentsperren.HinweisAbholen(true);
                if (aufforderung != null)
                {
                    antwort["hinweis"] = aufforderung;
                }
            }
        }
        return antwort;
    }

    // Welche Wege der Browser anbietet: das Hauptpasswort immer, dazu jeder
    // Weg, der auf diesem Gerät für den Browser erlaubt und eingerichtet ist.
    internal IReadOnlyList<string> BrowserWege()
    {
        // The main password is always offered first, and NurHauptpasswort cuts the list down to it
        // alone.
        List<string> wege = new List<string> { "hauptpasswort" };
        GeraeteEinstellungen geraet = GeraeteEinstellungen.Laden();
        using (SchnellentsperrStand s = Schnellentsperren.Laden())
        {
            if (s.NurHauptpasswort)
            {
                return wege;
            }
            string warum;
            // Each way needs its device setting and the state Eingerichtet; the reason in warum is
            // not used. With Hello and Code allowed and set up, the result is
            // ["hauptpasswort","hello","code"].
            if (geraet.BrowserHello && Schnellentsperren.Zustand(EntsperrWeg.Hello, s, out warum)
                == WegZustand.Eingerichtet)
            {
                wege.Add("hello");
            }
            // The phone way additionally needs an existing account.
            if (geraet.BrowserHandy && Schnellentsperren.KontoVorhanden() &&
                Schnellentsperren.Zustand(EntsperrWeg.Handy, s, out warum) == WegZustand.Eingerichtet)
            {
                wege.Add("handy");
            }
            if (geraet.BrowserCode && Schnellentsperren.Zustand(EntsperrWeg.Code, s, out warum)
                == WegZustand.Eingerichtet)
            {
                wege.Add("code");
            }
        }
        return wege;
    }

    internal async Task<IReadOnlyList<string>> BrowserWegeAbwarten()
    {
        // Ist der Hello-Stand des Systems noch unbekannt, wird kurz auf die
        // Hintergrundprüfung gewartet - aber nur, wo Hello eingerichtet ist.
        if (!Schnellentsperren.HelloBekannt && GeraeteEinstellungen.Laden().BrowserHello)
        {
            bool helloEingerichtet;
            using (SchnellentsperrStand s = Schnellentsperren.Laden())
            {
                // helloEingerichtet is true only when Hello is set up and quick unlock is not
                // restricted to the master password.
                helloEingerichtet = s.Hello != null && !s.NurHauptpasswort;
            }
            // WhenAny ends at whichever finishes first, the availability check or
            // HelloPruefungWarten. Its result is not inspected, because BrowserWege reads the
            // state again afterwards.
            if (helloEingerichtet)
            {
                await System.Threading.Tasks.Task.WhenAny(Schnellentsperren.HelloVerfuegbarkeitAbwarten(),
                    System.Threading.Tasks.Task.Delay(HauptFenster.HelloPruefungWarten));
            }
        }
        return BrowserWege();
    }

    private async Task<JObject> BrowserEntsperren(JObject anfrage)
    {
        // The way is compared exactly; a missing or unknown value is logged and answered with
        // "unbekannt".
        string weg = (string)anfrage["weg"];
        if (weg == "hauptpasswort")
        {
            return await BrowserEntsperrenMitHauptpasswort(anfrage);
        }
        if (weg == "hello")
        {
            return await BrowserHelloStarten();
        }
        if (weg == "code")
        {
            return await BrowserEntsperrenMitCode(anfrage);
        }
        if (weg == "handy")
        {
            return await BrowserHandyStarten();
        }
        Protokoll.Ereignis("Browser: entsperren (" + weg + ") → unbekannt");
        return BrowserAnfragen.Fehler("unbekannt");
    }

    private async Task<JObject> BrowserEntsperrenMitCode(JObject anfrage)
    {
        // Das Geheimnis anfassen heißt: leeren, was von ihm noch da ist.
        string code = (string)anfrage["code"];
        // The field is blanked before the first await, so the request does not hold the code while
        // this method waits.
        anfrage["code"] = string.Empty;

        // The list of ways is fetched before the checks below, which may wait briefly for the
        // Hello probe.
        IReadOnlyList<string> wege = await BrowserWegeAbwarten();
        // beim Warten kann der Tresor offen geworden sein - dann genügt die
        // Erfolgsmeldung
        if (Offen)
        {
            return BrowserAnfragen.Ok(true);
        }
        bool nurHauptpasswort;
        // The NurHauptpasswort setting is read again after the wait, so a change made during that
        // wait is seen.
        using (SchnellentsperrStand s = Schnellentsperren.Laden())
        {
            nurHauptpasswort = s.NurHauptpasswort;
        }
        if (nurHauptpasswort)
        {
            Protokoll.Ereignis("Browser: entsperren (code) → nur_hauptpasswort");
            // A refusal caused by NurHauptpasswort is also recorded through
            // SchnellwegGebremstErfassen for the code way.
            SchnellwegGebremstErfassen(WelraNo.Abgleich.AnmeldeArt.Code);
            return BrowserAnfragen.Fehler("nur_hauptpasswort");
        }
        if (!wege.Contains("code"))
        {
            Protokoll.Ereignis("Browser: entsperren (code) → weg_nicht_erlaubt");
            return BrowserAnfragen.Fehler("weg_nicht_erlaubt");
        }

        // Each CodeErgebnis is mapped to one error code for the browser; any value not listed
        // falls to "stoerung".
        CodeErgebnis ergebnis = await EntsperrenMitCode(code);
        Protokoll.Ereignis("Browser: entsperren (code) → " + ergebnis);
        switch (ergebnis)
        {
        case CodeErgebnis.Offen:
            return BrowserAnfragen.Ok(true);
        case CodeErgebnis.Falsch:
            return BrowserAnfragen.Fehler("falsch");
        case CodeErgebnis.NurHauptpasswort:
            return BrowserAnfragen.Fehler("nur_hauptpasswort");
        case CodeErgebnis.NichtEingerichtet:
            return BrowserAnfragen.Fehler("weg_nicht_erlaubt");
        case CodeErgebnis.Veraltet:
            return BrowserAnfragen.Fehler("veraltet");
        case CodeErgebnis.Betreiber:
            return BrowserAnfragen.Fehler("betreiber");
        case CodeErgebnis.Beschaeftigt:
            return BrowserAnfragen.Fehler("beschaeftigt");
        default:
            return BrowserAnfragen.Fehler("stoerung");
        }
    }

    // Die Freigabe per Handy läuft im Hintergrund weiter; der Browser fragt den
    // Stand des Vorgangs ab.
    private async Task<JObject> BrowserHandyStarten()
    {
        IReadOnlyList<string> wege = await BrowserWegeAbwarten();
        if (Offen)
        {
            return BrowserAnfragen.Ok(true);
        }
        bool nurHauptpasswort;
        using (SchnellentsperrStand s = Schnellentsperren.Laden())
        {
            nurHauptpasswort = s.NurHauptpasswort;
        }
        if (nurHauptpasswort)
        {
            Protokoll.Ereignis("Browser: entsperren (handy) → nur_hauptpasswort");
            SchnellwegGebremstErfassen(WelraNo.Abgleich.AnmeldeArt.Handy);
            return BrowserAnfragen.Fehler("nur_hauptpasswort");
        }
        if (!wege.Contains("handy"))
        {
            Protokoll.Ereignis("Browser: entsperren (handy) → weg_nicht_erlaubt");
            return BrowserAnfragen.Fehler("weg_nicht_erlaubt");
        }

        System.Threading.CancellationToken abbruch;
        // The three flags are checked before Beginnen, so a new run is never begun while a Hello,
        // phone or open step is going on. If Beginnen refuses, the answer is also "beschaeftigt".
        if (_helloLaeuft || _handyLaeuft || _oeffnet
            || !_browserVorgang.Beginnen("handy", BrowserUhr(), null, out abbruch))
        {
            Protokoll.Ereignis("Browser: entsperren (handy) → beschaeftigt");
            return BrowserAnfragen.Fehler("beschaeftigt");
        }
        // Started without awaiting it: the answer goes back at once with Ok(false) and "vorgang",
        // and the browser then polls "vorgang" for the outcome.
        HandyVorgangAusfuehren(abbruch);

        JObject antwort = BrowserAnfragen.Ok(false);
        antwort["vorgang"] = "handy";
        return antwort;
    }

    // Der Hintergrundlauf zum Vorgang: Aufforderung und Ergebnis wandern an den
    // Browser.
    private async void HandyVorgangAusfuehren(System.Threading.CancellationToken abbruch)
    {
        // As an async void method it catches every exception itself, so a failure only becomes
        // HandyErgebnis.Fehler and reaches the browser as "stoerung".
        HandyErgebnis ergebnis;
        try
        {
            ergebnis = await EntsperrenMitHandy(abbruch, aufnahme =>
            {
                // The code and the push flag are written to the running operation only while it is
                // not cancelled.
                if (!abbruch.IsCancellationRequested)
                {
                    _browserVorgang.CodeSetzen(aufnahme.Code, aufnahme.Push);
                }
            });
        }
        catch (Exception ex)
        {
            Protokoll.Fehler("Freigabe per Handy aus dem Browser", ex);
            ergebnis = HandyErgebnis.Fehler;
        }
        Protokoll.Ereignis("Browser: entsperren (handy) → " + ergebnis);
        // After a cancellation, for example through "vorgang_abbrechen", the state of the
        // operation is left as it is and not overwritten.
        if (abbruch.IsCancellationRequested)
        {
            return;
        }
        // Ist der Tresor trotz Abbruch offen, zählt das Ergebnis als Erfolg.
        if (ergebnis == HandyErgebnis.Offen || ergebnis == HandyErgebnis.Abgebrochen && Offen)
        {
            ergebnis = HandyErgebnis.Offen;
        }
        // Each result becomes a final VorgangStand and a code for the browser; NichtGekoppelt and
        // KeinKonto both report "nicht_gekoppelt".
        switch (ergebnis)
        {
        case HandyErgebnis.Offen:
            _browserVorgang.Beenden(VorgangStand.Fertig, null);
            break;
        case HandyErgebnis.Abgebrochen:
            _browserVorgang.Beenden(VorgangStand.Abgelehnt, "abgebrochen");
            break;
        case HandyErgebnis.Abgelaufen:
            _browserVorgang.Beenden(VorgangStand.Abgelaufen, "abgelaufen");
            break;
        case HandyErgebnis.Abgelehnt:
            _browserVorgang.Beenden(VorgangStand.Abgelehnt, "abgelehnt");
            break;
        case HandyErgebnis.Ungueltig:
            _browserVorgang.Beenden(VorgangStand.Fehler, "ungueltig");
            break;
        case HandyErgebnis.AnderesPasswort:
            _browserVorgang.Beenden(VorgangStand.Fehler, "anderes_passwort");
            break;
        case HandyErgebnis.NurHauptpasswort:
            _browserVorgang.Beenden(VorgangStand.Fehler, "nur_hauptpasswort");
            break;
        case HandyErgebnis.NichtGekoppelt:
        case HandyErgebnis.KeinKonto:
            _browserVorgang.Beenden(VorgangStand.Fehler, "nicht_gekoppelt");
            break;
        case HandyErgebnis.Offline:
            _browserVorgang.Beenden(VorgangStand.Fehler, "offline");
            break;
        case HandyErgebnis.Gebremst:
            _browserVorgang.Beenden(VorgangStand.Fehler, "gebremst");
            break;
        case HandyErgebnis.NichtAngemeldet:
            _browserVorgang.Beenden(VorgangStand.Fehler, "nicht_angemeldet");
            break;
        case HandyErgebnis.Betreiber:
            _browserVorgang.Beenden(VorgangStand.Fehler, "betreiber");
            break;
        case HandyErgebnis.Beschaeftigt:
            _browserVorgang.Beenden(VorgangStand.Fehler, "beschaeftigt");
            break;
        default:
            _browserVorgang.Beenden(VorgangStand.Fehler, "stoerung");
            break;
        }
    }

    // Der Hello-Weg startet seine Nutzerprüfung nur; der Browser fragt danach
    // den Stand des Vorgangs ab (siehe BrowserVorgang).
    private async Task<JObject> BrowserHelloStarten()
    {
        // Same checks as the phone way: an already open vault counts as success, then
        // NurHauptpasswort, then whether "hello" is currently offered.
        IReadOnlyList<string> wege = await BrowserWegeAbwarten();
        if (Offen)
        {
            return BrowserAnfragen.Ok(true);
        }
        bool nurHauptpasswort;
        using (SchnellentsperrStand s = Schnellentsperren.Laden())
        {
            nurHauptpasswort = s.NurHauptpasswort;
        }
        if (nurHauptpasswort)
        {
            Protokoll.Ereignis("Browser: entsperren (hello) → nur_hauptpasswort");
            SchnellwegGebremstErfassen(WelraNo.Abgleich.AnmeldeArt.Hello);
            return BrowserAnfragen.Fehler("nur_hauptpasswort");
        }
        if (!wege.Contains("hello"))
        {
            Protokoll.Ereignis("Browser: entsperren (hello) → weg_nicht_erlaubt");
            return BrowserAnfragen.Fehler("weg_nicht_erlaubt");
        }

        // Nur ein Entsperrvorgang gleichzeitig.
        System.Threading.CancellationToken abbruch;
        if (_helloLaeuft || _handyLaeuft || _oeffnet
            || !_browserVorgang.Beginnen("hello", BrowserUhr(), null, out abbruch))
        {
            Protokoll.Ereignis("Browser: entsperren (hello) → beschaeftigt");
            return BrowserAnfragen.Fehler("beschaeftigt");
        }
        // Runs in the background like the phone way; the answer reports only that the "hello"
        // operation has started.
        HelloVorgangAusfuehren(abbruch);

        JObject antwort = BrowserAnfragen.Ok(false);
        antwort["vorgang"] = "hello";
        return antwort;
    }

    // Der Nutzer bestätigt nach der Antwort - der Lauf bleibt hinter ihr zurück
    // und legt sein Ergebnis im Vorgang ab (siehe BrowserVorgang).
    private async void HelloVorgangAusfuehren(System.Threading.CancellationToken abbruch)
    {
        HelloErgebnis ergebnis;
        try
        {
            // The window handle is passed only when the form is visible and has a handle;
            // otherwise IntPtr.Zero is passed.
            ergebnis = await EntsperrenMitHello(Visible && IsHandleCreated ? Handle : IntPtr.Zero, abbruch);
        }
        catch (Exception ex)
        {
            Protokoll.Fehler("Windows Hello aus dem Browser", ex);
            ergebnis = HelloErgebnis.Fehler;
        }
        Protokoll.Ereignis("Browser: entsperren (hello) → " + ergebnis);
        // A cancelled run leaves the operation's state as it is.
        if (abbruch.IsCancellationRequested)
        {
            return;
        }
        // Unlike the phone way, Abgebrochen is not turned into success when the vault is open;
        // NichtEingerichtet and Ungueltig both report "ungueltig".
        switch (ergebnis)
        {
        case HelloErgebnis.Offen:
            _browserVorgang.Beenden(VorgangStand.Fertig, null);
            break;
        case HelloErgebnis.Abgebrochen:
            _browserVorgang.Beenden(VorgangStand.Abgelehnt, "abgebrochen");
            break;
        case HelloErgebnis.NurHauptpasswort:
            _browserVorgang.Beenden(VorgangStand.Fehler, "nur_hauptpasswort");
            break;
        case HelloErgebnis.Falsch:
            _browserVorgang.Beenden(VorgangStand.Fehler, "falsch");
            break;
        case HelloErgebnis.NichtEingerichtet:
        case HelloErgebnis.Ungueltig:
            _browserVorgang.Beenden(VorgangStand.Fehler, "ungueltig");
            break;
        case HelloErgebnis.Veraltet:
            _browserVorgang.Beenden(VorgangStand.Fehler, "veraltet");
            break;
        case HelloErgebnis.Betreiber:
            _browserVorgang.Beenden(VorgangStand.Fehler, "betreiber");
            break;
        case HelloErgebnis.Beschaeftigt:
            _browserVorgang.Beenden(VorgangStand.Fehler, "beschaeftigt");
            break;
        default:
            _browserVorgang.Beenden(VorgangStand.Fehler, "stoerung");
            break;
        }
    }
}
