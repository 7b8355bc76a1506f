/*
 * Win32 stand-in, not Windows: the user32, gdi32 and kernel32 functions that PuttyTab's
 * NativeMethods imports, done on the X server through Xlib and XShape, so that the program runs
 * under Mono on X11. An HWND is the X window id; a region is a heap rectangle. Each answer comes
 * from the X server's state. SendMessage goes to Mono's own XplatUI.SendMessage (found through
 * the Mono embedding API), so a form's WndProc answers it. Mono reaches this library through the
 * <dllmap> lines of the mono-config that the Makefile beside this file writes. Under a window
 * manager, EnumWindows looks through its frames, SetParent takes a window back from it, and a
 * caption drag asks it to move the window.
 */
#define _GNU_SOURCE
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/shape.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef int BOOL;
typedef uintptr_t HWND;
typedef uint16_t WCHAR;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef BOOL (*ENUMPROC)(HWND, intptr_t);

#define WM_NCHITTEST 0x0084
#define WM_NCLBUTTONDOWN 0x00A1
#define HTCLIENT 1
#define HTCAPTION 2
#define WS_CHILD 0x40000000L
#define WS_VISIBLE 0x10000000L
#define WS_OVERLAPPEDWINDOW 0x00CF0000L
#define WS_EX_WINDOWEDGE 0x00000100L
#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define SWP_NOZORDER 0x0004
#define SWP_SHOWWINDOW 0x0040
#define SWP_HIDEWINDOW 0x0080
#define NULLREGION 1
#define SIMPLEREGION 2

/* One Display of our own for all calls, behind a mutex: the program calls from several threads. */
static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int (*previous_handler)(Display *, XErrorEvent *);
static int failed;

/* Errors on our Display mark the call as failed; the others go on to the handler Mono set. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) {
        failed = 1;
        return 0;
    }
    return previous_handler ? previous_handler(d, e) : 0;
}

static Display *enter(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL)
        previous_handler = XSetErrorHandler(on_error);
    failed = 0;
    return dpy;
}

static void leave(void) { pthread_mutex_unlock(&lock); }

#define ENTER(fail) Display *d = enter(); if (!d) { leave(); return fail; }
#define LEAVE(result) do { leave(); return result; } while (0)

/* Waits until the server has handled our requests; false when one of them failed. */
static int synced(Display *d)
{
    XSync(d, False);
    return !failed;
}

static int attributes(Display *d, HWND w, XWindowAttributes *a)
{
    return w && XGetWindowAttributes(d, w, a) && !failed;
}

/* The parent window, 0 for a top-level window (root's child) and for root. */
static Window parent_of(Display *d, Window w)
{
    Window root = 0, parent = 0, *children = NULL;
    unsigned int n;
    if (!XQueryTree(d, w, &root, &parent, &children, &n)) return 0;
    if (children) XFree(children);
    return parent == root ? 0 : parent;
}

/* The first value of a 32-bit property of the given type; 0 when w has none. */
static int property_long(Display *d, Window w, Atom name, Atom type, unsigned long *value)
{
    Atom actual;
    int format, found;
    unsigned long n, after;
    unsigned char *data = NULL;
    found = XGetWindowProperty(d, w, name, 0, 1, False, type, &actual, &format, &n, &after, &data) == Success
            && data && n == 1 && format == 32;
    if (found) *value = *(unsigned long *)data;
    if (data) XFree(data);
    return found;
}

/* The window manager holds the window: it has WM_STATE, and that is not Withdrawn. */
static int managed(Display *d, Window w)
{
    Atom atom = XInternAtom(d, "WM_STATE", False);
    unsigned long state;
    return property_long(d, w, atom, atom, &state) && state != WithdrawnState;
}

/* ICCCM's client window of a top-level window: w or the first window inside it that is managed; 0 for none. */
static Window client_of(Display *d, Window w)
{
    Window root, parent, *children = NULL, found = 0;
    unsigned int n, i;
    if (managed(d, w)) return w;
    if (!XQueryTree(d, w, &root, &parent, &children, &n)) return 0;
    for (i = 0; i < n && !found; i++) found = client_of(d, children[i]);
    if (children) XFree(children);
    return found;
}

static int screen_rect(Display *d, HWND w, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!attributes(d, w, &a) || !XTranslateCoordinates(d, w, a.root, 0, 0, &x, &y, &child)) return 0;
    r->left = x;
    r->top = y;
    r->right = x + a.width;
    r->bottom = y + a.height;
    return 1;
}

static int dpi_of(Screen *s)
{
    return WidthMMOfScreen(s) > 0 ? (int)(WidthOfScreen(s) * 25.4 / WidthMMOfScreen(s) + 0.5) : 96;
}

/* UTF-8 into a NUL-terminated UTF-16 buffer of max units; returns the units written. */
static int to_utf16(const char *text, WCHAR *out, int max)
{
    const unsigned char *p = (const unsigned char *)text;
    int n = 0;
    if (!out || max <= 0) return 0;
    while (p && *p && n < max - 1) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3Fu >> extra : 0x7Fu;
        while (extra-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c < 0x10000) {
            out[n++] = (WCHAR)c;
        } else if (n < max - 2) {
            c -= 0x10000;
            out[n++] = (WCHAR)(0xD800 | (c >> 10));
            out[n++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        } else {
            break;
        }
    }
    out[n] = 0;
    return n;
}

/* ---- windows: geometry ---- */

BOOL GetWindowRect(HWND w, RECT *r)
{
    ENTER(0);
    LEAVE(screen_rect(d, w, r));
}

BOOL GetClientRect(HWND w, RECT *r)
{
    XWindowAttributes a;
    ENTER(0);
    if (!attributes(d, w, &a)) LEAVE(0);
    r->left = r->top = 0;
    r->right = a.width;
    r->bottom = a.height;
    LEAVE(1);
}

BOOL ClientToScreen(HWND w, POINT *p)
{
    RECT r;
    ENTER(0);
    if (!screen_rect(d, w, &r)) LEAVE(0);
    p->x += r.left;
    p->y += r.top;
    LEAVE(1);
}

BOOL MoveWindow(HWND w, int x, int y, int width, int height, BOOL repaint)
{
    (void)repaint;
    ENTER(0);
    XMoveResizeWindow(d, w, x, y, width > 0 ? width : 1, height > 0 ? height : 1);
    LEAVE(synced(d));
}

BOOL SetWindowPos(HWND w, HWND after, int x, int y, int cx, int cy, unsigned int flags)
{
    ENTER(0);
    if (!(flags & SWP_NOMOVE) && !(flags & SWP_NOSIZE))
        XMoveResizeWindow(d, w, x, y, cx > 0 ? cx : 1, cy > 0 ? cy : 1);
    else if (!(flags & SWP_NOMOVE))
        XMoveWindow(d, w, x, y);
    else if (!(flags & SWP_NOSIZE))
        XResizeWindow(d, w, cx > 0 ? cx : 1, cy > 0 ? cy : 1);
    if (!(flags & SWP_NOZORDER)) {
        if (after == 1) XLowerWindow(d, w);  /* HWND_BOTTOM */
        else XRaiseWindow(d, w);             /* HWND_TOP, HWND_TOPMOST */
    }
    if (flags & SWP_SHOWWINDOW) XMapWindow(d, w);
    if (flags & SWP_HIDEWINDOW) XUnmapWindow(d, w);
    LEAVE(synced(d));
}

unsigned int GetDpiForWindow(HWND w)
{
    XWindowAttributes a;
    ENTER(0);
    LEAVE(attributes(d, w, &a) ? (unsigned int)dpi_of(a.screen) : 0);
}

int GetSystemMetricsForDpi(int index, unsigned int dpi)
{
    Screen *s;
    ENTER(0);
    s = DefaultScreenOfDisplay(d);
    switch (index) {
    case 0: LEAVE(WidthOfScreen(s));                   /* SM_CXSCREEN */
    case 1: LEAVE(HeightOfScreen(s));                  /* SM_CYSCREEN */
    case 2: LEAVE((int)(17 * dpi / 96.0 + 0.5));       /* SM_CXVSCROLL */
    default: LEAVE(0);
    }
}

int GetSystemMetrics(int index)
{
    unsigned int dpi;
    ENTER(0);
    dpi = (unsigned int)dpi_of(DefaultScreenOfDisplay(d));
    leave();
    return GetSystemMetricsForDpi(index, dpi);
}

/* ---- windows: tree, visibility, focus ---- */

BOOL IsWindow(HWND w)
{
    XWindowAttributes a;
    ENTER(0);
    LEAVE(attributes(d, w, &a));
}

BOOL IsWindowVisible(HWND w)
{
    XWindowAttributes a;
    ENTER(0);
    LEAVE(attributes(d, w, &a) && a.map_state == IsViewable);
}

BOOL ShowWindow(HWND w, int command)
{
    XWindowAttributes a;
    ENTER(0);
    if (!attributes(d, w, &a)) LEAVE(0);
    if (command == 0) XUnmapWindow(d, w);  /* SW_HIDE */
    else XMapWindow(d, w);
    synced(d);
    LEAVE(a.map_state != IsUnmapped);
}

BOOL BringWindowToTop(HWND w)
{
    ENTER(0);
    XRaiseWindow(d, w);
    LEAVE(synced(d));
}

HWND GetParent(HWND w)
{
    ENTER(0);
    LEAVE(w ? parent_of(d, w) : 0);
}

/* Keeps the window's position, now relative to the new parent (root for 0); returns the old parent.
   A window that the window manager holds is first taken back from it, as an embedder does:
   withdrawn, and once the manager has let it go (no WM_STATE, parent back on the root),
   reparented and mapped. */
HWND SetParent(HWND w, HWND parent)
{
    XWindowAttributes a;
    Window old;
    int held, i;
    ENTER(0);
    if (!attributes(d, w, &a)) LEAVE(0);
    held = managed(d, w);
    old = held ? 0 : parent_of(d, w);
    if (held) {
        XWithdrawWindow(d, w, XScreenNumberOfScreen(a.screen));
        for (i = 0; i < 200 && synced(d) && (managed(d, w) || parent_of(d, w) != 0); i++) usleep(10000);
    }
    XReparentWindow(d, w, parent ? parent : a.root, a.x, a.y);
    if (held) XMapWindow(d, w);
    LEAVE(synced(d) ? (old ? old : a.root) : 0);
}

BOOL SetMenu(HWND w, void *menu)
{
    (void)w;
    (void)menu;
    return 1;
}

BOOL AttachThreadInput(unsigned int from, unsigned int to, BOOL attach)
{
    (void)from;
    (void)to;
    (void)attach;
    return 1;
}

HWND GetForegroundWindow(void)
{
    Window focus, up;
    int revert;
    ENTER(0);
    XGetInputFocus(d, &focus, &revert);
    if (focus == None || focus == PointerRoot) LEAVE(0);
    while ((up = parent_of(d, focus)) != 0) focus = up;
    LEAVE(focus);
}

static int focus_on(Display *d, HWND w)
{
    XWindowAttributes a;
    if (!attributes(d, w, &a) || a.map_state != IsViewable) return 0;
    /* When w goes, the keyboard stays on the screen, as it stays with the program on Windows. */
    XSetInputFocus(d, w, RevertToPointerRoot, CurrentTime);
    return synced(d);
}

BOOL SetForegroundWindow(HWND w)
{
    ENTER(0);
    XRaiseWindow(d, w);
    LEAVE(focus_on(d, w));
}

HWND SetFocus(HWND w)
{
    Window previous;
    int revert;
    ENTER(0);
    XGetInputFocus(d, &previous, &revert);
    LEAVE(focus_on(d, w) ? (previous == PointerRoot ? 0 : previous) : 0);
}

/* ---- windows: enumeration ---- */

typedef struct { Window *items; size_t count, size; } List;

static void add(List *list, Window w)
{
    if (list->count == list->size) {
        Window *grown = realloc(list->items, (list->size = list->size ? list->size * 2 : 64) * sizeof(Window));
        if (!grown) return;
        list->items = grown;
    }
    list->items[list->count++] = w;
}

/* The children of w, topmost first, and with deep set all their descendants after each. */
static void collect(Display *d, Window w, int deep, List *list)
{
    Window root, parent, *children = NULL;
    unsigned int n;
    if (!XQueryTree(d, w, &root, &parent, &children, &n)) return;
    while (n-- > 0) {
        add(list, children[n]);
        if (deep) collect(d, children[n], 1, list);
    }
    if (children) XFree(children);
}

/* For the root's children, EnumWindows gives each one's client window, the program's own window
   inside a window manager's frame (or the child itself where it holds none), as Windows gives the
   programs' top-level windows. */
static BOOL enumerate(HWND w, int deep, ENUMPROC proc, intptr_t param)
{
    List list = { 0 };
    size_t i;
    Window client;
    ENTER(0);
    collect(d, w ? w : DefaultRootWindow(d), deep, &list);
    for (i = 0; !w && i < list.count; i++)
        if ((client = client_of(d, list.items[i])) != 0) list.items[i] = client;
    leave();
    for (i = 0; i < list.count && proc(list.items[i], param); i++) {}
    free(list.items);
    return 1;
}

BOOL EnumWindows(ENUMPROC proc, intptr_t param) { return enumerate(0, 0, proc, param); }

BOOL EnumChildWindows(HWND w, ENUMPROC proc, intptr_t param) { return w ? enumerate(w, 1, proc, param) : 0; }

/* ---- windows: process, class, title ---- */

/* _NET_WM_PID of the window or of its nearest ancestor that has one; the pid stands for the thread. */
unsigned int GetWindowThreadProcessId(HWND w, unsigned int *process)
{
    unsigned long pid = 0;
    Atom atom;
    ENTER(0);
    atom = XInternAtom(d, "_NET_WM_PID", False);
    while (w && !pid && !failed) {
        property_long(d, w, atom, XA_CARDINAL, &pid);
        w = parent_of(d, w);
    }
    if (process) *process = (unsigned int)pid;
    LEAVE((unsigned int)pid);
}

/* The WM_CLASS class; "#32770", the dialog class, for a window with WM_TRANSIENT_FOR. */
int GetClassNameW(HWND w, WCHAR *buffer, int max)
{
    XClassHint hint = { 0 };
    Window owner;
    int n = 0;
    ENTER(0);
    if (XGetTransientForHint(d, w, &owner) && !failed) {
        n = to_utf16("#32770", buffer, max);
    } else if (XGetClassHint(d, w, &hint) && !failed) {
        n = to_utf16(hint.res_class, buffer, max);
        XFree(hint.res_name);
        XFree(hint.res_class);
    } else if (buffer && max > 0) {
        buffer[0] = 0;
    }
    LEAVE(n);
}

int GetWindowTextW(HWND w, WCHAR *buffer, int max)
{
    Atom type;
    int format, n = 0, count;
    unsigned long items, after;
    unsigned char *data = NULL;
    XTextProperty property;
    char **list;
    ENTER(0);
    if (buffer && max > 0) buffer[0] = 0;
    if (XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_NAME", False), 0, 4096, False,
                           XInternAtom(d, "UTF8_STRING", False), &type, &format, &items, &after, &data) == Success
        && data && items > 0) {
        n = to_utf16((const char *)data, buffer, max);
    } else if (!failed && XGetWMName(d, w, &property)) {
        if (Xutf8TextPropertyToTextList(d, &property, &list, &count) >= Success && count > 0) {
            n = to_utf16(list[0], buffer, max);
            XFreeStringList(list);
        }
        XFree(property.value);
    }
    if (data) XFree(data);
    LEAVE(n);
}

/* ---- window styles, kept in window properties ---- */

static long style_of(Display *d, HWND w, int index)
{
    XWindowAttributes a;
    unsigned long stored;
    long value;
    int top;
    if (!attributes(d, w, &a)) return 0;
    top = parent_of(d, w) == 0 || managed(d, w);
    value = index == GWL_STYLE ? (top ? WS_OVERLAPPEDWINDOW : WS_CHILD) : (top ? WS_EX_WINDOWEDGE : 0);
    if (property_long(d, w, XInternAtom(d, index == GWL_STYLE ? "_WIN32_STYLE" : "_WIN32_EXSTYLE", False),
                      XA_CARDINAL, &stored))
        value = (long)(uint32_t)stored;
    if (index == GWL_STYLE) value = (value & ~WS_VISIBLE) | (a.map_state == IsViewable ? WS_VISIBLE : 0);
    return value;
}

intptr_t GetWindowLongPtrW(HWND w, int index)
{
    ENTER(0);
    LEAVE(index == GWL_STYLE || index == GWL_EXSTYLE ? style_of(d, w, index) : 0);
}

int GetWindowLongW(HWND w, int index) { return (int)GetWindowLongPtrW(w, index); }

intptr_t SetWindowLongPtrW(HWND w, int index, intptr_t value)
{
    unsigned long stored = (uint32_t)value;
    long previous;
    ENTER(0);
    if (index != GWL_STYLE && index != GWL_EXSTYLE) LEAVE(0);
    previous = style_of(d, w, index);
    XChangeProperty(d, w, XInternAtom(d, index == GWL_STYLE ? "_WIN32_STYLE" : "_WIN32_EXSTYLE", False),
                    XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&stored, 1);
    LEAVE(synced(d) ? previous : 0);
}

int SetWindowLongW(HWND w, int index, int value) { return (int)SetWindowLongPtrW(w, index, value); }

/* ---- regions (gdi32) ---- */

void *CreateRectRgn(int left, int top, int right, int bottom)
{
    RECT *r = malloc(sizeof(RECT));
    if (!r) return NULL;
    r->left = left < right ? left : right;
    r->right = left < right ? right : left;
    r->top = top < bottom ? top : bottom;
    r->bottom = top < bottom ? bottom : top;
    return r;
}

int GetRgnBox(void *region, RECT *box)
{
    RECT *r = region;
    if (!r) return 0;
    *box = *r;
    return r->left == r->right || r->top == r->bottom ? NULLREGION : SIMPLEREGION;
}

BOOL DeleteObject(void *object)
{
    free(object);
    return object != NULL;
}

/* Applies the rectangle as the window's bounding shape; on success the region is the system's. */
int SetWindowRgn(HWND w, void *region, BOOL redraw)
{
    RECT *r = region;
    (void)redraw;
    ENTER(0);
    if (!r) {
        XShapeCombineMask(d, w, ShapeBounding, 0, 0, None, ShapeSet);
    } else {
        XRectangle x = { (short)r->left, (short)r->top, (unsigned short)(r->right - r->left), (unsigned short)(r->bottom - r->top) };
        XShapeCombineRectangles(d, w, ShapeBounding, 0, 0, &x, 1, ShapeSet, Unsorted);
    }
    if (!synced(d)) LEAVE(0);
    free(r);
    LEAVE(1);
}

/* Copies the window's bounding shape into region; 0 (ERROR) when the window has none. */
int GetWindowRgn(HWND w, void *region)
{
    RECT *r = region;
    Bool bounding = False, clip = False;
    int x, y, cx, cy;
    unsigned int width, height, cw, ch;
    ENTER(0);
    if (!r || !XShapeQueryExtents(d, w, &bounding, &x, &y, &width, &height, &clip, &cx, &cy, &cw, &ch)
        || failed || !bounding)
        LEAVE(0);
    r->left = x;
    r->top = y;
    r->right = x + (int)width;
    r->bottom = y + (int)height;
    LEAVE(width && height ? SIMPLEREGION : NULLREGION);
}

/* ---- messages and threads ---- */

static void *send_method, *grab_info_method, *ungrab_method;
static void *(*runtime_invoke)(void *, void *, void **, void **);
static void *(*object_unbox)(void *);

/* SendMessage(IntPtr, Msg, IntPtr, IntPtr), GrabInfo and UngrabWindow of the running Mono's
   System.Windows.Forms.XplatUI. */
static int find_methods(void)
{
    void *(*image_loaded)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method_from_name)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *image, *klass;
    runtime_invoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    object_unbox = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    if (!image_loaded || !class_from_name || !method_from_name || !runtime_invoke || !object_unbox) return 0;
    if (!(image = image_loaded("System.Windows.Forms"))) return 0;
    if (!(klass = class_from_name(image, "System.Windows.Forms", "XplatUI"))) return 0;
    grab_info_method = method_from_name(klass, "GrabInfo", 3);
    ungrab_method = method_from_name(klass, "UngrabWindow", 1);
    if (!grab_info_method || !ungrab_method) return 0;
    send_method = method_from_name(klass, "SendMessage", 4);
    return send_method != NULL;
}

static int xplatui_ready(void)
{
    int ready;
    pthread_mutex_lock(&lock);
    ready = send_method || find_methods();
    pthread_mutex_unlock(&lock);
    return ready;
}

/* The pointer grab is Mono's, on its own connection: XplatUI.GrabInfo names the window that
   holds it, and XplatUI.UngrabWindow releases it, as Mono's own forms do. */
BOOL ReleaseCapture(void)
{
    intptr_t handle = 0;
    char confined = 0;
    int area[4];
    void *info_args[3] = { &handle, &confined, area }, *ungrab_args[1] = { &handle };
    void *exception = NULL;
    if (!xplatui_ready()) return 0;
    runtime_invoke(grab_info_method, NULL, info_args, &exception);
    if (!exception) runtime_invoke(ungrab_method, NULL, ungrab_args, &exception);
    return exception == NULL;
}

/* As DefWindowProc's move loop: asks the window manager to move the window's top-level window
   (the ancestor it holds) from the pointer's position, with EWMH _NET_WM_MOVERESIZE (direction
   8, move; button 1). Only while button 1 is down: the loop ends at once when it is already up,
   so a quick click moves nothing. Without a window manager nothing holds it and nothing moves. */
static void start_move(HWND w)
{
    XEvent e = { 0 };
    Window root, child;
    int x, y, wx, wy;
    unsigned int mask;
    ENTER();
    while (w && !managed(d, w)) w = parent_of(d, w);
    root = DefaultRootWindow(d);
    if (w && XQueryPointer(d, root, &root, &child, &x, &y, &wx, &wy, &mask) && (mask & Button1Mask)) {
        e.xclient.type = ClientMessage;
        e.xclient.window = w;
        e.xclient.message_type = XInternAtom(d, "_NET_WM_MOVERESIZE", False);
        e.xclient.format = 32;
        e.xclient.data.l[0] = x;
        e.xclient.data.l[1] = y;
        e.xclient.data.l[2] = 8;
        e.xclient.data.l[3] = 1;
        e.xclient.data.l[4] = 1;
        XSendEvent(d, root, False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
        XFlush(d);
    }
    leave();
}

intptr_t SendMessageW(HWND w, unsigned int message, intptr_t wparam, intptr_t lparam)
{
    intptr_t handle = (intptr_t)w, result = 0;
    int msg = (int)message;
    void *args[4] = { &handle, &msg, &wparam, &lparam };
    void *exception = NULL, *boxed;
    RECT r;
    int x = (short)(lparam & 0xFFFF), y = (short)((lparam >> 16) & 0xFFFF);

    if (xplatui_ready()) {
        boxed = runtime_invoke(send_method, NULL, args, &exception);
        if (boxed && !exception) result = *(intptr_t *)object_unbox(boxed);
    }
    /* As DefWindowProc: a point inside the window that nobody answered for is client area. */
    if (message == WM_NCHITTEST && result == 0 && GetWindowRect(w, &r)
        && x >= r.left && x < r.right && y >= r.top && y < r.bottom)
        result = HTCLIENT;
    if (message == WM_NCLBUTTONDOWN && wparam == HTCAPTION) start_move(w);
    return result;
}

unsigned int GetCurrentThreadId(void) { return (unsigned int)syscall(SYS_gettid); }
