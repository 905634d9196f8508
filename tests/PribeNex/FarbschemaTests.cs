/*
 * Checks the process-wide colour scheme. A form registered with Anmelden has its controls
 * recoloured when Dunkel changes, and Geaendert fires once per real change. A colour set through
 * Farbe while dark goes back to its light value when the scheme turns light again. Because the
 * scheme is global, the collection turns off parallel runs, and the test unhooks its handler and
 * restores the light scheme in finally.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    /// <summary>Farbschema is process-wide, so these tests run alone.</summary>
    [CollectionDefinition("PribeNex Farbschema", DisableParallelization = true)]
    public class FarbschemaSammlung { }

    [Collection("PribeNex Farbschema")]
    public class FarbschemaTests
    {
        [Fact]
        public void WechselFaerbtAngemeldeteFensterUmUndMeldetSichJeAenderungEinmal()
        {
            int meldungen = 0;
            EventHandler zaehler = (s, e) => meldungen++;
            Farbschema.Geaendert += zaehler;
            try
            {
                using (Form form = new Form())
                {
                    Label text = new Label { ForeColor = Color.Black };
                    form.Controls.Add(text);
                    Farbschema.Anmelden(form);

                    Farbschema.Dunkel = true;
                    // Setting the same value again raises no second event, so the count stays at
                    // 1.
                    Farbschema.Dunkel = true;
                    Assert.Equal(1, meldungen);
                    Assert.True(Farbschema.IstDunkel);
                    // The label's existing black is swapped for Dunkelfarbe of black as soon as
                    // the scheme turns dark.
                    Assert.Equal(Farbschema.Dunkelfarbe(Color.Black).ToArgb(), text.ForeColor.ToArgb());

                    // A colour the program sets through Farbe while dark returns to its light value.
                    text.ForeColor = Farbschema.Farbe(Color.Firebrick);
                    Farbschema.Dunkel = false;
                    Assert.Equal(2, meldungen);
                    Assert.Equal(Color.Firebrick.ToArgb(), text.ForeColor.ToArgb());
                }
            }
            finally
            {
                Farbschema.Geaendert -= zaehler;
                // Without this reset a failing assertion would leave later tests in the collection
                // running dark.
                Farbschema.Dunkel = false;
            }
        }
    }
}
