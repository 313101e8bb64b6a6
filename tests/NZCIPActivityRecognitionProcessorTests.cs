/*
 * Tests NZCIPActivityRecognitionProcessor by feeding it black frames with white rectangles and
 * checking the flag and percentage it appends for each region. A processor is initialised once and
 * then given frames in sequence; the expected values show each frame measured against the one
 * before it, with the first call reporting no comparison. Frame builds every test image.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace Melbelor.ZAF.ImageProcessing.Tests
{
    public class NZCIPActivityRecognitionProcessorTests
    {
        [Fact]
        public void ProcessImageMeasuresTheChangedPartOfEachRegion()
        {
            NZCIPActivityRecognitionProcessor processor = new NZCIPActivityRecognitionProcessor();
            // Region 0 covers 20x10 = 200 pixels; region 1 lies where nothing is ever lit.
            processor.Init(64, 48, new List<Rectangle> { new Rectangle(0, 0, 20, 10), new Rectangle(30, 20, 10, 10) });

            List<bool> lstSucceededResults = new List<bool>();
            List<double> lstActivityResults = new List<double>();
            // The first frame has no predecessor, so both regions report false and 0.0.
            processor.ProcessImage(Frame(64, 48, Rectangle.Empty), lstSucceededResults, lstActivityResults);
            Assert.Equal(new[] { false, false }, lstSucceededResults);
            Assert.Equal(new[] { 0.0, 0.0 }, lstActivityResults);

            lstSucceededResults.Clear();
            lstActivityResults.Clear();
            // Lighting 10x5 = 50 of region 0's 200 pixels gives 25%; region 1 succeeds with 0%, so
            // the flag marks a comparison made, not motion found.
            processor.ProcessImage(Frame(64, 48, new Rectangle(0, 0, 10, 5)), lstSucceededResults, lstActivityResults);
            Assert.Equal(new[] { true, true }, lstSucceededResults);
            Assert.Equal(new[] { 25.0, 0.0 }, lstActivityResults);
        }

        [Fact]
        public void ProcessImageMeasuresOnlyThePixelsOfEachMask()
        {
            // Mask 0 is white on its left half; mask 1 is all black
            Bitmap bmpMask = new Bitmap(20, 10, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(bmpMask))
            {
                graphics.FillRectangle(Brushes.White, 0, 0, 10, 10);
            }
            NZCIPActivityRecognitionProcessor processor = new NZCIPActivityRecognitionProcessor();
            // Each mask has its region's size; mask 0's white half lands on x 5 to 14, y 5 to 14,
            // which is 100 pixels.
            processor.InitWithMasks(64, 48, new List<Rectangle> { new Rectangle(5, 5, 20, 10), new Rectangle(30, 20, 10, 10) },
                new List<Bitmap> { bmpMask, new Bitmap(10, 10, PixelFormat.Format24bppRgb) });

            List<bool> lstSucceededResults = new List<bool>();
            List<double> lstActivityResults = new List<double>();
            // Results are appended without clearing, two entries per call, eight in all.
            processor.ProcessImage(Frame(64, 48, Rectangle.Empty), lstSucceededResults, lstActivityResults);
            // A change only where mask 0 is black
            processor.ProcessImage(Frame(64, 48, new Rectangle(15, 5, 10, 10)), lstSucceededResults, lstActivityResults);
            // A change over half of mask 0's white pixels, and over all of mask 1's region
            processor.ProcessImage(Frame(64, 48, new Rectangle(5, 5, 5, 10)), lstSucceededResults, lstActivityResults);
            // Against the third frame the strip at x 5 to 9 goes dark again, so region 0 again
            // scores 50 of its 100 white pixels.
            processor.ProcessImage(Frame(64, 48, new Rectangle(30, 20, 10, 10)), lstSucceededResults, lstActivityResults);

            // Frame 2 scores 0 for region 0 although its black half changed, and region 1 stays
            // false in every call because its mask has no white pixel.
            Assert.Equal(new[] { false, false, true, false, true, false, true, false }, lstSucceededResults);
            Assert.Equal(new[] { 0.0, 0.0, 0.0, 0.0, 50.0, 0.0, 50.0, 0.0 }, lstActivityResults);
        }

        [Fact]
        public void ProcessImageAddsNothingWithoutRegions()
        {
            NZCIPActivityRecognitionProcessor processor = new NZCIPActivityRecognitionProcessor();
            // An empty region list makes every call append nothing.
            processor.Init(64, 48, new List<Rectangle>());

            List<bool> lstSucceededResults = new List<bool>();
            List<double> lstActivityResults = new List<double>();
            processor.ProcessImage(Frame(64, 48, Rectangle.Empty), lstSucceededResults, lstActivityResults);
            processor.ProcessImage(Frame(64, 48, new Rectangle(0, 0, 10, 10)), lstSucceededResults, lstActivityResults);

            Assert.Empty(lstSucceededResults);
            Assert.Empty(lstActivityResults);
        }

        /// <summary>
        /// Starts all black and fills rectLit in white; Rectangle.Empty leaves the whole frame
        /// black.
        /// </summary>
        static Bitmap Frame(int iWidth, int iHeight, Rectangle rectLit)
        {
            Bitmap bmpFrame = new Bitmap(iWidth, iHeight);
            using (Graphics graphics = Graphics.FromImage(bmpFrame))
            {
                graphics.Clear(Color.Black);
                graphics.FillRectangle(Brushes.White, rectLit);
            }
            return bmpFrame;
        }
    }
}
