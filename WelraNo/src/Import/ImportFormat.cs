namespace WelraNo.Import
{
    /// <summary>
    /// Unterstützte Importformate: Norton Password Manager, Chrome/Edge-CSV,
    /// Firefox, Bitwarden (JSON) und KeePass-XML.
    /// </summary>
    public enum ImportFormat
    {
        /// <summary>
        /// Norton is 0, so an ImportFormat left unset reads as Norton.
        /// </summary>
        Norton,
        ChromeEdge,
        Firefox,
        Bitwarden,
        KeePass
    }
}
