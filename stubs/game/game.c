/* Stand-in for the game client (Bin64/StarCitizen.exe) on Xlib: a window titled like the game that
   shows a mining scan label (its first argument) near its centre; Return copies a /showlocation
   line to CLIPBOARD, moves the position a little and appends the line to Game.log in the channel
   folder (the parent of Bin64). */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <libgen.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define SCALE 4

int main(int argc, char **argv)
{
    const char *label = argc > 1 ? argv[1] : "";
    char exe[4096] = "", line[256] = "", log[4200];
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    exe[n > 0 ? n : 0] = 0;
    snprintf(log, sizeof log, "%s/Game.log", dirname(dirname(exe)));
    double x = -18930539540.393322, y = -2610158765.523182, z = 0;

    Display *d;
    /* A busy Xvfb refuses a connection now and then, so it is tried for up to 5 s. */
    for (int tries = 0; !(d = XOpenDisplay(NULL)); tries++)
    {
        if (tries == 50) { fprintf(stderr, "StarCitizen.exe: no X display\n"); return 1; }
        usleep(100000);
    }
    int s = DefaultScreen(d), w = DisplayWidth(d, s), h = DisplayHeight(d, s);
    Window win = XCreateSimpleWindow(d, RootWindow(d, s), 0, 0, w, h, 0, 0, 0x202830);
    XStoreName(d, win, "Star Citizen");
    XClassHint cls = { "StarCitizen", "StarCitizen" };
    XSetClassHint(d, win, &cls);
    XWMHints hints = { .flags = InputHint, .input = True };
    XSetWMHints(d, win, &hints);
    XSelectInput(d, win, ExposureMask | KeyPressMask);
    Atom clipboard = XInternAtom(d, "CLIPBOARD", False), targets = XInternAtom(d, "TARGETS", False);
    Atom utf8 = XInternAtom(d, "UTF8_STRING", False);

    /* The label is drawn with a bitmap font into a pixmap, then enlarged SCALE times for the OCR. */
    XFontStruct *font = XLoadQueryFont(d, "10x20");
    if (!font) font = XLoadQueryFont(d, "fixed");
    int tw = XTextWidth(font, label, strlen(label)) + 1, th = font->ascent + font->descent;
    Pixmap pix = XCreatePixmap(d, win, tw, th, DefaultDepth(d, s));
    GC gc = XCreateGC(d, win, 0, NULL);
    XSetFont(d, gc, font->fid);
    XSetForeground(d, gc, 0);
    XFillRectangle(d, pix, gc, 0, 0, tw, th);
    XSetForeground(d, gc, 0xFFFFFF);
    XDrawString(d, pix, gc, 0, font->ascent, label, strlen(label));
    XImage *glyphs = XGetImage(d, pix, 0, 0, tw, th, AllPlanes, ZPixmap);
    XSetForeground(d, gc, 0xF0F0E0);
    XMapWindow(d, win);

    for (;;)
    {
        XEvent e;
        XNextEvent(d, &e);
        if (e.type == Expose && e.xexpose.count == 0)
        {
            int left = (w - tw * SCALE) / 2, top = (h - th * SCALE) / 2;
            for (int row = 0; row < th; row++)
                for (int col = 0; col < tw; col++)
                    if (XGetPixel(glyphs, col, row))
                        XFillRectangle(d, win, gc, left + col * SCALE, top + row * SCALE, SCALE, SCALE);
        }
        else if (e.type == KeyPress && XLookupKeysym(&e.xkey, 0) == XK_Return)
        {
            x += 1250.5; y -= 730.25; z += 12.125;
            snprintf(line, sizeof line, "Coordinates: x:%f y:%f z:%f", x, y, z);
            XSetSelectionOwner(d, clipboard, win, e.xkey.time);
            char stamp[32];
            time_t now = time(NULL);
            strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
            FILE *f = fopen(log, "a");
            if (f) { fprintf(f, "<%s> [Notice] <Position> %s\n", stamp, line); fclose(f); }
        }
        else if (e.type == SelectionRequest)
        {
            XSelectionRequestEvent *r = &e.xselectionrequest;
            XSelectionEvent reply = { .type = SelectionNotify, .requestor = r->requestor,
                .selection = r->selection, .target = r->target, .time = r->time,
                .property = r->property ? r->property : r->target };
            if (r->target == targets)
            {
                Atom list[] = { targets, utf8, XA_STRING };
                XChangeProperty(d, r->requestor, reply.property, XA_ATOM, 32, PropModeReplace, (unsigned char *)list, 3);
            }
            else if (r->target == utf8 || r->target == XA_STRING)
                XChangeProperty(d, r->requestor, reply.property, r->target, 8, PropModeReplace, (unsigned char *)line, strlen(line));
            else
                reply.property = None;
            XSendEvent(d, r->requestor, False, 0, (XEvent *)&reply);
            XFlush(d);
        }
    }
}
