/* Helpers shared by the native stand-ins. */
#ifndef GALNEVEX_STUBS_COMMON_H
#define GALNEVEX_STUBS_COMMON_H

#include <stddef.h>
#include <stdint.h>
#include <time.h>

/* The device's '\' paths as this file system's '/' paths. */
static inline void to_unix_path(const char *in, char *out, size_t size)
{
    size_t i;
    for (i = 0; in[i] && i + 1 < size; i++)
        out[i] = in[i] == '\\' ? '/' : in[i];
    out[i] = 0;
}

/* The time ms from now, for a timed wait. */
static inline void deadline_after(uint32_t ms, struct timespec *ts)
{
    clock_gettime(CLOCK_REALTIME, ts);
    ts->tv_sec += ms / 1000;
    ts->tv_nsec += (long)(ms % 1000) * 1000000L;
    if (ts->tv_nsec >= 1000000000L) { ts->tv_sec++; ts->tv_nsec -= 1000000000L; }
}

#endif
