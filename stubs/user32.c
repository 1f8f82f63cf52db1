/* Windows'taki user32.dll'nin yerine geçer (Linux, X11 ve openbox): Baslatici'nin çağırdığı
 * dokuz işlev, X pencereleri üzerinde. Tutamak X pencere kimliğidir; bool dönüşler int'tir.
 * Derleme: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXtst */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <string.h>

typedef int (*EnumProc)(unsigned long h, void *l);
static Display *ekran;

static int Yoksay(Display *d, XErrorEvent *e) { return 0; } /* kapanmış pencereler programı düşürmesin */

static Display *Ekran(void)
{
    if (!ekran) { XInitThreads(); XSetErrorHandler(Yoksay); ekran = XOpenDisplay(NULL); }
    return ekran;
}

static unsigned char *Ozellik(Window w, const char *ad, Atom tur, unsigned long *n)
{
    Atom gercek; int bicim; unsigned long kalan; unsigned char *veri = NULL;
    if (XGetWindowProperty(Ekran(), w, XInternAtom(Ekran(), ad, False), 0, 1 << 16, False, tur,
                           &gercek, &bicim, n, &kalan, &veri) != Success || !veri) { *n = 0; return NULL; }
    return veri;
}

static long Durum(Window h)
{
    unsigned long n; long *s = (long *)Ozellik(h, "WM_STATE", AnyPropertyType, &n);
    long d = n ? s[0] : WithdrawnState;
    if (s) XFree(s);
    return d;
}

static void Ileti(Window h, const char *tur, long a, long b, long c)
{
    XEvent e; memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage; e.xclient.window = h; e.xclient.format = 32;
    e.xclient.message_type = XInternAtom(Ekran(), tur, False);
    e.xclient.data.l[0] = a; e.xclient.data.l[1] = b; e.xclient.data.l[2] = c;
    XSendEvent(Ekran(), DefaultRootWindow(Ekran()), False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
    XFlush(Ekran());
}

/* Pencere yöneticisinin pencereleri, üstteki önce. */
int EnumWindows(EnumProc f, void *l)
{
    unsigned long n; Window *w = (Window *)Ozellik(DefaultRootWindow(Ekran()), "_NET_CLIENT_LIST_STACKING", XA_WINDOW, &n);
    while (n > 0 && f(w[--n], l)) ;
    if (w) XFree(w);
    return 1;
}

int IsWindowVisible(unsigned long h) { return Durum(h) != WithdrawnState; } /* küçültülmüş de görünür sayılır */
int IsIconic(unsigned long h) { return Durum(h) == IconicState; }

/* Başlık UTF-8'den UTF-16'ya. */
int GetWindowText(unsigned long h, unsigned short *s, int n)
{
    unsigned long k; int i = 0;
    unsigned char *t = Ozellik(h, "_NET_WM_NAME", AnyPropertyType, &k), *p;
    if (!t) t = Ozellik(h, "WM_NAME", AnyPropertyType, &k);
    for (p = t; p && *p && i < n - 1; i++)
    {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) c = (c & 0x1F) << 6 | (*p++ & 0x3F);
        s[i] = (unsigned short)c;
    }
    if (n > 0) s[i] = 0;
    if (t) XFree(t);
    return i;
}

unsigned GetWindowThreadProcessId(unsigned long h, unsigned *pid)
{
    unsigned long n; long *p = (long *)Ozellik(h, "_NET_WM_PID", XA_CARDINAL, &n);
    *pid = n ? (unsigned)p[0] : 0;
    if (p) XFree(p);
    return *pid;
}

int SetForegroundWindow(unsigned long h) { Ileti(h, "_NET_ACTIVE_WINDOW", 2, CurrentTime, 0); return 1; }

/* 6 küçült, 3 büyüt, 9 eski boyutuna getir. */
int ShowWindow(unsigned long h, int cmd)
{
    int onceki = IsWindowVisible(h);
    if (cmd == 6) { XIconifyWindow(Ekran(), h, DefaultScreen(Ekran())); XFlush(Ekran()); return onceki; }
    if (IsIconic(h)) SetForegroundWindow(h);
    Ileti(h, "_NET_WM_STATE", cmd == 3, XInternAtom(Ekran(), "_NET_WM_STATE_MAXIMIZED_VERT", False),
          XInternAtom(Ekran(), "_NET_WM_STATE_MAXIMIZED_HORZ", False));
    return onceki;
}

int SetWindowPos(unsigned long h, unsigned long after, int x, int y, int w, int hh, unsigned flags)
{
    XMoveResizeWindow(Ekran(), h, x, y, w, hh);
    XFlush(Ekran());
    return 1;
}

/* Yalnızca F1-F24 tuşları (VK 0x70-0x87); 0x0002 bırakma. */
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, unsigned long extra)
{
    XTestFakeKeyEvent(Ekran(), XKeysymToKeycode(Ekran(), XK_F1 + vk - 0x70), !(flags & 2), CurrentTime);
    XFlush(Ekran());
}
