namespace WelraNo.Abgleich
{
    /// <summary>
    /// Wie der Tresor geöffnet wurde.
    /// </summary>
    public enum AnmeldeArt
    {
        /// <summary>
        /// With no explicit values, Hauptpasswort is 0, the value of any AnmeldeArt left unset.
        /// </summary>
        Hauptpasswort,
        Hello,
        /// <summary>Handy-Schlüssel über das lokale Netz.</summary>
        Handy,
        /// <summary>Eingabe eines Schlüssels per Hand.</summary>
        Code,
        Fingerabdruck,
        /// <summary>Öffnen mit dem Notfall-Blatt.</summary>
        Notfall,
    }
}
