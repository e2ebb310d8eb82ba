/* Stand-in for Windows' kernel32: LoadLibrary, GetProcAddress and FreeLibrary over dlopen, dlsym
 * and dlclose. A '\' in a path is a separator, as on Windows. Built as libkernel32.so and
 * kernel32.dll.so, the names .NET on Linux looks for with "kernel32" and "kernel32.dll". */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *fileName)
{
    char *path = strdup(fileName);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    void *handle = dlopen(path, RTLD_NOW);
    free(path);
    return handle;
}

void *GetProcAddress(void *handle, const char *procedureName)
{
    return dlsym(handle, procedureName);
}

int FreeLibrary(void *handle)
{
    return dlclose(handle) == 0;
}
