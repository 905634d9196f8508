using System;
using System.Security.Principal;

namespace WelraNo.App
{
    /// <summary>
    /// Kennung des angemeldeten Windows-Kontos: die SID; wo die Plattform sie nicht liefert
    /// (Mono wirft NotImplementedException), der Kontoname.
    /// </summary>
    internal static class Kontokennung
    {
        internal static string Aktuell()
        {
            using (WindowsIdentity wer = WindowsIdentity.GetCurrent())
            {
                try { return wer.User.Value; }
                catch (NotImplementedException) { return wer.Name; }
            }
        }
    }
}
