/*
 * Stand-in for the Windows API functions that Form1 imports from user32, gdi32, ole32, oleacc and
 * shcore, for Mono on Linux. The build compiles it with gcc into the output folder, and the
 * dllmap entries of App.config point those DLL names at it. Plain answers: there is no foreground
 * window, no other window and no monitor; GetWindowLong and SetWindowLong keep the value set;
 * UpdateLayeredWindow draws nothing; DeleteObject frees the GDI+ image that Mono's
 * Bitmap.GetHbitmap makes.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef void *HANDLE;
typedef int32_t BOOL;
typedef int32_t HRESULT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef BOOL (*ENUMPROC)(HANDLE hwnd, intptr_t lparam);

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)

extern int GdipDisposeImage(void *image);

/* user32: windows */
HANDLE GetForegroundWindow(void) { return NULL; }
int GetClassName(HANDLE hwnd, char *name, int max) { if (max > 0) name[0] = 0; return 0; }
int GetWindowText(HANDLE hwnd, char *text, int max) { if (max > 0) text[0] = 0; return 0; }
BOOL GetWindowRect(HANDLE hwnd, RECT *rect) { memset(rect, 0, sizeof *rect); return 0; }
uint32_t GetWindowThreadProcessId(HANDLE hwnd, uint32_t *pid) { if (pid) *pid = 0; return 0; }
BOOL EnumWindows(ENUMPROC proc, intptr_t lparam) { return 1; }
BOOL IsWindowVisible(HANDLE hwnd) { return 0; }
BOOL SetWindowPos(HANDLE hwnd, HANDLE after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra) { }
BOOL ShowWindow(HANDLE hwnd, int cmd) { return 0; }
BOOL SetForegroundWindow(HANDLE hwnd) { return 0; }

/* user32: monitors and DPI */
HANDLE MonitorFromWindow(HANDLE hwnd, uint32_t flags) { return NULL; }
HANDLE MonitorFromPoint(POINT pt, uint32_t flags) { return NULL; }
BOOL GetMonitorInfo(HANDLE monitor, void *info) { return 0; }
HANDLE GetThreadDpiAwarenessContext(void) { return NULL; }
int GetAwarenessFromDpiAwarenessContext(HANDLE context) { return 0; }

/* user32: window longs, kept per window and index */
struct window_long { HANDLE hwnd; int index; int32_t value; struct window_long *next; };
static struct window_long *window_longs;

static struct window_long *find_long(HANDLE hwnd, int index, int create)
{
    struct window_long *entry;
    for (entry = window_longs; entry; entry = entry->next)
        if (entry->hwnd == hwnd && entry->index == index) return entry;
    if (!create) return NULL;
    entry = calloc(1, sizeof *entry);
    entry->hwnd = hwnd;
    entry->index = index;
    entry->next = window_longs;
    window_longs = entry;
    return entry;
}

int32_t GetWindowLong(HANDLE hwnd, int index)
{
    struct window_long *entry = find_long(hwnd, index, 0);
    return entry ? entry->value : 0;
}

int32_t SetWindowLong(HANDLE hwnd, int index, int32_t value)
{
    struct window_long *entry = find_long(hwnd, index, 1);
    int32_t previous = entry->value;
    entry->value = value;
    return previous;
}

/* user32 and gdi32: layered drawing */
HANDLE GetDC(HANDLE hwnd) { return (HANDLE)1; }
int ReleaseDC(HANDLE hwnd, HANDLE dc) { return 1; }
HANDLE CreateCompatibleDC(HANDLE dc) { return (HANDLE)1; }
BOOL DeleteDC(HANDLE dc) { return 1; }
HANDLE SelectObject(HANDLE dc, HANDLE object) { return NULL; }
BOOL DeleteObject(HANDLE object) { return object && GdipDisposeImage(object) == 0; }
BOOL UpdateLayeredWindow(HANDLE hwnd, HANDLE dst, void *pos, void *size, HANDLE src, void *srcpos,
    int key, void *blend, int flags) { return 1; }

/* ole32, oleacc, shcore: no COM, no accessibility, no per-monitor DPI */
HRESULT GetRunningObjectTable(int reserved, void **table) { *table = NULL; return E_NOTIMPL; }
HRESULT CreateBindCtx(int reserved, void **context) { *context = NULL; return E_NOTIMPL; }
HRESULT AccessibleObjectFromWindow(HANDLE hwnd, uint32_t id, void *riid, void **object) { *object = NULL; return E_FAIL; }
HRESULT GetDpiForMonitor(HANDLE monitor, int type, uint32_t *x, uint32_t *y) { return E_INVALIDARG; }
