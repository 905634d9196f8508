namespace WelraNo.App
{
    /// <summary>Wie ein Tresor entsperrt wird: das Hauptpasswort oder einer der schnellen Wege.</summary>
    internal enum EntsperrWeg
    {
        Hauptpasswort,
        Hello,
        Handy,
        Code,
    }

    /// <summary>Der Ausgang eines Entsperrversuchs mit einem Schlüssel.</summary>
    internal enum EntsperrErgebnis
    {
        Offen,
        /// <summary>The key does not open the vault.</summary>
        Falsch,
        /// <summary>The window was locked while the vault was opening, or nothing was tried.</summary>
        Gesperrt,
        Fehler,
        /// <summary>The operator has blocked the account.</summary>
        Betreiber,
        Beschaeftigt,
        Integritaet,
        Geloescht,
    }

    internal enum HelloErgebnis
    {
        Offen,
        Beschaeftigt,
        NurHauptpasswort,
        NichtEingerichtet,
        Abgebrochen,
        /// <summary>The Windows key is gone; the way was removed.</summary>
        Ungueltig,
        Fehler,
        /// <summary>The signature does not open the stored entry.</summary>
        Falsch,
        /// <summary>The stored key no longer fits the vault.</summary>
        Veraltet,
        Betreiber,
    }

    internal enum HandyErgebnis
    {
        Offen,
        Beschaeftigt,
        NurHauptpasswort,
        Abgebrochen,
        /// <summary>The phone answered with a key that does not open this vault.</summary>
        AnderesPasswort,
        Betreiber,
        Fehler,
        Abgelehnt,
        /// <summary>The answer does not belong to this request.</summary>
        Ungueltig,
        Abgelaufen,
        NichtGekoppelt,
        KeinKonto,
        Offline,
        Gebremst,
        NichtAngemeldet,
    }

    internal enum CodeErgebnis
    {
        Offen,
        Beschaeftigt,
        Fehler,
        NurHauptpasswort,
        NichtEingerichtet,
        Falsch,
        Veraltet,
        Betreiber,
    }

    /// <summary>Warum Windows Hello nicht signiert hat.</summary>
    internal enum HelloStatus
    {
        /// <summary>The user cancelled or chose the password instead.</summary>
        Abgebrochen,
        NichtGefunden,
        /// <summary>Windows locked the PIN after too many wrong entries.</summary>
        Gesperrt,
        Fehler,
    }

    internal enum WegZustand
    {
        Eingerichtet,
        NichtEingerichtet,
        /// <summary>Cannot be set up here; the reason comes with it.</summary>
        Gesperrt,
    }

    /// <summary>Das Ergebnis der Prüfung eines Codes aus der Authentifizierungs-App.</summary>
    internal enum CodePruefung
    {
        Richtig,
        /// <summary>Same value as Richtig; the setup dialog uses this name.</summary>
        Stimmt = Richtig,
        Falsch,
        /// <summary>The code's time step was already used.</summary>
        Wiederholt,
    }
}
