/* Stand-in for Windows' kernel32.dll used for tests on Linux: only the thread's last
   error, shared with the setupapi stand-in (libsetupapi.so links to this library). It is
   kept in errno too, where Mono saves it for a DllImport with SetLastError. */

#include <errno.h>

static __thread int last_error;

int GetLastError(void)
{
    return last_error;
}

void SetLastError(int error)
{
    last_error = error;
    errno = error;
}
