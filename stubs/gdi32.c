/* Stand-in for Windows' GDI GetDeviceCaps (see README), answered from the X display named by
   DISPLAY, whose DPI stands for Windows' scaling setting. DESKTOPVERTRES is the screen's height
   in pixels; VERTRES is the rows that Windows gives a program that is not DPI-aware: the
   screen's height in millimetres at 96 dots per inch. */
#include <X11/Xlib.h>

#define VERTRES 10
#define DESKTOPVERTRES 117

int GetDeviceCaps(void *hdc, int index)
{
    Display *display = XOpenDisplay(NULL);
    int screen, value = 0;
    if (!display)
        return 0;
    screen = DefaultScreen(display);
    if (index == DESKTOPVERTRES)
        value = DisplayHeight(display, screen);
    else if (index == VERTRES)
        value = (int)(DisplayHeightMM(display, screen) * 96 / 25.4);
    XCloseDisplay(display);
    return value;
}
