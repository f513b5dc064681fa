/* Stand-in for the Windows Mobile device's toolhelp.dll (Windows CE tlhelp32.h),
   built by the build into libtoolhelp.so. The heap walk over Linux's /proc: a
   process has one heap list, whose entries are its writable anonymous mappings
   as /proc/<pid>/maps lists them. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { uint32_t dwSize, th32ProcessID, th32HeapID, dwFlags; } HEAPLIST32;
typedef struct {
	uint32_t dwSize; void *hHandle;
	uint32_t dwAddress, dwBlockSize, dwFlags, dwLockCount, dwResvd, th32ProcessID, th32HeapID;
} HEAPENTRY32;

typedef struct { uint32_t pid; size_t count, next; unsigned long long start[4096], size[4096]; } Snapshot;

void *CreateToolhelp32Snapshot(uint32_t dwFlags, uint32_t th32ProcessID)
{
	char path[32], perms[8], line[512];
	unsigned long long start, end, inode;
	int name;
	Snapshot *s;
	FILE *f;

	sprintf(path, "/proc/%u/maps", th32ProcessID);
	if (!(f = fopen(path, "r")) || !(s = calloc(1, sizeof *s)))
		return (void *)-1;
	s->pid = th32ProcessID;
	while (fgets(line, sizeof line, f) && s->count < 4096)
	{
		name = 0;
		if (sscanf(line, "%llx-%llx %7s %*x %*s %llu %n", &start, &end, perms, &inode, &name) < 4)
			continue;
		/* anonymous: no file behind it ([heap], [stack] or no name at all) */
		if (perms[1] == 'w' && inode == 0 && (line[name] == '[' || line[name] == '\n' || line[name] == '\0'))
		{
			s->start[s->count] = start;
			s->size[s->count++] = end - start;
		}
	}
	fclose(f);
	return s;
}

int CloseToolhelp32Snapshot(void *hSnapshot)
{
	free(hSnapshot);
	return 1;
}

int Heap32ListFirst(void *hSnapshot, HEAPLIST32 *lphl)
{
	lphl->th32ProcessID = ((Snapshot *)hSnapshot)->pid;
	lphl->th32HeapID = 1;
	lphl->dwFlags = 1; /* HF32_DEFAULT */
	return 1;
}

int Heap32ListNext(void *hSnapshot, HEAPLIST32 *lphl)
{
	return 0;
}

int Heap32Next(void *hSnapshot, HEAPENTRY32 *lphe)
{
	Snapshot *s = hSnapshot;
	unsigned long long size;

	if (s->next >= s->count)
		return 0;
	size = s->size[s->next];
	lphe->hHandle = (void *)(uintptr_t)s->start[s->next];
	lphe->dwAddress = (uint32_t)s->start[s->next++];
	lphe->dwBlockSize = size > 0xFFFFFFFFull ? 0xFFFFFFFFu : (uint32_t)size;
	lphe->dwFlags = 1; /* LF32_FIXED */
	lphe->dwLockCount = lphe->dwResvd = 0;
	lphe->th32ProcessID = s->pid;
	lphe->th32HeapID = 1;
	return 1;
}

int Heap32First(void *hSnapshot, HEAPENTRY32 *lphe, uint32_t th32ProcessID, uint32_t th32HeapID)
{
	((Snapshot *)hSnapshot)->next = 0;
	return Heap32Next(hSnapshot, lphe);
}
