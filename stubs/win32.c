/* Stand-in for the two Windows API calls of the launcher (kernel32 GetConsoleWindow, user32
   ShowWindow), built as libkernel32.dll.so and libuser32.dll.so so that DllImport finds them on
   Linux. It is not Windows: no window can be hidden here, it only lets the launcher run its path. */
#include <stdint.h>
#include <unistd.h>

/* Like Windows, 0 when the process has no console (no terminal attached), else a handle. */
intptr_t GetConsoleWindow(void)
{
    return isatty(0) || isatty(1) || isatty(2) ? 1 : 0;
}

/* Nonzero when the window was visible before the call; hiding is not possible here. */
int ShowWindow(intptr_t hWnd, int nCmdShow)
{
    (void)nCmdShow;
    return hWnd != 0;
}
