/*
 * Stand-in for the show engine WLibWrapper.dll, for running under Mono on Linux. A plain engine:
 * it analyses the files it is given, plans the show as equal shares of the music's length for
 * each picture, and renders each output frame by scaling the current picture, through the
 * callbacks the program hands in. Pictures are decoded and scaled with gdk-pixbuf. Nothing is
 * DRM protected here, and there is no ASF decoder, so ASF_Create gives no reader.
 */
#include <gdk-pixbuf/gdk-pixbuf.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#include "common.h"

#define TALMEDOR_OK 0
#define TALMEDOR_CANCEL 1
#define TALMEDOR_STOP 3
#define TALMEDOR_ERROR (-1)
#define TALMEDOR_INVALID_PARAMETER (-2)
#define TALMEDOR_NOT_FOUND (-4)
#define TALMEDOR_INSUFFICIENT_MEMORY (-5)
#define TALMEDOR_INSUFFICIENT_MATERIAL (-6)

#define FRAMETYPE_BESTFIT 0
#define FRAMETYPE_RGB565 0x1082
#define MEDIA_MUSIC 2
#define INPUT_BUFFER_1 1
#define WORK_AREA_SIZE (3 * 1024 * 1024)
#define MAX_MEDIA 64
#define PATH_SIZE 1024
#define ANALYSIS_MAGIC "GVXANA1"

typedef struct { int32_t width, height; } FrameSize;
typedef struct { uint32_t date, time; int32_t mediaType, dim1, dim2, dim3, rate, format; } MediaInfo;
typedef struct { char fileName[256]; int32_t mediaType, startFrame, endFrame, playFactor, repeatFactor; } ClipInfo;

typedef int (*CheckStatusFn)(void *ctx, int32_t *progress);
typedef int (*RequestInputFn)(void *ctx, int input, ClipInfo *clip, FrameSize *size, int32_t *type);
typedef int (*GetFrameFn)(void *ctx, int input, void **frame, FrameSize *size);
typedef int (*ReturnFrameFn)(void *ctx, void *frame);
typedef int (*GetOutputFrameFn)(void *ctx, void **frame, FrameSize *size);
typedef int (*DisplayFrameFn)(void *ctx, int timeMs, void *frame, FrameSize *size);

typedef struct {
    void *context;
    CheckStatusFn checkStatus;
    RequestInputFn requestInput;
    GetFrameFn getFrame;
    ReturnFrameFn returnFrame;
    GetOutputFrameFn getOutputFrame;
    DisplayFrameFn displayFrame;
} Callbacks;

typedef struct { char path[PATH_SIZE]; int32_t type; } Media;

typedef struct {
    int open;
    Callbacks cb;
    int32_t params[6];
    Media visual[MAX_MEDIA];
    int visualCount;
    char music[PATH_SIZE];
    int32_t musicMs;
    char style[PATH_SIZE];
    int made;
    int32_t duration;
} Engine;

typedef struct {
    char magic[8];
    int64_t fileSize;
    uint64_t hash;
    int32_t mediaType;
    int32_t reserved;
} Analysis;

static Engine engine;

static Engine *engine_of(void *handle) { return handle == &engine && engine.open ? &engine : NULL; }

int TalmedorInit(void **handle, void *workArea, int size, Callbacks *callbacks)
{
    if (!handle || !workArea || size < WORK_AREA_SIZE || !callbacks)
        return TALMEDOR_INVALID_PARAMETER;
    memset(&engine, 0, sizeof engine);
    engine.open = 1;
    engine.cb = *callbacks;
    engine.params[1] = 15;
    engine.params[2] = 176; engine.params[3] = 144;
    engine.params[4] = 320; engine.params[5] = 240;
    *handle = &engine;
    return TALMEDOR_OK;
}

int TalmedorClose(void *handle)
{
    Engine *e = engine_of(handle);
    if (!e) return TALMEDOR_INVALID_PARAMETER;
    e->open = 0;
    return TALMEDOR_OK;
}

int TalmedorSetParam(void *handle, int param, int value)
{
    Engine *e = engine_of(handle);
    if (!e || param < 0 || param > 5 || value < 0) return TALMEDOR_INVALID_PARAMETER;
    e->params[param] = value;
    return TALMEDOR_OK;
}

/* Reads the whole file for its analysis, asking CheckStatus between blocks. */
static int analyse(Engine *e, const char *path, const MediaInfo *info, Analysis *a)
{
    unsigned char block[65536];
    size_t n;
    int64_t done = 0;
    struct stat st;
    FILE *f = fopen(path, "rb");
    if (!f || stat(path, &st) != 0) { if (f) fclose(f); return TALMEDOR_NOT_FOUND; }
    memset(a, 0, sizeof *a);
    memcpy(a->magic, ANALYSIS_MAGIC, 8);
    a->fileSize = st.st_size;
    a->mediaType = info->mediaType;
    a->hash = 14695981039346656037ull;
    while ((n = fread(block, 1, sizeof block, f)) > 0) {
        size_t i;
        int32_t progress;
        for (i = 0; i < n; i++) a->hash = (a->hash ^ block[i]) * 1099511628211ull;
        done += (int64_t)n;
        progress = info->mediaType == MEDIA_MUSIC && st.st_size > 0 ? (int32_t)((int64_t)info->dim2 * done / st.st_size) : 0;
        if (e->cb.checkStatus && e->cb.checkStatus(e->cb.context, &progress) != TALMEDOR_OK) { fclose(f); return TALMEDOR_CANCEL; }
    }
    fclose(f);
    return TALMEDOR_OK;
}

int TalmedorAddMediaFileUnicode(void *handle, const char *fileName, MediaInfo *info, uint32_t fields, void *analysisData, int32_t *size)
{
    Engine *e = engine_of(handle);
    char path[PATH_SIZE];
    struct stat st;
    int32_t progress = 0;
    if (!e || !fileName || !info) return TALMEDOR_INVALID_PARAMETER;
    to_unix_path(fileName, path, sizeof path);
    if (stat(path, &st) != 0) return TALMEDOR_NOT_FOUND;
    if (info->mediaType != MEDIA_MUSIC && e->visualCount >= MAX_MEDIA) return TALMEDOR_INSUFFICIENT_MEMORY;
    if (e->cb.checkStatus && e->cb.checkStatus(e->cb.context, &progress) != TALMEDOR_OK) return TALMEDOR_CANCEL;

    if (fields == 1) {
        Analysis a;
        int rc = analyse(e, path, info, &a);
        if (rc != TALMEDOR_OK) return rc;
        if (analysisData && size) {
            memcpy(analysisData, &a, *size < (int32_t)sizeof a ? (size_t)*size : sizeof a);
            *size = *size < (int32_t)sizeof a ? *size : (int32_t)sizeof a;
        }
    } else if (fields == 2) {
        const Analysis *a = analysisData;
        if (!a || !size || *size < (int32_t)sizeof *a || memcmp(a->magic, ANALYSIS_MAGIC, 8) != 0 || a->mediaType != info->mediaType)
            return TALMEDOR_INVALID_PARAMETER;
    } else {
        return TALMEDOR_INVALID_PARAMETER;
    }

    if (info->mediaType == MEDIA_MUSIC) {
        strncpy(e->music, path, PATH_SIZE - 1);
        e->musicMs = info->dim1;
    } else {
        strncpy(e->visual[e->visualCount].path, fileName, PATH_SIZE - 1);
        e->visual[e->visualCount].type = info->mediaType;
        e->visualCount++;
    }
    e->made = 0;
    return TALMEDOR_OK;
}

int TalmedorSetStyleUnicode(void *handle, const char *folder, void *styleData, int size)
{
    Engine *e = engine_of(handle);
    if (!e || !folder || !styleData || size <= 0) return TALMEDOR_INVALID_PARAMETER;
    to_unix_path(folder, e->style, sizeof e->style);
    return TALMEDOR_OK;
}

int TalmedorMake(void *handle, int variation, int32_t *duration)
{
    Engine *e = engine_of(handle);
    if (!e) return TALMEDOR_INVALID_PARAMETER;
    if (e->visualCount == 0 || e->music[0] == 0 || e->musicMs <= 0) return TALMEDOR_INSUFFICIENT_MATERIAL;
    e->duration = e->musicMs;
    e->made = 1;
    if (duration) *duration = e->duration;
    return TALMEDOR_OK;
}

int TalmedorGetDuration(void *handle, int32_t *duration)
{
    Engine *e = engine_of(handle);
    if (!e || !duration) return TALMEDOR_INVALID_PARAMETER;
    *duration = e->made ? e->duration : 0;
    return TALMEDOR_OK;
}

/* Nearest-neighbour scaling of an RGB565 frame; a missing input gives black. */
static void scale565(const uint16_t *in, FrameSize inSize, uint16_t *out, FrameSize outSize)
{
    int x, y;
    for (y = 0; y < outSize.height; y++)
        for (x = 0; x < outSize.width; x++)
            out[y * outSize.width + x] = in && inSize.width > 0 && inSize.height > 0
                ? in[(y * inSize.height / outSize.height) * inSize.width + x * inSize.width / outSize.width] : 0;
}

int TalmedorPlay(void *handle)
{
    Engine *e = engine_of(handle);
    int fps, frames, f, current = -1, result = TALMEDOR_OK;
    void *input = NULL;
    FrameSize inputSize = {0, 0};
    if (!e || !e->made) return TALMEDOR_ERROR;
    fps = e->params[1] > 0 ? e->params[1] : 15;
    frames = (int)((int64_t)e->duration * fps / 1000);
    if (frames < 1) frames = 1;
    for (f = 0; f < frames; f++) {
        int timeMs = (int)((int64_t)f * 1000 / fps);
        int clip = (int)((int64_t)timeMs * e->visualCount / e->duration);
        int32_t progress = f;
        void *output = NULL;
        FrameSize outputSize = {e->params[2], e->params[3]};
        int rc;
        if (clip >= e->visualCount) clip = e->visualCount - 1;
        if (e->cb.checkStatus(e->cb.context, &progress) != TALMEDOR_OK) { result = TALMEDOR_STOP; break; }
        if (clip != current) {
            ClipInfo info;
            FrameSize size = {e->params[4], e->params[5]};
            int32_t type = FRAMETYPE_RGB565;
            if (input) { e->cb.returnFrame(e->cb.context, input); input = NULL; }
            memset(&info, 0, sizeof info);
            strncpy(info.fileName, e->visual[clip].path, sizeof info.fileName - 1);
            info.mediaType = e->visual[clip].type;
            info.startFrame = f;
            info.playFactor = info.repeatFactor = 1;
            current = clip;
            if (e->cb.requestInput(e->cb.context, INPUT_BUFFER_1, &info, &size, &type) == TALMEDOR_OK) {
                inputSize = size;
                if (e->cb.getFrame(e->cb.context, INPUT_BUFFER_1, &input, &inputSize) != TALMEDOR_OK)
                    input = NULL;
            }
        }
        rc = e->cb.getOutputFrame(e->cb.context, &output, &outputSize);
        if (rc != TALMEDOR_OK || !output) { result = rc > 0 ? TALMEDOR_STOP : TALMEDOR_INSUFFICIENT_MEMORY; break; }
        scale565(input, inputSize, output, outputSize);
        e->cb.displayFrame(e->cb.context, timeMs, output, &outputSize);
    }
    if (input) e->cb.returnFrame(e->cb.context, input);
    return result;
}

void *AllocMem(uint32_t size) { return malloc(size); }
void FreeMem(void *p) { free(p); }

/* Decodes a picture into the caller's locked bitmap: fitted (or stretched) into size, centred on
 * black; RGB565, or 32-bit pixels when BESTFIT is asked for. */
static int decode(const char *fileName, uint8_t **data, int32_t *stride, FrameSize *size, int32_t *format, int stretch)
{
    char path[PATH_SIZE];
    GdkPixbuf *source, *scaled;
    int w, h, x, y, ox, oy, channels, rowstride;
    const guchar *pixels;
    if (!fileName || !data || !*data || !stride || !size || size->width <= 0 || size->height <= 0)
        return TALMEDOR_INVALID_PARAMETER;
    to_unix_path(fileName, path, sizeof path);
    source = gdk_pixbuf_new_from_file(path, NULL);
    if (!source) return TALMEDOR_NOT_FOUND;
    w = size->width; h = size->height;
    if (!stretch) {
        int sw = gdk_pixbuf_get_width(source), sh = gdk_pixbuf_get_height(source);
        if ((int64_t)sw * h > (int64_t)sh * w) h = (int)((int64_t)sh * w / sw); else w = (int)((int64_t)sw * h / sh);
        if (w < 1) w = 1;
        if (h < 1) h = 1;
    }
    scaled = gdk_pixbuf_scale_simple(source, w, h, GDK_INTERP_BILINEAR);
    g_object_unref(source);
    if (!scaled) return TALMEDOR_INSUFFICIENT_MEMORY;
    channels = gdk_pixbuf_get_n_channels(scaled);
    rowstride = gdk_pixbuf_get_rowstride(scaled);
    pixels = gdk_pixbuf_read_pixels(scaled);
    ox = (size->width - w) / 2; oy = (size->height - h) / 2;
    for (y = 0; y < size->height; y++) {
        uint8_t *row = *data + (int64_t)y * *stride;
        for (x = 0; x < size->width; x++) {
            int inside = x >= ox && x < ox + w && y >= oy && y < oy + h;
            const guchar *p = inside ? pixels + (int64_t)(y - oy) * rowstride + (x - ox) * channels : NULL;
            uint8_t r = p ? p[0] : 0, g = p ? p[1] : 0, b = p ? p[2] : 0;
            if (*format == FRAMETYPE_BESTFIT) {
                row[x * 4] = b; row[x * 4 + 1] = g; row[x * 4 + 2] = r; row[x * 4 + 3] = 0xFF;
            } else {
                ((uint16_t *)row)[x] = (uint16_t)(((r >> 3) << 11) | ((g >> 2) << 5) | (b >> 3));
            }
        }
    }
    g_object_unref(scaled);
    if (*format != FRAMETYPE_BESTFIT) *format = FRAMETYPE_RGB565;
    return TALMEDOR_OK;
}

int GetImageFromFile(const char *fileName, uint8_t **data, int32_t *stride, int32_t *strideAlpha, FrameSize *size, int32_t *format)
{
    return decode(fileName, data, stride, size, format, 0);
}

int GetImage_Stretch(const char *fileName, uint8_t **data, int32_t *stride, int32_t *strideAlpha, FrameSize *size, int32_t *format)
{
    return decode(fileName, data, stride, size, format, 1);
}

int FileDrmIsDRM(const char *fileName, int32_t *isProtected)
{
    if (isProtected) *isProtected = 0;
    return 0;
}

void *ASF_Create(const char *filePath) { return NULL; }
void ASF_Delete(void *reader) { }

/* UTF-8 to UTF-16, writing at most length units including the terminator. */
void StringFromMBS(uint16_t *out, const uint8_t *mbs, int length)
{
    int k = 0, i = 0;
    while (mbs[i] && k + 1 < length) {
        uint32_t c = mbs[i];
        if (c >= 0xE0 && mbs[i + 1] && mbs[i + 2]) { c = ((c & 0x0F) << 12) | ((mbs[i + 1] & 0x3F) << 6) | (mbs[i + 2] & 0x3F); i += 3; }
        else if (c >= 0xC0 && mbs[i + 1]) { c = ((c & 0x1F) << 6) | (mbs[i + 1] & 0x3F); i += 2; }
        else i++;
        out[k++] = (uint16_t)c;
    }
    if (length > 0) out[k] = 0;
}

/* UTF-16 to UTF-8, writing at most length bytes including the terminator. */
void MBSFromString(uint8_t *mbs, const uint16_t *s, int length)
{
    int k = 0, i;
    for (i = 0; s[i]; i++) {
        uint32_t c = s[i];
        int need = c < 0x80 ? 1 : c < 0x800 ? 2 : 3;
        if (k + need + 1 > length) break;
        if (need == 1) mbs[k++] = (uint8_t)c;
        else if (need == 2) { mbs[k++] = (uint8_t)(0xC0 | (c >> 6)); mbs[k++] = (uint8_t)(0x80 | (c & 0x3F)); }
        else { mbs[k++] = (uint8_t)(0xE0 | (c >> 12)); mbs[k++] = (uint8_t)(0x80 | ((c >> 6) & 0x3F)); mbs[k++] = (uint8_t)(0x80 | (c & 0x3F)); }
    }
    if (length > 0) mbs[k] = 0;
}
