/*
 * Checks three things in QrCode: the matrix against a reference encoder's rows, the size and quiet
 * zone of the rendered picture, and the 213-byte UTF-8 limit together with the capacity table for
 * versions 1 to 10.
 */
using System;
using System.Drawing;
using System.Linq;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    public class QrCodeTests
    {
        [Fact]
        public void KleinerTextGibtDieMatrixEinesReferenzkodierersUndDasBildMitRand()
        {
            // Rows of the version-1 symbol (level M, mask 3) as a reference encoder (node qrcode) writes it;
            // zbarimg reads "WelraNo 2FA" from the picture.
            string[] erwartet = ("1FD57F 105241 17435D 17575D 17465D 104F41 1FD57F 001300 16EF4B 153B3D 0B7A43 "
                + "14A6A9 0FDDD2 001A57 1FDBF0 1050BF 174974 175012 175540 1040E1 1FD894").Split(' ');
            bool[,] matrix = QrCode.Matrix("WelraNo 2FA");
            // Each row is packed into a 21-bit number with column 0 as the most significant bit
            // and printed as six hex digits, so it can be compared with the reference rows.
            Assert.Equal(erwartet, Enumerable.Range(0, 21).Select(z =>
                Enumerable.Range(0, 21).Aggregate(0, (v, s) => v << 1 | (matrix[z, s] ? 1 : 0)).ToString("X6")));

            using (Bitmap bild = QrCode.Bild("WelraNo 2FA", 3, 2))
            {
                // With 3 pixels per module and a 2-module border on each side, (21 + 2 * 2) * 3
                // gives 75 pixels.
                Assert.Equal(new Size(75, 75), bild.Size);
                // Pixel 5 is the last of the 6-pixel border, pixel 6 the first dark finder module,
                // and pixel 9 lies in module 1, the finder's light ring.
                Assert.Equal(Color.White.ToArgb(), bild.GetPixel(5, 5).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), bild.GetPixel(6, 6).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bild.GetPixel(9, 9).ToArgb());
            }
        }

        [Fact]
        public void HoechstensZweihundertdreizehnByteUtf8()
        {
            // 213 one-byte characters fill version 10, whose side is 4 * 10 + 17 = 57 modules. ä
            // takes two UTF-8 bytes, so 106 of them make 212 bytes and fit, while 107 make 214 and
            // are refused.
            Assert.Equal(57, QrCode.Matrix(new string('x', 213)).GetLength(0));
            Assert.Equal(57, QrCode.Matrix(new string('ä', 106)).GetLength(0));
            Assert.Throws<ArgumentException>(() => QrCode.Matrix(new string('ä', 107)));
            Assert.Throws<ArgumentException>(() => QrCode.Bild(new string('x', 214)));
            Assert.Equal(new[] { 14, 26, 42, 62, 84, 106, 122, 152, 180, 213 }, Enumerable.Range(1, 10).Select(QrCode.Fassungsvermoegen));
            Assert.Throws<ArgumentOutOfRangeException>(() => QrCode.Fassungsvermoegen(11));
            Assert.Throws<ArgumentOutOfRangeException>(() => QrCode.Bild("x", 0));
        }
    }
}
