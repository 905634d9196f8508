/*
 * Rate limiting for browser requests, held per instance. Every fifth wrong master password starts
 * a lock that lasts 60 seconds in the first round and doubles each round up to 15 minutes, and a
 * correct password clears counter, round and lock. Secret requests are separately limited to 20
 * within any sliding minute.
 */
using System;
using System.Collections.Generic;

namespace WelraNo.App
{
    /// <summary>Hält verbundene Browser davon ab, die schmale Schnittstelle leerzuraten.</summary>
    internal sealed class BrowserBremse
    {
        private int _falsch;
        private int _runden;
        private DateTime _gesperrtBis = DateTime.MinValue;
        private readonly Queue<DateTime> _geheimnisse = new Queue<DateTime>();

        internal static readonly TimeSpan ErstePause = TimeSpan.FromSeconds(60);
        internal static readonly TimeSpan LaengstePause = TimeSpan.FromMinutes(15);
        internal const int FehlversucheJeRunde = 5;
        internal const int GeheimnisseJeMinute = 20;

        internal int Falsch { get { return _falsch; } }

        internal bool HauptpasswortErlaubt(DateTime jetzt, out TimeSpan warten)
        {
            // During a lock the remaining time is returned in warten.
            if (jetzt < _gesperrtBis) { warten = _gesperrtBis - jetzt; return false; }
            warten = TimeSpan.Zero;
            return true;
        }

        internal void HauptpasswortFalsch(DateTime jetzt)
        {
            _falsch++;
            if (_falsch < FehlversucheJeRunde) { return; }
            _falsch = 0;
            // Rounds 0 to 4 give 60, 120, 240, 480 and then 900 seconds, since 960 is capped at 15
            // minutes; every later round also gives 900.
            _gesperrtBis = jetzt + Pause(_runden);
            _runden++;
        }

        internal void HauptpasswortRichtig()
        {
            _falsch = 0;
            _runden = 0;
            _gesperrtBis = DateTime.MinValue;
        }

        internal static TimeSpan Pause(int runde)
        {
            double sekunden = ErstePause.TotalSeconds;
            for (int i = 0; i < runde && sekunden < LaengstePause.TotalSeconds; i++) { sekunden *= 2; }
            return TimeSpan.FromSeconds(Math.Min(sekunden, LaengstePause.TotalSeconds));
        }

        internal bool GeheimnisErlaubt(DateTime jetzt)
        {
            // Timestamps a full minute old or older drop out of the window; a refused request is
            // not recorded, so only granted ones count.
            while (_geheimnisse.Count > 0 && jetzt - _geheimnisse.Peek() >= TimeSpan.FromMinutes(1))
            {
                _geheimnisse.Dequeue();
            }
            if (_geheimnisse.Count >= GeheimnisseJeMinute) { return false; }
            _geheimnisse.Enqueue(jetzt);
            return true;
        }

        /// <summary>Wartezeit in ganzen Sekunden, aufgerundet.</summary>
        internal static int Sekunden(TimeSpan warten)
        {
            // Zero or negative waits give 0; any fraction rounds up, so 0.1 seconds gives 1.
            return warten <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(warten.TotalSeconds);
        }
    }
}
