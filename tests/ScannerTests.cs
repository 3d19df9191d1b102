/*
 * Checks the scanner wrapper's open, close, interface, option, capture and memory calls, with
 * failures read through Marshal.GetLastWin32Error as errno values. xUnit builds a new instance for
 * each test, so the field initializer opens interface 0 before every test and Dispose closes it
 * afterwards. A test that changes the base interface sets it back to 0 in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using FutronicSDKWrapper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Scanner jobs S1 to S11 through Wrapper and the stand-in device. The device is one per
    /// process, so every scanner test stays in this class; each opens it on interface 0 first and
    /// closes it after.
    /// </summary>
    public class ScannerTests : IDisposable
    {
        /// <summary>
        /// Standard errno values for an invalid argument, no such device and a busy device.
        /// </summary>
        private const int EINVAL = 22, ENODEV = 19, EBUSY = 16;

        private readonly IntPtr handle = Wrapper.ftrScanOpenDeviceOnInterface(0);

        public void Dispose()
        {
            Wrapper.ftrScanCloseDevice(handle);
        }

        [Fact]
        public void OpenDevice_OnBaseInterface_ClosesAndOpensAgain()
        {
            Wrapper.ftrScanCloseDevice(handle);
            IntPtr first = Wrapper.ftrScanOpenDevice();
            Assert.NotEqual(IntPtr.Zero, first);
            Assert.True(Wrapper.ftrScanIsFingerPresent(first, 0));
            Wrapper.ftrScanCloseDevice(first);
            // Reopening the closed device returns the same handle value.
            Assert.Equal(first, Wrapper.ftrScanOpenDevice());
        }

        [Fact]
        public void Interfaces_ListFreeOnes_AndBaseInterfaceIsKept()
        {
            uint[] list = new uint[32];
            Assert.True(Wrapper.ftrScanGetInterfaces(list));
            // A zero first entry while interface 0 is open and a nonzero one after it is closed:
            // the list reports free interfaces.
            Assert.Equal(0u, list[0]);
            Wrapper.ftrScanCloseDevice(handle);
            Assert.True(Wrapper.ftrScanGetInterfaces(list));
            Assert.NotEqual(0u, list[0]);

            Assert.True(Wrapper.ftrSetBaseInterface(5));
            try
            {
                Assert.Equal(5, Wrapper.ftrGetBaseInterfaceNumber());
                // No device sits on interface 5, so opening on the base interface fails with
                // ENODEV.
                Assert.Equal(IntPtr.Zero, Wrapper.ftrScanOpenDevice());
                Assert.Equal(ENODEV, Marshal.GetLastWin32Error());
                // 128 is refused with EINVAL, and the base interface stays at 5.
                Assert.False(Wrapper.ftrSetBaseInterface(128));
                Assert.Equal(EINVAL, Marshal.GetLastWin32Error());
                Assert.Equal(5, Wrapper.ftrGetBaseInterfaceNumber());
            }
            finally
            {
                Wrapper.ftrSetBaseInterface(0);
            }
        }

        [Fact]
        public void OpenDeviceOnInterface_FailsForNoDeviceAndForDeviceInUse()
        {
            Assert.NotEqual(IntPtr.Zero, handle);
            // Interface 0 is already held by handle, so a second open fails with EBUSY.
            Assert.Equal(IntPtr.Zero, Wrapper.ftrScanOpenDeviceOnInterface(0));
            Assert.Equal(EBUSY, Marshal.GetLastWin32Error());
            Assert.Equal(IntPtr.Zero, Wrapper.ftrScanOpenDeviceOnInterface(3));
            Assert.Equal(ENODEV, Marshal.GetLastWin32Error());
        }

        [Fact]
        public void Options_AreSetUnderMask_AndReadBack()
        {
            Assert.True(Wrapper.ftrScanSetOptions(handle, 0xFFFFFFFF, 0x0F));
            // Only bits under the mask change: 0xF1 & 0x03 = 0x01 is set, and 0x0F & ~0x03 = 0x0C
            // is kept, giving 0x0D.
            Assert.True(Wrapper.ftrScanSetOptions(handle, 0x03, 0xF1));
            uint flags = 0;
            Assert.True(Wrapper.ftrScanGetOptions(handle, ref flags));
            Assert.Equal(0x0Du, flags);
        }

        [Fact]
        public void DeviceInfo_NamesInterfaceAndSize()
        {
            // The capacity of 64 bounds the text the call can write.
            StringBuilder info = new StringBuilder(64);
            Assert.True(Wrapper.ftrScanGetDeviceInfo(handle, info));
            Assert.Contains("interface 0, 320x480", info.ToString());
        }

        [Fact]
        public void ImageSize_GivesWidthHeightAndTotal()
        {
            int[,,] size = new int[1, 1, 3];
            Assert.True(Wrapper.ftrScanGetImageSize(handle, size));
            Assert.Equal(new[] { 320, 480, 320 * 480 }, new[] { size[0, 0, 0], size[0, 0, 1], size[0, 0, 2] });
        }

        [Fact]
        public void Capture_ContrastGrowsWithDose_DarkImageIsNearBlack()
        {
            byte[] low = new byte[320 * 480], high = new byte[320 * 480], frame = new byte[320 * 480], dark = new byte[320 * 480];
            Assert.True(Wrapper.ftrScanGetImage(handle, 1, low));
            Assert.True(Wrapper.ftrScanGetImage(handle, 4, high));
            // The corner pixel lies outside the finger and stays white at the low dose.
            Assert.Equal(255, low[0]);
            Assert.True(Contrast(high) > Contrast(low) && Contrast(low) > 40);
            // Passing null for the last argument still yields a frame with contrast.
            Assert.True(Wrapper.ftrScanGetFrame(handle, frame, null));
            Assert.True(Contrast(frame) > 40);
            Assert.True(Wrapper.ftrScanGetDarkImage(handle, dark));
            // Every byte of the dark image must be below 16.
            Assert.True(Array.TrueForAll(dark, b => b < 16));

            // Dose 5 is out of range.
            Assert.False(Wrapper.ftrScanGetImage(handle, 5, low));
            Assert.Equal(EINVAL, Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Spread of gray values along the row through the middle of the finger.
        /// </summary>
        private static int Contrast(byte[] image)
        {
            int min = 255, max = 0;
            // Row 240 is the middle of the 480-row image; columns 100 to 219 span its centre
            // across the 320-pixel width.
            for (int x = 100; x < 220; x++)
            {
                min = Math.Min(min, image[240 * 320 + x]);
                max = Math.Max(max, image[240 * 320 + x]);
            }
            return max - min;
        }

        [Fact]
        public void FingerPresent_ForOpenDevice()
        {
            Assert.True(Wrapper.ftrScanIsFingerPresent(handle, 0));
        }

        [Fact]
        public void ExtMemory_WritesInsideAndRefusesOutside()
        {
            byte[] data = { 1, 2, 3, 4 };
            // A write from offset 252 to 256 is accepted while one ending at 257 is refused, so
            // the writable area ends at byte 256.
            Assert.True(Wrapper.ftrScanSaveExtMemory(handle, data, 252, 4));
            Assert.False(Wrapper.ftrScanSaveExtMemory(handle, data, 253, 4));
            Assert.Equal(EINVAL, Marshal.GetLastWin32Error());
            // A negative offset is refused with EINVAL as well.
            Assert.False(Wrapper.ftrScanSaveExtMemory(handle, data, -1, 2));
            Assert.Equal(EINVAL, Marshal.GetLastWin32Error());
        }

        [Fact]
        public void Diodes_AreSwitched()
        {
            Assert.True(Wrapper.ftrScanSetDiodesStatus(handle, 255, 0));
            Assert.True(Wrapper.ftrScanSetDiodesStatus(handle, 0, 255));
        }

        [Fact]
        public void ClosedHandle_FailsWithEinval()
        {
            Wrapper.ftrScanCloseDevice(handle);
            // After closing, calls on the handle fail with EINVAL; Dispose still closes it once
            // more after the test.
            Assert.False(Wrapper.ftrScanIsFingerPresent(handle, 0));
            Assert.Equal(EINVAL, Marshal.GetLastWin32Error());
            Assert.False(Wrapper.ftrScanSetOptions(handle, 1, 1));
            Assert.Equal(EINVAL, Marshal.GetLastWin32Error());
        }
    }
}
