/*
 * Estimates per-process CPU percentages by comparing cumulative kernel plus user time between
 * calls. QueryProcessCpu fills a native buffer from NtQuerySystemInformation, and ParseProcessCpu
 * walks it into one ProcCpuInfo per process. The tracker keeps the last tick count per PID and the
 * time of the last call. Reset seeds both, and SampleTop diffs against them, turns each difference
 * into a share of all logical CPUs over the elapsed time, and then replaces the baseline. Without
 * an earlier Reset or SampleTop every process lacks a baseline, so the first SampleTop returns
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

public sealed class ProcessCpuSample
{
    public int Pid;
    public string Name;
    public double Percent;

    public ProcessCpuSample(int pid, string name, double percent)
    {
        Pid = pid;
        Name = name ?? "";
        Percent = percent;
    }
}

public sealed class ProcessCpuTracker
{
    /// <summary>
    /// Cumulative kernel plus user ticks per PID from the previous query.
    /// </summary>
    private readonly Dictionary<int, long> lastCpuTicks = new Dictionary<int, long>();
    private DateTime lastTime = DateTime.UtcNow;

    private sealed class ProcCpuInfo
    {
        public int Pid;
        public string Name;
        public long CpuTicks;
        public ProcCpuInfo(int pid, string name, long cpuTicks)
        {
            Pid = pid;
            Name = name ?? "";
            CpuTicks = cpuTicks;
        }
    }

    [DllImport("ntdll.dll", EntryPoint = "NtQuerySystemInformation")]
    private static extern int NtQuerySystemInformation(int systemInformationClass, IntPtr systemInformation, int systemInformationLength, out int returnLength);

    public void Reset()
    {
        lastCpuTicks.Clear();
        foreach (ProcCpuInfo p in QueryProcessCpu())
        {
            lastCpuTicks[p.Pid] = p.CpuTicks;
        }
        lastTime = DateTime.UtcNow;
    }

    public ProcessCpuSample[] SampleTop(int count)
    {
        DateTime now = DateTime.UtcNow;
        // Elapsed seconds become 100-nanosecond units (10^7 per second), floored at 1 to avoid
        // dividing by zero.
        double elapsedTicks = Math.Max(1.0, (now - lastTime).TotalSeconds * 10000000.0);
        // Multiplying by the processor count makes 100% mean every logical CPU busy. E.g. 1 s and
        // 8 CPUs give 8e7; a process that used 2e7 ticks shows 25%.
        double denom = elapsedTicks * Math.Max(1, Environment.ProcessorCount);
        List<ProcessCpuSample> list = new List<ProcessCpuSample>();
        List<ProcCpuInfo> current = QueryProcessCpu();

        foreach (ProcCpuInfo p in current)
        {
            long last;
            // A PID with no baseline gets a delta of 0, so a new process can show up only from the
            // next sample.
            if (!lastCpuTicks.TryGetValue(p.Pid, out last))
            {
                last = p.CpuTicks;
            }
            long delta = p.CpuTicks - last;
            // A smaller count under the same PID is treated as no usage.
            if (delta < 0)
            {
                delta = 0;
            }
            double pct = 100.0 * delta / denom;
            if (pct >= 0.05)
            {
                list.Add(new ProcessCpuSample(p.Pid, p.Name, pct));
            }
        }

        // The baseline is rebuilt from this query, so PIDs that have disappeared are dropped.
        lastCpuTicks.Clear();
        foreach (ProcCpuInfo p in current)
        {
            lastCpuTicks[p.Pid] = p.CpuTicks;
        }
        lastTime = now;
        // Sorted by percent, with ties by name; at least one entry is kept when any pass the 0.05%
        // cutoff.
        return list.OrderByDescending(x => x.Percent).ThenBy(x => x.Name).Take(Math.Max(1, count)).ToArray();
    }

    private static List<ProcCpuInfo> QueryProcessCpu()
    {
        List<ProcCpuInfo> list = new List<ProcCpuInfo>();
        int bufferSize = 1024 * 1024;
        IntPtr buffer = IntPtr.Zero;

        try
        {
            // Up to 6 tries. Each size-related status grows the buffer to the larger of double or
            // needed plus 64 KiB, e.g. 1 MiB becomes 2 MiB. Any other status, or an exception,
            // ends the loop with a possibly empty list.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                buffer = Marshal.AllocHGlobal(bufferSize);
                int needed;
                int status = NtQuerySystemInformation(5, buffer, bufferSize, out needed);
                if (status == 0)
                {
                    ParseProcessCpu(buffer, list);
                    return list;
                }

                // Freed before the next try, so only one buffer is held at a time; finally frees
                // whatever is still held, including after a successful parse.
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;

                // STATUS_INFO_LENGTH_MISMATCH, STATUS_BUFFER_TOO_SMALL, STATUS_BUFFER_OVERFLOW
                if (status == unchecked((int)0xC0000004) || status == unchecked((int)0xC0000023) || status == unchecked((int)0x80000005))
                {
                    bufferSize = Math.Max(bufferSize * 2, needed + 65536);
                }
                else
                {
                    break;
                }
            }
        }
        catch
        {
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        return list;
    }

    private static void ParseProcessCpu(IntPtr buffer, List<ProcCpuInfo> list)
    {
        // Entries form a chain: each starts with the byte offset to the next, and 0 marks the
        // last. Fields are read at fixed offsets within each entry.
        int offset = 0;

        while (true)
        {
            IntPtr ptr = IntPtr.Add(buffer, offset);
            int nextEntryOffset = Marshal.ReadInt32(ptr, 0);
            long kernelTime = Marshal.ReadInt64(ptr, 40);
            long userTime = Marshal.ReadInt64(ptr, 48);
            ushort nameLength = (ushort)Marshal.ReadInt16(ptr, 56);
            IntPtr namePtr = Marshal.ReadIntPtr(ptr, 64);
            IntPtr pidPtr = Marshal.ReadIntPtr(ptr, 80);
            int pid = (int)pidPtr.ToInt64();

            string name;
            if (pid == 0)
            {
                name = "Idle";
            }
            else
            {
                name = "";
                try
                {
                    if (nameLength > 0 && namePtr != IntPtr.Zero)
                    {
                        // The name length is in bytes of UTF-16 text, hence halved to get
                        // characters.
                        name = Marshal.PtrToStringUni(namePtr, nameLength / 2);
                    }
                }
                catch
                {
                    name = "";
                }
                // Processes without a readable name are labelled "pid" followed by the number.
                if (string.IsNullOrEmpty(name))
                {
                    name = "pid" + pid;
                }
            }

            list.Add(new ProcCpuInfo(pid, name, kernelTime + userTime));

            if (nextEntryOffset == 0)
            {
                break;
            }
            offset += nextEntryOffset;
        }
    }
}
