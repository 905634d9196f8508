/*
 * Opens, syncs and locks the vault shown in the main window. An unlock runs the file decryption on
 * a worker task while an operator-lock check runs at the same time; a successful result goes to
 * Geoeffnet, which takes ownership of the vault and key, switches the view, starts the lock and
 * sync timers and triggers a first sync. Abgleichen hands _abgleich.Ausfuehren a set of callbacks
 * and then acts on the result, passing password conflicts to NeuesHauptpasswortUebernehmen or
 * BisherigenStandUebernehmen. The parts share _tresor, _schluessel and _bisherigerSchluessel plus
 * the flags _oeffnet, _sperreWaehrendOeffnen, _speichert, _imAbgleich and _abgleichLaeuft. Sperren
 * undoes all of this, and clear key bytes are wiped with Array.Clear in finally blocks.
 */
using WelraNo.Abgleich;
using WelraNo.Kdbx;
using WelraNo.Tresore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Sicherheit;
using Button = System.Windows.Forms.Button;
using TextBox = System.Windows.Forms.TextBox;

namespace WelraNo.App
{
  internal sealed partial class HauptFenster
  {
    /// <summary>
    /// Records one failed history entry with the reason "gebremst" the first time it is called;
    /// while _schnellGebremstErfasst stays set, later calls return at once and add nothing.
    /// </summary>
    private void SchnellwegGebremstErfassen(AnmeldeArt art)
    {
      if (_schnellGebremstErfasst) return;
      _schnellGebremstErfasst = true;

      VerlaufEintragen(art, erfolg: false, grund: "gebremst");
    }

    /// <summary>
    /// Passes the current vault path along with every history entry, so the entry belongs to the
    /// vault this window has open.
    /// </summary>
    private void VerlaufEintragen(AnmeldeArt art, bool erfolg, string grund = null)
    {
      AnmeldeverlaufSpeicher.Erfassen(art, erfolg, grund, _pfad);
    }

    /// <summary>
    /// Öffnet den Tresor mit einem fertigen Schlüssel (Hauptpasswort oder Notfallblatt) und führt alles
    /// Gemeinsame aus: Oberfläche füllen, Anmeldung vorbereiten, Sperre in den Weg legen. Scheitert das Öffnen,
    /// steht der Anlass in der Sperrmeldung.
    /// </summary>
    /// <returns>Ob der Vorgang durchgegangen ist. Eine Sperre durch den Betreiber zählt nicht als Erfolg
    /// sondern als eigener Ausgang.</returns>
    private async Task<EntsperrErgebnis> EntsperrenMitSchluesselOhneVerlauf(byte[] schluessel, EntsperrWeg weg)
    {
      if (schluessel == null) throw new ArgumentNullException(nameof(schluessel));
      // A second unlock is refused while a vault is open, an open is in progress, or the window is
      // gone. The key array is still wiped here because the caller handed it over, and the result
      // shows the current state: Offen if the Offen property is true, otherwise Gesperrt.
      if (_tresor != null || _oeffnet || IsDisposed || _aufgeraeumt)
      {
        Array.Clear(schluessel, 0, schluessel.Length);
        return Offen ? EntsperrErgebnis.Offen : EntsperrErgebnis.Gesperrt;
      }

      // _oeffnet lets Sperren notice a lock that happens during the await below. The lock flag is
      // reset so that a lock from an earlier attempt does not cancel this one.
      _oeffnet = true;
      _sperreWaehrendOeffnen = false;
      // Blocks a second attempt while the open is awaited; the finally turns both controls back
      // on.
      _entsperren.Enabled = _passwortFeld.Enabled = false;
      _sperrMeldung.Text = string.Empty;
      Cursor = Cursors.WaitCursor;

      // Starts the operator-lock check before decryption so both run at the same time. Its result
      // is awaited only after the file has opened and the local lock flag has been checked.
      Task<bool> sperre = SperreVorDemEntsperren();
      bool gesperrt = false;
      Tresor t = null;
      try
      {
        // Decryption runs on the thread pool with the caller's key array. The finally clears that
        // array only after this await has finished.
        t = await Task.Run(() => TresorDatei.Oeffnen(_pfad, schluessel));
        // The window may have closed during the await; t is still set, so the finally disposes the
        // vault that was just opened.
        if (IsDisposed || _aufgeraeumt) return EntsperrErgebnis.Fehler;
        // Sperren ran during decryption and set the flag. This attempt is dropped, and the finally
        // disposes t because it was never handed over.
        if (_sperreWaehrendOeffnen)
        {
          _sperrMeldung.Text = "Der Bildschirm wurde beim Entsperren gesperrt. Gib dein Hauptpasswort noch einmal ein.";
          Protokoll.Ereignis("Entsperren wegen Sperre verworfen");
          return EntsperrErgebnis.Gesperrt;
        }
        // gesperrt only marks the outcome; ZugangGesperrt runs from the finally after the controls
        // and flags have been reset.
        if (await sperre)
        {
          gesperrt = true;
          return EntsperrErgebnis.Betreiber;
        }
        // Awaiting sperre yields again, so closing and locking are checked a second time before
        // the vault is handed over.
        if (IsDisposed || _aufgeraeumt) return EntsperrErgebnis.Fehler;
        if (_sperreWaehrendOeffnen) return EntsperrErgebnis.Gesperrt;

        // The protected key is built from schluessel here, before the finally clears the array.
        // Setting t to null keeps the finally from disposing the vault that _tresor now holds.
        Geoeffnet(t, GeschuetzterWert.AusBytes(schluessel));
        t = null;
        Protokoll.Ereignis("Tresor entsperrt");
        return EntsperrErgebnis.Offen;
      }
      catch (KdbxFehler f)
      {
        // The message from the KdbxFehler is shown as it stands; only its Art decides the result.
        _sperrMeldung.Text = f.Message;
        Protokoll.Ereignis("Entsperren abgelehnt: " + f.Art);
        // A wrong key is Falsch, a damaged file (block MAC) an integrity problem; every other
        // KdbxFehler is reported as deleted.
        return f.Art == KdbxFehlerArt.FalschesHauptpasswort ? EntsperrErgebnis.Falsch
          : f.Art == KdbxFehlerArt.Beschaedigt ? EntsperrErgebnis.Integritaet : EntsperrErgebnis.Geloescht;
      }
      catch (Exception f) when (f is IOException || f is UnauthorizedAccessException)
      {
        // The path is shortened to the label width minus 8 pixels; the tooltip set next shows it
        // in full.
        _sperrMeldung.Text = "Die Tresordatei lässt sich nicht lesen. Liegt sie noch unter\n"
                             + KurzPfadLabel.Kuerzen(_pfad, _sperrMeldung.Font, _sperrMeldung.MaximumSize.Width - 8) + "?";
        _hinweise.SetToolTip(_sperrMeldung, "Warum das Entsperren nicht geklappt hat. Die Tresordatei:\n" + _pfad);
        Protokoll.Fehler("Entsperren", f);
        return EntsperrErgebnis.Fehler;
      }
      catch (Exception f)
      {
        _sperrMeldung.Text = "Das Öffnen hat nicht geklappt. Einzelheiten stehen im Protokoll.";
        Protokoll.Fehler("Entsperren unerwartet", f);
        return EntsperrErgebnis.Fehler;
      }
      finally
      {
        // Runs on every exit, including the early returns for closing, lock and operator lock, so
        // the clear key never outlives this call.
        Array.Clear(schluessel, 0, schluessel.Length);
        t?.Dispose();
        _oeffnet = false;
        if (!IsDisposed)
        {
          _entsperren.Enabled = _passwortFeld.Enabled = true;
          Cursor = Cursors.Default;
          // Focus goes back to the password field only when no vault was opened, that is after a
          // failure or a lock.
          if (_tresor == null) _passwortFeld.Focus();
          CodeUndHandyAnpassen();
        }

        // ZugangGesperrt is posted with BeginInvoke so it runs after this method has returned.
        // Without a window handle there is nothing to post to, so it is called directly.
        if (gesperrt && !IsDisposed && !_aufgeraeumt)
        {
          if (IsHandleCreated) BeginInvoke(new Action(ZugangGesperrtWennNochDa));
          else ZugangGesperrt();
        }
      }
    }

    /// <summary>
    /// Runs from the posted message, so it checks again: the window may have been closed or cleaned
    /// up before the message was handled.
    /// </summary>
    private void ZugangGesperrtWennNochDa()
    {
      if (!IsDisposed && !_aufgeraeumt) ZugangGesperrt();
    }

    /// <summary>
    /// Takes ownership of tresor and schluessel; from here Sperren is responsible for disposing
    /// both.
    /// </summary>
    private void Geoeffnet(Tresor tresor, GeschuetzterWert schluessel)
    {
      HandyFreigabeAbbrechen();
      _tresor = tresor;
      _schluessel = schluessel;
      _sperrMeldung.Text = string.Empty;

      _sperrAnsicht.Visible = false;
      _tresorAnsicht.Visible = true;

      Einstellungen einstellungen = Oberflaeche.Einstellungen;
      // On the first open of a vault that already has entries, both first-time flags are set
      // together and the settings are saved at once.
      if (!einstellungen.ErsterEintragGefeiert && _tresor.Eintraege().Any())
      {
        einstellungen.ErsterEintragGefeiert = true;
        einstellungen.ErsterImportGefeiert = true;
        Oberflaeche.EinstellungenSpeichern();
      }

      ListeFuellen();
      MenueAnpassen();
      _sperre.Starten();
      _suche.Focus();

      // Clears a pause left by a refused password prompt, then starts the periodic sync timer and
      // one immediate automatic sync.
      _abgleichAngehalten = false;
      _abgleichUhr.Start();
      AbgleichAnstossen(false);
      BerichtErinnern();
      ZustandMelden();
    }

    /// <summary>
    /// Die drei Wege des Geräteabgleichs im Ablauf: hinaufladen, was hier fehlt (Nutzung, nächster PC,
    /// Geräteeintrag), die Server-Datei holen, was vom anderen Gerät kam, zusammenführen statt überschreiben.
    /// Solange dieses Gerät einen Hauptpasswort-Wechsel schuldet, wird erst er getan.
    /// </summary>
    internal async Task Abgleichen(bool vomNutzer = false)
    {
      // The vault is captured here. Later NochOffen(t) checks compare it with _tresor, so a vault
      // locked and reopened during an await no longer counts.
      Tresor t = _tresor;
      if (t == null || !Offen || _schluessel == null || IsDisposed || _aufgeraeumt) return;

      // A sync started by the user lifts the pause; an automatic one returns while the pause is
      // set.
      if (vomNutzer) _abgleichAngehalten = false;
      else if (_abgleichAngehalten) return;

      // Overlapping calls do not run twice. They set _abgleichNachholen, and the running call
      // schedules one catch-up sync in its last finally.
      if (_abgleichLaeuft)
      {
        _abgleichNachholen = true;
        return;
      }

      if (_speichert || FensterOffen)
      {
        // Ein eingebettetes Nebenfenster (Inhalt bearbeiten, Abrufen) trennt die Datei vorerst
        // nicht; warten, statt den Abgleich lautlos zu verwerfen
        AbgleichSpaeter();
        return;
      }

      // _abgleichNachholen is cleared here, so only requests that arrive during this run lead to a
      // catch-up.
      _abgleichLaeuft = true;
      _abgleichNachholen = false;
      // The old status is saved so RueckStatus can restore it if a user-started run is aborted or
      // deferred.
      string vorherText = _abgleichStatus.Text;
      bool vorherSichtbar = _abgleichStatus.Visible;
      if (vomNutzer)
      {
        _abgleichStatus.Text = "Gleicht ab …";
        _abgleichStatus.Visible = true;
      }

      AbgleichErgebnis ergebnis = null;
      try
      {
        // The callbacks are read only when called. Once the vault is locked or replaced,
        // Schluessel and BisherigerSchluessel return null, and the old key is offered only while
        // it is set and not cleared.
        ergebnis = await _abgleich.Ausfuehren(new AbgleichAnbindung
        {
          Pfad = _pfad,
          Offen = t,
          Schluessel = () => NochOffen(t) && _schluessel != null ? _schluessel.KlarBytes() : null,
          LokalSpeichern = () => ZusammengefuehrtSpeichern(t),
          NochOffen = () => NochOffen(t),
          Speichert = () => _speichert,
          FensterOffen = () => FensterOffen,
          BisherigerSchluessel =
            () => NochOffen(t) && _bisherigerSchluessel != null && !_bisherigerSchluessel.IstGeleert
              ? _bisherigerSchluessel.KlarBytes()
              : null,
          Verlauf = AnmeldeverlaufSpeicher.Ablage
        });
      }
      catch (Exception f)
      {
        // An exception becomes a Fehler result, so the display code below still runs and shows a
        // status.
        Protokoll.Fehler("Abgleich", f);
        ergebnis = new AbgleichErgebnis { Zustand = AbgleichZustand.Fehler, Text = "Unerwarteter Fehler. Einzelheiten stehen im Protokoll." };
      }
      finally
      {
        // Reset before the result is shown, so a sync started from the dialogs below is not turned
        // into a catch-up request.
        _abgleichLaeuft = false;
      }

      try
      {
        // If the vault was locked or replaced during the sync, or the run was aborted, nothing is
        // shown; only a user-started run restores its old status.
        if (!NochOffen(t) || ergebnis.Zustand == AbgleichZustand.Abgebrochen)
        {
          RueckStatus(vorherText, vorherSichtbar, vomNutzer);
          return;
        }

        if (ergebnis.Zustand == AbgleichZustand.Verschoben)
        {
          RueckStatus(vorherText, vorherSichtbar, vomNutzer);
          AbgleichSpaeter();
          return;
        }

        // The status line is hidden when the result is Aktuell and shown with the result text in
        // every other case.
        _abgleichStatus.Visible = ergebnis.Zustand != AbgleichZustand.Aktuell;
        _abgleichStatus.Text = Abgleich.StatusText(ergebnis);

        // An operator lock found during sync locks the vault and may close the window, so nothing
        // after this point runs.
        if (ergebnis.Zustand == AbgleichZustand.Gesperrt)
        {
          ZugangGesperrt();
          return;
        }

        // Stand vom anderen Gerät, das bisherige Notfallblatt passt nicht mehr
        if (ergebnis.WoerterNeu)
          _status.Text =
            "Vom anderen PC kamen neue Notfallwörter. Ab jetzt gilt das Notfallblatt vom anderen PC, "
            + "das bisherige Blatt dieses PCs öffnet den Tresor nicht mehr.";
        else if (ergebnis.NotfalldateiFehlt)
          _status.Text =
            "Vom anderen PC kamen neue Notfallwörter, die Notfalldatei ließ sich aber nicht schreiben. "
            + "Datei → Notfallblatt drucken legt sie an.";

        // The remembered old key is kept only while the account still records an own password
        // change that has not been uploaded.
        if (_bisherigerSchluessel != null && !EigenerWechselOffen()) BisherigenSchluesselVerwerfen();

        // EigenerWechsel picks the dialog: with an own change pending, the server copy needs the
        // old password; otherwise the other device's new password is needed. Both methods wipe the
        // Daten of the ServerDatei they receive.
        if (ergebnis.Zustand == AbgleichZustand.NeuesHauptpasswort)
        {
          ServerDatei angenommen = ergebnis.Fremd;
          ergebnis.Fremd = null; // der finally soll die weitergereichten Daten nicht löschen
          if (ergebnis.EigenerWechsel)
            await BisherigenStandUebernehmen(t, angenommen); // der Stand ist noch mit dem alten verschlüsselt
          else
            await NeuesHauptpasswortUebernehmen(t, angenommen);
        }
      }
      catch (Exception f)
      {
        Protokoll.Fehler("Abgleich anzeigen", f);
      }
      finally
      {
        // Wipes downloaded data that was not handed on; after the hand-over above, Fremd is null
        // and this does nothing.
        if (ergebnis?.Fremd != null && ergebnis.Fremd.Daten != null)
          Array.Clear(ergebnis.Fremd.Daten, 0, ergebnis.Fremd.Daten.Length);
        // A catch-up request from an overlapping call becomes one delayed sync rather than a
        // direct recursive call.
        if (_abgleichNachholen && !IsDisposed && !_aufgeraeumt && _tresor != null)
        {
          _abgleichNachholen = false;
          AbgleichSpaeter();
        }
      }
    }

    /// <summary>
    /// Only a user-started run changed the status line, so only such a run restores it.
    /// </summary>
    private void RueckStatus(string text, bool sichtbar, bool vomNutzer)
    {
      if (!vomNutzer || IsDisposed) return;
      _abgleichStatus.Text = text;
      _abgleichStatus.Visible = sichtbar;
    }

    /// <summary>Der Betreiber hat den Zugang gesperrt. Der Tresor zu, das Fenster weg.</summary>
    internal void ZugangGesperrt()
    {
      // The vault is locked first. If GesperrtZeigen returns true the method stops; otherwise
      // _wirklichBeenden is set and the window closes.
      Protokoll.Ereignis("Zugang vom Betreiber gesperrt: Tresor gesperrt");
      Sperren();
      if (GesperrtZeigen(this, _pfad)) return;
      if (IsDisposed) return;
      _wirklichBeenden = true;
      Close();
    }

    /// <summary>
    /// An async void wrapper for callers that cannot await. It catches everything because an
    /// exception escaping an async void method would be raised on the synchronization context.
    /// </summary>
    private async void AbgleichAnstossen(bool vomNutzer)
    {
      try
      {
        await Abgleichen(vomNutzer);
      }
      catch (Exception f)
      {
        Protokoll.Fehler("Abgleich", f);
      }
    }

    /// <summary>
    /// Stopping before starting restarts the delay, so several calls in a row end in one delayed
    /// tick rather than several.
    /// </summary>
    private void AbgleichSpaeter()
    {
      if (IsDisposed || _aufgeraeumt) return;
      _abgleichVerzoegerung.Stop();
      _abgleichVerzoegerung.Start();
    }

    /// <summary>
    /// The reference comparison with _tresor makes a vault locked and then reopened during an await
    /// count as no longer open.
    /// </summary>
    private bool NochOffen(Tresor t) => t != null && !IsDisposed && !_aufgeraeumt && _tresor == t && Offen;

    /// <summary>
    /// Ob ein Fenster (eigenes oder ein fremdes modales Bestätigungs-/Anzeigefenster) offen ist.
    /// </summary>
    internal bool FensterOffen
    {
      get
      {
        // Counts visible windows owned by this one, and any other visible modal window of the
        // application.
        if (OwnedForms.Any(f => f.Visible)) return true;
        return System.Windows.Forms.Application.OpenForms.Cast<Form>().Any(f => f != this && f.Visible && f.Modal);
      }
    }

    /// <summary>
    /// Refreshes the list before saving. _imAbgleich keeps AenderungMerken from counting this save
    /// as a local edit, and the finally resets the flag even when the save throws.
    /// </summary>
    private async Task<bool> ZusammengefuehrtSpeichern(Tresor t)
    {
      if (!NochOffen(t)) return false;
      ListeFuellen();
      // Das Speichern des Abgleichs zählt nicht als eigene Änderung
      _imAbgleich = true;
      try { return await SpeichernOhneRueckfrage(); }
      finally { _imAbgleich = false; }
    }

    /// <summary>
    /// True only when the stored account has a token and its vault path matches _pfad, ignoring
    /// case. A read failure is logged and counts as no account.
    /// </summary>
    private bool KontoFuerDiesenTresor()
    {
      try
      {
        KontoDaten k = KontoSpeicher.Laden();
        return k != null && !string.IsNullOrEmpty(k.Token) &&
               string.Equals(k.TresorPfad, _pfad, StringComparison.OrdinalIgnoreCase);
      }
      catch (Exception f)
      {
        Protokoll.Fehler("Konto lesen", f);
        return false;
      }
    }

    /// <summary>
    /// Die Gegenrichtung: ein anderes Gerät hat sein Hauptpasswort geändert. Der Stand vom Server wird
    /// zusammengeführt, der Tresor bekommt das neue Hauptpasswort, die eigenen Inhaltsänderungen
    /// bleiben. Kommen auch neue Notfallwörter vom anderen Gerät, gilt ab jetzt dessen Blatt.
    /// </summary>
    internal async Task NeuesHauptpasswortUebernehmen(Tresor t, ServerDatei fern)
    {
      // These are declared outside the try so the finally can dispose the dialog answer on every
      // exit.
      int version;
      string neuesSalz = null;
      bool notfallPasste = false;
      bool fernFehltEtwas;
      NeuesHauptpasswortDialog.Antwort antwort = null;
      try
      {
        if (fern == null || fern.Daten == null || !NochOffen(t)) return;
        // Merging while another window or a save is active would change the vault behind it, so
        // the work is postponed.
        if (FensterOffen || _speichert)
        {
          AbgleichSpaeter(); // erst, wenn die Nebenfenster zu sind
          return;
        }

        // The dialog is modal, so the vault may have been locked while it was open; this is
        // checked right after.
        antwort = NeuesHauptpasswortFragen(this, fern);
        if (!NochOffen(t)) return;
        // A cancelled prompt pauses automatic syncs until a user-started sync clears
        // _abgleichAngehalten.
        if (antwort == null)
        {
          _abgleichAngehalten = true;
          _abgleichStatus.Text = "Abgleich angehalten: Auf einem anderen Gerät wurde das Hauptpasswort geändert. "
                                 + "F5 fragt erneut nach dem neuen.";
          return;
        }
        // A save may have started while the dialog was open.
        if (_speichert)
        {
          AbgleichSpaeter();
          return;
        }

        // Vor dem Zusammenführen prüfen, ob die Notfalldatei zum bisherigen Stand passt
        notfallPasste = TresorPruefung.Notfalldatei(_pfad, t, _schluessel) == TresorPruefung.Notfallstand.Passt;

        bool woerterNeu;
        // Compares recovery keys before and after the merge. For example, no key before and one
        // after gives true; the same key before and after gives false; no key after gives false.
        using (GeschuetzterWert bisher = t.Wiederherstellungsschluessel)
        {
          Zusammenfuehrung.Zusammenfuehren(t, antwort.Tresor);
          using (GeschuetzterWert jetzt = t.Wiederherstellungsschluessel)
            woerterNeu = !ReferenceEquals(jetzt, null) && (ReferenceEquals(bisher, null) || !bisher.GleichWie(jetzt));
        }
        // The reverse merge, into the server copy, shows whether the server copy is missing local
        // changes; if so, LokalGeaendert is set further down so they get uploaded.
        fernFehltEtwas = Zusammenfuehrung.Zusammenfuehren(antwort.Tresor, t).Geaendert;
        ListeFuellen();

        // Clearing antwort.Passwort keeps the finally from disposing the value passed to
        // HauptpasswortSetzen.
        GeschuetzterWert neu = antwort.Passwort;
        antwort.Passwort = null;
        if (!await HauptpasswortSetzen(neu, null)) return;
        if (!NochOffen(t)) return;

        version = fern.Version;

        // Mit dem neuen Hauptpasswort gilt am Server ein neues Salz
        KontoDaten konto = KontoSpeicher.Laden();
        // Asks the server for the salt that belongs to the new password; on failure the stored
        // salt stays, as the catch notes.
        if (konto != null && !string.IsNullOrEmpty(konto.Server) && !string.IsNullOrEmpty(konto.Email))
        {
          try
          {
            using (ServerVerbindung v = Verbindung(konto.Server))
            {
              VorabAntwort vor = await v.Vorab(konto.Email);
              neuesSalz = Convert.ToBase64String(vor.Salz);
            }
          }
          catch (Exception)
          {
            // Ohne Antwort vom Server bleibt das bisher gemerkte Salz
          }
        }

        if (!NochOffen(t)) return;
        // The account is changed only if it belongs to this vault. A pending own password change
        // is dropped, because the other device's password now applies.
        KontoSpeicher.Aktualisieren(k =>
        {
          if (!string.Equals(k.TresorPfad, _pfad, StringComparison.OrdinalIgnoreCase)) return false;
          k.Version = version;
          if (!string.IsNullOrEmpty(k.AusstehendNeu))
          {
            k.AusstehendBisher = k.AusstehendSalz = k.AusstehendNeu = null;
            k.AusstehendNurMitEingabe = false;
            Protokoll.Ereignis("Eigener ausstehender Hauptpasswort-Wechsel verworfen: das andere Gerät hat ihn überholt");
          }
          if (neuesSalz != null) k.Salz = neuesSalz;
          if (fernFehltEtwas) k.LokalGeaendert = true;
          return true;
        });
        _abgleichStatus.Text = "Das neue Hauptpasswort vom anderen Gerät gilt jetzt auch hier.";
        // Three cases: new words came from the other device; the old recovery file matched the
        // state before the merge; or neither, and the file needs reprinting.
        _status.Text = woerterNeu
          ? "Neues Hauptpasswort gilt. Das Notfallblatt kommt jetzt vom anderen Gerät."
          : notfallPasste
            ? "Neues Hauptpasswort gilt. Dein Notfallblatt bleibt gültig."
            : "Neues Hauptpasswort gilt. Die Notfalldatei passt jetzt zu den Wörtern im Tresor: "
              + "drucke das Notfallblatt neu (Datei → Notfallblatt drucken).";
        Protokoll.Ereignis("Neues Hauptpasswort vom anderen Gerät übernommen");

        // The question is modal, so the vault is checked again before printing.
        if (woerterNeu && Rueckfrage(this, "Mit dem Stand vom anderen Gerät gelten auch dessen 24 Wörter. "
                                           + "Dein bisheriges Notfallblatt öffnet diesen Tresor nicht mehr."
                                           + Environment.NewLine + Environment.NewLine
                                           + "Jetzt das gültige Notfallblatt drucken?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes && NochOffen(t))
          NotfallblattDrucken();

        // Schedules a follow-up sync so the merged state and account changes get uploaded.
        AbgleichSpaeter();
      }
      finally
      {
        // Wipes the downloaded data and disposes the remote vault and any password still held by
        // the answer, on every exit.
        if (fern != null && fern.Daten != null) Array.Clear(fern.Daten, 0, fern.Daten.Length);
        if (antwort != null)
        {
          antwort.Tresor?.Dispose();
          antwort.Passwort?.Dispose();
        }
      }
    }

    /// <summary>
    /// Der Stand auf dem Server ist noch mit dem bisherigen Hauptpasswort verschlüsselt.
    /// Das bisherige Hauptpasswort wird erfragt und der Stand zusammengeführt.
    /// </summary>
    internal async Task BisherigenStandUebernehmen(Tresor t, ServerDatei fern)
    {
      NeuesHauptpasswortDialog.Antwort antwort = null;
      try
      {
        if (fern == null || fern.Daten == null || !NochOffen(t)) return;
        // Merging while another window is open would change the vault unasked, so the work is
        // postponed.
        if (FensterOffen || _speichert)
        {
          AbgleichSpaeter(); // zusammenführen, solange ein fremdes Fenster offen ist, wäre ungefragt
          return;
        }

        antwort = BisherigesHauptpasswortFragen(this, fern);
        if (!NochOffen(t)) return;
        if (antwort == null)
        {
          _abgleichAngehalten = true;
          _abgleichStatus.Text = "Abgleich angehalten: Der Stand auf dem Server ist noch mit deinem bisherigen "
                                 + "Hauptpasswort verschlüsselt. F5 fragt erneut danach.";
          return;
        }
        if (_speichert)
        {
          AbgleichSpaeter();
          return;
        }

        // The key is built from the old password entered in the dialog. It is stored only if no
        // old key is remembered yet, and the clear bytes are wiped either way.
        byte[] bisherigerKlar =
          WelraNo.Sicherheit.ZusammengesetzterSchluessel.AusHauptpasswort(antwort.Passwort);
        try
        {
          if (_bisherigerSchluessel == null)
            _bisherigerSchluessel = GeschuetzterWert.AusBytes(bisherigerKlar);
        }
        finally
        {
          Array.Clear(bisherigerKlar, 0, bisherigerKlar.Length);
        }

        bool woerterNeu;
        ZusammenfuehrungsErgebnis fehltGeaendert;
        using (GeschuetzterWert bisher = t.Wiederherstellungsschluessel)
        {
          // The same recovery-key comparison as for a new password; the merge result also tells
          // whether the local vault changed.
          fehltGeaendert = Zusammenfuehrung.Zusammenfuehren(t, antwort.Tresor);
          using (GeschuetzterWert jetzt = t.Wiederherstellungsschluessel)
            woerterNeu = !ReferenceEquals(jetzt, null) && (ReferenceEquals(bisher, null) || !bisher.GleichWie(jetzt));
        }
        ListeFuellen();

        // Saves only when the merge changed the local vault. If the save fails, the method returns
        // before the account version is updated.
        if (fehltGeaendert.Geaendert)
        {
          bool gespeichert = await ZusammengefuehrtSpeichern(t);
          if (!NochOffen(t)) return;
          if (!gespeichert)
          {
            _abgleichStatus.Text = "Abgleich fehlgeschlagen: Der zusammengeführte Stand ließ sich nicht speichern.";
            return;
          }
        }

        // New words from the other device mean the local recovery file is rewritten using the
        // current key.
        if (woerterNeu) NotfalldateiNachAbgleich(t);

        int version = fern.Version;
        // LokalGeaendert is set unconditionally so the next sync uploads this device's state under
        // the password it now uses.
        KontoSpeicher.Aktualisieren(k =>
        {
          if (!string.Equals(k.TresorPfad, _pfad, StringComparison.OrdinalIgnoreCase)) return false;
          k.Version = version;
          k.LokalGeaendert = true;
          return true;
        });

        _abgleichStatus.Text = "Stand vom Server übernommen. Dein neues Hauptpasswort bleibt.";
        Protokoll.Ereignis("Serverstand mit dem bisherigen Hauptpasswort übernommen");
        AbgleichSpaeter();
      }
      finally
      {
        if (fern != null && fern.Daten != null) Array.Clear(fern.Daten, 0, fern.Daten.Length);
        if (antwort != null)
        {
          antwort.Tresor?.Dispose();
          antwort.Passwort?.Dispose();
        }
      }
    }

    /// <summary>
    /// Writes the recovery file with a short-lived clear copy of the key. IO and access errors are
    /// logged and reported in the status line; other exceptions go to the caller, and the bytes are
    /// wiped either way.
    /// </summary>
    private void NotfalldateiNachAbgleich(Tresor t)
    {
      if (!NochOffen(t) || _schluessel == null) return;
      byte[] klar = _schluessel.KlarBytes();
      try
      {
        TresorVerwaltung.NotfalldateiSchreiben(_pfad, t, klar);
        _status.Text = "Vom anderen PC kamen neue Notfallwörter. Ab jetzt gilt das Notfallblatt vom anderen PC, "
                       + "das bisherige Blatt dieses PCs öffnet den Tresor nicht mehr.";
      }
      catch (Exception f) when (f is IOException || f is UnauthorizedAccessException)
      {
        Protokoll.Fehler("Notfalldatei nach dem Abgleich", f);
        _status.Text = "Vom anderen PC kamen neue Notfallwörter, die Notfalldatei ließ sich aber nicht schreiben. "
                       + "Datei → Notfallblatt drucken legt sie an.";
      }
      finally
      {
        Array.Clear(klar, 0, klar.Length);
      }
    }

    /// <summary>
    /// Ob ein eigener Hauptpasswort-Wechsel noch nicht hinaufgeladen ist; solange bleibt der bisherige
    /// Schlüssel gemerkt.
    /// </summary>
    private bool EigenerWechselOffen()
    {
      try
      {
        KontoDaten k = KontoSpeicher.Laden();
        return k != null && string.Equals(k.TresorPfad, _pfad, StringComparison.OrdinalIgnoreCase) &&
               k.WechselOhneHochladen != 0;
      }
      catch (Exception f)
      {
        Protokoll.Fehler("Konto lesen", f);
        return true; // im Zweifel den bisherigen Schlüssel behalten
      }
    }

    private void BisherigenSchluesselVerwerfen()
    {
      _bisherigerSchluessel?.Dispose();
      _bisherigerSchluessel = null;
    }

    /// <summary>
    /// Replaces _schluessel. For an own change, the account counts it: WechselOhneHochladen wraps
    /// from int.MaxValue to 1, so it stays nonzero. The old key is remembered only for the first
    /// pending change or when none is held. For example, A to B to C without an upload keeps A and
    /// disposes B. If the account update fails or has no token, the old key is disposed.
    /// </summary>
    private void SchluesselTauschen(byte[] neuerSchluessel, bool eigenerWechsel)
    {
      GeschuetzterWert alt = _schluessel;
      _schluessel = GeschuetzterWert.AusBytes(neuerSchluessel);

      if (eigenerWechsel && alt != null)
      {
        bool warOffen = false;
        bool gemerkt = false;
        try
        {
          gemerkt = KontoSpeicher.Aktualisieren(k =>
          {
            if (!string.Equals(k.TresorPfad, _pfad, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrEmpty(k.Token)) return false;
            warOffen = k.WechselOhneHochladen != 0;
            k.WechselOhneHochladen = k.WechselOhneHochladen == int.MaxValue ? 1 : k.WechselOhneHochladen + 1;
            k.Aenderungen += 1;
            k.LokalGeaendert = true;
            return true;
          });
        }
        catch (Exception f)
        {
          Protokoll.Fehler("Konto merken", f);
        }

        if (gemerkt)
        {
          if (!warOffen || _bisherigerSchluessel == null)
          {
            BisherigenSchluesselVerwerfen();
            _bisherigerSchluessel = alt;
            alt = null;
          }
        }
      }
      alt?.Dispose();
    }

    /// <summary>
    /// Marks a local edit in the account and schedules a sync. Saves made by the sync itself are
    /// skipped, and errors are only logged so editing goes on.
    /// </summary>
    private void AenderungMerken()
    {
      if (_imAbgleich) return; // vom eigenen Abgleich geschrieben, kein Grund, sich selbst anzustoßen
      try
      {
        if (KontoSpeicher.Aktualisieren(k =>
              { if (!string.Equals(k.TresorPfad, _pfad, StringComparison.OrdinalIgnoreCase)) return false;
                k.LokalGeaendert = true;
                k.Aenderungen = k.Aenderungen + 1; return true; }))
        {
          AbgleichSpaeter();
        }
      }
      catch (Exception f)
      {
        Protokoll.Fehler("Abgleich merken", f);
      }
    }

    /// <summary>
    /// Sperrt den Tresor: Nebenfenster zu, Zwischenablage geleert, Tresor und Schlüssel verworfen.
    /// </summary>
    internal void Sperren()
    {
      ErinnernAbbrechen();
      HandyFreigabeAbbrechen();

      // With no vault there is nothing to dispose; during an unlock the flag makes the waiting
      // open discard its result.
      if (_tresor == null)
      {
        if (_oeffnet) _sperreWaehrendOeffnen = true; // das Öffnen macht gleich weiter und prüft das Flag
        return;
      }

      // During a save the window is hidden, emptied and shown as locked, but the vault and key
      // stay in place. While _sperrenNachSpeichern is set, further calls return here.
      if (_speichert)
      {
        if (_sperrenNachSpeichern) return;
        NebenfensterSchliessen();
        _sperre.Anhalten();
        _zwischenablage.LeerenWennUnserer();
        _sperrenNachSpeichern = true;
        AnsichtLeeren();
        ZeigeSperre();
        ZustandMelden();
        return;
      }

      NebenfensterSchliessen();
      // The usage data is saved before the vault and key are disposed below, because saving needs
      // both.
      NutzungSichern();
      _sperre.Anhalten();

      _abgleichUhr.Stop();
      _abgleichVerzoegerung.Stop();
      _abgleichNachholen = false;
      _zwischenablage.LeerenWennUnserer();
      _sperrenNachSpeichern = false;

      // _tresor is cleared before the view is emptied and the vault disposed, so every NochOffen
      // check fails from here on.
      Tresor eben = _tresor;
      _tresor = null;
      AnsichtLeeren();
      eben.Dispose();
      _schluessel?.Dispose();
      _schluessel = null;
      BisherigenSchluesselVerwerfen();
      _ungespeichert = false;
      _status.Text = string.Empty;
      _abgleichStatus.Visible = false;

      ZeigeSperre();
      Protokoll.Ereignis("Tresor gesperrt");
      ZustandMelden();
    }

    private void NutzungSichern()
    {
      // Saves only once per _nutzungOffen. It skips saving when unsaved edits exist, because the
      // save passes the whole _tresor and would write those edits too.
      if (!_nutzungOffen) return;
      _nutzungOffen = false;
      if (_tresor == null || _schluessel == null || _ungespeichert) return;
      byte[] klar = _schluessel.KlarBytes();
      try
      {
        TresorDatei.Speichern(_pfad, _tresor, klar);
      }
      catch (Exception f)
      {
        Protokoll.Fehler("Nutzung speichern", f);
      }
      finally
      {
        Array.Clear(klar, 0, klar.Length);
      }
    }

    private void NebenfensterSchliessen()
    {
      PasswortFeld.AlleVerbergen();
      RueckgaengigVerbergen();
      // ToList takes a snapshot because Close changes OpenForms. Later windows close first, after
      // their password and text fields are cleared.
      foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f != this).Reverse().ToList())
      {
        foreach (HauptpasswortFelder n in Alle(f).OfType<HauptpasswortFelder>()) n.Leeren();
        foreach (TextBox tb in Alle(f).OfType<TextBox>()) tb.Clear();
        f.Close();
      }
    }

    private void AnsichtLeeren()
    {
      _liste.Items.Clear();
      _suche.Clear();
      _leer.Text = string.Empty;
      _anzahl.Text = string.Empty;
      LeerFigur = null;
      _leerFigur.Visible = false;
      ErfolgSchliessen();
    }

    /// <summary>
    /// Yields every nested control depth-first, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> Alle(Control c)
    {
      foreach (Control k in c.Controls)
      {
        yield return k;
        foreach (Control e in Alle(k)) yield return e;
      }
    }

    /// <summary>
    /// Öffnet den Tresor mit dem Notfallblatt statt mit dem Hauptpasswort.
    /// </summary>
    internal void MitNotfallblattOeffnen()
    {
      // The dialog is modal, so after it returns the window state and _tresor are checked again;
      // if the result can't be used, both the vault and the key from the answer are disposed.
      if (_tresor != null || _oeffnet) return;
      NotfallblattAntwort antwort = NotfallblattFragen(this, _pfad);
      if (antwort == null || antwort.Tresor == null) return;

      if (IsDisposed || _aufgeraeumt || _tresor != null)
      {
        // Das Fenster wurde inzwischen geschlossen oder ein Tresor ist schon offen
        antwort.Tresor.Dispose();
        antwort.Schluessel.Dispose();
        return;
      }

      // Geoeffnet takes ownership of the answer's vault and key before the history entry is
      // written and the quick-unlock data are made invalid.
      Geoeffnet(antwort.Tresor, antwort.Schluessel);
      VerlaufEintragen(AnmeldeArt.Notfall, erfolg: true);
      // Mit dem Notfallblatt gilt ein neues Hauptpasswort: bisherige Schnellentsperrungen nicht mehr
      Schnellentsperren.AllesUngueltig("Notfallblatt", null);
      if (antwort.NotfalldateiNichtGeschrieben)
      {
        _status.Text = "Neues Hauptpasswort gespeichert. Die Notfalldatei fehlt noch.";
        Rueckfrage(this, NotfalldateiNichtGeschrieben, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      else
      {
        _status.Text = "Neues Hauptpasswort gespeichert. Dein Notfallblatt bleibt gültig.";
      }
    }
  }
}
