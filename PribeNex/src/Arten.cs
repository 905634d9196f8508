using System.Collections.Generic;
using System.Threading;

namespace PribeNex
{
    /// <summary>Art einer Meldung: bestimmt Farbe, Zeichen und Breite des Fensters.</summary>
    public enum Meldungsart
    {
        Hinweis,
        Frage,
        Warnung,
        Fehler,
        /// <summary>Längerer erklärender Text in einem breiteren Fenster mit „Schließen“.</summary>
        Erklaerung
    }

    /// <summary>Liest den Text einer Datei mit bestimmten Endungen, siehe <see cref="Textauszug.Registriere"/>.</summary>
    public interface ITextextraktor
    {
        /// <summary>Die Endungen mit Punkt, zum Beispiel ".doc".</summary>
        IEnumerable<string> Endungen { get; }

        string Lies(string pfad, CancellationToken abbruch);
    }

    /// <summary>Was der Lizenzserver zu einer portablen Lizenz sagt (<see cref="PortabelLizenz.FrageLizenzAsync"/>).</summary>
    public enum PortabelServerurteil
    {
        Gueltig,
        Gesperrt,
        KeineAntwort
    }

    // No code of the library or the program names a member of the three kinds below; the code
    // that produces pictures and packages is not part of this library's sources.

    /// <summary>Art eines Bildes in <see cref="Bildbefund"/> und <see cref="VerkleinertesBild"/>.</summary>
    public enum Bildart
    {
    }

    /// <summary>Grund eines <see cref="BildFehler"/>.</summary>
    public enum BildFehlerArt
    {
    }

    /// <summary>Grund eines <see cref="PaketFehler"/>.</summary>
    public enum PaketFehlerArt
    {
    }
}
