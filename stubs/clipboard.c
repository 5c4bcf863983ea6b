/*
 * Stand-in for the Windows clipboard and global-memory calls that ClipboardResult makes, so its
 * own code runs on Linux under the tests. It is built twice, as user32.dll and kernel32.dll beside
 * the test assembly. One opener at a time; emptying or setting the content raises the sequence
 * number; SetClipboardData takes the memory over, and GetClipboardData hands it back to a test.
 */
#include <stdint.h>
#include <stdlib.h>

static int open_now;
static uint32_t sequence = 1;
static uint32_t format_now;
static void *content;

/* A handle is the memory itself, so locking it gives it back as it is. */
void *GlobalAlloc(uint32_t flags, size_t bytes) { (void)flags; return malloc(bytes); }
void *GlobalLock(void *memory) { return memory; }
int GlobalUnlock(void *memory) { (void)memory; return 0; }
void *GlobalFree(void *memory) { free(memory); return NULL; }

uint32_t GetClipboardSequenceNumber(void) { return sequence; }

int OpenClipboard(intptr_t owner)
{
    (void)owner;
    if (open_now) return 0;
    open_now = 1;
    return 1;
}

int CloseClipboard(void)
{
    if (!open_now) return 0;
    open_now = 0;
    return 1;
}

int EmptyClipboard(void)
{
    if (!open_now) return 0;
    free(content);
    content = NULL;
    format_now = 0;
    sequence++;
    return 1;
}

void *SetClipboardData(uint32_t format, void *memory)
{
    if (!open_now || !memory) return NULL;
    if (content != memory) free(content);
    content = memory;
    format_now = format;
    sequence++;
    return memory;
}

void *GetClipboardData(uint32_t format) { return open_now && format == format_now ? content : NULL; }
