using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace PribeNex
{
    /// <summary>
    /// Erzeugt QR-Codes aus Text als Bitmap, ausschließlich mit dem .NET-Framework und ohne externe Bibliothek.
    /// Der QR-Code ist hier selbst berechnet, nach ISO/IEC 18004 (Modell 2):
    ///
    ///   Text → Bytes (UTF-8) → Datenstrom mit Längenkopf und Füllung → Reed-Solomon-Prüfzeichen je Block
    ///   → Matrix mit Funktionsmustern (Suchmuster, Ausrichtung, Format) → Datenbits in Zickzack-Zügen
    ///   → Maske gewählt nach der offiziellen Strafbewertung (vermeidet etwa lange Reihen oder große
    ///   gleichfarbige Flächen).
    ///
    /// Grenze dieser Implementierung: Modus „Byte“ (jedes Zeichen wird mit UTF-8 kodiert, also auch
    /// Umlaute/Emojis korrekt), Fehlerkorrektur „M“ (~15 %), Fassungen 1–10.
    /// Das genügt für kurze Texte (Link, Schlüsselnummer, TAN, Notiz); für längere Inhalte wirft
    /// <see cref="Matrix(string)"/> eine <see cref="ArgumentException"/>.
    /// </summary>
    public static class QrCode
    {
        /// <summary>Fehlerkorrektur „M“ (~15 % wiederherstellbar) – gängiger Standard für Links und Texte.</summary>
        private static readonly int[] KorrekturJeBlock = { 0, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26 };
        /// <summary>
        /// Number of Reed-Solomon blocks per version at level M; the total check codewords of a
        /// version are KorrekturJeBlock times Bloecke.
        /// </summary>
        private static readonly int[] Bloecke = { 0, 1, 1, 1, 2, 2, 4, 4, 4, 5, 5 };
        /// <summary>Mittelpunkte der Ausrichtungsmuster je Fassung (Tabelle des Normanhangs).</summary>
        private static readonly int[][] Ausrichtung =
        {
            null, new int[0], new[] { 6, 18 }, new[] { 6, 22 }, new[] { 6, 26 }, new[] { 6, 30 },
            new[] { 6, 34 }, new[] { 6, 22, 38 }, new[] { 6, 24, 42 }, new[] { 6, 26, 46 }, new[] { 6, 28, 50 },
        };

        /// <summary>Größte unterstützte Fassung (Breite = 17 + 4 × Fassung Module).</summary>
        public const int HoechsteFassung = 10;

        /// <summary>Wie viele Byte bei der Fehlerkorrektur „M“ in einen Code der Fassung 1–10 passen.</summary>
        public static int Fassungsvermoegen(int fassung)
        {
            if (fassung < 1 || fassung > HoechsteFassung) throw new ArgumentOutOfRangeException(nameof(fassung));
            // Usable bytes are the data codewords minus the 4-bit mode indicator and the length
            // header (8 bits for versions 1–9, 16 for version 10), rounded down. For version 1:
            // (16 × 8 − 4 − 8) / 8 = 14 bytes.
            return (Datenwoerter(fassung) * 8 - 4 - (fassung < 10 ? 8 : 16)) / 8;
        }

        /// <summary>
        /// Rechnet den Text in die Modulmatrix um (wahr = dunkel). Die kleinste passende Fassung wird gewählt.
        /// </summary>
        public static bool[,] Matrix(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // Picks the smallest version whose capacity holds all UTF-8 bytes. Umlauts take two
            // bytes, so the limit is in bytes, not characters.
            int fassung = 1;
            while (fassung <= HoechsteFassung && Fassungsvermoegen(fassung) < bytes.Length) fassung++;
            if (fassung > HoechsteFassung)
                throw new ArgumentException("Der Text ist mit " + bytes.Length + " Byte zu lang für einen QR-Code dieser Klasse (höchstens " +
                    Fassungsvermoegen(HoechsteFassung) + " Byte).", nameof(text));

            // The data stream must be built for the chosen version, because the length header
            // width and the amount of padding depend on it.
            byte[] datenstrom = Verschraenken(Datenstrom(bytes, fassung), fassung);
            // Version 1 gives 21 modules per side and version 10 gives 57.
            int groesse = fassung * 4 + 17;
            bool[,] modul = new bool[groesse, groesse];
            // Marks function modules. Data placement and masking skip every cell set here.
            bool[,] fest = new bool[groesse, groesse];
            // This must run before Einsetzen so the zigzag placement skips the reserved cells. It
            // also reserves the format cells.
            Muster(modul, fest, fassung);
            Einsetzen(modul, fest, datenstrom);

            int beste = 0, strafe = int.MaxValue;
            for (int maske = 0; maske < 8; maske++)
            {
                Maskieren(modul, fest, maske);
                // The format bits depend on the mask and are part of the symbol, so they are
                // written before scoring.
                Format(modul, fest, maske);
                int s = Strafe(modul);
                // With equal penalties, the lower mask number is kept because the comparison is
                // strict.
                if (s < strafe) { strafe = s; beste = maske; }
                // Function cells are never masked, so applying the same mask twice restores the
                // data exactly.
                Maskieren(modul, fest, maske); // Maske ist umkehrbar (XOR)
            }
            Maskieren(modul, fest, beste);
            Format(modul, fest, beste);
            return modul;
        }

        /// <summary>Erzeugt den QR-Code als Bitmap: dunkle Module schwarz, Hintergrund weiß, mit Ruhezonenrand.</summary>
        /// <param name="modul">Kantenlänge eines Moduls in Pixeln.</param>
        /// <param name="rand">Breite des weißen Rands in Modulen (QR-Norm: 4).</param>
        public static Bitmap Bild(string text, int modul = 6, int rand = 4)
        {
            if (modul < 1) throw new ArgumentOutOfRangeException(nameof(modul));
            if (rand < 0) throw new ArgumentOutOfRangeException(nameof(rand));
            bool[,] code = Matrix(text);
            int inhalt = code.GetLength(0);
            // Version 1 with the default values: (21 + 2 × 4) × 6 = 174 pixels per side.
            int gesamt = (inhalt + 2 * rand) * modul;
            Bitmap bild = new Bitmap(gesamt, gesamt);
            using (Graphics g = Graphics.FromImage(bild))
            {
                g.Clear(Color.White);
                for (int zeile = 0; zeile < inhalt; zeile++)
                    for (int spalte = 0; spalte < inhalt; spalte++)
                        if (code[zeile, spalte])
                            g.FillRectangle(Brushes.Black, (spalte + rand) * modul, (zeile + rand) * modul, modul, modul);
            }
            // The caller owns the Bitmap and has to dispose it.
            return bild;
        }

        // --------------------------------------------------------------------------------
        // Kodierung der Daten (Kapitel 7)
        // --------------------------------------------------------------------------------

        /// <summary>Wie viele Codewörter (Daten und Prüfzeichen) die Fassung insgesamt aufnimmt (Datenmodule durch 8, abgerundet).</summary>
        private static int Rohwoerter(int fassung)
        {
            // Counts the modules left for data and check codewords. Version 1: 208 bits gives 26
            // codewords. Version 7: 1744 − 140 − 36 = 1568 bits gives 196 codewords.
            int bits = (16 * fassung + 128) * fassung + 64;
            if (fassung >= 2)
            {
                // Alignment centres per axis: 2 for versions 2–6 and 3 for versions 7–10, which
                // matches the Ausrichtung table.
                int ausrichtungen = fassung / 7 + 2;
                bits -= (25 * ausrichtungen - 10) * ausrichtungen - 55;
                if (fassung >= 7) bits -= 36; // zwei Versionsblöcke à 18 Bit
            }
            // Leftover bits are dropped. Version 2 has 359 bits, so 44 codewords and 7 cells that
            // get no data bit.
            return bits / 8;
        }

        /// <summary>
        /// Version 5: 134 − 24 × 2 = 86 data codewords.
        /// </summary>
        private static int Datenwoerter(int fassung) => Rohwoerter(fassung) - KorrekturJeBlock[fassung] * Bloecke[fassung];

        /// <summary>Baut den Datenstrom: Modus „Byte“, Länge, Daten, Endemuster, Ausrichtung auf das Byte, Füllung.</summary>
        private static byte[] Datenstrom(byte[] bytes, int fassung)
        {
            List<bool> bits = new List<bool>();
            Anhaengen(bits, 0b0100, 4);                                // Modus „Byte“
            // This width must match the one assumed in Fassungsvermoegen, or the capacity check is
            // wrong.
            Anhaengen(bits, bytes.Length, fassung < 10 ? 8 : 16);      // Längenkopf (Fassung 1–9: 8 Bit)
            foreach (byte b in bytes) Anhaengen(bits, b, 8);
            int datenbitsGesamt = Datenwoerter(fassung) * 8;
            // The terminator is at most 4 zero bits and shrinks when the stream is almost full.
            // The capacity check keeps the count from going negative.
            Anhaengen(bits, 0, Math.Min(4, datenbitsGesamt - bits.Count)); // Endemuster
            // The outer modulo turns an already aligned stream into 0 bits instead of 8.
            Anhaengen(bits, 0, (8 - bits.Count % 8) % 8);              // Rest bis zur Byte-Grenze
            // XOR with 0xFD switches 0xEC to 0x11 and back, so the pad bytes alternate.
            for (byte abwechselnd = 0xEC; bits.Count < datenbitsGesamt; abwechselnd ^= 0xFD)
                Anhaengen(bits, abwechselnd, 8);                       // Füllbytes 11101100 / 00010001 …
            byte[] woerter = new byte[bits.Count / 8];
            for (int i = 0; i < bits.Count; i++)
                if (bits[i]) woerter[i >> 3] |= (byte)(1 << (7 - (i & 7)));
            return woerter;
        }

        private static void Anhaengen(List<bool> bits, int wert, int laenge)
        {
            // Appends the lowest laenge bits of wert, most significant first.
            for (int i = laenge - 1; i >= 0; i--) bits.Add(((wert >> i) & 1) != 0);
        }

        /// <summary>Teilt die Datenwörter auf die Blöcke, verschränkt sie und fügt die Reed-Solomon-Prüfzeichen ein.</summary>
        private static byte[] Verschraenken(byte[] daten, int fassung)
        {
            int blockzahl = Bloecke[fassung], korrektur = KorrekturJeBlock[fassung];
            int gesamt = Rohwoerter(fassung);
            // When the codewords don't divide evenly, the first blocks are one data word shorter.
            // Version 9: 292 codewords in 5 blocks gives 3 blocks of 58 and 2 of 59. When they
            // divide evenly, all blocks count as short.
            int kurz = blockzahl - gesamt % blockzahl; // so viele Blöcke haben ein Datenwort weniger
            int langLaenge = gesamt / blockzahl;

            byte[][] blocke = new byte[blockzahl][];
            byte[] teiler = Teiler(korrektur);
            for (int i = 0, position = 0; i < blockzahl; i++)
            {
                int datenLaenge = langLaenge - korrektur + (i >= kurz ? 1 : 0);
                // Check bytes sit at the end of every block so that they line up at the same index
                // across blocks. Short blocks leave index langLaenge − korrektur empty.
                byte[] block = new byte[langLaenge + 1]; // in kurzen Blöcken bleibt das Feld hinter den Daten frei
                Array.Copy(daten, position, block, 0, datenLaenge);
                position += datenLaenge;
                byte[] datenTeil = new byte[datenLaenge];
                Array.Copy(block, datenTeil, datenLaenge);
                // The check bytes are computed over the data part only, never over the empty slot.
                Array.Copy(Rest(datenTeil, teiler), 0, block, block.Length - korrektur, korrektur);
                blocke[i] = block;
            }

            byte[] woerter = new byte[gesamt];
            // Interleaving reads position by position across all blocks and skips the empty slot
            // of the short blocks.
            for (int position = 0, k = 0; position < blocke[0].Length; position++)
                for (int i = 0; i < blocke.Length; i++)
                    if (!(position == langLaenge - korrektur && i < kurz))
                        woerter[k++] = blocke[i][position];
            return woerter;
        }

        /// <summary>Erzeugerpolynom des Reed-Solomon-Codes (Produkt der Linearfaktoren zu α⁰ … αⁿ⁻¹), als Liste der Faktoren.</summary>
        private static byte[] Teiler(int grad)
        {
            // Holds the coefficients without the leading 1, highest degree first. The loop
            // multiplies in one linear factor per round.
            byte[] teiler = new byte[grad];
            teiler[grad - 1] = 1;
            int root = 1;
            for (int i = 0; i < grad; i++)
            {
                for (int j = 0; j < grad; j++)
                {
                    teiler[j] = Mal(teiler[j], root);
                    if (j + 1 < grad) teiler[j] ^= teiler[j + 1];
                }
                root = Mal(root, 0x02);
            }
            return teiler;
        }

        /// <summary>Prüfzeichen eines Blocks (Rest der Division im Restklassenring).</summary>
        private static byte[] Rest(byte[] daten, byte[] teiler)
        {
            byte[] ergebnis = new byte[teiler.Length];
            foreach (byte b in daten)
            {
                // Polynomial long division: the leading coefficient leaves, the register shifts,
                // and the generator scaled by that factor is subtracted.
                int faktor = b ^ ergebnis[0];
                Array.Copy(ergebnis, 1, ergebnis, 0, ergebnis.Length - 1);
                ergebnis[ergebnis.Length - 1] = 0;
                for (int i = 0; i < ergebnis.Length; i++) ergebnis[i] ^= Mal(teiler[i], faktor);
            }
            return ergebnis;
        }

        /// <summary>Multiplikation im Galois-Körper GF(2⁸) mit dem QR-Codeerzeugungspolynom 0x11D.</summary>
        private static byte Mal(int x, int y)
        {
            int ergebnis = 0;
            for (int i = 7; i >= 0; i--)
            {
                // Shift-and-add multiplication. When bit 7 overflows, reducing by 0x11D clears bit
                // 8 again. x must lie in 0–255.
                ergebnis = (ergebnis << 1) ^ ((ergebnis >> 7) * 0b1_0001_1101);
                ergebnis ^= ((y >> i) & 1) * x;
            }
            return (byte)ergebnis;
        }

        // --------------------------------------------------------------------------------
        // Matrix (Kapitel 6 und 8)
        // --------------------------------------------------------------------------------

        private static void Setze(bool[,] modul, bool[,] fest, int spalte, int zeile, bool dunkel)
        {
            // The argument order is (column, row), but the arrays are indexed [row, column].
            modul[zeile, spalte] = dunkel;
            fest[zeile, spalte] = true;
        }

        /// <summary>Zeichnet Suchmuster, Ausrichtungsmuster, Zeitmuster und reserviert die Format-/Versionsfelder.</summary>
        private static void Muster(bool[,] modul, bool[,] fest, int fassung)
        {
            int groesse = modul.GetLength(0);
            // The timing lines are drawn at full length first; the finder patterns then overwrite
            // their ends.
            for (int i = 0; i < groesse; i++) // Zeit- und Rhythmusmuster (Zeitlinien)
            {
                Setze(modul, fest, 6, i, i % 2 == 0);
                Setze(modul, fest, i, 6, i % 2 == 0);
            }
            // The centre at 3 covers the 7 × 7 finder at 0–6, plus a light separator ring that is
            // clipped at the edge.
            Suchmuster(modul, fest, 3, 3);
            Suchmuster(modul, fest, groesse - 4, 3);
            Suchmuster(modul, fest, 3, groesse - 4);
            int[] ausrichtung = Ausrichtung[fassung];
            for (int a = 0; a < ausrichtung.Length; a++)
                for (int b = 0; b < ausrichtung.Length; b++)
                {
                    // These three corners would overlap finder patterns. Version 1 has no
                    // alignment patterns at all.
                    if (a == 0 && b == 0) continue;                       // von den Suchmustern belegt
                    if (a == 0 && b == ausrichtung.Length - 1) continue;
                    if (a == ausrichtung.Length - 1 && b == 0) continue;
                    // 5 × 5 pattern: dark centre, light ring at distance 1, dark outer ring.
                    for (int dy = -2; dy <= 2; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                            Setze(modul, fest, ausrichtung[a] + dx, ausrichtung[b] + dy,
                                Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
                }
            // Mask 0 is only a placeholder so the format cells count as reserved. The real format
            // is written per mask later.
            Format(modul, fest, 0);
            if (fassung >= 7) // Versionsfeld (BCH-Code über die Fassungsnummer)
            {
                int rest = fassung;
                // BCH remainder of the 6-bit version with generator 0x1F25, giving 12 check bits
                // and 18 bits in total.
                for (int i = 0; i < 12; i++) rest = (rest << 1) ^ ((rest >> 11) * 0b1_1111_0010_0101);
                int bits = fassung << 12 | rest;
                for (int i = 0; i < 18; i++)
                {
                    bool dunkel = ((bits >> i) & 1) != 0;
                    // Each bit goes into two mirrored 6 × 3 blocks: columns groesse−11 to
                    // groesse−9 at the top, and rows groesse−11 to groesse−9 on the left.
                    int kurz = groesse - 11 + i % 3, lang = i / 3;
                    Setze(modul, fest, kurz, lang, dunkel);
                    Setze(modul, fest, lang, kurz, dunkel);
                }
            }
        }

        /// <summary>Zeichnet ein 7 × 7-Suchmuster (äußerer und innerer Rand dunkel, dazwischen hell).</summary>
        private static void Suchmuster(bool[,] modul, bool[,] fest, int mitteX, int mitteY)
        {
            int groesse = modul.GetLength(0);
            for (int dy = -4; dy <= 4; dy++)
                for (int dx = -4; dx <= 4; dx++)
                {
                    int abstand = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    int x = mitteX + dx, y = mitteY + dy;
                    if (x >= 0 && x < groesse && y >= 0 && y < groesse)
                        Setze(modul, fest, x, y, abstand != 2 && abstand != 4);
                }
        }

        /// <summary>Schreibt die 15-Bit-Formatinformation um das obere linke Suchmuster und seitlich davon.</summary>
        private static void Format(bool[,] modul, bool[,] fest, int maske)
        {
            int groesse = modul.GetLength(0);
            int daten = 0b00 << 3 | maske; // Fehlerkorrektur „M“ + Maske
            int rest = daten;
            // BCH(15,5) with generator 0x537 adds 10 check bits to the 5 data bits.
            for (int i = 0; i < 10; i++) rest = (rest << 1) ^ ((rest >> 9) * 0b101_0011_0111);
            // XOR with the fixed format mask 0x5412 given by the standard.
            int bits = (daten << 10 | rest) ^ 0b101_0100_0001_0010;
            Func<int, bool> bit = n => ((bits >> n) & 1) != 0;
            // The first copy goes around the top-left finder and jumps over row and column 6 (the
            // timing lines).
            for (int i = 0; i <= 5; i++) Setze(modul, fest, 8, i, bit(i));
            Setze(modul, fest, 8, 7, bit(6));
            Setze(modul, fest, 8, 8, bit(7));
            Setze(modul, fest, 7, 8, bit(8));
            for (int i = 9; i < 15; i++) Setze(modul, fest, 14 - i, 8, bit(i));
            // The second copy is split: bits 0–7 go along row 8 on the right, bits 8–14 go down
            // column 8 at the bottom.
            for (int i = 0; i < 8; i++) Setze(modul, fest, groesse - 1 - i, 8, bit(i));
            for (int i = 8; i < 15; i++) Setze(modul, fest, 8, groesse - 15 + i, bit(i));
            Setze(modul, fest, 8, groesse - 8, true); // immer belegt
        }

        /// <summary>Trägt die Datenbits in den üblichen Zickzackzügen von rechts unten nach oben links ein.</summary>
        private static void Einsetzen(bool[,] modul, bool[,] fest, byte[] woerter)
        {
            int groesse = modul.GetLength(0);
            // Two-column strips, moving from the right edge to the left.
            for (int rechts = groesse - 1, bit = 0; rechts >= 1; rechts -= 2)
            {
                // Column 6 holds timing modules, so the remaining strips become 5/4, 3/2 and 1/0.
                if (rechts == 6) rechts = 5; // die senkrechte Zeitlinie wird übersprungen …
                for (int schritt = 0; schritt < groesse; schritt++)
                    for (int seite = 0; seite < 2; seite++)
                    {
                        int spalte = rechts - seite;
                        // The direction alternates per strip, and also after the shift. Version 1:
                        // strip 20 goes up, 18 down, … 8 up, 5 down, 3 up, 1 down.
                        bool aufwaerts = ((rechts + 1) & 2) == 0; // … die Richtung wechselt bei ihr
                        int zeile = aufwaerts ? groesse - 1 - schritt : schritt;
                        // Cells left after the stream ends keep their value and only receive the
                        // mask.
                        if (!fest[zeile, spalte] && bit < woerter.Length * 8)
                        {
                            modul[zeile, spalte] = ((woerter[bit >> 3] >> (7 - (bit & 7))) & 1) != 0;
                            bit++;
                        }
                    }
            }
        }

        /// <summary>Invertiert die nicht festgelegten Felder nach der gewählten Maske.</summary>
        private static void Maskieren(bool[,] modul, bool[,] fest, int maske)
        {
            int groesse = modul.GetLength(0);
            for (int zeile = 0; zeile < groesse; zeile++)
                for (int spalte = 0; spalte < groesse; spalte++)
                {
                    if (fest[zeile, spalte]) continue;
                    bool umkehren;
                    switch (maske)
                    {
                        // Mask formulas with zeile as i and spalte as j. The default case is mask
                        // 7.
                        case 0: umkehren = (spalte + zeile) % 2 == 0; break;
                        case 1: umkehren = zeile % 2 == 0; break;
                        case 2: umkehren = spalte % 3 == 0; break;
                        case 3: umkehren = (spalte + zeile) % 3 == 0; break;
                        case 4: umkehren = (spalte / 3 + zeile / 2) % 2 == 0; break;
                        case 5: umkehren = (spalte * zeile) % 2 + (spalte * zeile) % 3 == 0; break;
                        case 6: umkehren = ((spalte * zeile) % 2 + (spalte * zeile) % 3) % 2 == 0; break;
                        default: umkehren = ((spalte + zeile) % 2 + (spalte * zeile) % 3) % 2 == 0; break;
                    }
                    if (umkehren) modul[zeile, spalte] = !modul[zeile, spalte];
                }
        }

        /// <summary>Offizielle Strafbewertung je Maske; die Maske mit der kleinsten Strafe wird gewählt.</summary>
        private static int Strafe(bool[,] modul)
        {
            int groesse = modul.GetLength(0);
            int summe = 0, dunkel = 0;
            // For richtung 1 the loop reads the matrix transposed, so zeile acts as the column.
            for (int richtung = 0; richtung < 2; richtung++) // waagerecht, danach senkrecht
                for (int zeile = 0; zeile < groesse; zeile++)
                {
                    int lauf = 0;
                    bool letzter = false;
                    int fenster = 0;
                    for (int spalte = 0; spalte < groesse; spalte++)
                    {
                        bool wert = richtung == 0 ? modul[zeile, spalte] : modul[spalte, zeile];
                        if (spalte > 0 && wert == letzter)
                        {
                            lauf++;
                            // A run of 5 costs 3 points, and each further module in the run costs
                            // 1 more.
                            if (lauf == 5) summe += 3;
                            else if (lauf > 5) summe++;
                        }
                        else { letzter = wert; lauf = 1; }
                        // Keeps the last 11 modules as bits.
                        fenster = ((fenster << 1) | (wert ? 1 : 0)) & 0x7FF;
                        // Matches 1:1:3:1:1 dark-light runs with four light modules on either
                        // side. These are only checked once 11 modules have been read.
                        if (spalte >= 10 && (fenster == 0b1011101_0000 || fenster == 0b000_0101_1101))
                            summe += 40; // Suchmuster inmitten heller Module
                    }
                }
            for (int zeile = 0; zeile < groesse; zeile++)
                for (int spalte = 0; spalte < groesse; spalte++)
                {
                    if (modul[zeile, spalte]) dunkel++;
                    // Every 2 × 2 block of one colour costs 3 points, and overlapping blocks are
                    // counted separately.
                    if (zeile + 1 < groesse && spalte + 1 < groesse
                        && modul[zeile, spalte] == modul[zeile, spalte + 1]
                        && modul[zeile, spalte] == modul[zeile + 1, spalte]
                        && modul[zeile, spalte] == modul[zeile + 1, spalte + 1])
                        summe += 3;
                }
            int gesamt = groesse * groesse;
            // Counts full 5 % steps away from half dark, 10 points each. Version 1 with 250 of 441
            // dark: (590 + 440) / 441 − 1 = 1, so 10 points.
            int abweichung = (Math.Abs(dunkel * 20 - gesamt * 10) + gesamt - 1) / gesamt - 1;
            return summe + Math.Max(abweichung, 0) * 10;
        }
    }
}
