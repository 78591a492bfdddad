/*
 * Builds a map from each logical processor to a physical core number and flags which processors
 * are extra hardware threads sharing a core. Query asks Windows for processor-core relationship
 * records using a size-probe call followed by a fill call, then walks the variable-length records
 * to fill a CpuTopologyInfo. A failure, an exception, or a result with no shared cores on an even
 * count of four or more is replaced by AdjacentPairFallback's guess that neighbouring processors
 * pair up. Both paths start from the constructor's one-core-per-processor default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// CoreIndex and IsSmtSibling are indexed by logical processor number and sized to LogicalCount.
/// </summary>
public sealed class CpuTopologyInfo {
    public int LogicalCount;
    public int PhysicalCoreCount;
    public int[] CoreIndex;
    public bool[] IsSmtSibling;

    /// <summary>
    /// Starts from one core per logical processor, so processor i is core i and none is a sibling;
    /// a count of zero or less is raised to 1.
    /// </summary>
    public CpuTopologyInfo(int logicalCount) {
        LogicalCount = Math.Max(1, logicalCount);
        CoreIndex = new int[LogicalCount];
        IsSmtSibling = new bool[LogicalCount];
        for (int i = 0; i < LogicalCount; i++) {
            CoreIndex[i] = i;
        }
        PhysicalCoreCount = LogicalCount;
    }
}

public static class CpuTopologyUtil {
    private const int RelationProcessorCore = 0;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationshipType, IntPtr buffer, ref int returnedLength);

    public static CpuTopologyInfo Query(int logicalCount) {
        CpuTopologyInfo info = new CpuTopologyInfo(logicalCount);

        try {
            int length = 0;
            // The first call passes no buffer so the API reports the needed byte count in length;
            // success or any error other than insufficient buffer means there is no usable data.
            bool probeOk = GetLogicalProcessorInformationEx(RelationProcessorCore, IntPtr.Zero, ref length);
            int probeError = Marshal.GetLastWin32Error();
            if (probeOk || probeError != ERROR_INSUFFICIENT_BUFFER || length <= 0) {
                return Fallback(logicalCount);
            }

            // Freed in the finally block below on every exit, including the fallback returns.
            IntPtr buffer = Marshal.AllocHGlobal(length);
            try {
                if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length)) {
                    return Fallback(logicalCount);
                }

                // seen records which processors some core record claimed; nextCoreIndex numbers
                // cores in the order their records appear.
                bool[] seen = new bool[logicalCount];
                int offset = 0;
                int nextCoreIndex = 0;

                while (offset < length) {
                    IntPtr item = IntPtr.Add(buffer, offset);
                    // Each record holds its relationship kind at offset 0 and its total byte size
                    // at offset 4; a non-positive size stops the walk because offset would never
                    // advance.
                    int relationship = Marshal.ReadInt32(item, 0);
                    int itemSize = Marshal.ReadInt32(item, 4);
                    if (itemSize <= 0) {
                        break;
                    }

                    if (relationship == RelationProcessorCore) {
                        // The group count sits at offset 30 and the affinity array starts at
                        // offset 32, read at a 16-byte stride with a pointer-sized mask followed
                        // by the group number.
                        ushort groupCount = unchecked((ushort)Marshal.ReadInt16(item, 30));
                        int groupOffset = 32;
                        List<int> masks = new List<int>();
                        for (int group = 0; group < groupCount; group++) {
                            IntPtr groupPtr = IntPtr.Add(item, groupOffset + (group * 16));
                            ulong mask = unchecked((ulong)Marshal.ReadIntPtr(groupPtr, 0).ToInt64());
                            ushort maskGroup = unchecked((ushort)Marshal.ReadInt16(groupPtr, IntPtr.Size));
                            // Only group 0 masks are read, keeping bits below both logicalCount
                            // and 64; for example mask 0b1100 yields processors 2 and 3.
                            if (maskGroup == 0) {
                                for (int bit = 0; bit < logicalCount && bit < 64; bit++) {
                                    if ((mask & (1UL << bit)) != 0) {
                                        masks.Add(bit);
                                    }
                                }
                            }
                        }

                        masks.Sort();
                        if (masks.Count > 0) {
                            // After sorting, the lowest-numbered processor is the core's primary
                            // thread and the rest are siblings, so 2 and 3 share one core index
                            // and only 3 is flagged.
                            for (int i = 0; i < masks.Count; i++) {
                                int logical = masks[i];
                                if (logical >= 0 && logical < logicalCount) {
                                    info.CoreIndex[logical] = nextCoreIndex;
                                    info.IsSmtSibling[logical] = i > 0;
                                    seen[logical] = true;
                                }
                            }
                            nextCoreIndex++;
                        }
                    }

                    offset += itemSize;
                }

                // Processors that no record claimed each become their own non-sibling core,
                // numbered after the reported cores.
                for (int i = 0; i < logicalCount; i++) {
                    if (!seen[i]) {
                        info.CoreIndex[i] = nextCoreIndex++;
                        info.IsSmtSibling[i] = false;
                    }
                }

                info.PhysicalCoreCount = Math.Max(1, nextCoreIndex);

                bool hasSmt = false;
                for (int i = 0; i < info.IsSmtSibling.Length; i++) {
                    if (info.IsSmtSibling[i]) {
                        hasSmt = true;
                        break;
                    }
                }

                // When no siblings were found or every processor landed on one core, an even count
                // of at least 4 is rebuilt by adjacent pairing instead of using the parsed result.
                if (!hasSmt || info.PhysicalCoreCount <= 1) {
                    if (logicalCount >= 4 && (logicalCount % 2) == 0) {
                        return AdjacentPairFallback(logicalCount);
                    }
                }

                return info;
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
        } catch {
            // Any exception during the query or the parse also yields the pairing guess.
            return Fallback(logicalCount);
        }
    }

    private static CpuTopologyInfo Fallback(int logicalCount) {
        return AdjacentPairFallback(logicalCount);
    }

    /// <summary>
    /// Puts processors 2k and 2k+1 on core k, with the odd one as sibling; for 8 processors,
    /// processor 5 maps to core 2, is flagged, and PhysicalCoreCount is 4. Odd counts or counts
    /// below 4 keep the constructor's one-core-each layout.
    /// </summary>
    private static CpuTopologyInfo AdjacentPairFallback(int logicalCount) {
        CpuTopologyInfo info = new CpuTopologyInfo(logicalCount);
        if (logicalCount >= 4 && (logicalCount % 2) == 0) {
            int cores = logicalCount / 2;
            for (int i = 0; i < logicalCount; i++) {
                info.CoreIndex[i] = i / 2;
                info.IsSmtSibling[i] = (i % 2) == 1;
            }
            info.PhysicalCoreCount = cores;
        }
        return info;
    }
}
