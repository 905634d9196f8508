using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace WelraNo.App
{
    /// <summary>
    /// Meldet, wann der Tresor zu sperren ist: nach der eingestellten Zeit ohne Eingabe,
    /// beim Sperren des Bildschirms und beim Standby.
    /// </summary>
    internal sealed class SperrWaechter : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        /// <summary>Wie lange am Rechner keine Eingabe kam, über alle Programme.</summary>
        internal static readonly Func<TimeSpan> SystemLeerlauf = () =>
        {
            LASTINPUTINFO info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            // Without an answer no idle time is known, so none is reported.
            if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
            return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
        };

        private readonly Func<TimeSpan> _leerlauf;
        private readonly System.Threading.Timer _uhr;
        private readonly object _sperre = new object();
        private bool _aktiv;
        private DateTime _gestartetUtc;

        internal SperrWaechter(Func<TimeSpan> leerlauf)
        {
            _leerlauf = leerlauf ?? throw new ArgumentNullException("leerlauf");
            _uhr = new System.Threading.Timer(delegate { Pruefen(); }, null, Timeout.Infinite, Timeout.Infinite);
            SystemEvents.SessionSwitch += Sitzungswechsel;
            SystemEvents.PowerModeChanged += Energiewechsel;
        }

        /// <summary>Nach so langer Zeit ohne Eingabe wird gesperrt; null oder weniger sperrt nie.</summary>
        internal TimeSpan SperreNach { get; set; }

        /// <summary>Kann auf einem anderen Thread kommen.</summary>
        internal event EventHandler SperreNoetig;

        internal void Starten()
        {
            lock (_sperre)
            {
                _aktiv = true;
                _gestartetUtc = DateTime.UtcNow;
                _uhr.Change(1000, 1000);
            }
        }

        internal void Anhalten()
        {
            lock (_sperre)
            {
                _aktiv = false;
                _uhr.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void Pruefen()
        {
            lock (_sperre)
            {
                if (!_aktiv || SperreNach <= TimeSpan.Zero) return;
                // Idle time before the start does not count, so an unlock without local input
                // (from the browser) does not lock again at once.
                TimeSpan seitStart = DateTime.UtcNow - _gestartetUtc;
                TimeSpan leer = _leerlauf();
                if ((leer < seitStart ? leer : seitStart) < SperreNach) return;
            }
            Ausloesen();
        }

        private void Sitzungswechsel(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock) Ausloesen();
        }

        private void Energiewechsel(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend) Ausloesen();
        }

        private void Ausloesen()
        {
            lock (_sperre)
            {
                if (!_aktiv) return;
                _aktiv = false;
                _uhr.Change(Timeout.Infinite, Timeout.Infinite);
            }
            SperreNoetig?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            SystemEvents.SessionSwitch -= Sitzungswechsel;
            SystemEvents.PowerModeChanged -= Energiewechsel;
            Anhalten();
            _uhr.Dispose();
        }
    }
}
