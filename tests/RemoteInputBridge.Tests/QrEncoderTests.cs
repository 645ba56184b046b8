/*
 * The pairing QR code: symbol size by text length, and the bitmap drawn from the symbol.
 */
using System.Drawing;
using Xunit;

namespace RemoteInputBridge.Tests
{
    public class QrEncoderTests
    {
        [Fact]
        public void SymbolGrowsWithTextAndBitmapFollowsModules()
        {
            // QR sides run 17 + 4 × version, so 21 is version 1 and 100 characters need version 5,
            // 37 modules.
            Assert.Equal(21, QrEncoder.Encode("hi").GetLength(0));
            Assert.Equal(37, QrEncoder.Encode(new string('x', 100)).GetLength(0));

            string text = "{\"name\":\"pc\",\"token\":\"0a1b2c3d\"}";
            bool[,] m = QrEncoder.Encode(text);
            // Each module is drawn as scale × scale pixels, with quiet modules of blank border on
            // each side.
            int n = m.GetLength(0), scale = 3, quiet = 2;
            using (Bitmap bmp = QrEncoder.RenderBitmap(text, scale, quiet))
            {
                Assert.Equal((n + 2 * quiet) * scale, bmp.Width);
                Assert.Equal(bmp.Width, bmp.Height);
                // The corner pixel lies in the quiet zone, so it must be light.
                Assert.True(bmp.GetPixel(0, 0).R > 200);
                // Samples one pixel inside each module's square; a dark module (true) must read
                // below 128.
                for (int r = 0; r < n; r++)
                    for (int c = 0; c < n; c++)
                        Assert.Equal(m[r, c], bmp.GetPixel((c + quiet) * scale + 1, (r + quiet) * scale + 1).R < 128);
            }
        }
    }
}
