/*
 * Draws a ring and two filled discs in white on black, runs NZCIPCircleDetector once and expects
 * exactly three circles, each within 3 pixels of a drawn centre and radius. The same initialised
 * detector then processes a blank frame and must report none.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace Melbelor.ZAF.ImageProcessing.Tests
{
    public class NZCIPCircleDetectorTests
    {
        [Fact]
        public void ProcessImageFindsEachDrawnCircleOnceAndNoneOnABlankFrame()
        {
            // Centre x, centre y and radius of a ring and two discs
            int[][] drawnCircles = { new[] { 70, 80, 40 }, new[] { 200, 70, 25 }, new[] { 180, 180, 12 } };
            NZCIPCircleDetector circleDetector = new NZCIPCircleDetector();
            circleDetector.Init(320, 240);

            using (Bitmap bmpImage = new Bitmap(320, 240))
            {
                using (Graphics graphics = Graphics.FromImage(bmpImage))
                {
                    graphics.Clear(Color.Black);
                    using (Pen pen = new Pen(Color.White, 3))
                    {
                        // The 80x80 box at (30,40) has centre (70,80) and radius 40, the first row
                        // of drawnCircles; the discs work out the same way.
                        graphics.DrawEllipse(pen, 30, 40, 80, 80);
                    }
                    graphics.FillEllipse(Brushes.White, 175, 45, 50, 50);
                    graphics.FillEllipse(Brushes.White, 168, 168, 24, 24);
                }

                int iNrOfCircles = 0;
                List<Point> lstCenterPoints = new List<Point>();
                List<int> lstRadii = new List<int>();
                circleDetector.ProcessImage(bmpImage, ref iNrOfCircles, lstCenterPoints, lstRadii);

                Assert.Equal(3, iNrOfCircles);
                Assert.Equal(3, lstCenterPoints.Count);
                foreach (int[] circle in drawnCircles)
                {
                    // The drawn centres lie far more than 3 pixels apart, so no reported point can
                    // match two of them; with three reported, each drawn circle maps to one.
                    int i = lstCenterPoints.FindIndex(p => Math.Abs(p.X - circle[0]) <= 3 && Math.Abs(p.Y - circle[1]) <= 3);
                    Assert.True(i >= 0, "no circle at " + circle[0] + "," + circle[1]);
                    // The radius is read at the matched centre's index, since the lists run in
                    // parallel.
                    Assert.InRange(lstRadii[i], circle[2] - 3, circle[2] + 3);
                }
            }

            using (Bitmap bmpBlank = new Bitmap(320, 240))
            {
                // Starting at -1 shows that ProcessImage sets the count to 0 rather than leaving
                // it.
                int iNrOfCircles = -1;
                List<Point> lstCenterPoints = new List<Point>();
                List<int> lstRadii = new List<int>();
                circleDetector.ProcessImage(bmpBlank, ref iNrOfCircles, lstCenterPoints, lstRadii);

                Assert.Equal(0, iNrOfCircles);
                Assert.Empty(lstCenterPoints);
                Assert.Empty(lstRadii);
            }
        }
    }
}
