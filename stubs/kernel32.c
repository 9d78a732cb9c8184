/*
 * Stand-in for Windows' kernel32.dll, which Mono on Linux lacks: only the LoadLibrary that HelperMethods
 * calls to load BXSDK.dll. RenneMex.dll.config maps kernel32.dll to this library.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

/* Loads the named library with dlopen; a Windows name such as BXSDK.dll is also tried as libBXSDK.so beside this library. */
void *LoadLibrary(const char *dllToLoad)
{
    void *library = dlopen(dllToLoad, RTLD_NOW);
    size_t length = strlen(dllToLoad);
    Dl_info self;
    char path[4096];
    if (!library && dladdr((void *)LoadLibrary, &self) && self.dli_fname) {
        const char *folderEnd = strrchr(self.dli_fname, '/');
        if (length > 4 && strcasecmp(dllToLoad + length - 4, ".dll") == 0)
            length -= 4;
        snprintf(path, sizeof path, "%.*slib%.*s.so", folderEnd ? (int)(folderEnd - self.dli_fname + 1) : 0,
                 self.dli_fname, (int)length, dllToLoad);
        library = dlopen(path, RTLD_NOW);
    }
    return library;
}
