/*
 * Stand-in for the Windows audio device (winmm.dll), for machines that have none.
 * It exports the waveOut functions NAudio's WaveOut calls. Nothing is heard: as on a real
 * device, waveOutWrite queues the buffer and returns at once, and a device thread marks each
 * queued buffer done after its play time, worked out from the format's average bytes per
 * second, so playback runs at about real time through to PlaybackStopped. Pause holds the queue;
 * reset and close mark every queued buffer done at once, and no header is touched after they
 * return. A closed device is kept, so a late call on its handle fails instead of reaching freed
 * memory. Built by the test project with gcc into winmm.dll.so beside the test binaries.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define WHDR_DONE 0x1u
#define WHDR_INQUEUE 0x10u
#define MMSYSERR_INVALHANDLE 5u
#define MMSYSERR_INVALPARAM 11u
#define QUEUE_SIZE 64

typedef struct {
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} __attribute__((packed)) WAVEFORMATEX;

typedef struct {
    uint32_t avgBytesPerSec;
    pthread_mutex_t lock;
    pthread_cond_t changed;
    WAVEHDR *queue[QUEUE_SIZE];
    int first, count;
    int paused, closed;
} Device;

static void markDone(WAVEHDR *header)
{
    header->dwFlags = (header->dwFlags | WHDR_DONE) & ~WHDR_INQUEUE;
}

/* Plays the queue: the first buffer is marked done once its play time has passed unpaused. */
static void *play(void *arg)
{
    Device *device = arg;
    pthread_mutex_lock(&device->lock);
    while (!device->closed) {
        if (device->count == 0 || device->paused) {
            pthread_cond_wait(&device->changed, &device->lock);
            continue;
        }
        WAVEHDR *header = device->queue[device->first];
        uint64_t ns = (uint64_t)header->dwBufferLength * 1000000000ull / device->avgBytesPerSec;
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        ns += (uint64_t)until.tv_nsec;
        until.tv_sec += (time_t)(ns / 1000000000ull);
        until.tv_nsec = (long)(ns % 1000000000ull);
        int waited = 0;
        while (!device->closed && !device->paused && device->count && device->queue[device->first] == header
               && (waited = pthread_cond_timedwait(&device->changed, &device->lock, &until)) == 0) {}
        if (waited && device->count && device->queue[device->first] == header) {
            markDone(header);
            device->first = (device->first + 1) % QUEUE_SIZE;
            device->count--;
        }
    }
    pthread_mutex_unlock(&device->lock);
    return NULL;
}

uint32_t waveOutGetNumDevs(void) { return 1; }

uint32_t waveOutOpen(Device **handle, uintptr_t deviceId, const WAVEFORMATEX *format,
                     uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    Device *device = calloc(1, sizeof(Device));
    device->avgBytesPerSec = format && format->nAvgBytesPerSec ? format->nAvgBytesPerSec : 1;
    pthread_mutex_init(&device->lock, NULL);
    pthread_cond_init(&device->changed, NULL);
    pthread_t thread;
    pthread_create(&thread, NULL, play, device);
    pthread_detach(thread);
    if (handle) *handle = device;
    return 0;
}

static uint32_t update(Device *device, WAVEHDR *header, int paused, int reset, int close)
{
    if (!device) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&device->lock);
    uint32_t result = 0;
    if (device->closed) {
        result = MMSYSERR_INVALHANDLE;
    } else if (header) {
        if (device->count == QUEUE_SIZE) {
            result = MMSYSERR_INVALPARAM;
        } else {
            header->dwFlags = (header->dwFlags | WHDR_INQUEUE) & ~WHDR_DONE;
            device->queue[(device->first + device->count++) % QUEUE_SIZE] = header;
        }
    } else {
        if (paused >= 0) device->paused = paused;
        if (reset) {
            for (; device->count; device->count--, device->first = (device->first + 1) % QUEUE_SIZE)
                markDone(device->queue[device->first]);
        }
        if (close) device->closed = 1;
    }
    pthread_cond_broadcast(&device->changed);
    pthread_mutex_unlock(&device->lock);
    return result;
}

uint32_t waveOutWrite(Device *device, WAVEHDR *header, uint32_t size)
{
    return header ? update(device, header, -1, 0, 0) : MMSYSERR_INVALPARAM;
}

uint32_t waveOutPause(Device *device) { return update(device, NULL, 1, 0, 0); }
uint32_t waveOutRestart(Device *device) { return update(device, NULL, 0, 0, 0); }
uint32_t waveOutReset(Device *device) { return update(device, NULL, 0, 1, 0); }
uint32_t waveOutClose(Device *device) { return update(device, NULL, -1, 1, 1); }
uint32_t waveOutPrepareHeader(void *device, WAVEHDR *header, uint32_t size) { return 0; }
uint32_t waveOutUnprepareHeader(void *device, WAVEHDR *header, uint32_t size) { return 0; }
uint32_t waveOutGetPosition(void *device, void *time, uint32_t size) { return 0; }
uint32_t waveOutSetVolume(void *device, uint32_t volume) { return 0; }
uint32_t waveOutGetVolume(void *device, uint32_t *volume) { if (volume) *volume = 0xFFFFFFFFu; return 0; }
