/*
 * Couples this PC with the phone through the account's server and later asks the phone to release
 * the unlock secret. Koppeln derives a key pair with FreigabeKrypto, registers it at the server
 * and stores it with its server id and account address. The stored record is a fixed binary layout
 * protected with ProtectedData for the current Windows user. Anfordern places a request with a
 * fresh nonce, reports a code to show the user, then polls until the phone answers, declines or
 * the deadline passes. Oeffnen then decrypts the answer with the stored secret key. Sperre
 * serializes file access and the background chain of server unlink calls started by Entfernen.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using WelraNo.Abgleich;
using WelraNo.Freigabe;

namespace WelraNo.App
{
    /// <summary>
    /// Die Koppelung mit dem Handy und die Abfrage.
    ///
    /// Die Ablage liegt neben dem Tresor, nicht in ihm.
    /// </summary>
    internal static class HandyFreigabe
    {
        /// <summary>
        /// Shown when the phone's answer was made with a different master password.
        /// </summary>
        internal const string AnderesPasswortText = "Das Hauptpasswort auf dem Handy " +
            "ist ein anderes als hier. Richte die Freigabe per Handy mit dem " +
            "aktuellen Hauptpasswort neu ein.";
        internal const string EntkoppeltText = "Dieser PC ist nicht mehr mit deinem Konto " +
            "gekoppelt. Richte die Freigabe per Handy in den Optionen neu ein.";

        /// <summary>
        /// Format version written at offset 4; Lesen rejects any other value.
        /// </summary>
        private const byte Fassung = 1;

        /// <summary>
        /// Extra entropy for ProtectedData, tied to Schnellentsperren.Benutzerkennung; data
        /// protected under one value cannot be unprotected under another, and Laden then treats the
        /// file as unreadable.
        /// </summary>
        private static byte[] Entropie()
        {
            return System.Text.Encoding.UTF8.GetBytes("WelraNo.Freigabe.v1|" +
                Schnellentsperren.Benutzerkennung());
        }

        // --- Die Ablage ---------------------------------------------------

        internal static FreigabeAblage Laden(bool mitGeheim = false)
        {
            // Returns null when the file is absent, cannot be unprotected, has a bad layout or
            // cannot be read. Without mitGeheim the returned record leaves Geheim null, so the
            // secret key is only copied out when it is needed.
            lock (Sperre)
            {
                if (!File.Exists(Pfad)) return null;
                byte[] schluessel = null;
                byte[] klar = null;
                try
                {
                    schluessel = File.ReadAllBytes(Pfad);
                    // A CryptographicException here, for example under a different user or
                    // entropy, falls into the set-aside branch below.
                    klar = ProtectedData.Unprotect(schluessel, Entropie(),
                        DataProtectionScope.CurrentUser);
                    // Ein kaputter Aufbau gilt wie eine nicht lesbare Ablage.
                    var a = Lesen(klar, mitGeheim);
                    if (a == null) throw new FormatException();
                    return a;
                }
                catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
                {
                    Protokoll.Ereignis("Freigabe: Ablage nicht lesbar (" + ex.GetType().Name + ")");
                    // Die nicht lesbare Ablage beiseitelegen.
                    try { PribeNex.Einstellungsdatei.Beiseitelegen(Pfad); }
                    catch (Exception b) when (b is IOException || b is UnauthorizedAccessException)
                    {
                        Protokoll.Fehler("Freigabe beiseitelegen", b);
                    }
                    return null;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Protokoll.Fehler("Freigabe lesen", ex);
                    return null;
                }
                finally
                {
                    // Runs on every exit path, including a successful return, and hands both the
                    // decrypted and the raw buffer to Schnellentsperren.Leeren.
                    Schnellentsperren.Leeren(klar);
                    Schnellentsperren.Leeren(schluessel);
                }
            }
        }

        // Der Aufbau: Kopf MPMK, Fassung, Kennung, 32 Byte Oeffentlich, 32 Byte Geheim,
        // die Länge der Adresse, die Adresse.
        private static readonly byte[] Kopf = Encoding.ASCII.GetBytes("MPMK");

        /// <summary>
        /// Layout offsets: 0 to 3 header, 4 version, 5 to 8 id, 9 to 40 public key, 41 to 72 secret
        /// key, 73 to 74 address length, then the address. Example: a 6-byte address gives length
        /// bytes 0 and 6 and a total of 81 bytes.
        /// </summary>
        private static FreigabeAblage Lesen(byte[] b, bool mitGeheim)
        {
            // 75 bytes is the size with an empty address; shorter data cannot hold the fixed
            // fields.
            if (b.Length < 4 + 1 + 4 + 32 + 32 + 2)
            {
                return null;
            }
            for (int i = 0; i < Kopf.Length; i++)
                if (b[i] != Kopf[i]) return null;
            if (b[4] != Fassung) return null;
            // Id and address length are big-endian; an id with the top bit set becomes negative
            // and is rejected below.
            int id = (b[5] << 24) | (b[6] << 16) | (b[7] << 8) | b[8];
            int adresse = (b[73] << 8) | b[74];
            // The total must match exactly, so trailing or missing bytes make the record invalid.
            if (id < 1 || b.Length != 75 + adresse) return null;
            var a = new FreigabeAblage
            {
                Id = id,
                Oeffentlich = new byte[32],
                Email = Encoding.UTF8.GetString(b, 75, adresse),
            };
            Buffer.BlockCopy(b, 9, a.Oeffentlich, 0, 32);
            if (mitGeheim)
            {
                a.Geheim = new byte[32];
                Buffer.BlockCopy(b, 41, a.Geheim, 0, 32);
            }
            return a;
        }

        /// <summary>
        /// Throws ArgumentException on an incomplete record instead of writing something Lesen
        /// would reject; ids below 1 are refused as in Lesen.
        /// </summary>
        internal static void Speichern(FreigabeAblage a)
        {
            if (a == null || a.Oeffentlich == null || a.Oeffentlich.Length != 32 ||
                a.Geheim == null || a.Geheim.Length != 32 || a.Id < 1)
            {
                throw new ArgumentException("Die Kopplung ist unvollständig.", "a");
            }
            var adresse = Encoding.UTF8.GetBytes(a.Email ?? string.Empty);
            // The length is stored in two bytes, so 65535 is the largest address that fits.
            if (adresse.Length > 65535)
            {
                throw new ArgumentException("Die Adresse ist zu lang.", "a");
            }
            var klar = new byte[4 + 1 + 4 + 32 + 32 + 2 + adresse.Length];
            byte[] geschuetzt;
            try
            {
                Buffer.BlockCopy(Kopf, 0, klar, 0, 4);
                klar[4] = Fassung;
                klar[5] = (byte)(a.Id >> 24);
                klar[6] = (byte)(a.Id >> 16);
                klar[7] = (byte)(a.Id >> 8);
                klar[8] = (byte)a.Id;
                Buffer.BlockCopy(a.Oeffentlich, 0, klar, 9, 32);
                Buffer.BlockCopy(a.Geheim, 0, klar, 41, 32);
                klar[73] = (byte)(adresse.Length >> 8);
                klar[74] = (byte)adresse.Length;
                Buffer.BlockCopy(adresse, 0, klar, 75, adresse.Length);
                // The cleartext is protected before the lock is taken, so the lock covers only the
                // file operations.
                geschuetzt = ProtectedData.Protect(klar, Entropie(),
                    DataProtectionScope.CurrentUser);
            }
            finally
            {
                // Der Aufbau trägt den Schlüssel offen: ebenso spurlos weg.
                Array.Clear(klar, 0, klar.Length);
            }
            lock (Sperre)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Pfad));
                // The new data goes to a side file first; the real file is only swapped in once
                // the write has succeeded.
                string neu = Pfad + ".neu";
                try
                {
                    // Über eine neue Datei und bis auf die Festplatte geschrieben —
                    // die Ablage ersetzt die Datei von vorher, und eine halbe darf
                    // nicht zur einzigen Fassung werden.
                    using (var strom = new FileStream(neu, FileMode.Create, FileAccess.Write,
                        FileShare.None))
                    {
                        strom.Write(geschuetzt, 0, geschuetzt.Length);
                        // Flush(true) also flushes the operating system buffers, so the side file
                        // is on disk before it replaces the old one.
                        strom.Flush(true);
                    }
                    // File.Replace needs an existing target, so a first save uses File.Move
                    // instead.
                    if (File.Exists(Pfad))
                    {
                        File.Replace(neu, Pfad, null, true);
                    }
                    else
                    {
                        File.Move(neu, Pfad);
                    }
                }
                catch
                {
                    // Any failure removes the side file, ignoring errors from that cleanup, and
                    // rethrows the original exception.
                    try { File.Delete(neu); } catch (Exception) { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Die Kopplung lokal löschen.
        /// </summary>
        internal static void LokalLoeschen()
        {
            // Errors are logged but not thrown, so callers cannot tell whether the file was
            // actually removed.
            lock (Sperre)
            {
                try
                {
                    if (!File.Exists(Pfad)) return;
                    File.Delete(Pfad);
                    Protokoll.Ereignis("Freigabe: Kopplung auf diesem PC gelöscht");
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Protokoll.Fehler("Freigabe löschen", ex);
                }
            }
        }

        // --- Zustand ------------------------------------------------------

        /// <summary>
        /// Gekoppelt und zum offenen Tresor und zum angemeldeten Konto passend.
        /// </summary>
        internal static bool Gekoppelt()
        {
            // Needs both a usable account for the open vault and a stored record whose address
            // matches the account's, compared as in GleicheAdresse.
            var k = KontoDesTresors();
            if (k == null) return false;
            var a = Laden();
            return a != null && GleicheAdresse(a.Email, k.Email);
        }

        private static bool GleicheAdresse(string a, string b)
        {
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        // Das Konto, wenn es zum offenen Tresor gehört und ein Token hat.
        internal static KontoDaten KontoDesTresors()
        {
            // Returns null without a token or server, or when the account's vault path differs
            // from the open vault. With no open vault the path check is skipped; any exception is
            // logged and also yields null.
            try
            {
                var k = KontoSpeicher.Laden();
                if (k == null || string.IsNullOrEmpty(k.Token) || string.IsNullOrEmpty(k.Server)) return null;
                if (Schnellentsperren.AktuellerTresor != null &&
                    !WelraNo.Tresore.TresorDatei.GleicheDatei(k.TresorPfad, Schnellentsperren.AktuellerTresor))
                {
                    return null;
                }
                return k;
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Freigabe: Konto lesen", ex);
                return null;
            }
        }

        // --- Der Server ---------------------------------------------------

        private static ServerVerbindung Verbindung(KontoDaten k)
        {
            // The caller owns and disposes the returned connection.
            var v = HauptFenster.Verbindung(k.Server);
            v.Token = k.Token;
            return v;
        }

        private static string Geraetename(KontoDaten k)
        {
            // An empty or whitespace device name falls back to the Windows computer name.
            if (string.IsNullOrWhiteSpace(k.Geraetename)) return System.Environment.MachineName;
            return k.Geraetename.Trim();
        }

        // --- Koppeln ------------------------------------------------------
        internal static async System.Threading.Tasks.Task<EinrichtErgebnis> Koppeln(byte[] z)
        {
            // Throws for anything but 32 bytes; a missing account is reported as a result instead.
            if (z == null || z.Length != 32)
            {
                throw new ArgumentException("Schlüssel fehlt.", "z");
            }
            var konto = KontoDesTresors();
            if (konto == null)
            {
                return EinrichtErgebnis.Fehler("Dafür braucht es ein Konto " +
                    "(Extras → Konto und Abgleich).");
            }
            // The background task gets its own copy so it can be cleared afterwards without
            // touching the caller's array.
            var zKopie = (byte[])z.Clone();
            Kopplung k;
            try
            {
                k = await System.Threading.Tasks.Task.Run(() => FreigabeKrypto.Koppeln(zKopie, konto.Email));
            }
            finally
            {
                Array.Clear(zKopie, 0, zKopie.Length);
            }
            try
            {
                using (var v = Verbindung(konto))
                {
                    var f = new Freigabe.FreigabeVerbindung(v);
                    // Eine schon vorhandene Kopplung wird am Server entfernt, bevor eine
                    // neue dort abgelegt wird; ist sie dort schon fort, ist das kein Fehler.
                    var bisher = Laden();
                    if (bisher != null)
                    {
                        try { await f.Entkoppeln(bisher.Id); }
                        catch (ServerFehler bekannt) when (bekannt.Status == 404) { }
                    }
                    // The server assigns the id stored with the key pair.
                    int id = await f.Koppeln(Geraetename(konto), k);
                    // Saved only after the server accepted the pairing. An ArgumentException or
                    // I/O error from Speichern is not a ServerFehler and reaches the caller.
                    Speichern(new FreigabeAblage
                    {
                        Id = id,
                        Oeffentlich = k.Oeffentlich,
                        Geheim = k.Geheim,
                        Email = konto.Email,
                    });
                }
                Protokoll.Ereignis("Freigabe per Handy: PC gekoppelt");
                return EinrichtErgebnis.Ok();
            }
            catch (ServerFehler ex)
            {
                Protokoll.Ereignis("Freigabe per Handy: Koppeln abgelehnt (" + ex.Code + ")");
                // A blocked account is remembered for the start sequence as well as reported.
                if (ServerVerbindung.IstGesperrt(ex)) Startablauf.SperreMerken(true);
                return EinrichtErgebnis.Fehler(KoppelnText(ex));
            }
            finally
            {
                // The derived key pair is handed to Kopplung.Leeren on every exit after it was
                // created, including errors.
                k.Leeren();
            }
        }

        /// <summary>
        /// Checked in order: offline, blocked, too many PCs, not signed in; any other code shows
        /// the server's own message.
        /// </summary>
        private static string KoppelnText(ServerFehler ex)
        {
            if (ex.Code == "offline")
            {
                return "Der Server ist gerade nicht erreichbar. Versuche es später noch einmal.";
            }
            if (ServerVerbindung.IstGesperrt(ex))
            {
                return "Dein Zugang zum Server ist gesperrt. Wende dich an den Betreiber.";
            }
            if (ex.Code == "zu_viele")
            {
                return "Mit deinem Konto sind schon 10 PCs gekoppelt. Entkopple zuerst einen in " +
                    "der Liste unter „Entsperren im Browser“.";
            }
            if (ex.Code == "nicht_angemeldet" || ex.Code == "token")
            {
                return "Dieser PC ist am Server nicht mehr angemeldet. Melde dich unter " +
                    "Extras → Konto und Abgleich neu an.";
            }
            return ex.Message;
        }

        // --- Entkoppeln ---------------------------------------------------

        // Lokal sofort, der Server folgt im Hintergrund: der Nutzer will am PC
        // die Kopplung weg haben, nicht darauf warten.
        internal static void Entfernen()
        {
            // The id and account are read before the local delete, because the record is gone
            // afterwards.
            var a = Laden();
            var k = KontoDesTresors();
            LokalLoeschen();
            // Without a stored record or account there is nothing to unlink at the server.
            if (a == null || k == null) return;
            int id = a.Id;
            lock (Sperre)
            {
                // Each unlink is chained onto the previous one, so server calls run one after
                // another. Unwrap makes _entkoppeln finish only when the inner async call ends.
                // The lambda catches everything, so the chain never faults and a failed call does
                // not stop later ones.
                _entkoppeln = _entkoppeln.ContinueWith(async _ =>
                {
                    try
                    {
                        using (var v = Verbindung(k))
                        {
                            await new Freigabe.FreigabeVerbindung(v).Entkoppeln(id).ConfigureAwait(false);
                        }
                        Protokoll.Ereignis("Freigabe per Handy: am Server entkoppelt");
                    }
                    catch (Exception ex)
                    {
                        Protokoll.Ereignis("Freigabe per Handy: Entkoppeln am Server nicht möglich (" +
                            (ex is ServerFehler f ? f.Code : ex.GetType().Name) + ")");
                    }
                }, System.Threading.CancellationToken.None,
                    System.Threading.Tasks.TaskContinuationOptions.None,
                    System.Threading.Tasks.TaskScheduler.Default).Unwrap();
            }
        }

        // Den Hintergrundaufruf zum Entkoppeln abwarten.
        internal static System.Threading.Tasks.Task EntfernenAbwarten()
        {
            // Returns the tail of the chain as it is now; unlinks queued later are not included.
            lock (Sperre) return _entkoppeln;
        }

        /// <summary>
        /// Guards the record file, the side file and _entkoppeln.
        /// </summary>
        private static readonly object Sperre = new object();
        /// <summary>
        /// Starts as a completed task so the first continuation runs at once.
        /// </summary>
        private static System.Threading.Tasks.Task _entkoppeln =
            System.Threading.Tasks.Task.FromResult(true);
        internal static string Pfad { get; set; } = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "WelraNo", "freigabe.dat");

        // --- Geräte am Konto ----------------------------------------------
        internal static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Freigabe.FreigabePc>> Geraete()
        {
            // Throws InvalidOperationException rather than returning an empty list when there is
            // no usable account.
            var k = KontoDesTresors();
            if (k == null) throw new InvalidOperationException("Kein Konto.");
            using (var v = Verbindung(k))
            {
                return await new Freigabe.FreigabeVerbindung(v).Geraete();
            }
        }

        /// <summary>Die Kennung des Schlüssels, den dieser PC selbst am Server hält; 0 sonst.</summary>
        internal static int EigeneKennung()
        {
            // 0 means no stored pairing, since valid ids start at 1.
            var a = Laden();
            return a == null ? 0 : a.Id;
        }

        internal static async System.Threading.Tasks.Task Entkoppeln(int id)
        {
            var k = KontoDesTresors();
            if (k == null) throw new InvalidOperationException("Kein Konto.");
            // „Schon fort“ (404) ist das gewünschte Ergebnis, nicht ein
            // Fehlschlag.
            try
            {
                using (var v = Verbindung(k))
                {
                    await new Freigabe.FreigabeVerbindung(v).Entkoppeln(id);
                }
            }
            catch (ServerFehler ex) when (ex.Status == 404)
            {
            }
            // The local record is removed only when the unlinked id is this PC's own; unlinking
            // another PC leaves it alone.
            if (id == EigeneKennung()) LokalLoeschen();
            Protokoll.Ereignis("Freigabe per Handy: PC entkoppelt");
        }

        // --- Die Abfrage --------------------------------------------------

        /// <summary>
        /// Fragt am Handy und wartet auf die Antwort.
        ///
        /// <paramref name="gestellt"/> bekommt den Abgleichcode, sobald die Anfrage
        /// steht — nicht erst zum Schluss, denn der Nutzer muss ihn sehen, während
        /// das Warten läuft.
        /// </summary>
        internal static async System.Threading.Tasks.Task<HandyAntwort> Anfordern(
            Action<HandyAnfrageInfo> gestellt, System.Threading.CancellationToken abbruch)
        {
            var k = KontoDesTresors();
            // Account and pairing are checked before any server call, so these outcomes need no
            // network.
            if (k == null) return HandyAntwort.Nur(HandyErgebnis.KeinKonto);
            var a = Laden();
            if (a == null || !GleicheAdresse(a.Email, k.Email))
            {
                return HandyAntwort.Nur(HandyErgebnis.NichtGekoppelt);
            }
            // A fresh nonce per request; it goes to the server, into the code shown to the user
            // and into checking the answer, and is cleared in the finally block.
            byte[] nonce = FreigabeKrypto.NeueNonce();
            try
            {
                using (var v = Verbindung(k))
                {
                    var f = new Freigabe.FreigabeVerbindung(v);
                    Freigabe.FreigabeAnfrage anfrage;
                    try
                    {
                        anfrage = await f.AnfrageStellen(a.Id, nonce);
                    }
                    catch (ServerFehler ex)
                    {
                        return Serverfehler(ex, "Anfrage");
                    }
                    var info = new HandyAnfrageInfo
                    {
                        Code = FreigabeKrypto.Abgleichcode(nonce, a.Oeffentlich),
                        Push = anfrage.Push > 0,
                    };
                    Protokoll.Ereignis("Freigabe per Handy: Anfrage gestellt (" +
                        (info.Push ? "mit Push" : "ohne Push") + ")");
                    // Called before polling starts, so the code can be shown while waiting.
                    if (gestellt != null) gestellt(info);

                    // Nun abwarten, was das Handy sagt. Der Server entscheidet, wann
                    // eine Anfrage abgelaufen ist; die Frist hier ist reichlich
                    // bemessen und schützt diese Schleife nur vor merkwürdigen Fällen.
                    var ende = Uhr() + Hoechstens;
                    while (true)
                    {
                        if (abbruch.IsCancellationRequested)
                        {
                            return HandyAntwort.Nur(HandyErgebnis.Abgebrochen);
                        }
                        try
                        {
                            // The wait is cancellable; a cancellation during the delay returns
                            // Abgebrochen at once.
                            await System.Threading.Tasks.Task.Delay(Takt, abbruch);
                        }
                        catch (OperationCanceledException)
                        {
                            return HandyAntwort.Nur(HandyErgebnis.Abgebrochen);
                        }
                        Freigabe.FreigabeStand stand;
                        try
                        {
                            stand = await f.AnfrageStand(anfrage.Anfrage);
                        }
                        catch (ServerFehler ex)
                        {
                            // Ein Aussetzer des Netzes oder des Servers reißt das
                            // Warten nicht ab, bis die Frist um ist.
                            if (ex.Code == "offline" || ex.Code == "gebremst" || ex.Code == "server")
                            {
                                if (Uhr() >= ende)
                                    return HandyAntwort.Nur(ex.Code == "offline"
                                        ? HandyErgebnis.Offline : HandyErgebnis.Gebremst);
                                continue;
                            }
                            return Serverfehler(ex, "Abfrage");
                        }
                        // Checked again after the status call, so an answer that arrives after
                        // cancellation is discarded rather than opened.
                        if (abbruch.IsCancellationRequested)
                        {
                            return HandyAntwort.Nur(HandyErgebnis.Abgebrochen);
                        }
                        switch (stand.Status)
                        {
                            case Freigabe.FreigabeStatus.Beantwortet:
                                return Oeffnen(stand.Antwort, nonce);
                            case Freigabe.FreigabeStatus.Abgelehnt:
                                return HandyAntwort.Nur(HandyErgebnis.Abgelehnt);
                            case Freigabe.FreigabeStatus.Abgelaufen:
                                return HandyAntwort.Nur(HandyErgebnis.Abgelaufen);
                            case Freigabe.FreigabeStatus.Offen:
                                // A request still open after the deadline counts as expired here,
                                // even if the server has not said so.
                                if (Uhr() >= ende)
                                {
                                    return HandyAntwort.Nur(HandyErgebnis.Abgelaufen);
                                }
                                // Breaks only out of the switch; the loop waits another Takt and
                                // asks again.
                                break;
                            default:
                                // Any status this code does not know ends the request as Fehler.
                                return HandyAntwort.Nur(HandyErgebnis.Fehler);
                        }
                    }
                }
            }
            finally
            {
                Array.Clear(nonce, 0, nonce.Length);
            }
        }

        // Die Auskunft des Servers lesen und das Schlüsselpaar wegräumen.
        private static HandyAntwort Oeffnen(byte[] antwort, byte[] nonce)
        {
            // Reloaded with the secret key; if the record vanished since the request began, the
            // result is NichtGekoppelt.
            var a = Laden(true);
            if (a == null)
            {
                return HandyAntwort.Nur(HandyErgebnis.NichtGekoppelt);
            }
            var k = new Kopplung { Oeffentlich = a.Oeffentlich, Geheim = a.Geheim };
            try
            {
                // A null result from FreigabeKrypto.Oeffnen is reported as Ungueltig; the current
                // Uhr value is passed along.
                byte[] z = FreigabeKrypto.Oeffnen(antwort, k, nonce, Uhr());
                return z != null
                    ? new HandyAntwort { Ergebnis = HandyErgebnis.Offen, Z = z }
                    : HandyAntwort.Nur(HandyErgebnis.Ungueltig);
            }
            finally
            {
                // The key pair, the record's secret and the received answer are cleared whatever
                // the outcome.
                k.Leeren();
                a.Leeren();
                if (antwort != null) Array.Clear(antwort, 0, antwort.Length);
            }
        }

        // Die Auskunft bei einer vom Server abgelehnten Anfrage oder Abfrage.
        private static HandyAntwort Serverfehler(ServerFehler ex, string anlass)
        {
            // The blocked check comes first, so a blocked account wins over the 404 handling
            // below.
            Protokoll.Ereignis("Freigabe per Handy: " + anlass + " abgelehnt (" + ex.Code + ")");
            if (ServerVerbindung.IstGesperrt(ex))
            {
                Startablauf.SperreMerken(true);
                return HandyAntwort.Nur(HandyErgebnis.Betreiber);
            }
            if (ex.Status == 404)
            {
                // Am Server ist die Kopplung nicht mehr zu finden — sie ist entkoppelt.
                LokalLoeschen();
                return HandyAntwort.Nur(HandyErgebnis.NichtGekoppelt);
            }
            if (ex.Code == "offline") return HandyAntwort.Nur(HandyErgebnis.Offline);
            if (ex.Code == "gebremst") return HandyAntwort.Nur(HandyErgebnis.Gebremst);
            if (ex.Code == "nicht_angemeldet" || ex.Code == "token")
            {
                return HandyAntwort.Nur(HandyErgebnis.NichtAngemeldet);
            }
            return HandyAntwort.Nur(HandyErgebnis.Fehler);
        }

        /// <summary>
        /// Static and writable: Takt sets the poll interval, Hoechstens the local deadline, and Uhr
        /// supplies the UTC time for both the deadline and Oeffnen.
        /// </summary>
        internal static System.TimeSpan Takt = System.TimeSpan.FromSeconds(2);
        internal static System.TimeSpan Hoechstens = System.TimeSpan.FromSeconds(120);
        internal static Func<DateTime> Uhr = () => DateTime.UtcNow;
    }

    /// <summary>
    /// In-memory form of the stored pairing; Geheim stays null unless loaded with mitGeheim.
    /// </summary>
    internal sealed class FreigabeAblage
    {
        internal int Id;
        internal byte[] Oeffentlich;
        internal byte[] Geheim;
        internal string Email;

        /// <summary>
        /// Only the secret key is passed to Schnellentsperren.Leeren; the public key and address
        /// are left as they are.
        /// </summary>
        internal void Leeren()
        {
            Schnellentsperren.Leeren(Geheim);
        }
    }

    /// <summary>Was am Handy erwartet wird, bis die Antwort da ist.</summary>
    internal sealed class HandyAnfrageInfo
    {
        /// <summary>
        /// Raw code from FreigabeKrypto.Abgleichcode; Text formats it with CodeAnzeige.
        /// </summary>
        internal string Code;
        internal bool Push;

        internal string Text
        {
            get
            {
                // With push the user only needs to confirm; without it the user must open the app
                // on the phone first.
                return (Push
                    ? "Bestätige am Handy."
                    : "Öffne WelraNo am Handy und bestätige.") +
                    " Code: " + FreigabeKrypto.CodeAnzeige(Code);
            }
        }
    }

    /// <summary>
    /// Z is set only for the Offen result; every other outcome comes from Nur and carries no data.
    /// </summary>
    internal sealed class HandyAntwort
    {
        internal HandyErgebnis Ergebnis;
        internal byte[] Z;

        internal static HandyAntwort Nur(HandyErgebnis e)
        {
            return new HandyAntwort { Ergebnis = e };
        }
    }
}
