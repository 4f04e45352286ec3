/* Stands in for Windows' user32.dll: window classes (RegisterClassW) and windows (CreateWindowExW,
   DestroyWindow), kept in real tables. Built into libuser32.so, where Mono's DllImport("user32.dll")
   finds it. Strings are UTF-16; Mono takes the last error from errno, so errno carries it. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct {
	uint32_t style; void *lpfnWndProc; int32_t cbClsExtra, cbWndExtra;
	void *hInstance, *hIcon, *hCursor, *hbrBackground;
	const uint16_t *lpszMenuName, *lpszClassName;
} WNDCLASSW;

typedef struct { uint16_t *name; void *hInstance; } Class;
typedef struct { uintptr_t handle; int cls; } Window;

static Class *classes; static int nclasses;
static Window *windows; static int nwindows;
static uintptr_t nextHandle = 0x10010;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Class names compare without regard to (ASCII) case, as on Windows. */
static int sameName(const uint16_t *a, const uint16_t *b) {
	for (;; a++, b++) {
		uint16_t x = *a >= 'a' && *a <= 'z' ? *a - 32 : *a, y = *b >= 'a' && *b <= 'z' ? *b - 32 : *b;
		if (x != y) return 0;
		if (!x) return 1;
	}
}

static int findClass(const uint16_t *name, void *hInstance) {
	for (int i = 0; i < nclasses; i++)
		if (classes[i].hInstance == hInstance && sameName(classes[i].name, name)) return i;
	return -1;
}

uint16_t RegisterClassW(const WNDCLASSW *wc) {
	int error = 0, atom = 0;
	pthread_mutex_lock(&lock);
	if (!wc || !wc->lpszClassName) error = 87; /* ERROR_INVALID_PARAMETER */
	else if (findClass(wc->lpszClassName, wc->hInstance) >= 0) error = 1410; /* ERROR_CLASS_ALREADY_EXISTS */
	else {
		int n = 0;
		while (wc->lpszClassName[n]) n++;
		uint16_t *name = malloc((n + 1) * sizeof *name);
		for (int i = 0; i <= n; i++) name[i] = wc->lpszClassName[i];
		classes = realloc(classes, (nclasses + 1) * sizeof *classes);
		classes[nclasses] = (Class){ name, wc->hInstance };
		atom = 0xC000 + nclasses++;
	}
	pthread_mutex_unlock(&lock);
	errno = error;
	return (uint16_t)atom;
}

void *CreateWindowExW(uint32_t exStyle, const uint16_t *className, const uint16_t *windowName, uint32_t style,
		int x, int y, int width, int height, void *parent, void *menu, void *hInstance, void *param) {
	uintptr_t handle = 0;
	pthread_mutex_lock(&lock);
	int cls = className ? findClass(className, hInstance) : -1;
	if (cls >= 0) {
		windows = realloc(windows, (nwindows + 1) * sizeof *windows);
		windows[nwindows++] = (Window){ handle = nextHandle, cls };
		nextHandle += 2;
	}
	pthread_mutex_unlock(&lock);
	errno = handle ? 0 : 1407; /* ERROR_CANNOT_FIND_WND_CLASS */
	return (void *)handle;
}

int DestroyWindow(void *hWnd) {
	int found = 0;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < nwindows; i++)
		if (windows[i].handle == (uintptr_t)hWnd) { windows[i] = windows[--nwindows]; found = 1; break; }
	pthread_mutex_unlock(&lock);
	errno = found ? 0 : 1400; /* ERROR_INVALID_WINDOW_HANDLE */
	return found;
}
