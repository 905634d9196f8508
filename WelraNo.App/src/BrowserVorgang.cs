using System;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace WelraNo.App
{
    /// <summary>Wie weit ein Entsperrvorgang aus dem Browser ist.</summary>
    internal enum VorgangStand
    {
        Keiner,
        Laeuft,
        Fertig,
        Abgelehnt,
        Abgelaufen,
        Fehler
    }

    /// <summary>
    /// Der eine Entsperrvorgang (Windows Hello oder Handy), den der Browser angestoßen hat und
    /// dessen Stand er abfragt.
    /// </summary>
    internal sealed class BrowserVorgang
    {
        /// <summary>
        /// A run that has not ended after this long counts as expired; the phone approval itself
        /// gives up after 120 s.
        /// </summary>
        private static readonly TimeSpan Hoechstdauer = TimeSpan.FromMinutes(5);

        private readonly object _sperre = new object();
        private VorgangStand _stand = VorgangStand.Keiner;
        private string _art;
        private string _grund;
        private string _code;
        private bool _push;
        private DateTime _beginn;
        private CancellationTokenSource _abbruch;

        /// <summary>
        /// Begins a run unless one is still running. The code is the phone's comparison code,
        /// where it is known at the start.
        /// </summary>
        internal bool Beginnen(string art, DateTime jetzt, string code, out CancellationToken abbruch)
        {
            lock (_sperre)
            {
                Veralten(jetzt);
                if (_stand == VorgangStand.Laeuft)
                {
                    abbruch = CancellationToken.None;
                    return false;
                }
                if (_abbruch != null) { _abbruch.Dispose(); }
                _abbruch = new CancellationTokenSource();
                _stand = VorgangStand.Laeuft;
                _art = art;
                _grund = null;
                _code = code;
                _push = false;
                _beginn = jetzt;
                abbruch = _abbruch.Token;
                return true;
            }
        }

        internal void CodeSetzen(string code, bool push)
        {
            lock (_sperre)
            {
                if (_stand != VorgangStand.Laeuft) { return; }
                _code = code;
                _push = push;
            }
        }

        /// <summary>The reason is null for Fertig.</summary>
        internal void Beenden(VorgangStand stand, string grund)
        {
            lock (_sperre)
            {
                if (_stand != VorgangStand.Laeuft) { return; }
                _stand = stand;
                _grund = grund;
                _code = null;
            }
        }

        /// <summary>Cancels the run; it writes nothing afterwards.</summary>
        internal void Abbrechen()
        {
            lock (_sperre)
            {
                if (_stand != VorgangStand.Laeuft) { return; }
                _abbruch.Cancel();
                _stand = VorgangStand.Abgelehnt;
                _grund = "abgebrochen";
                _code = null;
            }
        }

        /// <summary>The whole reply to "vorgang".</summary>
        internal JObject Antwort(DateTime jetzt)
        {
            lock (_sperre)
            {
                Veralten(jetzt);
                JObject antwort = new JObject
                {
                    ["ok"] = true,
                    ["art"] = _art,
                    ["stand"] = _stand.ToString().ToLowerInvariant(),
                };
                if (_grund != null) { antwort["grund"] = _grund; }
                if (_code != null)
                {
                    antwort["code"] = _code;
                    antwort["push"] = _push;
                }
                return antwort;
            }
        }

        private void Veralten(DateTime jetzt)
        {
            if (_stand == VorgangStand.Laeuft && jetzt - _beginn >= Hoechstdauer)
            {
                _abbruch.Cancel();
                _stand = VorgangStand.Abgelaufen;
                _grund = "abgelaufen";
                _code = null;
            }
        }
    }
}
