/* Stand-in for kernel32.dll: the process queries the library makes. A process handle names the
   pid; the last error is the errno the last stand-in call left. */
#include <errno.h>
#include <stdio.h>
#include <unistd.h>
#include "win32.h"

#define APPMODEL_ERROR_NO_APPLICATION 15703

API HANDLE OpenProcess(DWORD desired_access, BOOL inherit, DWORD pid)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", pid);
    if (pid == 0 || access(path, F_OK) != 0) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    return (HANDLE)(uintptr_t)pid;
}

API BOOL CloseHandle(HANDLE handle) { return handle != NULL; }

/* The image path of the process: /proc/<pid>/exe. */
API BOOL QueryFullProcessImageNameW(HANDLE process, DWORD flags, WCHAR *name, DWORD *size)
{
    char link[32], target[4096];
    snprintf(link, sizeof link, "/proc/%u/exe", (unsigned)(uintptr_t)process);
    ssize_t length = readlink(link, target, sizeof target - 1);
    if (length < 0) { errno = ERROR_INVALID_PARAMETER; return FALSE; }
    if ((DWORD)length >= *size) { errno = ERROR_INSUFFICIENT_BUFFER; return FALSE; }
    for (ssize_t i = 0; i < length; i++) name[i] = (unsigned char)target[i];
    name[length] = 0;
    *size = (DWORD)length;
    return TRUE;
}

/* Nothing is packaged here. */
API LONG GetApplicationUserModelId(HANDLE process, UINT *length, WCHAR *id)
{
    return APPMODEL_ERROR_NO_APPLICATION;
}

API DWORD GetLastError(void) { return (DWORD)errno; }
