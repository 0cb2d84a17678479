/*
 * Stand-in for Windows' user32.dll, built as libuser32.so beside DraneLia.exe so that Mono's
 * DllImport("user32.dll") finds it on Linux. There is no Windows window manager here: every
 * function the code imports exists and answers as a system without that feature would.
 * Mono's own WinForms moves, captures and draws the windows.
 */
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

/* No global hotkeys: registration fails, so WM_HOTKEY never arrives. */
int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 0; }
int UnregisterHotKey(void *window, int id) { return 0; }

/* No compositor that can leave a window out of screen capture. */
int SetWindowDisplayAffinity(void *window, unsigned affinity) { return 0; }

/* The window's rectangle is not known here: the call fails and reports a rectangle so large
   that no point counts as near its border, so hit-testing leaves every point to WinForms. */
int GetWindowRect(void *window, RECT *rect)
{
    rect->left = rect->top = -(1 << 30);
    rect->right = rect->bottom = 1 << 30;
    return 0;
}

/* Cursors and mouse capture are Mono's own; these change nothing. */
void *LoadCursor(void *instance, intptr_t name) { return 0; }
void *SetCursor(void *cursor) { return 0; }
void *SetCapture(void *window) { return 0; }
int ReleaseCapture(void) { return 1; }

/* No system move loop to hand a caption drag to. */
intptr_t SendMessage(void *window, unsigned message, intptr_t wparam, intptr_t lparam) { return 0; }
