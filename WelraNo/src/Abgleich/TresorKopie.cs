using System;
using System.Linq;
using System.Xml.Linq;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;

namespace WelraNo.Abgleich
{
    // Kopien eines Teilbaums für den Abgleich. Geschützte Werte werden als eigene Kopien an die kopierten Knoten gehängt.
    internal static class TresorKopie
    {
        // Die Kopie mit eigenen, geschützten Anmerkungen.
        internal static XElement Kopieren(XElement quelle)
        {
            return Kopieren(quelle, null);
        }

        // Wie Kopieren, schreibt aber jeden Verweis der Kopie über das Anhang-Abbild. Kann der Tresor ein Bild nicht liefern, entfällt das Binary-Element, statt auf einen nicht mitgekommenen Platz zu zeigen.
        internal static XElement Kopieren(XElement quelle, Func<string, string> anhangBild)
        {
            // The copy constructor does not carry annotations, which is why the protected values
            // are copied by index. Both lists walk identical trees in document order, so index i
            // names the same node in each.
            XElement kopie = new XElement(quelle);
            // Die Reihenfolge aller Knoten ist in Quelle und Kopie gleich; die Annotationen werden über sie zugeordnet.
            var quellen = quelle.DescendantsAndSelf().ToList();
            var ziele = kopie.DescendantsAndSelf().ToList();
            for (int i = 0; i < quellen.Count; i++)
            {
                GeschuetzterWert wert = quellen[i].Annotation<GeschuetzterWert>();
                if (wert != null)
                    ziele[i].AddAnnotation(wert.Kopie());
            }
            // Verweise auf Anhänge bekommen den neuen Platz; Anhänge ohne Platz werden entfernt.
            if (anhangBild != null)
            {
                var tote = new System.Collections.Generic.List<XElement>();
                // Only Value elements with a Ref attribute directly under a Binary are remapped;
                // all others keep their content.
                foreach (XElement wert in kopie.DescendantsAndSelf("Value"))
                {
                    XAttribute platz = wert.Attribute("Ref");
                    if (platz == null || wert.Parent == null || wert.Parent.Name != "Binary")
                        continue;
                    string neu = anhangBild(platz.Value);
                    if (neu == null)
                        tote.Add(wert.Parent);
                    else
                        platz.Value = neu;
                }
                // Removal waits until the loop is done, because removing during it would change
                // the tree the lazy query is still walking.
                foreach (XElement binary in tote)
                    binary.Remove();
            }
            return kopie;
        }

        // Entfernt die Annotationen einer nicht mehr gebrauchten Kopie.
        internal static void Freigeben(XElement element)
        {
            // The list is a snapshot taken before any annotations are cleared.
            foreach (XElement knoten in element.DescendantsAndSelf().ToList())
                KdbxXml.AnnotationLeeren(knoten);
        }
    }
}
