using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WelraNo.Kdbx
{
    /// <summary>
    /// Das Variantenverzeichnis von KDBX 4 (VariantDictionary): Version, dann je Wert Typ, Name
    /// und Inhalt, am Ende ein Nullbyte.
    /// </summary>
    internal sealed class VariantenListe
    {
        internal const byte TypUInt32 = 0x04;
        internal const byte TypUInt64 = 0x05;
        internal const byte TypBool = 0x08;
        internal const byte TypInt32 = 0x0C;
        internal const byte TypInt64 = 0x0D;
        internal const byte TypText = 0x18;
        internal const byte TypBytes = 0x42;

        private const ushort Version = 0x0100;

        // Insertion order is kept, so ZuBytes writes the values in the order they were set.
        private readonly List<KeyValuePair<string, Tuple<byte, byte[]>>> _werte =
            new List<KeyValuePair<string, Tuple<byte, byte[]>>>();

        /// <summary>Die Namen aller Werte.</summary>
        internal IEnumerable<string> Namen
        {
            get { foreach (var w in _werte) yield return w.Key; }
        }

        /// <summary>
        /// A truncated list throws EndOfStreamException, an unknown major version or value type a
        /// KdbxFehler.
        /// </summary>
        internal static VariantenListe Lesen(byte[] daten)
        {
            var liste = new VariantenListe();
            using (var r = new BinaryReader(new MemoryStream(daten, false)))
            {
                // Only the major version (high byte) has to match; a newer minor version stays
                // readable.
                if ((r.ReadUInt16() & 0xFF00) != (Version & 0xFF00))
                {
                    throw new KdbxFehler(KdbxFehlerArt.NichtUnterstuetzt, "Die Angaben zur Schlüsselableitung haben ein unbekanntes Format.");
                }

                while (true)
                {
                    var typ = r.ReadByte();
                    if (typ == 0)
                    {
                        return liste;
                    }

                    var name = Encoding.UTF8.GetString(Feld(r));
                    var wert = Feld(r);
                    int erwartet;
                    switch (typ)
                    {
                        case TypUInt32: case TypInt32: erwartet = 4; break;
                        case TypUInt64: case TypInt64: erwartet = 8; break;
                        case TypBool: erwartet = 1; break;
                        case TypText: case TypBytes: erwartet = wert.Length; break;
                        default: throw new KdbxFehler(KdbxFehlerArt.NichtUnterstuetzt, "Die Angaben zur Schlüsselableitung enthalten einen unbekannten Werttyp.");
                    }

                    if (wert.Length != erwartet)
                    {
                        throw new FormatException("Ein Wert der Schlüsselableitung hat die falsche Länge.");
                    }

                    liste.Setzen(name, typ, wert);
                }
            }
        }

        internal byte[] ZuBytes()
        {
            using (var aus = new MemoryStream())
            using (var w = new BinaryWriter(aus))
            {
                w.Write(Version);
                foreach (var eintrag in _werte)
                {
                    var name = Encoding.UTF8.GetBytes(eintrag.Key);
                    w.Write(eintrag.Value.Item1);
                    w.Write(name.Length);
                    w.Write(name);
                    w.Write(eintrag.Value.Item2.Length);
                    w.Write(eintrag.Value.Item2);
                }

                w.Write((byte)0);
                w.Flush();
                return aus.ToArray();
            }
        }

        /// <summary>Setzt einen Wert; ein vorhandener gleichen Namens wird ersetzt.</summary>
        internal void Setzen(string name, byte typ, byte[] wert)
        {
            var neu = new KeyValuePair<string, Tuple<byte, byte[]>>(name, Tuple.Create(typ, wert));
            var i = _werte.FindIndex(w => w.Key == name);
            if (i >= 0)
            {
                _werte[i] = neu;
            }
            else
            {
                _werte.Add(neu);
            }
        }

        /// <summary>Der Inhalt eines Wertes, wenn er den erwarteten Typ hat; sonst null.</summary>
        internal byte[] Wert(string name, byte typ)
        {
            var eintrag = _werte.Find(w => w.Key == name);
            return eintrag.Value != null && eintrag.Value.Item1 == typ ? eintrag.Value.Item2 : null;
        }

        private static byte[] Feld(BinaryReader r)
        {
            var laenge = r.ReadInt32();
            // The length is checked against the bytes left, so a forged value cannot force a large
            // allocation.
            if (laenge < 0 || laenge > r.BaseStream.Length - r.BaseStream.Position)
            {
                throw new EndOfStreamException();
            }

            return r.ReadBytes(laenge);
        }
    }
}
