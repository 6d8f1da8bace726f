/* Stand-in for the two calls ValviVia makes into Windows' user32, which does not exist here.
   Built by gcc as part of ValviVia's build; ValviVia's app config maps user32.dll to it.
   GetWindowThreadProcessId answers the session id, the same for every process of this
   desktop session, as the desktop window's thread's process is on Windows. */
#include <unistd.h>

int GetDesktopWindow(void)
{
    return 1;
}

unsigned int GetWindowThreadProcessId(int hWnd, unsigned int lpProcessID)
{
    (void)hWnd;
    (void)lpProcessID;
    return (unsigned int)getsid(0);
}
