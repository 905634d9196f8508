namespace WelraNo.Kdbx
{
    /// <summary>
    /// Warum eine KDBX-Datei nicht aufging. Die Hülle sagt dem Nutzer je Art
    /// anderes (Falsches Passwort -> erneut versuchen; Beschädigt -> Datei ersetzen).
    /// </summary>
    public enum KdbxFehlerArt
    {
        /// <summary>
        /// Numbering is implicit from 0, so adding a kind anywhere but the end changes later
        /// values.
        /// </summary>
        FalschesHauptpasswort,
        Beschaedigt,
        NichtUnterstuetzt,
        /// <summary>Notfall-Blatt gehört zu einem anderen Tresor als diesem.</summary>
        NotfallblattPasstNicht,
    }
}
