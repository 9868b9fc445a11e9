/* Stand-in for user32.dll (Windows itself, the host) on Linux, for the client's and
 * DormeRo.Shared's calls. Windows, messages, focus and input reach Mono's WinForms through the
 * managed half (stubs/engine/Windows.cs): posted and sent messages arrive in a window's WndProc,
 * GetMessage waits on the calling thread's WinForms queue. Kept here in C: system parameters,
 * window properties and long values, the cursor's show counter, registered message names and
 * device notifications. Built with gcc into libuser32.so. */
#define _GNU_SOURCE
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include "managed.h"

/* System parameters: the values set, and the defaults of a desktop that has none set. */
#define SPI_GETSCREENSAVEACTIVE 0x10
#define SPI_SETSCREENSAVEACTIVE 0x11
static int screen_saver_active = 1;
static uint8_t accessibility[0x44][64];
#define SPI_SETWORKAREA 0x2F
#define SPI_GETWORKAREA 0x30
static int32_t work_area[4]; /* left, top, right, bottom; the primary screen's bounds until set */
static int work_area_set;

BOOL SystemParametersInfo(uint32_t action, uint32_t param, void *value, uint32_t winIni)
{
    if (action == SPI_GETSCREENSAVEACTIVE) { *(BOOL *)value = screen_saver_active; return 1; }
    if (action == SPI_SETSCREENSAVEACTIVE) { screen_saver_active = param != 0; return 1; }
    if (action == SPI_SETWORKAREA && value) { memcpy(work_area, value, sizeof work_area); work_area_set = 1; return 1; }
    if (action == SPI_GETWORKAREA && value) {
        if (work_area_set) memcpy(value, work_area, sizeof work_area);
        else CALL("ScreenBounds", &value);
        return 1;
    }
    /* The accessibility pairs (0x32/0x33 filter keys, 0x34/0x35 toggle keys, 0x36/0x37 sticky
     * keys, 0x3A/0x3B mouse keys, 0x42/0x43 high contrast): GET is the even action, SET the next.
     * Each structure starts with its size; the HIGHCONTRAST name pointer is not kept. */
    if (action >= 0x32 && action <= 0x43 && value) {
        uint32_t size = *(uint32_t *)value, get = action & ~1u;
        if (size > sizeof accessibility[0]) size = sizeof accessibility[0];
        if (get == 0x42) size = 8;
        if (action == get) {
            if (accessibility[get][0]) memcpy((char *)value + 4, accessibility[get] + 4, size - 4);
            else memset((char *)value + 4, 0, size - 4);
        } else {
            memcpy(accessibility[get] + 4, (char *)value + 4, size - 4);
            accessibility[get][0] = 1;
        }
        return 1;
    }
    errno = 87; /* ERROR_INVALID_PARAMETER */
    return 0;
}

/* Window properties and long values, kept per window. */
typedef struct entry { void *wnd; long key; char name[64]; void *value; struct entry *next; } entry;
static entry *entries;

static entry *find(void *wnd, long key, const char *name, int create)
{
    for (entry *e = entries; e; e = e->next)
        if (e->wnd == wnd && e->key == key && strcmp(e->name, name) == 0) return e;
    if (!create) return NULL;
    entry *e = calloc(1, sizeof *e);
    e->wnd = wnd; e->key = key;
    strncpy(e->name, name, sizeof e->name - 1);
    e->next = entries; entries = e;
    return e;
}

static void utf16_to_ascii(const WCHAR *in, char *out, int size)
{
    int i = 0;
    for (; in && in[i] && i < size - 1; i++) out[i] = in[i] < 128 ? (char)in[i] : '?';
    out[i] = 0;
}

BOOL SetProp(void *wnd, const WCHAR *name, void *data)
{
    char key[64];
    utf16_to_ascii(name, key, sizeof key);
    find(wnd, 0, key, 1)->value = data;
    return 1;
}

void *GetWindowLongPtr(void *wnd, int index)
{
    entry *e = find(wnd, index, "", 0);
    return e ? e->value : NULL;
}

void *SetWindowLongPtr(void *wnd, int index, void *value)
{
    entry *e = find(wnd, index, "", 1);
    void *previous = e->value;
    e->value = value;
    return previous;
}

/* A window procedure set with SetWindowLongPtr is called as it is. */
void *CallWindowProc(void *proc, void *wnd, uint32_t msg, void *wParam, void *lParam)
{
    if (!proc) return NULL;
    return ((void *(*)(void *, uint32_t, void *, void *))proc)(wnd, msg, wParam, lParam);
}

/* WinForms paints its own windows: no update region is left for the caller. */
BOOL GetUpdateRect(void *wnd, void *rect, BOOL erase) { return 0; }
BOOL ValidateRect(void *wnd, void *rect) { return 1; }
BOOL InvalidateRect(void *wnd, void *rect, BOOL erase) { return 1; }
BOOL UpdateWindow(void *wnd) { return 1; }

/* The cursor is shown while the counter is 0 or more. */
static int cursor_count;
int ShowCursor(BOOL show)
{
    cursor_count += show ? 1 : -1;
    CALL("ShowCursor", &cursor_count);
    return cursor_count;
}

/* Registered message names get ids from 0xC000 up, the same id for the same name. */
static WCHAR message_names[256][64];
static int message_count;
uint32_t RegisterWindowMessage(const WCHAR *name)
{
    for (int i = 0; i < message_count; i++) {
        int j = 0;
        while (j < 63 && name[j] && message_names[i][j] == name[j]) j++;
        if (message_names[i][j] == name[j] && (j == 63 || !name[j])) return 0xC000 + i;
    }
    if (message_count == 256) return 0;
    for (int j = 0; j < 63 && name[j]; j++) message_names[message_count][j] = name[j];
    return 0xC000 + message_count++;
}

/* The shell's window events: the window is registered, and no shell sends any here. */
static void *taskman_wnd, *shell_hook_wnd;
BOOL SetTaskmanWindow(void *wnd) { taskman_wnd = wnd; return 1; }
BOOL RegisterShellHookWindow(void *wnd) { shell_hook_wnd = wnd; return 1; }
BOOL DeregisterShellHookWindow(void *wnd) { if (shell_hook_wnd == wnd) shell_hook_wnd = NULL; return 1; }

/* Device notifications: a handle per registration; no device events are raised. */
void *RegisterDeviceNotification(void *recipient, void *filter, uint32_t flags)
{
    static long count;
    return (void *)++count;
}

/* WinForms windows have no dialog items. */
void *GetDlgItem(void *dialog, int id) { return NULL; }

/* The keys of an US keyboard: virtual key in the low byte, shift state (1 shift) in the high. */
int16_t VkKeyScan(WCHAR ch)
{
    static const char shifted[] = ")!@#$%^&*(";
    if (ch >= 'a' && ch <= 'z') return ch - 'a' + 'A';
    if (ch >= 'A' && ch <= 'Z') return 0x100 | ch;
    if (ch >= '0' && ch <= '9') return ch;
    for (int i = 0; i < 10; i++) if (ch == shifted[i]) return 0x100 | ('0' + i);
    switch (ch) {
    case ' ': return 0x20; case '\r': return 0x0D; case '\t': return 0x09; case '\b': return 0x08;
    case ';': return 0xBA; case ':': return 0x1BA; case '=': return 0xBB; case '+': return 0x1BB;
    case ',': return 0xBC; case '<': return 0x1BC; case '-': return 0xBD; case '_': return 0x1BD;
    case '.': return 0xBE; case '>': return 0x1BE; case '/': return 0xBF; case '?': return 0x1BF;
    case '`': return 0xC0; case '~': return 0x1C0; case '[': return 0xDB; case '{': return 0x1DB;
    case '\\': return 0xDC; case '|': return 0x1DC; case ']': return 0xDD; case '}': return 0x1DD;
    case '\'': return 0xDE; case '"': return 0x1DE;
    }
    return -1;
}

/* Ending the session is the host's to do: it is refused here. */
BOOL ExitWindowsEx(uint32_t flags, uint32_t reason)
{
    fprintf(stderr, "user32 stand-in: ExitWindowsEx(0x%x) refused, the session is not ended here\n", flags);
    errno = 5; /* ERROR_ACCESS_DENIED */
    return 0;
}

/* What goes to WinForms. */
BOOL PostMessage(void *wnd, uint32_t msg, void *wParam, void *lParam) { return R_BOOL("PostMessage", &wnd, &msg, &wParam, &lParam); }
void *SendMessage(void *wnd, uint32_t msg, void *wParam, void *lParam) { return R_PTR("SendMessage", &wnd, &msg, &wParam, &lParam); }
BOOL GetMessage(void *msg, void *wnd, uint32_t filterMin, uint32_t filterMax) { return R_BOOL("GetMessage", &msg, &wnd, &filterMin, &filterMax); }
void *DispatchMessage(void *msg) { return R_PTR("DispatchMessage", &msg); }
uint32_t MsgWaitForMultipleObjects(uint32_t count, void **handles, BOOL waitAll, int ms, uint32_t wakeMask)
{
    return R_INT("MsgWaitForMultipleObjects", &count, &handles, &waitAll, &ms, &wakeMask);
}
BOOL EnumWindows(void *callback, void *lParam) { return R_BOOL("EnumWindows", &callback, &lParam); }
void *FindWindow(const WCHAR *className, const WCHAR *title) { return R_PTR("FindWindow", &className, &title); }
int GetWindowText(void *wnd, WCHAR *text, int max) { return R_INT("GetWindowText", &wnd, &text, &max); }
int GetClassName(void *wnd, WCHAR *name, int max) { return R_INT("GetClassName", &wnd, &name, &max); }
void *GetWindow(void *wnd, uint32_t cmd) { return R_PTR("GetWindow", &wnd, &cmd); }
uint32_t GetWindowThreadProcessId(void *wnd, uint32_t *pid) { return R_INT("GetWindowThreadProcessId", &wnd, &pid); }
BOOL IsWindow(void *wnd) { return R_BOOL("IsWindow", &wnd); }
BOOL IsWindowVisible(void *wnd) { return R_BOOL("IsWindowVisible", &wnd); }
BOOL IsIconic(void *wnd) { return R_BOOL("IsIconic", &wnd); }
BOOL ShowWindow(void *wnd, int cmd) { return R_BOOL("ShowWindow", &wnd, &cmd); }
BOOL SetWindowPos(void *wnd, void *after, int x, int y, int cx, int cy, uint32_t flags)
{
    return R_BOOL("SetWindowPos", &wnd, &after, &x, &y, &cx, &cy, &flags);
}
BOOL GetWindowRect(void *wnd, int32_t *rect) { return R_BOOL("GetWindowRect", &wnd, &rect); }
BOOL SetForegroundWindow(void *wnd) { return R_BOOL("SetForegroundWindow", &wnd); }
void *GetForegroundWindow(void) { return R_PTR("GetForegroundWindow"); }
void *GetFocus(void) { return R_PTR("GetFocus"); }
int16_t GetKeyState(int key) { return (int16_t)R_INT("GetKeyState", &key); }
BOOL GetLastInputInfo(uint32_t *info) { return R_BOOL("GetLastInputInfo", &info); }
uint32_t SendInput(int count, void *inputs, int size) { return R_INT("SendInput", &count, &inputs, &size); }
int GetGuiResources(void *process, int flags) { return R_INT("GetGuiResources", &process, &flags); }
