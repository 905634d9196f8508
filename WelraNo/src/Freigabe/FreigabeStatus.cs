namespace WelraNo.Freigabe
{
    /// <summary>
    /// Was aus einem Freigabe-Auftrag geworden ist.
    /// </summary>
    public enum FreigabeStatus
    {
        /// <summary>
        /// Explicit numbers keep each member's value fixed even if members are reordered.
        /// </summary>
        Offen = 0,
        Beantwortet = 1,
        Abgelehnt = 2,
        Abgeholt = 3,
        Abgelaufen = 4,
    }
}
