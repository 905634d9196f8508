/*
 * Wraps a parsed XML vault document (KeePassFile with Meta and Root) together with its attachment
 * byte arrays and key-derivation settings, and edits that tree in place. Live entries are Entry
 * elements whose parent is not a History element. New entries go before a group's subgroups.
 * Loeschen moves an entry into a recycle-bin group, and EndgueltigLoeschen records its UUID under
 * DeletedObjects. Protected field values live as GeschuetzterWert annotations on Value elements
 * rather than as text, so copying, trimming, final deletion and Dispose all work through those
 * annotations. The recycle bin is looked up again on each use through RecycleBinUUID in Meta, and
 * the per-entry version limit is kept in HistoryMaxItems.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;

namespace WelraNo.Tresore
{
    /// <summary>
    /// Dispose disposes the GeschuetzterWert annotations still in Dokument and zeroes the
    /// attachment buffers, so the object has to be disposed once it is no longer used.
    /// </summary>
    public sealed class Tresor : IDisposable
    {
        public const string ArtSchluessel = "WelraNo.Art";
        public const string WiederherstellungSchluessel =
            "WelraNo.Wiederherstellung";
        /// <summary>
        /// Marker for "no group": PapierkorbGruppe treats it like an empty RecycleBinUUID, and
        /// restored entries get it as PreviousParentGroup.
        /// </summary>
        internal const string LeereUuid = "AAAAAAAAAAAAAAAAAAAAAA==";

        /// <summary>
        /// The check runs after the properties are assigned because Meta and RootGruppe are
        /// computed from Dokument; a missing Meta or Root/Group throws KdbxFehler with Beschaedigt
        /// before WiederherstellungEinlesen reads Meta.
        /// </summary>
        internal Tresor(XDocument dokument, List<byte[]> anhaenge,
            KdfParameter kdf, byte[] oeffentlicheDaten)
        {
            Dokument = dokument;
            Anhaenge = anhaenge;
            Kdf = kdf;
            OeffentlicheDaten = oeffentlicheDaten;
            if (Meta == null || RootGruppe == null)
            {
                throw new KdbxFehler(KdbxFehlerArt.Beschaedigt,
                    "Im Tresor fehlt die Grundstruktur.");
            }
            WiederherstellungEinlesen();
        }

        public XDocument Dokument { get; }
        public KdfParameter Kdf { get; set; }
        internal List<byte[]> Anhaenge { get; }
        internal byte[] OeffentlicheDaten { get; }
        /// <summary>
        /// Computed from Dokument on every access, so it always reflects the current tree; it is
        /// null only when the root or Meta is missing, which the constructor rejects.
        /// </summary>
        internal XElement Meta => Dokument.Root?.Element("Meta");
        private XElement RootGruppe =>
            Dokument.Root?.Element("Root")?.Element("Group");

        public string Name => (string)Meta.Element("DatabaseName") ?? string.Empty;
        /// <summary>
        /// Each access wraps the current root Group element in a new Gruppe object.
        /// </summary>
        public Gruppe Wurzel => new Gruppe(RootGruppe);

        // ---- Eintragsversionen --------------------------------------------

        internal int VerlaufHoechstzahl
        {
            get
            {
                // A missing or non-numeric HistoryMaxItems yields 10, and any negative stored
                // value means unbounded: -1 and -5 both give int.MaxValue. A stored 0 stays 0, so
                // trimming would remove every version.
                return int.TryParse((string)Meta.Element("HistoryMaxItems"), out var z)
                    ? (z < 0 ? int.MaxValue : z) : 10;
            }
        }

        /// <summary>Die eingestellte Versionsanzahl; -1 steht für „unbegrenzt"
        /// — den einzigen Negativwert, den dieser Wert hat (0 ist gültig).</summary>
        public int VerlaufMaximum
        {
            get
            {
                // Maps the internal int.MaxValue back to -1, so a stored -5 reads as -1.
                var n = VerlaufHoechstzahl;
                return n == int.MaxValue ? -1 : n;
            }
            set
            {
                // Values below -1 are clamped, so the stored text is either -1 or a non-negative
                // number written with the invariant culture.
                if (value < -1) value = -1;
                KdbxXml.SetzeKind(Meta, "HistoryMaxItems",
                    value.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Wie viele Versionen über die Grenze hinausgehen — was das
        /// Kürzen entfernen würde.</summary>
        public int VerlaufUeberschuss(int maximum)
        {
            // A negative maximum means unbounded, so nothing counts as excess.
            if (maximum < 0) return 0;
            var ueberzaehlig = 0;
            // Entries inside a History element are versions themselves and are skipped. Example:
            // histories of 12 and 3 versions with a maximum of 10 give an excess of 2.
            foreach (var entry in RootGruppe.Descendants("Entry")
                .Where(x => x.Parent != null && x.Parent.Name != "History"))
            {
                var history = entry.Element("History");
                if (history == null) continue;
                var anzahl = history.Elements("Entry").Count();
                if (anzahl > maximum) ueberzaehlig += anzahl - maximum;
            }
            return ueberzaehlig;
        }

        /// <summary>Begrenzt die Anzahl Versionen je Eintrag und entfernt die
        /// ältesten darüber hinaus. -1 ist „unbegrenzt" und kürzt nicht.</summary>
        public int VerlaufMaximumSetzenUndKuerzen(int maximum)
        {
            // Der Überschuss wird vor dem Schreiben der Zahl gezählt.
            var kuerzung = VerlaufUeberschuss(maximum);

            // The limit is written first so the trim loop reads it back through
            // VerlaufHoechstzahl; -1 becomes int.MaxValue there, and the loop never removes
            // anything.
            VerlaufMaximum = maximum;
            // With no excess only the setting changes, and no element is touched.
            if (kuerzung == 0) return 0;
            // ToList fixes the set of entries before history elements below them are removed
            // during the loop.
            foreach (var entry in RootGruppe.Descendants("Entry")
                .Where(x => x.Parent != null && x.Parent.Name != "History")
                .ToList())
            {
                var history = entry.Element("History");
                if (history == null) continue;
                while (history.Elements("Entry").Count() > VerlaufHoechstzahl)
                {
                    // Die erste Version ist die älteste.
                    var alteste = history.Elements("Entry").First();
                    // The version's Value annotations go through KdbxXml.AnnotationLeeren before
                    // Remove, because Dispose only reaches Value elements that are still inside
                    // Dokument.
                    foreach (var wert in alteste.Descendants("Value"))
                    {
                        KdbxXml.AnnotationLeeren(wert);
                    }
                    alteste.Remove();
                }
            }
            // For a non-negative maximum each history is cut to exactly that limit, so the count
            // taken before writing equals the number of versions removed.
            return kuerzung;
        }

        // ---- Neu ----------------------------------------------------------

        public static Tresor Neu(string name, KdfParameter kdf)
        {
            // The cleaned name is used both as DatabaseName and as the name of the root group.
            name = KdbxXml.NurGueltigeZeichen(name);
            var jetzt = KdbxZeit.Jetzt();
            // One timestamp serves every *Changed field. RecycleBinUUID and EntryTemplatesGroup
            // start as LeereUuid, so no bin group exists until the first Loeschen creates one.
            // HistoryMaxItems starts at 10, the same as the fallback in VerlaufHoechstzahl.
            var meta = new XElement("Meta",
                new XElement("Generator", "WelraNo"),
                new XElement("DatabaseName", name),
                new XElement("DatabaseNameChanged", jetzt),
                new XElement("DatabaseDescription"),
                new XElement("DatabaseDescriptionChanged", jetzt),
                new XElement("DefaultUserName"),
                new XElement("DefaultUserNameChanged", jetzt),
                new XElement("MaintenanceHistoryDays", "365"),
                new XElement("MemoryProtection",
                    new XElement("ProtectTitle", "False"),
                    new XElement("ProtectUserName", "False"),
                    new XElement("ProtectPassword", "True"),
                    new XElement("ProtectURL", "False"),
                    new XElement("ProtectNotes", "False")),
                new XElement("RecycleBinEnabled", "True"),
                new XElement("RecycleBinUUID", LeereUuid),
                new XElement("RecycleBinChanged", jetzt),
                new XElement("EntryTemplatesGroup", LeereUuid),
                new XElement("EntryTemplatesGroupChanged", jetzt),
                new XElement("HistoryMaxItems", "10"),
                new XElement("HistoryMaxSize", "6291456"),
                new XElement("CustomData"));
            // Root holds the single top-level group that RootGruppe finds as Root/Group, plus an
            // empty DeletedObjects list.
            var root = new XElement("Root",
                KdbxXml.NeueGruppe(name, 48),
                new XElement("DeletedObjects"));
            var dok = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("KeePassFile", meta, root));
            // A new vault has no attachments and null public data; the constructor still runs its
            // structure check and the recovery-key read.
            return new Tresor(dok, new List<byte[]>(), kdf, null);
        }

        // ---- Einträge -------------------------------------------------------

        public IEnumerable<Eintrag> Eintraege()
        {
            // The bin is looked up once for the whole query. Entries below it at any depth are
            // left out, and ToList fixes which entries the result contains.
            var korb = PapierkorbGruppe();
            return RootGruppe.Descendants("Entry")
                .Where(e => e.Parent != null && e.Parent.Name != "History")
                .Where(e => korb == null || !e.Ancestors("Group").Contains(korb))
                .Select(e => new Eintrag(this, e)).ToList();
        }

        /// <summary>
        /// Counts live entries including those in the recycle bin, unlike Eintraege; TresorDatei
        /// compares this number after reading a written file back.
        /// </summary>
        public int AnzahlEintraegeGesamt()
        {
            return RootGruppe.Descendants("Entry")
                .Count(e => e.Parent != null && e.Parent.Name != "History");
        }

        public IEnumerable<Eintrag> Suchen(string suchtext)
        {
            // The text is split on spaces only, and each word must occur case-insensitively in
            // some searchable field. Null or empty text gives no words, so All is true and every
            // entry outside the bin is returned, sorted by title.
            var woerter = (suchtext ?? string.Empty)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return Eintraege()
                .Where(e => woerter.All(w => e.Durchsuchbar()
                    .Any(f => f.IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0)))
                .OrderBy(e => e.Titel, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public Eintrag NeuerEintrag(EintragsArt art, Gruppe ziel = null)
        {
            // Only the fixed skeleton is built here; the fields for the kind are added once the
            // element is in the tree.
            var element = new XElement("Entry",
                new XElement("UUID", KdbxXml.NeueUuid()),
                new XElement("IconID", "0"),
                new XElement("ForegroundColor"),
                new XElement("BackgroundColor"),
                new XElement("OverrideURL"),
                new XElement("Tags"),
                KdbxXml.NeueZeiten());
            // Without a target group the entry goes into the root group.
            var gruppe = ziel?.Element ?? RootGruppe;
            // Neue Einträge stehen vor den Untergruppen der Gruppe.
            var erste = gruppe.Elements("Group").FirstOrDefault();
            if (erste != null) erste.AddBeforeSelf(element);
            else gruppe.Add(element);
            // Art is set on the wrapper before the fields listed for that kind are added.
            var eintrag = new Eintrag(this, element) { Art = art };
            foreach (var feld in EintragsFelder.Fuer(art))
            {
                // Protected fields start as an empty GeschuetzterWert, which the using block
                // disposes after SetzeGeschuetzt returns; other fields start as empty plain text.
                if (feld.Geschuetzt)
                {
                    using (var leer = GeschuetzterWert.AusText(string.Empty))
                    {
                        eintrag.SetzeGeschuetzt(feld.Schluessel, leer);
                    }
                }
                else
                {
                    eintrag.SetzeFeld(feld.Schluessel, string.Empty);
                }
            }
            return eintrag;
        }

        /// <summary>Verschieben statt löschen, wie in KeePass.</summary>
        public void Loeschen(Eintrag eintrag)
        {
            // The bin group is created on first use, or whenever RecycleBinUUID names no existing
            // group.
            var korb = PapierkorbGruppe();
            if (korb == null) korb = PapierkorbAnlegen();
            // The parent is read before Remove because a detached element has none; its UUID is
            // kept as PreviousParentGroup for Wiederherstellen.
            var von = eintrag.Element.Parent;
            eintrag.Element.Remove();
            KdbxXml.SetzeKind(eintrag.Element, "PreviousParentGroup",
                (string)von.Element("UUID"));
            var zeiten = eintrag.Element.Element("Times");
            if (zeiten != null) KdbxXml.SetzeKind(zeiten, "LocationChanged", KdbxZeit.Jetzt());
            // The entry is appended at the end of the bin group, after any subgroups.
            korb.Add(eintrag.Element);
        }

        public IEnumerable<Eintrag> PapierkorbEintraege()
        {
            var korb = PapierkorbGruppe();
            if (korb == null) return new List<Eintrag>();
            // Sorted by VerschobenAm, newest first.
            return korb.Descendants("Entry")
                .Where(e => e.Parent != null && e.Parent.Name != "History")
                .Select(e => new Eintrag(this, e))
                .OrderByDescending(e => e.VerschobenAm)
                .ToList();
        }

        public int AnzahlPapierkorb()
        {
            var korb = PapierkorbGruppe();
            return korb == null ? 0 :
                korb.Descendants("Entry").Count(e =>
                    e.Parent != null && e.Parent.Name != "History");
        }

        /// <summary>
        /// Ancestors covers every depth, so entries in subgroups of the bin also count as binned.
        /// </summary>
        public bool IstImPapierkorb(Eintrag eintrag)
        {
            var korb = PapierkorbGruppe();
            return korb != null && eintrag.Element.Ancestors("Group").Contains(korb);
        }

        public void Wiederherstellen(Eintrag eintrag)
        {
            // Entries outside the bin are left unchanged.
            if (!IstImPapierkorb(eintrag)) return;
            var kennung = eintrag.VorherigeGruppe;
            var ziel = string.IsNullOrEmpty(kennung) ? null :
                RootGruppe.DescendantsAndSelf("Group")
                    .FirstOrDefault(g => (string)g.Element("UUID") == kennung);
            var korb = PapierkorbGruppe();
            // Falls back to the root group when the previous group is unknown, no longer exists,
            // is the bin itself or lies inside it. Example: an entry whose old group was itself
            // moved into the bin lands in the root group.
            if (ziel == null || ReferenceEquals(ziel, korb) ||
                ziel.Ancestors("Group").Contains(korb))
            {
                ziel = RootGruppe;
            }
            eintrag.Element.Remove();
            var erste = ziel.Elements("Group").FirstOrDefault();
            if (erste != null) erste.AddBeforeSelf(eintrag.Element);
            else ziel.Add(eintrag.Element);
            // PreviousParentGroup is reset to LeereUuid rather than removed.
            KdbxXml.SetzeKind(eintrag.Element, "PreviousParentGroup", LeereUuid);
            var zeiten = eintrag.Element.Element("Times");
            if (zeiten != null) KdbxXml.SetzeKind(zeiten, "LocationChanged", KdbxZeit.Jetzt());
        }

        /// <summary>Endgültig löschen schreibt einen DeletedObject-Eintrag mit
        /// UUID und Zeit.</summary>
        public void EndgueltigLoeschen(Eintrag eintrag)
        {
            // Only entries already in the bin can be removed for good; calls for any other entry
            // do nothing.
            if (!IstImPapierkorb(eintrag)) return;
            // The UUID is read before the element is detached so it can be written to
            // DeletedObjects.
            var kennung = eintrag.Kennung;
            // Annotations are handled before Remove because detached Values are no longer reached
            // by Dispose.
            foreach (var wert in eintrag.Element.Descendants("Value"))
            {
                KdbxXml.AnnotationLeeren(wert);
            }
            eintrag.Element.Remove();
            var root = Dokument.Root.Element("Root");
            var geloescht = root.Element("DeletedObjects");
            // DeletedObjects is created under Root if it is absent.
            if (geloescht == null)
            {
                geloescht = new XElement("DeletedObjects");
                root.Add(geloescht);
            }
            geloescht.Add(new XElement("DeletedObject",
                new XElement("UUID", kennung),
                new XElement("DeletionTime", KdbxZeit.Jetzt())));
        }

        public int PapierkorbLeeren()
        {
            // A list snapshot is taken because each EndgueltigLoeschen detaches an element from
            // the tree being queried; the count returned is the number of entries removed.
            var eintraege = PapierkorbEintraege().ToList();
            foreach (var eintrag in eintraege) EndgueltigLoeschen(eintrag);
            return eintraege.Count;
        }

        /// <summary>Duplizieren legt eine neue UUID an.</summary>
        public Eintrag Duplizieren(Eintrag eintrag)
        {
            // The XElement copy constructor does not carry over annotations, so the protected
            // values are copied separately below.
            var kopie = new XElement(eintrag.Element);
            // The copy starts without any versions.
            kopie.Element("History")?.Remove();
            var altSchluesselwerte = eintrag.Element.Elements("String")
                .Select(s => s.Element("Value")).ToList();
            var neuSchluesselwerte = kopie.Elements("String")
                .Select(s => s.Element("Value")).ToList();
            // Old and new String elements are paired by position. Each protected value gets its
            // own Kopie, so disposing one entry leaves the other's value intact.
            for (int i = 0; i < altSchluesselwerte.Count; i++)
            {
                var altWert = altSchluesselwerte[i];
                var neuWert = neuSchluesselwerte[i];
                var alt = altWert?.Annotation<GeschuetzterWert>();
                if (alt != null) neuWert.AddAnnotation(alt.Kopie());
            }
            KdbxXml.SetzeKind(kopie, "UUID", KdbxXml.NeueUuid());
            var alteZeiten = kopie.Element("Times");
            var neueZeiten = KdbxXml.NeueZeiten();
            // Fresh Times replace the copied ones, or are added if the original had none.
            if (alteZeiten != null) alteZeiten.ReplaceWith(neueZeiten);
            else kopie.Add(neueZeiten);
            // The copy carries no previous-group link from the bin.
            kopie.Element("PreviousParentGroup")?.Remove();
            // The copy is inserted right after the original, in the same group.
            eintrag.Element.AddAfterSelf(kopie);
            var neu = new Eintrag(this, kopie);
            // Example: the title "Mail" becomes "Mail (Kopie)".
            neu.SetzeFeld("Title", eintrag.Titel + " (Kopie)");
            return neu;
        }

        /// <summary>Die Gruppe mit diesem Namen, sonst eine neue.</summary>
        public Gruppe GruppeOderNeu(string name)
        {
            // Only direct subgroups of the root are searched, and the name match ignores case. The
            // first match wins; otherwise a new group is appended at the end of the root.
            var vorhanden = RootGruppe.Elements("Group")
                .FirstOrDefault(g => string.Equals(
                    (string)g.Element("Name"), name, StringComparison.CurrentCultureIgnoreCase));
            if (vorhanden == null)
            {
                vorhanden = KdbxXml.NeueGruppe(name, 48);
                RootGruppe.Add(vorhanden);
            }
            return new Gruppe(vorhanden);
        }

        // ---- Wiederherstellung -------------------------------------------

        public GeschuetzterWert Wiederherstellungsschluessel
        {
            get
            {
                // Returns a Kopie, which the caller owns and must dispose. The result is null when
                // there is no CustomData item or no annotation on it.
                var wert = KdbxXml.CustomDataWert(Meta, WiederherstellungSchluessel, false);
                return wert?.Annotation<GeschuetzterWert>()?.Kopie();
            }
            set
            {
                // Creates the CustomData item if needed, drops the old annotation and keeps the
                // text empty. It stores a Kopie, so the caller keeps ownership of the value passed
                // in; null leaves no key. LastModificationTime is updated either way.
                var wert = KdbxXml.CustomDataWert(Meta, WiederherstellungSchluessel, true);
                KdbxXml.AnnotationLeeren(wert);
                wert.Value = string.Empty;
                if (value != null) wert.AddAnnotation(value.Kopie());
                KdbxXml.SetzeKind(wert.Parent, "LastModificationTime", KdbxZeit.Jetzt());
            }
        }

        public void Dispose()
        {
            // Only Values still in the document are reached, which is why the removing methods
            // handle annotations before detaching.
            foreach (var wert in Dokument.Descendants("Value"))
            {
                wert.Annotation<GeschuetzterWert>()?.Dispose();
            }
            foreach (var anhang in Anhaenge)
            {
                // Attachment buffers are zeroed in place.
                Array.Clear(anhang, 0, anhang.Length);
            }
        }

        private void WiederherstellungEinlesen()
        {
            var wert = KdbxXml.CustomDataWert(Meta, WiederherstellungSchluessel, false);
            // Returns early for a missing item, one already annotated or one with empty text, so a
            // repeated call changes nothing.
            if (wert == null || wert.Annotation<GeschuetzterWert>() != null ||
                wert.Value.Length == 0)
            {
                return;
            }
            // The base64 text becomes a GeschuetzterWert annotation, the decoded buffer is zeroed
            // and the text emptied, so the key is held only in the annotation. Invalid base64
            // throws FormatException out of the constructor.
            var bytes = Convert.FromBase64String(wert.Value);
            wert.AddAnnotation(GeschuetzterWert.AusBytes(bytes));
            Array.Clear(bytes, 0, bytes.Length);
            wert.Value = string.Empty;
        }

        private XElement PapierkorbGruppe()
        {
            var kennung = (string)Meta.Element("RecycleBinUUID");
            // Empty or LeereUuid means no bin. A UUID that matches no group also returns null, and
            // Loeschen then creates a new bin.
            if (string.IsNullOrEmpty(kennung) || kennung == LeereUuid) return null;
            return RootGruppe.DescendantsAndSelf("Group")
                .FirstOrDefault(g => (string)g.Element("UUID") == kennung);
        }

        private XElement PapierkorbAnlegen()
        {
            // The new bin is appended to the root group with searching and auto-type disabled, and
            // Meta is pointed at its UUID so later lookups find it.
            var korb = KdbxXml.NeueGruppe("Papierkorb", 43);
            korb.Add(new XElement("EnableAutoType", "false"));
            korb.Add(new XElement("EnableSearching", "false"));
            RootGruppe.Add(korb);
            KdbxXml.SetzeKind(Meta, "RecycleBinEnabled", "True");
            KdbxXml.SetzeKind(Meta, "RecycleBinUUID", (string)korb.Element("UUID"));
            KdbxXml.SetzeKind(Meta, "RecycleBinChanged", KdbxZeit.Jetzt());
            return korb;
        }
    }
}
