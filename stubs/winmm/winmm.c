/*
 * Stand-in for the audio device: the waveIn/waveOut calls of Windows' winmm.dll that the program
 * makes, built as libwinmm.so for Mono to load in winmm's place (see the README). The microphones
 * named in WINMM_MICROPHONES (separated by ';'), or one, and one speaker. Recording hands buffers
 * back at real-time pace from its own thread, filled from the raw 16-bit PCM file named by
 * WINMM_INPUT, or with silence. Playback takes buffers at real-time pace from its own thread and
 * appends their PCM to the file named by WINMM_OUTPUT.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define BADDEVICEID 2
#define QUEUE 64

typedef struct {
    char *data;
    uint32_t length;
    uint32_t recorded;
    uintptr_t user;
    uint32_t flags;
    uint32_t loops;
    void *next;
    uintptr_t reserved;
} header_t;

typedef struct {
    uint16_t tag, channels;
    uint32_t rate, bytes_per_sec;
    uint16_t align, bits, extra;
} format_t;

typedef struct {
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    header_t *queue[QUEUE];
    int head, count, running, stopping, input;
    uint32_t bytes_per_sec;
    FILE *file;
} device_t;

static void put_name(uint16_t *field, const char *name)
{
    int i = 0;
    for (; name[i] && i < 31; i++) field[i] = (uint16_t)name[i];
    field[i] = 0;
}

/* Whether microphone id exists; its name (up to 31 characters) goes to name when that is given. */
static int microphone(intptr_t id, char *name)
{
    const char *list = getenv("WINMM_MICROPHONES");
    if (!list || !*list) list = "Stand-in microphone";
    for (intptr_t i = 0; id >= 0; i++) {
        const char *end = strchr(list, ';');
        size_t length = end ? (size_t)(end - list) : strlen(list);
        if (i == id) {
            if (name) { length = length < 31 ? length : 31; memcpy(name, list, length); name[length] = 0; }
            return 1;
        }
        if (!end) break;
        list = end + 1;
    }
    return 0;
}

static void pace(uint32_t bytes, uint32_t bytes_per_sec)
{
    double seconds = bytes_per_sec ? (double)bytes / bytes_per_sec : 0;
    struct timespec ts = { (time_t)seconds, (long)((seconds - (time_t)seconds) * 1e9) };
    nanosleep(&ts, NULL);
}

static void *run(void *arg)
{
    device_t *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->stopping) {
        if (d->count == 0 || !d->running) {
            pthread_cond_wait(&d->wake, &d->lock);
            continue;
        }
        header_t *h = d->queue[d->head];
        pthread_mutex_unlock(&d->lock);
        pace(h->length, d->bytes_per_sec);
        pthread_mutex_lock(&d->lock);
        /* A reset while the buffer was in flight has already handed it back. */
        if (d->count == 0 || d->queue[d->head] != h) continue;
        if (d->input) {
            size_t got = d->file ? fread(h->data, 1, h->length, d->file) : 0;
            memset(h->data + got, 0, h->length - got);
            h->recorded = h->length;
        } else if (d->file) {
            fwrite(h->data, 1, h->length, d->file);
            fflush(d->file);
        }
        h->flags |= WHDR_DONE;
        d->head = (d->head + 1) % QUEUE;
        d->count--;
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

static int open_device(device_t **handle, intptr_t id, format_t *format, int input)
{
    if (id != -1 && (input ? !microphone(id, NULL) : id != 0)) return BADDEVICEID;
    device_t *d = calloc(1, sizeof *d);
    const char *path = getenv(input ? "WINMM_INPUT" : "WINMM_OUTPUT");
    d->input = input;
    d->bytes_per_sec = format->bytes_per_sec;
    d->file = path && *path ? fopen(path, input ? "rb" : "ab") : NULL;
    d->running = !input;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    pthread_create(&d->thread, NULL, run, d);
    *handle = d;
    return 0;
}

static int enqueue(device_t *d, header_t *h)
{
    pthread_mutex_lock(&d->lock);
    if (d->count == QUEUE) { pthread_mutex_unlock(&d->lock); return 11; }
    h->flags &= ~WHDR_DONE;
    d->queue[(d->head + d->count) % QUEUE] = h;
    d->count++;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

static int reset(device_t *d)
{
    pthread_mutex_lock(&d->lock);
    for (; d->count > 0; d->count--, d->head = (d->head + 1) % QUEUE) d->queue[d->head]->flags |= WHDR_DONE;
    if (d->input) d->running = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

static int close_device(device_t *d)
{
    reset(d);
    pthread_mutex_lock(&d->lock);
    d->stopping = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    if (d->file) fclose(d->file);
    free(d);
    return 0;
}

static int prepare(header_t *h) { h->flags |= WHDR_PREPARED; return 0; }
static int unprepare(header_t *h) { h->flags &= ~WHDR_PREPARED; return 0; }

int waveInGetNumDevs(void)
{
    int count = 0;
    while (microphone(count, NULL)) count++;
    return count;
}

int waveInGetDevCapsW(intptr_t id, uint8_t *caps, int size)
{
    char name[32];
    if (!microphone(id, name)) return BADDEVICEID;
    memset(caps, 0, size);
    put_name((uint16_t *)(caps + 8), name);
    return 0;
}

int waveInOpen(device_t **h, intptr_t id, format_t *f, intptr_t cb, intptr_t inst, int flags) { return open_device(h, id, f, 1); }
int waveInPrepareHeader(device_t *d, header_t *h, int size) { return prepare(h); }
int waveInUnprepareHeader(device_t *d, header_t *h, int size) { return unprepare(h); }
int waveInAddBuffer(device_t *d, header_t *h, int size) { return enqueue(d, h); }
int waveInReset(device_t *d) { return reset(d); }
int waveInClose(device_t *d) { return close_device(d); }

int waveInStart(device_t *d)
{
    pthread_mutex_lock(&d->lock);
    d->running = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutGetNumDevs(void) { return 1; }

int waveOutGetDevCapsW(intptr_t id, uint8_t *caps, int size)
{
    if (id != 0) return BADDEVICEID;
    memset(caps, 0, size);
    put_name((uint16_t *)(caps + 8), "Stand-in speakers");
    return 0;
}

int waveOutOpen(device_t **h, intptr_t id, format_t *f, intptr_t cb, intptr_t inst, int flags) { return open_device(h, id, f, 0); }
int waveOutPrepareHeader(device_t *d, header_t *h, int size) { return prepare(h); }
int waveOutUnprepareHeader(device_t *d, header_t *h, int size) { return unprepare(h); }
int waveOutWrite(device_t *d, header_t *h, int size) { return enqueue(d, h); }
int waveOutReset(device_t *d) { return reset(d); }
int waveOutClose(device_t *d) { return close_device(d); }
