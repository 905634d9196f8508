/*
 * Wraps one KDBX "Entry" XML element and reads and edits it in place. Fields are "String" children
 * with Key and Value, timestamps sit under "Times", flags are items under "CustomData", and
 * earlier snapshots sit under "History". A protected field's value is not kept as XML text but as
 * a GeschuetzterWert annotation on its Value element. Removing or overwriting a Value clears that
 * annotation first, and copying a Value attaches a Kopie, so each node owns its own copy.
 * Versioned edits call AenderungBeginnen first, which snapshots the entry into History (trimmed to
 * the Tresor's VerlaufHoechstzahl) and stamps LastModificationTime. Getters fall back to empty
 * text, 0, Anmeldung or KdbxZeit.Lesen(null) when an element is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;

namespace WelraNo.Tresore
{
    public sealed class Eintrag
    {
        /// <summary>
        /// Used only to wrap history elements and to read VerlaufHoechstzahl when history is
        /// trimmed.
        /// </summary>
        private readonly Tresor _tresor;

        /// <summary>
        /// Keeps a reference to the live element rather than a copy, so every setter edits the
        /// vault's XML tree directly.
        /// </summary>
        internal Eintrag(Tresor tresor, XElement element)
        {
            _tresor = tresor;
            Element = element;
        }

        public XElement Element { get; }
        public string Kennung { get { return (string)Element.Element("UUID") ?? string.Empty; } }

        public EintragsArt Art
        {
            get
            {
                EintragsArt art;
                // A missing or unparsable CustomData value yields Anmeldung. Enum.TryParse also
                // accepts numeric text, so a number with no named member can come back as an
                // EintragsArt.
                return Enum.TryParse(Kdbx.KdbxXml.LiesCustomData(Element, "WelraNo.Art"), out art)
                    ? art : EintragsArt.Anmeldung;
            }
            set { Kdbx.KdbxXml.SetzeCustomData(Element, "WelraNo.Art", value.ToString()); }
        }
        /// <summary>
        /// These four return empty both for a missing field and for a protected one, because
        /// LiesFeldOderLeer never reads protected values.
        /// </summary>
        public string Titel { get { return LiesFeldOderLeer("Title"); } }
        public string Benutzer { get { return LiesFeldOderLeer("UserName"); } }
        public string Webseite { get { return LiesFeldOderLeer("URL"); } }
        public string Notizen { get { return LiesFeldOderLeer("Notes"); } }

        /// <summary>Geändert am.</summary>
        public DateTime GeaendertAm
        {
            get
            {
                XElement zeiten = Element.Element("Times");
                return KdbxZeit.Lesen(zeiten == null ? null : (string)zeiten.Element("LastModificationTime"));
            }
        }

        public IEnumerable<string> FeldSchluessel
        {
            // Lazy query over the current children, so it reflects the state at enumeration time;
            // a String without a Key yields null.
            get { return Element.Elements("String").Select(s => (string)s.Element("Key")); }
        }

        public IEnumerable<Eintrag> Verlauf
        {
            get
            {
                XElement verlauf = Element.Element("History");
                // The list is a snapshot of wrappers, but each wraps a live History element, so
                // editing one edits the stored history.
                return verlauf == null ? Enumerable.Empty<Eintrag>()
                    : verlauf.Elements("Entry").Select(e => new Eintrag(_tresor, e)).ToList();
            }
        }

        public const string FavoritTag = "Favorit";

        public bool Favorit
        {
            // TagListe splits on both ';' and ',', trims the pieces, and compares
            // case-insensitively, so " favorit " also counts.
            get { return TagListe().Contains(FavoritTag, StringComparer.OrdinalIgnoreCase); }
            set
            {
                bool ist = TagListe().Contains(FavoritTag, StringComparer.OrdinalIgnoreCase);
                // Returning early here leaves LastModificationTime untouched when nothing would
                // change.
                if (value == ist) { return; }

                string tags = (string)Element.Element("Tags") ?? string.Empty;
                string neu;
                if (value)
                {
                    // Keeps the separator style already in use: "a,b" gets ",", while "a;b", "a"
                    // or a mix of both gets ";".
                    string trenner = tags.Contains(",") && !tags.Contains(";") ? "," : ";";
                    // Example: "a,b," becomes "a,b" after trimming trailing separators, then
                    // "a,b,Favorit".
                    neu = tags.Trim().Length == 0 ? FavoritTag
                        : tags.TrimEnd().TrimEnd(';', ',') + trenner + FavoritTag;
                }
                else
                {
                    // The capture group keeps the separators in the result, so even indexes are
                    // tags and odd indexes are the separator after each one. Example:
                    // "a;Favorit,b" gives ["a",";","Favorit",",","b"] and ends as "a;b".
                    string[] teile = Regex.Split(tags, "([;,])");
                    var rest = new List<string>();
                    for (int i = 0; i < teile.Length; i += 2)
                    {
                        // A skipped tag also drops its following separator, because that separator
                        // is only added together with a kept tag.
                        if (string.Equals(teile[i].Trim(), FavoritTag, StringComparison.OrdinalIgnoreCase)) { continue; }
                        // Empty pieces, such as the one between ";;", are dropped together with
                        // their separator.
                        if (teile[i].Trim().Length == 0) { continue; }
                        rest.Add(teile[i]);
                        if (i + 1 < teile.Length) { rest.Add(teile[i + 1]); }
                    }
                    // Strips a separator left dangling at the end; "a;Favorit" leaves ["a",";"]
                    // and ends as "a".
                    while (rest.Count > 0 && (rest[rest.Count - 1] == ";" || rest[rest.Count - 1] == ",")) { rest.RemoveAt(rest.Count - 1); }
                    neu = string.Concat(rest);
                }
                // No AenderungBeginnen here, so a favourite toggle adds no history snapshot; the
                // time is stamped only if Times already exists.
                Kdbx.KdbxXml.SetzeKind(Element, "Tags", neu);
                XElement zeiten = Element.Element("Times");
                if (zeiten != null) { Kdbx.KdbxXml.SetzeKind(zeiten, "LastModificationTime", KdbxZeit.Jetzt()); }
            }
        }

        public DateTime ZuletztVerwendetAm
        {
            get
            {
                XElement zeiten = Element.Element("Times");
                return KdbxZeit.Lesen(zeiten == null ? null : (string)zeiten.Element("LastAccessTime"));
            }
        }

        /// <summary>Verwendungs-zähler.</summary>
        public long Nutzungen
        {
            get
            {
                XElement zeiten = Element.Element("Times");
                long anzahl;
                // Yields 0 when Times or UsageCount is missing or not a valid long.
                return zeiten != null && long.TryParse((string)zeiten.Element("UsageCount"), out anzahl) ? anzahl : 0L;
            }
        }

        /// <summary>
        /// Records a use without a history snapshot and without touching LastModificationTime.
        /// Example: UsageCount "4" becomes "5", written in invariant culture.
        /// </summary>
        public void Verwendet()
        {
            XElement zeiten = Element.Element("Times");
            if (zeiten == null) { zeiten = KdbxXml.NeueZeiten(); Element.Add(zeiten); }
            Kdbx.KdbxXml.SetzeKind(zeiten, "LastAccessTime", KdbxZeit.Jetzt());
            Kdbx.KdbxXml.SetzeKind(zeiten, "UsageCount", (Nutzungen + 1L).ToString(CultureInfo.InvariantCulture));
        }

        public DateTime VerschobenAm
        {
            get
            {
                XElement zeiten = Element.Element("Times");
                return KdbxZeit.Lesen(zeiten == null ? null : (string)zeiten.Element("LocationChanged"));
            }
        }

        /// <summary>Die Gruppe, aus der der Eintrag beim letzten Verschieben kam, in KDBX-Schreibweise;
        /// ohne Eintrag die leere Zeichenfolge.</summary>
        public string VorherigeGruppe
        {
            get
            {
                string schreibweise = (string)Element.Element("PreviousParentGroup");
                // This specific placeholder value is treated like a missing element and also
                // yields empty.
                return string.IsNullOrEmpty(schreibweise) || schreibweise == "AAAAAAAAAAAAAAAAAAAAAA=="
                    ? string.Empty : schreibweise;
            }
        }

        /// <summary>Der Eintrag hat ein Ablaufdatum.</summary>
        public bool Ablaeuft
        {
            get
            {
                XElement zeiten = Element.Element("Times");
                // Only the text "True" in any letter case counts; anything else or a missing
                // element means no expiry.
                return zeiten != null && string.Equals((string)zeiten.Element("Expires"), "True", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Das Ablaufdatum (in Weltzeit); steht nur da, wenn <see cref="Ablaeuft"/> gilt.</summary>
        public DateTime AblaufAm
        {
            get
            {
                XElement zeiten = Element.Element("Times");
                // Reads ExpiryTime whether or not Expires is set, so it can return a stale date.
                return KdbxZeit.Lesen(zeiten == null ? null : (string)zeiten.Element("ExpiryTime"));
            }
        }

        /// <summary>Setzt den Ablauf – ohne Wert ohne Ablauf.</summary>
        public void SetzeAblauf(DateTime? ablaufUtc)
        {
            XElement zeiten = Element.Element("Times");
            if (zeiten == null) { zeiten = KdbxXml.NeueZeiten(); Element.Add(zeiten); }
            // With null, only Expires becomes "False"; any existing ExpiryTime element is left in
            // place.
            Kdbx.KdbxXml.SetzeKind(zeiten, "Expires", ablaufUtc.HasValue ? "True" : "False");
            if (ablaufUtc.HasValue)
            {
                // ToUniversalTime treats a value of Kind Unspecified as local time before
                // converting it.
                Kdbx.KdbxXml.SetzeKind(zeiten, "ExpiryTime", KdbxZeit.Text(ablaufUtc.Value.ToUniversalTime()));
            }
        }

        public const string BerichtIgnorierenSchluessel = "WelraNo.BerichtIgnorieren";

        public bool BerichtIgnorieren
        {
            // True if this entry's own flag is "1" or the foreign KnownBad item is set.
            get { return KennzeichenLesen(BerichtIgnorierenSchluessel) || KeePassXcAusgeschlossen; }
            set
            {
                KennzeichenSetzen(BerichtIgnorierenSchluessel, value);
                // Clearing the flag also removes KnownBad, so the getter returns false afterwards;
                // setting it to true never writes KnownBad.
                if (!value) { CustomDataEntfernen(KeePassXcAusschlussSchluessel); }
            }
        }

        public const string DatenleckAusschliessenSchluessel = "WelraNo.DatenleckAusschliessen";

        public bool DatenleckAusschliessen
        {
            get { return KennzeichenLesen(DatenleckAusschliessenSchluessel); }
            set { KennzeichenSetzen(DatenleckAusschliessenSchluessel, value); }
        }

        public const string KeePassXcAusschlussSchluessel = "KnownBad";

        private bool KeePassXcAusgeschlossen
        {
            get
            {
                string wert = KdbxXml.LiesCustomData(Element, KeePassXcAusschlussSchluessel);
                // Accepts "true" in any letter case or exactly "1", which is looser than
                // KennzeichenLesen.
                return string.Equals(wert, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(wert, "1", StringComparison.Ordinal);
            }
        }

        private bool KennzeichenLesen(string schluessel)
        {
            // Only the exact text "1" counts as set.
            return string.Equals(KdbxXml.LiesCustomData(Element, schluessel), "1", StringComparison.Ordinal);
        }

        private void KennzeichenSetzen(string schluessel, bool wert)
        {
            // No-op when the flag already has the wanted state, so the CustomData layout is left
            // untouched.
            if (KennzeichenLesen(schluessel) == wert) { return; }
            XElement benutzerdaten = Element.Element("CustomData");
            // After writing "1", CustomData is moved in front of History in case it was newly
            // appended after it.
            if (wert) { KdbxXml.SetzeCustomData(Element, schluessel, "1"); CustomDataVorVerlauf(); return; }
            if (benutzerdaten != null)
            {
                XElement eintrag = benutzerdaten.Elements("Item").FirstOrDefault(i => (string)i.Element("Key") == schluessel);
                if (eintrag != null) { eintrag.Remove(); }
                // Removes the CustomData element itself once its last Item is gone, so no empty
                // container is left behind.
                if (!benutzerdaten.Elements("Item").Any()) { benutzerdaten.Remove(); }
            }
        }

        private void CustomDataEntfernen(string schluessel)
        {
            XElement benutzerdaten = Element.Element("CustomData");
            // Nothing to remove when CustomData is absent; like KennzeichenSetzen, it drops
            // CustomData once it is empty.
            if (benutzerdaten == null) { return; }
            XElement eintrag = benutzerdaten.Elements("Item").FirstOrDefault(i => (string)i.Element("Key") == schluessel);
            if (eintrag != null) { eintrag.Remove(); }
            if (!benutzerdaten.Elements("Item").Any()) { benutzerdaten.Remove(); }
        }

        private void CustomDataVorVerlauf()
        {
            XElement benutzerdaten = Element.Element("CustomData");
            XElement verlauf = Element.Element("History");
            if (benutzerdaten == null || verlauf == null) { return; }
            // Acts only when both elements exist and CustomData is not already directly before
            // History.
            if (benutzerdaten.NextNode == verlauf) { return; }
            benutzerdaten.Remove();
            verlauf.AddBeforeSelf(benutzerdaten);
        }

        public void AusVerlaufWiederherstellen(Eintrag alt)
        {
            if (alt == null) { throw new ArgumentNullException("alt"); }
            // The field copies and their annotations are taken before AenderungBeginnen. That call
            // may trim the oldest history entry, possibly alt itself, and clear its annotations.
            var mitgebracht = new List<XElement>();
            foreach (XElement wert in alt.Element.Elements("String"))
            {
                var kopie = new XElement(wert);
                XElement altWert = wert.Element("Value");
                GeschuetzterWert geschuetzter = altWert == null ? null : altWert.Annotation<GeschuetzterWert>();
                XElement neuerWert = kopie.Element("Value");
                if (geschuetzter != null && neuerWert != null) { neuerWert.AddAnnotation(geschuetzter.Kopie()); }
                mitgebracht.Add(kopie);
            }
            // „Läuft nie ab“ ohne Datum, sonst hinge noch das Datum der neueren Fassung dran.
            bool ablaufEin = alt.Ablaeuft;
            DateTime mitAblauf = alt.AblaufAm;

            AenderungBeginnen();
            // Only the String fields are replaced; Tags, CustomData, times and History stay as
            // they are now.
            foreach (XElement alterWert in Element.Elements("String").ToList())
            {
                foreach (XElement wert in alterWert.Descendants("Value"))
                {
                    Kdbx.KdbxXml.AnnotationLeeren(wert);
                }
                alterWert.Remove();
            }

            XElement verlaufsZeiten = Element.Element("Times");
            foreach (XElement feld in mitgebracht)
            {
                // Moving the anchor forward inserts the restored fields right after Times in their
                // original order; without Times they are appended.
                if (verlaufsZeiten != null) { verlaufsZeiten.AddAfterSelf(feld); verlaufsZeiten = feld; }
                else { Element.Add(feld); }
            }
            // A restored snapshot that had no expiry only flips Expires to "False", as SetzeAblauf
            // does for null.
            SetzeAblauf(ablaufEin ? (DateTime?)mitAblauf : null);
        }

        /// <summary>
        /// Only checks that the field exists, not that its content parses.
        /// </summary>
        public bool HatTotpFeld { get { return WertElement("otp") != null; } }

        /// <summary>Ob der Einmal-Code-Generator dieses Eintrags ein Steam-Generator ist.</summary>
        public bool TotpIstSteam
        {
            get
            {
                if (!HatTotpFeld) { return false; }
                // The copy from LiesGeschuetzt is disposed by the using block once the check is
                // done.
                using (GeschuetzterWert wert = LiesGeschuetzt("otp")) { return Totp.IstSteam(wert.AlsText()); }
            }
        }

        /// <summary>Der Einmal-Code-Generator dieses Eintrags, wenn er ein otp-Feld hat und dessen
        /// Angaben gültig sind; sonst null.</summary>
        public Totp LiesTotp()
        {
            if (WertElement("otp") == null) { return null; }
            using (GeschuetzterWert feld = LiesGeschuetzt("otp"))
            {
                Totp ergebnis;
                // An otp field with invalid content also gives null, so callers cannot tell it
                // apart from a missing one.
                return Totp.TryParse(feld.AlsText(), out ergebnis) ? ergebnis : null;
            }
        }

        /// <summary>Schreibt den Generator als Anschrift in das geschützte otp-Feld; ohne Generator
        /// wird das Feld entfernt.</summary>
        public void SetzeTotp(Totp totp)
        {
            if (totp == null)
            {
                EntferneFeld("otp");
                return;
            }
            // Disposing the temporary value here is fine because SetzeGeschuetzt stores its own
            // Kopie; no history snapshot is taken.
            using (var wert = GeschuetzterWert.AusText(totp.ZuUri()))
            {
                SetzeGeschuetzt("otp", wert);
            }
        }

        /// <summary>Entfernt ein Feld samt dem am Wert hängenden geschützten Inhalt.</summary>
        public void EntferneFeld(string schluessel)
        {
            // Only the first field with this key is removed; an unknown key is a no-op.
            XElement feld = Element.Elements("String").FirstOrDefault(s => (string)s.Element("Key") == schluessel);
            if (feld == null) { return; }
            foreach (XElement wert in feld.Descendants("Value")) { Kdbx.KdbxXml.AnnotationLeeren(wert); }
            feld.Remove();
        }

        private List<string> TagListe()
        {
            return ((string)Element.Element("Tags") ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        }

        /// <summary>Ob der Wert des Feldes geschützt gespeichert ist.</summary>
        public bool IstGeschuetzt(string schluessel)
        {
            XElement wert = WertElement(schluessel);
            // False for a missing field.
            return wert != null && GeschuetzteKnoten.IstGeschuetzt(wert);
        }

        /// <summary>Liest den Klartextwert eines Feldes. Ist das Feld geschützt, gibt es eine
        /// <see cref="InvalidOperationException"/>.</summary>
        public string LiesFeld(string schluessel)
        {
            XElement wert = WertElement(schluessel);
            // A missing field reads as empty, but a protected one throws instead of returning
            // text.
            if (wert == null) { return string.Empty; }
            if (GeschuetzteKnoten.IstGeschuetzt(wert)) { throw new InvalidOperationException("Das Feld " + schluessel + " ist geschützt. LiesGeschuetzt verwenden."); }
            return wert.Value;
        }

        /// <summary>Schreibt den Wert eines Feldes im Klartext, ohne in XML ungültige Zeichen; der
        /// Schutz des Feldes entfällt. Ein fehlendes Feld wird angelegt.</summary>
        public void SetzeFeld(string schluessel, string text)
        {
            // Takes no history snapshot; callers who want one call AenderungBeginnen first.
            XElement wert = WertElementAnlegen(schluessel);
            Kdbx.KdbxXml.AnnotationLeeren(wert);
            // Removing the Protected attribute and the annotation turns a protected field into
            // plain text.
            wert.SetAttributeValue("Protected", null);
            wert.Value = Kdbx.KdbxXml.NurGueltigeZeichen(text);
        }

        /// <summary>Liest den Wert eines geschützten Feldes als eigene Kopie, die der Aufrufer freigibt.</summary>
        public GeschuetzterWert LiesGeschuetzt(string schluessel)
        {
            XElement wert = WertElement(schluessel);
            // Every path returns a new instance the caller must dispose: empty for a missing
            // field, built from the text for an unannotated one, otherwise a Kopie.
            if (wert == null) { return GeschuetzterWert.AusText(string.Empty); }
            GeschuetzterWert geschuetzt = wert.Annotation<GeschuetzterWert>();
            return geschuetzt == null ? GeschuetzterWert.AusText(wert.Value) : geschuetzt.Kopie();
        }

        /// <summary>Schreibt ein geschütztes Feld; das Feld behält eine eigene Kopie des Wertes.
        /// Ein fehlendes Feld wird angelegt.</summary>
        public void SetzeGeschuetzt(string schluessel, GeschuetzterWert neu)
        {
            if (neu == null) { throw new ArgumentNullException("neu"); }
            XElement wert = WertElementAnlegen(schluessel);
            Kdbx.KdbxXml.AnnotationLeeren(wert);
            wert.SetAttributeValue("Protected", "True");
            // The XML text is emptied so the value exists only in the annotation; the caller keeps
            // and disposes its own neu.
            wert.Value = string.Empty;
            wert.AddAnnotation(neu.Kopie());
        }

        /// <summary>Stellt den bisherigen Stand in den Verlauf und setzt die Änderungszeit.</summary>
        public void AenderungBeginnen()
        {
            // The snapshot is taken before the time stamp, so the history entry keeps the previous
            // LastModificationTime.
            VerlaufSichern();
            XElement zeiten = Element.Element("Times");
            if (zeiten == null) { zeiten = KdbxXml.NeueZeiten(); Element.Add(zeiten); }
            Kdbx.KdbxXml.SetzeKind(zeiten, "LastModificationTime", KdbxZeit.Jetzt());
        }

        /// <summary>Alle Feldwerte, die nicht geschützt sind.</summary>
        internal IEnumerable<string> Durchsuchbar()
        {
            // Lazy query; protected values and Strings without a Value are skipped.
            return Element.Elements("String").Select(s => s.Element("Value")).Where(v => v != null && !GeschuetzteKnoten.IstGeschuetzt(v)).Select(v => v.Value);
        }

        private void VerlaufSichern()
        {
            // Deep copy without the History child, so snapshots never nest. The copy does not
            // carry annotations, so the loop below re-attaches a Kopie of each protected value.
            var alt = new XElement(Element);
            alt.Element("History")?.Remove();
            var alteWerte = Element.Elements("String").Select(s => s.Element("Value")).ToList();
            var neueWerte = alt.Elements("String").Select(s => s.Element("Value")).ToList();
            // Index i matches in both lists because the copy keeps the String order; a String
            // without Value gives null on both sides and is skipped.
            for (int i = 0; i < alteWerte.Count; i++)
            {
                GeschuetzterWert belegung = alteWerte[i]?.Annotation<GeschuetzterWert>();
                if (belegung != null) { neueWerte[i].AddAnnotation(belegung.Kopie()); }
            }

            XElement verlauf = Element.Element("History");
            if (verlauf == null) { verlauf = new XElement("History"); Element.Add(verlauf); }
            verlauf.Add(alt);
            // Removes the oldest (first) snapshots until the count fits; with a limit of 10 and 11
            // entries, one is removed. With a limit of 0, the snapshot just added is dropped
            // again.
            while (verlauf.Elements("Entry").Count() > _tresor.VerlaufHoechstzahl)
            {
                XElement aeltesterEintrag = verlauf.Elements("Entry").First();
                foreach (XElement wert in aeltesterEintrag.Descendants("Value")) { Kdbx.KdbxXml.AnnotationLeeren(wert); }
                aeltesterEintrag.Remove();
            }
        }

        private string LiesFeldOderLeer(string schluessel)
        {
            XElement wert = WertElement(schluessel);
            return wert != null && !GeschuetzteKnoten.IstGeschuetzt(wert) ? wert.Value : string.Empty;
        }

        private XElement WertElement(string schluessel)
        {
            // The first String with a matching Key wins if keys repeat.
            XElement feld = Element.Elements("String").FirstOrDefault(s => (string)s.Element("Key") == schluessel);
            return feld == null ? null : feld.Element("Value");
        }

        /// <summary>Sucht ein Feld oder legt es hinter dem letzten Feld an; ohne Felder hinter
        /// den Zeiten.</summary>
        private XElement WertElementAnlegen(string schluessel)
        {
            // Returns an existing Value unchanged; a new field goes after the last String,
            // otherwise after Times, otherwise at the end.
            XElement vorhanden = WertElement(schluessel);
            if (vorhanden != null) { return vorhanden; }
            var neuesFeld = new XElement("String", new XElement("Key", schluessel), new XElement("Value"));
            XElement letztes = Element.Elements("String").LastOrDefault();
            if (letztes != null) { letztes.AddAfterSelf(neuesFeld); }
            else
            {
                XElement zeiten = Element.Element("Times");
                if (zeiten != null) { zeiten.AddAfterSelf(neuesFeld); }
                else { Element.Add(neuesFeld); }
            }
            return neuesFeld.Element("Value");
        }
    }
}
