namespace WelraNo.Tresore
{
    /// <summary>
    /// Die Feldnamen, unter denen ein Eintrag seine Standardfelder speichert.
    /// </summary>
    public static class Felder
    {
        /// <summary>
        /// The strings are the stored keys, so changing one no longer finds fields saved under the
        /// old key.
        /// </summary>
        public const string Titel = "Title";
        public const string Benutzer = "UserName";
        public const string Passwort = "Password";
        public const string Webseite = "URL";
        public const string Notizen = "Notes";
    }
}
