/* Stand-in for the Windows entry points MireVio's DllImports call (user32, wtsapi32, kernel32),
   built into one shared library that Mono finds through the agent's dllmap.
   Input and blocking calls write what they were asked to do to stderr (or MIREVIO_WIN32_LOG) and report success;
   the desktop calls report the signed-in "Default" desktop; GetLongPathName returns the path unchanged. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

typedef struct { int32_t x, y; uint32_t data, flags, time; uintptr_t extra; } Mouse;
typedef struct { uint16_t key, scan; uint32_t flags, time; uintptr_t extra; } Keyboard;
typedef struct { uint32_t type; union { Mouse mouse; Keyboard keyboard; } data; } Input;

/* Each call's line goes to stderr, or to the file MIREVIO_WIN32_LOG names. */
static void say(const char *text)
{
    const char *name = getenv("MIREVIO_WIN32_LOG");
    FILE *log = name && *name ? fopen(name, "a") : NULL;
    fprintf(log ? log : stderr, "%s\n", text);
    if (log) fclose(log); else fflush(stderr);
}

uint32_t SendInput(uint32_t count, Input *inputs, int32_t size)
{
    char line[160];
    for (uint32_t i = 0; i < count; i++) {
        Input *input = (Input *)((char *)inputs + (size_t)i * size);
        if (input->type == 1)
            snprintf(line, sizeof line, "win32: SendInput key vk=0x%02X scan=%u flags=0x%04X", input->data.keyboard.key, input->data.keyboard.scan, input->data.keyboard.flags);
        else
            snprintf(line, sizeof line, "win32: SendInput mouse x=%d y=%d data=%d flags=0x%04X", input->data.mouse.x, input->data.mouse.y, (int32_t)input->data.mouse.data, input->data.mouse.flags);
        say(line);
    }
    return count;
}

int32_t SetCursorPos(int32_t x, int32_t y)
{
    char line[80];
    snprintf(line, sizeof line, "win32: SetCursorPos x=%d y=%d", x, y);
    say(line);
    return 1;
}

int32_t BlockInput(int32_t block) { say(block ? "win32: BlockInput on" : "win32: BlockInput off"); return 1; }
int32_t FlashWindow(void *window, int32_t invert) { (void)window; (void)invert; say("win32: FlashWindow"); return 1; }

static int desktop;
void *OpenInputDesktop(uint32_t flags, int32_t inherit, uint32_t access) { (void)flags; (void)inherit; (void)access; return &desktop; }
int32_t CloseDesktop(void *handle) { (void)handle; return 1; }

int32_t GetUserObjectInformationW(void *handle, int32_t index, wchar16 *info, int32_t length, int32_t *needed)
{
    static const char name[] = "Default";
    (void)handle;
    *needed = (int32_t)sizeof name * 2;
    if (index != 2 || length < *needed) return 0;
    for (size_t i = 0; i < sizeof name; i++) info[i] = (wchar16)name[i];
    return 1;
}
int32_t GetUserObjectInformation(void *handle, int32_t index, wchar16 *info, int32_t length, int32_t *needed) { return GetUserObjectInformationW(handle, index, info, length, needed); }

/* WTSConnectState (8) of the current session: WTSActive (0). */
int32_t WTSQuerySessionInformation(void *server, int32_t session, int32_t kind, void **buffer, int32_t *bytes)
{
    (void)server; (void)session;
    if (kind != 8) return 0;
    *buffer = calloc(1, sizeof(int32_t));
    *bytes = (int32_t)sizeof(int32_t);
    return *buffer != NULL;
}
int32_t WTSQuerySessionInformationA(void *server, int32_t session, int32_t kind, void **buffer, int32_t *bytes) { return WTSQuerySessionInformation(server, session, kind, buffer, bytes); }
void WTSFreeMemory(void *buffer) { free(buffer); }

static int hook;
void *SetWinEventHook(uint32_t min, uint32_t max, void *module, void *callback, uint32_t process, uint32_t thread, uint32_t flags)
{
    (void)min; (void)max; (void)module; (void)callback; (void)process; (void)thread; (void)flags;
    return &hook;
}
int32_t UnhookWinEvent(void *handle) { (void)handle; return 1; }

/* Linux paths have no short forms: the long path is the path itself. */
uint32_t GetLongPathNameW(const wchar16 *path, wchar16 *result, uint32_t length)
{
    uint32_t count = 0;
    while (path[count]) count++;
    if (count + 1 > length) return count + 1;
    memcpy(result, path, (count + 1) * sizeof(wchar16));
    return count;
}
uint32_t GetLongPathName(const wchar16 *path, wchar16 *result, uint32_t length) { return GetLongPathNameW(path, result, length); }
