/*
 * Builds the About dialog as one column of controls: an icon and a bold title in a row, then
 * version, credit and explanation texts, then three links. Each control gets a tooltip. Verweis is
 * the shared factory for the links. Each link runs its own action through Oberflaeche, passing the
 * dialog itself along. No state is kept beyond the controls.
 */
using System;
using System.Windows.Forms;
using PribeNex;

namespace WelraNo.App
{
    /// <summary>
    /// Wofür ist dieses Programm, wer hat es gemacht, und wo der Notausgang steht,
    /// dazu Verweise auf Nutzungsbedingungen, Homepage und Spendenseite.
    /// </summary>
    internal sealed class UeberDialog : Dialog
    {
        public UeberDialog()
        {
            Text = "Über WelraNo";
            Hilfeabschnitt = "kontakt";

            var spalte = Bau.Spalte();

            // The icon is requested at 72 and shown zoomed in a 48 by 48 box, so it is scaled down
            // while keeping its proportions.
            var kopf = new PictureBox
            {
                Image = Programmsymbol.Bild(72),
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new System.Drawing.Size(48, 48)
            };
            var titel = new Label
            {
                Text = "WelraNo",
                AutoSize = true,
                Font = new System.Drawing.Font(Font.FontFamily, Font.Size * 1.6f, System.Drawing.FontStyle.Bold),
                Margin = new Padding(8, 10, 0, 0)
            };
            // Icon and title go into one row and are added first, so they sit above the texts.
            spalte.Controls.Add(Bau.Zeile(kopf, titel));

            var version = Bau.Text("Version " + Oberflaeche.Version, 560);
            var copyright = Bau.Text("© 2026 Erika Muster / Werkzeugbau-Beispiel", 560);
            var erklaerung = Bau.Text("Dein Tresor ist eine KeePass-Datei im Format KDBX 4. Du kannst ihn jederzeit auch mit KeePassXC (Windows, macOS, Linux) oder KeePassDX (Android) öffnen. So bleiben deine Passwörter erreichbar, auch wenn dieses Programm einmal ausfällt.", 560);
            spalte.Controls.AddRange(new Control[] { version, copyright, erklaerung });

            Hinweise.SetToolTip(kopf, "Das Programmsymbol von WelraNo.");
            Hinweise.SetToolTip(titel, "WelraNo bewahrt deine Passwörter in einem verschlüsselten Tresor auf diesem Rechner auf.");
            Hinweise.SetToolTip(version, "Diese Version läuft gerade. Gibt es eine neuere, steht unten in der Statusleiste ein Hinweis.");
            Hinweise.SetToolTip(copyright, "Urheber des Programms. Was du damit tun darfst, steht in den Nutzungsbedingungen.");
            Hinweise.SetToolTip(erklaerung, "Der Notausgang: Mehr dazu steht in der Hilfe unter „Notausgang KeePassXC“.");

            // The links are added after the texts, so they appear at the bottom in this order:
            // terms, homepage, donation page.
            spalte.Controls.Add(Verweis("Nutzungsbedingungen",
                () => Oberflaeche.NutzungsbedingungenOeffnen(this), "Öffnet die Nutzungsbedingungen von WelraNo."));
            spalte.Controls.Add(Verweis("www.werkzeugseite.example",
                () => Oberflaeche.OeffnenMitHinweis(this, "https://www.werkzeugseite.example", "Die Homepage"), "Öffnet die Homepage im Browser."));
            spalte.Controls.Add(Verweis("Freiwillig unterstützen",
                () => Oberflaeche.OeffnenMitHinweis(this, "https://paypal.me/BeispielSpende", "Die Spendenseite"),
                "Öffnet PayPal im Browser.\nFreiwillig: Das Programm kann danach nicht mehr als vorher."));

            Controls.Add(spalte);
        }

        /// <summary>
        /// Makes an auto-sized link label with a 6 px gap below it and attaches the tooltip.
        /// Clicking anywhere on the link runs the given action.
        /// </summary>
        private LinkLabel Verweis(string text, Action aktion, string hinweis)
        {
            var verweis = new LinkLabel
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6)
            };
            // Sender and event arguments are ignored, so the whole label acts as one link.
            verweis.LinkClicked += (s, e) => aktion();
            Hinweise.SetToolTip(verweis, hinweis);
            return verweis;
        }
    }
}
