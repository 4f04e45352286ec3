/* Stands in for Windows' kernel32.dll: LoadLibrary and FreeLibrary, over dlopen and dlclose.
   Built into libkernel32.so, where Mono's DllImport("kernel32.dll") finds it (through the dllmap in
   Dorvara.Utilities.dll.config). For CharSet.Auto Mono marshals UTF-8 on Linux and looks for the
   name, then the name with "A", as Windows' ANSI entry point LoadLibraryA. Mono takes the last error
   from errno. */
#include <dlfcn.h>
#include <errno.h>

void *LoadLibraryA(const char *fileName) {
	void *handle = fileName ? dlopen(fileName, RTLD_NOW) : 0;
	errno = handle ? 0 : 126; /* ERROR_MOD_NOT_FOUND */
	return handle;
}

int FreeLibrary(void *handle) {
	int ok = handle && dlclose(handle) == 0;
	errno = ok ? 0 : 6; /* ERROR_INVALID_HANDLE */
	return ok;
}
