/* Stand-in for dwmapi.dll, which Mono on Linux does not have: DwmSetWindowAttribute, which the
   window's Shown handler calls for its corner preference. It succeeds (S_OK) and does nothing,
   since no desktop window manager draws the corners here. */
#include <stdint.h>

int DwmSetWindowAttribute(intptr_t window, int attribute, const void *value, int length)
{
    (void)window; (void)attribute; (void)value; (void)length;
    return 0;
}
