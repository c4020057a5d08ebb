/* Stand-in for the OS cursor calls CursorFix makes (user32.dll): a cursor display counter, shown while it is >= 0. */
#include <stdint.h>

typedef struct { int32_t cbSize; int32_t flags; intptr_t hCursor; int32_t x; int32_t y; } CURSORINFO;

#define CURSOR_SHOWING 1

static int display_count = 0;

int ShowCursor(int show) { return show ? ++display_count : --display_count; }

int GetCursorInfo(CURSORINFO *info)
{
    if (!info || info->cbSize != (int32_t)sizeof(CURSORINFO)) return 0;
    info->flags = display_count >= 0 ? CURSOR_SHOWING : 0;
    info->hCursor = 0;
    info->x = 0;
    info->y = 0;
    return 1;
}
