using System;
using System.Collections.Generic;
using System.Linq;
using WelraNo.Tresore;

namespace WelraNo.Import
{
    /// <summary>Ein Abschnitt der Eingabe mit seiner genutzten Spaltenzuordnung.</summary>
    public sealed class ImportAbschnitt
    {
        /// <summary>
        /// The mapping is computed once here. Later header changes are impossible, so it stays
        /// parallel to Kopfzeile.
        /// </summary>
        internal ImportAbschnitt(List<string> kopf, EintragsArt? art,
                                 ImportFormat format = ImportFormat.Norton)
        {
            // Null cells become empty names. Any byte-order mark is removed later by the CSV
            // lookup, not here.
            Kopfzeile = kopf.Select(s => (s ?? string.Empty).Trim()).ToList();
            Art = art;
            Format = format;
            // Norton sections map by column and entry type. All other formats map by the format
            // table alone.
            Zuordnung = Kopfzeile.Select(s => format == ImportFormat.Norton
                ? NortonImport.Erkennen(s, art) : CsvImport.Erkennen(format, s)).ToArray();
            Zeilen = new List<List<string>>();
        }

        /// <summary>Das Dateiformat des Abschnitts.</summary>
        public ImportFormat Format { get; }

        /// <summary>Die Spaltenüberschriften, wie sie in der Kopfzeile stehen.</summary>
        public IReadOnlyList<string> Kopfzeile { get; }

        /// <summary>Die erkannte Eintragsart; null bedeutet „Nicht erkannt“.</summary>
        public EintragsArt? Art { get; }

        /// <summary>Wohin der Import jede Spalte schreibt; parallel zur <see cref="Kopfzeile"/>.</summary>
        public ImportZiel[] Zuordnung { get; }

        /// <summary>Die zu übernehmenden Zeilen; nur die Kernbibliothek hängt sie an.</summary>
        internal List<List<string>> Zeilen { get; }

        /// <summary>Anzahl der zu übernehmenden Zeilen.</summary>
        public int AnzahlZeilen { get { return Zeilen.Count; } }

        /// <summary>Der Abschnittstitel für die Vorschau.</summary>
        public string Bezeichnung
        {
            get
            {
                // Skips the first header cell and shows the next three. For example, header
                // A,B,C,D,E gives "Nicht erkannt (B, C, D …)". The ellipsis appears even with
                // fewer columns.
                return Art != null ? EintragsFelder.Anzeigename(Art.Value)
                    : "Nicht erkannt (" + string.Join(", ", Kopfzeile.Skip(1).Take(3)) + " …)";
            }
        }

        /// <summary>
        /// Ein Beispielwert einer Spalte für die Vorschau; Geheimnisse werden nie gezeigt.
        /// </summary>
        public string Beispiel(int spalte)
        {
            // The index must be within Zuordnung, or this throws.
            switch (Zuordnung[spalte])
            {
                case ImportZiel.Passwort: case ImportZiel.Kartennummer:
                case ImportZiel.Pruefnummer: case ImportZiel.Pin: case ImportZiel.Totp:
                    return "verborgen";
            }
            // Checks the header name as well, so a secret column is hidden even when it maps to a
            // harmless target or is ignored.
            if (NortonImport.IstGeheimeSpalte(Kopfzeile[spalte])) return "verborgen";
            // Short rows count as empty. The first non-blank value is shown, or an empty string
            // when there is none.
            return Zeilen.Select(r => spalte < r.Count ? r[spalte] : string.Empty)
                         .FirstOrDefault(w => !string.IsNullOrWhiteSpace(w)) ?? string.Empty;
        }
    }

    /// <summary>Der gesamte Import vor dem Übernehmen: erkannte und unerkannte Zeilen.</summary>
    public sealed class ImportVorschau
    {
        internal ImportVorschau(List<ImportAbschnitt> abschnitte)
        {
            Abschnitte = abschnitte;
        }

        /// <summary>Die Abschnitte, je einer pro Eintragsart der Eingabe.</summary>
        public IReadOnlyList<ImportAbschnitt> Abschnitte { get; }

        /// <summary>Zeilen, deren Eintragsart angelegt wird.</summary>
        public int AnzahlErkannt
        {
            // A section with no entry type counts toward AnzahlUnerkannt, never here.
            get { return Abschnitte.Where(a => a.Art != null).Sum(a => a.AnzahlZeilen); }
        }

        /// <summary>Zeilen einer nicht erkannten Eintragsart, die übersprungen werden.</summary>
        public int AnzahlUnerkannt
        {
            get { return Abschnitte.Where(a => a.Art == null).Sum(a => a.AnzahlZeilen); }
        }

        /// <summary>Gibt die geparsten Zeilen frei.</summary>
        public void Leeren()
        {
            // Header and mapping stay. Afterwards every count is zero and Beispiel returns empty
            // strings.
            foreach (var a in Abschnitte) a.Zeilen.Clear();
        }
    }

    /// <summary>Das Ergebnis des Übernehmens in den Tresor.</summary>
    public sealed class ImportErgebnis
    {
        /// <summary>Angelegte Einträge.</summary>
        public int Uebernommen { get; internal set; }

        /// <summary>Zeilen, die schon als Eintrag vorhanden waren.</summary>
        public int Doppelt { get; internal set; }

        /// <summary>Zeilen ohne jeden Wert, die keinen Eintrag ergaben.</summary>
        public int Leer { get; internal set; }

        /// <summary>Zeilen einer nicht erkannten Eintragsart.</summary>
        public int Uebersprungen { get; internal set; }
    }
}
