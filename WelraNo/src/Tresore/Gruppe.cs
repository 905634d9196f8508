/*
 * Wraps a KDBX group XML element without copying it and exposes its Name and UUID text, each empty
 * when the child element is missing.
 */
using System.Xml.Linq;

namespace WelraNo.Tresore
{
    public sealed class Gruppe
    {
        public XElement Element { get; }

        internal Gruppe(XElement element)
        {
            Element = element;
        }

        public string Name { get { return (string)Element.Element("Name") ?? string.Empty; } }
        public string Kennung { get { return (string)Element.Element("UUID") ?? string.Empty; } }
    }
}
