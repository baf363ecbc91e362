/* Stand-in for the two Windows calls the add-in makes through P/Invoke, for running under Mono
 * on Linux: user32.dll SendMessageW (no window messages exist here, so it answers 0) and
 * gdi32.dll GetDeviceCaps (the screen has no scaling: the logical and physical sizes agree).
 * TelraLin.OutlookPlugin.dll.config maps both DLL names to this library. */
#include <stdint.h>

#define VERTRES 10
#define LOGPIXELSY 90
#define DESKTOPVERTRES 117

intptr_t SendMessageW(void *hwnd, unsigned int msg, intptr_t wparam, const void *lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

int GetDeviceCaps(void *hdc, int index)
{
    (void)hdc;
    switch (index)
    {
    case VERTRES:
    case DESKTOPVERTRES:
        return 1024;
    case LOGPIXELSY:
        return 96;
    default:
        return 0;
    }
}
