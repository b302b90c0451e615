/*
 * Stand-in for the two Windows console-window calls that Program.HideConsole/ShowConsole
 * P/Invoke: kernel32 GetConsoleWindow and user32 ShowWindow. Off Windows there is no console
 * window to hide or show, so GetConsoleWindow reports none (a zero handle) and ShowWindow
 * reports that the window was not visible before (FALSE). Built by src/ZenvoZa.csproj with cc
 * into libconsolewin.so beside ZenvoZa.exe; ZenvoZa.exe.config maps the two entries here.
 */
#include <stdint.h>

void *GetConsoleWindow(void)
{
    return (void *)0;
}

int32_t ShowWindow(void *hWnd, int32_t nCmdShow)
{
    (void)hWnd;
    (void)nCmdShow;
    return 0;
}
