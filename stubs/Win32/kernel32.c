/* Stand-in for the two kernel32.dll calls MileLia makes (LoadLibrary, GetProcAddress), over the
 * platform's dlopen/dlsym. A library "X.dll" is also looked for as "libX.so" beside this file,
 * where the other stand-ins lie. Mapped in by MileLia.dll.config. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
	void *handle = name != NULL ? dlopen(name, RTLD_NOW) : NULL;
	Dl_info self;
	size_t n = name != NULL ? strlen(name) : 0;
	if (handle == NULL && n > 4 && strcmp(name + n - 4, ".dll") == 0 && dladdr((void *)LoadLibrary, &self) && self.dli_fname != NULL) {
		char path[4096];
		const char *slash = strrchr(self.dli_fname, '/');
		int dir = slash != NULL ? (int)(slash - self.dli_fname) : 1;
		snprintf(path, sizeof path, "%.*s/lib%.*s.so", dir, slash != NULL ? self.dli_fname : ".", (int)(n - 4), name);
		handle = dlopen(path, RTLD_NOW);
	}
	return handle;
}

void *GetProcAddress(void *module, const char *name)
{
	return module != NULL && name != NULL ? dlsym(module, name) : NULL;
}
