namespace WelraNo.App
{
    /// <summary>Die Seiten des Fensters Konto und Abgleich.</summary>
    internal enum KontoSeite
    {
        Wahl,
        Registrieren,
        Code,
        Anmelden,
        Verbunden
    }
}
