/*
 * Writes and reads whole KDBX 4 vault files as byte arrays. Writing renews the KDF salt, derives
 * the key with Argon2, builds the outer header and appends its SHA-256 and HMAC. It then packs the
 * inner header and XML with GZip, encrypts them with AES-CBC and wraps the result in HMAC blocks.
 * Reading walks the same steps backwards: header checksum, then the header HMAC to detect a wrong
 * password, then every block MAC before any decryption. Keys and plaintext buffers are wiped in
 * finally blocks as each step finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Sodium;

namespace WelraNo.Kdbx
{
    /// <summary>
    /// Das Containerformat KDBX 4.0: Dateikopf, Kopf-Prüfsumme, HMAC-Blöcke, verschlüsselter Inhalt, innerer Schutz.
    /// </summary>
    public static class KdbxDatei
    {
        private const uint Signatur1 = 0x9AA2D903;
        private const uint Signatur2 = 0xB54BFB67;
        /// <summary>
        /// Only the major version is checked when reading; the minor version is written but
        /// otherwise only appears in the error message.
        /// </summary>
        private const ushort VersionHaupt = 4;
        private const ushort VersionNeben = 1;

        // Feldkennungen des Dateikopfes.
        private const byte FeldEnde = 0x00;
        /// <summary>
        /// Reading skips header field IDs it does not know, and writing uses only the IDs listed
        /// here.
        /// </summary>
        private const byte FeldVerschluesselung = 0x02;
        private const byte FeldKompression = 0x03;
        private const byte FeldHauptsalz = 0x04;
        private const byte FeldIv = 0x07;
        private const byte FeldKdf = 0x0B;
        private const byte FeldOeffentlich = 0x0C;

        // Feldkennungen des inneren Kopfes.
        private const byte InnenEnde = 0x00;
        /// <summary>
        /// Unknown inner header IDs are ignored when reading; each InnenAnhang field becomes one
        /// attachment, in file order.
        /// </summary>
        private const byte InnenStromArt = 0x01;
        private const byte InnenStromSchluessel = 0x02;
        private const byte InnenAnhang = 0x03;

        /// <summary>AES-256-CBC in PKCS7.</summary>
        private static readonly byte[] Aes256Kennung =
        {
            0x31, 0xC1, 0xF2, 0xE6, 0xBF, 0x71, 0x43, 0x50, 0xBE, 0x58, 0x05, 0x21, 0x6A, 0xFC, 0x5A, 0xFF
        };

        /// <summary>
        /// Returns the complete file bytes and changes the vault as a side effect: tresor.Kdf is
        /// replaced with the result of MitNeuemSalz before the header is built. The header
        /// therefore records the same parameters the derivation uses.
        /// </summary>
        public static byte[] Schreiben(Tresor tresor, byte[] zusammengesetzterSchluessel)
        {
            if (tresor == null)
            {
                throw new ArgumentNullException(nameof(tresor));
            }

            if (zusammengesetzterSchluessel == null)
            {
                throw new ArgumentNullException(nameof(zusammengesetzterSchluessel));
            }

            tresor.Kdf = tresor.Kdf.MitNeuemSalz();
            // Master salt, AES IV and inner stream key are new random values on every save.
            var hauptsalz = SodiumCore.GetRandomBytes(32);
            var iv = SodiumCore.GetRandomBytes(16);
            var stromSchluessel = SodiumCore.GetRandomBytes(64);

            var kopf = KopfSchreiben(tresor, hauptsalz, iv);
            var transformiert = Argon2.Ableiten(zusammengesetzterSchluessel, tresor.Kdf);
            byte[] schluessel = null;
            byte[] hmacSchluessel = null;
            try
            {
                SchluesselBilden(hauptsalz, transformiert, out schluessel, out hmacSchluessel);

                using (var aus = new MemoryStream())
                {
                    aus.Write(kopf, 0, kopf.Length);
                    // Header, SHA-256 and HMAC come in this order; the reader expects exactly 32
                    // plus 32 bytes right after the end field.
                    aus.Write(HmacBlockStrom.Sha256(kopf), 0, 32);

                    // The header HMAC uses the key schedule of the blocks but with index
                    // ulong.MaxValue, so its key differs from those of the data blocks.
                    var macSchluessel = HmacBlockStrom.BlockSchluessel(ulong.MaxValue, hmacSchluessel);
                    aus.Write(HmacBlockStrom.Hmac(macSchluessel, kopf), 0, 32);
                    Array.Clear(macSchluessel, 0, macSchluessel.Length);

                    // The content is always packed, matching the compression value 1 that
                    // KopfSchreiben always writes.
                    var klartext = InhaltSchreiben(tresor, stromSchluessel);
                    byte[] klar;
                    try
                    {
                        klar = Packen(klartext);
                    }
                    finally
                    {
                        Array.Clear(klartext, 0, klartext.Length);
                    }

                    byte[] inhalt;
                    try
                    {
                        inhalt = AesVerschluesseln(klar, schluessel, iv);
                    }
                    finally
                    {
                        Array.Clear(klar, 0, klar.Length);
                    }

                    var bloecke = HmacBlockStrom.Schreiben(inhalt, hmacSchluessel);
                    aus.Write(bloecke, 0, bloecke.Length);
                    return aus.ToArray();
                }
            }
            finally
            {
                // Wipes the derived keys and the stream key whether writing succeeds or fails.
                Leeren(transformiert, schluessel, hmacSchluessel, stromSchluessel);
            }
        }

        public static Tresor Lesen(byte[] datei, byte[] zusammengesetzterSchluessel)
        {
            if (datei == null)
            {
                throw new ArgumentNullException(nameof(datei));
            }

            if (zusammengesetzterSchluessel == null)
            {
                throw new ArgumentNullException(nameof(zusammengesetzterSchluessel));
            }

            // Maps parse, Base64, decryption, GZip and oversized-allocation failures to KdbxFehler
            // of kind Beschaedigt. A KdbxFehler raised deeper down is not caught here and passes
            // through unchanged.
            try
            {
                return LesenIntern(datei, zusammengesetzterSchluessel);
            }
            catch (EndOfStreamException)
            {
                throw Beschaedigt("Die Datei ist abgeschnitten.");
            }
            catch (XmlException)
            {
                throw Beschaedigt("Der Inhalt des Tresors ist kein gültiges XML.");
            }
            catch (FormatException)
            {
                throw Beschaedigt("Ein geschützter Wert im Tresor ist beschädigt.");
            }
            catch (CryptographicException)
            {
                throw Beschaedigt("Der Inhalt des Tresors lässt sich nicht entschlüsseln.");
            }
            catch (InvalidDataException)
            {
                throw Beschaedigt("Der gepackte Inhalt des Tresors ist beschädigt.");
            }
            catch (OutOfMemoryException)
            {
                throw Beschaedigt("Die Datei enthält unmögliche Längenangaben oder ist für den freien Arbeitsspeicher zu groß.");
            }
        }

        private static Tresor LesenIntern(byte[] datei, byte[] zusammengesetzterSchluessel)
        {
            using (var quelle = new MemoryStream(datei, false))
            using (var leser = new BinaryReader(quelle))
            {
                // Twelve bytes hold the two signatures and two version fields. Checking the length
                // first gives tiny inputs the format message instead of a truncation error.
                if (datei.Length < 12 || leser.ReadUInt32() != Signatur1 || leser.ReadUInt32() != Signatur2)
                {
                    throw Beschaedigt("Das ist keine KeePass-Datei.");
                }

                // The minor version comes before the major version in the file.
                var versionNeben = leser.ReadUInt16();
                var versionHaupt = leser.ReadUInt16();
                if (versionHaupt != VersionHaupt)
                {
                    throw new KdbxFehler(KdbxFehlerArt.NichtUnterstuetzt, "Die Datei hat das Format KDBX " + versionHaupt + "." + versionNeben + ". WelraNo öffnet nur KDBX 4.");
                }

                byte[] verschluesselung = null;
                byte[] hauptsalz = null;
                byte[] iv = null;
                // Without a compression field the value stays 0, and the content is then used as
                // it is.
                var kompression = 0u;
                VariantenListe variantenListe = null;
                byte[] oeffentlich = null;

                while (true)
                {
                    var kennung = leser.ReadByte();
                    // Each field is a 1-byte ID, a 4-byte length and that many bytes. The length
                    // is checked against the rest of the stream before ReadBytes, so a forged
                    // value cannot force a huge allocation.
                    var laenge = leser.ReadInt32();
                    if (laenge < 0 || laenge > quelle.Length - quelle.Position)
                    {
                        throw Beschaedigt("Der Dateikopf ist beschädigt.");
                    }

                    var wert = leser.ReadBytes(laenge);
                    if (wert.Length != laenge)
                    {
                        throw new EndOfStreamException();
                    }

                    // The end field's bytes are consumed before the loop breaks, so the header
                    // span measured below includes them.
                    if (kennung == FeldEnde)
                    {
                        break;
                    }

                    // A field that appears twice keeps its last value.
                    switch (kennung)
                    {
                        case FeldVerschluesselung:
                            verschluesselung = wert;
                            break;
                        case FeldKompression:
                            if (wert.Length != 4)
                            {
                                throw Beschaedigt("Der Dateikopf ist beschädigt.");
                            }

                            kompression = BitConverter.ToUInt32(wert, 0);
                            break;
                        case FeldHauptsalz:
                            hauptsalz = wert;
                            break;
                        case FeldIv:
                            iv = wert;
                            break;
                        case FeldKdf:
                            variantenListe = VariantenListe.Lesen(wert);
                            break;
                        case FeldOeffentlich:
                            oeffentlich = wert;
                            break;
                    }
                }

                // The checksum and HMAC cover every byte from the file start through the end
                // field, copied from the original array.
                var kopfLaenge = (int)quelle.Position;
                var kopf = new byte[kopfLaenge];
                Buffer.BlockCopy(datei, 0, kopf, 0, kopfLaenge);
                var kopfPruefsumme = leser.ReadBytes(32);
                var kopfMac = leser.ReadBytes(32);
                // The SHA-256 checksum needs no key, so damage is caught here before Argon2 runs.
                // A header MAC shorter than 32 bytes also means the file was cut off.
                if (kopfMac.Length != 32 || !KdfParameter.Gleich(HmacBlockStrom.Sha256(kopf), kopfPruefsumme))
                {
                    throw Beschaedigt("Der Dateikopf ist beschädigt.");
                }

                // Only the cipher ID in Aes256Kennung is supported.
                if (!KdfParameter.Gleich(verschluesselung, Aes256Kennung))
                {
                    throw new KdbxFehler(KdbxFehlerArt.NichtUnterstuetzt, "Der Tresor ist nicht mit AES-256 verschlüsselt. In KeePassXC unter Datenbank > Datenbank-Sicherheit > Verschlüsselung AES 256-Bit wählen.");
                }

                // Salt and IV must be exactly 32 and 16 bytes, and the KDF field must be present.
                // Because the cipher check comes first, a file with another cipher reports
                // NichtUnterstuetzt even if these fields are missing.
                if (hauptsalz == null || hauptsalz.Length != 32 || iv == null || iv.Length != 16 || variantenListe == null)
                {
                    throw Beschaedigt("Im Dateikopf fehlen Pflichtangaben.");
                }

                // Only 0 (used as is) and 1 (GZip) are handled below.
                if (kompression > 1)
                {
                    throw new KdbxFehler(KdbxFehlerArt.NichtUnterstuetzt, "Die Datei nutzt ein unbekanntes Packverfahren.");
                }

                var kdf = KdfParameter.AusVarianten(variantenListe);
                // The memory-hard derivation runs only after all cheap header checks have passed.
                var transformiert = Argon2.Ableiten(zusammengesetzterSchluessel, kdf);
                byte[] schluessel = null;
                byte[] hmacSchluessel = null;
                try
                {
                    SchluesselBilden(hauptsalz, transformiert, out schluessel, out hmacSchluessel);

                    var macSchluessel = HmacBlockStrom.BlockSchluessel(ulong.MaxValue, hmacSchluessel);
                    // The header HMAC is the first check that depends on the password, so a
                    // mismatch is reported as a wrong master password rather than as damage.
                    var passt = KdfParameter.Gleich(HmacBlockStrom.Hmac(macSchluessel, kopf), kopfMac);
                    Array.Clear(macSchluessel, 0, macSchluessel.Length);
                    if (!passt)
                    {
                        throw new KdbxFehler(KdbxFehlerArt.FalschesHauptpasswort, "Das Hauptpasswort ist falsch.");
                    }

                    // All blocks are read and authenticated before anything is decrypted.
                    var geheim = HmacBlockStrom.Lesen(leser, hmacSchluessel);
                    var klar = AesEntschluesseln(geheim, schluessel, iv);
                    byte[] innen;
                    // With compression the unpacked result replaces klar, and the packed buffer is
                    // wiped at once. Without it, innen is klar itself and is wiped after parsing.
                    if (kompression == 1)
                    {
                        try
                        {
                            innen = Entpacken(klar);
                        }
                        finally
                        {
                            Array.Clear(klar, 0, klar.Length);
                        }
                    }
                    else
                    {
                        innen = klar;
                    }

                    try
                    {
                        return InhaltLesen(innen, kdf, oeffentlich);
                    }
                    finally
                    {
                        Array.Clear(innen, 0, innen.Length);
                    }
                }
                finally
                {
                    // Wipes the derived keys whether reading succeeds or fails.
                    Leeren(transformiert, schluessel, hmacSchluessel);
                }
            }
        }

        // Dateikopf ---------------------------------------------------

        private static byte[] KopfSchreiben(Tresor tresor, byte[] hauptsalz, byte[] iv)
        {
            // Builds the outer header in the layout LesenIntern parses; the public data field is
            // written only when present.
            using (var aus = new MemoryStream())
            using (var w = new BinaryWriter(aus))
            {
                w.Write(Signatur1);
                w.Write(Signatur2);
                w.Write(VersionNeben);
                w.Write(VersionHaupt);
                Feld(w, FeldVerschluesselung, Aes256Kennung);
                Feld(w, FeldKompression, BitConverter.GetBytes(1u));
                Feld(w, FeldHauptsalz, hauptsalz);
                Feld(w, FeldIv, iv);
                Feld(w, FeldKdf, tresor.Kdf.ZuVarianten().ZuBytes());
                if (tresor.OeffentlicheDaten != null)
                {
                    Feld(w, FeldOeffentlich, tresor.OeffentlicheDaten);
                }

                // The end field carries four bytes, which the reader reads and discards.
                Feld(w, FeldEnde, new byte[] { 13, 10, 13, 10 });
                w.Flush();
                return aus.ToArray();
            }
        }

        // Innerer Kopf, Anhänge und XML-Inhalt -------

        private static byte[] InhaltSchreiben(Tresor tresor, byte[] stromSchluessel)
        {
            // The inner header and then the XML go into one stream; together they form the
            // plaintext that Schreiben packs and encrypts.
            using (var aus = new MemoryStream())
            {
                // leaveOpen=true keeps the MemoryStream usable after the BinaryWriter is disposed,
                // because the XML follows in the same stream.
                using (var w = new BinaryWriter(aus, Encoding.UTF8, true))
                {
                    Feld(w, InnenStromArt, BitConverter.GetBytes(InnererStrom.ChaCha20Kennung));
                    Feld(w, InnenStromSchluessel, stromSchluessel);
                    foreach (var anhang in tresor.Anhaenge)
                    {
                        // Each attachment is written unchanged as one field in list order, and
                        // InhaltLesen collects them back in that order.
                        Feld(w, InnenAnhang, anhang);
                    }

                    Feld(w, InnenEnde, new byte[0]);
                }

                // The keystream comes from the same stream key that was just stored in the inner
                // header, so the reader can rebuild it.
                using (var strom = InnererStrom.Erzeugen(stromSchluessel))
                {
                    // Protected values enter the XML text only for this save and are removed in
                    // the finally, even if saving throws.
                    var gefuellt = GeschuetzteKnoten.ZumSchreibenFuellen(tresor.Dokument, strom);
                    try
                    {
                        // UTF-8 without BOM; CloseOutput=false keeps aus open after the XmlWriter
                        // is disposed so KopieUndLeeren can still read it.
                        var einstellungen = new XmlWriterSettings
                        {
                            Encoding = new UTF8Encoding(false),
                            Indent = true,
                            IndentChars = "\t",
                            CloseOutput = false,
                        };
                        using (var writer = XmlWriter.Create(aus, einstellungen))
                        {
                            tresor.Dokument.Save(writer);
                        }
                    }
                    finally
                    {
                        GeschuetzteKnoten.NachDemSchreibenLeeren(gefuellt);
                    }
                }

                return KopieUndLeeren(aus);
            }
        }

        /// <summary>
        /// Parses the inner header, loads the XML that follows it in the same stream and moves
        /// protected values into annotations before building the vault.
        /// </summary>
        internal static Tresor InhaltLesen(byte[] klar, KdfParameter kdf, byte[] oeffentlich)
        {
            using (var quelle = new MemoryStream(klar, false))
            using (var r = new BinaryReader(quelle))
            {
                var stromArt = 0u;
                byte[] stromSchluessel = null;
                var anhaenge = new List<byte[]>();

                while (true)
                {
                    var kennung = r.ReadByte();
                    var laenge = r.ReadInt32();
                    if (laenge < 0 || laenge > quelle.Length - quelle.Position)
                    {
                        throw Beschaedigt("Der innere Dateikopf ist beschädigt.");
                    }

                    var wert = r.ReadBytes(laenge);
                    if (wert.Length != laenge)
                    {
                        throw new EndOfStreamException();
                    }

                    if (kennung == InnenEnde)
                    {
                        break;
                    }

                    if (kennung == InnenStromArt)
                    {
                        if (wert.Length != 4)
                        {
                            throw Beschaedigt("Der innere Dateikopf ist beschädigt.");
                        }

                        stromArt = BitConverter.ToUInt32(wert, 0);
                    }
                    else if (kennung == InnenStromSchluessel)
                    {
                        stromSchluessel = wert;
                    }
                    else if (kennung == InnenAnhang)
                    {
                        anhaenge.Add(wert);
                    }
                }

                // Only the ChaCha20 inner stream is accepted, and a missing stream key is also
                // reported as unsupported.
                if (stromArt != InnererStrom.ChaCha20Kennung || stromSchluessel == null)
                {
                    throw new KdbxFehler(KdbxFehlerArt.NichtUnterstuetzt, "Der innere Schutz der Datei ist nicht ChaCha20.");
                }

                // DTD processing is forbidden and no resolver is set, so the XML cannot load
                // external entities or documents.
                var einstellungen = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                };
                XDocument dokument;
                // The reader starts at the current stream position, right after the inner header's
                // end field.
                using (var xmlLeser = XmlReader.Create(quelle, einstellungen))
                {
                    // PreserveWhitespace keeps the text nodes exactly as in the file.
                    dokument = XDocument.Load(xmlLeser, LoadOptions.PreserveWhitespace);
                }

                // The keystream is consumed in document order, the same order ZumSchreibenFuellen
                // uses when saving.
                using (var strom = InnererStrom.Erzeugen(stromSchluessel))
                {
                    GeschuetzteKnoten.NachDemLesenSchuetzen(dokument, strom);
                }

                Array.Clear(stromSchluessel, 0, stromSchluessel.Length);
                return new Tresor(dokument, anhaenge, kdf, oeffentlich);
            }
        }

        // Schlüssel und Verschlüsselung ---------------------------------------------------

        private static void SchluesselBilden(byte[] hauptsalz, byte[] transformiert, out byte[] schluessel, out byte[] hmacSchluessel)
        {
            // The AES key is SHA-256 of master salt plus derived key. The 64-byte HMAC base key is
            // SHA-512 of the same two plus one 0x01 byte. Reading and writing both use this one
            // recipe.
            schluessel = HmacBlockStrom.Sha256(hauptsalz, transformiert);
            hmacSchluessel = HmacBlockStrom.Sha512(hauptsalz, transformiert, new byte[] { 0x01 });
        }

        /// <summary>
        /// Field layout shared by the outer and inner headers: a 1-byte ID, a little-endian Int32
        /// length, then the data.
        /// </summary>
        private static void Feld(BinaryWriter w, byte kennung, byte[] daten)
        {
            w.Write(kennung);
            w.Write(daten.Length);
            w.Write(daten);
        }

        /// <summary>
        /// PKCS7 always adds 1 to 16 bytes of padding, so 100 bytes encrypt to 112 and 112 bytes to
        /// 128.
        /// </summary>
        private static byte[] AesVerschluesseln(byte[] klar, byte[] schluessel, byte[] iv)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = schluessel;
                aes.IV = iv;
                using (var t = aes.CreateEncryptor())
                {
                    return t.TransformFinalBlock(klar, 0, klar.Length);
                }
            }
        }

        /// <summary>
        /// A damaged ciphertext usually fails when the padding is removed, and the resulting
        /// CryptographicException is mapped by Lesen to a damaged-content error.
        /// </summary>
        private static byte[] AesEntschluesseln(byte[] geheim, byte[] schluessel, byte[] iv)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = schluessel;
                aes.IV = iv;
                using (var t = aes.CreateDecryptor())
                {
                    return t.TransformFinalBlock(geheim, 0, geheim.Length);
                }
            }
        }

        /// <summary>
        /// The GZipStream is disposed before the copy so its final data reaches aus; leaveOpen
        /// keeps aus readable afterwards.
        /// </summary>
        private static byte[] Packen(byte[] daten)
        {
            using (var aus = new MemoryStream())
            {
                using (var gzip = new GZipStream(aus, CompressionMode.Compress, true))
                {
                    gzip.Write(daten, 0, daten.Length);
                }

                return KopieUndLeeren(aus);
            }
        }

        /// <summary>
        /// GZip errors in corrupt data surface as InvalidDataException, which Lesen reports as
        /// damaged packed content.
        /// </summary>
        private static byte[] Entpacken(byte[] daten)
        {
            using (var quelle = new MemoryStream(daten, false))
            using (var gzip = new GZipStream(quelle, CompressionMode.Decompress))
            using (var aus = new MemoryStream())
            {
                gzip.CopyTo(aus);
                return KopieUndLeeren(aus);
            }
        }

        /// <summary>Liest den Inhalt eines MemoryStream aus und löscht den von ihm oft vergrößerten internen Puffer.</summary>
        private static byte[] KopieUndLeeren(MemoryStream ms)
        {
            // ToArray makes a separate array first, so the returned copy stays intact when the
            // backing buffer is cleared.
            var erg = ms.ToArray();
            var puffer = ms.GetBuffer();
            Array.Clear(puffer, 0, puffer.Length);
            return erg;
        }

        /// <summary>
        /// Null entries are skipped, because Schreiben and LesenIntern may fail before every key
        /// has been formed.
        /// </summary>
        private static void Leeren(params byte[][] felder)
        {
            foreach (var f in felder)
            {
                if (f != null)
                {
                    Array.Clear(f, 0, f.Length);
                }
            }
        }

        private static KdbxFehler Beschaedigt(string meldung)
        {
            return new KdbxFehler(KdbxFehlerArt.Beschaedigt, meldung);
        }
    }
}
