namespace WelraNo.Sicherheit
{
    /// <summary>RFC 6238 erlaubt diese drei Hash-Verfahren; Pflicht ist nur
    /// SHA-1, die anderen sind optional.</summary>
    public enum TotpAlgorithmus
    {
        /// <summary>
        /// Sha1 is 0, so a TotpAlgorithmus left unset picks the mandatory SHA-1.
        /// </summary>
        Sha1,
        Sha256,
        Sha512
    }
}
