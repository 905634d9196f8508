using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WelraNo.App
{
    /// <summary>Die Fenster werden Aufnahmen und dem Bildschirmfoto des Betriebssystems entzogen, auf Wunsch dennoch freigeschaltet.</summary>
    internal static class Bildschirmschutz
    {
        internal const uint WDA_NONE = 0;
        internal const uint WDA_MONITOR = 0x00000001;
        internal const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint pdwAffinity);

        /// <summary>
        /// Forms remove themselves on disposal, so the list only holds live forms.
        /// </summary>
        private static readonly List<Form> Fenster = new List<Form>();

        internal static bool FotosErlaubt { get; private set; }

        /// <summary>Traegt ein neues Fenster ein und wendet die aktuelle Einstellung darauf an.</summary>
        public static void Anmelden(Form form)
        {
            // A repeated registration returns early, so the handlers are never attached twice.
            if (Fenster.Contains(form)) { return; }
            Fenster.Add(form);
            form.Disposed += delegate { Fenster.Remove(form); };
            // Affinity belongs to a window handle, so it is applied again whenever the form gets a
            // new handle.
            form.HandleCreated += delegate { Anwenden(form); };
            // Ist das Handle schon da, gleich anwenden.
            if (form.IsHandleCreated) { Anwenden(form); }
        }

        /// <summary>Schaltet den Schutz aller offenen Fenster um und merkt sich den Wunsch.</summary>
        public static void Erlauben(bool erlaubt)
        {
            FotosErlaubt = erlaubt;
            // This loops over a copy, so a form removing itself during the loop cannot break the
            // enumeration.
            foreach (Form f in Fenster.ToArray())
            {
                if (!f.IsDisposed && f.IsHandleCreated) { Anwenden(f); }
            }
        }

        /// <summary>Schirmt das Fenster ab; liefert <c>false</c>, wenn die Zusage an dieser Stelle nicht eingehalten werden konnte.</summary>
        public static bool Anwenden(Form form)
        {
            // With screenshots allowed the affinity is cleared. The result only reports whether
            // that call succeeded.
            if (FotosErlaubt) { return SetWindowDisplayAffinity(form.Handle, WDA_NONE); }

            // The preferred mode leaves the window out of captures entirely.
            if (SetWindowDisplayAffinity(form.Handle, WDA_EXCLUDEFROMCAPTURE)) { return true; }

            // Ersatz, wenn WDA_EXCLUDEFROMCAPTURE nicht greift.
            return SetWindowDisplayAffinity(form.Handle, WDA_MONITOR);
        }

        /// <summary>Liest die bestehende Affinität des Fensters.</summary>
        internal static uint Lesen(Form form)
        {
            uint aff;
            // A failed read is reported as WDA_NONE, the same as an unprotected window.
            return GetWindowDisplayAffinity(form.Handle, out aff) ? aff : WDA_NONE;
        }
    }
}
