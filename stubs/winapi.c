/*
 * Stand-in for the Windows API functions that Form1 imports from user32, gdi32, ole32, oleacc and
 * shcore, for Mono on Linux. The build compiles it with gcc into the output folder, and the
 * dllmap entries of App.config point those DLL names at it. It answers from the X display, on a
 * connection of its own:
 * - layered drawing: UpdateLayeredWindow puts the bitmap selected into the memory DC (Mono's
 *   Bitmap.GetHbitmap hands out a GDI+ bitmap) on an X child window of the form's handle, as its
 *   background pixmap, so Mono's repaints of the handle don't wipe it; the child selects no input,
 *   so clicks reach the form. Clearing WS_EX_LAYERED with SetWindowLong unmaps the child.
 *   DeleteObject frees the GDI+ bitmap;
 * - windows: the foreground window is the root's _NET_ACTIVE_WINDOW, EnumWindows walks
 *   _NET_CLIENT_LIST, a window's process id comes from the X-Resource extension, its text from
 *   _NET_WM_NAME or WM_NAME and its class from WM_CLASS; ShowWindow, SetForegroundWindow and
 *   SetWindowPos map and raise another program's window and ask the window manager to activate it;
 * - monitors are the Xinerama heads, the work area is the whole head;
 * - keybd_event sends the keys the code uses through XTest.
 * GetWindowLong and SetWindowLong keep the value set. There is no COM, no accessibility and no
 * per-monitor DPI.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/Xinerama.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>

typedef void *HANDLE;
typedef int32_t BOOL;
typedef int32_t HRESULT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { int32_t size; RECT monitor, work; uint32_t flags; } MONITORINFO;
typedef BOOL (*ENUMPROC)(HANDLE hwnd, intptr_t lparam);

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define GWL_EXSTYLE (-20)
#define WS_EX_LAYERED 0x00080000
#define SWP_NOACTIVATE 0x0010
#define KEYEVENTF_KEYUP 0x0002

/* libgdiplus: the leading fields of its BitmapData, with room for the rest */
typedef struct { int32_t x, y, width, height; } GpRect;
typedef struct { uint32_t width, height; int32_t stride, format; void *scan0; char rest[128]; } BitmapData;
extern int GdipDisposeImage(void *image);
extern int GdipBitmapLockBits(void *bitmap, const GpRect *rect, uint32_t flags, int32_t format, BitmapData *data);
extern int GdipBitmapUnlockBits(void *bitmap, BitmapData *data);

/* One display connection, used under a lock; X errors (a window that has gone) are ignored. */
static Display *display;
static pthread_mutex_t display_lock = PTHREAD_MUTEX_INITIALIZER;
static int (*previous_handler)(Display *, XErrorEvent *);

static int ignore_error(Display *d, XErrorEvent *event) { return 0; }

static Display *begin(void)
{
    pthread_mutex_lock(&display_lock);
    if (!display) display = XOpenDisplay(NULL);
    if (!display) { pthread_mutex_unlock(&display_lock); return NULL; }
    previous_handler = XSetErrorHandler(ignore_error);
    return display;
}

static void end(void)
{
    XSync(display, False);
    XSetErrorHandler(previous_handler);
    pthread_mutex_unlock(&display_lock);
}

/* The first item of a property, or 0. */
static unsigned long first_item(Display *d, Window window, const char *name, Atom type)
{
    Atom actual;
    int format;
    unsigned long count, after, value = 0;
    unsigned char *data = NULL;
    if (XGetWindowProperty(d, window, XInternAtom(d, name, False), 0, 1, False, type, &actual, &format,
            &count, &after, &data) == Success && data && count > 0 && format == 32)
        value = *(unsigned long *)data;
    if (data) XFree(data);
    return value;
}

static int window_rect(Display *d, Window window, RECT *rect)
{
    XWindowAttributes attributes;
    Window child;
    int x, y;
    if (!XGetWindowAttributes(d, window, &attributes)
        || !XTranslateCoordinates(d, window, attributes.root, 0, 0, &x, &y, &child)) return 0;
    rect->left = x;
    rect->top = y;
    rect->right = x + attributes.width;
    rect->bottom = y + attributes.height;
    return 1;
}

static int viewable(Display *d, Window window)
{
    XWindowAttributes attributes;
    return XGetWindowAttributes(d, window, &attributes) && attributes.map_state == IsViewable;
}

static uint32_t window_pid(Display *d, Window window)
{
    XResClientIdSpec spec = { window, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *values = NULL;
    long count = 0, i;
    uint32_t pid = 0;
    if (XResQueryClientIds(d, 1, &spec, &count, &values) != Success) return 0;
    for (i = 0; i < count; i++)
        if (values[i].spec.mask == XRES_CLIENT_ID_PID_MASK) pid = (uint32_t)XResGetClientPid(&values[i]);
    XResClientIdsDestroy(count, values);
    return pid;
}

/* Map and raise another program's window, and ask the window manager to activate it. */
static BOOL bring_up(HANDLE hwnd, int activate)
{
    Display *d = begin();
    Window window = (Window)hwnd;
    BOOL was_visible = 0;
    if (!d) return 0;
    if (window_pid(d, window) != (uint32_t)getpid())
    {
        was_visible = viewable(d, window);
        XMapRaised(d, window);
        if (activate)
        {
            XEvent event;
            memset(&event, 0, sizeof event);
            event.xclient.type = ClientMessage;
            event.xclient.window = window;
            event.xclient.message_type = XInternAtom(d, "_NET_ACTIVE_WINDOW", False);
            event.xclient.format = 32;
            event.xclient.data.l[0] = 2;
            event.xclient.data.l[1] = CurrentTime;
            XSendEvent(d, DefaultRootWindow(d), False, SubstructureRedirectMask | SubstructureNotifyMask, &event);
        }
    }
    end();
    return was_visible;
}

/* user32: windows */
HANDLE GetForegroundWindow(void)
{
    Display *d = begin();
    unsigned long window;
    XWindowAttributes attributes;
    if (!d) return NULL;
    window = first_item(d, DefaultRootWindow(d), "_NET_ACTIVE_WINDOW", XA_WINDOW);
    /* A window manager may leave a closed window there. */
    if (window && !XGetWindowAttributes(d, window, &attributes)) window = 0;
    end();
    return (HANDLE)window;
}

/* Copies UTF-8 text, cut at a character boundary, and returns its length. */
static int copy_text(char *target, int max, const char *text)
{
    int length = text ? (int)strlen(text) : 0;
    if (max <= 0) return 0;
    if (length > max - 1)
        for (length = max - 1; length > 0 && ((unsigned char)text[length] & 0xC0) == 0x80; length--) ;
    if (length > 0) memcpy(target, text, length);
    target[length] = 0;
    return length;
}

int GetClassName(HANDLE hwnd, char *name, int max)
{
    Display *d = begin();
    XClassHint hint = { NULL, NULL };
    int length;
    if (!d) return copy_text(name, max, NULL);
    XGetClassHint(d, (Window)hwnd, &hint);
    length = copy_text(name, max, hint.res_class);
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    end();
    return length;
}

int GetWindowText(HANDLE hwnd, char *text, int max)
{
    Display *d = begin();
    Atom actual;
    int format, length;
    unsigned long count, after;
    unsigned char *data = NULL;
    if (!d) return copy_text(text, max, NULL);
    if (XGetWindowProperty(d, (Window)hwnd, XInternAtom(d, "_NET_WM_NAME", False), 0, 1024, False,
            XInternAtom(d, "UTF8_STRING", False), &actual, &format, &count, &after, &data) != Success || !data)
        XGetWindowProperty(d, (Window)hwnd, XA_WM_NAME, 0, 1024, False, AnyPropertyType, &actual, &format,
            &count, &after, &data);
    length = copy_text(text, max, (char *)data);
    if (data) XFree(data);
    end();
    return length;
}

BOOL GetWindowRect(HANDLE hwnd, RECT *rect)
{
    Display *d = begin();
    BOOL found;
    memset(rect, 0, sizeof *rect);
    if (!d) return 0;
    found = window_rect(d, (Window)hwnd, rect);
    end();
    return found;
}

uint32_t GetWindowThreadProcessId(HANDLE hwnd, uint32_t *pid)
{
    Display *d = begin();
    uint32_t found = 0;
    if (d)
    {
        found = window_pid(d, (Window)hwnd);
        end();
    }
    if (pid) *pid = found;
    return found;
}

BOOL EnumWindows(ENUMPROC proc, intptr_t lparam)
{
    Display *d = begin();
    Atom actual;
    int format;
    unsigned long count = 0, after, i;
    unsigned char *data = NULL;
    Window *windows = NULL;
    if (!d) return 1;
    if (XGetWindowProperty(d, DefaultRootWindow(d), XInternAtom(d, "_NET_CLIENT_LIST", False), 0, 4096, False,
            XA_WINDOW, &actual, &format, &count, &after, &data) == Success && data && format == 32)
    {
        windows = malloc(count * sizeof *windows);
        memcpy(windows, data, count * sizeof *windows);
    }
    else count = 0;
    if (data) XFree(data);
    end();
    /* The callback calls back into this library, so the lock is not held here. */
    for (i = 0; i < count && proc((HANDLE)windows[i], lparam); i++) ;
    free(windows);
    return 1;
}

BOOL IsWindowVisible(HANDLE hwnd)
{
    Display *d = begin();
    BOOL visible;
    if (!d) return 0;
    visible = viewable(d, (Window)hwnd);
    end();
    return visible;
}

BOOL SetWindowPos(HANDLE hwnd, HANDLE after, int x, int y, int cx, int cy, uint32_t flags)
{
    bring_up(hwnd, !(flags & SWP_NOACTIVATE));
    return 1;
}

BOOL ShowWindow(HANDLE hwnd, int cmd) { return bring_up(hwnd, 1); }

BOOL SetForegroundWindow(HANDLE hwnd) { bring_up(hwnd, 1); return 1; }

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    Display *d;
    KeySym key;
    int event, error, major, minor;
    switch (vk)
    {
        case 0x12: key = XK_Alt_L; break;
        case 0x21: key = XK_Prior; break;
        case 0x22: key = XK_Next; break;
        case 0x0D: key = XK_Return; break;
        case 0x1B: key = XK_Escape; break;
        default:
            if (vk < 0x30 || vk > 0x39) return;
            key = XK_0 + (vk - 0x30);
    }
    if (!(d = begin())) return;
    if (XTestQueryExtension(d, &event, &error, &major, &minor))
        XTestFakeKeyEvent(d, XKeysymToKeycode(d, key), !(flags & KEYEVENTF_KEYUP), CurrentTime);
    end();
}

/* user32: monitors, handle i + 1 for Xinerama head i, and DPI */
static int heads(Display *d, RECT **rects)
{
    int count = 0, i;
    XineramaScreenInfo *info = XineramaIsActive(d) ? XineramaQueryScreens(d, &count) : NULL;
    if (!info) count = 1;
    *rects = calloc(count, sizeof **rects);
    for (i = 0; i < count; i++)
    {
        RECT *rect = &(*rects)[i];
        rect->left = info ? info[i].x_org : 0;
        rect->top = info ? info[i].y_org : 0;
        rect->right = rect->left + (info ? info[i].width : DisplayWidth(d, DefaultScreen(d)));
        rect->bottom = rect->top + (info ? info[i].height : DisplayHeight(d, DefaultScreen(d)));
    }
    if (info) XFree(info);
    return count;
}

/* The head that holds the point, else the nearest one. */
static HANDLE head_at(Display *d, int x, int y)
{
    RECT *rects;
    int count = heads(d, &rects), i, best = 0;
    long best_distance = -1;
    for (i = 0; i < count; i++)
    {
        long dx = x < rects[i].left ? rects[i].left - x : x >= rects[i].right ? x - rects[i].right + 1 : 0;
        long dy = y < rects[i].top ? rects[i].top - y : y >= rects[i].bottom ? y - rects[i].bottom + 1 : 0;
        if (best_distance < 0 || dx * dx + dy * dy < best_distance)
        {
            best = i;
            best_distance = dx * dx + dy * dy;
        }
    }
    free(rects);
    return (HANDLE)(intptr_t)(best + 1);
}

HANDLE MonitorFromWindow(HANDLE hwnd, uint32_t flags)
{
    Display *d = begin();
    RECT rect;
    HANDLE monitor = NULL;
    if (!d) return NULL;
    if (window_rect(d, (Window)hwnd, &rect))
        monitor = head_at(d, (rect.left + rect.right) / 2, (rect.top + rect.bottom) / 2);
    end();
    return monitor;
}

HANDLE MonitorFromPoint(POINT pt, uint32_t flags)
{
    Display *d = begin();
    HANDLE monitor;
    if (!d) return NULL;
    monitor = head_at(d, pt.x, pt.y);
    end();
    return monitor;
}

BOOL GetMonitorInfo(HANDLE monitor, MONITORINFO *info)
{
    Display *d = begin();
    RECT *rects;
    int count, index = (int)(intptr_t)monitor - 1;
    if (!d) return 0;
    count = heads(d, &rects);
    end();
    if (index < 0 || index >= count) { free(rects); return 0; }
    info->monitor = info->work = rects[index];
    info->flags = index == 0;
    free(rects);
    return 1;
}

HANDLE GetThreadDpiAwarenessContext(void) { return NULL; }
int GetAwarenessFromDpiAwarenessContext(HANDLE context) { return 0; }

/* The layer child of each form handle that UpdateLayeredWindow has drawn on. */
struct layer { Window parent, child; struct layer *next; };
static struct layer *layers;

static struct layer *find_layer(Window parent)
{
    struct layer *layer;
    for (layer = layers; layer; layer = layer->next)
        if (layer->parent == parent) return layer;
    return NULL;
}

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
    Display *d;
    entry->value = value;
    /* Without the layered style the form paints itself: the layer goes. */
    if (index == GWL_EXSTYLE && !(value & WS_EX_LAYERED) && (d = begin()))
    {
        struct layer *layer = find_layer((Window)hwnd);
        if (layer) XUnmapWindow(d, layer->child);
        end();
    }
    return previous;
}

/* user32 and gdi32: layered drawing; a memory DC holds the bitmap selected into it */
struct memory_dc { HANDLE bitmap; };

HANDLE GetDC(HANDLE hwnd) { return (HANDLE)1; }
int ReleaseDC(HANDLE hwnd, HANDLE dc) { return 1; }
HANDLE CreateCompatibleDC(HANDLE dc) { return calloc(1, sizeof(struct memory_dc)); }
BOOL DeleteDC(HANDLE dc) { free(dc); return 1; }
BOOL DeleteObject(HANDLE object) { return object && GdipDisposeImage(object) == 0; }

HANDLE SelectObject(HANDLE dc, HANDLE object)
{
    struct memory_dc *memory = dc;
    HANDLE previous = memory->bitmap;
    memory->bitmap = object;
    return previous;
}

BOOL UpdateLayeredWindow(HANDLE hwnd, HANDLE dst, void *pos, SIZE *size, HANDLE src, void *srcpos,
    int key, void *blend, int flags)
{
    struct memory_dc *memory = src;
    GpRect rect = { 0, 0, size->cx, size->cy };
    BitmapData data;
    Display *d;
    if (!memory || !memory->bitmap || size->cx <= 0 || size->cy <= 0
        || GdipBitmapLockBits(memory->bitmap, &rect, 1 /* read */, 0x26200A /* 32bpp ARGB */, &data) != 0)
        return 0;
    if ((d = begin()))
    {
        int screen = DefaultScreen(d), depth = DefaultDepth(d, screen);
        struct layer *layer = find_layer((Window)hwnd);
        Pixmap pixmap;
        XImage *image;
        if (!layer)
        {
            layer = calloc(1, sizeof *layer);
            layer->parent = (Window)hwnd;
            layer->child = XCreateSimpleWindow(d, layer->parent, 0, 0, size->cx, size->cy, 0, 0, 0);
            layer->next = layers;
            layers = layer;
        }
        pixmap = XCreatePixmap(d, layer->child, size->cx, size->cy, depth);
        image = XCreateImage(d, DefaultVisual(d, screen), depth, ZPixmap, 0, data.scan0, size->cx, size->cy,
            32, data.stride);
        XPutImage(d, pixmap, DefaultGC(d, screen), image, 0, 0, 0, 0, size->cx, size->cy);
        image->data = NULL;
        XDestroyImage(image);
        XMoveResizeWindow(d, layer->child, 0, 0, size->cx, size->cy);
        XSetWindowBackgroundPixmap(d, layer->child, pixmap);
        XFreePixmap(d, pixmap);
        XMapWindow(d, layer->child);
        XClearWindow(d, layer->child);
        end();
    }
    GdipBitmapUnlockBits(memory->bitmap, &data);
    return 1;
}

/* ole32, oleacc, shcore: no COM, no accessibility, no per-monitor DPI */
HRESULT GetRunningObjectTable(int reserved, void **table) { *table = NULL; return E_NOTIMPL; }
HRESULT CreateBindCtx(int reserved, void **context) { *context = NULL; return E_NOTIMPL; }
HRESULT AccessibleObjectFromWindow(HANDLE hwnd, uint32_t id, void *riid, void **object) { *object = NULL; return E_FAIL; }
HRESULT GetDpiForMonitor(HANDLE monitor, int type, uint32_t *x, uint32_t *y) { return E_INVALIDARG; }
