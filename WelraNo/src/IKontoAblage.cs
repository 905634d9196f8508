/*
 * Contract for storing account data: loading, saving, updating through a callback that returns a
 * flag, and deleting.
 */
using System;

namespace WelraNo
{
    /// <summary>
    /// Ablage der Kontodaten.
    /// </summary>
    public interface IKontoAblage
    {
        KontoDaten Laden();
        void Speichern(KontoDaten daten);
        bool Aktualisieren(Func<KontoDaten, bool> aenderung);
        void Loeschen();
    }
}
