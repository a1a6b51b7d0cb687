/* Stand-in for shcore.dll: monitors here are not scaled, so every one has 96 dpi. */
#include "win32.h"

API HRESULT GetDpiForMonitor(HMONITOR monitor, int type, UINT *dpi_x, UINT *dpi_y)
{
    *dpi_x = *dpi_y = 96;
    return 0;
}
