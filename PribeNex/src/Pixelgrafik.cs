/*
 * Decides whether an image is a few-color mark by counting its distinct 32-bit ARGB values up to a
 * limit. When such an image is drawn larger than its own size, it switches a Graphics to
 * nearest-neighbor sampling. Results are cached per Image object in a weak table, and per file by
 * full path, length and write time in a bounded dictionary. Einstellen is the entry point for
 * painting. It takes a target size in device pixels, or turns a world rectangle into one through
 * Geraetegroesse, and only then checks enlargement and colors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PribeNex
{
    // Rettet kleine Bildmarken beim Vergrößern.
    // Nur bei Marken mit höchstens 4 Farben den harten Sprung
    // auswählen. Normalbilder und Fotos bleiben beim Programm-Voreinstellung.
    public static class Pixelgrafik
    {
        /// <summary>
        /// Four or fewer distinct colors count as a mark. Farben is asked to stop as soon as it
        /// finds a fifth.
        /// </summary>
        public const int HoechsteFarben = 4;
        /// <summary>
        /// Images above 64 million pixels are not scanned; Farben reports them as over the limit.
        /// </summary>
        public const long HoechstePixel = 64000000L;
        /// <summary>
        /// When the file cache reaches 2000 entries, it is emptied completely rather than trimmed.
        /// </summary>
        const int HoechsteGemerkteDateien = 2000;
        public static bool Ist(Image bild)
        {
            if (bild == null) return false;
            object frueher;
            // The sentinel objects Ja and Nein stand for true and false because the weak table
            // needs reference-type values. An entry lives only as long as its Image object.
            if (JeBild.TryGetValue(bild, out frueher)) return frueher == Ja;
            bool ergebnis;
            try { ergebnis = Farben(bild, HoechsteFarben) <= HoechsteFarben; }
            catch (Exception ex)
            {
                // Images GDI+ cannot read give false and are not cached, so a later call tries
                // again. Other exceptions pass through.
                if (ex is ArgumentException || ex is ExternalException
                    || ex is OutOfMemoryException || ex is InvalidOperationException)
                    return false;
                throw;
            }
            // Add throws ArgumentException when another thread stored the same image first. That
            // result is equal, so the exception is ignored.
            try { JeBild.Add(bild, ergebnis ? Ja : Nein); }
            catch (ArgumentException) { }
            return ergebnis;
        }
        public static bool Ist(string pfad)
        {
            if (string.IsNullOrWhiteSpace(pfad)) return false;
            string schluessel;
            bool ergebnis;
            FileInfo info;
            try
            {
                info = new FileInfo(pfad);
                if (!info.Exists) return false;
                // The key changes whenever the file is rewritten or resized, so a cached answer
                // for an edited file is not reused.
                schluessel = info.FullName + "|" + info.Length.ToString()
                    + "|" + info.LastWriteTimeUtc.Ticks.ToString();
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is UnauthorizedAccessException
                    || ex is ArgumentException || ex is NotSupportedException)
                    return false;
                throw;
            }
            lock (JeDatei) { if (JeDatei.TryGetValue(schluessel, out ergebnis)) return ergebnis; }
            // The file is read outside the lock, so two threads may test the same file at once;
            // both then store the same result.
            try { ergebnis = Ist(File.ReadAllBytes(pfad)); }
            catch (Exception ex)
            {
                if (ex is IOException || ex is UnauthorizedAccessException) return false;
                throw;
            }
            lock (JeDatei)
            {
                if (JeDatei.Count >= HoechsteGemerkteDateien) JeDatei.Clear();
                JeDatei[schluessel] = ergebnis;
            }
            return ergebnis;
        }
        public static bool Ist(byte[] daten)
        {
            if (daten == null || daten.Length < 1) return false;
            // The stream stays open while the image is in use, and the image is disposed right
            // after counting. Results from this overload never enter the per-image cache.
            try { using (MemoryStream s = new MemoryStream(daten, false))
            using (Image b = Image.FromStream(s, false, false)) return Farben(b, HoechsteFarben) <= HoechsteFarben; }
            catch (Exception ex) { if (ex is ArgumentException || ex is ExternalException || ex is OutOfMemoryException || ex is InvalidOperationException) return false; throw; }
        }
        public static int Farben(Image bild, int grenze)
        {
            if (bild == null) throw new ArgumentNullException("bild");
            if (grenze < 1) grenze = 1;
            if (bild.Width < 1 || bild.Height < 1) return 0;
            // Returns grenze + 1, so callers treat a huge image as having too many colors.
            if ((long)bild.Width * bild.Height > HoechstePixel) return grenze + 1;
            // gefunden holds at most grenze + 1 values and is searched linearly, which stays cheap
            // because grenze is small.
            int[] gefunden = new int[grenze + 1];
            int anzahl = 0;
            Bitmap kopie = null;
            Bitmap bitmap = bild as Bitmap;
            try
            {
                // An Image that is not a Bitmap is rendered into a temporary Bitmap, which the
                // outer finally disposes.
                if (bitmap == null) { kopie = new Bitmap(bild); bitmap = kopie; }
                Rectangle rechteck = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                // Locking as Format32bppArgb makes GDI+ convert any pixel format. Each pixel then
                // arrives as one int, so palette and 24-bit images compare the same way.
                BitmapData daten = bitmap.LockBits(rechteck, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int[] zeile = new int[bitmap.Width];
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        // Each row starts Stride bytes after the previous one, so rows are copied
                        // one at a time instead of as one block.
                        Marshal.Copy(IntPtr.Add(daten.Scan0, y * daten.Stride), zeile, 0, zeile.Length);
                        int letzte = 0; bool beginnt = false;
                        for (int x = 0; x < zeile.Length; x++)
                        {
                            int wert = zeile[x];
                            // A run of equal neighboring pixels is looked up only once, which
                            // skips most searches in flat areas. The run restarts at every row.
                            if (beginnt && wert == letzte) continue;
                            letzte = wert; beginnt = true;
                            int i = 0;
                            while (i < anzahl && gefunden[i] != wert) i++;
                            if (i < anzahl) continue;
                            gefunden[anzahl++] = wert;
                            // Example with grenze 4: the fifth distinct value makes anzahl 5, and
                            // the scan stops at once and returns 5.
                            if (anzahl > grenze) return anzahl;
                        }
                    }
                }
                finally { bitmap.UnlockBits(daten); }
                return anzahl;
            }
            finally { if (kopie != null) kopie.Dispose(); }
        }
        public static bool Vergroessert(Size bild, Size ziel)
        {
            // Example: a 16x16 image drawn at 32x16 counts as enlarged; drawn at 16x16 or 8x8, it
            // does not.
            return bild.Width > 0 && bild.Height > 0
                && (ziel.Width > bild.Width || ziel.Height > bild.Height);
        }
        public static bool Pixelgenau(Image bild, Size ziel)
        {
            // The size test runs before Ist, so the color scan only happens for images that are
            // actually enlarged.
            return bild != null && Vergroessert(bild.Size, ziel) && Ist(bild);
        }
        // Genau vor dem Zeichnen aufrufen. So gilt die neue Härte nur für
        // dieses Bild und die Gerätekoordinaten passen zur aktuellen Zoomstufe.
        public static bool Einstellen(Graphics g, Image bild, Size ziel)
        {
            if (g == null || !Pixelgenau(bild, ziel)) return false;
            // These settings stay on g after the call. When false is returned, g is left
            // unchanged.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            // The half-pixel offset makes each enlarged source pixel fill a whole block, so the
            // outer rows and columns are not drawn at half width.
            g.PixelOffsetMode = PixelOffsetMode.Half;
            return true;
        }
        // Der Aufrufer behält die Weltgröße. Erst unter der gerade gesetzten
        // Transformation wird die echte Pixelzahl daraus.
        public static bool Einstellen(Graphics g, Image bild, RectangleF ziel)
        {
            if (g == null || bild == null) return false;
            // The rectangle is converted with the transform currently set on g, so that transform
            // must already be in place.
            return Einstellen(g, bild, Geraetegroesse(g, ziel));
        }
        public static Size Geraetegroesse(Graphics g, RectangleF ziel)
        {
            if (g == null) throw new ArgumentNullException("g");
            PointF[] punkte = new PointF[]
            {
                new PointF(ziel.Left, ziel.Top),
                new PointF(ziel.Right, ziel.Top),
                new PointF(ziel.Left, ziel.Bottom)
            };
            // Three corners are mapped to device space and two edge lengths are measured, so
            // rotation or shear does not distort the result. Example: a 16x16 rectangle under a
            // uniform scale of 2.5 gives 40x40.
            g.TransformPoints(CoordinateSpace.Device, CoordinateSpace.World, punkte);
            double breite = Math.Sqrt(Math.Pow(punkte[1].X - punkte[0].X, 2)
                + Math.Pow(punkte[1].Y - punkte[0].Y, 2));
            double hoehe = Math.Sqrt(Math.Pow(punkte[2].X - punkte[0].X, 2)
                + Math.Pow(punkte[2].Y - punkte[0].Y, 2));
            return new Size((int)Math.Round(breite), (int)Math.Round(hoehe));
        }
        static readonly ConditionalWeakTable<Image, object> JeBild = new ConditionalWeakTable<Image, object>();
        static readonly object Ja = new object();
        static readonly object Nein = new object();
        /// <summary>
        /// Path keys are compared without regard to case.
        /// </summary>
        static readonly Dictionary<string, bool> JeDatei = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }
}
