using System.Collections.Generic;

namespace WelraNo.Abgleich
{
    /// <summary>
    /// Wo die Anmeldungen für den Verlauf liegen.
    ///
    /// Der Kern spricht nur mit dieser Form; die jeweilige Hülle liefert
    /// eine Umsetzung.
    /// </summary>
    public interface IVerlaufAblage
    {
        /// <summary>Alle bekannten Anmeldungen, in der Reihenfolge ihres Hinzufügens.</summary>
        IReadOnlyList<AnmeldeEreignis> Alle();

        /// <summary>Hängt ein Ereignis an.</summary>
        void Hinzufuegen(AnmeldeEreignis e);

        /// <summary>Alle, die noch nicht hochgeladen sind, in der Reihenfolge ihres Hinzufügens.</summary>
        IReadOnlyList<AnmeldeEreignis> Ausstehend();

        /// <summary>
        /// Setzt die Kennungen auf hochgeladen.
        /// </summary>
        void AlsHochgeladenMarkieren(IEnumerable<string> kennungen);

        /// <summary>
        /// Kürzt den Verlauf bezogen auf den angegebenen Zeitpunkt.
        /// </summary>
        void Kuerzen(System.DateTime jetztUtc);
    }
}
