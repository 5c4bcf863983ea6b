/*
 * Stand-in for the Windows clipboard and global-memory calls that ClipboardResult makes, so its
 * own code runs on Linux under the tests. It is built twice, as user32.dll and kernel32.dll beside
 * the test assembly. One opener at a time; emptying or setting the content raises the sequence
 * number; SetClipboardData takes the memory over, and GetClipboardData hands it back to a test.
 */
#include <stdint.h>
#include <stdlib.h>

typedef struct { size_t size; char data[]; } block;

static int open_now;
static uint32_t sequence = 1;
static uint32_t format_now;
static block *content;

void *GlobalAlloc(uint32_t flags, size_t bytes)
{
    (void)flags;
    block *memory = malloc(sizeof(block) + bytes);
    if (memory) memory->size = bytes;
    return memory;
}

void *GlobalLock(block *memory) { return memory ? memory->data : NULL; }
int GlobalUnlock(block *memory) { (void)memory; return 0; }
void *GlobalFree(block *memory) { free(memory); return NULL; }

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

void *SetClipboardData(uint32_t format, block *memory)
{
    if (!open_now || !memory) return NULL;
    if (content != memory) free(content);
    content = memory;
    format_now = format;
    sequence++;
    return memory;
}

void *GetClipboardData(uint32_t format) { return open_now && format == format_now ? content : NULL; }
