using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Fundstellen eines Suchbegriffs im Text.
    /// ----------------------------------------
    /// Sucht ohne Rücksicht auf Groß- und Kleinschreibung.
    /// Die Treffer sind je (Stelle, Länge) zurückgegeben und überschneiden sich nicht: gefundene
    /// Stellen werden der Reihe nach durchgegangen, im längeren Treffer sind die kürzeren Wörter
    /// enthalten und zählen deshalb nicht doppelt.
    ///
    /// Besteht der Suchbegriff aus mehreren Wörtern, wird zuerst der ganze Begriff gesucht, danach
    /// jedes Wort ab zwei Zeichen. Wörter, für die <c>ignoriert</c> wahr liefert, fallen weg –
    /// außer alle Wörter würden wegfallen.
    /// </summary>
    public static class Fundstellen
    {
        public static List<KeyValuePair<int, int>> Finde(string text, string suchbegriff, Func<string, bool> ignoriert = null)
        {
            var stellen = new List<KeyValuePair<int, int>>();
            // Empty text or a blank search term gives an empty list.
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(suchbegriff)) return stellen;
            // Strips blanks, then every leading and trailing quote, then blanks again: „  "rote
            // Rose" “ becomes „rote Rose“.
            string ganzer = suchbegriff.Trim().Trim('"').Trim();
            // Only spaces and tabs separate words.
            string[] teile = ganzer.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var suchteile = new List<string>();
            // The whole phrase is searched only for several words. A single word would otherwise
            // be listed twice.
            if (teile.Length > 1) suchteile.Add(ganzer); // zusammenhängender Treffer zuerst
            var nachUmgehung = new List<string>();
            foreach (string t in teile)
                if (t.Length >= 2 && (ignoriert == null || !ignoriert(t))) nachUmgehung.Add(t);
            // The filter falls back to all words of two or more characters if it would remove
            // every word.
            if (nachUmgehung.Count == 0) // alle Wörter sind Umgehungswörter
                foreach (string t in teile) if (t.Length >= 2) nachUmgehung.Add(t);
            suchteile.AddRange(nachUmgehung);
            foreach (string teil in suchteile)
            {
                int p = 0;
                // Hits of one word never overlap each other, since the search resumes after each
                // hit. Hits of different words can overlap until the filter below.
                while ((p = text.IndexOf(teil, p, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    stellen.Add(new KeyValuePair<int, int>(p, teil.Length));
                    p += teil.Length;
                }
            }
            // der Reihe nach; im gleichen Anfang der längste zuerst, der Rest wird übersprungen
            stellen.Sort((a, b) => a.Key == b.Key ? b.Value.CompareTo(a.Value) : a.Key.CompareTo(b.Key));
            var ohneÜberschneidung = new List<KeyValuePair<int, int>>(stellen.Count);
            // Starting at −1 makes sure the first hit is always kept.
            int endeDavor = -1;
            // A hit counts only if it starts at or after the end of the last kept one. Text „rote
            // Rose“ with term „rote rose“ keeps just (0, 9). An earlier, shorter hit beats a
            // later, longer one.
            foreach (KeyValuePair<int, int> s in stellen)
                if (s.Key >= endeDavor)
                {
                    ohneÜberschneidung.Add(s);
                    endeDavor = s.Key + s.Value;
                }
            return ohneÜberschneidung;
        }
    }

    /// <summary>
    /// Leiste zum Durchgehen gefundener Stellen: „ 3 / 7 “ zwischen zwei Pfeilen. Die Pfeile springen
    /// an die vorherige und nächste Fundstelle im Text; nach der letzten geht es mit der ersten weiter
    /// und vor der ersten mit der letzten. Die ausgewählte Fundstelle bleibt sichtbar markiert
    /// (HideSelection wird ausgeschaltet).
    /// </summary>
    public sealed class Fundstellenleiste : FlowLayoutPanel
    {
        public Button Zurueck { get; } = new Button { Name = "btnFundstelleZurueck", Text = "", AutoSize = true, Margin = new Padding(0, 0, 4, 0) };
        public Button Weiter { get; } = new Button { Name = "btnFundstelleWeiter", Text = "", AutoSize = true, Margin = new Padding(4, 0, 0, 0) };
        public Label Zaehler { get; } = new Label { Name = "lblFundstellen", AutoSize = true, Margin = new Padding(4, 8, 4, 0) };
        /// <summary>
        /// One-based, and 0 while no hit has been shown.
        /// </summary>
        public int Aktuell { get { return _aktuell + 1; } }
        public int Anzahl { get { return _stellen.Count; } }

        private readonly ToolTip _tipps = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400, ReshowDelay = 200 };
        private IList<KeyValuePair<int, int>> _stellen = new List<KeyValuePair<int, int>>();
        private RichTextBox _feld;
        private int _aktuell = -1;

        public Fundstellenleiste()
        {
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            WrapContents = false;
            Margin = new Padding(0);
            Visible = false;
            Controls.Add(Zurueck);
            Controls.Add(Zaehler);
            Controls.Add(Weiter);
            // Uses the up/down arrows when those symbols exist, otherwise left/right.
            Knopfstil.Anwenden(Zurueck, Symbole.Gibt("chevron_up") ? "chevron_up" : "chevron_left", Knopfart.Neben);
            Knopfstil.Anwenden(Weiter, Symbole.Gibt("chevron_down") ? "chevron_down" : "chevron_right", Knopfart.Neben);
            _tipps.SetToolTip(Zurueck, "Springt zur Fundstelle davor (Umschalt+F3).\nVor der ersten geht es mit der letzten weiter.");
            _tipps.SetToolTip(Weiter, "Springt zur nächsten Fundstelle (F3).\nNach der letzten geht es mit der ersten weiter.");
            _tipps.SetToolTip(Zaehler, "Bei welcher Fundstelle des Suchbegriffs du bist und wie viele es in diesem Text gibt.");
            Zurueck.Click += delegate { Springe(-1); };
            Weiter.Click += delegate { Springe(1); };
        }

        /// <summary>Übernimmt neue Fundstellen und zeigt die erste; ohne Fundstellen ist die Leiste nur sichtbar, wenn gesucht wurde.</summary>
        public void Setzen(RichTextBox feld, IList<KeyValuePair<int, int>> stellen, bool gesucht)
        {
            _feld = feld;
            // The list is kept by reference, not copied, so later changes by the caller show up
            // here. Null counts as empty.
            _stellen = stellen ?? new List<KeyValuePair<int, int>>();
            _aktuell = -1;
            // After a search with no hits the bar stays visible to show „keine Fundstelle“.
            Visible = gesucht || _stellen.Count > 0;
            Zurueck.Enabled = Weiter.Enabled = _stellen.Count > 0;
            // Keeps the selected hit highlighted while the focus is on the arrows.
            if (_feld != null) _feld.HideSelection = false;
            if (_stellen.Count > 0) Zeige(0); else Zaehler.Text = "keine Fundstelle";
        }

        /// <summary>Springt zur nächsten Fundstelle; richtung negativ = zur vorherigen.</summary>
        public void Springe(int richtung)
        {
            if (_stellen.Count == 0 || _feld == null || _feld.IsDisposed) return;
            // Only the sign counts: any negative value steps back, everything else steps forward
            // by one.
            int stelle = _aktuell + (richtung < 0 ? -1 : 1);
            string hinweis = null;
            if (stelle >= _stellen.Count) { stelle = 0; hinweis = "Das war die letzte Fundstelle. Weiter mit der ersten."; }
            else if (stelle < 0) { stelle = _stellen.Count - 1; hinweis = "Das war die erste Fundstelle. Weiter mit der letzten."; }
            Zeige(stelle);
            // With a single hit every jump wraps, so the hint is shown only for two or more.
            if (hinweis != null && _stellen.Count > 1)
                _tipps.Show(hinweis, Zaehler, 0, Zaehler.Height + 4, 2500);
        }

        /// <summary>Die erste Fundstelle ab dieser Stelle.</summary>
        public void ZeigeAb(int position)
        {
            // If no hit starts at or after the position, nothing changes; there is no wrap-around
            // here.
            for (int i = 0; i < _stellen.Count; i++)
                if (_stellen[i].Key >= position) { Zeige(i); return; }
        }

        private void Zeige(int nummer)
        {
            _aktuell = nummer;
            KeyValuePair<int, int> s = _stellen[nummer];
            Zaehler.Text = (nummer + 1) + " / " + _stellen.Count;
            // The counter is updated anyway. The selection is skipped when the text has become
            // shorter than the stored position.
            if (_feld == null || _feld.IsDisposed || s.Key > _feld.TextLength) return;
            // The length is clipped so the selection never runs past the end of the text.
            _feld.Select(s.Key, Math.Min(s.Value, _feld.TextLength - s.Key));
            _feld.ScrollToCaret();
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip is not a child control, so the base class does not dispose it.
            if (disposing) _tipps.Dispose();
            base.Dispose(disposing);
        }
    }
}
