/*
 * Stand-in for the device's media player TalmedorPlayer.dll (and the source filter it is fed
 * through), for running under Mono on Linux. A graph runs on its own thread: it pulls frames
 * from the source filter's GetFrame callback and, when saving, writes them to the output file in
 * a plain container of its own (a header, then each frame's time and RGB565 pixels); a preview
 * takes each frame at its time. Nothing is drawn or heard here: music plays silently for as long
 * as its WAV file lasts.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#include "common.h"

#define EVENT_STOP 259
#define GRAPH_TIMEOUT_MS 10000

typedef struct { int32_t width, height; int64_t interval; } VIDEOINFO;
typedef int (*GetFrameFn)(void **sample, int64_t *time);
typedef void (*EventFn)(int evt, int p1, int p2);

typedef struct { GetFrameFn getFrame; VIDEOINFO info; } SourceFilter;

typedef struct {
    char magic[8];
    int32_t width, height;
    int64_t interval;
    int32_t quality, frames;
} FileHeader;

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t cond;
    SourceFilter *filter;
    FILE *file;
    FileHeader header;
    int64_t musicMs;
    EventFn event;
    int running, finished, stopRequested, deleted;
    int progress;
    pthread_t thread;
} Player;

/* Length of a PCM WAV file in ms, or -1 when it is not one. */
static int64_t wav_length_ms(const char *fileName)
{
    char path[4096], id[4];
    uint32_t size, byteRate = 0;
    FILE *f;
    to_unix_path(fileName, path, sizeof path);
    f = fopen(path, "rb");
    if (!f) return -1;
    if (fread(id, 1, 4, f) != 4 || memcmp(id, "RIFF", 4) || fseek(f, 8, SEEK_SET) || fread(id, 1, 4, f) != 4 || memcmp(id, "WAVE", 4)) { fclose(f); return -1; }
    while (fread(id, 1, 4, f) == 4 && fread(&size, 4, 1, f) == 1) {
        if (!memcmp(id, "fmt ", 4) && size >= 16) {
            unsigned char fmt[16];
            if (fread(fmt, 1, 16, f) != 16) break;
            byteRate = fmt[8] | fmt[9] << 8 | fmt[10] << 16 | (uint32_t)fmt[11] << 24;
            fseek(f, (long)(size - 16 + (size & 1)), SEEK_CUR);
        } else if (!memcmp(id, "data", 4)) {
            fclose(f);
            return byteRate ? (int64_t)size * 1000 / byteRate : -1;
        } else {
            fseek(f, (long)(size + (size & 1)), SEEK_CUR);
        }
    }
    fclose(f);
    return -1;
}

int CreateTalmedorSourceFilter(void **filter, GetFrameFn getFrame, VIDEOINFO *info)
{
    SourceFilter *s;
    if (!filter || !getFrame || !info || info->width <= 0 || info->height <= 0) return -1;
    s = calloc(1, sizeof *s);
    s->getFrame = getFrame;
    s->info = *info;
    *filter = s;
    return 0;
}

void *MP_Create(void)
{
    Player *p = calloc(1, sizeof *p);
    pthread_mutex_init(&p->lock, NULL);
    pthread_cond_init(&p->cond, NULL);
    return p;
}

int MP_Init(void *mp) { return mp ? 0 : -1; }

static int set_input(Player *p, SourceFilter *filter, const char *music)
{
    if (!p || !filter) return -1;
    p->filter = filter;
    p->musicMs = music && *music ? wav_length_ms(music) : 0;
    return 0;
}

int MP_SetInput_Preview(void *mp, void *filter, const char *music) { return set_input(mp, filter, music); }

int MP_SetInput(void *mp, void *filter, const char *output, const char *music, int quality)
{
    Player *p = mp;
    char path[4096];
    if (set_input(p, filter, music) < 0 || !output) return -1;
    to_unix_path(output, path, sizeof path);
    p->file = fopen(path, "wb");
    if (!p->file) return -1;
    memcpy(p->header.magic, "GVXSHOW1", 8);
    p->header.width = p->filter->info.width;
    p->header.height = p->filter->info.height;
    p->header.interval = p->filter->info.interval;
    p->header.quality = quality;
    fwrite(&p->header, sizeof p->header, 1, p->file);
    return 0;
}

int MP_PlayMedia(void *mp, const char *music)
{
    Player *p = mp;
    if (!p || !music) return -1;
    p->musicMs = wav_length_ms(music);
    return p->musicMs < 0 ? -1 : 0;
}

int MP_SetEventCallback(void *mp, EventFn event)
{
    if (!mp) return -1;
    ((Player *)mp)->event = event;
    return 0;
}

static void *graph(void *arg)
{
    Player *p = arg;
    int64_t frameBytes = p->filter ? (int64_t)p->filter->info.width * p->filter->info.height * 2 : 0;
    unsigned char *copy = frameBytes ? malloc((size_t)frameBytes) : NULL;
    int deleted;
    struct timespec start;
    clock_gettime(CLOCK_REALTIME, &start);
    if (p->filter) {
        for (;;) {
            void *sample = NULL;
            int64_t time = 0;
            if (p->stopRequested || p->filter->getFrame(&sample, &time) != 0 || p->stopRequested) break;
            if (sample) memcpy(copy, sample, (size_t)frameBytes);
            if (!p->file) {
                /* A preview shows each frame at its time; a save takes them as fast as they come. */
                struct timespec at = start;
                at.tv_sec += time / 1000;
                at.tv_nsec += (long)(time % 1000) * 1000000L;
                if (at.tv_nsec >= 1000000000L) { at.tv_sec++; at.tv_nsec -= 1000000000L; }
                pthread_mutex_lock(&p->lock);
                while (!p->stopRequested && pthread_cond_timedwait(&p->cond, &p->lock, &at) != ETIMEDOUT)
                    ;
                pthread_mutex_unlock(&p->lock);
            }
            if (p->file) {
                int32_t t = (int32_t)time;
                fwrite(&t, sizeof t, 1, p->file);
                fwrite(copy, 1, (size_t)frameBytes, p->file);
                p->header.frames++;
            }
            pthread_mutex_lock(&p->lock);
            p->progress = (int)time;
            pthread_cond_broadcast(&p->cond);
            pthread_mutex_unlock(&p->lock);
        }
    } else {
        struct timespec until;
        pthread_mutex_lock(&p->lock);
        deadline_after((int)p->musicMs, &until);
        while (!p->stopRequested && pthread_cond_timedwait(&p->cond, &p->lock, &until) != ETIMEDOUT)
            ;
        p->progress = (int)p->musicMs;
        pthread_mutex_unlock(&p->lock);
    }
    free(copy);
    if (p->file) {
        fseek(p->file, 0, SEEK_SET);
        fwrite(&p->header, sizeof p->header, 1, p->file);
        fclose(p->file);
        p->file = NULL;
    }
    pthread_mutex_lock(&p->lock);
    p->running = 0;
    pthread_cond_broadcast(&p->cond);
    deleted = p->deleted;
    pthread_mutex_unlock(&p->lock);
    if (!deleted && p->event)
        p->event(EVENT_STOP, 0, 0);
    pthread_mutex_lock(&p->lock);
    p->finished = 1;
    pthread_cond_broadcast(&p->cond);
    deleted = p->deleted;
    pthread_mutex_unlock(&p->lock);
    if (deleted) { free(p->filter); free(p); }
    return NULL;
}

int MP_StartGraph(void *mp)
{
    Player *p = mp;
    if (!p || (!p->filter && p->musicMs <= 0) || p->running) return -1;
    p->running = 1;
    p->finished = 0;
    p->stopRequested = 0;
    if (pthread_create(&p->thread, NULL, graph, p) != 0) { p->running = 0; return -1; }
    pthread_detach(p->thread);
    return 0;
}

int MP_GetProgress(void *mp) { return mp ? ((Player *)mp)->progress : 0; }

/* stopTime -1 stops now; otherwise waits until that time is reached or the source ends. */
int MP_StopGraph(void *mp, int stopTime, int *progress)
{
    Player *p = mp;
    if (!p) return -1;
    pthread_mutex_lock(&p->lock);
    if (stopTime < 0) {
        p->stopRequested = 1;
        pthread_cond_broadcast(&p->cond);
    } else {
        struct timespec until;
        deadline_after(GRAPH_TIMEOUT_MS, &until);
        while (p->running && p->progress < stopTime && !pthread_equal(p->thread, pthread_self()))
            if (pthread_cond_timedwait(&p->cond, &p->lock, &until) == ETIMEDOUT) break;
    }
    if (progress) *progress = p->progress;
    pthread_mutex_unlock(&p->lock);
    return 0;
}

/* Stops the graph and frees the player; the graph thread frees it itself when it still runs. */
static int release(Player *p, int waitForGraph)
{
    int running;
    struct timespec until;
    if (!p) return -1;
    pthread_mutex_lock(&p->lock);
    running = p->running || (p->thread && !p->finished);
    if (running && waitForGraph && !pthread_equal(p->thread, pthread_self())) {
        deadline_after(GRAPH_TIMEOUT_MS, &until);
        while (!p->finished)
            if (pthread_cond_timedwait(&p->cond, &p->lock, &until) == ETIMEDOUT) break;
        running = !p->finished;
    }
    p->stopRequested = 1;
    p->deleted = 1;
    pthread_cond_broadcast(&p->cond);
    pthread_mutex_unlock(&p->lock);
    if (!running) {
        if (p->file) fclose(p->file);
        free(p->filter);
        free(p);
    }
    return 0;
}

int MP_Delete(void *mp) { return release(mp, 1); }
int MP_Clean(void *mp) { return release(mp, 0); }

int MP_SetAudioDuration(void *mp, int64_t duration) { return mp ? 0 : -1; }
int MP_SetWindow(void *mp, void *window, int x, int y, int w, int h) { return mp ? 0 : -1; }
int MP_SetFullScreen(void *mp, int fullScreen) { return mp ? 0 : -1; }
