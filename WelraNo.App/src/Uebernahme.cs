/*
 * Result holder: an error text, a kind, and an Eintrag.
 */
using PribeNex;
using WelraNo.Tresore;

namespace WelraNo.App
{
    internal sealed class Uebernahme
    {
        internal string Fehler;
        internal string Art;
        internal Eintrag Eintrag;
    }
}
