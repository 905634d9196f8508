using System;
using System.Net.Http;
using System.Threading.Tasks;
using WelraNo.Tresore;
using Newtonsoft.Json.Linq;

namespace WelraNo.Abgleich
{
    /// <summary>Ausgang eines Abgleichgangs.</summary>
    public sealed class AbgleichErgebnis
    {
        /// <summary>
        /// These are plain fields with no defaults, so flags start false and references start null.
        /// </summary>
        public AbgleichZustand Zustand;
        public ZusammenfuehrungsErgebnis Zusammenfuehrung;
        public ServerDatei Fremd;
        public string Text;
        public bool SchluesselwechselOffen;
        public bool EigenerWechsel;
        public bool WoerterNeu;
        public bool NotfalldateiFehlt;
        public bool HauptpasswortAnderswo;
    }

    /// <summary>
    /// Die anzeigefähigen Texte des Abgleichs.
    /// </summary>
    public sealed class AbgleichTexte
    {
        /// <summary>
        /// These are default texts. The fields are writable, so each instance can replace them.
        /// </summary>
        public string StandAendertSichLaufend = "Der Stand auf dem Server ändert sich gerade laufend. Der nächste Abgleich versucht es wieder.";
        public string ServerdateiUnlesbar = "Die Datei auf dem Server ließ sich nicht lesen.";
        public string TresordateiUnlesbar = "Die Tresordatei ließ sich zum Hochladen nicht lesen.";
        public string ZusammengefuehrtNichtGespeichert = "Der zusammengeführte Stand ließ sich nicht speichern.";
        public string ServeradresseUnbrauchbar = "Die gespeicherte Serveradresse ist nicht brauchbar. Melde dich neu an.";
    }

    /// <summary>Die Tür und die Fähigkeiten des Abgleichs unter einer offenen Maske.</summary>
    public sealed class AbgleichAnbindung
    {
        /// <summary>
        /// These four members have no default and stay null until set. The delegates below do have
        /// defaults: NochOffen gives true, Speichert and FensterOffen give false, and
        /// BisherigerSchluessel gives null.
        /// </summary>
        public string Pfad;
        public Tresor Offen;
        public Func<byte[]> Schluessel;
        public Func<Task<bool>> LokalSpeichern;

        /// <summary>Ob die Maske noch offen ist.</summary>
        public Func<bool> NochOffen = () => true;

        /// <summary>Ob gerade gespeichert wird.</summary>
        public Func<bool> Speichert = () => false;

        /// <summary>Ob die Maske das Fenster zeigt.</summary>
        public Func<bool> FensterOffen = () => false;

        /// <summary>
        /// Der bisherige Schlüssel, sofern vorhanden.
        /// </summary>
        public Func<byte[]> BisherigerSchluessel = () => null;

        /// <summary>Ablage für den Verlauf, wo vorhanden.</summary>
        public IVerlaufAblage Verlauf;
    }
}
