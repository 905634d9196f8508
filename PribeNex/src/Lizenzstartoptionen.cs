using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Einstellungen für den Lizenzstart eines Programms: Prüfung, Registrierung,
    /// Texte, Wartezeiten, Nachfrist und Probezeit.
    /// </summary>
    public sealed class Lizenzstartoptionen
    {
        /// <summary>Prüfung der Lizenz über den Lizenzserver.</summary>
        public Func<Task<LizenzErgebnis>> Pruefung;

        /// <summary>Registrierung mit der eingegebenen E-Mail-Adresse.</summary>
        public Func<string, Task<(bool, string, bool)>> Registrierung;

        /// <summary>Produktname, z.B. "MeinProgramm 1.2".</summary>
        public string Produkt;

        /// <summary>Startet das Programm, wenn der Lizenzserver nicht antwortet.</summary>
        public bool StartenOhneServerantwort;

        /// <summary>
        /// Each instance of the options gets its own set of texts, so changing the texts for one
        /// program does not affect another.
        /// </summary>
        public Lizenztexte Texte = new Lizenztexte();

        /// <summary>Wie lange der Server Zeit bekommt, bevor der Prüfer aufgibt.</summary>
        public int WarteSekunden = 20;

        /// <summary>Wiederholungen bei einem Netzfehler.</summary>
        public int Wiederholungen = 1;

        /// <summary>Nachfrist in Tagen ohne erreichbaren Server.</summary>
        public int NachfristTage = 3;

        /// <summary>Probezeit ohne Anmeldung.</summary>
        public bool Probezeit = true;

        /// <summary>Ab wie vielen Resttagen der Probezeit der Hinweis erscheint.</summary>
        public int ProbezeitHinweisRestTage = 5;

        /// <summary>Ihre Protokollierung, erhält jeweils eine Zeile.</summary>
        public Action<string> Protokoll;

        /// <summary>Frühere Namen des Programms.</summary>
        public string[] AlteNamen;

        // Bausteine für die eigene Optik und eigene Meldungen.
        public Action<Form, Button, Button, LinkLabel> Gestalten;
        public Action<string, string, MessageBoxIcon> Melden;

        // Abfrage der Probezeit, Nachfrage und Uhr.
        public Func<Task<OnlineLicenseManager.Probezeitantwort>> Probeabfrage;
        public Func<string, string, bool> ProbezeitFragen;
        public Func<DateTime> Heute;
    }
}
