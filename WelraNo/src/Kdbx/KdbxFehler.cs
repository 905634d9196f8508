using System;

namespace WelraNo.Kdbx
{
    /// <summary>Fehler beim Öffnen oder Anlegen eines KDBX-Tresors, mit einer deutschen Erklärung.</summary>
    public sealed class KdbxFehler : Exception
    {
        public KdbxFehler(KdbxFehlerArt art, string meldung) : base(meldung)
        {
            Art = art;
        }

        /// <summary>
        /// Lets callers tell a wrong password from a damaged or unsupported file.
        /// </summary>
        public KdbxFehlerArt Art { get; }
    }
}
