/* Stand-in for Windows' user32.dll (the mouse and screen), which is not on this machine.
   Exports only what src/WinMouse.cs and src/WinMousePos.cs import: it keeps the cursor
   position in memory and prints one line for each move, wheel notch and button event.
   Build: gcc -shared -fPIC -o user32.dll.so user32.c */
#include <stdint.h>
#include <stdio.h>

typedef struct { int x, y; } POINT;

static POINT cursor;

int SetCursorPos(int x, int y)
{
    cursor.x = x;
    cursor.y = y;
    printf("user32 move %d %d\n", x, y);
    fflush(stdout);
    return 1;
}

int GetCursorPos(POINT *p)
{
    *p = cursor;
    return 1;
}

void mouse_event(unsigned flags, int dx, int dy, int data, uintptr_t extra)
{
    static const struct { unsigned flag; const char *text; } events[] = {
        { 0x0002, "left down" }, { 0x0004, "left up" },
        { 0x0008, "right down" }, { 0x0010, "right up" },
    };
    for (unsigned i = 0; i < sizeof events / sizeof events[0]; i++)
        if (flags & events[i].flag) printf("user32 %s\n", events[i].text);
    if (flags & 0x0800) printf("user32 wheel %d\n", data);
    fflush(stdout);
}
