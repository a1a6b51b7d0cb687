/* Stand-in for advapi32.dll: a process token and its elevation. A process is elevated when it runs
   as root and the caller does not, as an elevated window is one of a more privileged process. */
#include <errno.h>
#include <stdio.h>
#include <sys/stat.h>
#include <unistd.h>
#include "win32.h"

#define TokenElevation 20

API BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token)
{
    *token = process;
    return process != NULL;
}

API BOOL GetTokenInformation(HANDLE token, int information_class, void *information, DWORD length, DWORD *return_length)
{
    char path[32];
    struct stat status;
    *return_length = sizeof(DWORD);
    if (information_class != TokenElevation || length < sizeof(DWORD)) { errno = ERROR_INVALID_PARAMETER; return FALSE; }
    snprintf(path, sizeof path, "/proc/%u", (unsigned)(uintptr_t)token);
    if (stat(path, &status) != 0) { errno = ERROR_INVALID_PARAMETER; return FALSE; }
    *(DWORD *)information = status.st_uid == 0 && getuid() != 0;
    return TRUE;
}
