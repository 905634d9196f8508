using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace WelraNo.App
{
    /// <summary>
    /// Grundlage aller Nebenfenster: Hinweise, Hilfe mit F1, feste oder veränderbare Größe.
    /// </summary>
    internal class Dialog : Form
    {
        private string _lage;
        private Control _spalte;
        private Control _waechst;
        private Control[] _umbrechend = new Control[0];
        private Size _grundWaechst;
        private Size _rand;
        private bool _geladen;
        private bool _passtAn;
        private readonly Dictionary<Control, int> _grundBreiten = new Dictionary<Control, int>();

        public Dialog()
        {
            // Same delays as the main window, long enough to read the longer hints.
            Hinweise = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400, ReshowDelay = 100 };
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Oberflaeche.Anmelden(this);
        }

        /// <summary>Die Hinweise an den Steuerelementen dieses Fensters.</summary>
        protected ToolTip Hinweise { get; }

        /// <summary>Der Abschnitt der Hilfe, den F1 öffnet.</summary>
        protected string Hilfeabschnitt { get; set; }

        /// <summary>Die Zeile mit den Knöpfen des Fensters; die Unterklasse setzt sie in ihr Layout.</summary>
        protected FlowLayoutPanel Knopfleiste { get; set; }

        /// <summary>
        /// Macht das Fenster in der Größe veränderbar. <paramref name="waechst"/> nimmt den
        /// gewonnenen Platz auf, die Texte in <paramref name="umbrechend"/> brechen in der neuen
        /// Breite um; die Größe bleibt unter <paramref name="name"/> in den Einstellungen.
        /// </summary>
        protected void GroesseAenderbar(string name, Control spalte, Control waechst, params Control[] umbrechend)
        {
            _lage = name;
            _spalte = spalte;
            _waechst = waechst;
            _umbrechend = umbrechend ?? new Control[0];
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F1)
            {
                Oberflaeche.HilfeOeffnen(this, Hilfeabschnitt);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (_lage == null) return;
            // The laid-out size is the smallest one; from here on the size is the user's.
            Size natuerlich = Size;
            AutoSize = false;
            MinimumSize = natuerlich;
            _grundWaechst = _waechst.Size;
            _rand = new Size(ClientSize.Width - _spalte.Right, ClientSize.Height - _spalte.Bottom);
            foreach (Control c in _umbrechend)
                if (c != null) _grundBreiten[c] = c.MaximumSize.Width > 0 ? c.MaximumSize.Width : c.Width;
            _geladen = true;
            // A message line that appears later makes the column taller.
            _spalte.SizeChanged += delegate { Anpassen(); };
            if (Oberflaeche.Einstellungen.Fensterlagen.TryGetValue(_lage, out string lage))
            {
                string[] teile = lage.Split(',');
                if (teile.Length == 2
                    && int.TryParse(teile[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int breite)
                    && int.TryParse(teile[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hoehe))
                    Size = new Size(Math.Max(breite, natuerlich.Width), Math.Max(hoehe, natuerlich.Height));
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Anpassen();
        }

        // The growing control takes the free room, the texts wrap in the new width, and content
        // that still does not fit enlarges the window.
        private void Anpassen()
        {
            if (!_geladen || _passtAn || WindowState == FormWindowState.Minimized) return;
            _passtAn = true;
            try
            {
                // A hidden growing control takes no room: the room it would get is its own once it shows.
                int breite = !_waechst.Visible ? _waechst.Width : Math.Max(_grundWaechst.Width, _waechst.Width + ClientSize.Width - _spalte.Right - _rand.Width);
                int hoehe = !_waechst.Visible ? _waechst.Height : Math.Max(_grundWaechst.Height, _waechst.Height + ClientSize.Height - _spalte.Bottom - _rand.Height);
                foreach (KeyValuePair<Control, int> u in _grundBreiten)
                    u.Key.MaximumSize = new Size(u.Value + breite - _grundWaechst.Width, 0);
                _waechst.Size = new Size(breite, hoehe);
                Size noetig = new Size(_spalte.Right + _rand.Width, _spalte.Bottom + _rand.Height);
                if (noetig.Width > ClientSize.Width || noetig.Height > ClientSize.Height)
                    ClientSize = new Size(Math.Max(noetig.Width, ClientSize.Width), Math.Max(noetig.Height, ClientSize.Height));
            }
            finally
            {
                _passtAn = false;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_geladen && WindowState == FormWindowState.Normal)
            {
                string lage = Width.ToString(CultureInfo.InvariantCulture) + "," + Height.ToString(CultureInfo.InvariantCulture);
                Dictionary<string, string> lagen = Oberflaeche.Einstellungen.Fensterlagen;
                // Written only when the size changed, so closing an untouched window costs no file access.
                if (!lagen.TryGetValue(_lage, out string bisher) || bisher != lage)
                {
                    lagen[_lage] = lage;
                    Oberflaeche.EinstellungenSpeichern();
                }
            }
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Hinweise.Dispose();
            base.Dispose(disposing);
        }
    }
}
