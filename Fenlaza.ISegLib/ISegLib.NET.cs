/*
 * Exposes a native fingerprint-processing library to .NET code that works with System.Drawing
 * images. Dll declares the native entry points, and ISegLib's static methods build on them. Each
 * ISegLib method saves the input Image as BMP bytes, has the library turn those into raw grayscale
 * pixels, copies the pixels into BufferWrapper-owned unmanaged memory, and calls a native routine
 * on that memory. BMP bytes returned by the library are then decoded back into Bitmaps. Every
 * nonzero native status goes through ISegLibException.check, and the exception's message is itself
 * fetched from the library by GetErrorMessage.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Fenlaza.ISegLib
{
    /// <summary>
    /// Encapsulates direct call to native library
    /// </summary>
    internal class Dll
    {
        /// <summary>
        /// Like most entry points here, this returns an int status where 0 means success; the
        /// managed wrappers pass it to ISegLibException.check.
        /// </summary>
        [DllImport("iseglib.dll", EntryPoint = "ISegLib_Init")]
        public static extern int ISegLib_Init();

        [DllImport("iseglib.dll", EntryPoint = "ISegLib_Terminate")]
        public static extern int ISegLib_Terminate();

        [DllImport("iseglib.dll", EntryPoint = "ISegLib_GetVersion")]
        public static extern int ISegLib_GetVersion(
                    [OutAttribute()] out int majorVersion,
                    [OutAttribute()] out int minorVersion);

        /// <summary>
        /// ConvertImageToRaw calls this twice. The first call passes IntPtr.Zero and a zero
        /// rawImageLength, and the length written back sizes the buffer passed in the second call.
        /// </summary>
        [DllImport("iseglib.dll", EntryPoint = "ISegLib_ConvertToRaw")]
        public static extern int ISegLib_ConvertToRaw(
                    /* IN */ IntPtr image,
                    /* IN */ int imageLength,
                    /* IN */ int imageFormat,
                    /* OUT */ out int width,
                    /* OUT */ out int height,
                    /* OUT */ IntPtr rawImage,  
                    /* IN/OUT */ ref int rawImageLength);

        /// <summary>
        /// The caller sizes outImage itself and passes that size in length; ConvertRawToImage uses
        /// GrayBmpLength for this and passes 0 for bitrate.
        /// </summary>
        [DllImport("iseglib.dll", EntryPoint = "ISegLib_ConvertRawToImage")]
        public static extern int ISegLib_ConvertRawToImage(
            /* IN */ IntPtr rawImage,
            /* IN */ int width, 
            /* IN */ int height,
            /* OUT */ IntPtr outImage,
            /* IN */ int imageFormat,
            /* IN */ int bitrate,
            /* IN/OUT */ ref int length);

        /// <summary>
        /// Returns a pointer rather than a status; GetErrorMessage reads it as an ANSI string.
        /// </summary>
        [DllImport("iseglib.dll", EntryPoint = "ISegLib_GetErrorMessage")]
        public static extern IntPtr ISegLib_GetErrorMessage(
            [InAttribute()] int errcode);

        /// <summary>
        /// The byte array is marshaled directly, without a BufferWrapper, together with its length.
        /// </summary>
        [DllImport("iseglib.dll", EntryPoint = "ISegLib_SetLicenseContent")]
        public static extern int ISegLib_SetLicenseContent(
                [InAttribute] byte[] licenseContent,
                int length);

        /// <summary>
        /// rawImage must point to width*height raw pixels as produced by ConvertImageToRaw; quality
        /// is written only through the out parameter.
        /// </summary>
        [DllImport("iseglib.dll", EntryPoint = "ISegLib_GetImageQuality")]
        public static extern int ISegLib_GetImageQuality(
            [InAttribute()] int width,
            [InAttribute()] int height,
            [InAttribute()] int imageResolution,
            [InAttribute()] IntPtr rawImage,
            [OutAttribute()] out int quality);

        [DllImport("iseglib.dll", EntryPoint = "ISegLib_NFIQScore")]
        public static extern int ISegLib_NFIQScore(
            [InAttribute()] int width,
            [InAttribute()] int height,
            [InAttribute()] int imageResolution,
            [InAttribute()] IntPtr rawImage,
            [OutAttribute()] out int NFIQScore);

        /// <summary>
        /// Used twice by GetQualityImage: first with IntPtr.Zero and a zero length, then with a
        /// buffer of the length written back.
        /// </summary>
        [DllImport("iseglib.dll", EntryPoint = "ISegLib_GetImageQualityInfo")]
        public static extern int ISegLib_GetImageQualityInfo(
            [InAttribute()] int width,
            [InAttribute()] int height,
            [InAttribute()] int imageResolution,
            [InAttribute()] IntPtr rawImage,
            [InAttribute()] IntPtr colorQualityBmpImage,
            [InAttribute(), OutAttribute()] ref int length,
            [OutAttribute()] out int activePixelsCount);

        /// <summary>
        /// roundingBoxes is a plain int array of 32 entries supplied by the caller; rawImage1 to
        /// rawImage4 each point to an outWidth*outHeight buffer; boxedBmpImageLength starts at the
        /// boxed buffer's size.
        /// </summary>
        [DllImport("iseglib.dll", EntryPoint = "ISegLib_SegmentFingerprints")]
        public static extern int ISegLib_SegmentFingerprints(
            [InAttribute()] int width,
            [InAttribute()] int height,
            [InAttribute()] int imageResolution,
            [InAttribute()] IntPtr rawImage,
            [InAttribute()] int expectedFingersCount,
            [InAttribute()] int minFingersCount,
            [InAttribute()] int maxFingersCount,
            [InAttribute()] int maxRotation,
            [InAttribute()] int options,
            [OutAttribute()] out int segmentedFingersCount,
            [OutAttribute()] out int globalAngle,
            int[] roundingBoxes,
            [InAttribute()] IntPtr boxedBmpImage,
            [InAttribute(), OutAttribute()] ref int boxedBmpImageLength,
            [InAttribute()] int outWidth,
            [InAttribute()] int outHeight,
            [InAttribute()] IntPtr rawImage1,
            [InAttribute()] IntPtr rawImage2,
            [InAttribute()] IntPtr rawImage3,
            [InAttribute()] IntPtr rawImage4,
            byte bcgValue,
            [OutAttribute()] out int feedback
            );

        [DllImport("iseglib.dll", EntryPoint = "ISegLib_GetImageIntensity")]
        public static extern int ISegLib_GetImageIntensity(
            [InAttribute()] int width,
            [InAttribute()] int height,
            [InAttribute()] IntPtr rawImage,
            [OutAttribute()] out int intensity);

        /// <summary>
        /// outRawImage must have room for width*height bytes, the same layout as the input raw
        /// image.
        /// </summary>
        [DllImport("iseglib.dll", EntryPoint = "ISegLib_RemoveBackgroundNoise")]
        public static extern int ISegLib_RemoveBackgroundNoise(
            [InAttribute()] int width,
            [InAttribute()] int height,
            [InAttribute()] IntPtr rawImage,
            [InAttribute()] int filterPower,
            [InAttribute()] int options,
            [InAttribute()] byte bcgValue,
            [OutAttribute()] IntPtr outRawImage);
    }

    /// <summary>
    /// Exception of the unmanaged code
    /// </summary>
    public class ISegLibException : Exception
    {
        /// <summary>
        /// Number of the error (unknown error codes may be returned)
        /// </summary>
        public readonly int Number;

        /// <summary>
        /// Error code (for known error codes)
        /// </summary>
        public readonly ISegLibError Code;

        /// <summary>
        /// Initializes a new exception
        /// </summary>
        internal ISegLibException(int number)
            : base(FormatMessage(number))
        {
            // Number always keeps the raw value, including codes the enum does not list.
            Number = number;
            // For a code outside ISegLibError, Code keeps its default of 0, which reads as NOERROR
            // even though an error occurred.
            if (Enum.IsDefined(typeof(ISegLibError), number))
            {
                Code = (ISegLibError)number;
            }
        }

        /// <summary>
        /// Throws exception iff error code != 0
        /// </summary>
        internal static void check(int number)
        {
            // Zero is the only success value; any other status, including negative ones, becomes
            // an exception.
            if (number != 0)
            {
                throw new ISegLibException(number);
            }
        }

        /// <summary>
        /// Converts error number to text message
        /// </summary>
        private static String FormatMessage(int number)
        {
            // Building the message calls back into the native library, so constructing this
            // exception makes a native call. For example, number 1101 gives "<native text> (error
            // code 1101)".
            return String.Format("{0} (error code {1})", ISegLib.GetErrorMessage(number), number);
        }
    }

    /// <summary>
    /// Error code returned by the SDK
    /// </summary>
    public enum ISegLibError
    {
        /// <summary>
        /// check treats 0 as success and throws for every other status; the listed values are the
        /// codes that also get a typed Code on the exception.
        /// </summary>
        NOERROR = 0,
        BADPARAM = 1101,
        BLANKIMAGE = 1114,
        BADIMAGE = 1115,
        INIT = 1116,
        FILE = 1117,
        MEMORY = 1120,
        NULLPARAM = 1121,
        OTHER = 1122,
        BADLICENSE = 1129,
        BADFORMAT = 1132,
        BADVALUE = 1133,
        BADTEMPLATE = 1135,
        READONLY = 1136,
        NOTDEFINED = 1137,
        NULLTEMPLATE = 1138,
        MOREFINGERS = 1160,
        LESSFINGERS = 1161
    }

    /// <summary>
    /// Image format
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>
        /// The numeric values are passed as int to the native format parameters. Within this class
        /// only BMP is ever passed, because SerializeImage always saves as BMP.
        /// </summary>
        BMP = 0,	    // BMP
        PNG = 1,        // PNG
        WSQ = 5,	    // WSQ
        JPEG2K = 6	    // JPEG2000
    };

    /// <summary>
    /// Segmentation options
    /// </summary>
    public enum SegmentationOptions
    {
        /// <summary>
        /// Cast to int for the native options parameter; RemoveBackgroundNoise always passes NONE,
        /// while SegmentFingerprints passes the caller's choice.
        /// </summary>
        NONE = 0,						
        NOISY_BACKGROUND = 1
    }

    /// <summary>
    /// Provides access to ISegLib.NET
    /// </summary>
    public class ISegLib
    {
        /// <summary>
        /// Minimum allowed image width
        /// </summary>
        public const int MIN_IMAGE_WIDTH = 90;
        /// <summary>
        /// Maximum allowed image width
        /// </summary>
        public const int MAX_IMAGE_WIDTH = 1800;
        /// <summary>
        /// Minimum allowed image height
        /// </summary>
        public const int MIN_IMAGE_HEIGHT = 90;
        /// <summary>
        /// Maximum allowed image height
        /// </summary>
        public const int MAX_IMAGE_HEIGHT = 1800;

        /// <summary>
        /// Serializes image to the byte buffer
        /// </summary>
        private static byte[] SerializeImage(Image image)
        {
            // The stream is disposed as soon as its bytes are copied out by ToArray.
            using (MemoryStream stream = new MemoryStream())
            {
                // Whatever the source format, the image is re-encoded as BMP, which is why every
                // ConvertToRaw call names ImageFormat.BMP.
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Computes length of a grayscale BMP image of given size
        /// </summary>
        private static int GrayBmpLength(int width, int height)
        {
            // BMP rows are padded to a multiple of 4 bytes, one byte per pixel for 8-bit
            // grayscale.
            int padding = width % 4;
            if (padding != 0)
            {
                padding = 4 - padding;
            }
            // 54 bytes of file and info headers plus a 256-entry, 4-byte palette (1024 bytes),
            // then the padded rows. Example: width 101, height 100 gives padding 3, rows of 104,
            // and 54 + 1024 + 10400 = 11478.
            return 54 + 1024 + (width + padding) * height;            
        }

        /// <summary>
        /// Computes length of a color BMP image of given size
        /// </summary>
        private static int ColorBmpLength(int width, int height)
        {
            // Multiplication binds before %, so this is (3*width) % 4 for 24-bit pixels. Example:
            // width 101 gives 303 % 4 = 3, so padding is 1.
            int padding = 3 * width % 4;
            if (padding != 0)
            {
                padding = 4 - padding;
            }
            // A 24-bit BMP has no palette, so only the 54 header bytes are added. Width 101 and
            // height 100 give 54 + 304*100 = 30454.
            return 54 + (3 * width + padding) * height;                  
        }

        /// <summary>
        /// Initializes the engine
        /// </summary>
        public static void Init()
        {
            ISegLibException.check(Dll.ISegLib_Init());
        }
        /// <summary>
        /// Terminates the engine
        /// </summary>
        public static void Terminate()
        {
            ISegLibException.check(Dll.ISegLib_Terminate());
        }
        /// <summary>
        /// Gets version of the SDK
        /// </summary>
        public static void GetVersion(out int major, out int minor)
        {
            ISegLibException.check(Dll.ISegLib_GetVersion(out major, out minor));
        }
        /// <summary>
        /// Converts error code to corresponding message
        /// </summary>
        public static String GetErrorMessage(int errcode)
        {
            // The returned pointer is read as an ANSI string; the native memory it points to is
            // not freed here.
            return Marshal.PtrToStringAnsi(Dll.ISegLib_GetErrorMessage(errcode));
        }

        /// <summary>
        /// Sets license content
        /// </summary>
        public static void SetLicenseContent(byte[] licenseContent)
        {
            // A null licenseContent throws NullReferenceException from .Length before any native
            // call.
            ISegLibException.check(Dll.ISegLib_SetLicenseContent(licenseContent, licenseContent.Length));
        }

        /// <summary>
        /// Computes image quality score
        /// </summary>
        public static int GetFingerprintQuality(Image image)
        {
            // The resolution is fixed at 500 and does not depend on the image's own DPI metadata.
            const int resolution = 500;

            int width, height;   
            byte[] data;         
            // The Image is first turned into raw grayscale pixels; width and height come from the
            // native conversion, not from the Image object.
            ConvertImageToRaw(image, out width, out height, out data);

            int quality;
            // The raw pixels are copied back into unmanaged memory because the native call takes a
            // pointer, not a managed array.
            using (BufferWrapper imageWrap = new BufferWrapper(data))
            {
                ISegLibException.check(Dll.ISegLib_GetImageQuality(width, height, resolution, imageWrap.Buffer, out quality));
                // Keeps the wrapper reachable until the native call has returned, so its finalizer
                // cannot free the buffer while native code still reads it.
                GC.KeepAlive(imageWrap);
            }
            return quality;
        }

        /// <summary>
        /// Computes intensity of fingerprint
        /// </summary>
        public static int GetImageIntensity(Image image)
        {
            int width, height;
            byte[] data;
            ConvertImageToRaw(image, out width, out height, out data);

            int intensity;
            using (BufferWrapper imageWrap = new BufferWrapper(data))
            {
                ISegLibException.check(Dll.ISegLib_GetImageIntensity(width, height, imageWrap.Buffer, out intensity));
                GC.KeepAlive(imageWrap);
            }
            return intensity;
        }

        /// <summary>
        /// Removes background noise from given fingerprint
        /// </summary>
        public static Image RemoveBackgroundNoise(Image image, int filterPower, byte bcgValue)
        {
            Image rawImageOut;

            int width, height;
            byte[] data;
            ConvertImageToRaw(image, out width, out height, out data);

            using (BufferWrapper imageWrap = new BufferWrapper(data))
            {
                // The output holds one byte per pixel with the same dimensions as the input, so
                // width*height bytes are allocated.
                using (BufferWrapper rawImage = new BufferWrapper(width * height))
                {
                    // Options are always NONE here; filterPower and bcgValue are passed through
                    // unchecked.
                    ISegLibException.check(Dll.ISegLib_RemoveBackgroundNoise(width, height, imageWrap.Buffer, filterPower, (int)SegmentationOptions.NONE, bcgValue, rawImage.Buffer));
                    // The result is converted while rawImage is still alive, because leaving the
                    // using block frees its native memory.
                    rawImageOut = ConvertRawToImage(rawImage.Data, width, height);
                    GC.KeepAlive(imageWrap);
                    GC.KeepAlive(rawImage);
                }
            }
            return rawImageOut;
        }

        /// <summary>
        /// Returns image quality score computed by the NFIQ algorithm
        /// </summary>
        public static int GetNFIQScore(Image image)
        {
            // Same fixed 500 resolution as GetFingerprintQuality; the two methods differ only in
            // the native scoring routine.
            const int resolution = 500;

            int width, height;
            byte[] data;
            ConvertImageToRaw(image, out width, out height, out data);

            int NFIQScore;
            using (BufferWrapper imageWrap = new BufferWrapper(data))
            {
                ISegLibException.check(Dll.ISegLib_NFIQScore(width, height, resolution, imageWrap.Buffer, out NFIQScore));
                GC.KeepAlive(imageWrap);
            }
            return NFIQScore;
        }

        /// <summary>
        /// Returns raw grayscale image from 
        /// </summary>
        public static void ConvertImageToRaw(Image image, out int width, out int height, out byte[] data)
        {
            // The input buffer holds the full BMP serialization, and its Size is passed as the
            // image length.
            using (BufferWrapper imageWrap = new BufferWrapper(SerializeImage(image)))
            {
                int dataLen = 0;
                // Passing IntPtr.Zero with dataLen 0 gets the raw size written into dataLen; width
                // and height are also filled in here.
                ISegLibException.check(Dll.ISegLib_ConvertToRaw(imageWrap.Buffer, imageWrap.Size, (int)ImageFormat.BMP, out width, out height, IntPtr.Zero, ref dataLen));

                using (BufferWrapper rawWrap = new BufferWrapper(dataLen))
                {
                    // Uses the same BMP bytes and the buffer sized by the previous call; dataLen
                    // and the dimensions are written again.
                    ISegLibException.check(Dll.ISegLib_ConvertToRaw(imageWrap.Buffer, imageWrap.Size, (int)ImageFormat.BMP, out width, out height, rawWrap.Buffer, ref dataLen));
                    // Data copies all Size bytes into a new managed array before the wrapper frees
                    // its memory at the end of the using block.
                    data = rawWrap.Data;
                    GC.KeepAlive(imageWrap);
                    GC.KeepAlive(rawWrap);
                }
            }
        }

        /// <summary>
        /// Performs conversion from raw grayscale image format to image 
        /// </summary>
        public static Image ConvertRawToImage(byte[] data, int width, int height)
        {
            // The output size is computed up front as an 8-bit BMP with palette instead of being
            // asked from the library.
            int length = GrayBmpLength(width, height);
            // If data is null, the wrapper allocates nothing and Buffer returns IntPtr.Zero to the
            // native call.
            using (BufferWrapper rawWrap = new BufferWrapper(data))
            {
                using (BufferWrapper imageWrap = new BufferWrapper(length))
                {
                    ISegLibException.check(Dll.ISegLib_ConvertRawToImage(rawWrap.Buffer, width, height, imageWrap.Buffer, (int)ImageFormat.BMP, 0, ref length));
                    // The whole buffer is decoded, not just the returned length; the MemoryStream
                    // is handed to Bitmap and not disposed here.
                    Image image = new Bitmap(new MemoryStream(imageWrap.Data));
                    GC.KeepAlive(rawWrap);
                    GC.KeepAlive(imageWrap);
                    return image;
                }
            }
        }

        /// <summary>
        /// Performs fingerprint segmentation from input image
        /// </summary>
        /// <param name="image">Input image</param>
        /// <param name="expectedFingersCount">Expected fingers count on image</param>
        /// <param name="minFingersCount">Minimal fingers count on image (minimal number of fingerprints)</param>
        /// <param name="maxFingersCount">Maximal fingers count on image (maximum number of fingerprints)</param>
        /// <param name="maxRotation">Maximał rotation of the fingers on image in percentage</param>
        /// <param name="options">Settings of parsing input image</param>
        /// <param name="segmentedFingersCount">Returns segmented fingers count</param>
        /// <param name="globalAngle">Returns global finger angle</param>
        /// <param name="boxedImage">Returns image with boxes drawn as BMP of color image format</param>
        /// <param name="fingerRectangles">Returns fingers rectangles</param>
        /// <param name="outWidth">Width of output fingers</param>
        /// <param name="outHeight">Height of output fingers</param>
        /// <param name="fpImages">Returns collection of fingers as grayscale images</param>
        public static void SegmentFingerprints(Image image,
                                                int expectedFingersCount,
                                                int minFingersCount,
                                                int maxFingersCount,
                                                int maxRotation,
                                                SegmentationOptions options,
                                                out int segmentedFingersCount,
                                                out int globalAngle,
                                                out Image boxedImage,
                                                out Point[][] fingerRectangles,
                                                int outWidth,
                                                int outHeight,
                                                out Image[] fpImages)
        {
            // Resolution is fixed at 500 for segmentation as for the quality methods.
            const int resolution = 500;

            int width, height;
            byte[] data;
            ConvertImageToRaw(image, out width, out height, out data);

            using (BufferWrapper imageWrap = new BufferWrapper(data))
            {
                // The boxed output is sized as a 24-bit BMP of the input's dimensions, since it
                // carries colored boxes.
                using (BufferWrapper boxedWrap = new BufferWrapper(ColorBmpLength(width, height)))
                {
                    // Four finger buffers of outWidth*outHeight bytes are allocated whether or not
                    // that many fingers are found.
                    using (BufferWrapper out1Wrap = new BufferWrapper(outWidth * outHeight))
                    {
                        using (BufferWrapper out2Wrap = new BufferWrapper(outWidth * outHeight))
                        {
                            using (BufferWrapper out3Wrap = new BufferWrapper(outWidth * outHeight))
                            {
                                using (BufferWrapper out4Wrap = new BufferWrapper(outWidth * outHeight))
                                {

                                    // Starts as the full capacity of the boxed buffer and is
                                    // passed by ref to the native call.
                                    int boxedLength = boxedWrap.Size;

                                    // Each box takes 8 ints, four corners as x,y pairs. For finger
                                    // i = 2 the corners come from roundingBoxes[16] to [23].
                                    int[] roundingBoxes = new int[4 * 8];	// max. 4 boxes expected

                                    int feedback;
                                    // The background value passed to the native call is fixed at
                                    // 255 here; expectedFingersCount and the min/max limits go
                                    // through unchanged.
                                    ISegLibException.check(Dll.ISegLib_SegmentFingerprints(
                                                                        width, height, resolution, imageWrap.Buffer,
                                                                        expectedFingersCount, minFingersCount, maxFingersCount,
                                                                        maxRotation, (int)options,
                                                                        out segmentedFingersCount, out globalAngle,
                                                                        roundingBoxes,
                                                                        boxedWrap.Buffer, ref boxedLength,
                                                                        outWidth, outHeight,
                                                                        out1Wrap.Buffer, out2Wrap.Buffer, out3Wrap.Buffer, out4Wrap.Buffer,
                                                                        255, out feedback));


                                    // Decodes all boxedWrap.Size bytes; boxedLength, as updated by
                                    // the native call, is not used.
                                    boxedImage = new Bitmap(new MemoryStream(boxedWrap.Data));

                                    // The array length follows the count the library reports, and
                                    // slots start as null.
                                    fpImages = new Image[segmentedFingersCount];
                                    for (int i = 0; i < segmentedFingersCount; i++)
                                    {
                                        fpImages[i] = null;
                                    }

                                    if (segmentedFingersCount > 0)
                                    {
                                        // Each of the four output buffers maps in order to
                                        // fpImages[0] to [3], and each is converted as a grayscale
                                        // raw image of outWidth by outHeight.
                                        fpImages[0] = ConvertRawToImage(out1Wrap.Data, outWidth, outHeight);
                                    }
                                    if (segmentedFingersCount > 1)
                                    {
                                        fpImages[1] = ConvertRawToImage(out2Wrap.Data, outWidth, outHeight);
                                    }
                                    if (segmentedFingersCount > 2)
                                    {
                                        fpImages[2] = ConvertRawToImage(out3Wrap.Data, outWidth, outHeight);
                                    }
                                    if (segmentedFingersCount > 3)
                                    {
                                        fpImages[3] = ConvertRawToImage(out4Wrap.Data, outWidth, outHeight);
                                    }

                                    // Each finger gets four points in the order the library wrote
                                    // them into roundingBoxes.
                                    fingerRectangles = new Point[segmentedFingersCount][];
                                    for (int i = 0; i < segmentedFingersCount; i++)
                                    {
                                        fingerRectangles[i] = new Point[4];
                                        // Corner k of finger i is (roundingBoxes[8*i + 2*k],
                                        // roundingBoxes[8*i + 2*k + 1]); for i = 1 the first
                                        // corner is (roundingBoxes[8], roundingBoxes[9]).
                                        fingerRectangles[i][0] = new Point(roundingBoxes[8 * i], roundingBoxes[8 * i + 1]);
                                        fingerRectangles[i][1] = new Point(roundingBoxes[8 * i + 2], roundingBoxes[8 * i + 3]);
                                        fingerRectangles[i][2] = new Point(roundingBoxes[8 * i + 4], roundingBoxes[8 * i + 5]);
                                        fingerRectangles[i][3] = new Point(roundingBoxes[8 * i + 6], roundingBoxes[8 * i + 7]);
                                    }
                                    // All six wrappers are kept alive past the native call and the
                                    // copies made from their Data, before the nested using blocks
                                    // free them in reverse order.
                                    GC.KeepAlive(imageWrap);
                                    GC.KeepAlive(boxedWrap);
                                    GC.KeepAlive(out1Wrap);
                                    GC.KeepAlive(out2Wrap);
                                    GC.KeepAlive(out3Wrap);
                                    GC.KeepAlive(out4Wrap);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performs (visual) image quality appraisal of given image
        /// </summary>
        public static Image GetQualityImage(Image image, out int activePixelsCount)
        {
            // Same fixed 500 resolution passed to the quality info routine.
            const int resolution = 500;

            using (BufferWrapper imageWrap = new BufferWrapper(SerializeImage(image)))
            {
                int width, height;
                byte[] data;
                // The raw pixels come from the Image again through ConvertImageToRaw, separately
                // from the BMP bytes held in imageWrap.
                ConvertImageToRaw(image, out width, out height, out data);

                int bmpLen = 0;
                using (BufferWrapper rawWrap = new BufferWrapper(data))
                {
                    // The first call gets the BMP size: no output buffer and bmpLen 0, with bmpLen
                    // written back. activePixelsCount is set here and again by the next call.
                    ISegLibException.check(Dll.ISegLib_GetImageQualityInfo(width, height, resolution, rawWrap.Buffer, IntPtr.Zero, ref bmpLen, out activePixelsCount));

                    using (BufferWrapper colorBmpWrap = new BufferWrapper(bmpLen))
                    {
                        // The second call fills a buffer of exactly the size from the first call;
                        // the color BMP it produces is decoded into the returned Image.
                        ISegLibException.check(Dll.ISegLib_GetImageQualityInfo(width, height, resolution, rawWrap.Buffer, colorBmpWrap.Buffer, ref bmpLen, out activePixelsCount));
                        Image bmpImage = new Bitmap(new MemoryStream(colorBmpWrap.Data));
                        GC.KeepAlive(imageWrap);
                        GC.KeepAlive(rawWrap);
                        GC.KeepAlive(colorBmpWrap);
                        return bmpImage;
                    }
                }
            }
        }
    }
}
