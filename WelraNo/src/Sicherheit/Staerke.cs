namespace WelraNo.Sicherheit
{
    /// <summary>
    /// Drei-Stufen-Bewertung eines Passworts.
    /// </summary>
    public enum Staerke
    {
        /// <summary>
        /// Members run from weakest to strongest, so comparing with &lt; ranks strength.
        /// </summary>
        Schwach,
        Mittel,
        Stark
    }
}
