/* Stand-in for the Windows kernel32.dll on Linux: Mono loads it as libkernel32.so for
 * DllImport("kernel32.dll"). Only GetLogicalProcessorInformationEx for RelationProcessorCore, one
 * record per physical core, read from cpuN/topology/thread_siblings_list under
 * /sys/devices/system/cpu, or under the folder that KERNEL32_STUB_CPU_DIR names (a made-up
 * topology to try on a machine without SMT). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define RELATION_PROCESSOR_CORE 0
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_SUPPORTED 50
#define MAX_CPUS 1024
/* SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX for a core with one GROUP_AFFINITY entry. */
#define CORE_RECORD_SIZE 48

/* Parses a CPU list such as "0-3,8" into one flag per CPU; returns the lowest CPU or -1. */
static int parse_cpu_list(const char *s, unsigned char *cpus) {
    int lowest = -1;
    while (*s) {
        char *end;
        long a = strtol(s, &end, 10), b = a;
        if (end == s) break;
        if (*end == '-') b = strtol(end + 1, &end, 10);
        for (long c = a; c <= b && c < MAX_CPUS; c++) {
            if (c >= 0) cpus[c] = 1;
            if (c >= 0 && (lowest < 0 || c < lowest)) lowest = (int)c;
        }
        s = *end == ',' ? end + 1 : end;
        if (*s == '\n') break;
    }
    return lowest;
}

int GetLogicalProcessorInformationEx(int relationship, void *buffer, uint32_t *length) {
    if (relationship != RELATION_PROCESSOR_CORE || !length) {
        errno = ERROR_NOT_SUPPORTED;
        return 0;
    }
    const char *root = getenv("KERNEL32_STUB_CPU_DIR");
    if (!root || !*root) root = "/sys/devices/system/cpu";
    uint8_t *records = NULL;
    uint32_t needed = 0;
    for (int cpu = 0; cpu < MAX_CPUS; cpu++) {
        char path[512], line[4096];
        snprintf(path, sizeof path, "%s/cpu%d/topology/thread_siblings_list", root, cpu);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        int ok = fgets(line, sizeof line, f) != NULL;
        fclose(f);
        unsigned char siblings[MAX_CPUS] = {0};
        /* A core is written once, for the lowest CPU of its sibling list. */
        if (!ok || parse_cpu_list(line, siblings) != cpu) continue;
        int logical = 0;
        uint64_t mask = 0;
        for (int c = 0; c < MAX_CPUS; c++) {
            if (!siblings[c]) continue;
            logical++;
            if (c / 64 == cpu / 64) mask |= 1ULL << (c % 64);
        }
        records = realloc(records, needed + CORE_RECORD_SIZE);
        uint8_t *r = records + needed;
        int32_t rel = RELATION_PROCESSOR_CORE, size = CORE_RECORD_SIZE;
        uint16_t group_count = 1, group = (uint16_t)(cpu / 64);
        memset(r, 0, CORE_RECORD_SIZE);
        memcpy(r + 0, &rel, 4);
        memcpy(r + 4, &size, 4);
        r[8] = logical > 1 ? 1 : 0; /* LTP_PC_SMT */
        memcpy(r + 30, &group_count, 2);
        memcpy(r + 32, &mask, 8);
        memcpy(r + 40, &group, 2);
        needed += CORE_RECORD_SIZE;
    }
    if (!buffer || *length < needed) {
        *length = needed;
        free(records);
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    if (needed > 0) memcpy(buffer, records, needed);
    *length = needed;
    free(records);
    return 1;
}
