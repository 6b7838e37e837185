/* Stand-in for Windows' winmm.dll: the waveOut calls that NAudio's WaveOutEvent makes, with no
   sound device behind them. A written buffer is done at once, so playback runs to its end, and
   when WAVEOUT_FILE names a file, the buffer's samples are appended to it. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define WHDR_DONE 1
#define WHDR_PREPARED 2

typedef struct
{
    char *data;
    uint32_t length, recorded;
    intptr_t user;
    uint32_t flags, loops;
    void *next;
    intptr_t reserved;
} WaveHeader;

int waveOutOpen(intptr_t *device, uintptr_t id, const void *format, intptr_t callback, intptr_t instance, uint32_t flags)
{
    *device = 1;
    return 0;
}

int waveOutPrepareHeader(intptr_t device, WaveHeader *header, uint32_t size)
{
    header->flags |= WHDR_PREPARED;
    return 0;
}

int waveOutUnprepareHeader(intptr_t device, WaveHeader *header, uint32_t size)
{
    header->flags &= ~WHDR_PREPARED;
    return 0;
}

int waveOutWrite(intptr_t device, WaveHeader *header, uint32_t size)
{
    const char *name = getenv("WAVEOUT_FILE");
    FILE *file = name ? fopen(name, "ab") : NULL;
    if (file)
    {
        fwrite(header->data, 1, header->length, file);
        fclose(file);
    }
    header->flags |= WHDR_DONE;
    return 0;
}

int waveOutReset(intptr_t device)
{
    return 0;
}

int waveOutClose(intptr_t device)
{
    return 0;
}
