/*
 * Stand-in for BXSDK.dll, the vendor's native fingerprint SDK, and for the Futronic reader behind it,
 * neither of which can be had here. It is not the vendor's code: it lets the RenneMex library run.
 * - BX_License refuses every key.
 * - One simulated reader. A finger is on it while the file named by BXSDK_FINGER exists, and what it
 *   scans is that file's pixels (an 8-bit grayscale BMP).
 * - The "WSQ" of BX_ConvertImage is not WSQ: see packRuns.
 * - Templates are a coarse grid of ridge orientations, with no minutiae, matched by how well they agree.
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* BXException.ExceptionCause, FingerprintImageFormat, FingerprintTemplateFormat and BiometricEventType */
enum { SUCCESS = 0, INTERNAL_ERROR = -1, INVALID_ARGUMENT = -2, ALREADY_STARTED = -3, NOT_STARTED = -4, TIMEOUT = -5,
       UNSUPPORTED_FORMAT = -7, INVALID_TEMPLATE = -8, INVALID_LICENSE = -10, INSUFFICIENT_MEMORY = -11,
       ERROR_FILE_OPEN = -12, INVALID_READER_NAME = -13, SAME_FORMAT = -15, INVALID_FORMAT = -16, EXTRACT_FAIL = -18 };
enum { FORMAT_RAW = 1, FORMAT_BMP = 2, FORMAT_WSQ = 3 };
enum { TEMPLATE_ISO = 1, TEMPLATE_FAST = 3 };
enum { READER_PLUG = 0, FINGER_PLACED = 2, FINGER_REMOVED = 3, IMAGE_CAPTURED = 4 };

#pragma pack(push, 1)
typedef struct { int32_t width, height, resolution, imageFormat, bufferSize; uint8_t *rawImage; } BXImage;
typedef struct { const char *readerID, *serial, *manufacturer; } BXFingerprintScanner;
#pragma pack(pop)
typedef void (*BXEventHandler)(int32_t eventType, const BXFingerprintScanner *reader, BXImage *image);

static const BXFingerprintScanner reader = { "STANDIN-READER-0", "STANDIN-0001", "BXSDK stand-in" };
static BXEventHandler handler;
static pthread_t readerThread;
static volatile int readerRunning;

int BX_License(const char *key)
{
    (void)key;
    return INVALID_LICENSE;
}

/* Images */

static uint32_t read32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static void write32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

/* Reads an uncompressed 8-bit BMP, whose rows are stored bottom-up and padded to 4 bytes, into top-down gray pixels. */
static int loadBmp(const char *path, BXImage *out, int32_t format)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f)
        return ERROR_FILE_OPEN;
    fseek(f, 0, SEEK_END);
    long length = ftell(f);
    uint8_t *file = malloc(length > 0 ? length : 1);
    rewind(f);
    size_t size = length > 0 ? fread(file, 1, length, f) : 0;
    fclose(f);
    int ok = size >= 54 && file[0] == 'B' && file[1] == 'M' && file[28] == 8 && file[29] == 0 && read32(file + 30) == 0;
    int32_t width = ok ? (int32_t)read32(file + 18) : 0, height = ok ? (int32_t)read32(file + 22) : 0;
    size_t stride = ((size_t)width + 3) & ~(size_t)3, bits = ok ? read32(file + 10) : 0, palette = ok ? 14 + (size_t)read32(file + 14) : 0;
    uint32_t colors = ok && read32(file + 46) ? read32(file + 46) : 256;
    if (!ok || width <= 0 || height <= 0 || colors > 256
        || palette + 4 * colors > bits || bits + stride * height > size) {
        free(file);
        return INVALID_FORMAT;
    }
    uint8_t gray[256];
    for (uint32_t i = 0; i < 256; i++) {
        const uint8_t *entry = file + palette + 4 * i;
        gray[i] = i < colors ? (entry[0] + entry[1] + entry[2]) / 3u : i;
    }
    out->rawImage = malloc((size_t)width * height);
    for (int32_t y = 0; y < height; y++)
        for (int32_t x = 0; x < width; x++)
            out->rawImage[y * width + x] = gray[file[bits + (height - 1 - y) * stride + x]];
    free(file);
    out->width = width;
    out->height = height;
    out->resolution = 500;
    out->imageFormat = format;
    out->bufferSize = width * height;
    return SUCCESS;
}

int BX_LoadImageFromFile(const char *fileName, BXImage *outImage)
{
    return loadBmp(fileName, outImage, FORMAT_BMP);
}

int BX_FreeImage(BXImage *image)
{
    if (!image)
        return INVALID_ARGUMENT;
    free(image->rawImage);
    image->rawImage = NULL;
    return SUCCESS;
}

/*
 * Not WSQ: the FBI's wavelet codec is beyond a stand-in. This is a lossless packing of the pixels:
 * "BXRL", the width and height as 32-bit little-endian numbers, then a (count, gray value) pair for each run.
 */
static uint8_t *packRuns(const BXImage *image, int32_t *size)
{
    int32_t pixels = image->width * image->height;
    uint8_t *packed = malloc(12 + 2 * (size_t)pixels), *end = packed + 12;
    memcpy(packed, "BXRL", 4);
    write32(packed + 4, image->width);
    write32(packed + 8, image->height);
    for (int32_t i = 0, run; i < pixels; i += run) {
        for (run = 1; i + run < pixels && run < 255 && image->rawImage[i + run] == image->rawImage[i]; run++)
            ;
        *end++ = run;
        *end++ = image->rawImage[i];
    }
    *size = end - packed;
    return packed;
}

int BX_ConvertImage(const BXImage *inImage, BXImage *outImage)
{
    if (!inImage || !outImage || !inImage->rawImage || inImage->width < 0 || inImage->height < 0
        || inImage->bufferSize < inImage->width * inImage->height)
        return INVALID_ARGUMENT;
    if (outImage->imageFormat == inImage->imageFormat)
        return SAME_FORMAT;
    if (inImage->imageFormat != FORMAT_RAW || outImage->imageFormat != FORMAT_WSQ)
        return INVALID_FORMAT;
    outImage->rawImage = packRuns(inImage, &outImage->bufferSize);
    outImage->width = inImage->width;
    outImage->height = inImage->height;
    outImage->resolution = inImage->resolution;
    return SUCCESS;
}

/* Reader */

static int fingerPlaced(void)
{
    const char *finger = getenv("BXSDK_FINGER");
    return finger && access(finger, F_OK) == 0;
}

static int checkReader(const char *readerID)
{
    if (!handler)
        return NOT_STARTED;
    return readerID && strcmp(readerID, reader.readerID) == 0 ? SUCCESS : INVALID_READER_NAME;
}

/* The started reader's thread: fires the finger's events as it comes and goes. */
static void *watchReader(void *unused)
{
    int placed = 0;
    BXImage image;
    do {
        if (fingerPlaced() != placed) {
            placed = !placed;
            handler(placed ? FINGER_PLACED : FINGER_REMOVED, &reader, NULL);
            if (placed && loadBmp(getenv("BXSDK_FINGER"), &image, FORMAT_RAW) == SUCCESS) {
                handler(IMAGE_CAPTURED, &reader, &image);
                free(image.rawImage);
            }
        }
        usleep(20000);
    } while (readerRunning);
    return unused;
}

static void stopReader(void)
{
    if (readerRunning) {
        readerRunning = 0;
        pthread_join(readerThread, NULL);
    }
}

int BX_Init(BXEventHandler eventsHandler)
{
    if (handler)
        return ALREADY_STARTED;
    if (!eventsHandler)
        return INVALID_ARGUMENT;
    handler = eventsHandler;
    handler(READER_PLUG, &reader, NULL);
    return SUCCESS;
}

int BX_Terminate(void)
{
    if (!handler)
        return NOT_STARTED;
    stopReader();
    handler = NULL;
    return SUCCESS;
}

int BX_InitReader(const char *readerID)
{
    int error = checkReader(readerID);
    if (error || readerRunning)
        return error ? error : ALREADY_STARTED;
    readerRunning = 1;
    if (pthread_create(&readerThread, NULL, watchReader, NULL)) {
        readerRunning = 0;
        return INTERNAL_ERROR;
    }
    return SUCCESS;
}

int BX_TerminateReader(const char *readerID)
{
    int error = checkReader(readerID);
    if (!error)
        stopReader();
    return error;
}

int BX_SyncCapture(const char *readerID, int32_t timeout, BXImage *outImage)
{
    int error = checkReader(readerID);
    for (int32_t waited = 0; !error && !fingerPlaced(); waited += 10) {
        if (waited >= timeout)
            return TIMEOUT;
        usleep(10000);
    }
    return error ? error : loadBmp(getenv("BXSDK_FINGER"), outImage, FORMAT_RAW);
}

/* Templates */

#define GRID 16
#define CELLS (GRID * GRID)
#define TEMPLATE_SIZE (5 + 2 * CELLS)

/* An orientation field: for each cell of a GRID x GRID grid over the image, the doubled angle of its gradients
 * as a vector whose length is their coherence (0 to 1), summed over count images. */
typedef struct { double x[CELLS], y[CELLS]; int32_t count; } Field;

static int addImage(Field *field, const BXImage *image)
{
    if (!field || !image || !image->rawImage || image->bufferSize < image->width * image->height)
        return INVALID_ARGUMENT;
    const uint8_t *p = image->rawImage;
    int32_t w = image->width, h = image->height;
    double energy = 0;
    for (int c = 0; c < CELLS; c++) {
        double xx = 0, xy = 0, norm = 0;
        for (int32_t y = (c / GRID) * h / GRID; y < (c / GRID + 1) * h / GRID; y++)
            for (int32_t x = (c % GRID) * w / GRID; x < (c % GRID + 1) * w / GRID; x++) {
                if (x == 0 || y == 0 || x == w - 1 || y == h - 1)
                    continue;
                double gx = p[y * w + x + 1] - p[y * w + x - 1], gy = p[(y + 1) * w + x] - p[(y - 1) * w + x];
                xx += gx * gx - gy * gy;
                xy += 2 * gx * gy;
                norm += gx * gx + gy * gy;
            }
        if (norm > 0) {
            field->x[c] += xx / norm;
            field->y[c] += xy / norm;
        }
        energy += norm;
    }
    if (energy == 0)
        return EXTRACT_FAIL; /* every cell was flat, so nothing was added */
    field->count++;
    return SUCCESS;
}

/* A template: "BXST", the template format, then the angle and coherence of each cell's mean vector as bytes. */
static int writeTemplate(const Field *field, uint8_t *tpt, int32_t *tptSize, int32_t templateFormat)
{
    if (templateFormat < TEMPLATE_ISO || templateFormat > TEMPLATE_FAST)
        return UNSUPPORTED_FORMAT;
    if (!tpt || !tptSize || *tptSize < TEMPLATE_SIZE)
        return INSUFFICIENT_MEMORY;
    memcpy(tpt, "BXST", 4);
    tpt[4] = templateFormat;
    for (int c = 0; c < CELLS; c++) {
        double x = field->x[c] / field->count, y = field->y[c] / field->count;
        tpt[5 + 2 * c] = (uint8_t)lround((atan2(y, x) + M_PI) * 128 / M_PI);
        tpt[6 + 2 * c] = (uint8_t)lround(fmin(hypot(x, y), 1) * 255);
    }
    *tptSize = TEMPLATE_SIZE;
    return SUCCESS;
}

static int readTemplate(const uint8_t *tpt, int32_t tptSize, Field *field)
{
    if (!tpt || tptSize != TEMPLATE_SIZE || memcmp(tpt, "BXST", 4) || tpt[4] < TEMPLATE_ISO || tpt[4] > TEMPLATE_FAST)
        return INVALID_TEMPLATE;
    for (int c = 0; c < CELLS; c++) {
        double angle = tpt[5 + 2 * c] * M_PI / 128 - M_PI, length = tpt[6 + 2 * c] / 255.0;
        field->x[c] = length * cos(angle);
        field->y[c] = length * sin(angle);
    }
    field->count = 1;
    return SUCCESS;
}

/* The cosine of the two fields' doubled-angle difference, averaged over the cells weighted by the lesser
 * coherence, squared to keep chance agreement low, as 0 to 200: identical fields score 200, unrelated or crossing ones near 0. */
static int32_t score(const Field *a, const Field *b)
{
    double agreement = 0, weight = 0;
    for (int c = 0; c < CELLS; c++) {
        double la = hypot(a->x[c], a->y[c]), lb = hypot(b->x[c], b->y[c]);
        if (la > 0 && lb > 0) {
            agreement += fmin(la, lb) * (a->x[c] * b->x[c] + a->y[c] * b->y[c]) / (la * lb);
            weight += fmin(la, lb);
        }
    }
    return agreement > 0 ? (int32_t)lround(200 * pow(agreement / weight, 2)) : 0;
}

int BX_ExtractFeatures(const BXImage *rawImage, uint8_t *tpt, int32_t *tptSize, int32_t templateFormat)
{
    Field field = { { 0 }, { 0 }, 0 };
    int error = addImage(&field, rawImage);
    return error ? error : writeTemplate(&field, tpt, tptSize, templateFormat);
}

int BX_Verify(const uint8_t *rTpt, int32_t rTptSize, const uint8_t *qTpt, int32_t qTptSize)
{
    Field reference, query;
    int error = readTemplate(rTpt, rTptSize, &reference);
    if (!error)
        error = readTemplate(qTpt, qTptSize, &query);
    return error ? error : score(&reference, &query);
}

int BX_SetIdentificationTemplate(Field **context, const uint8_t *tpt, int32_t tptSize)
{
    Field reference;
    int error = readTemplate(tpt, tptSize, &reference);
    if (error)
        return error;
    *context = malloc(sizeof(Field));
    **context = reference;
    return SUCCESS;
}

int BX_Identify(const Field *context, const uint8_t *tpt, int32_t tptSize)
{
    Field candidate;
    int error = context ? readTemplate(tpt, tptSize, &candidate) : INVALID_ARGUMENT;
    return error ? error : score(context, &candidate);
}

int BX_FreeIdentificationContext(Field **context)
{
    free(*context);
    *context = NULL;
    return SUCCESS;
}

int BX_InitMergeProcess(Field **mergeContext)
{
    *mergeContext = calloc(1, sizeof(Field));
    return *mergeContext ? SUCCESS : INSUFFICIENT_MEMORY;
}

int BX_MergeImage(Field *mergeContext, const BXImage *rawImage)
{
    return addImage(mergeContext, rawImage);
}

int BX_GetMergedTemplate(const Field *mergeContext, uint8_t *tpt, int32_t *tptSize, int32_t templateFormat)
{
    return mergeContext && mergeContext->count ? writeTemplate(mergeContext, tpt, tptSize, templateFormat) : INVALID_ARGUMENT;
}

int BX_TerminateMergeProcess(Field **mergeContext)
{
    free(*mergeContext);
    *mergeContext = NULL;
    return SUCCESS;
}
