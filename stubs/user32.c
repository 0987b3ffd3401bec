/* Stand-in for user32.dll on Linux, for tests and tries: not Windows, only the functions ObreTec
 * imports. Keys come from the text file named by OBRETEC_STUB_KEYS (lines "down VK", "up VK",
 * "wait MS"), played through the low-level keyboard hook; the foreground window belongs to the
 * process whose id is in OBRETEC_STUB_FOREGROUND_PID. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

enum { WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYS = 4,
       LLKHF_INJECTED = 0x10, LLKHF_UP = 0x80, INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 2 };

static HOOKPROC hook;
static unsigned char down[256];
/* SendInput's events, played after the current hook call returns. */
static pthread_mutex_t queue_lock = PTHREAD_MUTEX_INITIALIZER;
static struct { uint16_t vk; int up; } queue[64];
static int queued;

static void play(uint32_t vk, int up, int injected)
{
    vk &= 255;
    /* As on Windows: WM_SYSKEYDOWN and WM_SYSKEYUP while Alt is down. */
    int alt = vk == 164 || vk == 165 || down[164] || down[165];
    KBDLLHOOKSTRUCT key = { vk, 0, (up ? LLKHF_UP : 0) | (injected ? LLKHF_INJECTED : 0), 0, 0 };
    if (hook)
        hook(0, (up ? WM_KEYUP : WM_KEYDOWN) + (alt ? WM_SYS : 0), (intptr_t)&key);
    down[vk] = !up;
}

static void play_queued(void)
{
    for (;;) {
        pthread_mutex_lock(&queue_lock);
        if (queued == 0) {
            pthread_mutex_unlock(&queue_lock);
            return;
        }
        uint16_t vk = queue[0].vk;
        int up = queue[0].up;
        memmove(queue, queue + 1, --queued * sizeof queue[0]);
        pthread_mutex_unlock(&queue_lock);
        play(vk, up, 1);
    }
}

void *SetWindowsHookExW(int id, HOOKPROC proc, void *module, uint32_t thread)
{
    if (id != WH_KEYBOARD_LL)
        return NULL;
    hook = proc;
    return (void *)&hook;
}

intptr_t CallNextHookEx(void *hhk, int code, uintptr_t wParam, intptr_t lParam)
{
    return 0;
}

/* Plays the key file and never returns: at its end it waits for more lines, as tail -f does. */
int GetMessageW(void *msg, void *hwnd, uint32_t min, uint32_t max)
{
    const char *path = getenv("OBRETEC_STUB_KEYS");
    FILE *keys = NULL;
    char line[128];
    unsigned n;
    for (;;) {
        if (!keys && path)
            keys = fopen(path, "r");
        long at = keys ? ftell(keys) : 0;
        if (!keys || !fgets(line, sizeof line, keys) || !strchr(line, '\n')) {
            if (keys) {
                clearerr(keys);
                fseek(keys, at, SEEK_SET); /* a line still being written is read again whole */
            }
            usleep(10000);
            continue;
        }
        if (sscanf(line, "down %u", &n) == 1)
            play(n, 0, 0);
        else if (sscanf(line, "up %u", &n) == 1)
            play(n, 1, 0);
        else if (sscanf(line, "wait %u", &n) == 1)
            usleep(n * 1000);
        play_queued();
    }
}

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != sizeof(INPUT))
        return 0;
    uint32_t i;
    pthread_mutex_lock(&queue_lock);
    for (i = 0; i < count && queued < 64; i++)
        if (inputs[i].type == INPUT_KEYBOARD) {
            queue[queued].vk = inputs[i].u.ki.wVk;
            queue[queued++].up = (inputs[i].u.ki.dwFlags & KEYEVENTF_KEYUP) != 0;
        }
    pthread_mutex_unlock(&queue_lock);
    return i;
}

/* 16, 17 and 18 answer for either side, as on Windows. */
short GetAsyncKeyState(int vk)
{
    int side = vk >= 16 && vk <= 18 ? 160 + 2 * (vk - 16) : 0;
    int is_down = (vk & 255) == vk && (down[vk] || (side && (down[side] || down[side + 1])));
    return is_down ? (short)0x8000 : 0;
}

void *GetForegroundWindow(void)
{
    return getenv("OBRETEC_STUB_FOREGROUND_PID") ? (void *)&hook : NULL;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    const char *owner = getenv("OBRETEC_STUB_FOREGROUND_PID");
    if (!hwnd || !owner)
        return 0;
    if (pid)
        *pid = (uint32_t)atoi(owner);
    return 1;
}
