/* A stand-in for kernel32.dll's OutputDebugString, which only Windows has: it writes the string to
   standard error, where a debugger's output would show it. Built into kernel32.dll.so by the library's build. */
#include <stdio.h>

void OutputDebugString(const char *lpOutputString)
{
	fputs(lpOutputString, stderr);
	fflush(stderr);
}
