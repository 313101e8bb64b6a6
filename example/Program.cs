/*
 * Loads IMAGE, scales it to 320 pixels wide, and prints its size, its count of non-zero pixels and
 * each circle NZCIPCircleDetector reports. With NEXT_IMAGE it splits the frame into four
 * quadrants, passes both frames in order to one NZCIPActivityRecognitionProcessor and prints the
 * per-quadrant results of the second call. Each processor gets Init before ProcessImage and hands
 * results back through lists the caller creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Melbelor.ZAF.ImageProcessing;

namespace Melbelor.ZAF.ImageProcessing.Example
{
    /// <summary>
    /// Prints the non-zero pixels and circles of IMAGE, and with NEXT_IMAGE the activity in the four
    /// quadrants between the two frames.
    /// </summary>
    class Program
    {
        const int FRAME_WIDTH = 320;

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Melbelor.ZAF.ImageProcessing.Example.exe IMAGE [NEXT_IMAGE]");
                return 1;
            }

            // ResizeBitmap keeps the aspect ratio, so a 640x480 input becomes 320x240.
            Bitmap bmpImage = NZCIPUtils.ResizeBitmap(new Bitmap(args[0]), FRAME_WIDTH);
            Console.WriteLine("{0}x{1}, non-zero pixels: {2}", bmpImage.Width, bmpImage.Height, NZCIPUtils.CountNonZero(bmpImage));

            NZCIPCircleDetector circleDetector = new NZCIPCircleDetector();
            circleDetector.Init(bmpImage.Width, bmpImage.Height);
            int iNrOfCircles = 0;
            List<Point> lstCenterPoints = new List<Point>();
            List<int> lstRadii = new List<int>();
            // Index i of the two lists describes the same circle, and iNrOfCircles bounds the loop
            // below.
            circleDetector.ProcessImage(bmpImage, ref iNrOfCircles, lstCenterPoints, lstRadii);
            Console.WriteLine("circles: {0}", iNrOfCircles);
            for (int i = 0; i < iNrOfCircles; i++)
            {
                Console.WriteLine("  centre ({0}, {1}), radius {2}", lstCenterPoints[i].X, lstCenterPoints[i].Y, lstRadii[i]);
            }

            if (args.Length > 1)
            {
                // Only the width is fixed here; the height follows this image's own aspect ratio,
                // while Init below was given the first frame's size.
                Bitmap bmpNextImage = NZCIPUtils.ResizeBitmap(new Bitmap(args[1]), FRAME_WIDTH);

                // The four quadrants of the frame, left to right and top to bottom
                int iHalfWidth = bmpImage.Width / 2, iHalfHeight = bmpImage.Height / 2;
                // At 320x240 this gives 160x120 quadrants at (0,0), (160,0), (0,120) and
                // (160,120).
                List<Rectangle> lstQuadrants = new List<Rectangle>
                {
                    new Rectangle(0, 0, iHalfWidth, iHalfHeight), new Rectangle(iHalfWidth, 0, iHalfWidth, iHalfHeight),
                    new Rectangle(0, iHalfHeight, iHalfWidth, iHalfHeight), new Rectangle(iHalfWidth, iHalfHeight, iHalfWidth, iHalfHeight)
                };

                NZCIPActivityRecognitionProcessor activityProcessor = new NZCIPActivityRecognitionProcessor();
                activityProcessor.Init(bmpImage.Width, bmpImage.Height, lstQuadrants);
                List<bool> lstSucceededResults = new List<bool>();
                List<double> lstActivityResults = new List<double>();
                // With no earlier frame this call only primes the processor; the tests show it
                // reports false and 0.0 for each region.
                activityProcessor.ProcessImage(bmpImage, lstSucceededResults, lstActivityResults);

                // Only the second frame's results compare two frames
                lstSucceededResults.Clear();
                lstActivityResults.Clear();
                activityProcessor.ProcessImage(bmpNextImage, lstSucceededResults, lstActivityResults);
                // The second call adds one entry per quadrant in list order, so index i matches
                // lstQuadrants[i].
                for (int i = 0; i < lstQuadrants.Count; i++)
                {
                    Console.WriteLine("quadrant {0}: succeeded {1}, activity {2:0.0}%", i, lstSucceededResults[i], lstActivityResults[i]);
                }
            }

            return 0;
        }
    }
}
