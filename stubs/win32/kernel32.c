/* Stand-in for kernel32.dll off Windows: the calls SynoRel makes (SysInfo, GpuMem, GameForm),
   answered over Linux. Built beside SynoRel.exe as libkernel32.so, where Mono looks for
   "kernel32.dll". */
#include <stdint.h>
#include <sys/sysinfo.h>
#include <time.h>

/* Milliseconds since boot, time asleep included. */
uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000u + (uint64_t)t.tv_nsec / 1000000u;
}

/* 100 ns units since boot, time asleep left out. */
int QueryUnbiasedInterruptTime(uint64_t *unbiasedTime)
{
    struct timespec t;
    if (unbiasedTime == 0 || clock_gettime(CLOCK_MONOTONIC, &t) != 0) return 0;
    *unbiasedTime = (uint64_t)t.tv_sec * 10000000u + (uint64_t)t.tv_nsec / 100u;
    return 1;
}

#define ES_CONTINUOUS 0x80000000u

/* Each thread keeps its state; a call without ES_CONTINUOUS is a one-off that leaves it as it was.
   The previous state is returned. */
static __thread uint32_t state = ES_CONTINUOUS;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = state;
    if (flags & ES_CONTINUOUS) state = flags;
    return previous;
}

typedef struct
{
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint64_t ullTotalPhys;
    uint64_t ullAvailPhys;
    uint64_t ullTotalPageFile;
    uint64_t ullAvailPageFile;
    uint64_t ullTotalVirtual;
    uint64_t ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo s;
    if (m == 0 || sysinfo(&s) != 0) return 0;
    uint64_t unit = s.mem_unit ? s.mem_unit : 1;
    m->ullTotalPhys = (uint64_t)s.totalram * unit;
    m->ullAvailPhys = ((uint64_t)s.freeram + s.bufferram) * unit;
    /* The page file and virtual figures are not read by SynoRel. */
    m->ullTotalPageFile = m->ullAvailPageFile = m->ullTotalVirtual = m->ullAvailVirtual = m->ullAvailExtendedVirtual = 0;
    m->dwMemoryLoad = m->ullTotalPhys ? (uint32_t)(100 - m->ullAvailPhys * 100 / m->ullTotalPhys) : 0;
    return 1;
}
