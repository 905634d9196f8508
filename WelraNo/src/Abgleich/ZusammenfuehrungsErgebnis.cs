/*
 * Holds counts of what merging two versions of a vault changed, and Geaendert reports whether the
 * merge changed anything at all.
 */
using WelraNo.Kdbx;
using WelraNo.Sicherheit;

namespace WelraNo.Abgleich
{
    // Zählt, was eine Zusammenführung zweier Fassungen desselben Tresors geändert hat.
    public sealed class ZusammenfuehrungsErgebnis
    {
        public int Neu;
        public int Aktualisiert;
        public int Geloescht;
        public int Verschoben;
        public int Gruppen;
        public bool MetaGeaendert;

        public bool Geaendert
        {
            // True if any counter is above zero or the metadata changed; for example, all counters
            // at 0 with MetaGeaendert set still gives true.
            get { return Neu + Aktualisiert + Geloescht + Verschoben + Gruppen > 0 || MetaGeaendert; }
        }
    }
}
