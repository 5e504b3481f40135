/*
 * Stand-in for the two kernel32.dll functions that LibMigr calls through DllImport
 * (RootDirectory and ModuleEntity, on every save), for Linux, where there is no kernel32.
 * Built as kernel32.dll.so, the name the .NET loader tries for "kernel32.dll".
 * A handle here is the file descriptor that SafeFileHandle holds.
 */
#include <stdint.h>
#include <unistd.h>

int FlushFileBuffers(intptr_t handle)
{
	return fsync((int)handle) == 0;
}

int CloseHandle(intptr_t handle)
{
	return close((int)handle) == 0;
}
