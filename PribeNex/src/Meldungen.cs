/*
 * Holds default German captions for message buttons, and immutable button descriptions that pair a
 * caption with the dialog result it returns and an optional symbol.
 */
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Beschriftungen der Knöpfe in Meldungen.
    /// </summary>
    public sealed class Meldungstexte
    {
        /// <summary>
        /// Public writable fields, so each instance can replace these defaults.
        /// </summary>
        public string Ok = "OK";
        public string Ja = "Ja";
        public string Nein = "Nein";
        public string Abbrechen = "Abbrechen";
        public string Schliessen = "Schließen";
        public string Wiederholen = "Wiederholen";
        public string Ignorieren = "Ignorieren";
        public string Beenden = "Beenden";
    }

    public sealed class Meldungsknopf
    {
        public Meldungsknopf(string text, DialogResult ergebnis, string symbol = null)
        {
            // A null caption becomes empty, so Text is never null; Symbol may stay null.
            Text = text ?? string.Empty;
            Ergebnis = ergebnis;
            Symbol = symbol;
        }

        public string Text { get; }
        public DialogResult Ergebnis { get; }
        public string Symbol { get; }
    }
}
