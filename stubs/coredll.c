/* Stand-in for the Windows Mobile device's coredll.dll, built by the build into
   libcoredll.so: the calls Mobile Task Manager makes. Memory figures come from
   sysinfo(2), held at 0xFFFFFFFF where the 32-bit fields can't hold more. No
   other program's windows are reachable here, so the window calls are plain. */
#include <stdint.h>
#include <stdio.h>
#include <sys/resource.h>
#include <sys/sysinfo.h>
#include <unistd.h>

typedef struct {
	uint32_t dwLength, dwMemoryLoad, dwTotalPhys, dwAvailPhys;
	uint32_t dwTotalPageFile, dwAvailPageFile, dwTotalVirtual, dwAvailVirtual;
} MEMORYSTATUS;

static uint32_t Clamp(unsigned long long value)
{
	return value > 0xFFFFFFFFull ? 0xFFFFFFFFu : (uint32_t)value;
}

void GlobalMemoryStatus(MEMORYSTATUS *lpBuffer)
{
	struct sysinfo si;
	struct rlimit rl;
	unsigned long long unit, pages = 0;
	FILE *f;

	sysinfo(&si);
	getrlimit(RLIMIT_AS, &rl);
	if ((f = fopen("/proc/self/statm", "r")))
	{
		if (fscanf(f, "%llu", &pages) != 1)
			pages = 0;
		fclose(f);
	}
	pages *= (unsigned long long)sysconf(_SC_PAGESIZE);
	unit = si.mem_unit;
	lpBuffer->dwLength = sizeof *lpBuffer;
	lpBuffer->dwMemoryLoad = (uint32_t)(100 - (unsigned long long)si.freeram * 100 / si.totalram);
	lpBuffer->dwTotalPhys = Clamp(si.totalram * unit);
	lpBuffer->dwAvailPhys = Clamp(si.freeram * unit);
	lpBuffer->dwTotalPageFile = Clamp(si.totalswap * unit);
	lpBuffer->dwAvailPageFile = Clamp(si.freeswap * unit);
	lpBuffer->dwTotalVirtual = Clamp(rl.rlim_cur);
	lpBuffer->dwAvailVirtual = Clamp(rl.rlim_cur > pages ? rl.rlim_cur - pages : 0);
}

int GetSystemMemoryDivision(uint32_t *lpdwStorePages, uint32_t *lpdwRamPages, uint32_t *lpdwPageSize)
{
	struct sysinfo si;

	sysinfo(&si);
	*lpdwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
	*lpdwStorePages = 0;
	*lpdwRamPages = Clamp((unsigned long long)si.totalram * si.mem_unit / *lpdwPageSize);
	return 1;
}

int GetSystemMetrics(int nIndex)
{
	return nIndex == 2 ? 16 : 0; /* SM_CXVSCROLL: a scroll bar's width */
}

void *SendMessage(void *hWnd, uint32_t Msg, void *wParam, void *lParam)
{
	return 0;
}

int GetWindowText(void *hWnd, char *lpString, int nMaxCount)
{
	if (nMaxCount > 0)
		lpString[0] = lpString[1] = 0;
	return 0;
}

int SetForegroundWindow(void *hWnd)
{
	return 0;
}
