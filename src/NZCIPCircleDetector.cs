/*
 * Wraps a native circle detector. Init passes the frame size, and ProcessImage passes a locked
 * frame's pixels and copies the returned circle centres and radii into the caller's lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Melbelor.ZAF.ImageProcessing
{
    public class NZCIPCircleDetector
    {
        //______________________________________________________________________________________________________________
        //
        // NZCIPCircleDetector class constructor
        //______________________________________________________________________________________________________________
        public NZCIPCircleDetector()
        {
        }


        //______________________________________________________________________________________________________________
        //
        // P U B L I C   M E T H O D S
        //______________________________________________________________________________________________________________
        public void Init(int iImageWidth, int iImageHeight)
        {
            _CDInit(iImageWidth, iImageHeight);
        }

        /// <summary>
        /// iNrOfCircles is passed by reference. Its value after the native call sets how many
        /// entries are copied, and the lists are appended to, not cleared.
        /// </summary>
        public void ProcessImage(Bitmap bmpImage, ref int iNrOfCircles, List<Point> lstCenterPoints, List<int> lstRadii)
        {
            BitmapData bmpData = bmpImage.LockBits(new Rectangle(0, 0, bmpImage.Width, bmpImage.Height), ImageLockMode.ReadOnly, bmpImage.PixelFormat);
            IntPtr ptrImageBytes = bmpData.Scan0;
            // Integer division of stride by width: a 320-wide 8-bit image with stride 320 gives 1.
            int iBytesPerPixel = bmpData.Stride / bmpImage.Width;

            // Parallel arrays with a fixed capacity of 100. Index i holds one circle's x, y and
            // radius, and a returned count above 100 makes the copy loop throw
            // IndexOutOfRangeException.
            int[] xCoordinates = new int[100], yCoordinates = new int[100], radii = new int[100];
            _CDProcessImage(ptrImageBytes, iBytesPerPixel, bmpData.Stride * bmpData.Height, ref iNrOfCircles, xCoordinates, yCoordinates, radii);

            // Results are already in managed arrays, so the frame can be unlocked before copying.
            bmpImage.UnlockBits(bmpData);

            // Transfer the results from the native code
            for (int i = 0; i < iNrOfCircles; i++)
            {
                // A circle at x 50, y 80 with radius 12 becomes Point(50, 80) and radius 12 at the
                // same list index.
                lstCenterPoints.Add(new Point(xCoordinates[i], yCoordinates[i]));
                lstRadii.Add(radii[i]);
            }
        }


        //______________________________________________________________________________________________________________
        //
        // P R I V A T E   M E T H O D S
        //______________________________________________________________________________________________________________
        [DllImport("ZAFImageProcessingWrapper.dll", EntryPoint = "CDInit", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern void _CDInit(int iVideoWidth, int iVideoHeight);

        /// <summary>
        /// The int return value is not read by ProcessImage.
        /// </summary>
        [DllImport("ZAFImageProcessingWrapper.dll", EntryPoint = "CDProcessImage", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int _CDProcessImage(IntPtr ptr, int iBytesPerPixel, int iBufferLength, ref int iNrOfCircles, int[] xCoordinates, int[] yCoordinates, int[] radii);
    }
}
