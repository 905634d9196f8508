using System;
using System.Security.Principal;

namespace WelraNo.Browser
{
    /// <summary>
    /// Kennung eines Windows-Kontos: die SID; wo die Plattform sie nicht liefert
    /// (Mono wirft NotImplementedException), der Kontoname. Programm und Brücke benennen damit
    /// die Leitung und vergleichen damit das Konto hinter ihr.
    /// </summary>
    public static class Kontokennung
    {
        /// <summary>Die Kennung des angemeldeten Kontos.</summary>
        public static string Aktuell()
        {
            using (WindowsIdentity wer = WindowsIdentity.GetCurrent())
            {
                return Von(wer);
            }
        }

        /// <summary>Die Kennung des Kontos einer Identität; null, wo sie keine SID hat.</summary>
        public static string Von(WindowsIdentity wer)
        {
            try { return wer.User?.Value; }
            catch (NotImplementedException) { return wer.Name; }
        }
    }
}
