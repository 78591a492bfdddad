/*
 * Measures per-processor CPU busy percentages by reading cumulative processor times from ntdll and
 * subtracting the previous snapshot. Initialize stores a baseline. Each Sample call queries again,
 * computes per-processor and overall percentages from the differences, then keeps the new snapshot
 * as the next baseline. If the processor count changed, that call returns zeros and only
 * rebaselines.
 */
using System;
using System.Runtime.InteropServices;

public sealed class CpuSampler {
  [DllImport("ntdll.dll")]
  private static extern int NtQuerySystemInformation(int systemInformationClass,
                                                     IntPtr systemInformation,
                                                     int systemInformationLength,
                                                     out int returnLength);

  [StructLayout(LayoutKind.Sequential)]
  private struct SystemProcessorPerformanceInformation {
    public long IdleTime;
    public long KernelTime;
    public long UserTime;
    public long DpcTime;
    public long InterruptTime;
    public uint InterruptCount;
  }

  /// <summary>
  /// Empty until Initialize runs, so a first Sample without it hits the length mismatch and returns
  /// all zeros.
  /// </summary>
  private SystemProcessorPerformanceInformation[] prev = new SystemProcessorPerformanceInformation[0];

  public int ProcessorCount { get; private set; }
  public float LastOverallPercent { get; private set; }

  public CpuSampler() {
    ProcessorCount = Environment.ProcessorCount;
  }

  public void Initialize() {
    prev = Query();
    ProcessorCount = prev.Length;
    LastOverallPercent = 0f;
  }

  public float[] Sample() {
    SystemProcessorPerformanceInformation[] current = Query();
    if (prev.Length != current.Length) {
      prev = current;
      ProcessorCount = current.Length;
      return new float[current.Length];
    }

    float[] values = new float[current.Length];
    ulong totalBusy = 0;
    ulong totalDelta = 0;
    for (int i = 0; i < current.Length; i++) {
      ulong idle = (ulong)(current[i].IdleTime - prev[i].IdleTime);
      ulong kernel = (ulong)(current[i].KernelTime - prev[i].KernelTime);
      ulong user = (ulong)(current[i].UserTime - prev[i].UserTime);
      // Kernel time already includes idle time, so busy is kernel plus user minus idle. For
      // example, kernel 60, user 20 and idle 50 give total 80, busy 30 and 37.5 percent.
      ulong total = kernel + user;
      // Clamps to zero when idle exceeds total, so the unsigned subtraction cannot wrap to a huge
      // value.
      ulong busy = total > idle ? total - idle : 0;
      values[i] = total == 0 ? 0f : (float)(busy * 100.0 / total);
      totalBusy += busy;
      totalDelta += total;
    }
    // Weights each processor by its elapsed time rather than averaging the per-processor
    // percentages.
    LastOverallPercent = totalDelta == 0 ? 0f : (float)(totalBusy * 100.0 / totalDelta);
    prev = current;
    return values;
  }

  private static SystemProcessorPerformanceInformation[] Query() {
    // Class 8 answers for every processor of the group, up to 64, even where affinity or a CPU
    // limit lowers the managed count, so the buffer is sized for at least 64.
    int processors = Math.Max(64, Environment.ProcessorCount);
    int size = Marshal.SizeOf(typeof(SystemProcessorPerformanceInformation));
    int bufferLength = processors * size;
    IntPtr buffer = Marshal.AllocHGlobal(bufferLength);
    try {
      int returned;
      int status = NtQuerySystemInformation(8, buffer, bufferLength, out returned);
      if (status != 0) {
        throw new InvalidOperationException("NtQuerySystemInformation failed: 0x" + status.ToString("X8"));
      }
      // The count comes from the bytes actually written, not from the buffer size, and a zero
      // length still yields one entry.
      int count = Math.Max(1, returned / size);
      var result = new SystemProcessorPerformanceInformation[count];
      for (int i = 0; i < count; i++) {
        result[i] = (SystemProcessorPerformanceInformation)Marshal.PtrToStructure(
          IntPtr.Add(buffer, i * size), typeof(SystemProcessorPerformanceInformation));
      }
      return result;
    } finally {
      Marshal.FreeHGlobal(buffer);
    }
  }
}
