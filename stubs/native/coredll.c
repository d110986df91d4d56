/*
 * Stand-in for Windows CE's coredll.dll (the OS calls the program makes), for running under
 * Mono on Linux. Memory and disk figures come from this machine; mutexes, semaphores and waits
 * are real; power, window and idle calls are plain successes. The card list holds first the
 * device's own store, an entry with an empty name, as on the device, then the storage cards: the
 * existing folders listed, separated by ':', in the environment variable GALNEVEX_CARDS (none
 * when unset).
 */
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/sysinfo.h>
#include <time.h>
#include <unistd.h>

#include "common.h"

#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

typedef struct {
    uint32_t dwLength, dwMemoryLoad, dwTotalPhys, dwAvailPhys;
    uint32_t dwTotalPageFile, dwAvailPageFile, dwTotalVirtual, dwAvailVirtual;
} MEMORYSTATUS;

typedef struct SyncObject {
    int named_fd;   /* >= 0: a named mutex, held through flock so one process machine-wide has it */
    int count;      /* semaphore count, or how often the owning thread took the mutex */
    int max;
    pthread_t owner;
    int owned;
    char name[256];
    struct SyncObject *next;
} SyncObject;

static SyncObject *named_objects;

static pthread_mutex_t sync_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t sync_cond = PTHREAD_COND_INITIALIZER;

static uint32_t clamp32(uint64_t v) { return v > 0xFFFFFFFFull ? 0xFFFFFFFFu : (uint32_t)v; }

void GlobalMemoryStatus(MEMORYSTATUS *status)
{
    struct sysinfo info;
    uint64_t total = 0, avail = 0, swapTotal = 0, swapFree = 0;
    char line[256];
    FILE *f = fopen("/proc/meminfo", "r");
    if (sysinfo(&info) == 0) {
        total = (uint64_t)info.totalram * info.mem_unit;
        avail = (uint64_t)info.freeram * info.mem_unit;
        swapTotal = (uint64_t)info.totalswap * info.mem_unit;
        swapFree = (uint64_t)info.freeswap * info.mem_unit;
    }
    while (f && fgets(line, sizeof line, f)) {
        unsigned long long kb;
        if (sscanf(line, "MemAvailable: %llu kB", &kb) == 1)
            avail = kb * 1024ull;
    }
    if (f) fclose(f);
    status->dwLength = sizeof(MEMORYSTATUS);
    status->dwMemoryLoad = total ? (uint32_t)(100 - avail * 100 / total) : 0;
    status->dwTotalPhys = clamp32(total);
    status->dwAvailPhys = clamp32(avail);
    status->dwTotalPageFile = clamp32(swapTotal);
    status->dwAvailPageFile = clamp32(swapFree);
    status->dwTotalVirtual = clamp32(total);
    status->dwAvailVirtual = clamp32(avail);
}

int GetDiskFreeSpaceEx(const char *dir, uint64_t *freeToCaller, uint64_t *total, uint64_t *totalFree)
{
    char path[4096];
    struct statvfs vfs;
    to_unix_path(dir && *dir ? dir : "/", path, sizeof path);
    *freeToCaller = *total = *totalFree = 0;
    if (statvfs(path, &vfs) != 0)
        return 0;
    *freeToCaller = (uint64_t)vfs.f_bavail * vfs.f_frsize;
    *total = (uint64_t)vfs.f_blocks * vfs.f_frsize;
    *totalFree = (uint64_t)vfs.f_bfree * vfs.f_frsize;
    return 1;
}

void *LoadLibrary(const char *file)
{
    char path[4096];
    to_unix_path(*file ? file : "/", path, sizeof path);
    return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}

/* Takes a named mutex for the calling thread: again and again by its owner, by no other thread of
 * this process, and by no other process while this one holds its lock file. */
static int take_named(SyncObject *o)
{
    if (o->owned)
        return pthread_equal(o->owner, pthread_self()) ? (o->count++, 1) : 0;
    if (flock(o->named_fd, LOCK_EX | LOCK_NB) != 0)
        return 0;
    o->owned = 1;
    o->owner = pthread_self();
    o->count = 1;
    return 1;
}

/* A named mutex is one object in the process, as the same name gives the same mutex. */
void *CreateMutex(void *attributes, int initialOwner, const char *name)
{
    SyncObject *o;
    pthread_mutex_lock(&sync_lock);
    for (o = name && *name ? named_objects : NULL; o; o = o->next)
        if (strcmp(o->name, name) == 0)
            break;
    if (!o) {
        o = calloc(1, sizeof *o);
        o->named_fd = -1;
        o->count = initialOwner ? 0 : 1;
        o->max = 1;
        if (name && *name) {
            char path[4096];
            const char *dir = getenv("TMPDIR");
            snprintf(path, sizeof path, "%s/%s.lock", dir && *dir ? dir : "/tmp", name);
            o->named_fd = open(path, O_CREAT | O_RDWR, 0666);
            snprintf(o->name, sizeof o->name, "%s", name);
            o->next = named_objects;
            named_objects = o;
        }
    }
    if (initialOwner && o->named_fd >= 0)
        take_named(o);
    pthread_mutex_unlock(&sync_lock);
    return o;
}

void *CreateSemaphore(void *attributes, int initialCount, int maximumCount, const char *name)
{
    SyncObject *o = calloc(1, sizeof *o);
    o->named_fd = -1;
    o->count = initialCount;
    o->max = maximumCount;
    return o;
}

int ReleaseSemaphore(void *handle, int releaseCount, int *previousCount)
{
    SyncObject *o = handle;
    int ok = 0;
    pthread_mutex_lock(&sync_lock);
    if (previousCount) *previousCount = o->count;
    if (releaseCount > 0 && o->count + releaseCount <= o->max) {
        o->count += releaseCount;
        ok = 1;
        pthread_cond_broadcast(&sync_cond);
    }
    pthread_mutex_unlock(&sync_lock);
    return ok;
}

uint32_t WaitForMultipleObjects(uint32_t count, void **handles, int waitAll, uint32_t ms)
{
    struct timespec deadline;
    uint32_t i, result = WAIT_TIMEOUT;
    if (count == 0 || !handles)
        return WAIT_FAILED;
    deadline_after(ms, &deadline);
    pthread_mutex_lock(&sync_lock);
    for (;;) {
        uint32_t ready = 0;
        for (i = 0; i < count; i++) {
            SyncObject *o = handles[i];
            if (o->named_fd >= 0) {
                if (take_named(o)) {
                    ready++;
                    if (!waitAll) { result = i; goto done; }
                }
            } else if (o->count > 0) {
                ready++;
                if (!waitAll) { o->count--; result = i; goto done; }
            }
        }
        if (waitAll && ready == count) {
            for (i = 0; i < count; i++)
                if (((SyncObject *)handles[i])->named_fd < 0) ((SyncObject *)handles[i])->count--;
            result = WAIT_OBJECT_0;
            goto done;
        }
        if (ms == 0)
            break;
        if (ms == INFINITE) {
            struct timespec slice;
            deadline_after(100, &slice);    /* named mutexes change outside this process */
            pthread_cond_timedwait(&sync_cond, &sync_lock, &slice);
        } else if (pthread_cond_timedwait(&sync_cond, &sync_lock, &deadline) == ETIMEDOUT) {
            ms = 0;
        }
    }
done:
    pthread_mutex_unlock(&sync_lock);
    return result;
}

uint32_t WaitForSingleObject(void *handle, uint32_t ms)
{
    return WaitForMultipleObjects(1, &handle, 0, ms);
}

/* 20 bytes from this machine's id and the caller's salt (FNV-1a, one round per byte). */
int GetDeviceUniqueID(const uint8_t *salt, int saltLength, int version, uint8_t *out, uint32_t *outLength)
{
    char machineId[128] = "galneVex";
    FILE *f = fopen("/etc/machine-id", "r");
    uint32_t i, n = outLength && *outLength ? *outLength : 20;
    if (f) { if (!fgets(machineId, sizeof machineId, f)) strcpy(machineId, "galneVex"); fclose(f); }
    if (n > 20) n = 20;
    for (i = 0; i < n; i++) {
        uint32_t h = 2166136261u ^ i;
        const char *p;
        int j;
        for (p = machineId; *p && *p != '\n'; p++) h = (h ^ (uint8_t)*p) * 16777619u;
        for (j = 0; j < saltLength; j++) h = (h ^ salt[j]) * 16777619u;
        h = (h ^ (uint32_t)version) * 16777619u;
        out[i] = (uint8_t)(h ^ (h >> 8) ^ (h >> 16) ^ (h >> 24));
    }
    if (outLength) *outLength = n;
    return 0;
}

/* The device's own store (empty name), then the existing folders named in GALNEVEX_CARDS, as
 * UTF-16 strings. */
int FindFlashCards(uint16_t ***names, int **lengths)
{
    const char *setting = getenv("GALNEVEX_CARDS");
    char *copy, *item, *save = NULL;
    int count = 1;
    *names = calloc(64, sizeof(uint16_t *));
    *lengths = calloc(64, sizeof(int));
    (*names)[0] = calloc(1, sizeof(uint16_t));
    if (!setting || !*setting)
        return count;
    copy = strdup(setting);
    for (item = strtok_r(copy, ":", &save); item && count < 64; item = strtok_r(NULL, ":", &save)) {
        struct stat st;
        size_t len = strlen(item), i, k = 0;
        if (stat(item, &st) != 0 || !S_ISDIR(st.st_mode))
            continue;
        (*names)[count] = calloc(len + 1, sizeof(uint16_t));
        for (i = 0; i < len; k++) {
            uint8_t c = (uint8_t)item[i];
            uint32_t cp = c;
            if (c >= 0xE0 && i + 2 < len) { cp = ((c & 0x0F) << 12) | ((item[i + 1] & 0x3F) << 6) | (item[i + 2] & 0x3F); i += 3; }
            else if (c >= 0xC0 && i + 1 < len) { cp = ((c & 0x1F) << 6) | (item[i + 1] & 0x3F); i += 2; }
            else i++;
            (*names)[count][k] = (uint16_t)cp;
        }
        (*lengths)[count] = (int)k;
        count++;
    }
    free(copy);
    return count;
}

void FreeCardsInfo(uint16_t **names, int *lengths, intptr_t count)
{
    intptr_t i;
    for (i = 0; names && i < count; i++)
        free(names[i]);
    free(names);
    free(lengths);
}

void *SetPowerRequirement(const char *device, int state, uint32_t flags, void *system, uint32_t systemFlags) { return (void *)1; }
uint32_t ReleasePowerRequirement(void *handle) { return 0; }
uint32_t SetSystemPowerState(const char *state, uint32_t power, uint32_t options) { return 0; }
void SystemIdleTimerReset(void) { }

int SystemParametersInfo(uint32_t action, uint32_t param, void *value, uint32_t winIni)
{
    int32_t *rect = value;
    if (action != 48 || !rect)   /* SPI_GETWORKAREA */
        return 0;
    rect[0] = 0; rect[1] = 0; rect[2] = 240; rect[3] = 320;
    return 1;
}

int SetWindowPos(void *window, int insertAfter, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
