/*
 * Stand-in for the one Windows kernel32.dll function that this library calls, IsWow64Process,
 * for running under Mono on Linux, where there is no kernel32.dll. Build it as a shared library
 * and preload it into Mono (LD_PRELOAD=/abs/path/libkernel32.so), see README.md.
 *
 * It answers for the calling process, whatever handle is given: the process runs under WOW64
 * when it is a 32-bit process on a 64-bit kernel, as uname's machine and the pointer size tell.
 */
#include <string.h>
#include <sys/utsname.h>

int IsWow64Process(void *process, int *wow64Process)
{
    struct utsname name;

    (void)process;
    if (uname(&name) != 0)
        return 0;

    *wow64Process = sizeof(void *) == 4 && strstr(name.machine, "64") != NULL;
    return 1;
}
