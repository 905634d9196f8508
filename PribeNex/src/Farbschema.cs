using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Helles oder dunkles Farbschema. Angemeldete Fenster tragen helle Farben und werden beim
    /// Wechsel umgefärbt; selbst gezeichnete Farben holt sich der Aufrufer über <see cref="Farbe"/>
    /// und färbt nach <see cref="Geaendert"/> neu.
    /// </summary>
    public static class Farbschema
    {
        private static bool dunkel;
        private static readonly List<WeakReference<Form>> Fenster = new List<WeakReference<Form>>();
        private static readonly ConditionalWeakTable<Control, Farbstand> Staende = new ConditionalWeakTable<Control, Farbstand>();
        /// <summary>
        /// Every dark colour handed out, with the light colour it came from, so that a colour the
        /// program set through Farbe is never converted twice.
        /// </summary>
        private static readonly Dictionary<int, Color> Herkunft = new Dictionary<int, Color>();

        /// <summary>Die Farben eines Steuerelements: die hellen Grundfarben und die zuletzt gesetzten.</summary>
        private sealed class Farbstand
        {
            public Color Grund, Schrift, GesetztGrund, GesetztSchrift;
        }

        /// <summary>Nach <see cref="Aktivieren"/>: Fenster werden über <see cref="Anmelden"/> umgefärbt.</summary>
        public static bool Aktiv { get; private set; }

        /// <summary>Das dunkle Schema ist eingestellt. Ein Wechsel färbt alle angemeldeten Fenster um und meldet <see cref="Geaendert"/>.</summary>
        public static bool Dunkel
        {
            get { return dunkel; }
            set
            {
                if (dunkel == value) return;
                dunkel = value;
                foreach (Form form in Angemeldete())
                {
                    Umfaerben(form);
                    Titelleiste(form, dunkel);
                    form.Invalidate(true);
                }
                Geaendert?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>Derselbe Wert wie <see cref="Dunkel"/>.</summary>
        public static bool IstDunkel
        {
            get { return Dunkel; }
        }

        /// <summary>Nach jedem Wechsel zwischen hell und dunkel.</summary>
        public static event EventHandler Geaendert;

        /// <summary>Schaltet die Verwaltung ein und stellt das Schema ein.</summary>
        public static void Aktivieren(bool dunkel)
        {
            Aktiv = true;
            Dunkel = dunkel;
        }

        /// <summary>
        /// Meldet ein Fenster an: es wird jetzt, beim Laden, für später hinzugefügte Steuerelemente
        /// und bei jedem Wechsel umgefärbt.
        /// </summary>
        public static void Anmelden(Form form)
        {
            lock (Fenster) Fenster.Add(new WeakReference<Form>(form));
            form.HandleCreated += (s, e) => { if (dunkel) Titelleiste(form, true); };
            form.Load += (s, e) => Umfaerben(form);
            Umfaerben(form);
        }

        /// <summary>Die Farbe im eingestellten Schema: hell unverändert, dunkel umgerechnet.</summary>
        public static Color Farbe(Color hell)
        {
            return dunkel ? Dunkelfarbe(hell) : hell;
        }

        /// <summary>
        /// Die dunkle Entsprechung einer hellen Farbe: Helligkeit umgekehrt und gestaucht, Sättigung
        /// leicht gedämpft, Deckkraft unverändert.
        /// </summary>
        public static Color Dunkelfarbe(Color hell)
        {
            // A fully transparent colour stays as it is, so transparent backgrounds keep working.
            if (hell.A == 0) return hell;
            Color dunkle = Color.FromArgb(hell.A, Datumsfeld.Dunkelpunkt(hell));
            lock (Herkunft) Herkunft[dunkle.ToArgb()] = hell;
            return dunkle;
        }

        /// <summary>Knopffarben für das dunkle Schema.</summary>
        public static Knopffarben DunkleKnopffarben()
        {
            Knopffarben hell = new Knopffarben();
            return new Knopffarben
            {
                Flaeche = Dunkelfarbe(hell.Flaeche),
                FlaecheHover = Dunkelfarbe(hell.FlaecheHover),
                Text = Dunkelfarbe(hell.Text),
                Rand = Dunkelfarbe(hell.Rand)
            };
        }

        /// <summary>
        /// Dunkle oder helle Titelleiste (Windows 10 ab 20H1). Wo es die Funktion nicht gibt,
        /// bleibt die Titelleiste, wie sie ist.
        /// </summary>
        public static void Titelleiste(Form form, bool dunkel)
        {
            if (!form.IsHandleCreated) return;
            try
            {
                int wert = dunkel ? 1 : 0;
                DwmSetWindowAttribute(form.Handle, DwmwaImmersiveDarkMode, ref wert, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        private const int DwmwaImmersiveDarkMode = 20;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr fenster, int attribut, ref int wert, int groesse);

        private static List<Form> Angemeldete()
        {
            List<Form> liste = new List<Form>();
            lock (Fenster)
            {
                Fenster.RemoveAll(w => !w.TryGetTarget(out Form f) || f.IsDisposed);
                foreach (WeakReference<Form> w in Fenster)
                    if (w.TryGetTarget(out Form f)) liste.Add(f);
            }
            return liste;
        }

        /// <summary>Die helle Farbe, aus der eine von <see cref="Dunkelfarbe"/> gelieferte entstand, sonst die Farbe selbst.</summary>
        private static Color Hell(Color farbe)
        {
            lock (Herkunft) return Herkunft.TryGetValue(farbe.ToArgb(), out Color hell) ? hell : farbe;
        }

        private static void Umfaerben(Control steuer)
        {
            if (steuer.IsDisposed) return;
            Farbstand stand;
            bool bekannt = Staende.TryGetValue(steuer, out stand);
            // In the light scheme controls never touched stay as they are, so their colours remain
            // inherited from the parent.
            if (!bekannt && !dunkel) return;
            if (!bekannt)
            {
                stand = Staende.GetValue(steuer, s => new Farbstand());
                // Controls added later are coloured when they arrive.
                steuer.ControlAdded += (s, e) => Umfaerben(e.Control);
            }

            // Knopfstil buttons get their whole style again rather than a converted colour.
            if (!(steuer is Button knopf && Knopfstil.Erneuern(knopf)))
            {
                // A colour that differs from the one set last was set by the program since, and
                // becomes the new light base.
                if (!bekannt || steuer.BackColor != stand.GesetztGrund) stand.Grund = Hell(steuer.BackColor);
                if (!bekannt || steuer.ForeColor != stand.GesetztSchrift) stand.Schrift = Hell(steuer.ForeColor);
                steuer.BackColor = Farbe(stand.Grund);
                steuer.ForeColor = Farbe(stand.Schrift);
                stand.GesetztGrund = steuer.BackColor;
                stand.GesetztSchrift = steuer.ForeColor;
            }
            foreach (Control kind in steuer.Controls)
                Umfaerben(kind);
        }
    }
}
