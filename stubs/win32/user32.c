/* Stand-in for user32.dll: the windows, monitors, keyboard input and WinEvent hooks of the Windows
   desktop, answered from the X server. Only the functions
   that the library calls are exported. */
#include <errno.h>
#include <poll.h>
#include <stddef.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <xcb/res.h>
#include "win32.h"

#define WIN(h) ((xcb_window_t)(uintptr_t)(h))
#define HWND_OF(w) ((HWND)(uintptr_t)(w))
#define HMONITOR_OF(head) ((HMONITOR)(intptr_t)((head) + 1))

#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define WS_POPUP 0x80000000u
#define WS_MINIMIZE 0x20000000u
#define WS_VISIBLE 0x10000000u
#define WS_MAXIMIZE 0x01000000u
#define WS_CAPTION 0x00C00000u
#define WS_SYSMENU 0x00080000u
#define WS_MINIMIZEBOX 0x00020000u
#define WS_OVERLAPPEDWINDOW 0x00CF0000u
#define WS_EX_TOOLWINDOW 0x00000080u
#define WPF_RESTORETOMAXIMIZED 0x0002u
#define EVENT_SYSTEM_FOREGROUND 0x0003u
#define EVENT_SYSTEM_MINIMIZESTART 0x0016u
#define EVENT_SYSTEM_MINIMIZEEND 0x0017u
#define EVENT_OBJECT_DESTROY 0x8001u

typedef struct { UINT length, flags, showCmd; POINT ptMinPosition, ptMaxPosition; RECT rcNormalPosition; } WINDOWPLACEMENT;
typedef struct { DWORD cbSize; RECT rcMonitor, rcWork; DWORD dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW;
typedef struct { DWORD cb; WCHAR DeviceName[32]; WCHAR DeviceString[128]; DWORD StateFlags; WCHAR DeviceID[128]; WCHAR DeviceKey[128]; } DISPLAY_DEVICEW;
typedef BOOL (*WNDENUMPROC)(HWND, intptr_t);
typedef BOOL (*MONITORENUMPROC)(HMONITOR, void *, RECT *, intptr_t);
typedef void (*WINEVENTPROC)(HANDLE, DWORD, HWND, LONG, LONG, DWORD, DWORD);

API BOOL ShowWindow(HWND hwnd, int cmd);
API LONG GetWindowLongW(HWND hwnd, int index);

static void set_error(DWORD code) { errno = (int)code; }

static int window_error(void)
{
    set_error(ERROR_INVALID_WINDOW_HANDLE);
    return 0;
}

/* ---- text ---- */

static char *property_bytes(xcb_window_t w, xcb_atom_t property, xcb_atom_t type, int *length)
{
    xcb_connection_t *c = x_conn();
    xcb_get_property_reply_t *reply = xcb_get_property_reply(c, xcb_get_property(c, 0, w, property, type, 0, 4096), NULL);
    if (!reply || reply->type != type) { free(reply); return NULL; }
    *length = xcb_get_property_value_length(reply);
    char *bytes = malloc(*length + 1);
    memcpy(bytes, xcb_get_property_value(reply), *length);
    bytes[*length] = 0;
    free(reply);
    return bytes;
}

/* UTF-8 (or Latin-1) to UTF-16, in a buffer the caller frees. */
static WCHAR *to_utf16(const char *text, int length, int utf8, int *count)
{
    WCHAR *out = malloc(sizeof(WCHAR) * (length + 1));
    int n = 0;
    for (int i = 0; i < length;) {
        uint32_t code = (unsigned char)text[i++];
        int extra = !utf8 || code < 0xC0 ? 0 : code < 0xE0 ? 1 : code < 0xF0 ? 2 : 3;
        if (extra) code &= 0x3F >> extra;
        for (; extra > 0 && i < length; extra--) code = (code << 6) | (text[i++] & 0x3F);
        if (code >= 0x10000) {
            code -= 0x10000;
            out[n++] = 0xD800 | (code >> 10);
            out[n++] = 0xDC00 | (code & 0x3FF);
        } else {
            out[n++] = (WCHAR)code;
        }
    }
    *count = n;
    return out;
}

static void ascii_to_wide(const char *text, WCHAR *buffer, int max)
{
    int i = 0;
    for (; text[i] && i < max - 1; i++) buffer[i] = (unsigned char)text[i];
    buffer[i] = 0;
}

static int copy_text(const WCHAR *text, int count, WCHAR *buffer, int max)
{
    if (!buffer || max <= 0) return 0;
    if (count > max - 1) count = max - 1;
    if (count > 0 && text) memcpy(buffer, text, sizeof(WCHAR) * count);
    buffer[count] = 0;
    return count;
}

/* _NET_WM_NAME, else WM_NAME, as UTF-16; NULL when the window has neither. */
static WCHAR *window_title(xcb_window_t w, int *count)
{
    int length, utf8 = 1;
    char *text = property_bytes(w, x_atom("_NET_WM_NAME"), x_atom("UTF8_STRING"), &length);
    if (!text) { utf8 = 0; text = property_bytes(w, XCB_ATOM_WM_NAME, XCB_ATOM_STRING, &length); }
    if (!text) { *count = 0; return NULL; }
    WCHAR *title = to_utf16(text, length, utf8, count);
    free(text);
    return title;
}

API int GetWindowTextLengthW(HWND hwnd)
{
    RECT rect;
    if (!x_window_rect(WIN(hwnd), &rect)) return window_error();
    int count;
    free(window_title(WIN(hwnd), &count));
    return count;
}

API int GetWindowTextW(HWND hwnd, WCHAR *buffer, int max)
{
    RECT rect;
    if (!x_window_rect(WIN(hwnd), &rect)) { copy_text(NULL, 0, buffer, max); return window_error(); }
    int count;
    WCHAR *title = window_title(WIN(hwnd), &count);
    int copied = copy_text(title, count, buffer, max);
    free(title);
    return copied;
}

/* The class part of WM_CLASS ("instance\0class\0"); 0 when there is none. */
API int GetClassNameW(HWND hwnd, WCHAR *buffer, int max)
{
    int length;
    char *classes = property_bytes(WIN(hwnd), XCB_ATOM_WM_CLASS, XCB_ATOM_STRING, &length);
    int instance = classes ? (int)strnlen(classes, length) : length;
    if (!classes || instance + 1 >= length) { free(classes); copy_text(NULL, 0, buffer, max); return window_error(); }
    int count;
    WCHAR *name = to_utf16(classes + instance + 1, (int)strnlen(classes + instance + 1, length - instance - 1), 0, &count);
    int copied = copy_text(name, count, buffer, max);
    free(name);
    free(classes);
    return copied;
}

/* ---- windows ---- */

static xcb_window_t top_level(xcb_window_t w)
{
    xcb_window_t root = x_root(), parent;
    if (w == root) return 0;
    while (x_parent(w, &parent) && parent != root) {
        if (parent == XCB_NONE) return 0;
        w = parent;
    }
    return parent == root ? w : 0;
}

static int server_pid(void)
{
    const char *display = getenv("DISPLAY");
    const char *colon = display ? strchr(display, ':') : NULL;
    char path[64];
    int pid = 0;
    if (!colon) return 0;
    snprintf(path, sizeof path, "/tmp/.X%d-lock", atoi(colon + 1));
    FILE *lock = fopen(path, "r");
    if (lock) {
        if (fscanf(lock, "%d", &pid) != 1) pid = 0;
        fclose(lock);
    }
    return pid;
}

static uint32_t client_pid(xcb_window_t w)
{
    xcb_connection_t *c = x_conn();
    xcb_res_client_id_spec_t spec = { w, XCB_RES_CLIENT_ID_MASK_LOCAL_CLIENT_PID };
    xcb_res_query_client_ids_reply_t *reply = xcb_res_query_client_ids_reply(c, xcb_res_query_client_ids(c, 1, &spec), NULL);
    uint32_t pid = 0;
    if (reply) {
        xcb_res_client_id_value_iterator_t it = xcb_res_query_client_ids_ids_iterator(reply);
        for (; it.rem; xcb_res_client_id_value_next(&it))
            if ((it.data->spec.mask & XCB_RES_CLIENT_ID_MASK_LOCAL_CLIENT_PID) && xcb_res_client_id_value_value_length(it.data) > 0)
                pid = *xcb_res_client_id_value_value(it.data);
        free(reply);
    }
    if (!pid) x_cardinal(w, x_atom("_NET_WM_PID"), XCB_ATOM_CARDINAL, &pid);
    return pid;
}

API DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid)
{
    xcb_window_t w = WIN(hwnd);
    RECT rect;
    DWORD value = 0;
    if (pid) *pid = 0;
    if (!x_window_rect(w, &rect)) return window_error();
    value = w == x_root() ? (DWORD)server_pid() : client_pid(w);
    if (pid) *pid = value;
    return value;
}

API HWND GetDesktopWindow(void) { return HWND_OF(x_root()); }

API HWND GetShellWindow(void) { return HWND_OF(x_root()); }

API HWND GetLastActivePopup(HWND hwnd) { return hwnd; }

/* The top-level holding the input focus, else the topmost mapped top-level, else the root. */
static xcb_window_t foreground_window(void)
{
    xcb_connection_t *c = x_conn();
    xcb_get_input_focus_reply_t *focus = xcb_get_input_focus_reply(c, xcb_get_input_focus(c), NULL);
    xcb_window_t focused = focus ? focus->focus : XCB_NONE, found = x_root();
    free(focus);
    xcb_window_t top = focused > XCB_INPUT_FOCUS_POINTER_ROOT ? top_level(focused) : 0;
    if (top && x_is_mapped(top)) return top;
    xcb_window_t *children;
    for (int i = x_children(x_root(), &children) - 1; i >= 0; i--)
        if (x_is_mapped(children[i])) { found = children[i]; break; }
    free(children);
    return found;
}

API HWND GetForegroundWindow(void) { return HWND_OF(foreground_window()); }

API BOOL SetForegroundWindow(HWND hwnd)
{
    xcb_window_t w = WIN(hwnd);
    uint32_t above = XCB_STACK_MODE_ABOVE;
    if (!x_is_mapped(w)) return FALSE;
    x_check(xcb_configure_window_checked(x_conn(), w, XCB_CONFIG_WINDOW_STACK_MODE, &above));
    return x_check(xcb_set_input_focus_checked(x_conn(), XCB_INPUT_FOCUS_POINTER_ROOT, w, XCB_CURRENT_TIME));
}

API BOOL IsWindowVisible(HWND hwnd)
{
    win_state state;
    return x_get_state(WIN(hwnd), &state) && state.show != STATE_HIDDEN;
}

API HWND GetAncestor(HWND hwnd, UINT flags)
{
    xcb_window_t w = WIN(hwnd), parent;
    if (w == x_root() || !x_parent(w, &parent)) return NULL;
    if (flags == 1) return HWND_OF(parent);          /* GA_PARENT */
    w = top_level(w);
    uint32_t owner;
    for (int hops = 0; flags == 3 && w && hops < 32 && x_cardinal(w, XCB_ATOM_WM_TRANSIENT_FOR, XCB_ATOM_WINDOW, &owner) && top_level(owner); hops++)
        w = top_level(owner);                       /* GA_ROOTOWNER follows WM_TRANSIENT_FOR */
    return HWND_OF(w);
}

static BOOL enum_descendants(xcb_window_t w, WNDENUMPROC proc, intptr_t lparam)
{
    xcb_window_t *children;
    BOOL go = TRUE;
    for (int i = x_children(w, &children) - 1; go && i >= 0; i--)
        go = proc(HWND_OF(children[i]), lparam) && enum_descendants(children[i], proc, lparam);
    free(children);
    return go;
}

/* The top-levels, topmost first. */
API BOOL EnumWindows(WNDENUMPROC proc, intptr_t lparam)
{
    xcb_window_t *children;
    BOOL go = TRUE;
    for (int i = x_children(x_root(), &children) - 1; go && i >= 0; i--)
        go = proc(HWND_OF(children[i]), lparam);
    free(children);
    return go;
}

API BOOL EnumChildWindows(HWND parent, WNDENUMPROC proc, intptr_t lparam)
{
    return enum_descendants(WIN(parent), proc, lparam);
}

API LONG GetWindowLongW(HWND hwnd, int index)
{
    xcb_window_t w = WIN(hwnd);
    win_state state;
    uint32_t owner, style;
    if (!x_get_state(w, &state)) return window_error();
    int override = x_is_override_redirect(w);
    if (index == GWL_EXSTYLE) return override ? WS_EX_TOOLWINDOW : 0;
    if (index != GWL_STYLE) { set_error(ERROR_INVALID_PARAMETER); return 0; }
    if (override) style = WS_POPUP;
    else if (x_cardinal(w, XCB_ATOM_WM_TRANSIENT_FOR, XCB_ATOM_WINDOW, &owner)) style = WS_POPUP | WS_CAPTION | WS_SYSMENU;
    else style = WS_OVERLAPPEDWINDOW;
    if (state.show != STATE_HIDDEN) style |= WS_VISIBLE;
    if (state.show == STATE_MINIMIZED) style |= WS_MINIMIZE;
    if (state.show == STATE_MAXIMIZED) style |= WS_MAXIMIZE;
    return (LONG)style;
}

API BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    return x_window_rect(WIN(hwnd), rect) ? TRUE : window_error();
}

API BOOL GetClientRect(HWND hwnd, RECT *rect)
{
    RECT outer;
    xcb_get_geometry_reply_t *geometry = xcb_get_geometry_reply(x_conn(), xcb_get_geometry(x_conn(), WIN(hwnd)), NULL);
    if (!geometry || !x_window_rect(WIN(hwnd), &outer)) { free(geometry); return window_error(); }
    *rect = (RECT){ 0, 0, geometry->width, geometry->height };
    free(geometry);
    return TRUE;
}

/* Moves the window so that its rect on the root, border included, is rect. */
static void place(xcb_window_t w, const RECT *rect)
{
    xcb_get_geometry_reply_t *geometry = xcb_get_geometry_reply(x_conn(), xcb_get_geometry(x_conn(), w), NULL);
    int border = geometry ? geometry->border_width : 0;
    int width = rect->right - rect->left - 2 * border, height = rect->bottom - rect->top - 2 * border;
    uint32_t values[] = { (uint32_t)rect->left, (uint32_t)rect->top, width > 0 ? width : 1, height > 0 ? height : 1 };
    free(geometry);
    x_check(xcb_configure_window_checked(x_conn(), w,
        XCB_CONFIG_WINDOW_X | XCB_CONFIG_WINDOW_Y | XCB_CONFIG_WINDOW_WIDTH | XCB_CONFIG_WINDOW_HEIGHT, values));
}

/* Records the state and shows the window as it says: minimized and hidden windows are unmapped,
   a maximized one fills the head of its normal rect. */
static void apply_state(xcb_window_t w, win_state *state, int activate)
{
    xcb_connection_t *c = x_conn();
    x_set_state(w, state);
    if (state->show == STATE_HIDDEN || state->show == STATE_MINIMIZED) {
        x_check(xcb_unmap_window_checked(c, w));
        return;
    }
    RECT target = state->normal, heads[16];
    if (state->show == STATE_MAXIMIZED) {
        int count = x_heads(heads, 16), head = x_head_for_rect(&state->normal, 2);
        target = heads[head >= 0 && head < count ? head : 0];
    }
    place(w, &target);
    if (activate) {
        uint32_t above = XCB_STACK_MODE_ABOVE;
        x_check(xcb_configure_window_checked(c, w, XCB_CONFIG_WINDOW_STACK_MODE, &above));
    }
    x_check(xcb_map_window_checked(c, w));
    if (activate) x_check(xcb_set_input_focus_checked(c, XCB_INPUT_FOCUS_POINTER_ROOT, w, XCB_CURRENT_TIME));
}

API BOOL ShowWindow(HWND hwnd, int cmd)
{
    xcb_window_t w = WIN(hwnd);
    win_state state;
    int activate = 0;
    if (!x_get_state(w, &state)) return window_error();
    BOOL was_visible = state.show != STATE_HIDDEN;
    switch (cmd) {
    case 0:                                     /* SW_HIDE */
        state.show = STATE_HIDDEN;
        break;
    case 2: case 6: case 7: case 11:            /* SW_SHOWMINIMIZED, SW_MINIMIZE, SW_SHOWMINNOACTIVE, SW_FORCEMINIMIZE */
        state.restore_max = state.show == STATE_MAXIMIZED || (state.show == STATE_MINIMIZED && state.restore_max);
        state.show = STATE_MINIMIZED;
        break;
    case 3:                                     /* SW_SHOWMAXIMIZED */
        state.show = STATE_MAXIMIZED;
        activate = 1;
        break;
    case 9:                                     /* SW_RESTORE */
        state.show = state.show == STATE_MINIMIZED && state.restore_max ? STATE_MAXIMIZED : STATE_NORMAL;
        activate = 1;
        break;
    case 5: case 8: case 10:                    /* SW_SHOW, SW_SHOWNA, SW_SHOWDEFAULT */
        if (state.show == STATE_HIDDEN) state.show = STATE_NORMAL;
        activate = cmd != 8 && state.show != STATE_MINIMIZED;
        break;
    default:                                    /* SW_SHOWNORMAL, SW_SHOWNOACTIVATE */
        state.show = STATE_NORMAL;
        activate = cmd != 4;
        break;
    }
    apply_state(w, &state, activate);
    return was_visible;
}

API BOOL GetWindowPlacement(HWND hwnd, WINDOWPLACEMENT *placement)
{
    win_state state;
    if (!x_get_state(WIN(hwnd), &state)) return window_error();
    placement->length = sizeof *placement;
    placement->flags = state.show == STATE_MINIMIZED && state.restore_max ? WPF_RESTORETOMAXIMIZED : 0;
    placement->showCmd = state.show == STATE_MINIMIZED ? 2 : state.show == STATE_MAXIMIZED ? 3 : 1;
    placement->ptMinPosition = placement->ptMaxPosition = (POINT){ -1, -1 };
    placement->rcNormalPosition = state.normal;
    return TRUE;
}

API BOOL SetWindowPlacement(HWND hwnd, const WINDOWPLACEMENT *placement)
{
    xcb_window_t w = WIN(hwnd);
    win_state state;
    int activate = 0;
    if (!x_get_state(w, &state)) return window_error();
    int was_minimized = state.show == STATE_MINIMIZED;
    state.normal = placement->rcNormalPosition;
    state.restore_max = (placement->flags & WPF_RESTORETOMAXIMIZED) != 0;
    switch (placement->showCmd) {
    case 0: state.show = STATE_HIDDEN; break;
    case 2: case 6: case 7: case 11: state.show = STATE_MINIMIZED; break;
    case 3: state.show = STATE_MAXIMIZED; activate = 1; break;
    case 9: state.show = was_minimized && state.restore_max ? STATE_MAXIMIZED : STATE_NORMAL; activate = 1; break;
    case 5: case 8:
        if (state.show == STATE_HIDDEN) state.show = STATE_NORMAL;
        activate = placement->showCmd == 5 && state.show != STATE_MINIMIZED;
        break;
    default: state.show = STATE_NORMAL; activate = placement->showCmd != 4; break;
    }
    apply_state(w, &state, activate);
    set_error(0);
    return TRUE;
}

/* ---- monitors ---- */

API HMONITOR MonitorFromRect(const RECT *rect, DWORD flags)
{
    int head = x_head_for_rect(rect, flags);
    return head < 0 ? NULL : HMONITOR_OF(head);
}

API HMONITOR MonitorFromWindow(HWND hwnd, DWORD flags)
{
    win_state state;
    RECT rect = { 0, 0, 0, 0 };
    if (x_get_state(WIN(hwnd), &state))
        rect = state.show == STATE_MINIMIZED ? state.normal : (x_window_rect(WIN(hwnd), &rect), rect);
    return MonitorFromRect(&rect, flags);
}

API BOOL EnumDisplayMonitors(void *hdc, const RECT *clip, MONITORENUMPROC proc, intptr_t data)
{
    RECT heads[16];
    int count = x_heads(heads, 16);
    for (int i = 0; i < count; i++) {
        /* Room after the RECT: the library declares the callback's rect as System.Windows.Rect. */
        struct { RECT rect; char room[16]; } area = { heads[i], { 0 } };
        if (!proc(HMONITOR_OF(i), hdc, &area.rect, data)) return FALSE;
    }
    return TRUE;
}

API BOOL GetMonitorInfoW(HMONITOR monitor, MONITORINFOEXW *info)
{
    RECT heads[16];
    char device[32];
    int count = x_heads(heads, 16), head = (int)(intptr_t)monitor - 1;
    if (head < 0 || head >= count || info->cbSize < offsetof(MONITORINFOEXW, szDevice)) { set_error(ERROR_INVALID_PARAMETER); return FALSE; }
    info->rcMonitor = info->rcWork = heads[head];
    info->dwFlags = head == 0 ? 1 : 0;          /* MONITORINFOF_PRIMARY */
    snprintf(device, sizeof device, "\\\\.\\DISPLAY%d", head + 1);
    if (info->cbSize >= sizeof *info) ascii_to_wide(device, info->szDevice, 32);
    return TRUE;
}

/* The monitor of the display named \\.\DISPLAY<n>. */
API BOOL EnumDisplayDevicesW(const WCHAR *device, DWORD index, DISPLAY_DEVICEW *info, DWORD flags)
{
    RECT heads[16];
    char name[128], expected[32];
    int count = x_heads(heads, 16), head = -1;
    for (int i = 0; device && i < count; i++) {
        WCHAR wide[32];
        snprintf(expected, sizeof expected, "\\\\.\\DISPLAY%d", i + 1);
        ascii_to_wide(expected, wide, 32);
        int j = 0;
        while (wide[j] && device[j] == wide[j]) j++;
        if (!wide[j] && !device[j]) head = i;
    }
    if (head < 0 || index != 0 || info->cb < sizeof *info) { set_error(ERROR_INVALID_PARAMETER); return FALSE; }
    snprintf(name, sizeof name, "\\\\.\\DISPLAY%d\\Monitor0", head + 1);
    ascii_to_wide(name, info->DeviceName, 32);
    ascii_to_wide("Generic PnP Monitor", info->DeviceString, 128);
    info->StateFlags = 3;                       /* DISPLAY_DEVICE_ACTIVE | DISPLAY_DEVICE_ATTACHED */
    if (flags & 1)                              /* EDD_GET_DEVICE_INTERFACE_NAME */
        snprintf(name, sizeof name, "\\\\?\\DISPLAY#STANDIN%d#%dx%d#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}",
                 head + 1, (int)(heads[head].right - heads[head].left), (int)(heads[head].bottom - heads[head].top));
    else
        snprintf(name, sizeof name, "MONITOR\\STANDIN%d", head + 1);
    ascii_to_wide(name, info->DeviceID, 128);
    ascii_to_wide("", info->DeviceKey, 128);
    return TRUE;
}

API int GetSystemMetrics(int index)
{
    RECT heads[16], box;
    int count = x_heads(heads, 16);
    box = heads[0];
    for (int i = 1; i < count; i++) {
        if (heads[i].left < box.left) box.left = heads[i].left;
        if (heads[i].top < box.top) box.top = heads[i].top;
        if (heads[i].right > box.right) box.right = heads[i].right;
        if (heads[i].bottom > box.bottom) box.bottom = heads[i].bottom;
    }
    switch (index) {
    case 0: return heads[0].right - heads[0].left;     /* SM_CXSCREEN */
    case 1: return heads[0].bottom - heads[0].top;     /* SM_CYSCREEN */
    case 76: return box.left;                          /* SM_XVIRTUALSCREEN */
    case 77: return box.top;                           /* SM_YVIRTUALSCREEN */
    case 78: return box.right - box.left;              /* SM_CXVIRTUALSCREEN */
    case 79: return box.bottom - box.top;              /* SM_CYVIRTUALSCREEN */
    case 80: return count;                             /* SM_CMONITORS */
    default: return 0;
    }
}

/* ---- keyboard: the shell's Win+M ---- */

static int windows_key_down;

API void keybd_event(uint8_t key, uint8_t scan, DWORD flags, uintptr_t extra)
{
    int up = (flags & 2) != 0;                  /* KEYEVENTF_KEYUP */
    if (key == 0x5B || key == 0x5C) { windows_key_down = !up; return; }
    if (key != 'M' || up || !windows_key_down) return;
    xcb_window_t *children;
    int count = x_children(x_root(), &children);
    for (int i = 0; i < count; i++) {
        win_state state;
        if (x_get_state(children[i], &state) && (state.show == STATE_NORMAL || state.show == STATE_MAXIMIZED)
            && ((uint32_t)GetWindowLongW(HWND_OF(children[i]), GWL_STYLE) & WS_MINIMIZEBOX))
            ShowWindow(HWND_OF(children[i]), 6);
    }
    free(children);
}

/* ---- WinEvent hooks, called from a watcher thread on its own X connection ---- */

typedef struct hook { DWORD min, max; WINEVENTPROC proc; struct hook *next; } hook;
static hook *hooks;
static pthread_mutex_t hooks_lock = PTHREAD_MUTEX_INITIALIZER;
static xcb_connection_t *watch_connection;

typedef struct { DWORD event; xcb_window_t window; } win_event;

static void *call_hooks(void *argument)
{
    win_event *e = argument;
    hook *calls[64];
    int count = 0;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    pthread_mutex_lock(&hooks_lock);
    for (hook *h = hooks; h && count < 64; h = h->next)
        if (h->min <= e->event && e->event <= h->max) calls[count++] = h;
    pthread_mutex_unlock(&hooks_lock);
    for (int i = 0; i < count; i++)
        calls[i]->proc(calls[i], e->event, HWND_OF(e->window), 0, 0, 0, (DWORD)(now.tv_sec * 1000 + now.tv_nsec / 1000000));
    return NULL;
}

/* The hooks are called on a thread that ends with the event, so that no thread the runtime took
   over from native code lingers in it. */
static void raise_event(DWORD event, xcb_window_t w)
{
    win_event e = { event, w };
    pthread_t caller;
    if (pthread_create(&caller, NULL, call_hooks, &e) == 0) pthread_join(caller, NULL);
}

static void *watch(void *unused)
{
    xcb_connection_t *c = watch_connection;
    xcb_window_t root = x_root(), foreground = foreground_window(), minimized[256];
    xcb_atom_t state_atom = x_atom("_WIN32_STANDIN_STATE");
    int minimized_count = 0;
    struct pollfd fd = { xcb_get_file_descriptor(c), POLLIN, 0 };
    while (!xcb_connection_has_error(c)) {
        xcb_generic_event_t *event;
        while ((event = xcb_poll_for_event(c))) {
            uint32_t stored;
            win_state state;
            switch (event->response_type & 0x7F) {
            case XCB_MAP_NOTIFY: {
                xcb_map_notify_event_t *map = (xcb_map_notify_event_t *)event;
                if (map->event != root) break;
                /* As a shell does, a top-level its program maps gets the focus. */
                if (!map->override_redirect && !x_cardinal(map->window, state_atom, XCB_ATOM_CARDINAL, &stored))
                    x_check(xcb_set_input_focus_checked(x_conn(), XCB_INPUT_FOCUS_POINTER_ROOT, map->window, XCB_CURRENT_TIME));
                for (int i = 0; i < minimized_count; i++)
                    if (minimized[i] == map->window) {
                        minimized[i] = minimized[--minimized_count];
                        raise_event(EVENT_SYSTEM_MINIMIZEEND, map->window);
                        break;
                    }
                break;
            }
            case XCB_UNMAP_NOTIFY: {
                xcb_unmap_notify_event_t *unmap = (xcb_unmap_notify_event_t *)event;
                if (unmap->event == root && x_get_state(unmap->window, &state) && state.show == STATE_MINIMIZED && minimized_count < 256) {
                    minimized[minimized_count++] = unmap->window;
                    raise_event(EVENT_SYSTEM_MINIMIZESTART, unmap->window);
                }
                break;
            }
            case XCB_DESTROY_NOTIFY: {
                xcb_destroy_notify_event_t *destroy = (xcb_destroy_notify_event_t *)event;
                if (destroy->event != root) break;
                for (int i = 0; i < minimized_count; i++)
                    if (minimized[i] == destroy->window) { minimized[i] = minimized[--minimized_count]; break; }
                raise_event(EVENT_OBJECT_DESTROY, destroy->window);
                break;
            }
            }
            free(event);
        }
        xcb_window_t now = foreground_window();
        if (now != foreground) {
            foreground = now;
            raise_event(EVENT_SYSTEM_FOREGROUND, now);
        }
        poll(&fd, 1, 100);
    }
    return NULL;
}

API HANDLE SetWinEventHook(DWORD min, DWORD max, void *module, WINEVENTPROC proc, DWORD pid, DWORD thread, DWORD flags)
{
    hook *h = calloc(1, sizeof *h);
    h->min = min;
    h->max = max;
    h->proc = proc;
    pthread_mutex_lock(&hooks_lock);
    if (!watch_connection) {
        watch_connection = xcb_connect(NULL, NULL);
        uint32_t mask = XCB_EVENT_MASK_SUBSTRUCTURE_NOTIFY;
        free(xcb_request_check(watch_connection, xcb_change_window_attributes_checked(watch_connection, x_root(), XCB_CW_EVENT_MASK, &mask)));
        pthread_t watcher;
        pthread_create(&watcher, NULL, watch, NULL);
        pthread_detach(watcher);
    }
    h->next = hooks;
    hooks = h;
    pthread_mutex_unlock(&hooks_lock);
    return h;
}

/* A removed hook is not freed: the watcher may be calling it right now. */
API BOOL UnhookWinEvent(HANDLE handle)
{
    BOOL found = FALSE;
    pthread_mutex_lock(&hooks_lock);
    for (hook **h = &hooks; *h; h = &(*h)->next)
        if (*h == handle) { *h = (*h)->next; found = TRUE; break; }
    pthread_mutex_unlock(&hooks_lock);
    return found;
}
