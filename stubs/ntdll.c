/* Stand-in for the Windows ntdll.dll on Linux: Mono loads it as libntdll.so for DllImport("ntdll.dll").
 * Only NtQuerySystemInformation, for the two classes the program asks for, with answers computed
 * from /proc: class 8 (per-CPU times, CpuSampler) and class 5 (processes, ProcessCpuTracker). */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define STATUS_SUCCESS 0
#define STATUS_INVALID_INFO_CLASS 0xC0000003
#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004

/* SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION, 48 bytes. */
typedef struct {
    int64_t idle_time, kernel_time, user_time, dpc_time, interrupt_time;
    uint32_t interrupt_count;
} processor_times;

/* SYSTEM_PROCESS_INFORMATION is 256 bytes on 64-bit Windows; the name text follows each record. */
#define PROCESS_RECORD_SIZE 256

typedef struct {
    long pid;
    int64_t user_time, kernel_time;
    uint16_t name[64];
    int name_chars;
} process_entry;

static int64_t ticks_to_100ns(unsigned long long ticks) {
    return (int64_t)(ticks * 10000000ULL / (unsigned long long)sysconf(_SC_CLK_TCK));
}

/* Reads the cpu lines of /proc/stat: the machine total when cpu < 0, else the line "cpuN" in
 * order. Windows counts idle time inside kernel time, so idle and iowait are added to both. */
static int read_cpu_line(FILE *f, processor_times *out, int *is_total) {
    char line[512];
    unsigned long long user = 0, nice = 0, system = 0, idle = 0, iowait = 0, irq = 0, softirq = 0;
    if (!fgets(line, sizeof line, f) || strncmp(line, "cpu", 3) != 0) return 0;
    *is_total = line[3] == ' ';
    char *p = line + 3;
    while (*p && !isspace((unsigned char)*p)) p++;
    sscanf(p, "%llu %llu %llu %llu %llu %llu %llu", &user, &nice, &system, &idle, &iowait, &irq, &softirq);
    memset(out, 0, sizeof *out);
    out->idle_time = ticks_to_100ns(idle + iowait);
    out->kernel_time = ticks_to_100ns(system + irq + softirq + idle + iowait);
    out->user_time = ticks_to_100ns(user + nice);
    out->dpc_time = ticks_to_100ns(softirq);
    out->interrupt_time = ticks_to_100ns(irq);
    return 1;
}

static int query_processor_times(uint8_t *buffer, int length, int *return_length) {
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return (int)STATUS_INVALID_INFO_CLASS;
    int fit = length / (int)sizeof(processor_times), written = 0, total;
    processor_times times;
    while (written < fit && read_cpu_line(f, &times, &total)) {
        if (total) continue;
        memcpy(buffer + written * sizeof times, &times, sizeof times);
        written++;
    }
    fclose(f);
    *return_length = written * (int)sizeof(processor_times);
    return written > 0 ? STATUS_SUCCESS : (int)STATUS_INFO_LENGTH_MISMATCH;
}

/* The name is UTF-8 in comm and UTF-16 in the record; characters outside the BMP become '?'. */
static int utf8_to_utf16(const char *s, uint16_t *out, int max) {
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n < max) {
        unsigned c = *p++;
        if (c >= 0xE0 && c < 0xF0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && c < 0xE0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p++; }
        else if (c >= 0x80) { c = '?'; while ((*p & 0xC0) == 0x80) p++; }
        out[n++] = (uint16_t)c;
    }
    return n;
}

static int read_process(long pid, process_entry *e) {
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%ld/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    /* Fields after the ")" that closes comm start at field 3; utime and stime are fields 14, 15. */
    char *p = strrchr(buf, ')');
    unsigned long long utime = 0, stime = 0;
    if (!p || sscanf(p + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu", &utime, &stime) != 2) return 0;
    e->pid = pid;
    e->user_time = ticks_to_100ns(utime);
    e->kernel_time = ticks_to_100ns(stime);
    snprintf(path, sizeof path, "/proc/%ld/comm", pid);
    f = fopen(path, "r");
    if (!f) return 0;
    if (!fgets(buf, sizeof buf, f)) buf[0] = 0;
    fclose(f);
    buf[strcspn(buf, "\n")] = 0;
    e->name_chars = utf8_to_utf16(buf, e->name, 64);
    return 1;
}

static size_t record_size(const process_entry *e) {
    return PROCESS_RECORD_SIZE + (((size_t)e->name_chars * 2 + 2 + 7) & ~(size_t)7);
}

/* Pid 0 comes first with the machine's idle time, as Windows lists its idle process, then one
 * record per process folder of /proc. */
static int query_processes(uint8_t *buffer, int length, int *return_length) {
    size_t count = 0, capacity = 256, needed = 0;
    process_entry *list = calloc(capacity, sizeof *list);
    FILE *f = fopen("/proc/stat", "r");
    processor_times idle;
    int total = 0;
    if (f && read_cpu_line(f, &idle, &total) && total) list[0].kernel_time = idle.idle_time;
    if (f) fclose(f);
    count = 1;
    DIR *dir = opendir("/proc");
    struct dirent *d;
    while (dir && (d = readdir(dir))) {
        if (!isdigit((unsigned char)d->d_name[0])) continue;
        if (count == capacity) list = realloc(list, (capacity *= 2) * sizeof *list);
        if (read_process(atol(d->d_name), &list[count])) count++;
    }
    if (dir) closedir(dir);
    for (size_t i = 0; i < count; i++) needed += record_size(&list[i]);
    *return_length = (int)needed;
    if (buffer == NULL || needed > (size_t)length) {
        free(list);
        return (int)STATUS_INFO_LENGTH_MISMATCH;
    }
    memset(buffer, 0, needed);
    size_t offset = 0;
    for (size_t i = 0; i < count; i++) {
        uint8_t *r = buffer + offset;
        size_t size = record_size(&list[i]);
        uint32_t next = i + 1 < count ? (uint32_t)size : 0;
        uint16_t name_bytes = (uint16_t)(list[i].name_chars * 2), name_max = (uint16_t)(name_bytes + 2);
        uint16_t *text = (uint16_t *)(r + PROCESS_RECORD_SIZE);
        intptr_t pid = list[i].pid;
        memcpy(r + 0, &next, 4);
        memcpy(r + 40, &list[i].user_time, 8);
        memcpy(r + 48, &list[i].kernel_time, 8);
        memcpy(text, list[i].name, name_bytes);
        memcpy(r + 56, &name_bytes, 2);
        memcpy(r + 58, &name_max, 2);
        if (name_bytes > 0) memcpy(r + 64, &text, sizeof text);
        memcpy(r + 80, &pid, sizeof pid);
        offset += size;
    }
    free(list);
    return STATUS_SUCCESS;
}

int NtQuerySystemInformation(int info_class, void *buffer, int length, int *return_length) {
    int ignored;
    if (!return_length) return_length = &ignored;
    *return_length = 0;
    if (info_class == 8) return query_processor_times(buffer, length, return_length);
    if (info_class == 5) return query_processes(buffer, length, return_length);
    return (int)STATUS_INVALID_INFO_CLASS;
}
