using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using WelraNo.Sicherheit;
using Sodium;

namespace WelraNo.Kdbx
{
    /// <summary>
    /// Kleine Bausteine für den XML-Inhalt eines KDBX-Tresors.
    /// </summary>
    internal static class KdbxXml
    {
        /// <summary>Setzt den Text eines Kindelements und legt es an, wenn es fehlt.</summary>
        internal static void SetzeKind(XElement eltern, string name, string wert)
        {
            var kind = eltern.Element(name);
            if (kind == null)
            {
                eltern.Add(new XElement(name, wert ?? string.Empty));
            }
            else
            {
                kind.Value = wert ?? string.Empty;
            }
        }

        /// <summary>Gibt den geschützten Wert am Knoten frei und entfernt ihn.</summary>
        internal static void AnnotationLeeren(XElement knoten)
        {
            var wert = knoten.Annotation<GeschuetzterWert>();
            if (wert == null)
            {
                return;
            }

            wert.Dispose();
            knoten.RemoveAnnotations<GeschuetzterWert>();
        }

        /// <summary>
        /// Das Value-Element von CustomData/Item mit diesem Key unter Meta oder einem Eintrag; mit
        /// anlegen wird es bei Bedarf erzeugt, sonst ist es null, wenn es fehlt. Ein neues
        /// CustomData steht vor History, wie es das Format vorsieht.
        /// </summary>
        internal static XElement CustomDataWert(XElement eltern, string schluessel, bool anlegen)
        {
            var daten = eltern.Element("CustomData");
            var item = daten?.Elements("Item").FirstOrDefault(i => (string)i.Element("Key") == schluessel);
            if (item?.Element("Value") != null || !anlegen)
            {
                return item?.Element("Value");
            }

            if (daten == null)
            {
                daten = new XElement("CustomData");
                var verlauf = eltern.Element("History");
                if (verlauf != null)
                {
                    verlauf.AddBeforeSelf(daten);
                }
                else
                {
                    eltern.Add(daten);
                }
            }

            if (item == null)
            {
                item = new XElement("Item", new XElement("Key", schluessel));
                daten.Add(item);
            }

            var wert = new XElement("Value");
            item.Element("Key").AddAfterSelf(wert);
            return wert;
        }

        /// <summary>Der Wert eines Eintrags unter CustomData; null, wenn er fehlt.</summary>
        internal static string LiesCustomData(XElement eintrag, string schluessel)
        {
            return (string)CustomDataWert(eintrag, schluessel, false);
        }

        /// <summary>Setzt einen Wert unter CustomData des Eintrags.</summary>
        internal static void SetzeCustomData(XElement eintrag, string schluessel, string wert)
        {
            CustomDataWert(eintrag, schluessel, true).Value = wert ?? string.Empty;
        }

        /// <summary>
        /// A new group; the caller adds EnableAutoType and EnableSearching where it needs them.
        /// </summary>
        internal static XElement NeueGruppe(string name, int symbol)
        {
            return new XElement("Group",
                new XElement("UUID", NeueUuid()),
                new XElement("Name", NurGueltigeZeichen(name)),
                new XElement("Notes"),
                new XElement("IconID", symbol),
                NeueZeiten(),
                new XElement("IsExpanded", "True"),
                new XElement("DefaultAutoTypeSequence"),
                new XElement("LastTopVisibleEntry", "AAAAAAAAAAAAAAAAAAAAAA=="));
        }

        /// <summary>16 Zufallsbytes in Base64.</summary>
        internal static string NeueUuid()
        {
            return Convert.ToBase64String(SodiumCore.GetRandomBytes(16));
        }

        /// <summary>Times mit der jetzigen Zeit, ohne Ablauf.</summary>
        internal static XElement NeueZeiten()
        {
            var jetzt = KdbxZeit.Jetzt();
            return new XElement("Times",
                new XElement("CreationTime", jetzt),
                new XElement("LastModificationTime", jetzt),
                new XElement("LastAccessTime", jetzt),
                new XElement("ExpiryTime", jetzt),
                new XElement("Expires", "False"),
                new XElement("UsageCount", "0"),
                new XElement("LocationChanged", jetzt));
        }

        /// <summary>Der Text ohne Zeichen, die XML 1.0 nicht erlaubt; null wird leer.</summary>
        internal static string NurGueltigeZeichen(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                if (XmlConvert.IsXmlChar(text[i]))
                {
                    sb.Append(text[i]);
                }
                else if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
                {
                    sb.Append(text[i]).Append(text[i + 1]);
                    i++;
                }
            }

            return sb.ToString();
        }
    }
}
