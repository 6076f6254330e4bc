/* Stand-in for kernel32.dll's GetShortPathName: no 8.3 names here, so the path comes back unchanged. Mono marshals
   CharSet.Auto / LPTStr strings as UTF-8 on Linux. As Windows: the length copied, or the buffer size it needs. */
#include <string.h>

int GetShortPathName(const char *path, char *shortPath, int length)
{
	int n = path ? (int)strlen(path) : 0;
	if (!path || n >= length)
		return path ? n + 1 : 0;
	memcpy(shortPath, path, n + 1);
	return n;
}
