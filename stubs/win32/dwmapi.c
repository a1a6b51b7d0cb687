/* Stand-in for dwmapi.dll: no window is cloaked, and a window's frame bounds are its rect. */
#include "win32.h"

#define DWMWA_EXTENDED_FRAME_BOUNDS 9
#define DWMWA_CLOAKED 14
#define E_INVALIDARG ((HRESULT)0x80070057)

BOOL GetWindowRect(HWND hwnd, RECT *rect);

API HRESULT DwmGetWindowAttribute(HWND hwnd, DWORD attribute, void *value, DWORD size)
{
    if (attribute == DWMWA_CLOAKED && size >= sizeof(DWORD)) { *(DWORD *)value = 0; return 0; }
    if (attribute == DWMWA_EXTENDED_FRAME_BOUNDS && size >= sizeof(RECT)) return GetWindowRect(hwnd, value) ? 0 : E_INVALIDARG;
    return E_INVALIDARG;
}
