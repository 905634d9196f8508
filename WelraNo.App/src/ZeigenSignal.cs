using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using WelraNo.Browser;

namespace WelraNo.App
{
    // Ein benanntes Ereignis mit Auto-Reset wird gesendet, das schon laufende Programm
    // wartet darauf und zeigt sein Fenster - der Zustand, in dem es gerade ist, bleibt dabei
    // unangetastet (gesperrt bleibt gesperrt, offen bleibt offen).
    internal sealed class ZeigenSignal : IDisposable
    {
        private readonly EventWaitHandle _ereignis;
        private readonly RegisteredWaitHandle _warten;

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(uint prozessId);

        /// <summary>
        /// zeigen runs on a thread-pool thread, once per Set, for as long as the registration
        /// lasts. It has to reach the UI thread itself.
        /// </summary>
        internal ZeigenSignal(string name, Action zeigen)
        {
            if (zeigen == null) throw new ArgumentNullException("zeigen");

            // Nur für den eigenen Nutzer.
            SecurityIdentifier ich;
            // An elevated token usually has the Administrators group as owner rather than the
            // user, so both identities are accepted as owner.
            SecurityIdentifier besitzer;
            using (WindowsIdentity identität = WindowsIdentity.GetCurrent())
            {
                ich = identität.User;
                besitzer = identität.Owner;
            }
            EventWaitHandleSecurity rechte = new EventWaitHandleSecurity();
            // The rule only applies when the event is newly created. An existing event keeps its
            // own security, hence the ownership check below.
            rechte.AddAccessRule(new EventWaitHandleAccessRule(
                ich, EventWaitHandleRights.FullControl, AccessControlType.Allow));
            bool neu;
            // Auto-reset: each Set releases one wait and resets itself, so each second start shows
            // the window once.
            _ereignis = new EventWaitHandle(false, EventResetMode.AutoReset, name, out neu, rechte);
            // Gehört ein nicht neu angelegtes Ereignis nicht dem eigenen Nutzer, ist es kein
            // Zeigen-Signal.
            if (!neu && !GehoertMir(_ereignis, ich, besitzer))
            {
                // Released before throwing, so this process does not keep a handle to the other
                // user's event.
                _ereignis.Dispose();
                throw new UnauthorizedAccessException(
                    "Zeigen-Signal: Ein Ereignis gleichen Namens gehört einem anderen Benutzer.");
            }

            // Ein Thread von Windows, kein Abfragepunkt.
            _warten = ThreadPool.RegisterWaitForSingleObject(
                _ereignis,
                delegate { zeigen(); },
                null,
                -1,
                false);
        }

        // Das Ereignis zählt nur, wenn es dem eigenen Nutzer gehört. Lässt sich der Besitzer
        // nicht feststellen, gilt es als fremd.
        private static bool GehoertMir(EventWaitHandle ereignis, SecurityIdentifier ich, SecurityIdentifier besitzer)
        {
            try
            {
                IdentityReference besitz = ereignis.GetAccessControl().GetOwner(typeof(SecurityIdentifier));
                return besitz != null && (besitz.Equals(ich) || (besitzer != null && besitz.Equals(besitzer)));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException
                || ex is IdentityNotMappedException || ex is InvalidOperationException)
            {
                // An unknown owner counts as foreign, so the constructor throws.
                return false;
            }
        }

        internal static string StandardName
        {
            get
            {
                // "Local\" limits the name to the current session. The account's SID (its name where
                // the platform gives none) keeps different users apart within one.
                return "Local\\WelraNo.Zeigen." + Kontokennung.Aktuell();
            }
        }

        // false, wenn noch kein erstes Fenster des Programms da ist - das Aufrufende weiß dann,
        // dass es eines zu stellen hat.
        internal static bool Senden(string name)
        {
            EventWaitHandle ziel;
            // No existing event means no running instance is listening.
            if (!EventWaitHandle.TryOpenExisting(name, out ziel)) return false;
            using (ziel)
            {
                // Ohne diese Erlaubnis darf ein Prozess nicht von sich aus in den
                // Vordergrund - auch nicht mit geöffnetem Ereignis.
                VordergrundErlauben();
                return ziel.Set();
            }
        }

        private static void VordergrundErlauben()
        {
            // Every other instance in the same session gets the right, not only the one that
            // listens.
            try
            {
                // Give the right only to other instances of this program
                // in the same session.
                using (Process bisher = Process.GetCurrentProcess())
                    foreach (Process andere in Process.GetProcessesByName(bisher.ProcessName))
                    using (andere)
                        if (andere.Id != bisher.Id && andere.SessionId == bisher.SessionId)
                            AllowSetForegroundWindow((uint)andere.Id);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
            {
                // No permission: the request then works only while Windows currently
                // allows foreground switching.
            }
        }

        public void Dispose()
        {
            // Läuft der Rückruf nach einer Sekunde noch, bleibt das Ereignis offen,
            // weil Windows es danach noch setzt.
            ManualResetEvent fertig = new ManualResetEvent(false);
            // fertig is signalled once pending callbacks have finished. If that does not happen
            // within the second, it is left undisposed because Windows may still set it.
            if (!_warten.Unregister(fertig) || fertig.WaitOne(TimeSpan.FromSeconds(1)))
            {
                fertig.Dispose();
            }
            // Closed only after unregistering, so no new wait starts on a closed handle.
            _ereignis.Dispose();
        }
    }
}
