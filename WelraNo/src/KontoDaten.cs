/*
 * Holds account state as a plain mutable set of auto-properties with no logic or checks. Every
 * value starts at its type's default (null strings, zero counts, false flags, a null time) until a
 * caller assigns it.
 */
namespace WelraNo
{
    public sealed class KontoDaten
    {
        public string Server { get; set; }
        public string Email { get; set; }
        public string Token { get; set; }
        public string Salz { get; set; }
        public string TresorPfad { get; set; }
        public int Version { get; set; }
        public bool LokalGeaendert { get; set; }
        public string Geraetename { get; set; }
        /// <summary>
        /// Nullable, so "never set" is distinct from every real DateTime value.
        /// </summary>
        public System.DateTime? ZuletztAbgeglichen { get; set; }
        public string AusstehendBisher { get; set; }
        public string AusstehendSalz { get; set; }
        public string AusstehendNeu { get; set; }
        public bool AusstehendNurMitEingabe { get; set; }

        public bool ZweiterFaktor { get; set; }
        public int Aenderungen { get; set; }
        public int WechselOhneHochladen { get; set; }

        public bool AbgemeldetNachWechsel { get; set; }

        public bool AbgemeldetGrundOffen { get; set; }

        public bool Gesperrt { get; set; }
        /// <summary>
        /// Parameterless and empty, so an instance can be created first and have its properties
        /// assigned one by one afterwards.
        /// </summary>
        public KontoDaten()
        {
        }
    }
}
