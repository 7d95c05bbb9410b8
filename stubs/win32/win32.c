/* Stand-in for the Win32 entry points (user32, gdi32, kernel32) that src/Native.cs and
   src/LayeredHud.cs call, done for real on the X display with Xlib, X-Resource and XFixes.
   A Mono form's handle is its X client window, the only child of its titled top-level frame. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/Xfixes.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <stdio.h>

typedef uintptr_t HANDLE;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { uint32_t size; int width, height; uint16_t planes, bits; uint32_t compression; } DIBHEADER;

enum { HOTKEY_TAKEN = 1409, BAD_PARAMETER = 87, BAD_HANDLE = 6, SHORT_BUFFER = 122 };

static Display *dpy;
static Window root;
static Atom clipboard_atom, post_atom, active_atom, wm_state_atom, net_name_atom, utf8_atom;
static int fixes_event = -1;
static XContext layer_context;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler previous_handler;
static int x_error;
static uint32_t clipboard_sequence;
static HANDLE listeners[16];
static uintptr_t next_hook;

/* Errors on this library's own connection are recorded; others go to the handler that was set. */
static int on_x_error(Display *d, XErrorEvent *e) {
    if (d == dpy) { x_error = e->error_code; return 0; }
    return previous_handler ? previous_handler(d, e) : 0;
}

static void init(void);

/* All use of the connection happens between lock() and unlock(); unlock() says whether the X
   requests made meanwhile succeeded. */
static int lock(void) {
    pthread_once(&once, init);
    if (!dpy) return 0;
    pthread_mutex_lock(&mu);
    previous_handler = XSetErrorHandler(on_x_error);
    x_error = 0;
    return 1;
}

static int unlock(void) {
    XSync(dpy, False);
    int ok = !x_error;
    XErrorHandler current = XSetErrorHandler(previous_handler);
    if (current != on_x_error) XSetErrorHandler(current);
    pthread_mutex_unlock(&mu);
    return ok;
}

static Window parent_of(Window w) {
    Window r, parent = 0, *children = NULL;
    unsigned int n;
    if (!XQueryTree(dpy, w, &r, &parent, &children, &n)) return 0;
    if (children) XFree(children);
    return parent;
}

/* The child of the root that holds w. */
static Window top_level(Window w) {
    for (int depth = 0; w && depth < 64; depth++) {
        Window parent = parent_of(w);
        if (!parent || parent == root) return parent ? w : 0;
        w = parent;
    }
    return 0;
}

/* The handle a program uses for a top-level: a Mono frame's client window, else the window. */
static Window handle_of(Window top) {
    Window r, parent, *children = NULL, handle = top;
    unsigned int n;
    if (top && XQueryTree(dpy, top, &r, &parent, &children, &n) && n > 0) handle = children[0];
    if (children) XFree(children);
    return handle;
}

/* Sends a message the way Mono's own PostMessage does: a ClientMessage to the frame. */
static int post(HANDLE hwnd, long message, long wparam, long lparam) {
    Window target = hwnd, parent = parent_of(hwnd);
    if (parent && parent != root) target = parent;
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = target;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)hwnd;
    ev.xclient.data.l[1] = message;
    ev.xclient.data.l[2] = wparam;
    ev.xclient.data.l[3] = lparam;
    return hwnd && XSendEvent(dpy, target, False, NoEventMask, &ev);
}

static void focus_and_raise(Window w) {
    XRaiseWindow(dpy, top_level(w));
    XSetInputFocus(dpy, w, RevertToPointerRoot, CurrentTime);
}

/* ---- shortcuts ---- */

typedef struct { HANDLE hwnd; int id, vk; unsigned int modifiers, state, keycode, down; } Hotkey;
static Hotkey hotkeys[32];

/* Virtual-key code to keysyms: the keys the program accepts as shortcuts or polls. */
static int keysyms_of(int vk, KeySym *out) {
    if (vk >= 'A' && vk <= 'Z') { out[0] = XK_a + (vk - 'A'); return 1; }
    if (vk >= '0' && vk <= '9') { out[0] = XK_0 + (vk - '0'); return 1; }
    if (vk >= 0x70 && vk <= 0x87) { out[0] = XK_F1 + (vk - 0x70); return 1; }
    if (vk >= 0x25 && vk <= 0x28) { out[0] = XK_Left + (vk - 0x25); return 1; }
    switch (vk) {
    case 0x20: out[0] = XK_space; return 1;
    case 0x21: out[0] = XK_Prior; return 1;
    case 0x22: out[0] = XK_Next; return 1;
    case 0x23: out[0] = XK_End; return 1;
    case 0x24: out[0] = XK_Home; return 1;
    case 0x2D: out[0] = XK_Insert; return 1;
    case 0x2E: out[0] = XK_Delete; return 1;
    case 0x91: out[0] = XK_Scroll_Lock; return 1;
    case 0x10: out[0] = XK_Shift_L; out[1] = XK_Shift_R; return 2;
    case 0x11: out[0] = XK_Control_L; out[1] = XK_Control_R; return 2;
    case 0x12: out[0] = XK_Alt_L; out[1] = XK_Alt_R; return 2;
    case 0x5B: out[0] = XK_Super_L; return 1;
    case 0x5C: out[0] = XK_Super_R; return 1;
    }
    return 0;
}

/* Win32 MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8 as X modifier masks. */
static unsigned int x_state(unsigned int modifiers) {
    return (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) |
        (modifiers & 4 ? ShiftMask : 0) | (modifiers & 8 ? Mod4Mask : 0);
}

/* Caps Lock and Num Lock states are ignored: each shortcut is grabbed with all four. */
static const unsigned int lock_states[4] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

int RegisterHotKey(HANDLE hwnd, int id, unsigned int modifiers, unsigned int vk) {
    KeySym keysyms[2];
    unsigned int mods = modifiers & 15, state = x_state(mods);
    if (!keysyms_of((int)vk, keysyms) || !lock()) { errno = BAD_PARAMETER; return 0; }
    KeyCode keycode = XKeysymToKeycode(dpy, keysyms[0]);
    Hotkey *slot = NULL;
    int error = keycode ? 0 : BAD_PARAMETER;
    for (int i = 0; i < 32 && !error; i++) {
        if (hotkeys[i].hwnd && hotkeys[i].keycode == keycode && hotkeys[i].state == state) error = HOTKEY_TAKEN;
        else if (!hotkeys[i].hwnd && !slot) slot = &hotkeys[i];
    }
    if (!error && !slot) error = BAD_PARAMETER;
    if (!error) {
        for (int i = 0; i < 4; i++)
            XGrabKey(dpy, keycode, state | lock_states[i], root, False, GrabModeAsync, GrabModeAsync);
        XSync(dpy, False);
        if (x_error) {
            error = x_error == BadAccess ? HOTKEY_TAKEN : BAD_PARAMETER;
            for (int i = 0; i < 4; i++) XUngrabKey(dpy, keycode, state | lock_states[i], root);
        } else {
            *slot = (Hotkey){ hwnd, id, (int)vk, mods | (modifiers & 0x4000), state, keycode, 0 };
        }
    }
    unlock();
    errno = error;
    return !error;
}

int UnregisterHotKey(HANDLE hwnd, int id) {
    int found = 0;
    if (!lock()) return 0;
    for (int i = 0; i < 32; i++) {
        Hotkey *key = &hotkeys[i];
        if (!key->hwnd || key->hwnd != hwnd || key->id != id) continue;
        for (int j = 0; j < 4; j++) XUngrabKey(dpy, key->keycode, key->state | lock_states[j], root);
        memset(key, 0, sizeof *key);
        found = 1;
    }
    unlock();
    return found;
}

/* A grabbed press posts WM_HOTKEY (wParam the id, lParam key << 16 | modifiers). With
   MOD_NOREPEAT (0x4000) auto-repeated presses are dropped until the key is released. */
static void on_key(XKeyEvent *key) {
    unsigned int state = key->state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
    for (int i = 0; i < 32; i++) {
        Hotkey *hotkey = &hotkeys[i];
        if (!hotkey->hwnd || hotkey->keycode != key->keycode) continue;
        if (key->type == KeyRelease) { hotkey->down = 0; continue; }
        if (hotkey->state != state) continue;
        if (!(hotkey->down && (hotkey->modifiers & 0x4000)))
            post(hotkey->hwnd, 0x0312, hotkey->id, (long)hotkey->vk << 16 | (hotkey->modifiers & 15));
        hotkey->down = 1;
    }
}

short GetAsyncKeyState(int vk) {
    KeySym keysyms[2];
    char keys[32];
    int count = keysyms_of(vk, keysyms), down = 0;
    if (!count || !lock()) return 0;
    XQueryKeymap(dpy, keys);
    for (int i = 0; i < count; i++) {
        KeyCode code = XKeysymToKeycode(dpy, keysyms[i]);
        if (code && (keys[code / 8] & (1 << (code % 8)))) down = 1;
    }
    unlock();
    return down ? (short)0x8000 : 0;
}

/* ---- clipboard ---- */

int AddClipboardFormatListener(HANDLE hwnd) {
    int added = 0;
    if (!hwnd || !lock()) return 0;
    for (int i = 0; i < 16 && !added; i++)
        if (!listeners[i]) { listeners[i] = hwnd; added = 1; }
    unlock();
    return added;
}

int RemoveClipboardFormatListener(HANDLE hwnd) {
    int removed = 0;
    if (!hwnd || !lock()) return 0;
    for (int i = 0; i < 16; i++)
        if (listeners[i] == hwnd) { listeners[i] = 0; removed = 1; }
    unlock();
    return removed;
}

uint32_t GetClipboardSequenceNumber(void) {
    if (!lock()) return 0;
    uint32_t sequence = clipboard_sequence;
    unlock();
    return sequence;
}

HANDLE GetClipboardOwner(void) {
    if (!lock()) return 0;
    Window owner = XGetSelectionOwner(dpy, clipboard_atom);
    unlock();
    return owner;
}

/* ---- windows ---- */

HANDLE GetForegroundWindow(void) {
    Window focus = 0, child = 0, r;
    int revert, x, y, wx, wy;
    unsigned int mask;
    if (!lock()) return 0;
    XGetInputFocus(dpy, &focus, &revert);
    /* With PointerRoot focus the keyboard goes to the top-level under the pointer. */
    if (focus == PointerRoot) focus = XQueryPointer(dpy, root, &r, &child, &x, &y, &wx, &wy, &mask) ? child : 0;
    Window handle = focus && focus != root ? handle_of(top_level(focus)) : 0;
    return unlock() ? handle : 0;
}

/* GA_ROOT (2) is the top-level; GA_ROOTOWNER (3) follows WM_TRANSIENT_FOR owners from there. */
HANDLE GetAncestor(HANDLE hwnd, unsigned int flags) {
    if (!hwnd || !lock()) return 0;
    Window top = top_level(hwnd), owner;
    for (int depth = 0; top && flags == 3 && depth < 16 && XGetTransientForHint(dpy, top, &owner) && owner; depth++)
        top = top_level(owner);
    Window handle = handle_of(top);
    return unlock() ? handle : 0;
}

unsigned int GetWindowThreadProcessId(HANDLE hwnd, unsigned int *pid) {
    XResClientIdSpec spec = { hwnd, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long count = 0;
    pid_t found = -1;
    if (hwnd && lock()) {
        if (XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success) {
            for (long i = 0; i < count && found < 0; i++) found = XResGetClientPid(&ids[i]);
            XResClientIdsDestroy(count, ids);
        }
        if (!unlock()) found = -1;
    }
    if (pid) *pid = found > 0 ? (unsigned int)found : 0;
    return found > 0 ? (unsigned int)found : 0; /* a process's main thread id is its pid */
}

int IsIconic(HANDLE hwnd) {
    Atom type;
    int format, iconic = 0;
    unsigned long count, after;
    unsigned char *data = NULL;
    if (!hwnd || !lock()) return 0;
    Window top = top_level(hwnd);
    if (top && XGetWindowProperty(dpy, top, wm_state_atom, 0, 1, False, wm_state_atom, &type, &format,
            &count, &after, &data) == Success && data && count == 1)
        iconic = ((long *)data)[0] == IconicState;
    if (data) XFree(data);
    unlock();
    return iconic;
}

int GetClientRect(HANDLE hwnd, RECT *rect) {
    Window r;
    int x, y;
    unsigned int width = 0, height = 0, border, depth;
    if (!hwnd || !rect || !lock()) return 0;
    int ok = XGetGeometry(dpy, hwnd, &r, &x, &y, &width, &height, &border, &depth);
    ok = unlock() && ok;
    *rect = (RECT){ 0, 0, ok ? (int)width : 0, ok ? (int)height : 0 };
    return ok;
}

int ClientToScreen(HANDLE hwnd, POINT *point) {
    Window child;
    int x, y;
    if (!hwnd || !point || !lock()) return 0;
    int ok = XTranslateCoordinates(dpy, hwnd, root, point->x, point->y, &x, &y, &child);
    if (unlock() && ok) { point->x = x; point->y = y; return 1; }
    return 0;
}

unsigned int GetDpiForWindow(HANDLE hwnd) { return hwnd ? 96 : 0; }

int SetForegroundWindow(HANDLE hwnd) {
    if (!hwnd || !lock()) return 0;
    focus_and_raise(hwnd);
    return unlock();
}

/* Only the Z order is acted on, as Native.RaiseWithoutActivation uses it (SWP_NOZORDER is 4). */
int SetWindowPos(HANDLE hwnd, HANDLE after, int x, int y, int cx, int cy, unsigned int flags) {
    if (!hwnd || !lock()) return 0;
    if (!(flags & 4)) XRaiseWindow(dpy, top_level(hwnd));
    return unlock();
}

int ClipCursor(const RECT *rect) { return 1; }

int SetProcessDpiAwarenessContext(HANDLE context) { return 1; }

/* Foreground changes are not reported: the hook is a handle and nothing more. */
HANDLE SetWinEventHook(unsigned int min, unsigned int max, HANDLE module, void *callback,
        unsigned int pid, unsigned int thread, unsigned int flags) {
    return __atomic_add_fetch(&next_hook, 1, __ATOMIC_SEQ_CST);
}

int UnhookWinEvent(HANDLE hook) { return hook != 0; }

static int utf16_to_utf8(const uint16_t *in, char *out, size_t size) {
    size_t n = 0;
    for (; *in; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00); in++; }
        if (n + 5 > size) return 0;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 63)); out[n++] = (char)(0x80 | (c & 63)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 63)); out[n++] = (char)(0x80 | (c >> 6 & 63)); out[n++] = (char)(0x80 | (c & 63)); }
    }
    out[n] = 0;
    return 1;
}

static int title_is(Window w, const char *title) {
    Atom type;
    int format, same = 0;
    unsigned long count, after;
    unsigned char *data = NULL;
    char *name = NULL;
    if (XGetWindowProperty(dpy, w, net_name_atom, 0, 1024, False, utf8_atom, &type, &format, &count, &after, &data) == Success && data)
        same = strcmp((char *)data, title) == 0;
    else if (XFetchName(dpy, w, &name) && name)
        same = strcmp(name, title) == 0;
    if (data) XFree(data);
    if (name) XFree(name);
    return same;
}

/* A top-level window by title (topmost first); the class name is not matched. */
HANDLE FindWindow(const uint16_t *class_name, const uint16_t *title) {
    char wanted[1024];
    Window r, parent, *children = NULL, found = 0;
    unsigned int n = 0;
    if (title && !utf16_to_utf8(title, wanted, sizeof wanted)) return 0;
    if (!lock()) return 0;
    if (XQueryTree(dpy, root, &r, &parent, &children, &n))
        for (unsigned int i = n; i-- > 0 && !found;)
            if (!title || title_is(children[i], wanted)) found = handle_of(children[i]);
    if (children) XFree(children);
    return unlock() ? found : 0;
}

int PostMessage(HANDLE hwnd, int message, intptr_t wparam, intptr_t lparam) {
    if (!hwnd || !lock()) return 0;
    int sent = post(hwnd, message, (long)wparam, (long)lparam);
    return unlock() && sent;
}

/* ---- GDI: memory bitmaps and layered windows ---- */

typedef struct Bitmap Bitmap;
typedef struct { int kind; Bitmap *selected; } Dc;
struct Bitmap { int kind, width, height, top_down; Dc *dc; unsigned char *pixels; };
enum { SCREEN_DC = 0x5D01, MEMORY_DC = 0x5D02, BITMAP = 0x5D03 };
static Dc screen_dc = { SCREEN_DC, NULL };
static Bitmap stock_bitmap = { BITMAP, 1, 1, 1, NULL, NULL };

HANDLE GetDC(HANDLE hwnd) { return (HANDLE)&screen_dc; }

int ReleaseDC(HANDLE hwnd, HANDLE dc) { return dc == (HANDLE)&screen_dc; }

HANDLE CreateCompatibleDC(HANDLE dc) {
    Dc *memory = malloc(sizeof *memory);
    if (memory) *memory = (Dc){ MEMORY_DC, &stock_bitmap };
    return (HANDLE)memory;
}

int DeleteDC(HANDLE handle) {
    Dc *dc = (Dc *)handle;
    if (!dc || dc->kind != MEMORY_DC) return 0;
    if (dc->selected != &stock_bitmap) dc->selected->dc = NULL;
    dc->kind = 0;
    free(dc);
    return 1;
}

/* Only 32-bit BI_RGB sections in process memory, as LayeredHud creates them. */
HANDLE CreateDIBSection(HANDLE dc, const DIBHEADER *header, unsigned int usage, void **bits, HANDLE section, uint32_t offset) {
    if (bits) *bits = NULL;
    if (!header || !bits || section || header->bits != 32 || header->compression != 0 || header->width <= 0 || header->height == 0) return 0;
    Bitmap *bitmap = malloc(sizeof *bitmap);
    int height = abs(header->height);
    unsigned char *pixels = calloc((size_t)header->width * height, 4);
    if (!bitmap || !pixels) { free(bitmap); free(pixels); return 0; }
    *bitmap = (Bitmap){ BITMAP, header->width, height, header->height < 0, NULL, pixels };
    *bits = pixels;
    return (HANDLE)bitmap;
}

HANDLE SelectObject(HANDLE handle, HANDLE object) {
    Dc *dc = (Dc *)handle;
    Bitmap *bitmap = (Bitmap *)object, *previous;
    if (!dc || dc->kind != MEMORY_DC || !bitmap || bitmap->kind != BITMAP) return 0;
    if (bitmap != &stock_bitmap && bitmap->dc && bitmap->dc != dc) return 0;
    previous = dc->selected;
    if (previous != &stock_bitmap) previous->dc = NULL;
    if (bitmap != &stock_bitmap) bitmap->dc = dc;
    dc->selected = bitmap;
    return (HANDLE)previous;
}

int DeleteObject(HANDLE object) {
    Bitmap *bitmap = (Bitmap *)object;
    if (!bitmap || bitmap->kind != BITMAP) return 0;
    if (bitmap == &stock_bitmap) return 1;
    if (bitmap->dc) return 0;
    bitmap->kind = 0;
    free(bitmap->pixels);
    free(bitmap);
    return 1;
}

/* The pixels become the background of a child window laid over the client area, so the X
   server itself repaints them on every expose. Alpha is flattened onto black (premultiplied
   colour); the window keeps its place (a destination point is not used). */
int UpdateLayeredWindow(HANDLE hwnd, HANDLE destination_dc, const POINT *destination, const POINT *size,
        HANDLE source_dc, const POINT *source, uint32_t key, const void *blend, uint32_t flags) {
    Dc *dc = (Dc *)source_dc;
    Bitmap *bitmap = dc && dc->kind == MEMORY_DC ? dc->selected : NULL;
    int width = size ? size->x : bitmap ? bitmap->width : 0, height = size ? size->y : bitmap ? bitmap->height : 0;
    int sx = source ? source->x : 0, sy = source ? source->y : 0;
    XWindowAttributes attributes;
    XPointer stored = NULL;
    if (!hwnd || !bitmap || !bitmap->pixels || width <= 0 || height <= 0 || sx < 0 || sy < 0 ||
            sx + width > bitmap->width || sy + height > bitmap->height) { errno = BAD_PARAMETER; return 0; }
    char *copy = malloc((size_t)width * height * 4);
    if (!copy || !lock()) { free(copy); errno = BAD_PARAMETER; return 0; }
    if (!XGetWindowAttributes(dpy, hwnd, &attributes)) { unlock(); free(copy); errno = 1400; return 0; }
    for (int row = 0; row < height; row++) {
        int from = bitmap->top_down ? sy + row : bitmap->height - 1 - (sy + row);
        memcpy(copy + (size_t)row * width * 4, bitmap->pixels + ((size_t)from * bitmap->width + sx) * 4, (size_t)width * 4);
    }
    XImage *image = XCreateImage(dpy, attributes.visual, attributes.depth, ZPixmap, 0, copy, width, height, 32, width * 4);
    Window layer = XFindContext(dpy, hwnd, layer_context, &stored) == 0 ? (Window)stored : 0;
    if (layer) { /* a layer left from an earlier window with the same id is replaced */
        XWindowAttributes check;
        XSync(dpy, False);
        int before = x_error;
        if (!XGetWindowAttributes(dpy, layer, &check) || parent_of(layer) != hwnd) layer = 0;
        XSync(dpy, False);
        x_error = before;
    }
    if (!layer) {
        layer = XCreateWindow(dpy, hwnd, 0, 0, width, height, 0, CopyFromParent, InputOutput, CopyFromParent, 0, NULL);
        XSaveContext(dpy, hwnd, layer_context, (XPointer)layer);
    }
    if (image) {
        Pixmap pixmap = XCreatePixmap(dpy, layer, width, height, attributes.depth);
        GC gc = XCreateGC(dpy, pixmap, 0, NULL);
        XPutImage(dpy, pixmap, gc, image, 0, 0, 0, 0, width, height);
        XFreeGC(dpy, gc);
        XSetWindowBackgroundPixmap(dpy, layer, pixmap);
        XFreePixmap(dpy, pixmap);
        XDestroyImage(image);
    } else free(copy);
    XMoveResizeWindow(dpy, layer, 0, 0, width, height);
    XMapRaised(dpy, layer);
    XClearWindow(dpy, layer);
    int ok = unlock() && image;
    if (!ok) errno = BAD_PARAMETER;
    return ok;
}

/* ---- processes ---- */

typedef struct { uint32_t kind; int pid; } Process;
enum { PROCESS = 0x50C5 };

HANDLE OpenProcess(unsigned int rights, int inherit, int pid) {
    char path[64];
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (pid <= 0 || access(path, F_OK) != 0) { errno = BAD_PARAMETER; return 0; }
    Process *process = malloc(sizeof *process);
    if (process) *process = (Process){ PROCESS, pid };
    return (HANDLE)process;
}

int CloseHandle(HANDLE handle) {
    Process *process = (Process *)handle;
    if (!process || process->kind != PROCESS) { errno = BAD_HANDLE; return 0; }
    process->kind = 0;
    free(process);
    return 1;
}

/* The executable path in UTF-16; length is the buffer size in, characters written out. */
int QueryFullProcessImageName(HANDLE handle, int flags, uint16_t *name, int *length) {
    Process *process = (Process *)handle;
    char link[64], path[4096];
    if (!process || process->kind != PROCESS || !name || !length) { errno = BAD_HANDLE; return 0; }
    snprintf(link, sizeof link, "/proc/%d/exe", process->pid);
    ssize_t size = readlink(link, path, sizeof path - 1);
    if (size < 0) { errno = BAD_HANDLE; return 0; }
    path[size] = 0;
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)path; *p;) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (n + (c >= 0x10000 ? 2 : 1) >= *length) { errno = SHORT_BUFFER; return 0; }
        if (c >= 0x10000) { c -= 0x10000; name[n++] = (uint16_t)(0xD800 | c >> 10); name[n++] = (uint16_t)(0xDC00 | (c & 0x3FF)); }
        else name[n++] = (uint16_t)c;
    }
    name[n] = 0;
    *length = n;
    return 1;
}

/* ---- event thread ---- */

static void on_event(XEvent *ev) {
    if (ev->type == KeyPress || ev->type == KeyRelease) on_key(&ev->xkey);
    else if (ev->type == fixes_event + XFixesSelectionNotify &&
            ((XFixesSelectionNotifyEvent *)ev)->selection == clipboard_atom) {
        clipboard_sequence++;
        for (int i = 0; i < 16; i++)
            if (listeners[i]) post(listeners[i], 0x031D, 0, 0);
    }
    /* Without a window manager, activation requests (Mono's Form.Activate) are carried out here. */
    else if (ev->type == ClientMessage && ev->xclient.message_type == active_atom)
        focus_and_raise(handle_of(top_level(ev->xclient.window)));
}

static void *event_loop(void *unused) {
    struct pollfd connection = { ConnectionNumber(dpy), POLLIN, 0 };
    XEvent ev;
    for (;;) {
        poll(&connection, 1, 100);
        lock();
        while (XPending(dpy)) { XNextEvent(dpy, &ev); on_event(&ev); }
        unlock();
    }
    return NULL;
}

static void init(void) {
    int event_base, error_base, major = 5, minor = 0;
    pthread_t thread;
    XInitThreads();
    dpy = XOpenDisplay(NULL);
    if (!dpy) return;
    root = DefaultRootWindow(dpy);
    clipboard_atom = XInternAtom(dpy, "CLIPBOARD", False);
    post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    active_atom = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False);
    wm_state_atom = XInternAtom(dpy, "WM_STATE", False);
    net_name_atom = XInternAtom(dpy, "_NET_WM_NAME", False);
    utf8_atom = XInternAtom(dpy, "UTF8_STRING", False);
    layer_context = XUniqueContext();
    if (XFixesQueryExtension(dpy, &event_base, &error_base) && XFixesQueryVersion(dpy, &major, &minor)) {
        fixes_event = event_base;
        XFixesSelectSelectionInput(dpy, root, clipboard_atom, XFixesSetSelectionOwnerNotifyMask |
            XFixesSelectionWindowDestroyNotifyMask | XFixesSelectionClientCloseNotifyMask);
    }
    XSelectInput(dpy, root, SubstructureNotifyMask);
    XkbSetDetectableAutoRepeat(dpy, True, NULL);
    XSync(dpy, False);
    if (pthread_create(&thread, NULL, event_loop, NULL) == 0) pthread_detach(thread);
}
