using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using WelraNo.Sicherheit;

namespace WelraNo.App
{
    /// <summary>
    /// Kopiert Werte in die Zwischenablage und leert sie nach der Haltezeit, aber nur,
    /// solange dort noch der eigene Wert steht.
    /// </summary>
    internal sealed class Zwischenablage : IDisposable
    {
        private readonly Timer _uhr = new Timer();
        private TimeSpan _haltezeit;
        // Only a hash of the copied text is kept, never the text itself.
        private byte[] _unserer;

        internal Zwischenablage(TimeSpan haltezeit)
        {
            _haltezeit = haltezeit;
            _uhr.Tick += delegate { LeerenWennUnserer(); };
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
            _uhr.Stop();
            _uhr.Interval = Math.Max(1, (int)_haltezeit.TotalMilliseconds);
            _uhr.Start();
        }

        /// <summary>Leert die Zwischenablage, falls dort noch der zuletzt kopierte Wert steht.</summary>
        internal void LeerenWennUnserer()
        {
            _uhr.Stop();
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
            _uhr.Dispose();
        }
    }
}
