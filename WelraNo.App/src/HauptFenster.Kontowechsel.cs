using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraNo.Abgleich;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    internal sealed partial class HauptFenster : Form
    {
        /// <summary>
        /// Zieht den Anmeldeschlüssel des Kontos auf das neue Hauptpasswort nach. Geht das beim
        /// Server nicht, bleibt der Wechsel gemerkt (Extras → Konto und Abgleich) und die Ausnahme
        /// geht weiter.
        /// </summary>
        private async Task KontoSchluesselWechselnAusfuehren(GeschuetzterWert bisheriges, GeschuetzterWert neues, Tresor t)
        {
            KontoDaten konto = KontoSpeicher.Laden();
            // Only the account of this vault moves with its master password.
            if (!KontoPasst(konto, konto?.Server, konto?.Email, _pfad) || string.IsNullOrEmpty(konto.Token)) return;
            string server = konto.Server, email = konto.Email, pfad = _pfad;
            bool zweiterFaktor = konto.ZweiterFaktor;
            byte[] salzNeu = Anmeldeschluessel.NeuesSalz();
            byte[] bisher = null, neu = null;
            try
            {
                using (ServerVerbindung v = Verbindung(server))
                {
                    v.Token = konto.Token;
                    // Offline the keys are derived with the values the account was made with, so
                    // the change can wait for the next sync.
                    VorabAntwort vorab = null;
                    try { vorab = await v.Vorab(email).ConfigureAwait(true); }
                    catch (ServerFehler f) when (f.Code == "offline") { }
                    bool werteOk = true;
                    try { if (vorab != null) Anmeldeschluessel.WertePruefen(vorab.Iterationen, vorab.Speicher); }
                    catch (ServerFehler) { werteOk = false; }
                    long iterationen = werteOk && vorab != null ? vorab.Iterationen : Anmeldeschluessel.Iterationen;
                    int speicher = werteOk && vorab != null ? vorab.Speicher : Anmeldeschluessel.Speicher;
                    neu = await Task.Run(() => Anmeldeschluessel.Ableiten(neues, salzNeu, iterationen, speicher)).ConfigureAwait(true);
                    if (!werteOk)
                    {
                        // Refused cost values: the server is not switched, and without the previous
                        // key the change can only be made again or discarded.
                        AusstehendMerken(server, email, pfad, null, salzNeu, neu, zweiterFaktor, true);
                        throw new ServerFehler(0, "ableitung", "Der Server verlangt unzulässige Werte für die Anmeldung.");
                    }
                    // While an earlier change is still pending, the server knows that change's previous key.
                    byte[] salzAlt = Convert.FromBase64String(konto.Salz);
                    bisher = !string.IsNullOrEmpty(konto.AusstehendBisher) ? Convert.FromBase64String(konto.AusstehendBisher)
                        : await Task.Run(() => Anmeldeschluessel.Ableiten(bisheriges, salzAlt, iterationen, speicher)).ConfigureAwait(true);

                    string code = null;
                    while (true)
                    {
                        try
                        {
                            await v.AnmeldeschluesselAendern(bisher, salzNeu, neu, code).ConfigureAwait(true);
                            break;
                        }
                        catch (ServerFehler e) when (e.Code == "totp_noetig" || e.Code == "totp_falsch")
                        {
                            zweiterFaktor = true;
                            code = IsDisposed ? null : CodeFragen(this, CodeText,
                                code == null ? null : "Der Code stimmt nicht. Gib den aktuellen Code aus deiner Authenticator-App ein.");
                            if (string.IsNullOrWhiteSpace(code))
                                throw new OperationCanceledException("Code für den zweiten Faktor nicht eingegeben.", e);
                            code = code.Trim();
                        }
                    }
                }
                // The new salt counts only once the server has confirmed the change.
                KontoSpeicher.Aktualisieren(k =>
                {
                    if (!KontoPasst(k, server, email, pfad)) return false;
                    k.Salz = Convert.ToBase64String(salzNeu);
                    k.AusstehendBisher = k.AusstehendSalz = k.AusstehendNeu = null;
                    k.AusstehendNurMitEingabe = false;
                    if (zweiterFaktor) k.ZweiterFaktor = true;
                    return true;
                });
                Protokoll.Ereignis("Hauptpasswort beim Server nachgezogen");
            }
            catch (Exception ex) when (neu != null && bisher != null)
            {
                // Offline, a server fault or a lost session are made up by the next sync on its
                // own; everything else waits for the user.
                bool vonSelbst = ex is ServerFehler f && !ServerVerbindung.IstGesperrt(f)
                    && (f.Code == "offline" || f.Code == "server" || f.Code == "nicht_angemeldet" || f.Code == "token");
                AusstehendMerken(server, email, pfad, bisher, salzNeu, neu, zweiterFaktor, !vonSelbst);
                throw;
            }
            finally
            {
                foreach (byte[] b in new[] { bisher, neu, salzNeu })
                    if (b != null) Array.Clear(b, 0, b.Length);
            }
        }
    }
}
