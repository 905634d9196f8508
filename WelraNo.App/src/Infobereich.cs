/*
 * Tray icon and context menu that reflect whether the main window's vault is locked. The
 * constructor builds the menu, subscribes to the window's ZustandGeaendert and Disposed events,
 * and registers itself as the window's Infobereich. Each state change or menu opening refreshes
 * the tooltip and the Sperren item. The icon stays hidden until Zeigen is called, and Dispose
 * undoes every registration.
 */
using System;
using System.Windows.Forms;
using PribeNex;

namespace WelraNo.App
{
    // Symbol am Uhrenrand und kleines Kontextmenü. Das Fenster bleibt, was es ist; hier sitzt
    // nur die dauerhafte Ansicht dafür, dass der Tresor entsperrt ist oder nicht.
    internal sealed class Infobereich : IDisposable
    {
        private readonly HauptFenster _fenster;
        /// <summary>
        /// When false, Zeigen never makes the icon visible and no balloon appears, but Sprechblase
        /// still records its text.
        /// </summary>
        private readonly bool _sichtbar;
        private readonly NotifyIcon _symbol;
        private readonly ContextMenuStrip _menue = new ContextMenuStrip { ShowItemToolTips = true };
        private readonly System.Drawing.Icon _bild;

        private readonly ToolStripMenuItem _oeffnen;
        private readonly ToolStripMenuItem _sperren;
        private readonly ToolStripMenuItem _beenden;

        /// <summary>
        /// Set by the first Dispose. Later Dispose calls, updates, Zeigen and balloons then do
        /// nothing.
        /// </summary>
        private bool _entsorgt;

        internal string Text { get { return _symbol.Text; } }
        internal ContextMenuStrip Menue { get { return _menue; } }
        internal string LetzteSprechblase { get; private set; }

        internal bool Sichtbar { get { return _symbol.Visible; } }

        internal Infobereich(HauptFenster fenster, bool sichtbar = true)
        {
            if (fenster == null) throw new ArgumentNullException("fenster");
            _fenster = fenster;
            _sichtbar = sichtbar;

            _oeffnen = new ToolStripMenuItem("Öffnen", null, delegate { _fenster.AusInfobereichZeigen(); });
            _oeffnen.ToolTipText = "Zeigt das Fenster von WelraNo. Gesperrt wartet es dort auf dein Hauptpasswort.\nGeht auch mit Doppelklick auf das Symbol.";
            // Makes Öffnen bold as the main action. It needs _oeffnen to exist and reads _menue's
            // current font.
            FettSetzen();

            _sperren = new ToolStripMenuItem("Sperren", null, delegate { _fenster.Sperren(); });
            _sperren.ToolTipText = "Sperrt den Tresor sofort, ohne das Fenster zu öffnen. Die Zwischenablage wird geleert, wenn dort noch etwas von hier steht.";

            _beenden = new ToolStripMenuItem("Beenden", null, delegate { _fenster.Beenden(); });
            _beenden.ToolTipText = "Sperrt den Tresor und beendet WelraNo.\nDie Browser-Erweiterung startet es bei Bedarf wieder, gesperrt.";

            _menue.Items.AddRange(new ToolStripItem[] { _oeffnen, _sperren, new ToolStripSeparator(), _beenden });
            // The menu is rescaled and refreshed before every opening, so it shows the current
            // lock state even if an event was missed.
            _menue.Opening += delegate
            {
                Oberflaeche.MenueSkalieren(_menue);
                Aktualisieren();
            };
            // A new menu font means the bold font must be rebuilt, so Öffnen keeps matching the
            // other items.
            _menue.FontChanged += delegate { FettSetzen(); };

            // The image may be null. It is only assigned when present, and Dispose frees it.
            _bild = PribeNex.Programmsymbol.InGroesse(SystemInformation.SmallIconSize);
            // Created invisible. Zeigen alone makes it visible.
            _symbol = new NotifyIcon { ContextMenuStrip = _menue, Visible = false };
            if (_bild != null) _symbol.Icon = _bild;
            _symbol.DoubleClick += delegate { _fenster.AusInfobereichZeigen(); };
            // A left single click also opens the window. The right button is left to the context
            // menu.
            _symbol.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) _fenster.AusInfobereichZeigen();
            };

            _fenster.ZustandGeaendert += ZustandGeaendert;
            _fenster.Disposed += FensterEntsorgt;
            // Dispose clears this registration only if the window still points to this instance.
            _fenster.Infobereich = this;
            // Sets tooltip and menu once for the initial lock state.
            Aktualisieren();
        }

        internal void Zeigen()
        {
            if (_entsorgt || !_sichtbar) return;
            _symbol.Visible = true;
        }

        /// <summary>
        /// Always remembers the text. The balloon shows for 5000 ms only if the icon is allowed and
        /// currently visible.
        /// </summary>
        internal void Sprechblase(string text)
        {
            if (_entsorgt) return;
            LetzteSprechblase = text;
            if (_sichtbar && _symbol.Visible)
                _symbol.ShowBalloonTip(5000, "WelraNo", text, ToolTipIcon.Info);
        }

        public void Dispose()
        {
            if (_entsorgt) return;
            _entsorgt = true;

            // Unsubscribing first keeps later window events from reaching the disposed icon and
            // menu.
            _fenster.ZustandGeaendert -= ZustandGeaendert;
            _fenster.Disposed -= FensterEntsorgt;
            if (ReferenceEquals(_fenster.Infobereich, this)) _fenster.Infobereich = null;

            _symbol.Visible = false;
            _symbol.Dispose();
            _menue.Dispose();
            if (_fett != null) _fett.Dispose();
            if (_bild != null) _bild.Dispose();
        }

        private void ZustandGeaendert(object sender, EventArgs e) { Aktualisieren(); }

        private System.Drawing.Font _fett;

        private void FettSetzen()
        {
            // Skips rebuilding when the font family matches and the size differs by less than 0.05
            // pt. Example: 9.0 pt to 9.02 pt keeps the old bold font, so repeated events create no
            // new fonts.
            if (_fett != null && _fett.FontFamily.Name == _menue.Font.FontFamily.Name
                && Math.Abs(_fett.SizeInPoints - _menue.Font.SizeInPoints) < 0.05f)
                return;
            // The old font is disposed only after Öffnen already uses the new one.
            System.Drawing.Font alt = _fett;
            _fett = new System.Drawing.Font(_menue.Font, System.Drawing.FontStyle.Bold);
            _oeffnen.Font = _fett;
            if (alt != null) alt.Dispose();
        }

        private void Aktualisieren()
        {
            if (_entsorgt) return;
            bool offen = !_fenster.IstGesperrt;

            // The tooltip reads, for example, "WelraNo (gesperrt)", followed by a hint line about
            // double-clicking.
            _symbol.Text = "WelraNo" + (offen ? " (entsperrt)" : " (gesperrt)")
                + "\nDoppelklick öffnet das Fenster.";

            // Sperren is offered only while the vault is unlocked.
            _sperren.Visible = offen;
        }

        /// <summary>
        /// Disposing the window disposes the tray icon too, so the icon does not outlive it.
        /// </summary>
        private void FensterEntsorgt(object sender, EventArgs e) { Dispose(); }
    }
}
