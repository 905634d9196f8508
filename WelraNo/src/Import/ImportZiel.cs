/*
 * Lists what each source field of an import can be mapped to in the target format.
 */
namespace WelraNo.Import
{
    /// <summary>
    /// Was ein Quellfeld im Zielformat werden soll.
    /// </summary>
    public enum ImportZiel
    {
        /// <summary>
        /// As the first member, Ignorieren has value 0, so it is the default for any unset mapping.
        /// </summary>
        Ignorieren,
        Titel,
        Benutzer,
        Passwort,
        Webseite,
        Notizen,
        Karteninhaber,
        Kartennummer,
        AblaufMonat,
        AblaufJahr,
        Pruefnummer,
        Pin,
        Zusatz,
        Gruppe,
        Totp,
        Favorit,
        Erstellt,
        Geaendert,
        Verwendet,
    }
}
