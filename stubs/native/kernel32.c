/* Stand-in for kernel32.dll's LoadLibrary, GetProcAddress and FreeLibrary, which exist only on
 * Windows; built into libkernel32stub.so with the other kernel32*.c files here. They map to
 * dlopen, dlsym and dlclose. As Windows looks first in the program's folder, a bare name is
 * looked for beside this library (which the build puts beside the program), as given and as
 * lib<name>.so for a name.dll; then dlopen's own search follows. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

void *LoadLibrary(const char *name)
{
    Dl_info self;
    char path[4096];
    void *h;
    size_t len;

    if (name == NULL)
        return NULL;
    if (strchr(name, '/') == NULL && dladdr((void *)LoadLibrary, &self) && self.dli_fname != NULL) {
        const char *slash = strrchr(self.dli_fname, '/');
        int dirlen = slash ? (int)(slash - self.dli_fname) : 1;
        const char *dir = slash ? self.dli_fname : ".";

        snprintf(path, sizeof path, "%.*s/%s", dirlen, dir, name);
        if ((h = dlopen(path, RTLD_NOW)) != NULL)
            return h;
        len = strlen(name);
        if (len > 4 && strcasecmp(name + len - 4, ".dll") == 0) {
            snprintf(path, sizeof path, "%.*s/lib%.*s.so", dirlen, dir, (int)(len - 4), name);
            if ((h = dlopen(path, RTLD_NOW)) != NULL)
                return h;
        }
    }
    return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return module ? dlsym(module, name) : NULL;
}

void *FreeLibrary(void *module)
{
    return (void *)(long)(module != NULL && dlclose(module) == 0);
}
