/*
 * Tests NZCIPUtils on small generated bitmaps: resizing keeps the aspect ratio and yields only
 * pure black or white pixels, cloning copies size, format, palette and pixel indices into a buffer
 * of its own, and CountNonZero counts pixels with any lit colour channel. SetIndex and ReadIndices
 * reach raw 8-bit indexed data through LockBits, stepping rows by the stride.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace Melbelor.ZAF.ImageProcessing.Tests
{
    public class NZCIPUtilsTests
    {
        [Fact]
        public void ResizeBitmapKeepsTheAspectRatioAndBinaryPixels()
        {
            using (Bitmap bmpOriginal = new Bitmap(640, 480))
            {
                using (Graphics graphics = Graphics.FromImage(bmpOriginal))
                {
                    graphics.Clear(Color.Black);
                    // Odd offsets and sizes put the rectangle's edges between target pixels, so
                    // any blending would show up as grey.
                    graphics.FillRectangle(Brushes.White, 101, 77, 203, 151);
                }

                using (Bitmap bmpResized = NZCIPUtils.ResizeBitmap(bmpOriginal, 320))
                {
                    // 640x480 scaled to width 320 keeps 4:3, giving height 240.
                    Assert.Equal(new Size(320, 240), bmpResized.Size);
                    for (int y = 0; y < bmpResized.Height; y++)
                    {
                        for (int x = 0; x < bmpResized.Width; x++)
                        {
                            int iArgb = bmpResized.GetPixel(x, y).ToArgb();
                            Assert.True(iArgb == Color.Black.ToArgb() || iArgb == Color.White.ToArgb());
                        }
                    }
                }
            }
        }

        [Fact]
        public void CloneBitmapCopiesPixelsAndPaletteIntoASeparateBitmap()
        {
            using (Bitmap bmpSource = new Bitmap(13, 5, PixelFormat.Format8bppIndexed))
            {
                // Palette returns a copy, so the edited copy has to be assigned back before it
                // takes effect.
                ColorPalette palette = bmpSource.Palette;
                palette.Entries[7] = Color.FromArgb(255, 10, 20, 30);
                bmpSource.Palette = palette;
                SetIndex(bmpSource, 4, 2, 7);

                using (Bitmap bmpClone = NZCIPUtils.CloneBitmap(bmpSource))
                {
                    Assert.Equal(bmpSource.Size, bmpClone.Size);
                    Assert.Equal(PixelFormat.Format8bppIndexed, bmpClone.PixelFormat);
                    Assert.Equal(bmpSource.Palette.Entries, bmpClone.Palette.Entries);
                    // Width 13 pads each row to a stride of 16, so comparing ReadIndices output
                    // rather than raw buffers leaves the padding out.
                    Assert.Equal(ReadIndices(bmpSource), ReadIndices(bmpClone));

                    // Offset 2 * 13 + 4 = 30 is pixel (4, 2); it still holding 7 after the clone
                    // is written shows the clone has its own pixel data.
                    SetIndex(bmpClone, 4, 2, 9);
                    Assert.Equal(7, ReadIndices(bmpSource)[2 * 13 + 4]);
                }
            }
        }

        [Fact]
        public void CountNonZeroCountsLitPixelsOnlyWithoutPaddingOrAlpha()
        {
            // 10 pixels of 3 bytes give 30 bytes a row, padded to a stride of 32
            using (Bitmap bmp24 = new Bitmap(10, 4, PixelFormat.Format24bppRgb))
            {
                bmp24.SetPixel(0, 0, Color.White);
                bmp24.SetPixel(9, 1, Color.Red);
                bmp24.SetPixel(5, 3, Color.FromArgb(0, 200, 0));
                // Each lit pixel counts once, so white with three non-zero bytes still adds 1, and
                // the two padding bytes of each row add nothing.
                Assert.Equal(3, NZCIPUtils.CountNonZero(bmp24));
            }

            using (Bitmap bmp32 = new Bitmap(20, 20, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(bmp32))
                {
                    // Clear sets alpha 255 on all 400 pixels, so counting alpha would give 400;
                    // only the 5x6 = 30 white pixels should count.
                    graphics.Clear(Color.Black);
                    graphics.FillRectangle(Brushes.White, 3, 4, 5, 6);
                }
                Assert.Equal(30, NZCIPUtils.CountNonZero(bmp32));
            }
        }

        static void SetIndex(Bitmap bmp, int x, int y, byte index)
        {
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
            // 8bpp uses one byte per pixel, so the offset is the row start plus x.
            System.Runtime.InteropServices.Marshal.WriteByte(bmpData.Scan0, y * bmpData.Stride + x, index);
            bmp.UnlockBits(bmpData);
        }

        static byte[] ReadIndices(Bitmap bmp)
        {
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);
            byte[] indices = new byte[bmp.Width * bmp.Height];
            for (int y = 0; y < bmp.Height; y++)
            {
                // Only Width bytes of each row are copied, skipping the stride padding.
                System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0 + y * bmpData.Stride, indices, y * bmp.Width, bmp.Width);
            }
            bmp.UnlockBits(bmpData);
            return indices;
        }
    }
}
