/* Shared by the stand-in Win32 libraries of this folder: the Win32 types they answer in and the
   X helpers they answer from. The X server plays the Windows desktop: an HWND is the X id of a
   window, a top-level is a child of the root window, a monitor is a Xinerama head. */
#ifndef WIN32_STANDIN_H
#define WIN32_STANDIN_H

#include <stdint.h>
#include <xcb/xcb.h>

#define API __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef int32_t LONG;
typedef int32_t HRESULT;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef uint16_t WCHAR;
typedef void *HWND;
typedef void *HMONITOR;
typedef void *HANDLE;

typedef struct { LONG left, top, right, bottom; } RECT;
typedef struct { LONG x, y; } POINT;

#define TRUE 1
#define FALSE 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_WINDOW_HANDLE 1400

/* The show state the stand-in keeps for each window, with its normal rect and restore flag. */
enum { STATE_HIDDEN, STATE_NORMAL, STATE_MINIMIZED, STATE_MAXIMIZED };
typedef struct { uint32_t show; uint32_t restore_max; RECT normal; } win_state;

xcb_connection_t *x_conn(void);
xcb_window_t x_root(void);
xcb_atom_t x_atom(const char *name);
/* Whether the window exists, and its rect on the root including its border. */
int x_window_rect(xcb_window_t w, RECT *rect);
int x_is_mapped(xcb_window_t w);
int x_is_override_redirect(xcb_window_t w);
int x_parent(xcb_window_t w, xcb_window_t *parent);
/* The children of a window, bottom-most first; the caller frees the result. */
int x_children(xcb_window_t w, xcb_window_t **children);
/* A 32-bit property as one value; 0 when absent. */
int x_cardinal(xcb_window_t w, xcb_atom_t property, xcb_atom_t type, uint32_t *value);
int x_get_state(xcb_window_t w, win_state *state);
void x_set_state(xcb_window_t w, const win_state *state);
/* The Xinerama heads, at most max of them. */
int x_heads(RECT *heads, int max);
/* The head a rect overlaps most; else by the MONITOR_DEFAULTTO* flag: -1 (null), 0 (primary) or the nearest. */
int x_head_for_rect(const RECT *rect, DWORD flags);
/* Checks a void request, so that an error never reaches an error handler. */
int x_check(xcb_void_cookie_t cookie);

#endif
