using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Überträgt die Stufe der <see cref="Lesehilfe"/> auf Fenster: ihre Schrift wächst mit der
    /// Stufe, auch wenn sie sich ändert, während das Fenster offen ist.
    /// </summary>
    public static class LesehilfeFenster
    {
        /// <summary>The font of each registered form before scaling.</summary>
        private static readonly ConditionalWeakTable<Form, Font> Grundschriften = new ConditionalWeakTable<Form, Font>();
        private static readonly ConditionalWeakTable<Form, object> Selbst = new ConditionalWeakTable<Form, object>();

        /// <summary>
        /// The system DPI is read once from the screen; any failure falls back to 96 dpi.
        /// </summary>
        private static readonly Lazy<float> Anzeige = new Lazy<float>(delegate
        {
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    return Math.Max(1f, g.DpiY / 96f);
            }
            catch (Exception) { return 1f; }
        });

        /// <summary>Ein Maß in Bildpunkten bei 96 dpi und 100 %, umgerechnet für die Stufe und die Anzeige.</summary>
        public static int Mass(Control steuer, int punkte)
        {
            // All controls share the system DPI here; for example 20 at 130 % and 144 dpi gives 39.
            return (int)Math.Round(punkte * Lesehilfe.Faktor * Anzeige.Value);
        }

        /// <summary>Das Fenster skaliert sich selbst; <see cref="Anmelden"/> lässt es aus.</summary>
        public static void SelbstSkaliert(Form form)
        {
            Selbst.GetValue(form, f => new object());
        }

        /// <summary>Skaliert die Schrift des Fensters jetzt und bei jeder Änderung der Stufe.</summary>
        public static void Anmelden(Form form)
        {
            if (Selbst.TryGetValue(form, out object _) || Grundschriften.TryGetValue(form, out Font _)) return;
            Grundschriften.Add(form, form.Font);
            EventHandler geaendert = (s, e) => Skaliere(form);
            Lesehilfe.Geaendert += geaendert;
            form.Disposed += (s, e) => Lesehilfe.Geaendert -= geaendert;
            Skaliere(form);
        }

        private static void Skaliere(Form form)
        {
            if (form.IsDisposed || !Grundschriften.TryGetValue(form, out Font grund)) return;
            if (form.InvokeRequired)
            {
                form.BeginInvoke(new Action(() => Skaliere(form)));
                return;
            }
            form.Font = new Font(grund.FontFamily, Lesehilfe.Skaliere(grund.Size), grund.Style, grund.Unit);
        }
    }

    /// <summary>
    /// Tastenfilter für das ganze Programm: Strg+Plus, Strg+Minus und Strg+0 stellen die
    /// <see cref="Lesehilfe"/> in jedem Fenster.
    /// </summary>
    public sealed class LesehilfeTasten : IMessageFilter
    {
        private const int WmKeydown = 0x0100;

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WmKeydown) return false;
            Keys taste = (Keys)(m.WParam.ToInt64() & 0xFFFF) | Control.ModifierKeys;
            return Lesehilfe.VerarbeiteTaste(taste);
        }
    }
}
