/*
 * Bitmap helpers. ResizeBitmap scales an image to a given width while keeping its aspect ratio.
 * CloneBitmap makes a deep pixel copy: it locks the source, allocates a bitmap with the same pixel
 * format, copies stride times height bytes with memcpy, and then copies the palette for indexed
 * formats. CountNonZero hands a locked bitmap's raw bytes to a native counting routine.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Melbelor.ZAF.ImageProcessing
{
    public static class NZCIPUtils
    {
        //______________________________________________________________________________________________________________
        //
        // P U B L I C   M E T H O D S
        //______________________________________________________________________________________________________________
        public static Bitmap ResizeBitmap(Bitmap bmpOriginal, int iNewWidth) 
        {
            // Calculate ratio
            double dAspectRatio = bmpOriginal.Width / Convert.ToDouble(bmpOriginal.Height);
            // 640x480 gives ratio 1.333, so a new width of 320 yields a height of 240.
            // Convert.ToInt32 rounds to the nearest integer instead of truncating.
            int iNewHeight = Convert.ToInt32(iNewWidth / dAspectRatio);

            // Resize new bitmap
            Bitmap bmpNew = new Bitmap(iNewWidth, iNewHeight);

            using (Graphics graphics = Graphics.FromImage(bmpNew))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Nearest-neighbour sampling copies source pixels without blending, so a
                // two-valued mask stays two-valued after scaling.
                graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(bmpOriginal, 0, 0, iNewWidth, iNewHeight);
            }

            return bmpNew;
        }

        public static Bitmap CloneBitmap(Bitmap bmpSource)
        {
            // Lock the source bitmap for reading
            BitmapData sourceData = bmpSource.LockBits(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), ImageLockMode.ReadOnly, bmpSource.PixelFormat);

            // Clone reads sourceData.Scan0, so it must run before the source is unlocked.
            Bitmap bmpClone = Clone(sourceData);
            bmpSource.UnlockBits(sourceData);

            // If the source bitmap contains a palette, clone it as well
            if ((bmpSource.PixelFormat == PixelFormat.Format1bppIndexed) ||
                (bmpSource.PixelFormat == PixelFormat.Format4bppIndexed) ||
                (bmpSource.PixelFormat == PixelFormat.Format8bppIndexed) ||
                (bmpSource.PixelFormat == PixelFormat.Indexed))
            {
                ColorPalette srcPalette = bmpSource.Palette;
                // Bitmap.Palette returns a copy, so the edited palette only takes effect when it
                // is assigned back below.
                ColorPalette dstPalette = bmpClone.Palette;

                int iPaletteEntries = srcPalette.Entries.Length;
                for (int i = 0; i < iPaletteEntries; i++)
                {
                    dstPalette.Entries[i] = srcPalette.Entries[i];
                }

                bmpClone.Palette = dstPalette;
            }

            return bmpClone;
        }

        public static int CountNonZero(Bitmap bmp)
        {
            // Count the number of white pixels in the image
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);
            IntPtr ptrImageBytes = bmpData.Scan0;
            int iBytesPerPixel = bmpData.Stride / bmp.Width;

            // Width and height go to the native side alongside the buffer, so it can walk pixels
            // per row within the padded stride.
            int iNrOfWhitePixels = _CountNonZero(bmp.Width, bmp.Height, ptrImageBytes, iBytesPerPixel, bmpData.Stride * bmpData.Height);

            bmp.UnlockBits(bmpData);

            return iNrOfWhitePixels;
        }


        //______________________________________________________________________________________________________________
        //
        // P R I V A T E   M E T H O D S
        //______________________________________________________________________________________________________________
        [DllImport("ntdll.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe byte* memcpy(byte* dst, byte* src, int count);

        /// <summary>
        /// memset is declared but not called.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "memset", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe byte* memset(byte* dst, int filler, int count);

        [DllImport("ZAFImageProcessingWrapper.dll", EntryPoint = "UtilsCountNonZero", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int _CountNonZero(int iWidth, int iHeight, IntPtr ptr, int iBytesPerPixel, int iBufferLength);

        /// <summary>
        /// Builds an unpalettized copy from locked source data. The caller must keep the source
        /// locked for the duration and copy any palette afterwards.
        /// </summary>
        private static Bitmap Clone(BitmapData sourceData)
        {
            // Create new Bitmap with the same pixel format
            int iWidth = sourceData.Width;
            int iHeight = sourceData.Height;

            Bitmap bmpCloned = new Bitmap(iWidth, iHeight, sourceData.PixelFormat);
            // ReadWrite locking lets the copied bytes be written back to the new bitmap when it is
            // unlocked.
            BitmapData cloneData = bmpCloned.LockBits(new Rectangle(0, 0, iWidth, iHeight), ImageLockMode.ReadWrite, bmpCloned.PixelFormat);

            // Copy source data
            CopyUnmanagedMemory(cloneData.Scan0, sourceData.Scan0, iHeight * sourceData.Stride);

            // Unlocking commits the copied bytes to the cloned bitmap.
            bmpCloned.UnlockBits(cloneData);

            return bmpCloned;
        }

        /// <summary>
        /// Converts IntPtr to byte pointers for the memcpy overload and returns the destination,
        /// like memcpy.
        /// </summary>
        private static unsafe IntPtr CopyUnmanagedMemory(IntPtr dst, IntPtr src, int count)
        {
            CopyUnmanagedMemory((byte*)dst.ToPointer(), (byte*)src.ToPointer(), count);

            return dst;
        }

        /// <summary>
        /// Forwards to the memcpy export of ntdll.dll, copying count bytes from src to dst.
        /// </summary>
        private static unsafe byte* CopyUnmanagedMemory(byte* dst, byte* src, int count)
        {
            return memcpy(dst, src, count);
        }
    }
}
