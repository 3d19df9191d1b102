/*
 * Stand-in for iseglib.dll, the native fingerprint segmentation library, which can't be had here.
 * A small working replacement, one function per entry point of Fenlaza.ISegLib.Dll: it converts
 * BMP to raw 8-bit gray and back, and judges and segments a raw image with a block reading of its
 * own (16x16 blocks; a block is fingerprint where the standard deviation of its gray values reaches
 * a threshold). Its scores are its own, not those of the real library. Each entry point returns 0
 * or an ISegLibError number. The licence check always refuses.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>

enum
{
    NOERROR = 0, BADPARAM = 1101, BLANKIMAGE = 1114, BADIMAGE = 1115, INIT = 1116, FILE_ = 1117,
    MEMORY = 1120, NULLPARAM = 1121, OTHER = 1122, BADLICENSE = 1129, BADFORMAT = 1132,
    BADVALUE = 1133, BADTEMPLATE = 1135, READONLY = 1136, NOTDEFINED = 1137, NULLTEMPLATE = 1138,
    MOREFINGERS = 1160, LESSFINGERS = 1161
};

#define FORMAT_BMP 0
#define NOISY_BACKGROUND 1
#define MIN_SIZE 90
#define MAX_SIZE 1800
#define BLOCK 16
#define FOREGROUND_DEVIATION 20
#define GOOD_DEVIATION 40
#define MIN_FINGER_BLOCKS 4
#define MAX_FINGERS 4

static int started = 0;

int ISegLib_Init(void)
{
    started = 1;
    return NOERROR;
}

int ISegLib_Terminate(void)
{
    if (!started)
    {
        return INIT;
    }
    started = 0;
    return NOERROR;
}

int ISegLib_GetVersion(int *majorVersion, int *minorVersion)
{
    if (majorVersion == NULL || minorVersion == NULL)
    {
        return NULLPARAM;
    }
    *majorVersion = 1;
    *minorVersion = 0;
    return NOERROR;
}

const char *ISegLib_GetErrorMessage(int errcode)
{
    switch (errcode)
    {
    case NOERROR: return "No error";
    case BADPARAM: return "Bad parameter";
    case BLANKIMAGE: return "Blank image: no fingerprint found";
    case BADIMAGE: return "Bad or unsupported image";
    case INIT: return "Engine not initialized";
    case FILE_: return "File error";
    case MEMORY: return "Buffer too small or out of memory";
    case NULLPARAM: return "Null parameter";
    case OTHER: return "Other error";
    case BADLICENSE: return "Bad license";
    case BADFORMAT: return "Unsupported image format";
    case BADVALUE: return "Bad value";
    case BADTEMPLATE: return "Bad template";
    case READONLY: return "Read-only value";
    case NOTDEFINED: return "Not defined";
    case NULLTEMPLATE: return "Null template";
    case MOREFINGERS: return "More fingers than allowed";
    case LESSFINGERS: return "Fewer fingers than required";
    default: return "Unknown error";
    }
}

int ISegLib_SetLicenseContent(const unsigned char *licenseContent, int length)
{
    return BADLICENSE;
}

static unsigned int read_le(const unsigned char *p, int bytes)
{
    unsigned int value = 0;
    while (bytes-- > 0)
    {
        value = (value << 8) | p[bytes];
    }
    return value;
}

static void write_le(unsigned char *p, unsigned int value, int bytes)
{
    while (bytes-- > 0)
    {
        *p++ = (unsigned char)value;
        value >>= 8;
    }
}

static int bmp_stride(int width, int bits)
{
    return (width * bits + 31) / 32 * 4;
}

static int bmp_length(int width, int height, int bits)
{
    return 54 + (bits == 8 ? 1024 : 0) + bmp_stride(width, bits) * height;
}

/* Writes the headers of a bottom-up BMP of 8 (with a gray palette) or 24 bits a pixel and clears
   its pixels; returns where they start. */
static unsigned char *write_bmp_header(unsigned char *bmp, int width, int height, int bits)
{
    int offset = bmp_length(width, height, bits) - bmp_stride(width, bits) * height, i;
    memset(bmp, 0, 54);
    bmp[0] = 'B';
    bmp[1] = 'M';
    write_le(bmp + 2, bmp_length(width, height, bits), 4);
    write_le(bmp + 10, offset, 4);
    write_le(bmp + 14, 40, 4);
    write_le(bmp + 18, width, 4);
    write_le(bmp + 22, height, 4);
    write_le(bmp + 26, 1, 2);
    write_le(bmp + 28, bits, 2);
    write_le(bmp + 34, bmp_stride(width, bits) * height, 4);
    write_le(bmp + 38, 19685, 4);
    write_le(bmp + 42, 19685, 4);
    if (bits == 8)
    {
        write_le(bmp + 46, 256, 4);
        for (i = 0; i < 256; i++)
        {
            memset(bmp + 54 + 4 * i, i, 3);
            bmp[54 + 4 * i + 3] = 0;
        }
    }
    memset(bmp + offset, 0, bmp_stride(width, bits) * height);
    return bmp + offset;
}

int ISegLib_ConvertToRaw(const unsigned char *image, int imageLength, int imageFormat,
                         int *width, int *height, unsigned char *rawImage, int *rawImageLength)
{
    unsigned int offset, bits, colors, palette;
    int w, h, stride, x, y;
    if (!started)
    {
        return INIT;
    }
    if (image == NULL || width == NULL || height == NULL || rawImageLength == NULL)
    {
        return NULLPARAM;
    }
    if (imageFormat != FORMAT_BMP)
    {
        return BADFORMAT;
    }
    if (imageLength < 54 || image[0] != 'B' || image[1] != 'M' || read_le(image + 14, 4) < 40)
    {
        return BADIMAGE;
    }
    offset = read_le(image + 10, 4);
    w = (int)read_le(image + 18, 4);
    h = (int)read_le(image + 22, 4);
    bits = read_le(image + 28, 2);
    palette = 14 + read_le(image + 14, 4);
    colors = read_le(image + 46, 4) ? read_le(image + 46, 4) : 256;
    if (w <= 0 || w > imageLength || h == 0 || h < -imageLength || read_le(image + 30, 4) != 0
        || (bits != 8 && bits != 24 && bits != 32) || (bits == 8 && (colors > 256 || palette + 4 * colors > offset)))
    {
        return BADIMAGE;
    }
    stride = bmp_stride(w, bits);
    if ((long long)offset + (long long)stride * abs(h) > imageLength)
    {
        return BADIMAGE;
    }
    *width = w;
    *height = abs(h);
    if (rawImage == NULL)
    {
        *rawImageLength = w * abs(h);
        return NOERROR;
    }
    if (*rawImageLength < w * abs(h))
    {
        return MEMORY;
    }
    for (y = 0; y < abs(h); y++)
    {
        /* rows are stored bottom-up unless the height is negative */
        const unsigned char *row = image + offset + (long long)stride * (h > 0 ? h - 1 - y : y);
        for (x = 0; x < w; x++)
        {
            const unsigned char *bgr = row + x * (bits / 8);
            if (bits == 8)
            {
                if (*bgr >= colors)
                {
                    return BADIMAGE;
                }
                bgr = image + palette + 4 * *bgr;
            }
            rawImage[y * w + x] = (unsigned char)((299 * bgr[2] + 587 * bgr[1] + 114 * bgr[0]) / 1000);
        }
    }
    *rawImageLength = w * abs(h);
    return NOERROR;
}

int ISegLib_ConvertRawToImage(const unsigned char *rawImage, int width, int height,
                              unsigned char *outImage, int imageFormat, int bitrate, int *length)
{
    unsigned char *pixels;
    int y;
    if (!started)
    {
        return INIT;
    }
    if (rawImage == NULL || length == NULL)
    {
        return NULLPARAM;
    }
    if (imageFormat != FORMAT_BMP)
    {
        return BADFORMAT;
    }
    if (width < 1 || height < 1)
    {
        return BADPARAM;
    }
    if (outImage == NULL)
    {
        *length = bmp_length(width, height, 8);
        return NOERROR;
    }
    if (*length < bmp_length(width, height, 8))
    {
        return MEMORY;
    }
    pixels = write_bmp_header(outImage, width, height, 8);
    for (y = 0; y < height; y++)
    {
        memcpy(pixels + bmp_stride(width, 8) * (height - 1 - y), rawImage + y * width, width);
    }
    *length = bmp_length(width, height, 8);
    return NOERROR;
}

/* One 16x16 block of the raw image (smaller at the right and bottom edges). */
typedef struct
{
    double deviation;
    double sum;
    int count;
} Block;

static int check_image(int width, int height, int anyNull)
{
    if (!started)
    {
        return INIT;
    }
    if (anyNull)
    {
        return NULLPARAM;
    }
    if (width < MIN_SIZE || width > MAX_SIZE || height < MIN_SIZE || height > MAX_SIZE)
    {
        return BADPARAM;
    }
    return NOERROR;
}

static int blocks_along(int pixels)
{
    return (pixels + BLOCK - 1) / BLOCK;
}

static int block_of(int width, int x, int y)
{
    return y / BLOCK * blocks_along(width) + x / BLOCK;
}

/* Reads the standard deviation, sum and pixel count of every block; the caller frees the array. */
static Block *read_blocks(const unsigned char *raw, int width, int height)
{
    int count = blocks_along(width) * blocks_along(height), x, y, i;
    Block *blocks = calloc(count, sizeof(Block));
    if (blocks == NULL)
    {
        return NULL;
    }
    for (y = 0; y < height; y++)
    {
        for (x = 0; x < width; x++)
        {
            Block *block = &blocks[block_of(width, x, y)];
            block->sum += raw[y * width + x];
            block->deviation += (double)raw[y * width + x] * raw[y * width + x];
            block->count++;
        }
    }
    for (i = 0; i < count; i++)
    {
        double mean = blocks[i].sum / blocks[i].count;
        blocks[i].deviation = sqrt(fmax(0, blocks[i].deviation / blocks[i].count - mean * mean));
    }
    return blocks;
}

/* Quality 0..100 from the mean deviation of the foreground blocks, and the mean gray of their pixels. */
static int read_foreground(const unsigned char *raw, int width, int height, int *quality, double *meanGray)
{
    int count = blocks_along(width) * blocks_along(height), foreground = 0, pixels = 0, i;
    double deviation = 0, gray = 0;
    Block *blocks = read_blocks(raw, width, height);
    if (blocks == NULL)
    {
        return MEMORY;
    }
    for (i = 0; i < count; i++)
    {
        if (blocks[i].deviation >= FOREGROUND_DEVIATION)
        {
            foreground++;
            deviation += blocks[i].deviation;
            pixels += blocks[i].count;
            gray += blocks[i].sum;
        }
    }
    free(blocks);
    if (foreground == 0)
    {
        return BLANKIMAGE;
    }
    *quality = (int)fmin(100, round(deviation / foreground * 100 / 64));
    *meanGray = gray / pixels;
    return NOERROR;
}

int ISegLib_GetImageQuality(int width, int height, int imageResolution, const unsigned char *rawImage, int *quality)
{
    double gray;
    int error = check_image(width, height, rawImage == NULL || quality == NULL);
    return error ? error : read_foreground(rawImage, width, height, quality, &gray);
}

int ISegLib_NFIQScore(int width, int height, int imageResolution, const unsigned char *rawImage, int *NFIQScore)
{
    int quality;
    double gray;
    int error = check_image(width, height, rawImage == NULL || NFIQScore == NULL);
    if (error == NOERROR && (error = read_foreground(rawImage, width, height, &quality, &gray)) == NOERROR)
    {
        *NFIQScore = 5 - (quality / 20 < 4 ? quality / 20 : 4);
    }
    return error;
}

int ISegLib_GetImageIntensity(int width, int height, const unsigned char *rawImage, int *intensity)
{
    int quality;
    double gray;
    int error = check_image(width, height, rawImage == NULL || intensity == NULL);
    if (error == NOERROR && (error = read_foreground(rawImage, width, height, &quality, &gray)) == NOERROR)
    {
        *intensity = 100 - (int)round(gray * 100 / 255);
    }
    return error;
}

int ISegLib_RemoveBackgroundNoise(int width, int height, const unsigned char *rawImage, int filterPower,
                                  int options, unsigned char bcgValue, unsigned char *outRawImage)
{
    int x, y;
    Block *blocks;
    int error = check_image(width, height, rawImage == NULL || outRawImage == NULL);
    if (error)
    {
        return error;
    }
    if (filterPower < 0 || filterPower > 255)
    {
        return BADPARAM;
    }
    if ((blocks = read_blocks(rawImage, width, height)) == NULL)
    {
        return MEMORY;
    }
    for (y = 0; y < height; y++)
    {
        for (x = 0; x < width; x++)
        {
            int noise = blocks[block_of(width, x, y)].deviation < filterPower;
            outRawImage[y * width + x] = noise ? bcgValue : rawImage[y * width + x];
        }
    }
    free(blocks);
    return NOERROR;
}

/* Sets pixel (x, y), counted from the top, of the pixels of a bottom-up 24-bit BMP. */
static void set_pixel(unsigned char *pixels, int width, int height, int x, int y, int r, int g, int b)
{
    unsigned char *bgr = pixels + bmp_stride(width, 24) * (height - 1 - y) + 3 * x;
    bgr[0] = (unsigned char)b;
    bgr[1] = (unsigned char)g;
    bgr[2] = (unsigned char)r;
}

int ISegLib_GetImageQualityInfo(int width, int height, int imageResolution, const unsigned char *rawImage,
                                unsigned char *colorQualityBmpImage, int *length, int *activePixelsCount)
{
    int count = blocks_along(width) * blocks_along(height), i, x, y;
    unsigned char *pixels;
    Block *blocks;
    int error = check_image(width, height, rawImage == NULL || length == NULL || activePixelsCount == NULL);
    if (error)
    {
        return error;
    }
    if (colorQualityBmpImage != NULL && *length < bmp_length(width, height, 24))
    {
        return MEMORY;
    }
    if ((blocks = read_blocks(rawImage, width, height)) == NULL)
    {
        return MEMORY;
    }
    *activePixelsCount = 0;
    for (i = 0; i < count; i++)
    {
        *activePixelsCount += blocks[i].deviation >= FOREGROUND_DEVIATION ? blocks[i].count : 0;
    }
    if (colorQualityBmpImage != NULL)
    {
        pixels = write_bmp_header(colorQualityBmpImage, width, height, 24);
        for (y = 0; y < height; y++)
        {
            for (x = 0; x < width; x++)
            {
                double deviation = blocks[block_of(width, x, y)].deviation;
                int good = deviation >= GOOD_DEVIATION;
                if (deviation < FOREGROUND_DEVIATION)
                {
                    set_pixel(pixels, width, height, x, y, 255, 255, 255);
                }
                else
                {
                    set_pixel(pixels, width, height, x, y, good ? 0 : 255, good ? 255 : 0, 0);
                }
            }
        }
    }
    free(blocks);
    *length = bmp_length(width, height, 24);
    return NOERROR;
}

/* A finger's bounding box in the input's pixels, corners included. */
typedef struct
{
    int left, top, right, bottom;
} Box;

/* Gathers the foreground blocks that touch block start into one box; returns their count. */
static int grow_finger(const Block *blocks, int columns, int rows, double threshold, int start, char *seen, int *stack, Box *box)
{
    int size = 0, top = 0;
    box->left = box->top = 1 << 30;
    box->right = box->bottom = -1;
    seen[start] = 1;
    stack[top++] = start;
    while (top > 0)
    {
        int i = stack[--top], x = i % columns, y = i / columns, n;
        int neighbours[4] = { x > 0 ? i - 1 : -1, x < columns - 1 ? i + 1 : -1, y > 0 ? i - columns : -1, y < rows - 1 ? i + columns : -1 };
        size++;
        box->left = x < box->left ? x : box->left;
        box->right = x > box->right ? x : box->right;
        box->top = y < box->top ? y : box->top;
        box->bottom = y > box->bottom ? y : box->bottom;
        for (n = 0; n < 4; n++)
        {
            if (neighbours[n] >= 0 && !seen[neighbours[n]] && blocks[neighbours[n]].deviation >= threshold)
            {
                seen[neighbours[n]] = 1;
                stack[top++] = neighbours[n];
            }
        }
    }
    return size;
}

/* Finds the fingers, left to right: up to MAX_FINGERS boxes, and the count of all of them, or -1. */
static int find_fingers(const unsigned char *raw, int width, int height, double threshold, Box *boxes)
{
    int columns = blocks_along(width), rows = blocks_along(height), found = 0, i, j;
    Block *blocks = read_blocks(raw, width, height);
    char *seen = calloc(columns * rows, 1);
    int *stack = malloc(columns * rows * sizeof(int));
    for (i = 0; blocks != NULL && seen != NULL && stack != NULL && i < columns * rows; i++)
    {
        Box box;
        if (seen[i] || blocks[i].deviation < threshold || grow_finger(blocks, columns, rows, threshold, i, seen, stack, &box) < MIN_FINGER_BLOCKS)
        {
            continue;
        }
        box.left *= BLOCK;
        box.top *= BLOCK;
        box.right = ((box.right + 1) * BLOCK < width ? (box.right + 1) * BLOCK : width) - 1;
        box.bottom = ((box.bottom + 1) * BLOCK < height ? (box.bottom + 1) * BLOCK : height) - 1;
        if (found < MAX_FINGERS)
        {
            boxes[found] = box;
        }
        found++;
    }
    for (i = 1; i < found && i < MAX_FINGERS; i++)
    {
        Box box = boxes[i];
        for (j = i; j > 0 && boxes[j - 1].left > box.left; j--)
        {
            boxes[j] = boxes[j - 1];
        }
        boxes[j] = box;
    }
    if (blocks == NULL || seen == NULL || stack == NULL)
    {
        found = -1;
    }
    free(blocks);
    free(seen);
    free(stack);
    return found;
}

int ISegLib_SegmentFingerprints(int width, int height, int imageResolution, const unsigned char *rawImage,
                                int expectedFingersCount, int minFingersCount, int maxFingersCount, int maxRotation,
                                int options, int *segmentedFingersCount, int *globalAngle, int *roundingBoxes,
                                unsigned char *boxedBmpImage, int *boxedBmpImageLength, int outWidth, int outHeight,
                                unsigned char *rawImage1, unsigned char *rawImage2, unsigned char *rawImage3,
                                unsigned char *rawImage4, unsigned char bcgValue, int *feedback)
{
    unsigned char *fingers[MAX_FINGERS] = { rawImage1, rawImage2, rawImage3, rawImage4 };
    unsigned char *pixels;
    Box boxes[MAX_FINGERS];
    int found, i, x, y;
    int error = check_image(width, height, rawImage == NULL || segmentedFingersCount == NULL || globalAngle == NULL
                            || roundingBoxes == NULL || boxedBmpImage == NULL || boxedBmpImageLength == NULL
                            || !rawImage1 || !rawImage2 || !rawImage3 || !rawImage4 || feedback == NULL);
    if (error)
    {
        return error;
    }
    if (minFingersCount < 1 || minFingersCount > expectedFingersCount || expectedFingersCount > maxFingersCount
        || maxFingersCount > MAX_FINGERS || outWidth < 1 || outHeight < 1)
    {
        return BADPARAM;
    }
    if (*boxedBmpImageLength < bmp_length(width, height, 24))
    {
        return MEMORY;
    }
    found = find_fingers(rawImage, width, height, (options & NOISY_BACKGROUND ? 2 : 1) * FOREGROUND_DEVIATION, boxes);
    if (found < 0)
    {
        return MEMORY;
    }
    if (found > maxFingersCount)
    {
        return MOREFINGERS;
    }
    if (found < minFingersCount)
    {
        return LESSFINGERS;
    }

    pixels = write_bmp_header(boxedBmpImage, width, height, 24);
    for (y = 0; y < height; y++)
    {
        for (x = 0; x < width; x++)
        {
            int gray = rawImage[y * width + x];
            set_pixel(pixels, width, height, x, y, gray, gray, gray);
        }
    }
    for (i = 0; i < found; i++)
    {
        Box box = boxes[i];
        int boxWidth = box.right - box.left + 1, boxHeight = box.bottom - box.top + 1;
        int copyWidth = boxWidth < outWidth ? boxWidth : outWidth, copyHeight = boxHeight < outHeight ? boxHeight : outHeight;
        int corners[8] = { box.left, box.top, box.right, box.top, box.right, box.bottom, box.left, box.bottom };
        memcpy(roundingBoxes + 8 * i, corners, sizeof(corners));
        for (x = box.left; x <= box.right; x++)
        {
            set_pixel(pixels, width, height, x, box.top, 255, 0, 0);
            set_pixel(pixels, width, height, x, box.bottom, 255, 0, 0);
        }
        for (y = box.top; y <= box.bottom; y++)
        {
            set_pixel(pixels, width, height, box.left, y, 255, 0, 0);
            set_pixel(pixels, width, height, box.right, y, 255, 0, 0);
        }
        /* the box's centre goes to the finger image's centre, cropped where the box is larger */
        memset(fingers[i], bcgValue, (size_t)outWidth * outHeight);
        for (y = 0; y < copyHeight; y++)
        {
            memcpy(fingers[i] + (size_t)((outHeight - copyHeight) / 2 + y) * outWidth + (outWidth - copyWidth) / 2,
                   rawImage + (size_t)(box.top + (boxHeight - copyHeight) / 2 + y) * width + box.left + (boxWidth - copyWidth) / 2,
                   copyWidth);
        }
    }
    *segmentedFingersCount = found;
    *globalAngle = 0;
    *feedback = 0;
    *boxedBmpImageLength = bmp_length(width, height, 24);
    return NOERROR;
}
