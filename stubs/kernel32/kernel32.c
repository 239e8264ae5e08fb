/*
 * Stand-in for the parts of Windows' kernel32.dll that DriverBox calls, so that the memory test
 * and the GPU worker's job object run under Mono on Linux. A Mono <dllmap> in App.Mono.config, the
 * config of builds off Windows, maps kernel32.dll here; the project file builds it with gcc.
 *
 * GlobalMemoryStatusEx reports Linux's own figures (/proc/meminfo, the address-space limit), with
 * the commit figures in Windows' sense. VirtualAlloc and VirtualFree commit and release read-write
 * blocks with mmap and munmap, as MemoryTest asks; other requests are refused with
 * ERROR_INVALID_PARAMETER. Failures set errno to the Windows error code, which Mono hands to
 * Marshal.GetLastWin32Error. The job-object calls only accept what they are given: Mono's process
 * handle does not name a Linux process, and GpuWorker kills its child itself.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/resource.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint64_t DWORDLONG;

#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define MEM_COMMIT 0x1000
#define MEM_RESERVE 0x2000
#define MEM_RELEASE 0x8000
#define PAGE_READWRITE 0x04

typedef struct {
    DWORD dwLength;
    DWORD dwMemoryLoad;
    DWORDLONG ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* One line of a /proc file in kB, as bytes; 0 when it is missing. */
static DWORDLONG proc_kb(const char *file, const char *key)
{
    char line[256];
    unsigned long long value = 0;
    size_t length = strlen(key);
    FILE *f = fopen(file, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, length) == 0 && line[length] == ':') { sscanf(line + length + 1, "%llu", &value); break; }
    fclose(f);
    return (DWORDLONG)value * 1024;
}

/* /proc/sys/vm/overcommit_memory: 2 when Linux enforces its CommitLimit. */
static int overcommit_mode(void)
{
    int mode = 0;
    FILE *f = fopen("/proc/sys/vm/overcommit_memory", "r");
    if (f) { if (fscanf(f, "%d", &mode) != 1) mode = 0; fclose(f); }
    return mode;
}

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    struct rlimit limit;
    DWORDLONG total, available, commit_limit, committed, commit_available, address_space, used;
    if (!status || status->dwLength != sizeof(MEMORYSTATUSEX)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    total = proc_kb("/proc/meminfo", "MemTotal");
    available = proc_kb("/proc/meminfo", "MemAvailable");
    if (total == 0) { errno = ERROR_NOT_ENOUGH_MEMORY; return 0; }
    /* Windows' commit limit is RAM plus page files. Linux enforces its CommitLimit only in
     * overcommit mode 2; otherwise RAM plus swap is what the test can fill. */
    if (overcommit_mode() == 2) {
        commit_limit = proc_kb("/proc/meminfo", "CommitLimit");
        committed = proc_kb("/proc/meminfo", "Committed_AS");
        commit_available = commit_limit > committed ? commit_limit - committed : 0;
    } else {
        commit_limit = total + proc_kb("/proc/meminfo", "SwapTotal");
        commit_available = available + proc_kb("/proc/meminfo", "SwapFree");
    }
    /* A 64-bit process's user address space: 128 TiB, unless a limit is set. */
    address_space = (DWORDLONG)1 << 47;
    if (getrlimit(RLIMIT_AS, &limit) == 0 && limit.rlim_cur != RLIM_INFINITY && limit.rlim_cur < address_space) address_space = limit.rlim_cur;
    used = proc_kb("/proc/self/status", "VmSize");
    status->dwMemoryLoad = (DWORD)((total - (available < total ? available : total)) * 100 / total);
    status->ullTotalPhys = total;
    status->ullAvailPhys = available;
    status->ullTotalPageFile = commit_limit;
    status->ullAvailPageFile = commit_available;
    status->ullTotalVirtual = address_space;
    status->ullAvailVirtual = address_space > used ? address_space - used : 0;
    status->ullAvailExtendedVirtual = 0;
    return 1;
}

/* Committed blocks by base address, so that MEM_RELEASE with size 0 frees the whole block. */
static struct block { char *base; size_t size; } *blocks;
static size_t block_count, block_capacity;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int find_block(const char *base)
{
    size_t i;
    for (i = 0; i < block_count; i++) if (blocks[i].base == base) return (int)i;
    return -1;
}

void *VirtualAlloc(void *address, size_t size, DWORD type, DWORD protect)
{
    struct block *grown;
    char *base;
    if (address || type != (MEM_COMMIT | MEM_RESERVE) || protect != PAGE_READWRITE) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    base = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (base == MAP_FAILED) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    pthread_mutex_lock(&lock);
    if (block_count == block_capacity) {
        size_t capacity = block_capacity ? block_capacity * 2 : 64;
        grown = realloc(blocks, capacity * sizeof *blocks);
        if (!grown) { pthread_mutex_unlock(&lock); munmap(base, size); errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
        blocks = grown; block_capacity = capacity;
    }
    blocks[block_count].base = base; blocks[block_count].size = size; block_count++;
    pthread_mutex_unlock(&lock);
    return base;
}

BOOL VirtualFree(void *address, size_t size, DWORD type)
{
    int index;
    pthread_mutex_lock(&lock);
    index = find_block(address);
    if (type != MEM_RELEASE || size != 0 || index < 0) { pthread_mutex_unlock(&lock); errno = ERROR_INVALID_PARAMETER; return 0; }
    munmap(blocks[index].base, blocks[index].size);
    blocks[index] = blocks[--block_count];
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Job objects: a distinct non-zero handle for each job, and success for every call. */
void *CreateJobObjectW(void *attributes, const void *name)
{
    static uintptr_t next = 0x4000;
    (void)attributes; (void)name;
    return (void *)__sync_add_and_fetch(&next, 4);
}

BOOL SetInformationJobObject(void *job, int kind, void *information, DWORD length)
{
    (void)kind; (void)information; (void)length;
    if (!job) { errno = ERROR_INVALID_PARAMETER; return 0; }
    return 1;
}

BOOL AssignProcessToJobObject(void *job, void *process)
{
    (void)process;
    if (!job) { errno = ERROR_INVALID_PARAMETER; return 0; }
    return 1;
}

BOOL CloseHandle(void *handle)
{
    if (!handle) { errno = ERROR_INVALID_PARAMETER; return 0; }
    return 1;
}
