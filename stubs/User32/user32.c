/* Stand-in of user32's GetForegroundWindow and GetWindowThreadProcessId on Linux: the "window" is the
   controlling terminal, and the foreground one is that of the terminal's foreground process group. */
#include <fcntl.h>
#include <stdint.h>
#include <unistd.h>

void *GetForegroundWindow(void)
{
    int tty = open("/dev/tty", O_RDONLY | O_NOCTTY);
    if (tty < 0) return 0;
    pid_t group = tcgetpgrp(tty);
    close(tty);
    return group > 0 ? (void *)(intptr_t)group : 0;
}

/* The window's owner is the group's leader, whose process id is the group id; its main thread has the same id. */
uint32_t GetWindowThreadProcessId(void *window, uint32_t *processId)
{
    intptr_t group = (intptr_t)window;
    if (processId) *processId = group > 0 ? (uint32_t)group : 0;
    return group > 0 ? (uint32_t)group : 0;
}
