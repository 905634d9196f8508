/*
 * Keeps, for each vault and Windows user, the state of the quick ways to unlock it (Windows Hello,
 * app code, phone release), along with a failed-attempt count and a pending hint. The state is
 * JSON protected with DPAPI for the current user plus an entropy string built from
 * Benutzerkennung. Lesen and Speichern touch the file only under the shared lock Sperre, and every
 * change runs load, change, save through Aktualisieren or its logging wrapper Aendern. Windows
 * Hello keys live in Windows under names made per setup and are deleted after the lock is left. A
 * cached background check of Hello availability feeds Zustand.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Sodium;
using Windows.Security.Credentials;
using WelraNo.Abgleich;
using WelraNo.Browser;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>
    /// Das schnelle Entsperren des geöffneten Tresors auf diesem PC: Windows Hello, Code aus der
    /// App und Freigabe per Handy. Der Stand liegt je Tresor für den Windows-Benutzer geschützt
    /// unter LocalApplicationData.
    /// </summary>
    internal static class Schnellentsperren
    {
        /// <summary>The vault whose state Laden reads; set by the main window.</summary>
        internal static string AktuellerTresor { get; set; }

        /// <summary>Folder of the per-vault state files; settable.</summary>
        internal static string Ordner { get; set; } = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "WelraNo");

        internal static WindowsHello Hello { get; } = new WindowsHello();

        /// <summary>
        /// Laden and Aktualisieren take this lock around the state file, and HelloPruefen and
        /// HelloVerfuegbarkeitAbwarten take it when they replace _helloPruefung.
        /// </summary>
        private static readonly object Sperre = new object();
        /// <summary>
        /// Fixed purpose bytes passed to the key derivation, so the derived key is bound to this
        /// purpose string.
        /// </summary>
        private static readonly byte[] HelloZweck = Encoding.ASCII.GetBytes("WelraNo Hello v1");
        private const string VeraltetText = "Das Hauptpasswort wurde auf einem anderen Gerät geändert. " +
            "Richte das schnelle Entsperren neu ein.";

        internal static string Benutzerkennung()
        {
            return Kontokennung.Aktuell();
        }

        /// <summary>
        /// Overwrites the bytes with zeros in place, and ignores null so finally blocks can pass
        /// buffers that were never filled.
        /// </summary>
        internal static void Leeren(byte[] daten)
        {
            if (daten != null) Array.Clear(daten, 0, daten.Length);
        }

        // --- Die Ablage ---------------------------------------------------

        /// <summary>One file per vault, named after a hash of its full path (case ignored).</summary>
        private static string Pfad()
        {
            // A null vault path still yields a file name, and when GetFullPath rejects the path,
            // the text as given is hashed instead.
            string tresor = AktuellerTresor ?? string.Empty;
            try { tresor = Path.GetFullPath(tresor); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException) { }
            byte[] hash;
            // Upper-casing before hashing sends paths that differ only in case to the same file.
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(tresor.ToUpperInvariant()));
            // Only the first 8 of the 32 hash bytes are used, which gives 16 lowercase hex digits,
            // so the name takes the form schnell- followed by those digits and .dat, inside
            // Ordner.
            return Path.Combine(Ordner, "schnell-" + BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant() + ".dat");
        }

        private static byte[] Entropie()
        {
            // Protect and Unprotect need the same entropy, so if Benutzerkennung later returns a
            // different value, the file no longer decrypts and Lesen sets it aside.
            return Encoding.UTF8.GetBytes("WelraNo.Schnellentsperren.v1|" + Benutzerkennung());
        }

        private static SchnellentsperrStand Neu()
        {
            // A fresh state is bound to the current vault, so the path check in Lesen accepts it
            // once it has been saved.
            return new SchnellentsperrStand { TresorPfad = AktuellerTresor };
        }

        /// <summary>
        /// Never null: a missing file gives a fresh state, an unreadable one (other user, damaged,
        /// another vault) is set aside first.
        /// </summary>
        internal static SchnellentsperrStand Laden()
        {
            // Unlike Aktualisieren, this swallows file access errors: the caller gets an empty
            // state and the failure is only logged.
            lock (Sperre)
            {
                try
                {
                    return Lesen();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Protokoll.Fehler("Schnellentsperren lesen", ex);
                    return Neu();
                }
            }
        }

        private static SchnellentsperrStand Lesen()
        {
            string pfad = Pfad();
            // A missing file is the normal first-use case and is not logged.
            if (!File.Exists(pfad)) return Neu();
            byte[] roh = File.ReadAllBytes(pfad);
            byte[] klar = null;
            try
            {
                // Unprotect fails when the file was protected for another Windows user or with
                // other entropy, and that failure ends up in the catch below.
                klar = ProtectedData.Unprotect(roh, Entropie(), DataProtectionScope.CurrentUser);
                var s = JsonConvert.DeserializeObject<SchnellentsperrStand>(Encoding.UTF8.GetString(klar));
                // A state whose stored vault path is neither equal to the current vault nor the
                // same file is treated like damage, so a file found under this name but written
                // for another vault is never used.
                if (s == null || (s.TresorPfad != AktuellerTresor && !TresorDatei.GleicheDatei(s.TresorPfad, AktuellerTresor)))
                {
                    throw new FormatException();
                }
                return s;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is JsonException || ex is FormatException)
            {
                // Only decryption, JSON and vault-mismatch failures land here. IO errors from
                // ReadAllBytes pass on to Laden or to the caller of Aktualisieren.
                Protokoll.Ereignis("Schnellentsperren: Ablage nicht lesbar (" + ex.GetType().Name + ")");
                PribeNex.Einstellungsdatei.Beiseitelegen(pfad);
                return Neu();
            }
            finally
            {
                // Both the protected and the plain bytes are wiped whether reading worked or not;
                // klar is still null if Unprotect threw.
                Leeren(roh);
                Leeren(klar);
            }
        }

        private static void Speichern(SchnellentsperrStand s)
        {
            byte[] klar = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(s));
            byte[] geschuetzt;
            try
            {
                // The plain JSON bytes in klar are wiped in the finally block even when Protect
                // throws.
                geschuetzt = ProtectedData.Protect(klar, Entropie(), DataProtectionScope.CurrentUser);
            }
            finally
            {
                Leeren(klar);
            }
            // Written to a side file and flushed before it replaces the old state.
            TresorDatei.BytesAtomarSchreiben(Pfad(), geschuetzt);
        }

        /// <summary>
        /// Loads, changes and saves under one lock; saves only when the change returns true.
        /// Read and write failures reach the caller.
        /// </summary>
        internal static bool Aktualisieren(Func<SchnellentsperrStand, bool> aenderung)
        {
            lock (Sperre)
            {
                // Reading and saving inside the same lock stops two changes on different threads
                // from both starting from the same old state, which would lose one update. The
                // state is disposed on every path, including when the change returns false or
                // saving throws.
                using (SchnellentsperrStand s = Lesen())
                {
                    // When the change returns false, nothing is written; HauptpasswortRichtig and
                    // HinweisAbholen use this to leave an unchanged file alone.
                    if (!aenderung(s)) return false;
                    Speichern(s);
                    return true;
                }
            }
        }

        /// <summary>Like Aktualisieren, but a failure is only logged.</summary>
        private static void Aendern(string anlass, Func<SchnellentsperrStand, bool> aenderung)
        {
            try
            {
                Aktualisieren(aenderung);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
            {
                // Exceptions of other types, such as one thrown by the change itself, still reach
                // the caller.
                Protokoll.Fehler("Schnellentsperren: " + anlass, ex);
            }
        }

        // --- Zustand ------------------------------------------------------

        internal static WegZustand Zustand(EntsperrWeg weg, out string grund)
        {
            // Loads a fresh copy for a single query. Callers that check several ways can load once
            // and use the overload below.
            using (SchnellentsperrStand s = Laden()) return Zustand(weg, s, out grund);
        }

        internal static WegZustand Zustand(EntsperrWeg weg, SchnellentsperrStand stand, out string grund)
        {
            grund = null;
            switch (weg)
            {
                case EntsperrWeg.Hello:
                    // Until the background check has answered, Hello counts as available.
                    Task<HelloVerfuegbarkeit> pruefung = _helloPruefung;
                    // Copying the field into a local keeps the status check and the result check
                    // on the same task, even if HelloPruefen replaces it meanwhile. A check that
                    // is still running or was never started does not block Hello. Only a finished
                    // check that found Hello unavailable does, and then grund carries its reason.
                    if (pruefung != null && pruefung.Status == TaskStatus.RanToCompletion && !pruefung.Result.Verfuegbar)
                    {
                        grund = pruefung.Result.Grund;
                        return WegZustand.Gesperrt;
                    }
                    return stand.Hello != null ? WegZustand.Eingerichtet : WegZustand.NichtEingerichtet;
                case EntsperrWeg.Code:
                    return stand.Code != null ? WegZustand.Eingerichtet : WegZustand.NichtEingerichtet;
                case EntsperrWeg.Handy:
                    // A paired phone counts as set up even when no account is found; the account
                    // is needed only before pairing.
                    if (HandyFreigabe.Gekoppelt()) return WegZustand.Eingerichtet;
                    if (!KontoVorhanden())
                    {
                        grund = "Dafür braucht es ein Konto (Extras → Konto und Abgleich).";
                        return WegZustand.Gesperrt;
                    }
                    return WegZustand.NichtEingerichtet;
                default:
                    // Any other way needs no setup and is always reported as set up.
                    return WegZustand.Eingerichtet;
            }
        }

        internal static bool KontoVorhanden()
        {
            return HandyFreigabe.KontoDesTresors() != null;
        }

        // --- Fehlversuche und Hinweise -------------------------------------

        /// <summary>
        /// Counts a failed quick unlock. True when this failure switched to master password only.
        /// </summary>
        internal static bool Fehlversuch()
        {
            bool umgeschaltet = false;
            // umgeschaltet is set inside the change so the caller learns whether this very failure
            // crossed into master-password-only mode. Once that mode is on, vorher is true and
            // later failures return false.
            Aendern("Fehlversuch", s =>
            {
                var regel = new SchnellentsperrRegel(s.Fehlversuche, s.NurHauptpasswort);
                bool vorher = regel.NurHauptpasswort;
                regel.Fehlversuch();
                s.Fehlversuche = regel.Fehlversuche;
                s.NurHauptpasswort = regel.NurHauptpasswort;
                umgeschaltet = !vorher && regel.NurHauptpasswort;
                // Always saves, because the counter changes on every failure.
                return true;
            });
            if (umgeschaltet) Protokoll.Ereignis("Schnelles Entsperren: nur noch das Hauptpasswort");
            return umgeschaltet;
        }

        internal static void HauptpasswortRichtig()
        {
            Aendern("Hauptpasswort richtig", s =>
            {
                // With no failures and no lock there is nothing to reset, so no write happens.
                if (s.Fehlversuche == 0 && !s.NurHauptpasswort) return false;
                var regel = new SchnellentsperrRegel(s.Fehlversuche, s.NurHauptpasswort);
                regel.HauptpasswortRichtig();
                s.Fehlversuche = regel.Fehlversuche;
                s.NurHauptpasswort = regel.NurHauptpasswort;
                return true;
            });
        }

        /// <summary>
        /// A stored key no longer opens the vault: Hello and code are dropped, and a hint waits
        /// unless one is already pending.
        /// </summary>
        internal static void SchluesselVeraltet()
        {
            string kennung = null;
            Aendern("Schlüssel veraltet", s =>
            {
                // The Hello name is read before WegeLoeschen clears the ways, because it is needed
                // afterwards to delete the key in Windows.
                if (s.Hello != null) kennung = s.Hello.Kennung;
                s.WegeLoeschen();
                // A hint that is already pending, such as one set by AllesUngueltig, is kept
                // rather than replaced.
                if (s.Hinweis == null) s.HinweisSetzen(VeraltetText);
                return true;
            });
            // Deleting the Windows key happens after Aendern returns, outside the lock, and only
            // starts a background task.
            HelloSchluesselLoeschen(kennung);
            Protokoll.Ereignis("Schnelles Entsperren: gespeicherter Schlüssel veraltet");
        }

        /// <summary>The pending hint, once for the window and once for the browser; else null.</summary>
        internal static string HinweisAbholen(bool browser)
        {
            string text = null;
            Aendern("Hinweis", s =>
            {
                // Each side has its own flag. The first call with browser false returns the text
                // and marks the window, and later such calls return null, while the browser still
                // gets the text once. Returning false leaves the file untouched.
                if (s.Hinweis == null || (browser ? s.HinweisImBrowserGezeigt : s.HinweisImFensterGezeigt)) return false;
                text = s.Hinweis;
                if (browser) s.HinweisImBrowserGezeigt = true;
                else s.HinweisImFensterGezeigt = true;
                return true;
            });
            return text;
        }

        /// <summary>
        /// After a new master password no way fits any more: all are removed, the phone pairing
        /// too, and the hint (if any) waits for the window and the browser.
        /// </summary>
        internal static void AllesUngueltig(string anlass, string hinweis)
        {
            string kennung = null;
            Aendern("alles ungültig", s =>
            {
                if (s.Hello != null) kennung = s.Hello.Kennung;
                s.WegeLoeschen();
                // With a null hint, any pending hint stays as it was.
                if (hinweis != null) s.HinweisSetzen(hinweis);
                return true;
            });
            HelloSchluesselLoeschen(kennung);
            // The phone pairing is removed only if one can be loaded.
            if (HandyFreigabe.Laden() != null) HandyFreigabe.Entfernen();
            Protokoll.Ereignis("Schnelles Entsperren ungültig (" + anlass + ")");
        }

        // --- Einrichten und Entfernen ---------------------------------------

        internal static void WegEntfernen(EntsperrWeg weg)
        {
            switch (weg)
            {
                case EntsperrWeg.Hello:
                    string kennung = null;
                    Aendern("Hello entfernen", s =>
                    {
                        // If there is nothing to remove, nothing is written and kennung stays
                        // null, so HelloSchluesselLoeschen returns at once.
                        if (s.Hello == null) return false;
                        kennung = s.Hello.Kennung;
                        s.Hello.Leeren();
                        s.Hello = null;
                        return true;
                    });
                    HelloSchluesselLoeschen(kennung);
                    break;
                case EntsperrWeg.Code:
                    Aendern("Code entfernen", s =>
                    {
                        if (s.Code == null) return false;
                        s.Code.Leeren();
                        s.Code = null;
                        return true;
                    });
                    break;
                case EntsperrWeg.Handy:
                    HandyFreigabe.Entfernen();
                    // Phone removal is left entirely to HandyFreigabe and returns here, so only
                    // Hello and code removals reach the log line below. That line is written even
                    // when there was nothing to remove.
                    return;
                default:
                    return;
            }
            Protokoll.Ereignis("Schnelles Entsperren entfernt (" + weg + ")");
        }

        /// <summary>
        /// Sets up one way for the open vault with its key (a copy the caller wipes afterwards).
        /// </summary>
        internal static async Task<EinrichtErgebnis> WegEinrichten(EntsperrWeg weg, byte[] schluessel, IWin32Window besitzer)
        {
            // Every way stores exactly a 32-byte key, and anything else is rejected before any
            // dialog or Windows prompt appears.
            if (schluessel == null || schluessel.Length != 32)
            {
                throw new ArgumentException("Schlüssel fehlt.", "schluessel");
            }
            switch (weg)
            {
                case EntsperrWeg.Hello:
                    // A missing owner window is passed on as a zero handle.
                    return await HelloEinrichten(schluessel, besitzer == null ? IntPtr.Zero : besitzer.Handle);
                case EntsperrWeg.Code:
                    using (var dialog = new CodeEinrichtenDialog(schluessel))
                    {
                        // Only DialogResult.OK counts as success; closing the dialog any other way
                        // reports a cancel.
                        return dialog.ShowDialog(besitzer) == DialogResult.OK
                            ? EinrichtErgebnis.Ok() : EinrichtErgebnis.Abgebrochen();
                    }
                case EntsperrWeg.Handy:
                    return await HandyFreigabe.Koppeln(schluessel);
                default:
                    throw new ArgumentOutOfRangeException("weg");
            }
        }

        /// <summary>
        /// Creates a Hello key, signs a random challenge twice (the signatures must agree, as
        /// unlocking signs it again) and locks the vault key with a key derived from the signature.
        /// </summary>
        private static async Task<EinrichtErgebnis> HelloEinrichten(byte[] schluessel, IntPtr fenster)
        {
            // Each setup gets a new Windows key name from a fresh GUID, so the old key stays
            // intact until the new entry is saved.
            string kennung = "WelraNo." + Guid.NewGuid().ToString("N");
            byte[] herausforderung = SodiumCore.GetRandomBytes(32);
            byte[] erste = null, zweite = null, helloSchluessel = null;
            bool angelegt = false, gespeichert = false;
            try
            {
                if (!await Hello.Einrichten(kennung, fenster)) return EinrichtErgebnis.Abgebrochen();
                angelegt = true;
                erste = await Hello.Signieren(kennung, herausforderung, fenster);
                zweite = await Hello.Signieren(kennung, herausforderung, fenster);
                // The key is derived from the signature, and unlocking signs the same stored
                // challenge again. If two signatures of one challenge already differ here, a later
                // unlock could never rebuild the key.
                if (erste.Length != zweite.Length || !Utilities.Compare(erste, zweite))
                {
                    return EinrichtErgebnis.Fehler("Windows Hello signiert auf diesem PC nicht gleichbleibend. " +
                        "Dieser Weg geht hier nicht, nimm den Code aus der App.");
                }
                helloSchluessel = HelloSchluessel(erste);
                byte[] nonce = SecretBox.GenerateNonce();
                // SecretBox encrypts the 32-byte vault key under the derived key with a fresh
                // random nonce. The nonce and ciphertext are stored, and the derived key is not.
                byte[] inhalt = SecretBox.Create(schluessel, nonce, helloSchluessel);
                string alt = null;
                // This uses Aktualisieren rather than Aendern so that a failed save reaches this
                // method's caller. gespeichert then stays false, and the finally block deletes the
                // Windows key that was just created.
                Aktualisieren(s =>
                {
                    if (s.Hello != null)
                    {
                        alt = s.Hello.Kennung;
                        s.Hello.Leeren();
                    }
                    // The challenge is cloned because the finally block wipes herausforderung, and
                    // any previous entry is wiped before it is replaced.
                    s.Hello = new HelloEintrag
                    {
                        Kennung = kennung,
                        Herausforderung = (byte[])herausforderung.Clone(),
                        Nonce = nonce,
                        Inhalt = inhalt,
                    };
                    return true;
                });
                gespeichert = true;
                // The previous Hello key is deleted only after the new entry is saved. Its name
                // always differs from the new one, which was just made from a fresh GUID, and a
                // null name is skipped.
                if (alt != kennung) HelloSchluesselLoeschen(alt);
                Protokoll.Ereignis("Windows Hello eingerichtet");
                return EinrichtErgebnis.Ok();
            }
            catch (HelloAusnahme h)
            {
                Protokoll.Ereignis("Windows Hello: Einrichten nicht möglich (" + h.WindowsStatus + ")");
                // A user cancel is not an error. A PIN locked by Windows and all other statuses
                // become error results, each with its own text.
                if (h.Status == HelloStatus.Abgebrochen) return EinrichtErgebnis.Abgebrochen();
                return EinrichtErgebnis.Fehler(h.Status == HelloStatus.Gesperrt
                    ? "Windows hat deine PIN nach zu vielen falschen Eingaben gesperrt. Entsperre zuerst Windows Hello in Windows."
                    : "Windows Hello hat nicht geklappt (" + h.WindowsStatus + ").");
            }
            finally
            {
                Leeren(erste);
                Leeren(zweite);
                Leeren(helloSchluessel);
                Leeren(herausforderung);
                // A key that was created in Windows but never recorded in the state is deleted,
                // whether setup was refused for unequal signatures, failed or threw.
                if (angelegt && !gespeichert) HelloSchluesselLoeschen(kennung);
            }
        }

        /// <summary>The 32-byte SecretBox key that a Hello signature stands for.</summary>
        internal static byte[] HelloSchluessel(byte[] signatur)
        {
            // The same signature always gives the same 32-byte key, which is why setup insists on
            // identical signatures.
            return Hkdf.Ableiten(signatur, null, HelloZweck, 32);
        }

        /// <summary>Deletes the Windows key in the background; a failure is only logged.</summary>
        private static void HelloSchluesselLoeschen(string kennung)
        {
            if (kennung == null) return;
            Task loeschen;
            try
            {
                // The deletion is started but not awaited, and an exception thrown while starting
                // it is logged and dropped.
                loeschen = WindowsHello.LoeschenAsync(kennung);
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Windows-Hello-Schlüssel löschen", ex);
                return;
            }
            // Only a faulted task is logged, with the type of its innermost exception; success and
            // cancellation pass silently.
            loeschen.ContinueWith(t => Protokoll.Ereignis("Windows-Hello-Schlüssel nicht gelöscht (" +
                t.Exception.GetBaseException().GetType().Name + ")"), TaskContinuationOptions.OnlyOnFaulted);
        }

        // --- Verfügbarkeit von Windows Hello --------------------------------

        private static Task<HelloVerfuegbarkeit> _helloPruefung;

        /// <summary>Whether the background check has answered.</summary>
        internal static bool HelloBekannt
        {
            // Reads the field once into a local, and a faulted or cancelled check also counts as
            // answered.
            get { Task<HelloVerfuegbarkeit> p = _helloPruefung; return p != null && p.IsCompleted; }
        }

        /// <summary>Starts a fresh check unless one is running.</summary>
        internal static Task<HelloVerfuegbarkeit> HelloPruefen()
        {
            lock (Sperre)
            {
                // A finished check is replaced, so calling this refreshes availability, while a
                // check that is still running is shared rather than started twice.
                if (_helloPruefung == null || _helloPruefung.IsCompleted) _helloPruefung = Task.Run(HelloErmitteln);
                return _helloPruefung;
            }
        }

        /// <summary>The running or last check; starts one if there was none.</summary>
        internal static Task<HelloVerfuegbarkeit> HelloVerfuegbarkeitAbwarten()
        {
            lock (Sperre)
            {
                // Unlike HelloPruefen, this returns a finished check as it is, so awaiting here
                // never starts a second query once one has answered.
                if (_helloPruefung == null) _helloPruefung = Task.Run(HelloErmitteln);
                return _helloPruefung;
            }
        }

        private static async Task<HelloVerfuegbarkeit> HelloErmitteln()
        {
            var v = new HelloVerfuegbarkeit();
            try
            {
                // Failures are caught below, so the task always completes with a result and
                // Zustand sees RanToCompletion. Verfuegbar is assigned only when the query
                // returns.
                v.Verfuegbar = await KeyCredentialManager.IsSupportedAsync().AsTask().ConfigureAwait(false);
                if (!v.Verfuegbar)
                {
                    v.Grund = "Windows Hello ist auf diesem PC nicht eingerichtet. Richte zuerst in den Windows-Einstellungen eine PIN ein.";
                }
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Windows Hello prüfen", ex);
                v.Grund = "Windows Hello ist auf diesem PC nicht verfügbar.";
            }
            return v;
        }
    }
}
