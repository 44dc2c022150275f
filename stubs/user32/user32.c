/* Stand-in for user32.dll, built off Windows as libuser32.so on X11: only the functions that
   ClientWindow calls there (push-to-talk key, foreground window, integrated frame). */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display(void)
{
    static Display *opened;
    if (!opened) opened = XOpenDisplay(NULL);
    return opened;
}

short GetAsyncKeyState(int key)
{
    KeySym symbol;
    if (key >= 0x30 && key <= 0x39) symbol = XK_0 + (key - 0x30);
    else if (key >= 0x41 && key <= 0x5A) symbol = XK_a + (key - 0x41);
    else if (key >= 0x70 && key <= 0x87) symbol = XK_F1 + (key - 0x70);
    else return 0;
    Display *x = display();
    if (!x) return 0;
    KeyCode code = XKeysymToKeycode(x, symbol);
    char keys[32];
    if (!code || !XQueryKeymap(x, keys)) return 0;
    return (keys[code / 8] & (1 << (code % 8))) ? (short)0x8000 : 0;
}

void *GetForegroundWindow(void)
{
    Window focus = 0;
    int revert;
    Display *x = display();
    if (x) XGetInputFocus(x, &focus, &revert);
    return (void *)(uintptr_t)focus;
}

int GetSystemMetricsForDpi(int index, unsigned int dpi)
{
    /* SM_CXFRAME (32) and SM_CXPADDEDBORDER (92): 4 pixels each at 96 dpi. */
    return index == 32 || index == 92 ? (int)(4 * dpi / 96) : 0;
}

int SetWindowPos(void *window, void *after, int x, int y, int width, int height, unsigned int flags)
{
    return 1;
}

int IsZoomed(void *window)
{
    return 0;
}
