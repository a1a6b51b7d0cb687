/* X helpers shared by the stand-in Win32 libraries (see win32.h). Every library holds its own
   XCB connection, so that no X error handler of the process is ever involved. */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <xcb/xinerama.h>
#include "win32.h"

static xcb_connection_t *connection;
static xcb_window_t root;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static void x_open(void)
{
    int screen_number = 0;
    connection = xcb_connect(NULL, &screen_number);
    if (xcb_connection_has_error(connection)) return;
    xcb_screen_iterator_t it = xcb_setup_roots_iterator(xcb_get_setup(connection));
    for (int i = 0; i < screen_number; i++) xcb_screen_next(&it);
    root = it.data->root;
}

xcb_connection_t *x_conn(void)
{
    pthread_once(&once, x_open);
    return connection;
}

xcb_window_t x_root(void)
{
    x_conn();
    return root;
}

xcb_atom_t x_atom(const char *name)
{
    xcb_intern_atom_reply_t *reply = xcb_intern_atom_reply(x_conn(), xcb_intern_atom(x_conn(), 0, strlen(name), name), NULL);
    xcb_atom_t atom = reply ? reply->atom : XCB_ATOM_NONE;
    free(reply);
    return atom;
}

int x_check(xcb_void_cookie_t cookie)
{
    xcb_generic_error_t *error = xcb_request_check(x_conn(), cookie);
    free(error);
    return error == NULL;
}

int x_window_rect(xcb_window_t w, RECT *rect)
{
    xcb_connection_t *c = x_conn();
    xcb_get_geometry_reply_t *geometry = xcb_get_geometry_reply(c, xcb_get_geometry(c, w), NULL);
    if (!geometry) return 0;
    xcb_translate_coordinates_reply_t *origin = xcb_translate_coordinates_reply(c, xcb_translate_coordinates(c, w, root, 0, 0), NULL);
    if (!origin) { free(geometry); return 0; }
    int border = geometry->border_width;
    rect->left = origin->dst_x - border;
    rect->top = origin->dst_y - border;
    rect->right = rect->left + geometry->width + 2 * border;
    rect->bottom = rect->top + geometry->height + 2 * border;
    free(geometry);
    free(origin);
    return 1;
}

static xcb_get_window_attributes_reply_t *x_attributes(xcb_window_t w)
{
    return xcb_get_window_attributes_reply(x_conn(), xcb_get_window_attributes(x_conn(), w), NULL);
}

int x_is_mapped(xcb_window_t w)
{
    xcb_get_window_attributes_reply_t *attributes = x_attributes(w);
    int mapped = attributes && attributes->map_state != XCB_MAP_STATE_UNMAPPED;
    free(attributes);
    return mapped;
}

int x_is_override_redirect(xcb_window_t w)
{
    xcb_get_window_attributes_reply_t *attributes = x_attributes(w);
    int override = attributes && attributes->override_redirect;
    free(attributes);
    return override;
}

int x_parent(xcb_window_t w, xcb_window_t *parent)
{
    xcb_query_tree_reply_t *tree = xcb_query_tree_reply(x_conn(), xcb_query_tree(x_conn(), w), NULL);
    if (!tree) return 0;
    *parent = tree->parent;
    free(tree);
    return 1;
}

int x_children(xcb_window_t w, xcb_window_t **children)
{
    xcb_query_tree_reply_t *tree = xcb_query_tree_reply(x_conn(), xcb_query_tree(x_conn(), w), NULL);
    if (!tree) { *children = NULL; return 0; }
    int count = xcb_query_tree_children_length(tree);
    *children = malloc(sizeof(xcb_window_t) * (count + 1));
    memcpy(*children, xcb_query_tree_children(tree), sizeof(xcb_window_t) * count);
    free(tree);
    return count;
}

int x_cardinal(xcb_window_t w, xcb_atom_t property, xcb_atom_t type, uint32_t *value)
{
    xcb_get_property_reply_t *reply = xcb_get_property_reply(x_conn(), xcb_get_property(x_conn(), 0, w, property, type, 0, 1), NULL);
    int found = reply && reply->format == 32 && xcb_get_property_value_length(reply) >= 4;
    if (found) *value = *(uint32_t *)xcb_get_property_value(reply);
    free(reply);
    return found;
}

int x_get_state(xcb_window_t w, win_state *state)
{
    RECT rect;
    if (!x_window_rect(w, &rect)) return 0;
    xcb_get_property_reply_t *reply = xcb_get_property_reply(x_conn(),
        xcb_get_property(x_conn(), 0, w, x_atom("_WIN32_STANDIN_STATE"), XCB_ATOM_CARDINAL, 0, 6), NULL);
    int stored = reply && reply->format == 32 && xcb_get_property_value_length(reply) == 24;
    if (stored) memcpy(state, xcb_get_property_value(reply), sizeof(win_state));
    free(reply);
    if (!stored) { state->show = STATE_NORMAL; state->restore_max = 0; }
    /* A window its program unmapped is hidden; a normal one is where it stands now. */
    if (state->show != STATE_MINIMIZED && !x_is_mapped(w)) state->show = STATE_HIDDEN;
    if (state->show == STATE_NORMAL || !stored) state->normal = rect;
    return 1;
}

void x_set_state(xcb_window_t w, const win_state *state)
{
    x_check(xcb_change_property_checked(x_conn(), XCB_PROP_MODE_REPLACE, w, x_atom("_WIN32_STANDIN_STATE"),
        XCB_ATOM_CARDINAL, 32, 6, state));
}

int x_heads(RECT *heads, int max)
{
    xcb_connection_t *c = x_conn();
    xcb_xinerama_query_screens_reply_t *reply = xcb_xinerama_query_screens_reply(c, xcb_xinerama_query_screens(c), NULL);
    int count = 0;
    if (reply) {
        xcb_xinerama_screen_info_t *info = xcb_xinerama_query_screens_screen_info(reply);
        int length = xcb_xinerama_query_screens_screen_info_length(reply);
        for (; count < length && count < max; count++) {
            heads[count].left = info[count].x_org;
            heads[count].top = info[count].y_org;
            heads[count].right = info[count].x_org + info[count].width;
            heads[count].bottom = info[count].y_org + info[count].height;
        }
        free(reply);
    }
    if (count == 0) {
        xcb_get_geometry_reply_t *geometry = xcb_get_geometry_reply(c, xcb_get_geometry(c, x_root()), NULL);
        heads[0] = (RECT){ 0, 0, geometry ? geometry->width : 0, geometry ? geometry->height : 0 };
        free(geometry);
        count = 1;
    }
    return count;
}

static long span(long low1, long high1, long low2, long high2)
{
    long low = low1 > low2 ? low1 : low2, high = high1 < high2 ? high1 : high2;
    return high > low ? high - low : 0;
}

static long gap(long low1, long high1, long low2, long high2)
{
    return low2 > high1 ? low2 - high1 : (low1 > high2 ? low1 - high2 : 0);
}

int x_head_for_rect(const RECT *rect, DWORD flags)
{
    RECT heads[16];
    int count = x_heads(heads, 16), best = -1, nearest = 0;
    long best_area = 0, nearest_distance = -1;
    for (int i = 0; i < count; i++) {
        long area = span(rect->left, rect->right, heads[i].left, heads[i].right)
                  * span(rect->top, rect->bottom, heads[i].top, heads[i].bottom);
        if (area > best_area) { best_area = area; best = i; }
        long dx = gap(rect->left, rect->right, heads[i].left, heads[i].right);
        long dy = gap(rect->top, rect->bottom, heads[i].top, heads[i].bottom);
        if (nearest_distance < 0 || dx * dx + dy * dy < nearest_distance) { nearest_distance = dx * dx + dy * dy; nearest = i; }
    }
    if (best >= 0) return best;
    switch (flags) {
    case 1: return 0;           /* MONITOR_DEFAULTTOPRIMARY */
    case 2: return nearest;     /* MONITOR_DEFAULTTONEAREST */
    default: return -1;         /* MONITOR_DEFAULTTONULL */
    }
}
