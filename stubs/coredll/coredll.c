/*
 * Stand-in for coredll.dll, the Windows CE kernel library, for the four calls that
 * Common/src/Utils.cs makes through P/Invoke: GlobalMemoryStatus, SetSystemPowerState,
 * SetSystemTime and SetTimeZoneInformation.
 *
 * It never changes this machine's clock or time zone and never restarts or suspends it: each
 * request is recorded as one line appended to "coredll.log" in the working directory, and
 * success is returned. GlobalMemoryStatus fills its structure from /proc/meminfo.
 *
 * Built into libcoredll.so beside the program (see coredll.targets).
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

typedef struct {
    uint32_t dwLength, dwMemoryLoad, dwTotalPhys, dwAvailPhys,
             dwTotalPageFile, dwAvailPageFile, dwTotalVirtual, dwAvailVirtual;
} MEMORYSTATUS;

typedef struct {
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct {
    int32_t Bias;
    uint16_t StandardName[32];
    SYSTEMTIME StandardDate;
    int32_t StandardBias;
    uint16_t DaylightName[32];
    SYSTEMTIME DaylightDate;
    int32_t DaylightBias;
} TIME_ZONE_INFORMATION;

static void record(const char *format, ...)
{
    FILE *f = fopen("coredll.log", "a");
    if (!f)
        return;
    time_t now = time(NULL);
    char stamp[32];
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(f, "%s ", stamp);
    va_list args;
    va_start(args, format);
    vfprintf(f, format, args);
    va_end(args);
    fputc('\n', f);
    fclose(f);
}

/* UTF-16 name of at most 32 characters to ASCII (others become '?'). */
static void name_to_ascii(const uint16_t *name, char *out)
{
    int i;
    for (i = 0; i < 32 && name[i]; i++)
        out[i] = name[i] < 128 ? (char)name[i] : '?';
    out[i] = 0;
}

/* Bytes for a /proc/meminfo field given in kB, clipped to 32 bits as in the CE structure. */
static uint32_t clip(unsigned long long kb)
{
    unsigned long long bytes = kb * 1024ULL;
    return bytes > 0xFFFFFFFFULL ? 0xFFFFFFFFU : (uint32_t)bytes;
}

void GlobalMemoryStatus(MEMORYSTATUS *ms)
{
    unsigned long long total = 0, available = 0, swapTotal = 0, swapFree = 0, value;
    char key[64];
    FILE *f = fopen("/proc/meminfo", "r");
    if (f) {
        while (fscanf(f, "%63s %llu kB", key, &value) == 2) {
            if (!strcmp(key, "MemTotal:")) total = value;
            else if (!strcmp(key, "MemAvailable:")) available = value;
            else if (!strcmp(key, "SwapTotal:")) swapTotal = value;
            else if (!strcmp(key, "SwapFree:")) swapFree = value;
        }
        fclose(f);
    }
    ms->dwMemoryLoad = total ? (uint32_t)(100 - available * 100 / total) : 0;
    ms->dwTotalPhys = clip(total);
    ms->dwAvailPhys = clip(available);
    ms->dwTotalPageFile = clip(total + swapTotal);
    ms->dwAvailPageFile = clip(available + swapFree);
    ms->dwTotalVirtual = clip(total + swapTotal);
    ms->dwAvailVirtual = clip(available + swapFree);
}

int SetSystemPowerState(const char *psState, int stateFlags, int options)
{
    record("SetSystemPowerState state=%s flags=0x%x options=0x%x (not carried out)",
           psState ? psState : "(null)", stateFlags, options);
    return 0; /* ERROR_SUCCESS */
}

uint32_t SetSystemTime(const SYSTEMTIME *t)
{
    record("SetSystemTime %04u-%02u-%02u %02u:%02u:%02u.%03u UTC (clock not changed)",
           t->wYear, t->wMonth, t->wDay, t->wHour, t->wMinute, t->wSecond, t->wMilliseconds);
    return 1;
}

int SetTimeZoneInformation(const TIME_ZONE_INFORMATION *tzi)
{
    char standard[33], daylight[33];
    name_to_ascii(tzi->StandardName, standard);
    name_to_ascii(tzi->DaylightName, daylight);
    record("SetTimeZoneInformation bias=%d standard=\"%s\" (%d) daylight=\"%s\" (%d) (time zone not changed)",
           tzi->Bias, standard, tzi->StandardBias, daylight, tzi->DaylightBias);
    return 1;
}
