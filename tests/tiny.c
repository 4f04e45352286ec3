/* A tiny shared object for the NativeTools tests: the build puts it at x64/tiny.dll beside the tests. */
int tiny_twice(int x) { return 2 * x; }
