/* Stand-in for Windows' kernel32.dll, for the tests on Linux: only the two calls the add-on's
   database reader makes, GetCurrentProcess and ReadProcessMemory, reading this process's own
   memory through process_vm_readv. Built with gcc as an ELF file named kernel32.dll, so that
   [DllImport("kernel32.dll")] finds it next to the assemblies. */
#define _GNU_SOURCE
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <sys/types.h>
#include <sys/uio.h>
#include <unistd.h>

/* Win32 BOOL is a 4-byte int: what the default marshalling of a C# bool return expects. */
typedef int BOOL;

/* The pseudo handle Windows returns for the current process: (HANDLE)-1. */
#define CURRENT_PROCESS ((void *)(intptr_t)-1)

void *GetCurrentProcess(void)
{
    return CURRENT_PROCESS;
}

/* C#: static extern bool ReadProcessMemory(nint process, nint address, byte[] buffer,
   int size, out nint read), SetLastError = true (on Linux .NET saves errno as the last error).
   Returns TRUE only when all size bytes were copied; FALSE for memory that cannot be read in
   full (errno EFAULT, as Windows' ERROR_PARTIAL_COPY / ERROR_NOACCESS), with *read the bytes
   that were copied. Only the current process (its pseudo handle) can be read. */
BOOL ReadProcessMemory(void *process, const void *address, void *buffer, int size, size_t *read)
{
    if (read != NULL) *read = 0;
    if (process != CURRENT_PROCESS) { errno = EBADF; return 0; }
    if (size < 0 || (size > 0 && buffer == NULL)) { errno = EINVAL; return 0; }
    if (size == 0) return 1;

    struct iovec local = { buffer, (size_t)size };
    struct iovec remote = { (void *)address, (size_t)size };
    ssize_t copied = process_vm_readv(getpid(), &local, 1, &remote, 1, 0);
    if (copied < 0) return 0; /* errno from the call: EFAULT for unmapped memory */
    if (read != NULL) *read = (size_t)copied;
    if (copied != size) { errno = EFAULT; return 0; } /* a partial copy */
    return 1;
}
