/* Stand-in for ole32.dll's CoCreateInstance: it serves the shell's IVirtualDesktopManager, where a
   window's desktop is its _NET_WM_DESKTOP (0 when absent) and the current desktop the root's
   _NET_CURRENT_DESKTOP (0 when absent). Any other class is not registered. */
#include <stdlib.h>
#include <string.h>
#include "win32.h"

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

static const GUID CLSID_VirtualDesktopManager = { 0xaa509086, 0x5ca9, 0x4c25, { 0x8f, 0x95, 0x58, 0x9d, 0x3c, 0x07, 0xb4, 0x8a } };
static const GUID IID_IVirtualDesktopManager = { 0xa5cd92ff, 0x29be, 0x454c, { 0x8d, 0x04, 0xd8, 0x28, 0x79, 0xfb, 0x3f, 0x1b } };
static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xc0, 0, 0, 0, 0, 0, 0, 0x46 } };

typedef struct manager manager;
typedef struct {
    HRESULT (*QueryInterface)(manager *, const GUID *, void **);
    uint32_t (*AddRef)(manager *);
    uint32_t (*Release)(manager *);
    HRESULT (*IsWindowOnCurrentVirtualDesktop)(manager *, HWND, BOOL *);
    HRESULT (*GetWindowDesktopId)(manager *, HWND, GUID *);
    HRESULT (*MoveWindowToDesktop)(manager *, HWND, const GUID *);
} manager_vtable;
struct manager { const manager_vtable *vtable; int references; };

static int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof *a) == 0; }

static HRESULT query_interface(manager *self, const GUID *iid, void **object)
{
    if (!same(iid, &IID_IUnknown) && !same(iid, &IID_IVirtualDesktopManager)) { *object = NULL; return E_NOINTERFACE; }
    __atomic_add_fetch(&self->references, 1, __ATOMIC_SEQ_CST);
    *object = self;
    return S_OK;
}

static uint32_t add_ref(manager *self) { return __atomic_add_fetch(&self->references, 1, __ATOMIC_SEQ_CST); }

static uint32_t release(manager *self)
{
    int left = __atomic_sub_fetch(&self->references, 1, __ATOMIC_SEQ_CST);
    if (left == 0) free(self);
    return left;
}

static int window_desktop(HWND hwnd, uint32_t *desktop)
{
    RECT rect;
    if (!x_window_rect((xcb_window_t)(uintptr_t)hwnd, &rect)) return 0;
    if (!x_cardinal((xcb_window_t)(uintptr_t)hwnd, x_atom("_NET_WM_DESKTOP"), XCB_ATOM_CARDINAL, desktop)) *desktop = 0;
    return 1;
}

static HRESULT is_on_current_desktop(manager *self, HWND hwnd, BOOL *on_current)
{
    uint32_t desktop, current;
    if (!window_desktop(hwnd, &desktop)) return E_INVALIDARG;
    if (!x_cardinal(x_root(), x_atom("_NET_CURRENT_DESKTOP"), XCB_ATOM_CARDINAL, &current)) current = 0;
    *on_current = desktop == current;
    return S_OK;
}

/* A desktop's id is a GUID made from its number. */
static HRESULT get_desktop_id(manager *self, HWND hwnd, GUID *id)
{
    uint32_t desktop;
    if (!window_desktop(hwnd, &desktop)) return E_INVALIDARG;
    *id = (GUID){ desktop + 1, 0x5354, 0x4e44, { 'D', 'E', 'S', 'K', 'T', 'O', 'P', 0 } };
    return S_OK;
}

static HRESULT move_to_desktop(manager *self, HWND hwnd, const GUID *id) { return E_NOTIMPL; }

static const manager_vtable vtable = { query_interface, add_ref, release, is_on_current_desktop, get_desktop_id, move_to_desktop };

API HRESULT CoCreateInstance(const GUID *clsid, void *outer, DWORD context, const GUID *iid, void **object)
{
    *object = NULL;
    if (!same(clsid, &CLSID_VirtualDesktopManager)) return REGDB_E_CLASSNOTREG;
    manager *created = calloc(1, sizeof *created);
    created->vtable = &vtable;
    HRESULT result = query_interface(created, iid, object);
    if (result != S_OK) free(created);
    return result;
}
