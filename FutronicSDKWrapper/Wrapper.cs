using System;
using System.Runtime.InteropServices;

/// <summary>
/// Marshalling class for FUTRONIC-SDKFTRAPI
/// </summary>
namespace FutronicSDKWrapper
{
    /// <summary>
    /// Declarations only: each method calls straight into ftrScanAPI.dll, which must be findable on
    /// the DLL search path at first call, or a DllNotFoundException is thrown then, not at load.
    /// SetLastError is set on every import, so after a false or zero return
    /// Marshal.GetLastWin32Error must be read right away, before any other interop call overwrites
    /// it. The bool returns marshal as a 4-byte Win32 BOOL. A device handle is pointer-sized, so
    /// it is an IntPtr from both open methods and in every method that takes it. Byte buffers
    /// carry no length argument, so the caller must size them before the call,
    /// for instance from the image size, because the native side writes without knowing the array's
    /// length.
    /// </summary>
    public class Wrapper 
    {
        /// <summary>
        /// Opens first device, returns "device handle" that must be passed as first param to subsequent functions
        /// </summary>
        /// <returns>Non-zero on success</returns>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern IntPtr ftrScanOpenDevice();

        /// <summary>
        /// Closes the handle, which was returned by ftScanOpen.
        /// </summary>
        /// <param name="ftrHandle">A handle of the device which was previously opened by ftrScanOpenDevice().</param>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern void ftrScanCloseDevice(IntPtr ftrHandle);

        /// <summary>
        /// Enumeration of all available USB interfaces. 
        /// If an interface (i.e. a device connected to a number of interface) is already in use the function's list will not contain that interface's number.
        /// </summary>
        /// <param name="pInterfaceList">A pointer to an area of memory, where the list of available USB interfaces will be returned. 
        /// Each element in the list is a DWORD that refers to a corresponding USB interface. List's size must not be less than 127 bytes.</param>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern bool ftrScanGetInterfaces(
            uint[] pInterfaceList //[IN,OUT]
            );

        /// <summary>
        /// ftrSetBaseInterface
        /// </summary>
        /// <param name="nBaseInterface">An integer value that defines a number of the USB interface.</param>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern bool ftrSetBaseInterface(
            int nBaseInterface  //[IN]
            );

        /// <summary>
        /// ftrGetBaseInterfaceNumber
        /// return value: Integer
        /// </summary>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern int ftrGetBaseInterfaceNumber();
                
        /// <summary>
        /// Opens the specific device, returns "device handle" that must be passed as first param to subsequent functions
        /// </summary>
        /// <param name="nInterface">An integer value that determines the USB interface number and the device to be opened. 
        /// This value is typically returned by the ftScanGetInterfaces function.</param>
        /// <returns>Non-zero on success</returns>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern IntPtr ftrScanOpenDeviceOnInterface(
            int nInterface  //[IN]
            );
        
        /// <summary>
        /// ftrScanSetOptions
        /// </summary>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern bool ftrScanSetOptions(
            IntPtr ftrHandle, //[IN]
            uint dwMask,    //[IN]
            uint dwFlags    //[IN]
            );

        /// <summary>
        /// ftrScanGetOptions
        /// </summary>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern bool ftrScanGetOptions(
            IntPtr ftrHandle, //[IN]
            ref uint lpdwFlags  //[IN,OUT]
            );

        /// <summary>
        /// ftrScanGetDeviceInfo
        /// </summary>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern bool ftrScanGetDeviceInfo(
            IntPtr ftrHandle,         //[IN]     
            System.Text.StringBuilder pDeviceInfo      //[IN,OUT] 
            );

        /// <summary>
        /// Returns the scanned image size
        /// </summary>
        /// <param name="ftrHandle">A device handle that has been returned by the ftrScanOpen function.</param>
        /// <param name="pImageSize">A pointer to PTRSCAN_IMAGE_SIZE structure, where the image's width and height will be returned.</param>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern bool ftrScanGetImageSize(
            IntPtr ftrHandle,       //[IN] 
            int[,,] pImageSize      //[IN,OUT] 
            );	

        /// <summary>
        /// ftrScanGetImage
        /// </summary>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern bool ftrScanGetImage(
            IntPtr ftrHandle,   //[IN] 
            int nDose,          //[IN] 
            byte[] pBuffer      //[IN,OUT] 
            );

        
        /// <summary>
        /// ftrScanGetDarkImage
        /// </summary>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern bool ftrScanGetDarkImage(
            IntPtr ftrHandle, //[IN] 
            byte[] pBuffer  //[IN,OUT] 
            );

        /// <summary>
        /// ftrScanIsFingerPresent
        /// </summary>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern bool ftrScanIsFingerPresent(
            IntPtr ftrHandle,       //[IN] 
            uint pFrameParameters   //[IN] 
            ); 

        /// <summary>
        /// ftrScanGetFrame
        /// </summary>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern bool ftrScanGetFrame(
            IntPtr ftrHandle,       //[IN] 
            byte[] pBuffer,         //[IN,OUT] 
            string pFrameParameters //[IN] 
            );

        /// <summary>
        /// ftrScanSaveExtMemory
        /// </summary>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern bool ftrScanSaveExtMemory(IntPtr ftrHandle, byte[] pBuffer, int nOffset, int nCount);

        /// <summary>
        /// ftrScanSetDiodesStatus
        /// </summary>
        [DllImport("ftrScanAPI.dll", SetLastError=true)]
        public static extern bool ftrScanSetDiodesStatus(IntPtr ftrHandle, byte greenDiodeStatus, byte redDiodeStatus);
    }

    /// <summary>
    /// Mirrors a native structure, so field order and types set its memory layout. As a C# struct
    /// it defaults to sequential layout: three 4-byte ints, 12 bytes in all, with no padding.
    /// Reordering, removing or retyping a field changes the offsets the native side expects.
    /// </summary>
    public struct _FTRSCAN_IMAGE_SIZE
    {
        /// <summary>
        /// Image width, first field at offset 0.
        /// </summary>
        public int nWidth;
        /// <summary>
        /// Image height, at offset 4.
        /// </summary>
        public int nHeight;
        /// <summary>
        /// Total image size, at offset 8. It is reported by the device rather than computed here,
        /// so it is better taken as the buffer length than worked out from width and height.
        /// </summary>
        public int nImageSize;
    }
}
