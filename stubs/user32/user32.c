/*
 * Stand-in for the desktop's user32.dll, with the three functions CustomActions declares.
 * Built by gcc as a shared library named user32.dll beside ManagedCustomActions.dll.
 * Each running process counts as one top-level window whose handle is its pid.
 */
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>

typedef int (*EnumProc)(intptr_t hWnd, int lParam);

/* Walks /proc and stops when the callback returns false. */
int EnumWindows(EnumProc lpEnumFunc, int lParam)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    if (proc == NULL)
        return 0;
    while ((entry = readdir(proc)) != NULL)
    {
        char *end;
        long pid = strtol(entry->d_name, &end, 10);
        if (*end != '\0' || pid <= 0)
            continue;
        if (!lpEnumFunc((intptr_t)pid, lParam))
            break;
    }
    closedir(proc);
    return 1;
}

int GetWindowThreadProcessId(intptr_t hWnd, int *pid)
{
    *pid = (int)hWnd;
    return (int)hWnd;
}

/* Answers whether the window's process still runs. */
int SetForegroundWindow(intptr_t hWnd)
{
    return kill((pid_t)hWnd, 0) == 0;
}
