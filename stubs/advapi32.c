/* Stand-in for the event-tracing part of the Windows advapi32.dll on Linux: Mono loads it as
 * libadvapi32.so for DllImport("advapi32.dll"). StartTraceW, ControlTraceW (stop), OpenTraceW,
 * ProcessTrace and CloseTrace for one real-time kernel session in this process, with the 64-bit
 * Windows layouts. ProcessTrace makes the kernel's thread events from /proc: thread start and
 * already-running events, and context switches that lay the run time each thread gained (schedstat)
 * end to end on the CPU it last ran on. Only root, Linux's Administrator, may start the session. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <time.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_WMI_INSTANCE_NOT_FOUND 4201
#define EVENT_TRACE_CONTROL_STOP 1
#define EVENT_TRACE_FLAG_THREAD 0x2
#define EVENT_TRACE_FLAG_CSWITCH 0x10
#define PROCESS_TRACE_MODE_EVENT_RECORD 0x10000000
#define SESSION_HANDLE 1
#define TRACE_HANDLE 2
#define MAX_CPUS 256
#define EVENT_RECORD_SIZE 112

typedef void (*event_record_callback)(void *record);

typedef struct {
    int pid, tid, cpu;
    unsigned long long run_ns, gained_ns;
    int seen;
} thread_state;

/* ThreadGuid 3d6fa8d1-fe05-11d0-9dda-00c04fd7ba7c as a GUID lies in memory. */
static const uint8_t thread_guid[16] = {0xd1, 0xa8, 0x6f, 0x3d, 0x05, 0xfe, 0xd0, 0x11,
                                        0x9d, 0xda, 0x00, 0xc0, 0x4f, 0xd7, 0xba, 0x7c};
static uint16_t session_name[256];
static volatile int session_running;
static volatile int trace_open;
static uint32_t enable_flags;
static event_record_callback callback;
static thread_state *threads;
static size_t thread_count, thread_capacity;

static int same_name(const uint16_t *a, const uint16_t *b) {
    if (!a || !b) return 0;
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}

/* FILETIME: 100 ns units since 1601. */
static int64_t now_100ns(void) {
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return ((int64_t)ts.tv_sec + 11644473600LL) * 10000000LL + ts.tv_nsec / 100;
}

/* Fills an EVENT_RECORD: TimeStamp at 16, ProviderId at 24, Opcode at 45, ProcessorNumber at 80,
 * UserDataLength at 86, UserData at 96. */
static void emit(int opcode, int cpu, int64_t time_stamp, const void *data, uint16_t length) {
    uint8_t record[EVENT_RECORD_SIZE] = {0};
    uint16_t header_size = EVENT_RECORD_SIZE;
    memcpy(record + 0, &header_size, 2);
    memcpy(record + 16, &time_stamp, 8);
    memcpy(record + 24, thread_guid, 16);
    record[45] = (uint8_t)opcode;
    record[80] = (uint8_t)cpu;
    memcpy(record + 86, &length, 2);
    memcpy(record + 96, &data, sizeof data);
    callback(record);
}

static void emit_thread(int opcode, const thread_state *t) {
    uint32_t data[2] = {(uint32_t)t->pid, (uint32_t)t->tid}; /* ProcessId, TThreadId */
    if (enable_flags & EVENT_TRACE_FLAG_THREAD) emit(opcode, t->cpu, now_100ns(), data, sizeof data);
}

static void emit_switch(int cpu, int64_t time_stamp, int new_tid, int old_tid) {
    uint32_t data[6] = {(uint32_t)new_tid, (uint32_t)old_tid}; /* CSwitch, 24 bytes */
    emit(36, cpu, time_stamp, data, sizeof data);
}

/* Run time in ns (schedstat) and the CPU it last ran on (field 39 of stat). */
static int read_thread(int pid, int tid, unsigned long long *run_ns, int *cpu) {
    char path[96], buf[1024];
    snprintf(path, sizeof path, "/proc/%d/task/%d/schedstat", pid, tid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int ok = fscanf(f, "%llu", run_ns) == 1;
    fclose(f);
    snprintf(path, sizeof path, "/proc/%d/task/%d/stat", pid, tid);
    f = fopen(path, "r");
    if (!ok || !f) { if (f) fclose(f); return 0; }
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *p = strrchr(buf, ')');
    if (!p) return 0;
    /* Field 3 follows ")", so field 39 is 36 fields further on. */
    for (int field = 3; field < 39 && p; field++) p = strchr(p + 2, ' ');
    *cpu = p ? atoi(p + 1) % MAX_CPUS : 0;
    return p != NULL;
}

static thread_state *find_thread(int tid) {
    for (size_t i = 0; i < thread_count; i++)
        if (threads[i].tid == tid) return &threads[i];
    return NULL;
}

/* Walks /proc/PID/task; new threads get an event of the given opcode and count their whole run
 * time as gained. Each thread keeps the run time it gained since the last walk. */
static void scan_threads(int new_opcode) {
    for (size_t i = 0; i < thread_count; i++) threads[i].seen = 0;
    DIR *proc = opendir("/proc");
    struct dirent *p, *t;
    while (proc && (p = readdir(proc))) {
        int pid = atoi(p->d_name);
        char path[64];
        if (pid <= 0) continue;
        snprintf(path, sizeof path, "/proc/%d/task", pid);
        DIR *tasks = opendir(path);
        while (tasks && (t = readdir(tasks))) {
            int tid = atoi(t->d_name), cpu;
            unsigned long long run_ns;
            if (tid <= 0 || !read_thread(pid, tid, &run_ns, &cpu)) continue;
            thread_state *s = find_thread(tid);
            if (!s) {
                if (thread_count == thread_capacity)
                    threads = realloc(threads, (thread_capacity = thread_capacity * 2 + 64) * sizeof *threads);
                s = &threads[thread_count++];
                s->pid = pid, s->tid = tid, s->cpu = cpu, s->run_ns = 0;
                emit_thread(new_opcode, s);
            }
            s->seen = 1;
            s->cpu = cpu;
            s->gained_ns = run_ns > s->run_ns ? run_ns - s->run_ns : 0;
            s->run_ns = run_ns;
        }
        if (tasks) closedir(tasks);
    }
    if (proc) closedir(proc);
    /* Threads that ended drop out. */
    size_t kept = 0;
    for (size_t i = 0; i < thread_count; i++)
        if (threads[i].seen) threads[kept++] = threads[i];
    thread_count = kept;
}

uint32_t StartTraceW(uint64_t *session_handle, const uint16_t *name, uint8_t *properties) {
    if (geteuid() != 0) return ERROR_ACCESS_DENIED;
    if (!session_handle || !name || !properties) return ERROR_INVALID_PARAMETER;
    if (session_running) return same_name(name, session_name) ? ERROR_ALREADY_EXISTS : ERROR_INVALID_PARAMETER;
    size_t n = 0;
    while (name[n] && n + 1 < sizeof session_name / sizeof session_name[0]) session_name[n] = name[n], n++;
    session_name[n] = 0;
    memcpy(&enable_flags, properties + 72, 4);
    session_running = 1;
    *session_handle = SESSION_HANDLE;
    return ERROR_SUCCESS;
}

uint32_t ControlTraceW(uint64_t session_handle, const uint16_t *name, void *properties, uint32_t control_code) {
    (void)properties;
    if (control_code != EVENT_TRACE_CONTROL_STOP) return ERROR_INVALID_PARAMETER;
    if (!session_running || (session_handle != SESSION_HANDLE && !same_name(name, session_name)))
        return ERROR_WMI_INSTANCE_NOT_FOUND;
    session_running = 0;
    return ERROR_SUCCESS;
}

/* EVENT_TRACE_LOGFILEW: LoggerName at 8, ProcessTraceMode at 28, EventRecordCallback at 424. */
uint64_t OpenTraceW(uint8_t *log_file) {
    const uint16_t *name;
    uint32_t mode;
    memcpy(&name, log_file + 8, sizeof name);
    memcpy(&mode, log_file + 28, 4);
    if (!session_running || !same_name(name, session_name)) {
        errno = ERROR_WMI_INSTANCE_NOT_FOUND;
        return UINT64_MAX;
    }
    if (!(mode & PROCESS_TRACE_MODE_EVENT_RECORD)) {
        errno = ERROR_INVALID_PARAMETER;
        return UINT64_MAX;
    }
    memcpy(&callback, log_file + 424, sizeof callback);
    trace_open = 1;
    return TRACE_HANDLE;
}

uint32_t CloseTrace(uint64_t trace_handle) {
    if (trace_handle != TRACE_HANDLE || !trace_open) return ERROR_INVALID_HANDLE;
    trace_open = 0;
    return ERROR_SUCCESS;
}

/* Delivers events on the caller's thread until the session is stopped or the trace closed. */
uint32_t ProcessTrace(uint64_t *handles, uint32_t count, void *start_time, void *end_time) {
    (void)start_time, (void)end_time;
    if (!handles || count < 1 || handles[0] != TRACE_HANDLE || !trace_open) return ERROR_INVALID_HANDLE;
    int64_t cursor[MAX_CPUS] = {0};
    thread_count = 0;
    scan_threads(3);
    int64_t last_poll = now_100ns();
    while (session_running && trace_open) {
        usleep(50000);
        scan_threads(1);
        for (int cpu = 0; cpu < MAX_CPUS && (enable_flags & EVENT_TRACE_FLAG_CSWITCH); cpu++) {
            int64_t t = cursor[cpu] > last_poll ? cursor[cpu] : last_poll;
            int previous = 0;
            for (size_t i = 0; i < thread_count; i++) {
                if (threads[i].cpu != cpu || threads[i].gained_ns == 0) continue;
                emit_switch(cpu, t, threads[i].tid, previous);
                t += (int64_t)(threads[i].gained_ns / 100);
                previous = threads[i].tid;
            }
            /* Each CPU ends on the idle thread 0 until the next poll. */
            if (previous != 0) emit_switch(cpu, t, 0, previous);
            cursor[cpu] = t;
        }
        last_poll = now_100ns();
    }
    return ERROR_SUCCESS;
}
