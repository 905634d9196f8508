namespace WelraNo.Sicherheit
{
    /// <summary>
    /// Art eines Befundes aus der Passwort-Überwachung.
    /// </summary>
    public enum BefundArt
    {
        /// <summary>
        /// This Schwach is a finding kind, separate from Staerke.Schwach.
        /// </summary>
        Schwach,
        Doppelt,
        Alt,
        KeinHttps,
        Abgelaufen,
        LaeuftBald,
        Datenleck,
    }
}
