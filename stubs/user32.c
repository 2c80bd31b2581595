/* Stand-in for user32.dll (the Windows window manager API): the eight functions Radar.cs imports,
   answered from the X server. Top-level windows are the root window's children (no window manager). */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <iconv.h>
#include <string.h>

static Display *d;
__attribute__((constructor)) static void open_display(void) { d = XOpenDisplay(NULL); }

int EnumWindows(int (*cb)(Window, void *), void *arg)
{
    Window r, parent, *kids;
    unsigned n;
    if (!XQueryTree(d, DefaultRootWindow(d), &r, &parent, &kids, &n)) return 0;
    /* XQueryTree lists bottom-most first; Windows enumerates top-most first. */
    while (n-- > 0 && cb(kids[n], arg));
    XFree(kids);
    return 1;
}

/* cap and the result count UTF-16 units. */
int GetWindowText(Window w, unsigned short *text, int cap)
{
    XTextProperty p;
    char **list;
    int n, len = 0;
    if (cap <= 0) return 0;
    if ((XGetTextProperty(d, w, &p, XInternAtom(d, "_NET_WM_NAME", False)) || XGetWMName(d, w, &p)) && p.value)
    {
        if (Xutf8TextPropertyToTextList(d, &p, &list, &n) >= Success && n > 0)
        {
            iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
            char *in = list[0], *out = (char *)text;
            size_t left = strlen(in), room = (cap - 1) * 2;
            iconv(cd, &in, &left, &out, &room);
            iconv_close(cd);
            len = (out - (char *)text) / 2;
            XFreeStringList(list);
        }
        XFree(p.value);
    }
    text[len] = 0;
    return len;
}

/* The owning client's process id, from the X-Resource extension; on Linux the main thread's id is the same. */
unsigned GetWindowThreadProcessId(Window w, int *pid)
{
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids;
    long n;
    *pid = 0;
    if (XResQueryClientIds(d, 1, &spec, &n, &ids) == Success)
    {
        for (long i = 0; i < n; i++)
        {
            pid_t owner = XResGetClientPid(&ids[i]);
            if (owner > 0) *pid = owner;
        }
        XResClientIdsDestroy(n, ids);
    }
    return *pid;
}

int IsWindowVisible(Window w)
{
    XWindowAttributes a;
    return XGetWindowAttributes(d, w, &a) && a.map_state == IsViewable;
}

int IsIconic(Window w)
{
    Atom state = XInternAtom(d, "WM_STATE", False), type;
    int format, iconic = 0;
    unsigned long n, after;
    unsigned char *v = NULL;
    if (XGetWindowProperty(d, w, state, 0, 1, False, state, &type, &format, &n, &after, &v) == Success && v)
    {
        iconic = n > 0 && *(long *)v == IconicState;
        XFree(v);
    }
    return iconic;
}

/* Only show command 9 (SW_RESTORE) is used: map and raise. */
int ShowWindowAsync(Window w, int cmd)
{
    if (cmd != 9) return 0;
    XMapRaised(d, w);
    XFlush(d);
    return 1;
}

int SetForegroundWindow(Window w)
{
    XRaiseWindow(d, w);
    XSetInputFocus(d, w, RevertToParent, CurrentTime);
    XFlush(d);
    return 1;
}

/* Only WM_CLOSE (0x0010) is posted: the X way to ask a window to close is WM_DELETE_WINDOW. */
int PostMessage(Window w, unsigned msg, void *a, void *b)
{
    XEvent e = { 0 };
    if (msg != 0x0010) return 0;
    e.xclient.type = ClientMessage;
    e.xclient.window = w;
    e.xclient.message_type = XInternAtom(d, "WM_PROTOCOLS", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = XInternAtom(d, "WM_DELETE_WINDOW", False);
    e.xclient.data.l[1] = CurrentTime;
    XSendEvent(d, w, False, NoEventMask, &e);
    XFlush(d);
    return 1;
}
