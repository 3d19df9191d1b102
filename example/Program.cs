/*
 * Captures one fingerprint frame from the scanner on interface 0, then scores and segments it with
 * ISegLib and writes the results as BMP files. The scanner phase fills size and frame and closes
 * the opened device in its finally block before the library phase starts. A failing scanner call
 * ends Main with exit code 1 through Fail, and a library error ends it with 1 through the catch.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Fenlaza.ISegLib;
using FutronicSDKWrapper;

namespace Example
{
    /// <summary>
    /// Takes a scan from the scanner, then judges and cuts it with the segmentation library,
    /// saving the boxed image and each finger as BMP into the folder named on the command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string outDir = args.Length > 0 ? args[0] : ".";
            // ftrScanGetImageSize fills the three slots with width, height and total byte count;
            // the total sizes the frame buffer and the first two give ConvertRawToImage its
            // dimensions.
            int[,,] size = new int[1, 1, 3];
            byte[] frame;
            IntPtr device = Wrapper.ftrScanOpenDeviceOnInterface(0);
            if (device == IntPtr.Zero)
            {
                return Fail("ftrScanOpenDeviceOnInterface");
            }
            try
            {
                if (!Wrapper.ftrScanGetImageSize(device, size))
                {
                    // Fail's return value is computed before the finally block calls
                    // ftrScanCloseDevice, so the error it reads still belongs to the failed
                    // scanner call.
                    return Fail("ftrScanGetImageSize");
                }
                if (!Wrapper.ftrScanIsFingerPresent(device, 0))
                {
                    return Fail("ftrScanIsFingerPresent");
                }
                frame = new byte[size[0, 0, 2]];
                // Dose 4 is the highest value the scanner accepts; 5 fails with EINVAL.
                if (!Wrapper.ftrScanGetImage(device, 4, frame))
                {
                    return Fail("ftrScanGetImage");
                }
            }
            finally
            {
                Wrapper.ftrScanCloseDevice(device);
            }

            try
            {
                ISegLib.Init();
                Image scan = ISegLib.ConvertRawToImage(frame, size[0, 0, 0], size[0, 0, 1]);
                Console.WriteLine("Quality {0}, NFIQ {1}, intensity {2}", ISegLib.GetFingerprintQuality(scan), ISegLib.GetNFIQScore(scan), ISegLib.GetImageIntensity(scan));
                // Each finger comes back as a 256 by 400 image, ordered left to right, with a
                // four-point box running top-left, top-right, bottom-right, bottom-left.
                ISegLib.SegmentFingerprints(scan, 1, 1, 4, 0, SegmentationOptions.NONE, out int count, out _,
                                            out Image boxed, out Point[][] boxes, 256, 400, out Image[] fingers);
                Console.WriteLine("{0} finger(s)", count);
                Directory.CreateDirectory(outDir);
                boxed.Save(Path.Combine(outDir, "boxed.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
                // count bounds the loop because boxes and fingers each hold one entry per finger
                // found.
                for (int i = 0; i < count; i++)
                {
                    Console.WriteLine("Finger {0}: {1}", i + 1, string.Join(" ", boxes[i]));
                    fingers[i].Save(Path.Combine(outDir, $"finger{i + 1}.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
                }
                ISegLib.Terminate();
                return 0;
            }
            catch (ISegLibException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static int Fail(string call)
        {
            // Read before Console, whose first use makes interop calls of its own.
            int error = Marshal.GetLastWin32Error();
            Console.Error.WriteLine("{0} failed: error {1}", call, error);
            return 1;
        }
    }
}
