/* Stand-in for the five Windows calls that src/Provider.cs imports from user32.dll and
 * kernel32.dll, so that the certificate warning dialog can open under Mono.
 * There is no foreground window of another thread, so no input is ever attached. */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

unsigned int GetCurrentThreadId(void)
{
    return (unsigned int)syscall(SYS_gettid);
}

void *GetForegroundWindow(void)
{
    return 0;
}

/* Any foreground window belongs to the calling thread. */
unsigned int GetWindowThreadProcessId(void *hWnd, void *processId)
{
    return GetCurrentThreadId();
}

int AttachThreadInput(unsigned int idAttach, unsigned int idAttachTo, int attach)
{
    return 0;
}

void *SendMessageTimeout(void *hWnd, unsigned int msg, uintptr_t wParam, void *lParam,
                         unsigned int flags, unsigned int timeout, uintptr_t *result)
{
    *result = 0;
    return 0;
}
