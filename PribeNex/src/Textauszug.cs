/*
 * Extracts plain text from files by choosing a reader by file extension, then normalizes and
 * length-caps the result; it also guesses the language of a text, splits text into same-language
 * runs and shortens text for display. Readers added at runtime are consulted before the built-in
 * plain-text, Office and Word97Leser readers, and the first one listing the extension wins. The
 * Office reader streams XML parts out of Zip archives through a byte-counting wrapper, so neither
 * a part's declared size nor its actual unpacked size can exceed the limits. Language detection
 * scores words against fixed per-language word lists that are built once at type initialization,
 * and the paragraph splitter runs each paragraph through the same scoring. The only shared mutable
 * state is the list of registered readers, which is guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace PribeNex
{
    /// <summary>
    /// Liest den Text vorhandener Dateien.
    /// Neue Formate lassen sich anmelden, ohne die bestehenden zu ändern.
    /// </summary>
    public static class Textauszug
    {
        /// <summary>Längste Zeichenkette, die aus einer Datei übernommen wird.</summary>
        public const int HoechsteZeichen = 5000000;
        /// <summary>
        /// Returned by Sprache and NachSprache when no language is clear, recognized by SpracheName
        /// and mapped to "?" by SpracheKurz; it is also a case label there, so it must stay a
        /// compile-time constant.
        /// </summary>
        public const string SpracheUnbekannt = "unbekannt";

        /// <summary>
        /// Indices into the score array in Sprache and into Listen and Kuerzel; all three must keep
        /// the same language order, or points land on the wrong code.
        /// </summary>
        private const int DE = 0, EN = 1, ES = 2, NL = 3, PL = 4, FR = 5, IT = 6;

        /// <summary>Größter ausgepackter Umfang eines Textteils in einem Office-Archiv.</summary>
        public const long HoechsteTeilBytes = 104857600L;
        /// <summary>
        /// Byte limit for the small administrative parts that Klein loads whole into a DOM; divided
        /// by 1048576, as the error messages do, it is 16 MB, far below the limit for text parts.
        /// </summary>
        private const long HoechsteVerwaltungBytes = 16777216L;

        /// <summary>
        /// Guards only Angemeldet: Registriere writes under it and Leser copies under it.
        /// </summary>
        private static readonly object Sperre = new object();
        /// <summary>
        /// Readers added through Registriere, newest first.
        /// </summary>
        private static readonly List<ITextextraktor> Angemeldet = new List<ITextextraktor>();
        /// <summary>
        /// Always consulted after the registered readers and in this order, so for an extension
        /// listed by more than one built-in reader the earlier one wins.
        /// </summary>
        private static readonly ITextextraktor[] Eingebaut = { new KlartextLeser(), new OfficeLeser(), new Word97Leser() };

        /// <summary>
        /// Hints for words found in no list, checked in Sprache in the order German, Polish, ñ,
        /// French, Italian, Dutch "ij", English "-ing"; the first match alone scores. The uppercase
        /// umlauts only matter for the final check on the sample before lowercasing.
        /// </summary>
        private static readonly char[] Umlaute = { 'ä', 'ö', 'ü', 'ß', 'Ä', 'Ö', 'Ü' };
        private static readonly char[] PolnischeZeichen = { 'ą', 'ę', 'ł', 'ń', 'ś', 'ź', 'ż', 'ć' };
        private static readonly char[] FranzoesischeZeichen = { 'ç', 'œ', 'â', 'ê', 'î', 'ô', 'û' };
        private static readonly char[] ItalienischeZeichen = { 'ò', 'ì' };

        /// <summary>
        /// Result codes at the same positions as DE..IT and as the rows of Listen.
        /// </summary>
        private static readonly string[] Kuerzel = { "deu", "eng", "spa", "nld", "pol", "fra", "ita" };

        // Je Sprache die häufigsten Wörter — nicht alle Wörter, sonst fangen Namen, Zahlenreihen und
        // Übersetzungen Dokumente, die nichts mit der Sprache zu tun haben. Nur Wörter, die in einer
        // anderen Sprache möglichst nicht vorkommen; „as“/„it“ stehen deshalb nicht mit drin.
        private static readonly string[][] Listen = {
            "der das und ist nicht mit ein eine einen einem einer eines den dem des sie wird werden wurde auf für von zu zum zur im beim bei oder auch wenn nach sind kann über durch dass sich es als noch nur aus vor wie sowie dieser diese dieses haben hat muss müssen sollte bitte um wir ihr ihre kein keine bis unter zwischen jede jeden jeder alle immer gegen ohne dann danach die".Split(' '),
            "the and is with a of to for on be are this that it by or from can when if you your must should at as every each before after into out up per were has have had been which there their they only then than any these those between without please its does".Split(' '),
            "el la los las del de que en y por con una para es se lo como pero más este esta estos estas son al sus su muy también cuando puede debe hay entre sobre sin no a o le".Split(' '),
            "de het een van en is dat die niet op te zijn voor met wordt worden aan ook bij deze dit naar kan heeft hebben moet moeten uit om als wij u uw geen maar tot door".Split(' '),
            "na nie się jest że od po jak oraz dla przez przy są lub ten tym tego może należy być pod za ze czy jego jej tak już tylko które który która jako aby gdy przed ich".Split(' '),
            "le la les des du un une et est en que qui dans pour pas sur au aux avec par ce cette ces il elle sont ou mais vous nous votre être avoir peut doit se ne si de".Split(' '),
            "il lo la gli le di del della dei delle che e è non per con una un sono nel nella alla alle dal dalla anche più questo questa deve può essere ogni tra fra se si ma no a".Split(' '),
        };

        /// <summary>
        /// Must stay below Listen: static field initializers run in textual order, so moving this
        /// line above Listen would run WoerterBauen on a null array and fail the type initializer.
        /// </summary>
        private static readonly Dictionary<string, int[]> Woerter = WoerterBauen();

        /// <summary>
        /// Meldet einen Textleser an. Steht er vor den eingebauten Lesern, gewinnt er, wenn beide dieselbe
        /// Endung kennen; das erlaubt, eine Endung anders zu behandeln als das Allgemeine.
        /// </summary>
        public static void Registriere(ITextextraktor leser)
        {
            if (leser == null) throw new ArgumentNullException("leser");
            lock (Sperre)
            {
                // Removing first makes a second registration of the same reader move it to the
                // front instead of listing it twice; Remove compares with the reader's Equals.
                Angemeldet.Remove(leser);
                Angemeldet.Insert(0, leser);
            }
        }

        /// <summary>Alle Endungen, für die sich ein Text lesen lässt.</summary>
        public static IList<string> Endungen
        {
            get
            {
                // Collects extensions from every reader, including shadowed ones. A null list
                // counts as empty, each entry is lowercased with a leading dot, and "" or "." fail
                // the length test, so "TXT" and ".txt" collapse into one ".txt".
                return Leser().SelectMany(l => l.Endungen ?? Enumerable.Empty<string>())
                              .Select(NormaleEndung)
                              .Where(e => e.Length > 1)
                              .Distinct()
                              .OrderBy(e => e, StringComparer.Ordinal)
                              .ToList();
            }
        }

        /// <summary>Ob sich der Text dieser Datei lesen lässt.</summary>
        public static bool Kann(string pfad)
        {
            // True exactly when Lies would not throw NotSupportedException for this path; only the
            // extension decides, not the file's content or existence.
            return FuerPfad(pfad) != null;
        }

        /// <summary>
        /// Liest den Text einer Datei. Eine Datei, die kein Text ist, ist eine Ausnahme — der Aufrufer
        /// muss das wissen, denn still keinen Text zu liefern, wäre bei einem Kontext oder einer anderen
        /// Auswertung nicht zu erkennen.
        /// </summary>
        public static string Lies(string pfad, System.Threading.CancellationToken abbruch = default(System.Threading.CancellationToken))
        {
            ITextextraktor leser = FuerPfad(pfad);
            // A null, blank or extensionless path also ends here and is reported with an empty
            // extension.
            if (leser == null)
                throw new NotSupportedException("Für Dateien mit der Endung „" + Path.GetExtension(pfad ?? "") + "“ gibt es keinen Textleser.");
            // Checked once before the reader starts; the readers check the token again while they
            // work.
            abbruch.ThrowIfCancellationRequested();
            // Every reader's output passes through Bereinigen, so callers always get trimmed,
            // NUL-free text of at most HoechsteZeichen characters, even when a reader stopped only
            // after passing that limit.
            return Bereinigen(leser.Lies(pfad, abbruch));
        }

        /// <summary>Kürzt einen Text auf eine Länge; schneidet nicht mitten im Wort ab.</summary>
        public static string Kurz(string text, int hoechstens)
        {
            if (string.IsNullOrWhiteSpace(text) || hoechstens <= 0) return string.Empty;
            // All whitespace runs, newlines included, become single spaces before the length is
            // measured.
            string nett = Regex.Replace(text, @"\s+", " ").Trim();
            if (nett.Length <= hoechstens) return nett;
            // Finds the last space at or before index hoechstens-1, so the kept part has at most
            // hoechstens-1 characters and the result, with " …" appended, at most hoechstens+1.
            // Example: "eins zwei drei vier" with 10 finds the space at 9 and returns "eins zwei
            // …".
            int leer = nett.LastIndexOf(' ', Math.Max(0, hoechstens - 1));
            // A space before half the limit, or none at all (-1), would lose too much, so the cut
            // falls mid-word instead; with 10 and no space, the first 9 characters are kept.
            if (leer < hoechstens / 2) leer = hoechstens - 1;
            return nett.Substring(0, leer).TrimEnd() + " …";
        }

        /// <summary>
        /// Erkennt die Sprache eines Textes am Vorkommen häufiger Wörter; gibt
        /// <c>unbekannt</c>, wenn keine Sprache klar erkennbar ist.
        /// Dokumente in mehreren Sprachen: <see cref="NachSprache"/>.
        /// </summary>
        public static string Sprache(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return SpracheUnbekannt;
            // Only the first 200000 characters are scored, which bounds the cost for long
            // documents.
            string probe = text.Length > 200000 ? text.Substring(0, 200000) : text;
            double[] punkte = new double[Kuerzel.Length];
            int buchstaben = 0, griechisch = 0;
            foreach (char zeichen in probe)
            {
                if (!char.IsLetter(zeichen)) continue;
                buchstaben++;
                // Counts letters in the Greek and Coptic block and in the Greek Extended block.
                if ((zeichen >= '\u0370' && zeichen <= '\u03FF') || (zeichen >= '\u1F00' && zeichen <= '\u1FFF')) griechisch++;
            }
            // Griechisch erkennt man an der Schrift, nicht an Wörtern.
            if (griechisch >= 8 && griechisch * 2 >= buchstaben) return "ell";

            // Lowercasing first lets the lists match capitalized words; \p{L}+ splits at anything
            // that is not a letter, so digits and punctuation never form words.
            foreach (Match treffer in Regex.Matches(probe.ToLowerInvariant(), @"\p{L}+"))
            {
                string wort = treffer.Value;
                int[] sprachen;
                if (Woerter.TryGetValue(wort, out sprachen))
                {
                    // A word shared by several lists splits one point evenly: "de" is in the
                    // Spanish, Dutch and French lists and gives each a third, while "und" gives
                    // German a full point.
                    foreach (int sprache in sprachen) punkte[sprache] += 1.0 / sprachen.Length;
                }
                else if (wort.IndexOfAny(Umlaute) >= 0) punkte[DE] += 0.5;
                else if (wort.IndexOfAny(PolnischeZeichen) >= 0) punkte[PL] += 0.5;
                else if (wort.IndexOf('ñ') >= 0) punkte[ES] += 0.5;
                else if (wort.IndexOfAny(FranzoesischeZeichen) >= 0) punkte[FR] += 0.5;
                else if (wort.IndexOfAny(ItalienischeZeichen) >= 0) punkte[IT] += 0.5;
                else if (wort.Contains("ij")) punkte[NL] += 0.5;
                else if (wort.Length > 4 && wort.EndsWith("ing", StringComparison.Ordinal)) punkte[EN] += 0.5;
            }

            // beste starts at German and changes only on a strictly higher score, so ties keep the
            // earlier language. zweite tracks the runner-up and is always set after the loop,
            // because there are seven languages.
            int beste = 0, zweite = -1;
            for (int i = 1; i < punkte.Length; i++)
            {
                if (punkte[i] > punkte[beste]) { zweite = beste; beste = i; }
                else if (zweite < 0 || punkte[i] > punkte[zweite]) zweite = i;
            }
            // Below two points in total the text is too thin to judge; a single umlaut anywhere in
            // the sample, upper- or lowercase, still yields "deu".
            if (punkte.Sum() < 2.0) return probe.IndexOfAny(Umlaute) >= 0 ? "deu" : SpracheUnbekannt;
            // The winner needs at least two points and a 20 percent lead: German 5 against English
            // 4 gives "deu" because 5 ≥ 4.8, while 5 against 4.5 gives unbekannt because 5 < 5.4.
            return punkte[beste] >= 2.0 && punkte[beste] >= punkte[zweite] * 1.2 ? Kuerzel[beste] : SpracheUnbekannt;
        }

        /// <summary>Bildet den Namen einer Sprache aus ihrem Kürzel.</summary>
        public static string SpracheName(string kuerzel)
        {
            // Null and blank give an empty string; matching ignores case and surrounding spaces.
            string s = (kuerzel ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0) return string.Empty;
            switch (s)
            {
                case "deu": case "ger": case "de": return "Deutsch";
                case "eng": case "en": return "Englisch";
                case "spa": case "es": return "Spanisch";
                case "nld": case "dut": case "nl": return "Niederländisch";
                case "ell": case "gre": case "el": return "Griechisch";
                case "pol": case "pl": return "Polnisch";
                case "fra": case "fre": case "fr": return "Französisch";
                case "ita": case "it": return "Italienisch";
                case "ces": case "cze": case "cs": return "Tschechisch";
                // Unlisted codes come back trimmed in their original casing, and "unbekannt" in
                // any casing comes back as the constant.
                default: return s == SpracheUnbekannt ? SpracheUnbekannt : kuerzel.Trim();
            }
        }

        /// <summary>Bildet ein zweistelliges Sprach-Kürzel.</summary>
        /// <param name="kuerzel">Dreistelliges oder anderes Sprach-Kürzel.</param>
        public static string SpracheKurz(string kuerzel)
        {
            string s = (kuerzel ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0) return string.Empty;
            // Several codes map to one result, such as "deu" and "ger" both to "de"; the input is
            // already lowercased, so "DEU" matches too.
            switch (s)
            {
                case "deu": case "ger": return "de";
                case "eng": return "en";
                case "spa": return "es";
                case "nld": case "dut": return "nl";
                case "ell": case "gre": return "gr";
                case "pol": return "pl";
                case "fra": case "fre": return "fr";
                case "ita": return "it";
                case "cze": case "ces": case "cs": return "cz";
                case "ron": case "rum": return "ro";
                case "hrv": return "hr";
                case SpracheUnbekannt: return "?";
                default: return s; // bereits zweistellig oder ungewöhnlich
            }
        }

        /// <summary>
        /// Teilt den Text in Absätze und ermittelt die Sprache je Absatz; zwei Sprachen hintereinander
        /// sind dadurch voneinander trennbar.
        /// </summary>
        public static IList<Sprachanteil> NachSprache(string text)
        {
            var anteile = new List<Sprachanteil>();
            if (string.IsNullOrWhiteSpace(text)) return anteile;
            // Unifies line endings, so blank-line detection works the same for CRLF, CR and LF
            // text.
            string normal = text.Replace("\r\n", "\n").Replace('\r', '\n');
            string trenner = "\n\n";
            // A paragraph boundary is a line break, optional spaces or tabs, then another line
            // break; empty pieces are dropped.
            string[] absaetze = Regex.Split(normal, @"\n[ \t]*\n").Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
            // With only one paragraph, lines become the units instead, and the separator used to
            // rejoin them becomes a single newline to match.
            if (absaetze.Length < 2)
            {
                absaetze = normal.Split('\n').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
                trenner = "\n";
            }
            string[] je = absaetze.Select(Sprache).ToArray();
            // Short paragraphs can each stay below the two-point threshold while the whole text
            // passes it, so the whole text is scored once more. Three paragraphs that each hold
            // only "und" are each unbekannt, but together give German three points.
            if (je.All(s => s == SpracheUnbekannt))
            {
                // Returns the original text, trimmed, not the line-normalized copy.
                anteile.Add(new Sprachanteil(Sprache(text), text.Trim()));
                return anteile;
            }
            // Ein Absatz in keiner Sprache schließt sich an den letzten erkannten an.
            string erkannt = je.First(s => s != SpracheUnbekannt);
            for (int i = 0; i < je.Length; i++)
            {
                if (je[i] == SpracheUnbekannt) je[i] = erkannt;
                else erkannt = je[i];
            }
            var aufbau = new StringBuilder();
            for (int i = 0; i < absaetze.Length; i++)
            {
                // The separator goes only between paragraphs of the same share, because aufbau is
                // cleared after each share.
                if (aufbau.Length > 0) aufbau.Append(trenner);
                aufbau.Append(absaetze[i]);
                // Closes a share at the last paragraph or where the next paragraph's language
                // differs. Example: [unbekannt, deu, unbekannt, eng] becomes [deu, deu, deu, eng]
                // and yields a German share of three paragraphs and an English share of one.
                if (i + 1 == absaetze.Length || je[i + 1] != je[i])
                {
                    anteile.Add(new Sprachanteil(je[i], aufbau.ToString()));
                    aufbau.Clear();
                }
            }
            return anteile;
        }

        /// <summary>Bereinigt extrahierten Text: Zeilen normalisieren, Steuerzeichen entfernen, längen begrenzen.</summary>
        public static string Bereinigen(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // NUL characters are removed first, then CRLF and a lone CR both become LF.
            string gereinigt = text.Replace("\0", string.Empty)
                                    .Replace("\r\n", "\n").Replace('\r', '\n');
            // Strips spaces and tabs at line ends.
            gereinigt = Regex.Replace(gereinigt, @"[ \t]+\n", "\n");
            // Collapses three or more newlines into one blank line, so "a \t\n\n\n\nb" becomes
            // "a\n\nb".
            gereinigt = Regex.Replace(gereinigt, @"\n{3,}", "\n\n");
            gereinigt = gereinigt.Trim();
            // The cut comes after trimming and may end in the middle of a word.
            return gereinigt.Length > HoechsteZeichen ? gereinigt.Substring(0, HoechsteZeichen) : gereinigt;
        }

        private static Dictionary<string, int[]> WoerterBauen()
        {
            // Ordinal matching is enough, because Sprache lowercases words before the lookup.
            var sprachenJeWort = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (int i = 0; i < Listen.Length; i++)
            {
                foreach (string wort in Listen[i])
                {
                    // Skips empty strings, which a double space in a list would produce.
                    if (wort.Length == 0) continue;
                    List<int> sprachen;
                    if (!sprachenJeWort.TryGetValue(wort, out sprachen)) sprachenJeWort[wort] = sprachen = new List<int>();
                    // A word repeated within one list counts that language only once, which keeps
                    // the split in Sprache even.
                    if (!sprachen.Contains(i)) sprachen.Add(i);
                }
            }
            // Turned into arrays for lookup; the list index i is the language index used by
            // punkte.
            return sprachenJeWort.ToDictionary(p => p.Key, p => p.Value.ToArray(), StringComparer.Ordinal);
        }

        internal static string NormaleEndung(string endung)
        {
            if (string.IsNullOrWhiteSpace(endung)) return string.Empty;
            string s = endung.Trim().ToLowerInvariant();
            // Examples: "TXT" gives ".txt" and " .Md " gives ".md".
            return s.StartsWith(".", StringComparison.Ordinal) ? s : "." + s;
        }

        private static IEnumerable<ITextextraktor> Leser()
        {
            List<ITextextraktor> zusatz;
            // Copies under the lock so enumeration runs outside it and a concurrent Registriere
            // cannot disturb it.
            lock (Sperre) zusatz = Angemeldet.ToList();
            // Registered readers come first, so they take precedence over the built-in ones.
            return zusatz.Concat(Eingebaut);
        }

        private static ITextextraktor FuerPfad(string pfad)
        {
            if (string.IsNullOrWhiteSpace(pfad)) return null;
            string endung = NormaleEndung(Path.GetExtension(pfad));
            // A name without an extension normalizes to "" and is rejected, as is a lone ".".
            if (endung.Length < 2) return null;
            foreach (ITextextraktor l in Leser())
                if (l.Endungen != null && l.Endungen.Any(e => NormaleEndung(e) == endung)) return l;
            return null;
        }

        /// <summary>Einfache Textdateien, auf einen sicheren Umfang begrenzt.</summary>
        private sealed class KlartextLeser : ITextextraktor
        {
            public IEnumerable<string> Endungen
            {
                // ".json" and ".xml" are treated as plain text, so their markup stays in the
                // result.
                get { return new[] { ".txt", ".text", ".log", ".md", ".ini", ".cfg", ".csv", ".tsv", ".json", ".xml" }; }
            }

            public string Lies(string pfad, System.Threading.CancellationToken abbruch)
            {
                // Reading and decoding the bytes is left to Textkodierung.LiesDatei.
                string text = Textkodierung.LiesDatei(pfad);
                string endung = Textauszug.NormaleEndung(Path.GetExtension(pfad));
                // Only tables are reshaped; every other extension returns the file text unchanged.
                if (endung != ".csv" && endung != ".tsv") return text;
                // Tabellen: Spalten durch einen Querstrich trennen, damit die Zuordnung der Felder je
                // Zeile erhalten bleibt.
                char trenn = endung == ".tsv" ? '\t' : Trennzeichen(text);
                StringBuilder ziel = new StringBuilder(text.Length);
                foreach (List<string> zeile in Csv.ZerlegeText(text, trenn, true))
                {
                    abbruch.ThrowIfCancellationRequested();
                    // Empty fields are left out before joining, so column positions are not kept
                    // when a row has gaps.
                    ziel.Append(string.Join(" | ", zeile.Where(f => f.Length > 0))).Append('\n');
                    // Checked after each row, so the output may overshoot by one row; Bereinigen
                    // in the outer Lies cuts it to the limit.
                    if (ziel.Length > HoechsteZeichen) break;
                }
                return ziel.ToString();
            }

            private static char Trennzeichen(string text)
            {
                int zeilenende = text.IndexOf('\n');
                // Only the first line is examined, or the whole text if it has no line break.
                string kopf = zeilenende > 0 ? text.Substring(0, zeilenende) : text;
                // The candidate that occurs most often in the header wins. OrderByDescending is
                // stable, so ties and a header with none of them fall to the earlier candidate,
                // ';'. Example: "a,b,c" has two commas and yields ','.
                return new[] { ';', ',', '\t', '|' }.OrderByDescending(k => kopf.Count(c => c == k)).First();
            }
        }

        /// <summary>
        /// Begrenzt, wie viel aus einem Zip-Eintrag gelesen wird. Die Kopfzeile eines Zip-Eintrags nennt
        /// zwar die ausgepackte Größe, doch ein beschädigter oder böswilliger Eintrag muss diese Angabe
        /// nicht enthalten. Deshalb zählt die Grenze beim Auspacken selbst den Strom mit.
        /// </summary>
        private sealed class BegrenzterStrom : Stream
        {
            private readonly Stream _innen;
            private readonly long _grenze;
            private readonly string _name;
            /// <summary>
            /// Counts the decompressed bytes handed out so far.
            /// </summary>
            private long _gelesen;

            public BegrenzterStrom(Stream innen, long grenze, string name)
            {
                _innen = innen; _grenze = grenze; _name = name;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // The limit is checked after the inner read, so the exception comes on the call
                // whose bytes push the total past _grenze, and those bytes never reach the caller.
                int n = _innen.Read(buffer, offset, count);
                _gelesen += n;
                // Reading exactly _grenze bytes is allowed; one more byte throws.
                if (_gelesen > _grenze)
                    throw new InvalidDataException("Der Teil „" + _name + "“ ist ausgepackt größer als " + (_grenze / 1048576L) +
                                                   " MB. Die Datei ist vermutlich beschädigt oder eine Zip-Bombe und wird nicht gelesen.");
                return n;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            /// <summary>
            /// Reports the bytes read so far; setting it is not supported, in line with CanSeek
            /// returning false.
            /// </summary>
            public override long Position { get { return _gelesen; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            /// <summary>
            /// Owns the inner entry stream and disposes it along with itself.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) _innen.Dispose(); base.Dispose(disposing); }
        }

        /// <summary>
        /// Liest Office-Dokumente.
        /// docx, docm, dotx, xlsx, xlsm, pptx sind Zip-Archive mit XML; aus ihnen wird per Strom gelesen,
        /// ohne das gesamte XML (bis zu 100 MB je Teil) im Speicher zu halten oder in DOM zu bauen.
        /// xls ist das ältere, binäre Format; das Lesen besorgt <see cref="Tabellenleser"/>.
        /// </summary>
        private sealed class OfficeLeser : ITextextraktor
        {
            /// <summary>
            /// Compared as strings with NamespaceURI while streaming, so elements with the same
            /// local name in other namespaces are ignored.
            /// </summary>
            private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            private const string S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
            // Namensräume für die kleinen Teile, die per DOM gelesen werden.
            private static readonly System.Xml.Linq.XNamespace SNs = S;
            /// <summary>
            /// R qualifies the r:id attribute of workbook sheet elements, and Pr the Relationship
            /// elements of the .rels part.
            /// </summary>
            private static readonly System.Xml.Linq.XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            private static readonly System.Xml.Linq.XNamespace Pr = "http://schemas.openxmlformats.org/package/2006/relationships";

            public IEnumerable<string> Endungen
            {
                // ".xls" is listed although it is not a Zip archive; Lies diverts it before any
                // archive is opened.
                get { return new[] { ".docx", ".docm", ".dotx", ".xlsx", ".xlsm", ".xls", ".pptx" }; }
            }

            public string Lies(string pfad, System.Threading.CancellationToken abbruch)
            {
                string endung = Textauszug.NormaleEndung(Path.GetExtension(pfad));
                // Rows from Tabellenleser are joined with tabs after empty cells are dropped, and
                // rows are joined with newlines.
                if (endung == ".xls")
                    return string.Join("\n", Tabellenleser.Lies(pfad).Select(z => string.Join("\t", z.Where(f => f.Length > 0))));
                // Geteilt öffnen, damit sich eine Datei auch lesen lässt, während ein anderes Programm sie
                // geöffnet hat.
                using (FileStream strom = new FileStream(pfad, FileMode.Open, FileAccess.Read,
                                                         FileShare.Read | FileShare.Write | FileShare.Delete))
                using (ZipArchive zip = new ZipArchive(strom, ZipArchiveMode.Read))
                {
                    // ".docx", ".docm" and ".dotx" go to Word, ".xlsx" and ".xlsm" to Excel, and
                    // anything else that reaches this point, from the list above only ".pptx", to
                    // PowerPoint.
                    if (endung.StartsWith(".doc", StringComparison.Ordinal) || endung == ".dotx") return Word(zip, abbruch);
                    if (endung.StartsWith(".xls", StringComparison.Ordinal)) return Excel(zip, abbruch);
                    return PowerPoint(zip, abbruch);
                }
            }

            /// <summary>Einen Zip-Eintrag als Xml-Strom; <c>null</c>, wenn es den Eintrag nicht gibt.</summary>
            private static XmlReader Teil(ZipArchive zip, string name, long grenze)
            {
                ZipArchiveEntry eintrag = zip.GetEntry(name);
                // A missing entry is not an error; callers skip it or fall back when they get
                // null.
                if (eintrag == null) return null;
                // The first check uses the unpacked size declared in the entry; the counting
                // stream below enforces the same limit again while reading, whatever that header
                // says.
                if (eintrag.Length > grenze)
                    throw new InvalidDataException("Der Teil „" + name + "“ wäre ausgepackt " + (eintrag.Length / 1048576L) +
                                                   " MB groß (erlaubt " + (grenze / 1048576L) +
                                                   " MB). Die Datei ist vermutlich beschädigt oder eine Zip-Bombe und wird nicht gelesen.");
                // With DTDs prohibited, a part that contains one makes the reader throw an
                // XmlException instead of being parsed.
                XmlReaderSettings einstellung = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,   // Office-Xml trägt keine DTD; XXE ist damit ausgeschlossen
                    XmlResolver = null,
                    IgnoreWhitespace = false,                 // Leerräume gehören zum Text
                    CloseInput = true
                };
                // Because CloseInput is set, disposing the returned reader also disposes the
                // counting stream and with it the entry stream, so callers only dispose the
                // reader.
                return XmlReader.Create(new BegrenzterStrom(eintrag.Open(), grenze, name), einstellung);
            }

            /// <summary>Kleine Xml-Teile (Beziehungen, Arbeitsmappe) mit dem DOM lesen; nicht für reine Textteile.</summary>
            private static XDocument Klein(ZipArchive zip, string name)
            {
                // Loads the whole part into memory, which is why it uses the smaller
                // administrative limit; the reader is disposed once loading is done.
                using (XmlReader r = Teil(zip, name, HoechsteVerwaltungBytes))
                    return r == null ? null : XDocument.Load(r);
            }

            /// <summary>Den Text eines Elements stückweise mit <see cref="XmlReader.ReadValueChunk"/> lesen.</summary>
            private static void ElementText(XmlReader r, StringBuilder ziel)
            {
                // An empty element such as <w:t/> holds no text; reading past it still moves the
                // caller's loop forward.
                if (r.IsEmptyElement) { r.Read(); return; }
                char[] puffer = new char[8192];
                // Moves from the start tag onto its first content node.
                r.Read();
                // Collects consecutive text-like nodes; the loop stops at the end tag or at a
                // child element and leaves the reader on that node.
                while (r.NodeType == XmlNodeType.Text || r.NodeType == XmlNodeType.Whitespace
                       || r.NodeType == XmlNodeType.SignificantWhitespace || r.NodeType == XmlNodeType.CDATA)
                {
                    if (r.CanReadValueChunk)
                    {
                        int n;
                        while ((n = r.ReadValueChunk(puffer, 0, puffer.Length)) > 0)
                            if (ziel.Length < HoechsteZeichen) ziel.Append(puffer, 0, Math.Min(n, HoechsteZeichen - ziel.Length));
                    }
                    else if (ziel.Length < HoechsteZeichen)
                    {
                        string v = r.Value;
                        ziel.Append(v, 0, Math.Min(v.Length, HoechsteZeichen - ziel.Length));
                    }
                    r.Read();
                }
                // Steps past the end tag, so callers must not call Read again afterwards; this is
                // why the element loops use continue.
                if (r.NodeType == XmlNodeType.EndElement) r.Read();
            }

            private static string TexteDarin(XmlReader r, string ns)
            {
                StringBuilder ziel = new StringBuilder();
                // The subtree reader keeps the scan inside the current element. Disposing it
                // leaves the outer reader on that element's end tag, or on the element itself if
                // it was empty, and the caller's next Read moves beyond it.
                using (XmlReader sub = r.ReadSubtree())
                {
                    sub.MoveToContent();
                    while (!sub.EOF)
                    {
                        // All t elements in the subtree are joined without a separator, so the
                        // formatted runs of one entry become one string.
                        if (sub.NodeType == XmlNodeType.Element && sub.LocalName == "t" && sub.NamespaceURI == ns)
                            ElementText(sub, ziel);
                        else sub.Read();
                    }
                }
                return ziel.ToString();
            }

            private static string Word(ZipArchive zip, System.Threading.CancellationToken abbruch)
            {
                StringBuilder ziel = new StringBuilder();
                // Fixed order: body first, then headers and footers, then footnotes and endnotes;
                // a missing part is skipped because Teil returns null.
                List<string> teile = new List<string> { "word/document.xml" };
                // Headers and footers are found by entry name and sorted case-insensitively as
                // text, so "header10.xml" comes before "header2.xml".
                teile.AddRange(zip.Entries.Select(e => e.FullName)
                                  .Where(n => Regex.IsMatch(n, @"^word/(header|footer)\d*\.xml$", RegexOptions.IgnoreCase))
                                  .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
                teile.Add("word/footnotes.xml");
                teile.Add("word/endnotes.xml");

                foreach (string teil in teile)
                {
                    abbruch.ThrowIfCancellationRequested();
                    using (XmlReader r = Teil(zip, teil, HoechsteTeilBytes))
                    {
                        if (r == null) continue;
                        int absaetze = 0;
                        r.MoveToContent();
                        while (!r.EOF)
                        {
                            if (r.NodeType == XmlNodeType.Element && r.NamespaceURI == W)
                            {
                                // ElementText has already moved the reader past the element, so
                                // continue skips the Read at the bottom of the loop.
                                if (r.LocalName == "t") { ElementText(r, ziel); continue; }
                                // Tab and break elements carry no text of their own but become a
                                // tab or a newline in the output.
                                if (r.LocalName == "tab") ziel.Append('\t');
                                else if (r.LocalName == "br" || r.LocalName == "cr") ziel.Append('\n');
                            }
                            else if (r.NodeType == XmlNodeType.EndElement && r.NamespaceURI == W && r.LocalName == "p")
                            {
                                ziel.Append('\n');
                                // The limit is checked only at paragraph ends, so the result may
                                // exceed it by up to one paragraph before Bereinigen cuts it.
                                if (ziel.Length > HoechsteZeichen) return ziel.ToString();
                                // Cancellation is polled every 500 paragraphs, besides once per
                                // part.
                                if (++absaetze % 500 == 0) abbruch.ThrowIfCancellationRequested();
                            }
                            r.Read();
                        }
                    }
                }
                return ziel.ToString();
            }

            private static string Excel(ZipArchive zip, System.Threading.CancellationToken abbruch)
            {
                // Gemeinsame Zeichenfolgen sind die Grundlage fast aller Texte; nur diese einzelnen Werte
                // werden aus dem Strom geholt, um sie für die Zellen nachzuschlagen.
                List<string> gemeinsam = new List<string>();
                // Running total of all shared string lengths read so far.
                long gesamt = 0;
                using (XmlReader r = Teil(zip, "xl/sharedStrings.xml", HoechsteTeilBytes))
                    if (r != null)
                    {
                        r.MoveToContent();
                        while (!r.EOF)
                        {
                            if (r.NodeType == XmlNodeType.Element && r.LocalName == "si" && r.NamespaceURI == S)
                            {
                                string wert = TexteDarin(r, S);
                                gesamt += wert.Length;
                                // Past the limit, entries are still added, as empty strings, so
                                // the positions that cell references point to stay aligned.
                                gemeinsam.Add(gesamt > HoechsteZeichen ? string.Empty : wert);
                                if (gemeinsam.Count % 1000 == 0) abbruch.ThrowIfCancellationRequested();
                            }
                            // After TexteDarin the reader sits on the si end tag, and this Read
                            // steps past it; for any other node it simply advances.
                            r.Read();
                        }
                    }

                // Blätter in der in der Arbeitsmappe angegebenen Reihenfolge.
                List<KeyValuePair<string, string>> blaetter = new List<KeyValuePair<string, string>>();
                XDocument mappe = Klein(zip, "xl/workbook.xml");
                XDocument beziehungen = Klein(zip, "xl/_rels/workbook.xml.rels");
                if (mappe != null && beziehungen != null)
                {
                    var bezuege = new Dictionary<string, string>();
                    foreach (XElement beziehung in beziehungen.Root.Elements(Pr + "Relationship"))
                        bezuege[(string)beziehung.Attribute("Id") ?? ""] = (string)beziehung.Attribute("Target") ?? "";
                    foreach (XElement blatt in mappe.Descendants(SNs + "sheet"))
                    {
                        // The sheet's r:id links it to its relationship entry.
                        string bezugsnummer = (string)blatt.Attribute(R + "id") ?? "";
                        string ziel;
                        if (!bezuege.TryGetValue(bezugsnummer, out ziel) || ziel.Length == 0) continue;
                        // A target starting with "/" is taken as a path from the archive root
                        // without the slash; any other target is relative to "xl/", so
                        // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
                        ziel = ziel.StartsWith("/", StringComparison.Ordinal) ? ziel.TrimStart('/') : "xl/" + ziel;
                        blaetter.Add(new KeyValuePair<string, string>((string)blatt.Attribute("name") ?? "", ziel));
                    }
                }
                // Without a usable workbook or relationships part, sheets are found by entry name
                // in archive order and labeled with the file name, such as "sheet1".
                if (blaetter.Count == 0)
                    blaetter.AddRange(zip.Entries.Where(e => Regex.IsMatch(e.FullName, @"^xl/worksheets/sheet\d+\.xml$", RegexOptions.IgnoreCase))
                                         .Select(e => new KeyValuePair<string, string>(Path.GetFileNameWithoutExtension(e.FullName), e.FullName)));

                StringBuilder ausgabe = new StringBuilder();
                foreach (KeyValuePair<string, string> blatt in blaetter)
                {
                    abbruch.ThrowIfCancellationRequested();
                    using (XmlReader tabelle = Teil(zip, blatt.Value, HoechsteTeilBytes))
                    {
                        if (tabelle == null) continue;
                        // A bracketed sheet-name line is written only when there are several
                        // sheets.
                        if (blaetter.Count > 1) ausgabe.Append('[').Append(blatt.Key).Append("]\n");
                        List<string> zeile = new List<string>();
                        int zeilen = 0;
                        tabelle.MoveToContent();
                        while (!tabelle.EOF)
                        {
                            if (tabelle.NodeType == XmlNodeType.Element && tabelle.NamespaceURI == S && tabelle.LocalName == "c")
                            {
                                // The cell type attribute; when it is missing the cell holds a
                                // plain value.
                                string art = tabelle.GetAttribute("t") ?? "";
                                string wert;
                                // Inline strings keep their text in t elements inside the cell
                                // instead of in a v element.
                                if (art == "inlineStr")
                                {
                                    wert = TexteDarin(tabelle, S);
                                }
                                else
                                {
                                    wert = string.Empty;
                                    // The subtree keeps the search for v inside this one cell.
                                    using (XmlReader sub = tabelle.ReadSubtree())
                                    {
                                        sub.MoveToContent();
                                        while (!sub.EOF)
                                        {
                                            if (sub.NodeType == XmlNodeType.Element && sub.LocalName == "v" && sub.NamespaceURI == S) { StringBuilder s = new StringBuilder(); ElementText(sub, s); wert = s.ToString(); }
                                            else sub.Read();
                                        }
                                    }
                                    int nr;
                                    // Type "s" means v holds an index into gemeinsam, and an index
                                    // out of range gives an empty value; type "b" turns "1" into
                                    // WAHR and anything else into FALSCH. Numbers, dates and
                                    // formula results stay as the raw v text.
                                    if (art == "s" && int.TryParse(wert, NumberStyles.Integer, CultureInfo.InvariantCulture, out nr))
                                        wert = nr >= 0 && nr < gemeinsam.Count ? gemeinsam[nr] : "";
                                    else if (art == "b") wert = wert == "1" ? "WAHR" : "FALSCH";
                                }
                                // Empty cells are skipped, so columns do not stay aligned across
                                // rows.
                                if (wert.Length > 0) zeile.Add(wert);
                            }
                            else if (tabelle.NodeType == XmlNodeType.EndElement && tabelle.NamespaceURI == S && tabelle.LocalName == "row")
                            {
                                // At each row end the collected cells are written tab-separated; a
                                // row with no values writes nothing.
                                if (zeile.Count > 0) ausgabe.Append(string.Join("\t", zeile)).Append('\n');
                                zeile.Clear();
                                // The limit is checked per row, so the result may exceed it by one
                                // row before Bereinigen cuts it.
                                if (ausgabe.Length > HoechsteZeichen) return ausgabe.ToString();
                                if (++zeilen % 500 == 0) abbruch.ThrowIfCancellationRequested();
                            }
                            tabelle.Read();
                        }
                        // Writes any cells that no row end tag closed.
                        if (zeile.Count > 0) ausgabe.Append(string.Join("\t", zeile)).Append('\n');
                    }
                    // A blank line follows every sheet.
                    ausgabe.Append('\n');
                }
                return ausgabe.ToString();
            }

            private static string PowerPoint(ZipArchive zip, System.Threading.CancellationToken abbruch)
            {
                // Slides are ordered by the number parsed from the entry name, so slide10 follows
                // slide2; m.Value is the whole entry name because the pattern is anchored.
                var folien = zip.Entries.Select(e => e.FullName)
                                .Select(n => Regex.Match(n, @"^ppt/slides/slide(\d+)\.xml$", RegexOptions.IgnoreCase))
                                .Where(m => m.Success)
                                .OrderBy(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
                                .Select(m => m.Value);
                StringBuilder ziel = new StringBuilder();
                foreach (string folie in folien)
                {
                    abbruch.ThrowIfCancellationRequested();
                    using (XmlReader r = Teil(zip, folie, HoechsteTeilBytes))
                    {
                        if (r == null) continue;
                        // Collects the text of the current a:p paragraph until its end tag.
                        StringBuilder werte = new StringBuilder();
                        r.MoveToContent();
                        while (!r.EOF)
                        {
                            if (r.NodeType == XmlNodeType.Element && r.NamespaceURI == A && r.LocalName == "t")
                            {
                                ElementText(r, werte);
                                continue;
                            }
                            // At each paragraph end, non-empty text is written as one line; empty
                            // paragraphs write nothing.
                            if (r.NodeType == XmlNodeType.EndElement && r.NamespaceURI == A && r.LocalName == "p")
                            {
                                if (werte.Length > 0) ziel.Append(werte).Append('\n');
                                werte.Clear();
                                // The limit is checked per paragraph, so the result may exceed it
                                // by one paragraph before Bereinigen cuts it.
                                if (ziel.Length > HoechsteZeichen) return ziel.ToString();
                            }
                            r.Read();
                        }
                    }
                    // A blank line follows every slide.
                    ziel.Append('\n');
                }
                return ziel.ToString();
            }
        }
    }
}
