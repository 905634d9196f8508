/*
 * Merges a second copy of a KeePass XML document (`fern`) into the local one, working directly on
 * both `XDocument` trees. Deletion lists from both sides are combined first, keeping the latest
 * time per UUID. Remote groups are then created, updated or moved, and after that remote entries
 * are added or reconciled with their local counterparts, including their History. Groups must be
 * handled before entries so that every remote parent already has a local counterpart. Deletions
 * are applied last, followed by the rewritten DeletedObjects list, the recycle bin and the
 * recovery item in Meta/CustomData. One AnhangAbbilder carries remote attachment indexes into the
 * local pool throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.Abgleich
{
    /// <summary>
    /// Führt zwei auseinandergelaufene Kopien desselben KeePass-Tresors zusammen. Grundlage sind die
    /// Kennungen der Einträge und Gruppen, der Löschverlauf (<c>DeletedObjects</c>) und die Zeitangaben
    /// je Element.
    /// </summary>
    public static class Zusammenfuehrung
    {
        /// <summary>
        /// Die leere Kennung, mit der ein Merkmal als nicht gesetzt gilt.
        /// </summary>
        private const string LeereUuid = "AAAAAAAAAAAAAAAAAAAAAA==";

        /// <summary>
        /// Führt <paramref name="fern"/> in <paramref name="lokal"/> zusammen. Der lokale Tresor wird
        /// verändert und kann anschließend gespeichert werden; der ferne bleibt unverändert.
        /// </summary>
        public static ZusammenfuehrungsErgebnis Zusammenfuehren(Tresor lokal, Tresor fern)
        {
            // Both documents need Root, Root/Root and Root/Root/Group. If one is missing, a
            // NullReferenceException is thrown at the lookups below.
            if (lokal == null) throw new ArgumentNullException("lokal");
            if (fern == null) throw new ArgumentNullException("fern");

            ZusammenfuehrungsErgebnis erg = new ZusammenfuehrungsErgebnis();
            XElement lWurzel = lokal.Dokument.Root.Element("Root");
            XElement fWurzel = fern.Dokument.Root.Element("Root");
            XElement lGruppe = lWurzel.Element("Group");
            XElement fGruppe = fWurzel.Element("Group");

            // A single instance is used for the whole merge, so a remote attachment index
            // referenced by several entries or history versions always resolves to the same local
            // index.
            AnhangAbbilder anhangBild = new AnhangAbbilder(lokal, fern);

            // Löschungen beider Seiten vereinen; je Kennung gilt die jüngste Löschzeit.
            Dictionary<string, DateTime> lokalGeloescht = Geloeschte(lWurzel);
            // A copy, so that lokalGeloescht keeps the unmerged local list for the change check
            // below.
            Dictionary<string, DateTime> geloescht = new Dictionary<string, DateTime>(lokalGeloescht);

            // An entry only takes the remote time if it is later. For example, local 10:00 and
            // remote 12:00 for the same UUID give 12:00, while local 12:00 and remote 10:00 keep
            // 12:00.
            foreach (KeyValuePair<string, DateTime> g in Geloeschte(fWurzel))
            {
                DateTime vorhanden;
                if (!geloescht.TryGetValue(g.Key, out vorhanden) || g.Value > vorhanden)
                {
                    geloescht[g.Key] = g.Value;
                }
            }

            // Die Wurzelgruppe der fernen Seite entspricht der lokalen Wurzelgruppe.
            Dictionary<string, XElement> gruppen = Gruppen(lGruppe);
            Dictionary<string, string> abbildung = new Dictionary<string, string>();
            // The two root groups may have different UUIDs. This mapping makes remote top-level
            // children resolve to the local root instead of falling back by accident.
            abbildung[Kennung(fGruppe)] = Kennung(lGruppe);

            // Der ferne Papierkorb wird auf den vorhandenen lokalen abgebildet.
            {
                string fernerPapierkorb = (string)fern.Dokument.Root
                    .Element("Meta").Element("RecycleBinUUID");
                string lokalerPapierkorb = (string)lokal.Dokument.Root
                    .Element("Meta").Element("RecycleBinUUID");
                // The mapping is added only when the local bin really exists as a group. Otherwise
                // the remote bin keeps its own UUID and can be created below as an ordinary new
                // group.
                if (!string.IsNullOrEmpty(fernerPapierkorb)
                    && !string.IsNullOrEmpty(lokalerPapierkorb)
                    && gruppen.ContainsKey(lokalerPapierkorb))
                {
                    abbildung[fernerPapierkorb] = lokalerPapierkorb;
                }
            }

            // Passes unmapped and null keys through unchanged, so most remote UUIDs are used as
            // they stand.
            Func<string, string> abgebildet = delegate (string k)
            {
                return k != null && abbildung.ContainsKey(k) ? abbildung[k] : k;
            };
            // Reads the shared `gruppen` map, which the group loop extends as it creates groups.
            // Later lookups therefore find groups created earlier in the same merge.
            Func<string, XElement> anOrt = delegate (string k)
            {
                XElement g;
                return k != null && gruppen.TryGetValue(k, out g) ? g : null;
            };

            // Gruppen: fehlende anlegen, jüngere Angaben übernehmen, jüngere Verschiebungen nachziehen.
            foreach (XElement g in fGruppe.Descendants("Group").ToList())
            {
                string kennung = abgebildet(Kennung(g));
                if (string.IsNullOrEmpty(kennung)) continue;
                DateTime aenderungGeloescht;
                // A deletion wins even when it has the same time as the last modification. For
                // example, deleted at 12:00 and modified at 12:00 means the group is skipped,
                // while modified at 12:01 means it is kept.
                if (geloescht.TryGetValue(kennung, out aenderungGeloescht) && aenderungGeloescht >= Zeit(g, "LastModificationTime")) continue;

                XElement vorhanden = anOrt(kennung);
                // If the remote parent has no local counterpart, for example because it was
                // skipped as deleted, the group lands under the local root.
                XElement eltern = anOrt(abgebildet(Kennung(g.Parent))) ?? lGruppe;
                if (vorhanden == null)
                {
                    // The copy is taken without entries and subgroups, because subgroups arrive
                    // through their own iteration and entries through the entry loop. Copying them
                    // here would duplicate them.
                    XElement neu = new XElement(g);
                    neu.Elements("Entry").Remove();
                    neu.Elements("Group").Remove();
                    eltern.Add(neu);
                    gruppen[kennung] = neu;
                    erg.Gruppen++;
                    continue;
                }

                // Only a strictly later remote time transfers data, and only Name, Notes, IconID
                // and the modification time are copied. A tie keeps the local values.
                if (Zeit(g, "LastModificationTime") > Zeit(vorhanden, "LastModificationTime"))
                {
                    foreach (string feld in new[] { "Name", "Notes", "IconID" })
                    {
                        if (g.Element(feld) != null) KdbxXml.SetzeKind(vorhanden, feld, g.Element(feld).Value);
                    }
                    KdbxXml.SetzeKind(vorhanden.Element("Times"), "LastModificationTime",
                        g.Element("Times").Element("LastModificationTime").Value);
                    erg.Gruppen++;
                }

                // A move is skipped if the group is already in place or would become its own
                // parent. It is also skipped if the target lies inside the group, which would
                // create a cycle. Otherwise the later LocationChanged wins.
                if (!ReferenceEquals(vorhanden.Parent, eltern) && !ReferenceEquals(vorhanden, eltern)
                    && !eltern.AncestorsAndSelf().Contains(vorhanden)
                    && Zeit(g, "LocationChanged") > Zeit(vorhanden, "LocationChanged"))
                {
                    vorhanden.Remove();
                    eltern.Add(vorhanden);
                    KdbxXml.SetzeKind(vorhanden.Element("Times"), "LocationChanged",
                        g.Element("Times").Element("LocationChanged").Value);
                    // Erg.Gruppen counts creations, updates, moves and removals together, so one
                    // group can add more than one.
                    erg.Gruppen++;
                }
            }

            // Einträge: fehlende kopieren, die jüngere Fassung gewinnt, Verläufe werden vereint.
            Dictionary<string, XElement> lokalEintraege = new Dictionary<string, XElement>();

            // Eintraege leaves out history versions. If a UUID appears twice, the first occurrence
            // in document order is the one that gets reconciled.
            foreach (XElement e in Eintraege(lGruppe))
            {
                string kennung = Kennung(e);
                if (!string.IsNullOrEmpty(kennung) && !lokalEintraege.ContainsKey(kennung))
                {
                    lokalEintraege[kennung] = e;
                }
            }

            int grenze = lokal.VerlaufHoechstzahl;
            XElement[] leer = new XElement[0];

            foreach (XElement e in Eintraege(fGruppe))
            {
                string kennung = Kennung(e);
                if (string.IsNullOrEmpty(kennung)) continue;

                DateTime aenderung = Zeit(e, "LastModificationTime");
                DateTime aenderungGeloescht;
                // Uses the same rule as for groups: a deletion at or after the remote modification
                // time drops the remote entry.
                if (geloescht.TryGetValue(kennung, out aenderungGeloescht) && aenderungGeloescht >= aenderung) continue;

                XElement fernOrt = anOrt(abgebildet(Kennung(e.Parent))) ?? lGruppe;
                XElement lokalerEintrag;

                // A UUID unknown locally is copied through TresorKopie.Kopieren with the
                // attachment map, so its binary references point into the local pool.
                if (!lokalEintraege.TryGetValue(kennung, out lokalerEintrag))
                {
                    XElement neu = TresorKopie.Kopieren(e, anhangBild.Bild);
                    fernOrt.Add(neu);
                    lokalEintraege[kennung] = neu;
                    erg.Neu++;
                    continue;
                }

                XElement lokalOrt = lokalerEintrag.Parent;
                DateTime lokaleAenderung = Zeit(lokalerEintrag, "LastModificationTime");
                DateTime lokaleVerschiebung = Zeit(lokalerEintrag, "LocationChanged");
                DateTime fremdeVerschiebung = Zeit(e, "LocationChanged");
                // Read before the entry can be replaced below, because the location decision
                // below needs the local version's original times.
                string lokalerOrtText = LcText(lokalerEintrag);
                string fremderOrtText = LcText(e);

                // The winner is decided by the modification time first.
                int vergleich = aenderung.CompareTo(lokaleAenderung);
                if (vergleich == 0)
                {
                    // On equal times, the ordinal comparison of content fingerprints decides, so
                    // the result does not depend on which side is merging. Identical content gives
                    // 0 and falls to the else branch, which keeps the local version.
                    vergleich = string.CompareOrdinal(Fingerabdruck(e, fern), Fingerabdruck(lokalerEintrag, lokal));
                }

                // The remote version wins. Its copy takes the place of the local element, and the
                // replaced local version together with its history is merged into the copy's
                // History, limited to `grenze` versions.
                if (vergleich > 0)
                {
                    // Die ferne Fassung gewinnt; die lokale geht in den Verlauf ein.
                    XElement neu = TresorKopie.Kopieren(e, anhangBild.Bild);
                    VerlaufVereinen(neu, new[] { lokalerEintrag }, leer, grenze, lokal, fern, anhangBild.Bild);
                    // ReplaceWith keeps the element's position in `lokalOrt`. The reassignment two
                    // lines below lets the location step act on the new element.
                    lokalerEintrag.ReplaceWith(neu);
                    TresorKopie.Freigeben(lokalerEintrag);
                    lokalerEintrag = neu;
                    lokalEintraege[kennung] = neu;
                    erg.Aktualisiert++;
                }
                else if (VerlaufVereinen(lokalerEintrag, leer, new[] { e }, grenze, lokal, fern, anhangBild.Bild))
                {
                    erg.Aktualisiert++;
                }

                // Der Ort mit der jüngeren Verschiebung gilt; bei Gleichstand entscheidet die Gruppenkennung.
                XElement zielOrt = lokalOrt;
                // By default, the LocationChanged text of the side with the later move is used,
                // even when both sides already agree on the group.
                string ortText = fremdeVerschiebung > lokaleVerschiebung ? fremderOrtText : lokalerOrtText;

                if (!ReferenceEquals(fernOrt, lokalOrt))
                {
                    // A later remote move wins. On a tie, the group with the ordinally greater
                    // UUID wins. For example, equal times with remote group "B…" and local group
                    // "A…" move the entry to "B…".
                    if (fremdeVerschiebung > lokaleVerschiebung
                        || (fremdeVerschiebung == lokaleVerschiebung
                            && string.CompareOrdinal(Kennung(fernOrt), Kennung(lokalOrt)) > 0))
                    {
                        zielOrt = fernOrt;
                    }
                    else
                    {
                        // The local location is kept, so its timestamp is written back. This also
                        // covers a winning remote copy that carries the remote LocationChanged.
                        ortText = lokalerOrtText;
                    }
                }

                if (!Object.ReferenceEquals(lokalerEintrag.Parent, zielOrt))
                {
                    lokalerEintrag.Remove();
                    zielOrt.Add(lokalerEintrag);
                    erg.Verschoben++;
                }
                if (ortText != null && lokalerEintrag.Element("Times") != null)
                {
                    KdbxXml.SetzeKind(lokalerEintrag.Element("Times"), "LocationChanged", ortText);
                }
            }

            // Löschungen anwenden; Gruppen nur, wenn sie leer sind.
            foreach (XElement e in Eintraege(lGruppe).ToList())
            {
                DateTime aenderungGeloescht;
                // A missing UUID becomes an empty key. Geloeschte never stores empty keys, so such
                // entries stay.
                if (geloescht.TryGetValue(Kennung(e) ?? String.Empty, out aenderungGeloescht) && aenderungGeloescht >= Zeit(e, "LastModificationTime"))
                {
                    e.Remove();
                    TresorKopie.Freigeben(e);
                    erg.Geloescht++;
                }
            }
            // Reverse document order handles children before their parents. A deleted parent
            // emptied by removing its deleted subgroups can therefore be removed in the same pass.
            // Deleted groups that still contain anything are kept.
            foreach (XElement g in lGruppe.Descendants("Group").Reverse().ToList())
            {
                DateTime aenderungGeloescht;
                if (geloescht.TryGetValue(Kennung(g) ?? String.Empty, out aenderungGeloescht) && aenderungGeloescht >= Zeit(g, "LastModificationTime")
                    && !g.Elements("Entry").Any() && !g.Elements("Group").Any())
                {
                    g.Remove();
                    erg.Gruppen++;
                }
            }

            // The merged list replaces the local DeletedObjects. Meta counts as changed if the
            // number of UUIDs differs or any UUID is new or has a different time.
            GeloeschteSchreiben(lWurzel, geloescht);
            erg.MetaGeaendert = geloescht.Count != lokalGeloescht.Count
                || geloescht.Any(g => { DateTime d; return !lokalGeloescht.TryGetValue(g.Key, out d) || d != g.Value; });

            // Runs after groups were created and deleted, so a remote bin group created during
            // this merge can be adopted.
            if (PapierkorbUebernehmen(lokal, fern, lGruppe)) erg.MetaGeaendert = true;
            if (WiederherstellungAbgleichen(lokal, fern)) erg.MetaGeaendert = true;

            return erg;
        }

        // ---- Hilfen für Gruppen und Einträge -------------------------------------------------------

        private static IEnumerable<XElement> Eintraege(XElement wurzel)
        {
            // Versions under History have History as their parent and are excluded. Only live
            // entries are returned.
            return wurzel.Descendants("Entry").Where(x => x.Parent != null && x.Parent.Name == "Group");
        }

        /// <summary>
        /// Includes the root group itself. Groups without a UUID are skipped, and for duplicate
        /// UUIDs the first in document order is kept.
        /// </summary>
        private static Dictionary<string, XElement> Gruppen(XElement wurzel)
        {
            Dictionary<string, XElement> gruppen = new Dictionary<string, XElement>();
            foreach (XElement g in wurzel.DescendantsAndSelf("Group"))
            {
                string kennung = Kennung(g);
                if (!string.IsNullOrEmpty(kennung) && !gruppen.ContainsKey(kennung))
                {
                    gruppen[kennung] = g;
                }
            }
            return gruppen;
        }

        /// <summary>
        /// Returns an empty list when History is absent, so callers can concatenate without null
        /// checks.
        /// </summary>
        private static List<XElement> Verlauf(XElement eintrag)
        {
            XElement verlauf = eintrag.Element("History");
            return verlauf != null ? verlauf.Elements("Entry").ToList() : new List<XElement>();
        }

        /// <summary>
        /// Returns the raw stored text, or null when Times or LocationChanged is missing. Writing
        /// back the raw text avoids reformatting the value.
        /// </summary>
        private static string LcText(XElement x)
        {
            XElement zeiten = x.Element("Times");
            return zeiten != null ? (string)zeiten.Element("LocationChanged") : null;
        }

        /// <summary>
        /// Two versions count as the same only if both the modification time text and the content
        /// fingerprint match. The pool is used to resolve attachment references to their content.
        /// </summary>
        private static string Schluessel(XElement h, Tresor pool)
        {
            return ZeitText(h) + "|" + Fingerabdruck(h, pool);
        }

        private static string Kennung(XElement x)
        {
            return (string)x.Element("UUID");
        }

        private static string ZeitText(XElement x)
        {
            XElement zeiten = x.Element("Times");
            if (zeiten == null) return string.Empty;
            return (string)zeiten.Element("LastModificationTime") ?? string.Empty;
        }

        /// <summary>
        /// A missing time reads as DateTime.MinValue. Such an element loses every "later than"
        /// comparison, and any recorded deletion time removes it.
        /// </summary>
        private static DateTime Zeit(XElement x, string name)
        {
            XElement zeiten = x.Element("Times");
            string text = zeiten == null ? null : (string)zeiten.Element(name);
            return string.IsNullOrEmpty(text) ? DateTime.MinValue : KdbxZeit.Lesen(text);
        }

        // ---- Papierkorb und Wiederherstellung ------------------------------------------------------

        /// <summary>
        /// Übernimmt den fernen Papierkorb, wenn der lokale fehlt oder auf keine vorhandene Gruppe zeigt
        /// und der ferne auf eine lokal vorhandene Gruppe zeigt.
        /// </summary>
        private static bool PapierkorbUebernehmen(Tresor lokal, Tresor fern, XElement lWurzel)
        {
            XElement lokalMeta = lokal.Dokument.Root.Element("Meta");
            XElement fernMeta = fern.Dokument.Root.Element("Meta");
            string lokalerKorb = (string)lokalMeta.Element("RecycleBinUUID");
            string fernerKorb = (string)fernMeta.Element("RecycleBinUUID");

            // Built fresh from the current local tree, because groups may have been added or
            // removed during the merge.
            Dictionary<string, XElement> gruppen = Gruppen(lWurzel);

            // A local bin that is set and still names an existing group is kept as it is.
            if (!string.IsNullOrEmpty(lokalerKorb) && LeereUuid != lokalerKorb && gruppen.ContainsKey(lokalerKorb)) return false;

            if (string.IsNullOrEmpty(fernerKorb) || fernerKorb == LeereUuid || !gruppen.ContainsKey(fernerKorb)) return false;

            KdbxXml.SetzeKind(lokalMeta, "RecycleBinUUID", fernerKorb);
            KdbxXml.SetzeKind(lokalMeta, "RecycleBinEnabled", "True");
            string fernAenderung = (string)fernMeta.Element("RecycleBinChanged");
            // Uses the remote change time when there is one, otherwise KdbxZeit.Jetzt().
            KdbxXml.SetzeKind(lokalMeta, "RecycleBinChanged",
                String.IsNullOrEmpty(fernAenderung) ? KdbxZeit.Jetzt() : fernAenderung);
            return true;
        }

        /// <summary>
        /// Übernimmt den fernen Wiederherstellungseintrag aus <c>Meta/CustomData</c>, wenn er jünger ist
        /// als der lokale oder dieser fehlt.
        /// </summary>
        private static bool WiederherstellungAbgleichen(Tresor lokal, Tresor fern)
        {
            XElement lMeta = lokal.Dokument.Root.Element("Meta");
            // The element returned by CustomDataWert is used through its Parent, which is treated
            // as the Item carrying LastModificationTime.
            XElement fEintrag = KdbxXml.CustomDataWert(fern.Dokument.Root.Element("Meta"),
                "WelraNo.Wiederherstellung", false);
            if (fEintrag == null) return false;

            XElement lEintrag = KdbxXml.CustomDataWert(lMeta, "WelraNo.Wiederherstellung", false);
            if (lEintrag != null)
            {
                int vergleich = ItemZeit(fEintrag.Parent).CompareTo(ItemZeit(lEintrag.Parent));
                if (vergleich == 0)
                {
                    // A tie on time is broken by fingerprint, passed a null pool so attachment
                    // references are hashed as unresolved text. A result of 0 or less keeps the
                    // local item.
                    vergleich = string.CompareOrdinal(Fingerabdruck(fEintrag.Parent, null),
                        Fingerabdruck(lEintrag.Parent, null));
                }
                if (vergleich <= 0) return false;

                XElement alt = lEintrag.Parent;
                alt.Remove();
                TresorKopie.Freigeben(alt);
            }

            // CustomData is created on demand before the copied remote item is added.
            XElement data = lMeta.Element("CustomData");
            if (data == null)
            {
                data = new XElement("CustomData");
                lMeta.Add(data);
            }
            data.Add(TresorKopie.Kopieren(fEintrag.Parent));
            return true;
        }

        private static DateTime ItemZeit(XElement item)
        {
            string t = (string)item.Element("LastModificationTime");
            return String.IsNullOrEmpty(t) ? DateTime.MinValue : KdbxZeit.Lesen(t);
        }

        // ---- Löschverlauf --------------------------------------------------------------------------

        /// <summary>
        /// Liest den Löschverlauf; je Kennung gilt die jüngste Löschzeit.
        /// </summary>
        private static Dictionary<string, DateTime> Geloeschte(XElement root)
        {
            // Records missing either UUID or DeletionTime are skipped. Repeated UUIDs keep their
            // latest deletion time.
            Dictionary<string, DateTime> geloescht = new Dictionary<string, DateTime>();
            XElement geloeschtElement = root.Element("DeletedObjects");
            if (geloeschtElement == null) return geloescht;

            foreach (XElement d in geloeschtElement.Elements("DeletedObject"))
            {
                string kennung = (string)d.Element("UUID");
                string zeit = (string)d.Element("DeletionTime");
                if (String.IsNullOrEmpty(kennung) || String.IsNullOrEmpty(zeit)) continue;

                DateTime datum = KdbxZeit.Lesen(zeit);
                DateTime vorhanden;
                if (!geloescht.TryGetValue(kennung, out vorhanden) || datum > vorhanden)
                {
                    geloescht[kennung] = datum;
                }
            }
            return geloescht;
        }

        private static void GeloeschteSchreiben(XElement root, Dictionary<string, DateTime> geloescht)
        {
            XElement geloeschtElement = root.Element("DeletedObjects");
            if (geloeschtElement == null)
            {
                geloeschtElement = new XElement("DeletedObjects");
                root.Add(geloeschtElement);
            }
            // The old list is cleared and rewritten sorted by deletion time and then by UUID, so
            // equal input gives the same output order.
            geloeschtElement.RemoveNodes();

            foreach (KeyValuePair<string, DateTime> g in geloescht.OrderBy(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal))
            {
                geloeschtElement.Add(new XElement("DeletedObject",
                    new XElement("UUID", g.Key),
                    new XElement("DeletionTime", KdbxZeit.Text(g.Value))));
            }
        }

        // ---- Verlauf je Eintrag ("History") --------------------------------------------------------

        /// <summary>
        /// Fügt dem Verlauf von <paramref name="ziel"/> die noch unbekannten Fassungen der Quellen samt deren
        /// Verläufen hinzu, ordnet nach Änderungszeit und behält höchstens <paramref name="grenze"/> Fassungen.
        /// Liefert, ob sich der Verlauf geändert hat.
        /// </summary>
        private static bool VerlaufVereinen(XElement ziel, IEnumerable<XElement> lokaleQuellen,
            IEnumerable<XElement> ferneQuellen, int grenze, Tresor lokal, Tresor fern,
            Func<string, string> anhangBild)
        {
            // Existing history keys are computed with the local pool. When the remote version has
            // won, the target's attachment references have already been mapped to local indexes.
            List<XElement> verlauf = Verlauf(ziel);

            Dictionary<XElement, string> schluesselVon = new Dictionary<XElement, string>();
            foreach (XElement h in verlauf) schluesselVon[h] = Schluessel(h, lokal);

            HashSet<string> gesehen = new HashSet<string>(schluesselVon.Values);
            // Adding the target's own key stops a source identical to the current version from
            // being added to its own history.
            gesehen.Add(Schluessel(ziel, lokal));
            List<XElement> neu = new List<XElement>();

            // Each source contributes itself and each of its own history versions. A key already
            // seen is skipped, and copies lose their History so the merged history stays one level
            // deep.
            Action<XElement, Tresor, Func<string, string>> zufuegen = delegate (XElement quelle, Tresor pool, Func<string, string> abb)
            {
                foreach (XElement h in new[] { quelle }.Concat(Verlauf(quelle)))
                {
                    string s = Schluessel(h, pool);
                    if (!gesehen.Add(s)) continue;

                    XElement kopie = TresorKopie.Kopieren(h, abb);
                    XElement kopieVerlauf = kopie.Element("History");
                    if (kopieVerlauf != null)
                    {
                        kopieVerlauf.Remove();
                        TresorKopie.Freigeben(kopieVerlauf);
                    }
                    schluesselVon[kopie] = s;
                    neu.Add(kopie);
                }
            };

            // Local sources keep their attachment references through a null map. Remote sources go
            // through the attachment map and are keyed against the remote pool.
            foreach (XElement q in lokaleQuellen) zufuegen(q, lokal, null);
            foreach (XElement q in ferneQuellen) zufuegen(q, fern, anhangBild);

            // Nothing new means nothing is rebuilt, and the History element is left as it was.
            if (neu.Count == 0) return false;

            string vorher = string.Join(";", verlauf.Select(delegate(XElement h) { return schluesselVon[h]; }).OrderBy(delegate(string s) { return s; }, StringComparer.Ordinal));
            XElement verlaufElement = ziel.Element("History");
            if (verlaufElement == null)
            {
                verlaufElement = new XElement("History");
                ziel.Add(verlaufElement);
            }
            // Versions are ordered by modification time, with ties broken by key, and only the
            // newest `grenze` are kept. For example, 8 existing plus 3 new with a limit of 10
            // gives 11 sorted versions. The oldest one is dropped and handed to
            // TresorKopie.Freigeben.
            List<XElement> aelter = verlauf.Concat(neu)
                .OrderBy(delegate (XElement x) { return Zeit(x, "LastModificationTime"); })
                .ThenBy(delegate (XElement x) { return schluesselVon[x]; }, StringComparer.Ordinal)
                .ToList();
            verlaufElement.RemoveNodes();
            List<XElement> aufbewahrt = aelter.Skip(System.Math.Max(0, aelter.Count - grenze)).ToList();
            foreach (XElement h in aufbewahrt) verlaufElement.Add(h);
            foreach (XElement h in aelter.Take(System.Math.Max(0, aelter.Count - grenze))) TresorKopie.Freigeben(h);

            // The sorted key strings before and after are compared. If every new version falls
            // below the limit, the set is unchanged and the result is false.
            string nachher = string.Join(";", aufbewahrt.Select(delegate (XElement h) { return schluesselVon[h]; }).OrderBy(delegate (string s) { return s; }, StringComparer.Ordinal));
            return vorher != nachher;
        }

        // ---- Fingerabdruck -------------------------------------------------------------------------

        /// <summary>
        /// SHA-256 über den Inhalt eines Elements ohne Verlauf und ohne Zeitangaben außer dem Ablauf;
        /// Anhänge gehen mit ihrem Inhalt, geschützte Werte mit ihrem Klartext ein.
        /// </summary>
        private static string Fingerabdruck(XElement e, Tresor pool)
        {
            // Fingerprints serve to break ties between versions with equal times and to detect
            // duplicate history versions.
            using (AbdruckHash h = new AbdruckHash())
            {
                Abdruck(h, e, pool);
                return h.Ergebnis();
            }
        }

        private static void Abdruck(AbdruckHash h, XElement x, Tresor pool)
        {
            string name = x.Name.LocalName;
            // The data is streamed in a fixed canonical form: tag name, attributes sorted
            // ordinally, the value, the filtered children, and then a closing marker.
            h.Text("<" + name);

            // A Ref on Binary/Value is replaced by a hash of the attachment content. The same
            // attachment then hashes equally even at different pool indexes.
            bool anhangVerweis = name == "Value" && x.Parent != null && x.Parent.Name == "Binary";
            foreach (XAttribute a in x.Attributes().OrderBy(delegate (XAttribute y) { return y.Name.LocalName; }, StringComparer.Ordinal))
            {
                string wert = a.Value;
                if (anhangVerweis && a.Name.LocalName == "Ref")
                    wert = AnhangAbdruck(pool, wert);
                // The length prefix keeps boundaries unambiguous, so values that share characters
                // across attribute boundaries still hash differently.
                h.Text(" " + a.Name.LocalName + "=" + wert.Length + ":" + wert);
            }
            h.Text(">");

            GeschuetzterWert geschuetzt = x.Annotation<GeschuetzterWert>();
            // A protected value is hashed from its plaintext bytes, marked with "#", and the
            // buffer is cleared even if hashing throws.
            if (geschuetzt != null && !geschuetzt.IstGeleert)
            {
                byte[] klar = geschuetzt.KlarBytes();
                try { h.Text("#"); h.Bytes(klar); } finally { Array.Clear(klar, 0, klar.Length); }
            }
            else if (!x.HasElements)
            {
                h.Text(x.Value);
            }

            foreach (XElement c in x.Elements())
            {
                string cName = c.Name.LocalName;
                if (cName == "History") continue;
                // From Times, only Expires and ExpiryTime count, so version times and access times
                // never change the fingerprint.
                if (cName == "Times")
                {
                    foreach (string n in new[] { "Expires", "ExpiryTime" })
                        if (c.Element(n) != null) Abdruck(h, c.Element(n), pool);
                    continue;
                }
                Abdruck(h, c, pool);
            }
            h.Text("</>");
        }

        private static string AnhangAbdruck(Tresor pool, string text)
        {
            int index;
            // Without a pool, or with a reference that is not a valid index, "?" plus the text is
            // returned. Such references then match only by their raw text.
            if (pool == null || !int.TryParse(text, out index) || index < 0 || index >= pool.Anhaenge.Count)
                return "?" + text;
            using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(pool.Anhaenge[index]));
        }

        /// <summary>
        /// Fortlaufender SHA-256 ohne Zwischenspeicherung der durchgelaufenen Werte.
        /// </summary>
        private sealed class AbdruckHash : IDisposable
        {
            /// <summary>
            /// Each instance is meant for one fingerprint: Ergebnis finalizes the hash and reads it
            /// once.
            /// </summary>
            private readonly SHA256 _sha = SHA256.Create();

            internal void Text(string s)
            {
                // Zeilenwechsel werden auf \n vereinheitlicht.
                if (s.IndexOf('\r') >= 0) s = s.Replace("\r\n", "\n").Replace('\r', '\n');
                Bytes(Encoding.UTF8.GetBytes(s));
            }

            internal void Text(char c)
            {
                Text(c.ToString());
            }

            internal void Bytes(byte[] b)
            {
                // Empty arrays are skipped, because nothing would be added to the hash.
                if (b.Length > 0) _sha.TransformBlock(b, 0, b.Length, null, 0);
            }

            internal string Ergebnis()
            {
                _sha.TransformFinalBlock(new byte[0], 0, 0);
                return Convert.ToBase64String(_sha.Hash);
            }

            public void Dispose()
            {
                _sha.Dispose();
            }
        }

        // ---- Anhänge über die Pools ---------------------------------------------------------------

        /// <summary>
        /// Übersetzt einen Anhangverweis des fernen Tresors in einen des lokalen und fügt den Anhang bei
        /// Bedarf dem lokalen Pool hinzu. Gleiche Inhalte werden nur einmal abgelegt.
        /// </summary>
        private sealed class AnhangAbbilder
        {
            private readonly Tresor _lokal;
            private readonly Tresor _fern;
            /// <summary>
            /// Caches each remote index already translated to its local index, so each remote
            /// attachment is looked up or added at most once.
            /// </summary>
            private readonly Dictionary<int, int> _bisher = new Dictionary<int, int>();

            internal AnhangAbbilder(Tresor lokal, Tresor fern)
            {
                _lokal = lokal;
                _fern = fern;
            }

            internal string Bild(string verweis)
            {
                int alt;
                // An unparsable or out-of-range reference maps to null.
                if (!int.TryParse(verweis, out alt) || alt < 0 || alt >= _fern.Anhaenge.Count) return null;

                int neu;
                if (_bisher.TryGetValue(alt, out neu)) return neu.ToString();

                byte[] inhalt = _fern.Anhaenge[alt];
                // If the content is already in the local pool, that index is reused. For example,
                // remote index 3 with the same bytes as local index 0 returns "0".
                neu = _lokal.Anhaenge.FindIndex(b => b.SequenceEqual(inhalt));
                if (neu < 0)
                {
                    // New content is appended as a clone, so the local pool does not share the
                    // remote array. Its index is the last one, Count minus one.
                    _lokal.Anhaenge.Add((byte[])inhalt.Clone());
                    neu = _lokal.Anhaenge.Count - 1;
                }
                _bisher[alt] = neu;
                return neu.ToString();
            }
        }
    }
}
