namespace WelraNo.Tresore
{
    /// <summary>
    /// Wie der Zugang ausfällt, also welche Felder der Eintrag trägt.
    /// </summary>
    public enum EintragsArt
    {
        /// <summary>
        /// Anmeldung is 0, so an EintragsArt left unset is treated as Anmeldung.
        /// </summary>
        Anmeldung,
        Notiz,
        Zahlungskarte,
        Identitaet
    }
}
