namespace WelraNo.Abgleich
{
    /// <summary>
    /// Was die Zeile im Bereich Abgleich zeigt.
    /// </summary>
    public enum AbgleichZustand
    {
        /// <summary>Kein Speicher angebunden.</summary>
        KeinKonto = 0,
        /// <summary>
        /// Members after KeinKonto = 0 are numbered implicitly, so inserting one here shifts every
        /// later value.
        /// </summary>
        Aktuell,
        Hochgeladen,
        Zusammengefuehrt,
        /// <summary>Dienst nicht erreichbar.</summary>
        Offline,
        Abgemeldet,
        /// <summary>Hauptpasswort anderswo geändert, hier noch eines, das nicht mehr passt.</summary>
        NeuesHauptpasswort,
        Fehler,
        Abgebrochen,
        Verschoben,
        Gesperrt,
    }
}
