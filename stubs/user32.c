/* Stand-in for Windows' user32.dll: only which window is in front. Nothing set means 0, the
   main window handle that Mono reports for the game's own process, so the game is in front. */
#include <stdint.h>

static intptr_t foreground;

intptr_t GetForegroundWindow(void)
{
    return foreground;
}

int SetForegroundWindow(intptr_t window)
{
    foreground = window;
    return 1;
}
