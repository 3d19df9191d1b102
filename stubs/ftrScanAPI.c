/*
 * Stand-in for ftrScanAPI.dll, the native library of a fingerprint scanner. The device itself is
 * not rebuilt: this plain stand-in simulates one scanner on USB interface 0 so that the calls
 * declared in FutronicSDKWrapper.Wrapper can run. It draws a synthetic finger (dark rings in an
 * oval on white) instead of reading a sensor. Each failure returns false or 0 and sets errno,
 * which .NET hands to Marshal.GetLastWin32Error: EINVAL for a bad handle or argument, ENODEV
 * for no device, EBUSY for a device in use.
 */
#include <errno.h>
#include <math.h>
#include <stdio.h>
#include <string.h>

#define DEVICE_INTERFACE 0
#define IMAGE_WIDTH 320
#define IMAGE_HEIGHT 480
#define EXT_MEMORY_SIZE 256

static int base_interface = 0;
static int device_open = 0;
/* The open device's handle is the address of its state: pointer-sized, as a real handle is. */
#define DEVICE_HANDLE ((void *)&device_open)
static unsigned int device_flags = 0;
static unsigned char ext_memory[EXT_MEMORY_SIZE];
static unsigned char green_diode = 0, red_diode = 0;

static int fail(int error)
{
    errno = error;
    return 0;
}

/* True for the handle of the open device, else false with errno EINVAL. */
static int check_handle(void *handle)
{
    if (!device_open || handle != DEVICE_HANDLE)
    {
        return fail(EINVAL);
    }
    return 1;
}

/* Opens the device on nInterface and returns its handle, or NULL. */
static void *open_on(int nInterface)
{
    if (nInterface != DEVICE_INTERFACE)
    {
        fail(ENODEV);
        return NULL;
    }
    if (device_open)
    {
        fail(EBUSY);
        return NULL;
    }
    device_open = 1;
    return DEVICE_HANDLE;
}

/* Draws the finger: rings whose contrast grows with dose, or near black with the light off. */
static void draw_finger(unsigned char *pBuffer, int dose)
{
    int x, y;
    for (y = 0; y < IMAGE_HEIGHT; y++)
    {
        for (x = 0; x < IMAGE_WIDTH; x++)
        {
            double dx = (x - IMAGE_WIDTH / 2) / 110.0, dy = (y - IMAGE_HEIGHT / 2) / 180.0;
            unsigned char gray = 255;
            if (dose == 0)
            {
                gray = (unsigned char)((x * 7 + y * 13) % 9);
            }
            else if (dx * dx + dy * dy <= 1.0)
            {
                double r = sqrt((double)(x - IMAGE_WIDTH / 2) * (x - IMAGE_WIDTH / 2) + (double)(y - IMAGE_HEIGHT / 2) * (y - IMAGE_HEIGHT / 2));
                gray = (unsigned char)(200 - 25 * dose + (15 + 20 * dose) * cos(r * 2 * M_PI / 9));
            }
            pBuffer[y * IMAGE_WIDTH + x] = gray;
        }
    }
}

void *ftrScanOpenDevice(void)
{
    return open_on(base_interface);
}

void ftrScanCloseDevice(void *ftrHandle)
{
    if (check_handle(ftrHandle))
    {
        device_open = 0;
    }
}

int ftrScanGetInterfaces(unsigned int *pInterfaceList)
{
    if (pInterfaceList == NULL)
    {
        return fail(EINVAL);
    }
    memset(pInterfaceList, 0, 32 * sizeof(unsigned int));
    pInterfaceList[DEVICE_INTERFACE] = !device_open;
    return 1;
}

int ftrSetBaseInterface(int nBaseInterface)
{
    if (nBaseInterface < 0 || nBaseInterface > 127)
    {
        return fail(EINVAL);
    }
    base_interface = nBaseInterface;
    return 1;
}

int ftrGetBaseInterfaceNumber(void)
{
    return base_interface;
}

void *ftrScanOpenDeviceOnInterface(int nInterface)
{
    return open_on(nInterface);
}

int ftrScanSetOptions(void *ftrHandle, unsigned int dwMask, unsigned int dwFlags)
{
    if (!check_handle(ftrHandle))
    {
        return 0;
    }
    device_flags = (device_flags & ~dwMask) | (dwFlags & dwMask);
    return 1;
}

int ftrScanGetOptions(void *ftrHandle, unsigned int *lpdwFlags)
{
    if (!check_handle(ftrHandle) || lpdwFlags == NULL)
    {
        return fail(EINVAL);
    }
    *lpdwFlags = device_flags;
    return 1;
}

int ftrScanGetDeviceInfo(void *ftrHandle, char *pDeviceInfo)
{
    if (!check_handle(ftrHandle) || pDeviceInfo == NULL)
    {
        return fail(EINVAL);
    }
    sprintf(pDeviceInfo, "Stand-in scanner on interface %d, %dx%d", DEVICE_INTERFACE, IMAGE_WIDTH, IMAGE_HEIGHT);
    return 1;
}

int ftrScanGetImageSize(void *ftrHandle, int *pImageSize)
{
    if (!check_handle(ftrHandle) || pImageSize == NULL)
    {
        return fail(EINVAL);
    }
    pImageSize[0] = IMAGE_WIDTH;
    pImageSize[1] = IMAGE_HEIGHT;
    pImageSize[2] = IMAGE_WIDTH * IMAGE_HEIGHT;
    return 1;
}

int ftrScanGetImage(void *ftrHandle, int nDose, unsigned char *pBuffer)
{
    if (!check_handle(ftrHandle) || nDose < 1 || nDose > 4 || pBuffer == NULL)
    {
        return fail(EINVAL);
    }
    draw_finger(pBuffer, nDose);
    return 1;
}

int ftrScanGetDarkImage(void *ftrHandle, unsigned char *pBuffer)
{
    if (!check_handle(ftrHandle) || pBuffer == NULL)
    {
        return fail(EINVAL);
    }
    draw_finger(pBuffer, 0);
    return 1;
}

int ftrScanIsFingerPresent(void *ftrHandle, unsigned int pFrameParameters)
{
    return check_handle(ftrHandle);
}

int ftrScanGetFrame(void *ftrHandle, unsigned char *pBuffer, const char *pFrameParameters)
{
    return ftrScanGetImage(ftrHandle, 4, pBuffer);
}

int ftrScanSaveExtMemory(void *ftrHandle, unsigned char *pBuffer, int nOffset, int nCount)
{
    if (!check_handle(ftrHandle) || pBuffer == NULL || nOffset < 0 || nCount < 0 || nCount > EXT_MEMORY_SIZE - nOffset)
    {
        return fail(EINVAL);
    }
    memcpy(ext_memory + nOffset, pBuffer, nCount);
    return 1;
}

int ftrScanSetDiodesStatus(void *ftrHandle, unsigned char greenDiodeStatus, unsigned char redDiodeStatus)
{
    if (!check_handle(ftrHandle))
    {
        return 0;
    }
    green_diode = greenDiodeStatus;
    red_diode = redDiodeStatus;
    return 1;
}
