/*
 * Stand-in for the parts of Windows' kernel32.dll that DriverBox calls, so that the memory test
 * and the GPU worker's job object run under Mono on Linux. DriverBox.exe.config maps kernel32.dll
 * here with a Mono <dllmap> that Windows ignores; the project file builds it with gcc.
 *
 * GlobalMemoryStatusEx reports Linux's own figures (/proc/meminfo, the address-space limit),
 * VirtualAlloc and VirtualFree reserve, commit, decommit and release memory with mmap, mprotect
 * and munmap. Failures set errno to the Windows error code, which Mono hands to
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
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint64_t DWORDLONG;

#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_ADDRESS 487
#define MEM_COMMIT 0x1000
#define MEM_RESERVE 0x2000
#define MEM_DECOMMIT 0x4000
#define MEM_RELEASE 0x8000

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

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    struct rlimit limit;
    DWORDLONG total, available, commit_limit, committed, address_space, used;
    if (!status || status->dwLength != sizeof(MEMORYSTATUSEX)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    total = proc_kb("/proc/meminfo", "MemTotal");
    available = proc_kb("/proc/meminfo", "MemAvailable");
    commit_limit = proc_kb("/proc/meminfo", "CommitLimit");
    committed = proc_kb("/proc/meminfo", "Committed_AS");
    /* A 64-bit process's user address space: 128 TiB, unless a limit is set. */
    address_space = (DWORDLONG)1 << 47;
    if (getrlimit(RLIMIT_AS, &limit) == 0 && limit.rlim_cur != RLIM_INFINITY && limit.rlim_cur < address_space) address_space = limit.rlim_cur;
    used = proc_kb("/proc/self/status", "VmSize");
    if (total == 0) { errno = ERROR_NOT_ENOUGH_MEMORY; return 0; }
    status->dwMemoryLoad = (DWORD)((total - (available < total ? available : total)) * 100 / total);
    status->ullTotalPhys = total;
    status->ullAvailPhys = available;
    status->ullTotalPageFile = commit_limit;
    status->ullAvailPageFile = commit_limit > committed ? commit_limit - committed : 0;
    status->ullTotalVirtual = address_space;
    status->ullAvailVirtual = address_space > used ? address_space - used : 0;
    status->ullAvailExtendedVirtual = 0;
    return 1;
}

/* Reserved blocks by base address, so that MEM_RELEASE with size 0 frees the whole block. */
static struct block { char *base; size_t size; } *blocks;
static size_t block_count, block_capacity;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int find_block(const char *base)
{
    size_t i;
    for (i = 0; i < block_count; i++) if (blocks[i].base == base) return (int)i;
    return -1;
}

static int protection(DWORD protect)
{
    switch (protect & 0xFF) {
    case 0x01: return PROT_NONE;              /* PAGE_NOACCESS */
    case 0x02: return PROT_READ;              /* PAGE_READONLY */
    case 0x04: return PROT_READ | PROT_WRITE; /* PAGE_READWRITE */
    case 0x10: return PROT_EXEC;              /* PAGE_EXECUTE */
    case 0x20: return PROT_READ | PROT_EXEC;  /* PAGE_EXECUTE_READ */
    case 0x40: return PROT_READ | PROT_WRITE | PROT_EXEC;
    default: return -1;
    }
}

void *VirtualAlloc(void *address, size_t size, DWORD type, DWORD protect)
{
    size_t page = (size_t)sysconf(_SC_PAGESIZE);
    int prot = protection(protect);
    char *base;
    if (size == 0 || prot < 0 || !(type & (MEM_COMMIT | MEM_RESERVE))) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    if (type & MEM_RESERVE) {
        struct block *grown;
        size = (size + page - 1) / page * page;
        base = mmap(address, size, (type & MEM_COMMIT) ? prot : PROT_NONE, MAP_PRIVATE | MAP_ANONYMOUS | ((type & MEM_COMMIT) ? 0 : MAP_NORESERVE), -1, 0);
        if (base == MAP_FAILED) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
        if (address && base != (char *)address) { munmap(base, size); errno = ERROR_INVALID_ADDRESS; return NULL; }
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
    /* MEM_COMMIT alone: pages of an already reserved block become usable. */
    if (!address) { errno = ERROR_INVALID_ADDRESS; return NULL; }
    base = (char *)((uintptr_t)address / page * page);
    size = ((uintptr_t)address + size - (uintptr_t)base + page - 1) / page * page;
    if (mprotect(base, size, prot) != 0) { errno = errno == ENOMEM ? ERROR_INVALID_ADDRESS : ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    return base;
}

BOOL VirtualFree(void *address, size_t size, DWORD type)
{
    size_t page = (size_t)sysconf(_SC_PAGESIZE);
    if (type == MEM_RELEASE) {
        int index;
        if (size != 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
        pthread_mutex_lock(&lock);
        index = find_block(address);
        if (index < 0) { pthread_mutex_unlock(&lock); errno = ERROR_INVALID_ADDRESS; return 0; }
        munmap(blocks[index].base, blocks[index].size);
        blocks[index] = blocks[--block_count];
        pthread_mutex_unlock(&lock);
        return 1;
    }
    if (type == MEM_DECOMMIT && address) {
        char *base = (char *)((uintptr_t)address / page * page);
        if (size == 0) {
            int index;
            pthread_mutex_lock(&lock);
            index = find_block(base);
            size = index < 0 ? 0 : blocks[index].size;
            pthread_mutex_unlock(&lock);
            if (index < 0) { errno = ERROR_INVALID_ADDRESS; return 0; }
        }
        size = ((uintptr_t)address + size - (uintptr_t)base + page - 1) / page * page;
        if (madvise(base, size, MADV_DONTNEED) != 0 || mprotect(base, size, PROT_NONE) != 0) { errno = ERROR_INVALID_ADDRESS; return 0; }
        return 1;
    }
    errno = ERROR_INVALID_PARAMETER;
    return 0;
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
