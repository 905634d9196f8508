using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Threading.Timer;
using WelraNo.Sicherheit;

namespace WelraNo.App
{
    /// <summary>
    /// Kopiert Werte in die Zwischenablage und leert sie nach der Haltezeit, aber nur,
    /// solange dort noch der eigene Wert steht.
    /// </summary>
    internal sealed class Zwischenablage : IDisposable
    {
        // A thread-pool timer posting back to the UI thread: a Forms timer does not tick under Mono
        // while the window is hidden in the tray, where the browser still copies.
        private readonly Timer _uhr;
        private SynchronizationContext _oberflaeche;
        private int _stand;
        private TimeSpan _haltezeit;
        // Only a hash of the copied text is kept, never the text itself.
        private byte[] _unserer;

        internal Zwischenablage(TimeSpan haltezeit)
        {
            _haltezeit = haltezeit;
            _uhr = new Timer(Abgelaufen, null, Timeout.Infinite, Timeout.Infinite);
        }

        internal static TimeSpan HaltezeitAus(int sekunden)
        {
            return TimeSpan.FromSeconds(sekunden);
        }

        internal int HaltezeitSekunden { get { return (int)_haltezeit.TotalSeconds; } }

        /// <summary>Gilt ab dem nächsten Kopieren.</summary>
        internal TimeSpan NeueHaltezeit { set { _haltezeit = value; } }

        /// <summary>
        /// Kopiert den Wert. Ist die Zwischenablage belegt, kommt eine
        /// <see cref="ExternalException"/>.
        /// </summary>
        internal void Kopieren(GeschuetzterWert wert)
        {
            string text = wert.AlsText();
            Clipboard.SetText(text);
            _unserer = Pruefsumme(text);
            _oberflaeche = SynchronizationContext.Current;
            _stand++;
            _uhr.Change(Math.Max(1, (int)_haltezeit.TotalMilliseconds), Timeout.Infinite);
        }

        private void Abgelaufen(object zustand)
        {
            int stand = _stand;
            // Cleared on the UI thread, and only if nothing was copied since.
            _oberflaeche?.Post(delegate { if (stand == _stand) LeerenWennUnserer(); }, null);
        }

        /// <summary>Leert die Zwischenablage, falls dort noch der zuletzt kopierte Wert steht.</summary>
        internal void LeerenWennUnserer()
        {
            _uhr.Change(Timeout.Infinite, Timeout.Infinite);
            byte[] unserer = _unserer;
            _unserer = null;
            if (unserer == null) return;
            try
            {
                if (Clipboard.ContainsText() && Pruefsumme(Clipboard.GetText()).SequenceEqual(unserer))
                    Clipboard.Clear();
            }
            catch (ExternalException ex)
            {
                Protokoll.Fehler("Zwischenablage leeren", ex);
            }
        }

        private static byte[] Pruefsumme(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        public void Dispose()
        {
            LeerenWennUnserer();
            // A clearing still on its way to the UI thread finds a newer state and does nothing.
            _stand++;
            _uhr.Dispose();
        }
    }
}
