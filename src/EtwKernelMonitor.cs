/*
 * Starts a real-time kernel trace session that reports context switches and thread events, and
 * consumes it on a background thread. For each stretch of time between two context switches on a
 * CPU, OnEvent charges that time to the process that owns the thread switched in at the start of
 * the stretch. OnEvent fills per-CPU tick tables under a lock. SampleProcessCorePercent swaps
 * those tables out and turns them into percentages of the elapsed interval, both for the selected
 * pid and for the busiest other process on each CPU. The getters and the summary read the arrays
 * that sampling leaves behind. Start must succeed before sampling returns anything but zeros, and
 * Stop ends the session, closes the trace and frees the native buffers that Start allocated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Follows the kernel's own context-switch trace (the "NT Kernel Logger" session) to tell which
/// process ran on which logical CPU. Starting that session needs Administrator rights.
/// </summary>
public sealed class EtwKernelMonitor
{
    private const string KernelLoggerName = "NT Kernel Logger";
    private static readonly Guid SystemTraceControlGuid = new Guid("9e814aad-3204-11d2-9a82-006008a86939");
    private static readonly Guid ThreadGuid = new Guid("3d6fa8d1-fe05-11d0-9dda-00c04fd7ba7c");
    /// <summary>
    /// Bit values that Start writes into the native structures; the two EnableFlags bits are ORed
    /// together into a single field.
    /// </summary>
    private const int EventTraceFlagThread = 0x2;
    private const int EventTraceFlagCswitch = 0x10;
    private const int EventTraceRealTimeMode = 0x100;
    private const int WnodeFlagTracedGuid = 0x20000;
    private const int ProcessTraceModeRealTime = 0x100;
    private const int ProcessTraceModeEventRecord = 0x10000000;
    private const int EventTraceControlStop = 1;
    /// <summary>
    /// OpenTraceW returns this all-ones value when it fails, and Start compares the returned handle
    /// against it.
    /// </summary>
    private static readonly ulong InvalidProcessTraceHandle = UInt64.MaxValue;

    // EVENT_TRACE_PROPERTIES is 120 bytes; the logger name is copied in after it, so room is left
    // behind the structure.
    private const int PropertiesSize = 120;
    /// <summary>
    /// The 1024 spare bytes sit right behind the structure, which is where LoggerNameOffset in
    /// Start points.
    /// </summary>
    private const int PropertiesBufferSize = PropertiesSize + 1024;
    /// <summary>
    /// Start zeroes this buffer and then writes only three fields into it: LoggerName at 8, the
    /// mode at 28 and the callback pointer at 424.
    /// </summary>
    private const int LogFileSize = 448;

    /// <summary>
    /// The Winapi convention lets native trace code call the pointer that
    /// GetFunctionPointerForDelegate makes from this delegate.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void EventRecordCallback(IntPtr eventRecord);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int StartTraceW(out ulong sessionHandle, string sessionName, IntPtr properties);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int ControlTraceW(ulong sessionHandle, string sessionName, IntPtr properties, int controlCode);

    /// <summary>
    /// SetLastError lets Start read the failure code with GetLastWin32Error after it gets an
    /// invalid handle.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern ulong OpenTraceW(IntPtr logFile);

    [DllImport("advapi32.dll")]
    private static extern int ProcessTrace(ulong[] handleArray, int handleCount, IntPtr startTime, IntPtr endTime);

    [DllImport("advapi32.dll")]
    private static extern int CloseTrace(ulong traceHandle);

    /// <summary>
    /// Guards threadToProcess, lastSwitchTime, currentThread and cpuProcessTicks, which the trace
    /// thread in OnEvent writes while Start and SampleProcessCorePercent reset or swap them.
    /// </summary>
    private readonly object sync = new object();
    // The delegate is kept in a field so the collector cannot free it while native code still
    // calls it.
    private readonly EventRecordCallback callback;
    /// <summary>
    /// Maps a thread id to a process id. Context-switch time spent in a thread not yet in this map
    /// is dropped.
    /// </summary>
    private readonly Dictionary<int, int> threadToProcess = new Dictionary<int, int>();
    /// <summary>
    /// Cache filled by ProcessName; nothing in this class removes entries.
    /// </summary>
    private readonly Dictionary<int, string> processNames = new Dictionary<int, string>();
    // ProcessorNumber is a byte, so 256 slots cover every CPU an event can name.
    private readonly long[] lastSwitchTime = new long[256];
    /// <summary>
    /// The thread id that was switched in at the last CSwitch on each CPU, or 0 before the first
    /// one.
    /// </summary>
    private readonly int[] currentThread = new int[256];
    /// <summary>
    /// Per CPU, maps a pid to the 100 ns ticks it has gathered since the last sample; a null slot
    /// means nothing was charged on that CPU. The whole array is replaced rather than cleared, so
    /// the sampler can read the array it took outside the lock.
    /// </summary>
    private Dictionary<int, long>[] cpuProcessTicks = new Dictionary<int, long>[256];
    private ulong sessionHandle;
    private ulong traceHandle;
    private IntPtr properties = IntPtr.Zero;
    private IntPtr logFile = IntPtr.Zero;
    private IntPtr loggerName = IntPtr.Zero;
    private Thread processThread;
    /// <summary>
    /// Volatile, so IsRunning and the sampler see the latest write made by Start and Stop without
    /// taking the lock.
    /// </summary>
    private volatile bool running;
    /// <summary>
    /// Zero or negative means no selection, and the per-CPU result stays at zero.
    /// </summary>
    private int selectedPid;
    /// <summary>
    /// MinValue marks that there is no previous sample, which makes the first interval count as
    /// exactly sampleMs.
    /// </summary>
    private DateTime lastSample = DateTime.MinValue;
    /// <summary>
    /// topNames and topPercents are only ever replaced as whole arrays, so the local copies taken
    /// in GetTopCoreSummary stay consistent with each other.
    /// </summary>
    private string[] topNames = new string[0];
    private float[] topPercents = new float[0];

    public EtwKernelMonitor()
    {
        // The delegate is bound once here, so the same instance whose pointer Start hands to
        // native code stays in the field.
        callback = OnEvent;
    }

    public bool IsRunning
    {
        get { return running; }
    }

    public bool Start(out string message)
    {
        message = "";
        if (running)
            return true;

        // The buffer holds EVENT_TRACE_PROPERTIES followed by room for the name. Zeroing it leaves
        // every field not written below at zero.
        properties = Marshal.AllocHGlobal(PropertiesBufferSize);
        ZeroMemory(properties, PropertiesBufferSize);
        Marshal.WriteInt32(properties, 0, PropertiesBufferSize);            // Wnode.BufferSize
        Marshal.StructureToPtr(SystemTraceControlGuid, IntPtr.Add(properties, 24), false); // Wnode.Guid
        Marshal.WriteInt32(properties, 40, 1);                              // Wnode.ClientContext
        Marshal.WriteInt32(properties, 44, WnodeFlagTracedGuid);            // Wnode.Flags
        Marshal.WriteInt32(properties, 64, EventTraceRealTimeMode);         // LogFileMode
        Marshal.WriteInt32(properties, 72, EventTraceFlagCswitch | EventTraceFlagThread); // EnableFlags
        // Setting the offset to PropertiesSize puts the logger name straight behind the structure,
        // in the spare bytes.
        Marshal.WriteInt32(properties, 116, PropertiesSize);                // LoggerNameOffset

        int status = StartTraceW(out sessionHandle, KernelLoggerName, properties);
        if (status != 0)
        {
            FreeBuffers();
            message = "StartTraceW error " + status + (status == 5 ? " (access denied)" : "");
            return false;
        }

        // Resets the per-CPU state, so the first CSwitch on each CPU only records a start time and
        // thread ids from an earlier session are not used.
        lock (sync)
        {
            threadToProcess.Clear();
            Array.Clear(lastSwitchTime, 0, lastSwitchTime.Length);
            Array.Clear(currentThread, 0, currentThread.Length);
            cpuProcessTicks = new Dictionary<int, long>[256];
        }

        // The log-file structure stores a pointer to the name, so the name is copied to unmanaged
        // memory, which FreeBuffers releases later.
        loggerName = Marshal.StringToHGlobalUni(KernelLoggerName);
        logFile = Marshal.AllocHGlobal(LogFileSize);
        ZeroMemory(logFile, LogFileSize);
        Marshal.WriteIntPtr(logFile, 8, loggerName);                        // LoggerName
        // Combines real-time mode with event-record mode, so the callback at offset 424 receives
        // EVENT_RECORD pointers, which OnEvent parses.
        Marshal.WriteInt32(logFile, 28, ProcessTraceModeRealTime | ProcessTraceModeEventRecord);
        Marshal.WriteIntPtr(logFile, 424, Marshal.GetFunctionPointerForDelegate(callback)); // EventRecordCallback

        traceHandle = OpenTraceW(logFile);
        if (traceHandle == InvalidProcessTraceHandle)
        {
            int error = Marshal.GetLastWin32Error();
            // The session that started above is stopped before the buffers are freed, so it does
            // not stay open after this failed start.
            ControlTraceW(sessionHandle, null, properties, EventTraceControlStop);
            FreeBuffers();
            message = "OpenTraceW error " + error;
            return false;
        }

        // running becomes true only after both the session handle and the trace handle are valid.
        running = true;
        // Resetting lastSample makes the first sample after starting use sampleMs as its interval.
        lastSample = DateTime.MinValue;
        // ProcessTrace blocks and delivers the events on its own thread until the trace is closed.
        ulong handle = traceHandle;
        // The handle is copied into a local, so the thread uses the value taken at this start.
        processThread = new Thread(delegate() { ProcessTrace(new ulong[] { handle }, 1, IntPtr.Zero, IntPtr.Zero); });
        // As a background thread, it does not keep the process alive if Stop is never called.
        processThread.IsBackground = true;
        processThread.Start();
        return true;
    }

    public void Stop()
    {
        if (!running)
            return;

        // running is cleared first, so sampling returns zeros. The session is then stopped and the
        // trace closed, which ends ProcessTrace. Only after the join are the buffers freed.
        running = false;
        ControlTraceW(sessionHandle, null, properties, EventTraceControlStop);
        CloseTrace(traceHandle);
        if (processThread != null)
            processThread.Join(2000);
        processThread = null;
        FreeBuffers();
        // Empty arrays, so GetTopNames and GetTopCoreSummary report nothing after stopping.
        topNames = new string[0];
        topPercents = new float[0];
    }

    public void SetSelectedPid(int pid)
    {
        selectedPid = pid;
    }

    /// <summary>
    /// Returns the selected process's share of each logical CPU since the previous call, and works
    /// out the busiest other process of each CPU for GetTopNames and GetTopPercents.
    /// </summary>
    public float[] SampleProcessCorePercent(int sampleMs, int processorCount)
    {
        // A negative processorCount gives an empty result.
        int count = Math.Max(0, processorCount);
        float[] result = new float[count];
        DateTime now = DateTime.UtcNow;
        // For example, if the previous call was 500 ms ago, elapsedMs is 500 whatever sampleMs
        // says.
        double elapsedMs = lastSample == DateTime.MinValue ? sampleMs : (now - lastSample).TotalMilliseconds;
        lastSample = now;
        // lastSample is still updated when the trace is off, and the result is all zeros of length
        // count.
        if (!running)
        {
            topNames = new string[0];
            topPercents = new float[0];
            return result;
        }

        Dictionary<int, long>[] ticks;
        // Takes the tables and installs fresh ones under the lock, so each sample covers only the
        // ticks since the previous one, and the LINQ work below runs outside the lock.
        lock (sync)
        {
            ticks = cpuProcessTicks;
            cpuProcessTicks = new Dictionary<int, long>[256];
        }

        // Trace times are in 100 ns units, so one millisecond is 10000 of them.
        double elapsedTicks = Math.Max(1.0, elapsedMs * 10000.0);
        string[] names = new string[count];
        float[] percents = new float[count];
        // CPUs beyond processorCount, or beyond the 256 slots, are ignored.
        for (int cpu = 0; cpu < count && cpu < ticks.Length; cpu++)
        {
            if (ticks[cpu] == null)
                continue;

            long own;
            // With sampleMs 250, elapsedTicks is 2,500,000. A pid with 1,875,000 ticks then shows
            // 75, and anything above 100 is capped.
            if (selectedPid > 0 && ticks[cpu].TryGetValue(selectedPid, out own))
                result[cpu] = (float)Math.Min(100.0, 100.0 * own / elapsedTicks);

            // The idle process (pid 0) is never a top process.
            KeyValuePair<int, long> best = ticks[cpu]
                .Where(delegate(KeyValuePair<int, long> x) { return x.Key != 0; })
                .OrderByDescending(delegate(KeyValuePair<int, long> x) { return x.Value; })
                .FirstOrDefault();
            // If only the idle pid was charged, FirstOrDefault gives key 0 with value 0, so the
            // name stays null and the percent stays 0. GetTopCoreSummary skips such null names.
            if (best.Value > 0)
            {
                names[cpu] = ProcessName(best.Key);
                percents[cpu] = (float)Math.Min(100.0, 100.0 * best.Value / elapsedTicks);
            }
        }

        topNames = names;
        topPercents = percents;
        return result;
    }

    public string[] GetTopNames()
    {
        return topNames;
    }

    public float[] GetTopPercents()
    {
        return topPercents;
    }

    /// <summary>
    /// Lists the CPUs whose top process reached minPct, highest first, for example
    /// "CPU1 yes 98%, CPU0 mono 15%".
    /// </summary>
    public string GetTopCoreSummary(int count, float minPct)
    {
        // Local copies keep this summary on one pair of arrays, even if a sample replaces them
        // meanwhile.
        string[] names = topNames;
        float[] percents = topPercents;
        // Only indexes present in both arrays are used. The "0" format rounds the percent, so 97.6
        // prints as 98.
        IEnumerable<string> entries = Enumerable.Range(0, Math.Min(names.Length, percents.Length))
            .Where(delegate(int i) { return names[i] != null && percents[i] >= minPct; })
            .OrderByDescending(delegate(int i) { return percents[i]; })
            .Take(Math.Max(0, count))
            .Select(delegate(int i) { return "CPU" + i + " " + names[i] + " " + percents[i].ToString("0") + "%"; });
        return String.Join(", ", entries);
    }

    public string GetStatusSuffix()
    {
        return running ? " | trace on" : "";
    }

    /// <summary>
    /// Reads one EVENT_RECORD (64-bit layout): the header's TimeStamp at 16, ProviderId at 24 and
    /// Opcode at 45, BufferContext.ProcessorNumber at 80, UserDataLength at 86 and UserData at 96.
    /// </summary>
    private void OnEvent(IntPtr record)
    {
        try
        {
            // Events from any provider other than the thread GUID are ignored.
            Guid provider = (Guid)Marshal.PtrToStructure(IntPtr.Add(record, 24), typeof(Guid));
            if (provider != ThreadGuid)
                return;

            byte opcode = Marshal.ReadByte(record, 45);
            // The cast to ushort keeps lengths above 32767 from turning negative.
            int dataLength = (ushort)Marshal.ReadInt16(record, 86);
            IntPtr data = Marshal.ReadIntPtr(record, 96);
            // Both branches below read two 4-byte values, at offsets 0 and 4, so shorter data is
            // skipped.
            if (dataLength < 8 || data == IntPtr.Zero)
                return;

            lock (sync)
            {
                if (opcode == 1 || opcode == 3)
                {
                    // Thread start and thread already running: ProcessId, then TThreadId.
                    threadToProcess[Marshal.ReadInt32(data, 4)] = Marshal.ReadInt32(data, 0);
                }
                else if (opcode == 36)
                {
                    // CSwitch: the time since the previous switch on this CPU belongs to the
                    // thread that was switched in then.
                    int cpu = Marshal.ReadByte(record, 80);
                    // The timestamp is in 100 ns units.
                    long timeStamp = Marshal.ReadInt64(record, 16);
                    int pid;
                    // The first switch seen on a CPU, a timestamp that does not increase, and a
                    // thread whose owner is unknown are all left uncharged. For example, switches
                    // on CPU 2 at 1,000,000 and then 1,250,000, with the earlier thread owned by
                    // pid 77, add 250,000 ticks (25 ms) to pid 77.
                    if (lastSwitchTime[cpu] != 0 && timeStamp > lastSwitchTime[cpu] &&
                        threadToProcess.TryGetValue(currentThread[cpu], out pid))
                    {
                        if (cpuProcessTicks[cpu] == null)
                            cpuProcessTicks[cpu] = new Dictionary<int, long>();
                        long sum;
                        // TryGetValue leaves sum at 0 for a pid that is not in the table yet.
                        cpuProcessTicks[cpu].TryGetValue(pid, out sum);
                        cpuProcessTicks[cpu][pid] = sum + (timeStamp - lastSwitchTime[cpu]);
                    }
                    // The start time is updated even when nothing was charged, so the next
                    // interval starts at this switch.
                    lastSwitchTime[cpu] = timeStamp;
                    currentThread[cpu] = Marshal.ReadInt32(data, 0);
                }
            }
        }
        catch
        {
            // An exception must never travel back into the native trace loop.
        }
    }

    /// <summary>
    /// If the process cannot be read, for example because it has exited, the name falls back to
    /// "pid" followed by the number, and that fallback is cached too.
    /// </summary>
    private string ProcessName(int pid)
    {
        string name;
        if (processNames.TryGetValue(pid, out name))
            return name;
        try
        {
            using (Process p = Process.GetProcessById(pid))
                name = p.ProcessName;
        }
        catch
        {
            name = "pid" + pid;
        }
        processNames[pid] = name;
        return name;
    }

    /// <summary>
    /// Each pointer is freed only when it is nonzero and is then zeroed, so a second call does
    /// nothing. Both failure paths of Start and Stop call this.
    /// </summary>
    private void FreeBuffers()
    {
        if (properties != IntPtr.Zero)
            Marshal.FreeHGlobal(properties);
        if (logFile != IntPtr.Zero)
            Marshal.FreeHGlobal(logFile);
        if (loggerName != IntPtr.Zero)
            Marshal.FreeHGlobal(loggerName);
        properties = IntPtr.Zero;
        logFile = IntPtr.Zero;
        loggerName = IntPtr.Zero;
    }

    private static void ZeroMemory(IntPtr buffer, int length)
    {
        // Zeroes the memory by copying a fresh managed byte array of the same length into it.
        Marshal.Copy(new byte[length], 0, buffer, length);
    }
}
