using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelraNo.Browser;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelraNo.App
{
    /// <summary>
    /// Die Leitung, über die die Brücke die Anfragen des Browsers bringt: eine Anfrage je
    /// Verbindung, beantwortet im Kontext der Oberfläche.
    /// </summary>
    internal sealed class BrowserKanal : IDisposable
    {
        private readonly Func<JObject, Task<JObject>> _beantworten;
        private readonly SynchronizationContext _kontext;
        private readonly string _name;
        private readonly PipeSecurity _sicherheit;
        private readonly List<NamedPipeServerStream> _leitungen = new List<NamedPipeServerStream>();
        private bool _beendet;

        /// <summary>
        /// Without a name, the pipe gets the bridge's name for this account. Without a security
        /// descriptor, only the current account may open the pipe.
        /// </summary>
        internal BrowserKanal(Func<JObject, Task<JObject>> beantworten, SynchronizationContext kontext,
            string name, PipeSecurity sicherheit)
        {
            _beantworten = beantworten ?? throw new ArgumentNullException(nameof(beantworten));
            _kontext = kontext ?? throw new ArgumentNullException(nameof(kontext));
            // The same formula as the bridge's PipeName; where the platform gives no SID, the helper
            // gives the account name.
            _name = name ?? BrowserVerbindung.PipePraefix + Kontokennung.Aktuell();
            _sicherheit = sicherheit;
        }

        internal void Starten()
        {
            NaechsteLeitung();
        }

        /// <summary>
        /// Opens one more listening instance. Every connection opens the next one before it is
        /// served, so a long request (an unlock awaiting the key derivation) never blocks another
        /// tab.
        /// </summary>
        private void NaechsteLeitung()
        {
            NamedPipeServerStream leitung;
            lock (_leitungen)
            {
                if (_beendet) { return; }
                try
                {
                    leitung = Erzeugen();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // For example the name is held by a process of another account.
                    Protokoll.Fehler("Browser-Kanal: Leitung nicht geöffnet", ex);
                    return;
                }
                _leitungen.Add(leitung);
            }
            _ = Bedienen(leitung);
        }

        private NamedPipeServerStream Erzeugen()
        {
            try
            {
                return new NamedPipeServerStream(_name, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous, 0, 0, _sicherheit ?? NurDiesesKonto());
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException || ex is NotImplementedException)
            {
                // Mono knows neither message mode nor access rules for pipes (nor the SID for
                // them); its pipe is a socket in the temp folder.
                return new NamedPipeServerStream(_name, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
            }
        }

        private static PipeSecurity NurDiesesKonto()
        {
            var sicherheit = new PipeSecurity();
            sicherheit.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                PipeAccessRights.FullControl, AccessControlType.Allow));
            return sicherheit;
        }

        private async Task Bedienen(NamedPipeServerStream leitung)
        {
            try
            {
                try
                {
                    await leitung.WaitForConnectionAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException
                    || ex is InvalidOperationException)
                {
                    // Disposed on Dispose, or the client went away before it was taken: a new
                    // instance takes its place.
                    NaechsteLeitung();
                    return;
                }
                NaechsteLeitung();
                await Beantworten(leitung).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!_beendet) { Protokoll.Fehler("Browser-Kanal", ex); }
            }
            finally
            {
                lock (_leitungen) { _leitungen.Remove(leitung); }
                leitung.Dispose();
            }
        }

        private async Task Beantworten(NamedPipeServerStream leitung)
        {
            byte[] rahmen = Nachrichtenrahmen.Lesen(leitung, Nachrichtenrahmen.AnfrageHoechstLaenge);
            // The bridge closed without a request.
            if (rahmen == null) { return; }

            JObject anfrage;
            try
            {
                anfrage = JObject.Parse(Encoding.UTF8.GetString(rahmen));
            }
            catch (JsonReaderException)
            {
                // No object: the admission check answers a null request.
                anfrage = null;
            }
            finally
            {
                Array.Clear(rahmen, 0, rahmen.Length);
            }

            JObject antwort;
            try
            {
                antwort = await AufDerOberflaeche(anfrage).ConfigureAwait(false);
                if (antwort == null) { throw new InvalidOperationException("Keine Antwort."); }
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Browser-Anfrage", ex);
                antwort = BrowserAnfragen.Fehler("stoerung");
            }

            byte[] ausgang = Encoding.UTF8.GetBytes(antwort.ToString(Formatting.None));
            try
            {
                if (ausgang.Length > Nachrichtenrahmen.AntwortHoechstLaenge)
                {
                    Array.Clear(ausgang, 0, ausgang.Length);
                    ausgang = Encoding.UTF8.GetBytes(BrowserAnfragen.Fehler("stoerung").ToString(Formatting.None));
                }
                Nachrichtenrahmen.Schreiben(leitung, ausgang);
            }
            finally
            {
                Array.Clear(ausgang, 0, ausgang.Length);
            }
            try
            {
                // Closing before the bridge has read would drop the reply on Windows.
                leitung.WaitForPipeDrain();
            }
            catch (PlatformNotSupportedException)
            {
                // Mono: the socket keeps what was written after it is closed.
            }
        }

        /// <summary>The handlers touch controls, so they run on the window's context.</summary>
        private Task<JObject> AufDerOberflaeche(JObject anfrage)
        {
            var fertig = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _kontext.Post(async _ =>
            {
                try
                {
                    fertig.SetResult(await _beantworten(anfrage));
                }
                catch (Exception ex)
                {
                    fertig.SetException(ex);
                }
            }, null);
            return fertig.Task;
        }

        public void Dispose()
        {
            NamedPipeServerStream[] offen;
            lock (_leitungen)
            {
                _beendet = true;
                offen = _leitungen.ToArray();
                _leitungen.Clear();
            }
            foreach (NamedPipeServerStream leitung in offen)
            {
                leitung.Dispose();
            }
        }
    }
}
