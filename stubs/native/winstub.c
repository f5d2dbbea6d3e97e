/* Stand-in for the Windows system libraries the program calls (user32, uxtheme, dwmapi,
 * kernel32, winspool.drv, winmm), for Linux under Mono. The program's .config maps each DLL
 * name to this library (libwinstub.so), which the build compiles with gcc.
 *
 * Window, theme and printer calls answer as a plain system without such a feature would.
 * kernel32's events are real (pthread); the clock is not set. winmm is a sound-card stand-in:
 * one capture device that reads the WAV file named in SHACK_WAVE_IN (silence without one) and
 * one playback device that writes what it plays to the WAV file named in SHACK_WAVE_OUT, both
 * in real time; the mixer calls read and set the capture device's recording level, which scales
 * what it reads. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;

/* ---- user32, uxtheme, dwmapi: no such window features here ---- */

void *GetForegroundWindow(void) { return NULL; }
intptr_t SendMessage(void *h, int msg, intptr_t w, intptr_t l) { return 0; }
BOOL RedrawWindow(void *h, void *rect, void *rgn, uint32_t flags) { return 1; }
int GetClassName(void *h, WCHAR *name, int size) { if (size > 0) name[0] = 0; return 0; }
BOOL GetWindowRect(void *h, int32_t *rect) { memset(rect, 0, 16); return 0; }
BOOL SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
void *BeginPaint(void *h, void *ps) { memset(ps, 0, 72); return NULL; }
BOOL EndPaint(void *h, void *ps) { return 1; }
int SetWindowTheme(void *h, const WCHAR *app, const WCHAR *list) { return 0; }
int DwmSetWindowAttribute(void *h, int attr, void *value, int size) { return 0; }
/* uxtheme's ordinals 135 (SetPreferredAppMode) and 136 (FlushMenuThemes) */
int SetPreferredAppMode(int mode) __asm__("\"#135\"");
int SetPreferredAppMode(int mode) { return 0; }
void FlushMenuThemes(void) __asm__("\"#136\"");
void FlushMenuThemes(void) { }

/* ---- winspool: a printer with an empty queue, no status and no properties dialog ---- */

static int printer_handle;
BOOL OpenPrinter(const void *name, void **printer, void *defaults)
{
    *printer = name ? &printer_handle : NULL;
    return name != NULL;
}
BOOL ClosePrinter(void *printer) { return 1; }
BOOL EnumJobs(void *printer, uint32_t first, uint32_t count, uint32_t level, void *jobs, int size,
              int *needed, int *returned)
{
    *needed = 0; *returned = 0;
    return 1;
}
BOOL GetPrinter(void *printer, int level, void *info, int size, int *needed)
{
    /* Level 6 is one status word, here 0; the other levels describe no driver. */
    *needed = level == 6 ? 4 : 0;
    if (level != 6 || size < 4 || !info) return 0;
    *(uint32_t *)info = 0;
    return 1;
}
int DocumentProperties(void *owner, void *printer, const void *device, void *out, void *in, int mode)
{
    return -1;
}

/* ---- kernel32: events ---- */

#define EVENT_MAGIC 0x45564e54u
typedef struct { uint32_t magic; int manual, set; pthread_mutex_t lock; pthread_cond_t cond; } Event;

static void deadline_after(struct timespec *t, long ms)
{
    clock_gettime(CLOCK_MONOTONIC, t);
    t->tv_sec += ms / 1000;
    t->tv_nsec += (ms % 1000) * 1000000L;
    if (t->tv_nsec >= 1000000000L) { t->tv_sec++; t->tv_nsec -= 1000000000L; }
}

static void cond_init(pthread_cond_t *c)
{
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(c, &a);
    pthread_condattr_destroy(&a);
}

void *CreateEventW(void *attrs, BOOL manualReset, BOOL initialState, const WCHAR *name)
{
    Event *e = calloc(1, sizeof *e);
    e->magic = EVENT_MAGIC; e->manual = manualReset; e->set = initialState;
    pthread_mutex_init(&e->lock, NULL);
    cond_init(&e->cond);
    return e;
}
void *CreateEvent(void *attrs, BOOL manualReset, BOOL initialState, const WCHAR *name)
{
    return CreateEventW(attrs, manualReset, initialState, name);
}

BOOL SetEvent(void *h)
{
    Event *e = h;
    if (!e || e->magic != EVENT_MAGIC) return 0;
    pthread_mutex_lock(&e->lock);
    e->set = 1;
    pthread_cond_broadcast(&e->cond);
    pthread_mutex_unlock(&e->lock);
    return 1;
}

#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

uint32_t WaitForSingleObject(void *h, uint32_t ms)
{
    Event *e = h;
    if (!e || e->magic != EVENT_MAGIC) return WAIT_FAILED;
    struct timespec t;
    deadline_after(&t, ms);
    pthread_mutex_lock(&e->lock);
    int rc = 0;
    while (!e->set && rc == 0)
        rc = ms == INFINITE ? pthread_cond_wait(&e->cond, &e->lock)
                            : pthread_cond_timedwait(&e->cond, &e->lock, &t);
    int got = e->set;
    if (got && !e->manual) e->set = 0;
    pthread_mutex_unlock(&e->lock);
    return got ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
}

BOOL CloseHandle(void *h)
{
    Event *e = h;
    if (!e || e->magic != EVENT_MAGIC) return 0;
    e->magic = 0;
    pthread_mutex_destroy(&e->lock);
    pthread_cond_destroy(&e->cond);
    free(e);
    return 1;
}

BOOL SetDllDirectory(const void *path) { return 1; }

/* The clock is not set from here: the answer is Windows' ERROR_ACCESS_DENIED. */
BOOL SetSystemTime(const void *time) { errno = 5; return 0; }

/* ---- winmm: one WAV-file capture device and one WAV-file playback device ---- */

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WAVE_MAPPER ((intptr_t)-1)
#define CALLBACK_TYPEMASK 0x00070000
#define CALLBACK_EVENT 0x00050000
#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WHDR_INQUEUE 0x10u
#define TIME_BYTES 4u
#define TIME_SAMPLES 2u
#define QUEUE_MAX 64

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct WAVEHDR {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct WAVEHDR *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; WCHAR szPname[32]; uint32_t dwFormats;
                 uint16_t wChannels, wReserved1; } WAVEINCAPS;
typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; WCHAR szPname[32]; uint32_t dwFormats;
                 uint16_t wChannels, wReserved1; uint32_t dwSupport; } WAVEOUTCAPS;
typedef struct { uint32_t wType; uint32_t u; uint32_t pad; } MMTIME;

#define DEVICE_MAGIC 0x57415645u
typedef struct {
    uint32_t magic;
    int capture;               /* 1 = waveIn, 0 = waveOut */
    WAVEFORMATEX fmt;
    void *event;               /* CALLBACK_EVENT handle, or NULL */
    pthread_mutex_t lock;
    pthread_cond_t cond;
    pthread_t thread;
    int quit, running;
    WAVEHDR *queue[QUEUE_MAX];
    int count;
    struct timespec start;     /* when frame 0 of the clock was (or would have been) due */
    uint64_t done;             /* frames captured, or played out, in whole buffers */
    uint64_t current;          /* frames of the buffer now playing (waveOut) */
    /* capture source: 16-bit PCM, source rate and channels, or none */
    int16_t *src;
    uint64_t srcFrames;
    uint32_t srcRate, srcChannels;
    /* playback sink */
    FILE *out;
    uint32_t outBytes;
} Device;

static void set_name(WCHAR *dst, const char *name)
{
    int i = 0;
    for (; name[i] && i < 31; i++) dst[i] = (WCHAR)name[i];
    dst[i] = 0;
}

static double seconds_since(const struct timespec *t)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (now.tv_sec - t->tv_sec) + (now.tv_nsec - t->tv_nsec) / 1e9;
}

static void add_seconds(struct timespec *t, double s)
{
    long ns = (long)(s * 1e9);
    t->tv_sec += ns / 1000000000L;
    t->tv_nsec += ns % 1000000000L;
    if (t->tv_nsec >= 1000000000L) { t->tv_sec++; t->tv_nsec -= 1000000000L; }
}

static uint32_t rd32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t rd16(const unsigned char *p) { return (uint16_t)(p[0] | p[1] << 8); }

/* Reads a 16-bit PCM WAV file; anything else leaves the device silent. */
static void load_source(Device *d, const char *path)
{
    FILE *f = path && *path ? fopen(path, "rb") : NULL;
    if (!f) return;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *all = size > 12 ? malloc(size) : NULL;
    if (all && fread(all, 1, size, f) == (size_t)size && !memcmp(all, "RIFF", 4) && !memcmp(all + 8, "WAVE", 4))
    {
        uint32_t rate = 0, channels = 0, bits = 0;
        for (long at = 12; at + 8 <= size;)
        {
            uint32_t len = rd32(all + at + 4);
            const unsigned char *body = all + at + 8;
            if (len > (uint32_t)(size - at - 8)) len = (uint32_t)(size - at - 8);
            if (!memcmp(all + at, "fmt ", 4) && len >= 16 && rd16(body) == 1)
            { channels = rd16(body + 2); rate = rd32(body + 4); bits = rd16(body + 14); }
            else if (!memcmp(all + at, "data", 4) && bits == 16 && channels > 0 && rate > 0)
            {
                d->srcFrames = len / (2 * channels);
                d->src = malloc(d->srcFrames * channels * 2 + 2);
                memcpy(d->src, body, d->srcFrames * channels * 2);
                d->srcRate = rate; d->srcChannels = channels;
                break;
            }
            at += 8 + len + (len & 1);
        }
    }
    free(all);
    fclose(f);
}

/* The source's sample at the device's frame and channel: the source's channels are mixed
 * down (or repeated) and its rate converted by linear interpolation. */
static int16_t source_sample(Device *d, uint64_t frame, int channel)
{
    if (!d->src) return 0;
    double at = (double)frame * d->srcRate / d->fmt.nSamplesPerSec;
    uint64_t i = (uint64_t)at;
    if (i >= d->srcFrames) return 0;
    double frac = at - i;
    double a = 0, b = 0;
    uint32_t c0 = d->fmt.nChannels == d->srcChannels ? (uint32_t)channel : 0;
    uint32_t cn = d->fmt.nChannels == d->srcChannels ? 1 : d->srcChannels;
    for (uint32_t c = c0; c < c0 + cn; c++)
    {
        a += d->src[i * d->srcChannels + c];
        b += i + 1 < d->srcFrames ? d->src[(i + 1) * d->srcChannels + c] : 0;
    }
    double v = (a + (b - a) * frac) / cn;
    return (int16_t)(v > 32767 ? 32767 : v < -32768 ? -32768 : v);
}

static void wav_header(Device *d)
{
    unsigned char h[44];
    uint32_t v[] = { 36 + d->outBytes, 16, (uint32_t)d->fmt.wFormatTag | (uint32_t)d->fmt.nChannels << 16,
                     d->fmt.nSamplesPerSec, d->fmt.nAvgBytesPerSec,
                     (uint32_t)d->fmt.nBlockAlign | (uint32_t)d->fmt.wBitsPerSample << 16, d->outBytes };
    memcpy(h, "RIFF", 4); memcpy(h + 4, &v[0], 4); memcpy(h + 8, "WAVEfmt ", 8);
    memcpy(h + 16, &v[1], 20); memcpy(h + 36, "data", 4); memcpy(h + 40, &v[6], 4);
    fseek(d->out, 0, SEEK_SET);
    fwrite(h, 1, 44, d->out);
    fseek(d->out, 0, SEEK_END);
    fflush(d->out);
}

static uint32_t frame_bytes(Device *d) { return d->fmt.nBlockAlign ? d->fmt.nBlockAlign : 1; }

/* Takes the first queued buffer out as finished and signals the caller's event. */
static void finish_first(Device *d)
{
    WAVEHDR *h = d->queue[0];
    memmove(d->queue, d->queue + 1, --d->count * sizeof *d->queue);
    h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    if (d->event) SetEvent(d->event);
}

/* The capture device's recording level, 0-65535, which the mixer calls below read and set. */
static volatile uint32_t capture_volume = 65535;

/* Capture: each queued buffer is filled from the source and handed back when the last of its
 * frames would have been recorded. With no buffer queued the clock runs on and frames are lost. */
static void *capture_loop(void *arg)
{
    Device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->quit)
    {
        if (!d->running || d->count == 0)
        {
            if (d->running)
            {
                uint64_t now = (uint64_t)(seconds_since(&d->start) * d->fmt.nSamplesPerSec);
                if (now > d->done) d->done = now;
            }
            struct timespec t;
            deadline_after(&t, 20);
            pthread_cond_timedwait(&d->cond, &d->lock, &t);
            continue;
        }
        WAVEHDR *h = d->queue[0];
        uint32_t frames = h->dwBufferLength / frame_bytes(d);
        struct timespec due = d->start;
        add_seconds(&due, (double)(d->done + frames) / d->fmt.nSamplesPerSec);
        if (pthread_cond_timedwait(&d->cond, &d->lock, &due) == 0) continue;   /* woken: look again */
        int16_t *p = (int16_t *)h->lpData;
        for (uint32_t f = 0; f < frames; f++)
            for (int c = 0; c < d->fmt.nChannels; c++)
                p[f * d->fmt.nChannels + c] = (int16_t)(source_sample(d, d->done + f, c) * (int32_t)capture_volume / 65535);
        h->dwBytesRecorded = frames * frame_bytes(d);
        d->done += frames;
        finish_first(d);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

static void write_out(Device *d, WAVEHDR *h, uint64_t frames)
{
    if (!d->out) return;
    fwrite(h->lpData, 1, frames * frame_bytes(d), d->out);
    d->outBytes += (uint32_t)(frames * frame_bytes(d));
    wav_header(d);
}

/* Frames of the buffer now playing that have been played out. */
static uint64_t played_into(Device *d)
{
    double into = seconds_since(&d->start) * d->fmt.nSamplesPerSec - (double)d->done;
    return into <= 0 ? 0 : into < d->current ? (uint64_t)into : d->current;
}

/* Playback: buffers play back to back from the moment they are written; each is appended to
 * the WAV file and handed back once its playing time has passed. */
static void *playback_loop(void *arg)
{
    Device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->quit)
    {
        if (d->count == 0)
        {
            struct timespec t;
            deadline_after(&t, 20);
            pthread_cond_timedwait(&d->cond, &d->lock, &t);
            continue;
        }
        WAVEHDR *h = d->queue[0];
        if (d->current == 0)
        {
            d->current = h->dwBufferLength / frame_bytes(d);
            /* After a gap the next buffer starts now, not where the last one ended. */
            double late = seconds_since(&d->start) - (double)d->done / d->fmt.nSamplesPerSec;
            if (late > 0) add_seconds(&d->start, late);
        }
        struct timespec due = d->start;
        add_seconds(&due, (double)(d->done + d->current) / d->fmt.nSamplesPerSec);
        if (pthread_cond_timedwait(&d->cond, &d->lock, &due) == 0) continue;
        write_out(d, h, d->current);
        d->done += d->current;
        d->current = 0;
        finish_first(d);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

static int open_device(void **handle, int capture, intptr_t id, const WAVEFORMATEX *fmt, void *callback, int flags)
{
    *handle = NULL;
    if (id != 0 && id != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
    if (!fmt || fmt->wFormatTag != 1 || fmt->wBitsPerSample != 16 || fmt->nChannels < 1 || fmt->nChannels > 2
        || fmt->nSamplesPerSec < 1000 || fmt->nSamplesPerSec > 192000) return WAVERR_BADFORMAT;
    Device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    d->magic = DEVICE_MAGIC; d->capture = capture; d->fmt = *fmt;
    d->fmt.nBlockAlign = (uint16_t)(fmt->nChannels * 2);
    d->fmt.nAvgBytesPerSec = fmt->nSamplesPerSec * d->fmt.nBlockAlign;
    d->event = (flags & CALLBACK_TYPEMASK) == CALLBACK_EVENT ? callback : NULL;
    pthread_mutex_init(&d->lock, NULL);
    cond_init(&d->cond);
    clock_gettime(CLOCK_MONOTONIC, &d->start);
    if (capture) load_source(d, getenv("SHACK_WAVE_IN"));
    else
    {
        const char *path = getenv("SHACK_WAVE_OUT");
        d->out = path && *path ? fopen(path, "w+b") : NULL;
        if (d->out) wav_header(d);
    }
    pthread_create(&d->thread, NULL, capture ? capture_loop : playback_loop, d);
    *handle = d;
    return MMSYSERR_NOERROR;
}

static Device *device(void *h, int capture)
{
    Device *d = h;
    return d && d->magic == DEVICE_MAGIC && d->capture == capture ? d : NULL;
}

static int prepare(void *h, int capture, WAVEHDR *hdr, int size, int on)
{
    if (!device(h, capture)) return MMSYSERR_INVALHANDLE;
    if (!hdr || size < (int)sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (!on && (hdr->dwFlags & WHDR_INQUEUE)) return WAVERR_STILLPLAYING;
    hdr->dwFlags = on ? hdr->dwFlags | WHDR_PREPARED : hdr->dwFlags & ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

static int enqueue(void *h, int capture, WAVEHDR *hdr, int size)
{
    Device *d = device(h, capture);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!hdr || size < (int)sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (!(hdr->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    if (hdr->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    pthread_mutex_lock(&d->lock);
    int rc = d->count < QUEUE_MAX ? MMSYSERR_NOERROR : MMSYSERR_NOMEM;
    if (rc == MMSYSERR_NOERROR)
    {
        hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        hdr->dwBytesRecorded = 0;
        d->queue[d->count++] = hdr;
        pthread_cond_broadcast(&d->cond);
    }
    pthread_mutex_unlock(&d->lock);
    return rc;
}

/* Stops the device and hands every queued buffer back as done; what was played of the
 * buffer now playing goes to the WAV file. */
static int reset(void *h, int capture)
{
    Device *d = device(h, capture);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (!capture && d->current > 0) write_out(d, d->queue[0], played_into(d));
    while (d->count > 0) finish_first(d);
    d->running = 0; d->done = 0; d->current = 0;
    clock_gettime(CLOCK_MONOTONIC, &d->start);
    pthread_cond_broadcast(&d->cond);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

static int close_device(void *h, int capture)
{
    Device *d = device(h, capture);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    int busy = d->count > 0;
    if (!busy) { d->quit = 1; pthread_cond_broadcast(&d->cond); }
    pthread_mutex_unlock(&d->lock);
    if (busy) return WAVERR_STILLPLAYING;
    pthread_join(d->thread, NULL);
    if (d->out) fclose(d->out);
    free(d->src);
    d->magic = 0;
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->cond);
    free(d);
    return MMSYSERR_NOERROR;
}

/* Linux timers are fine-grained already. */
int timeBeginPeriod(int ms) { return 0; }
int timeEndPeriod(int ms) { return 0; }

int waveInGetNumDevs(void) { return 1; }
int waveInGetDevCapsW(intptr_t id, WAVEINCAPS *caps, int size)
{
    if (id != 0 && id != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
    if (!caps || size < (int)sizeof *caps) return MMSYSERR_INVALPARAM;
    memset(caps, 0, sizeof *caps);
    set_name(caps->szPname, "Stand-in capture (WAV file)");
    caps->wChannels = 2;
    return MMSYSERR_NOERROR;
}
int waveInOpen(void **h, intptr_t id, const WAVEFORMATEX *fmt, void *callback, void *instance, int flags)
{
    return open_device(h, 1, id, fmt, callback, flags);
}
int waveInPrepareHeader(void *h, WAVEHDR *hdr, int size) { return prepare(h, 1, hdr, size, 1); }
int waveInUnprepareHeader(void *h, WAVEHDR *hdr, int size) { return prepare(h, 1, hdr, size, 0); }
int waveInAddBuffer(void *h, WAVEHDR *hdr, int size) { return enqueue(h, 1, hdr, size); }
int waveInStart(void *h)
{
    Device *d = device(h, 1);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (!d->running)
    {
        /* The clock resumes where it stopped. */
        clock_gettime(CLOCK_MONOTONIC, &d->start);
        add_seconds(&d->start, -(double)d->done / d->fmt.nSamplesPerSec);
        d->running = 1;
        pthread_cond_broadcast(&d->cond);
    }
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}
int waveInStop(void *h)
{
    Device *d = device(h, 1);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->running = 0;
    pthread_cond_broadcast(&d->cond);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}
int waveInReset(void *h) { return reset(h, 1); }
int waveInClose(void *h) { return close_device(h, 1); }

int waveOutGetNumDevs(void) { return 1; }
int waveOutGetDevCapsW(int id, WAVEOUTCAPS *caps, int size)
{
    if (id != 0 && id != -1) return MMSYSERR_BADDEVICEID;
    if (!caps || size < (int)sizeof *caps) return MMSYSERR_INVALPARAM;
    memset(caps, 0, sizeof *caps);
    set_name(caps->szPname, "Stand-in playback (WAV file)");
    caps->wChannels = 2;
    return MMSYSERR_NOERROR;
}
int waveOutOpen(void **h, int id, const WAVEFORMATEX *fmt, void *callback, void *instance, int flags)
{
    return open_device(h, 0, id, fmt, callback, flags);
}
int waveOutPrepareHeader(void *h, WAVEHDR *hdr, int size) { return prepare(h, 0, hdr, size, 1); }
int waveOutUnprepareHeader(void *h, WAVEHDR *hdr, int size) { return prepare(h, 0, hdr, size, 0); }
int waveOutWrite(void *h, WAVEHDR *hdr, int size) { return enqueue(h, 0, hdr, size); }
int waveOutReset(void *h) { return reset(h, 0); }
int waveOutClose(void *h) { return close_device(h, 0); }

/* Frames played so far, the buffer now playing included, in samples or else bytes. */
int waveOutGetPosition(void *h, MMTIME *t, int size)
{
    Device *d = device(h, 0);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!t || size < (int)sizeof *t) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    uint64_t frames = d->done + played_into(d);
    pthread_mutex_unlock(&d->lock);
    if (t->wType == TIME_SAMPLES) t->u = (uint32_t)frames;
    else { t->wType = TIME_BYTES; t->u = (uint32_t)(frames * frame_bytes(d)); }
    return MMSYSERR_NOERROR;
}

/* ---- winmm mixer: the capture device's wave-in line with one control, its recording level ---- */

#define MIXER_LINE_ID 0xFFFF0000u
#define MIXER_VOLUME_ID 1u
#define MIXERCONTROL_CONTROLTYPE_VOLUME 0x50030001u
#define MIXERLINE_COMPONENTTYPE_DST_WAVEIN 7u
#define MIXERR_INVALLINE 1024
#define MIXERR_INVALCONTROL 1025

typedef struct { uint32_t cbStruct, dwDestination, dwSource, dwLineID, fdwLine; uintptr_t dwUser;
                 uint32_t dwComponentType, cChannels, cConnections, cControls; WCHAR szShortName[16], szName[64];
                 uint32_t dwType, dwDeviceID; uint16_t wMid, wPid; uint32_t vDriverVersion; WCHAR szPname[32]; } MIXERLINEW;
typedef struct { uint32_t cbStruct, dwControlID, dwControlType, fdwControl, cMultipleItems;
                 WCHAR szShortName[16], szName[64]; uint32_t bounds[6], metrics[6]; } MIXERCONTROLW;
typedef struct { uint32_t cbStruct, dwLineID, dwControlType, cControls, cbmxctrl; MIXERCONTROLW *pamxctrl; } MIXERLINECONTROLSW;
typedef struct { uint32_t cbStruct, dwControlID, cChannels; uintptr_t owner; uint32_t cbDetails; uint32_t *paDetails; } MIXERCONTROLDETAILS;

int mixerOpen(void **h, intptr_t id, void *callback, void *instance, int flags)
{
    if (id != 0) return MMSYSERR_BADDEVICEID;
    *h = (void *)(intptr_t)1;
    return MMSYSERR_NOERROR;
}
int mixerClose(void *h) { return MMSYSERR_NOERROR; }
int mixerGetLineInfoW(void *h, MIXERLINEW *line, int flags)
{
    if (!line || line->cbStruct < sizeof *line) return MMSYSERR_INVALPARAM;
    if (line->dwComponentType != MIXERLINE_COMPONENTTYPE_DST_WAVEIN) return MIXERR_INVALLINE;
    line->dwLineID = MIXER_LINE_ID;
    line->cChannels = 1;
    line->cControls = 1;
    set_name(line->szName, "Recording");
    return MMSYSERR_NOERROR;
}
int mixerGetLineControlsW(void *h, MIXERLINECONTROLSW *lc, int flags)
{
    if (!lc || !lc->pamxctrl || lc->dwLineID != MIXER_LINE_ID || lc->dwControlType != MIXERCONTROL_CONTROLTYPE_VOLUME)
        return MIXERR_INVALCONTROL;
    MIXERCONTROLW *c = lc->pamxctrl;
    memset(c, 0, sizeof *c);
    c->cbStruct = sizeof *c;
    c->dwControlID = MIXER_VOLUME_ID;
    c->dwControlType = MIXERCONTROL_CONTROLTYPE_VOLUME;
    c->bounds[1] = 65535;
    c->metrics[0] = 65536;
    set_name(c->szName, "Recording level");
    return MMSYSERR_NOERROR;
}
int mixerGetControlDetailsW(void *h, MIXERCONTROLDETAILS *d, int flags)
{
    if (!d || d->dwControlID != MIXER_VOLUME_ID || !d->paDetails) return MIXERR_INVALCONTROL;
    *d->paDetails = capture_volume;
    return MMSYSERR_NOERROR;
}
int mixerSetControlDetails(void *h, MIXERCONTROLDETAILS *d, int flags)
{
    if (!d || d->dwControlID != MIXER_VOLUME_ID || !d->paDetails) return MIXERR_INVALCONTROL;
    capture_volume = *d->paDetails > 65535 ? 65535 : *d->paDetails;
    return MMSYSERR_NOERROR;
}
