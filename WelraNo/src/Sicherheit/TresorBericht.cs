using WelraNo.Tresore;

namespace WelraNo.Sicherheit {
    /// <summary>Ein Befund des Sicherheitsberichts zu einem Eintrag.</summary>
    public sealed class Befund {

        public Befund(Eintrag eintrag, BefundArt art, string text)
            { Eintrag = eintrag; Art = art; Text = text; }

        public Eintrag  Eintrag { get; }
        /// <summary>
        /// Art enters Schluessel by its enum name, so a key ends in "|KeinHttps", for example.
        /// Renaming a member changes the keys of findings that were already dismissed.
        /// </summary>
        public BefundArt Art    { get; }
        public string   Text    { get; }

        /// <summary>Merkzeichen für „dieser Befund wurde verworfen".</summary>
        /// <remarks>
        /// Nur Eintrag und Art, nicht der Text: So bleibt ein verworfener Befund verworfen,
        /// auch wenn sich sein Text ändert.
        /// </remarks>
        public string Schluessel => Eintrag.Kennung + "|" + Art;

        /// <summary>Ob der Befund das Passwort des Eintrags betrifft.</summary>
        public bool BetrifftPasswort => Art != BefundArt.KeinHttps;
    }

    public sealed class BerichtOptionen {
        public int AlterGrenzeTage    { get; set; } = 365;
        /// <summary>Wie weit vor dem Ablauf gewarnt wird.</summary>
        public int AblaufVorlaufTage  { get; set; } = 14;
    }
}
