/* Stand-in for the PC/SC service and its readers (libpcsclite.so.1, pcsc-lite's ABI), for tests: each call reads the
   readers from the file named by PCSC_READERS, a line each, "NAME" empty or "NAME<TAB>card" holding a card. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { const char *szReader; void *pvUserData; unsigned long dwCurrentState, dwEventState, cbAtr;
    unsigned char rgbAtr[33]; } SCARD_READERSTATE;

static volatile int cancelled[256];
static long contexts;

static int load(char names[16][256], int cards[16])
{
    FILE *file = getenv("PCSC_READERS") ? fopen(getenv("PCSC_READERS"), "r") : NULL;
    int count = 0;
    while (file && count < 16 && fgets(names[count], 256, file)) {
        cards[count] = strstr(names[count], "\tcard") != NULL;
        names[count][strcspn(names[count], "\t\r\n")] = 0;
        count += names[count][0] != 0;
    }
    if (file)
        fclose(file);
    return count;
}

long SCardEstablishContext(unsigned long scope, const void *r1, const void *r2, long *context)
{
    *context = __sync_add_and_fetch(&contexts, 1);
    return 0;
}

long SCardReleaseContext(long context) { return 0; }

long SCardCancel(long context)
{
    cancelled[context & 255] = 1;
    return 0;
}

long SCardListReaders(long context, const char *groups, char *readers, unsigned long *length)
{
    char names[16][256];
    int cards[16], count = load(names, cards);
    unsigned long needed = 1;
    for (int i = 0; i < count; i++)
        needed += strlen(names[i]) + 1;
    if (count == 0)
        return 0x8010002E; /* no readers available */
    if (readers && *length < needed)
        return 0x80100008; /* insufficient buffer */
    for (int i = 0; readers && i < count; i++)
        readers = stpcpy(readers, names[i]) + 1;
    if (readers)
        *readers = 0;
    *length = needed;
    return 0;
}

long SCardGetStatusChange(long context, unsigned long timeout, SCARD_READERSTATE *states, unsigned long count)
{
    for (unsigned long waited = 0;; waited += 50) {
        char names[16][256];
        int cards[16], found = load(names, cards), changed = 0;
        for (unsigned long i = 0; i < count; i++) {
            unsigned long state = 4; /* unknown */
            for (int j = 0; j < found; j++)
                if (strcmp(names[j], states[i].szReader) == 0)
                    state = cards[j] ? 0x20 : 0x10; /* present or empty */
            int differs = state != (states[i].dwCurrentState & 0xFFFD); /* leaves out changed and the event count */
            states[i].dwEventState = differs ? state | 2 : state;
            changed |= differs;
        }
        if (changed)
            return 0;
        if (cancelled[context & 255]) {
            cancelled[context & 255] = 0;
            return 0x80100002; /* cancelled */
        }
        if (waited >= timeout)
            return 0x8010000A; /* timeout */
        usleep(50000);
    }
}
