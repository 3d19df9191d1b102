/*
 * Checks ISegLib's conversions, scores, noise removal, quality map and segmentation against
 * grayscale images built in code, where stripe patterns give known block deviations and means.
 * xUnit builds a new instance for each test, so the constructor starts the engine before every
 * test. Tests that call Terminate call Init again before they finish, leaving the engine running.
 * Error cases are checked through the Code and Number of the thrown ISegLibException.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Fenlaza.ISegLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Segmentation jobs I1 to I10 through ISegLib and the stand-in library, on images drawn here.
    /// The engine is one per process, so every ISegLib test stays in this class; each starts it.
    /// </summary>
    public class ISegLibTests
    {
        public ISegLibTests()
        {
            ISegLib.Init();
        }

        /// <summary>
        /// Draws a 24-bit Bitmap whose pixel (x, y) has the gray value gray(x, y).
        /// </summary>
        private static Bitmap Draw(int width, int height, Func<int, int, int> gray)
        {
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            // Stride can exceed 3 * width because GDI+ pads each row to four bytes (width 101
            // gives 303 bytes of pixels in a 304-byte row), so every index goes through
            // data.Stride.
            byte[] bytes = new byte[data.Stride * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Equal blue, green and red bytes give a gray pixel.
                    bytes[y * data.Stride + 3 * x] = bytes[y * data.Stride + 3 * x + 1] = bytes[y * data.Stride + 3 * x + 2] = (byte)gray(x, y);
                }
            }
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// Horizontal stripes 4 pixels high inside the square of 64 pixels at (left, top), white
        /// around: every 16x16 block inside has the standard deviation (light - dark) / 2.
        /// </summary>
        private static int Patch(int x, int y, int left, int top, int dark, int light)
        {
            // y / 4 uses the absolute row, so the stripes line up with 16-pixel blocks only when
            // top is a multiple of 4; every caller passes multiples of 16. Tests combine patches
            // with Math.Min, where the white 255 around each patch lets the other patch show
            // through.
            return x >= left && x < left + 64 && y >= top && y < top + 64 ? (y / 4 % 2 == 0 ? dark : light) : 255;
        }

        /// <summary>
        /// A striped finger oval, 60 pixels wide and 100 high, centred on (cx, cy), white around.
        /// </summary>
        private static int Oval(int x, int y, int cx, int cy)
        {
            double dx = (x - cx) / 30.0, dy = (y - cy) / 50.0;
            // The half-axes are 30 and 50 pixels, and the stripes are 3 rows high, alternating
            // gray 40 and 200.
            return dx * dx + dy * dy <= 1 ? (y / 3 % 2 == 0 ? 40 : 200) : 255;
        }

        private static byte[] Raw(Image image)
        {
            ISegLib.ConvertImageToRaw(image, out int width, out int height, out byte[] data);
            // Conversion must keep the image size; the raw data is one byte per pixel, row by row,
            // without padding.
            Assert.Equal((image.Width, image.Height), (width, height));
            return data;
        }

        [Fact]
        public void Engine_StartsStopsAndGivesVersion()
        {
            ISegLib.GetVersion(out int major, out int minor);
            // The engine reports version 1.0, and Terminate followed by Init restarts it.
            Assert.Equal((1, 0), (major, minor));
            ISegLib.Terminate();
            ISegLib.Init();
        }

        [Fact]
        public void ErrorMessages_AndCallAfterTerminate_RaiseInit()
        {
            // Code 99999 is not in ISegLibError, so its message serves as the generic text that
            // every known code's message must differ from.
            string unknown = ISegLib.GetErrorMessage(99999);
            foreach (int number in Enum.GetValues(typeof(ISegLibError)))
            {
                Assert.False(string.IsNullOrEmpty(ISegLib.GetErrorMessage(number)));
                Assert.NotEqual(unknown, ISegLib.GetErrorMessage(number));
            }

            ISegLib.Terminate();
            try
            {
                // With the engine stopped, even ConvertImageToRaw raises INIT, number 1116.
                ISegLibException e = Assert.Throws<ISegLibException>(() => Raw(Draw(100, 100, (x, y) => 0)));
                Assert.Equal((1116, ISegLibError.INIT), (e.Number, e.Code));
                Assert.Contains(ISegLib.GetErrorMessage(1116), e.Message);
                // A second Terminate also raises INIT; the finally block starts the engine again
                // for later tests.
                Assert.Equal(ISegLibError.INIT, Assert.Throws<ISegLibException>(ISegLib.Terminate).Code);
            }
            finally
            {
                ISegLib.Init();
            }
        }

        [Fact]
        public void LicenseContent_IsAlwaysRefused()
        {
            // Any license bytes are refused with BADLICENSE, number 1129.
            ISegLibException e = Assert.Throws<ISegLibException>(() => ISegLib.SetLicenseContent(new byte[] { 1, 2, 3 }));
            Assert.Equal((1129, ISegLibError.BADLICENSE), (e.Number, e.Code));
            Assert.Contains(ISegLib.GetErrorMessage(1129), e.Message);
        }

        [Fact]
        public void Conversion_KeepsSizeAndGrayThroughRawAnd8BitImage()
        {
            // An odd width of 101 gives a padded bitmap stride, while the raw result must be
            // exactly 101 * 100 bytes.
            Bitmap color = Draw(101, 100, (x, y) => (2 * x + y) % 256);
            color.SetPixel(0, 0, Color.FromArgb(200, 100, 50));
            byte[] raw = Raw(color);
            Assert.Equal(101 * 100, raw.Length);
            // The colour pixel becomes (299 * 200 + 587 * 100 + 114 * 50) / 1000 = 124200 / 1000 =
            // 124 under integer division.
            Assert.Equal((299 * 200 + 587 * 100 + 114 * 50) / 1000, raw[0]);
            // Pixel (100, 99) sits at 99 * 101 + 100 and has gray (200 + 99) % 256 = 43.
            Assert.Equal((2 * 100 + 99) % 256, raw[99 * 101 + 100]);

            Image gray = ISegLib.ConvertRawToImage(raw, 101, 100);
            Assert.Equal(PixelFormat.Format8bppIndexed, gray.PixelFormat);
            // Converting back from the 8-bit indexed image must give the same bytes.
            Assert.Equal(raw, Raw(gray));
        }

        [Fact]
        public void Scores_ComeFromTheForegroundBlocks()
        {
            // 16 foreground blocks of deviation 40 and mean gray 80: quality round(40 * 100 / 64).
            Bitmap image = Draw(128, 128, (x, y) => Patch(x, y, 32, 32, 40, 120));
            // 40 * 100 / 64 is 62.5, and the expected quality is 63.
            Assert.Equal(63, ISegLib.GetFingerprintQuality(image));
            // 63 / 20 is 3 in integer division, so the NFIQ score is 2.
            Assert.Equal(5 - 63 / 20, ISegLib.GetNFIQScore(image));
            // 31 equals the mean gray 80 scaled from 0..255 to 0..100 and truncated (8000 / 255 =
            // 31.4).
            Assert.Equal(100 - 31, ISegLib.GetImageIntensity(image));
        }

        [Fact]
        public void Scores_RaiseBlankImageAndBadParam()
        {
            // narrow is 89 pixels wide with its patch at the left edge; the scores raise BADPARAM
            // for it, while a 128-pixel-wide image is accepted.
            Bitmap blank = Draw(128, 128, (x, y) => 255), narrow = Draw(89, 128, (x, y) => Patch(x, y, 0, 32, 40, 120));
            Assert.Equal(ISegLibError.BLANKIMAGE, Assert.Throws<ISegLibException>(() => ISegLib.GetFingerprintQuality(blank)).Code);
            Assert.Equal(ISegLibError.BLANKIMAGE, Assert.Throws<ISegLibException>(() => ISegLib.GetNFIQScore(blank)).Code);
            Assert.Equal(ISegLibError.BLANKIMAGE, Assert.Throws<ISegLibException>(() => ISegLib.GetImageIntensity(blank)).Code);
            Assert.Equal(ISegLibError.BADPARAM, Assert.Throws<ISegLibException>(() => ISegLib.GetFingerprintQuality(narrow)).Code);
            Assert.Equal(ISegLibError.BADPARAM, Assert.Throws<ISegLibException>(() => ISegLib.GetQualityImage(narrow, out _)).Code);
        }

        [Fact]
        public void RemoveBackgroundNoise_ClearsFlatBlocksOnly()
        {
            // Left patch: deviation 40; right patch: deviation 5, under the filter power of 10.
            Bitmap image = Draw(160, 96, (x, y) => Math.Min(Patch(x, y, 16, 16, 40, 120), Patch(x, y, 80, 16, 100, 110)));
            // Power 10 and fill 200: blocks whose deviation is below 10 are replaced with 200,
            // others are kept.
            byte[] raw = Raw(image), cleaned = Raw(ISegLib.RemoveBackgroundNoise(image, 10, 200));
            // (20, 20) lies in the left patch, deviation 40, and keeps its value.
            Assert.Equal(raw[20 * 160 + 20], cleaned[20 * 160 + 20]);
            // (100, 20) lies in the right patch, deviation (110 - 100) / 2 = 5, and is filled.
            Assert.Equal(200, cleaned[20 * 160 + 100]);
            // The white background is flat, so it is filled too.
            Assert.Equal(200, cleaned[0]);
        }

        [Fact]
        public void QualityImage_ColoursBlocksAndCountsActivePixels()
        {
            // Left patch: deviation 40 (good, green); right patch: deviation 25 (weak, red).
            Bitmap image = Draw(160, 96, (x, y) => Math.Min(Patch(x, y, 16, 16, 40, 120), Patch(x, y, 80, 16, 60, 110)));
            Bitmap quality = (Bitmap)ISegLib.GetQualityImage(image, out int active);
            // Both 64 by 64 patches count, which is 32 blocks of 256 pixels; the white background
            // adds nothing.
            Assert.Equal(2 * 64 * 64, active);
            Assert.Equal(image.Size, quality.Size);
            Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), quality.GetPixel(20, 20).ToArgb());
            // The right patch has deviation (110 - 60) / 2 = 25, which is marked red; the left
            // patch, with 40, is marked green.
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), quality.GetPixel(100, 20).ToArgb());
            Assert.Equal(Color.White.ToArgb(), quality.GetPixel(5, 90).ToArgb());
        }

        [Fact]
        public void Segmentation_FindsFingersLeftToRight()
        {
            // The right finger stands higher, so it is met first from the top.
            Bitmap image = Draw(240, 160, (x, y) => Math.Min(Oval(x, y, 170, 70), Oval(x, y, 60, 90)));
            ISegLib.SegmentFingerprints(image, 2, 1, 4, 0, SegmentationOptions.NONE, out int count, out int angle,
                out Image boxed, out Point[][] boxes, 100, 120, out Image[] fingers);

            Assert.Equal(2, count);
            Assert.Equal(2, boxes.Length);
            // Boxes are expected left to right: boxes[0] for the oval at x 60, boxes[1] for the
            // one at x 170.
            foreach ((Point[] box, int cx, int cy) in new[] { (boxes[0], 60, 90), (boxes[1], 170, 70) })
            {
                // Each edge may lie up to 16 pixels outside the oval's edge or 8 inside it.
                Assert.InRange(box[0].X, cx - 30 - 16, cx - 30 + 8);
                Assert.InRange(box[2].X, cx + 30 - 8, cx + 30 + 16);
                Assert.InRange(box[0].Y, cy - 50 - 16, cy - 50 + 8);
                Assert.InRange(box[2].Y, cy + 50 - 8, cy + 50 + 16);
                // The corners form an axis-aligned rectangle: box[1] is top-right and box[3] is
                // bottom-left.
                Assert.Equal((box[2].X, box[0].Y), (box[1].X, box[1].Y));
                Assert.Equal((box[0].X, box[2].Y), (box[3].X, box[3].Y));
            }
            Assert.Equal(new Size(240, 160), boxed.Size);
            // The left edge of the first box is drawn in red at row 90, the centre row of the left
            // oval.
            Assert.Equal(Color.Red.ToArgb(), ((Bitmap)boxed).GetPixel(boxes[0][0].X, 90).ToArgb());
            Assert.Equal(2, fingers.Length);
            // Every finger image takes the requested 100 by 120 size, whatever its box size.
            Assert.All(fingers, finger => Assert.Equal(new Size(100, 120), finger.Size));
        }

        [Fact]
        public void Segmentation_RaisesLessFingersAndDropsNoisyBackground()
        {
            Bitmap one = Draw(240, 160, (x, y) => Oval(x, y, 60, 80));
            // With only one oval present, the arguments 2, 2 raise LESSFINGERS instead of
            // returning a count.
            ISegLibException e = Assert.Throws<ISegLibException>(() => ISegLib.SegmentFingerprints(one, 2, 2, 4, 0,
                SegmentationOptions.NONE, out _, out _, out _, out _, 100, 120, out _));
            Assert.Equal(ISegLibError.LESSFINGERS, e.Code);

            // A weak patch (deviation 25) counts as a finger unless the background is noisy.
            Bitmap noisy = Draw(240, 160, (x, y) => Math.Min(Oval(x, y, 60, 80), Patch(x, y, 144, 48, 60, 110)));
            ISegLib.SegmentFingerprints(noisy, 1, 1, 4, 0, SegmentationOptions.NONE, out int count, out _, out _, out _, 100, 120, out _);
            Assert.Equal(2, count);
            ISegLib.SegmentFingerprints(noisy, 1, 1, 4, 0, SegmentationOptions.NOISY_BACKGROUND, out count, out _, out _, out _, 100, 120, out _);
            Assert.Equal(1, count);
        }
    }
}
