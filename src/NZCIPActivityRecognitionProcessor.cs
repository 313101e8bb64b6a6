/*
 * Wraps a native activity-recognition routine that scores regions of interest in video frames.
 * Init or InitWithMasks first passes the frame size and one rectangle per region to the native
 * side, optionally with a mask bitmap per region, and records the region count in m_nRectangles.
 * ProcessImage then locks a frame, hands its raw pixel buffer to the native call, and appends one
 * success flag and one activity value per region to the caller's lists. One of the two Init
 * methods must run before ProcessImage, because the result arrays and the copy loop are sized from
 * m_nRectangles. The native entry points take no instance handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Melbelor.ZAF.ImageProcessing
{
    public class NZCIPActivityRecognitionProcessor
    {
        /// <summary>
        /// Laid out sequentially as four Int32 values, so a RECT[] is marshaled as one contiguous
        /// block of left, top, right, bottom quadruples.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public Int32 left;
            public Int32 top;
            public Int32 right;
            public Int32 bottom;
        };

        /// <summary>
        /// Region count from the most recent Init or InitWithMasks. It sizes the result arrays in
        /// ProcessImage.
        /// </summary>
        int m_nRectangles;


        //______________________________________________________________________________________________________________
        //
        // NZCIPActivityRecognitionProcessor class constructor
        //______________________________________________________________________________________________________________
        public NZCIPActivityRecognitionProcessor()
        {
        }


        //______________________________________________________________________________________________________________
        //
        // P U B L I C   M E T H O D S
        //______________________________________________________________________________________________________________
        public void Init(int iImageWidth, int iImageHeight, List<Rectangle> lstRectangles)
        {
            // An empty list gives zero regions and an empty array.
            m_nRectangles = lstRectangles.Count;

            RECT[] rectangles = new RECT[m_nRectangles];
            for (int i = 0; i < m_nRectangles; i++)
            {
                Rectangle roi = lstRectangles[i];
                RECT rect;
                // Rectangle.Right and Bottom are Left+Width and Top+Height, so Rectangle(10, 20,
                // 30, 40) becomes left 10, top 20, right 40, bottom 60.
                rect.left = roi.Left;
                rect.top = roi.Top;
                rect.right = roi.Right;
                rect.bottom = roi.Bottom;
                rectangles[i] = rect;
            }

            _ARPInit(iImageWidth, iImageHeight, m_nRectangles, rectangles);
        }

        public void InitWithMasks(int iImageWidth, int iImageHeight, List<Rectangle> lstMaskRectangles, List<Bitmap> lstMaskImages)
        {
            // The count comes from the rectangle list alone, so lstMaskImages needs at least as
            // many entries or indexing it below throws.
            m_nRectangles = lstMaskRectangles.Count;

            // Keep the locked bitmap data in a list so it can be unlocked after the native call.
            List<BitmapData> lstMaskImagesData = new List<BitmapData>();

            // Convert managed RECT to unmanaged RECT
            RECT[] maskRectangles = new RECT[m_nRectangles];

            // Also do the packing of parameters
            IntPtr[] maskBuffers = new IntPtr[m_nRectangles];
            int[] maskBytesPerPixels = new int[m_nRectangles];
            int[] maskBufferLengths = new int[m_nRectangles];
            for (int i = 0; i < m_nRectangles; i++)
            {
                Rectangle roi = lstMaskRectangles[i];
                RECT rect;
                rect.left = roi.Left;
                rect.top = roi.Top;
                rect.right = roi.Right;
                rect.bottom = roi.Bottom;

                Bitmap maskImage = lstMaskImages[i];
                // Each mask is locked in its own pixel format, so the native side receives the
                // bitmap's bytes as stored.
                BitmapData bmpData = maskImage.LockBits(new Rectangle(0, 0, maskImage.Width, maskImage.Height), ImageLockMode.ReadOnly, maskImage.PixelFormat);
                lstMaskImagesData.Add(bmpData);

                maskRectangles[i] = rect;
                maskBuffers[i] = bmpData.Scan0;
                // Bytes per pixel are derived from the row stride by integer division. Width 200
                // with stride 600 gives 3.
                maskBytesPerPixels[i] = bmpData.Stride / maskImage.Width;
                // The buffer length spans every row including its padding. Stride 600 and height
                // 100 give 60000 bytes.
                maskBufferLengths[i] = bmpData.Stride * maskImage.Height;
            }

            // Scan0 pointers are valid only while the bitmaps stay locked, so unlocking waits
            // until this call returns.
            _ARPInitWithMasks(iImageWidth, iImageHeight, m_nRectangles, maskRectangles, maskBuffers, maskBytesPerPixels, maskBufferLengths);

            // Unlock the bitmap data we retrieved previously
            for (int i = 0; i < m_nRectangles; i++)
            {
                lstMaskImages[i].UnlockBits(lstMaskImagesData[i]);
            }
        }

        /// <summary>
        /// Results are appended, not cleared, so the caller passes empty lists to get one entry per
        /// region.
        /// </summary>
        public void ProcessImage(Bitmap bmpImage, List<bool> lstSucceededResults, List<double> lstActivityResults)
        {
            BitmapData bmpData = bmpImage.LockBits(new Rectangle(0, 0, bmpImage.Width, bmpImage.Height), ImageLockMode.ReadOnly, bmpImage.PixelFormat);
            IntPtr ptrImageBytes = bmpData.Scan0;
            // A 640-pixel-wide 24-bit frame has stride 1920, which gives 3 bytes per pixel.
            int iBytesPerPixel = bmpData.Stride / bmpImage.Width;

            // One slot per region configured by Init, indexed the same way as the rectangles
            // passed there.
            int[] succeededResults = new int[m_nRectangles];
            double[] activityResults = new double[m_nRectangles];
            _ARPProcessImage(ptrImageBytes, iBytesPerPixel, bmpData.Stride * bmpData.Height, succeededResults, activityResults);

            bmpImage.UnlockBits(bmpData);

            // Transfer the results from the native code to the activity recognition arrays.
            for (int i = 0; i < m_nRectangles; i++)
            {
                // Any nonzero native flag becomes true.
                lstSucceededResults.Add(Convert.ToBoolean(succeededResults[i]));
                // Native values are scaled by 100, so 0.25 is reported as 25.0.
                lstActivityResults.Add(activityResults[i] * 100.0);
            }
        }


        //______________________________________________________________________________________________________________
        //
        // P R I V A T E   M E T H O D S
        //______________________________________________________________________________________________________________
        [DllImport("ZAFImageProcessingWrapper.dll", EntryPoint = "ARPInit", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern void _ARPInit(int iImageWidth, int iImageHeight, int iNrOfRectangles, RECT[] rectangles);

        /// <summary>
        /// The four arrays are parallel and indexed by mask, with iNrOfMasks entries each.
        /// </summary>
        [DllImport("ZAFImageProcessingWrapper.dll", EntryPoint = "ARPInitWithMasks", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern void _ARPInitWithMasks(int iImageWidth, int iImageHeight, int iNrOfMasks, RECT[] maskRectangles, IntPtr[] maskBuffers, int[] maskBytesPerPixel, int[] maskBufferLengths);

        /// <summary>
        /// The native side receives the frame only as a pointer, bytes per pixel and total length.
        /// The width and height were fixed earlier by Init.
        /// </summary>
        [DllImport("ZAFImageProcessingWrapper.dll", EntryPoint = "ARPProcessImage", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int _ARPProcessImage(IntPtr ptr, int iBytesPerPixel, int iBufferLength, int[] succeededResults, double[] activityResults);
    }
}
