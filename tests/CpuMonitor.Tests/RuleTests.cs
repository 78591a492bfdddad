/*
 * Checks the rules behind the jobs by calling private members directly. These are MainForm's
 * affinity fallback, pid parsing and candidate ranking; CpuSampler against the machine's
 * /proc/stat counters; the fallbacks of the graph and of the topology query; restoring a window
 * placed off every screen; and EtwKernelMonitor's refusal of a second session and its summary
 * format. Each case is built by setting fields through reflection, with no running timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static TestSupport;

/// <summary>The rules and branches that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void AffinityFallback_SpreadsOverAllowedCoresOrFillsTheBusiestGreedily()
    {
        MainForm form = new MainForm();
        Set(form, "selectedPidForOverlay", 1);
        // Restricted to CPU0 and CPU1: a target of 100 over loads 80 and 120 shows 40 and 60.
        Set(form, "selectedProcessMachinePct", 100.0 / Environment.ProcessorCount);
        Set(form, "selectedAffinityRestricted", true);
        Set(form, "selectedAffinityMask", 3UL);
        float[] proc = new float[3];
        Call(form, "ApplySelectedAffinityFallback", proc, new float[] { 80, 120, 50 });
        Assert.Equal(new float[] { 40, 60, 0 }, proc);

        // Unrestricted: a target of 150 over loads 90, 70 and 30 gives 90, then 60, then nothing.
        Set(form, "selectedProcessMachinePct", 150.0 / Environment.ProcessorCount);
        Set(form, "selectedAffinityRestricted", false);
        proc = new float[3];
        Call(form, "ApplySelectedAffinityFallback", proc, new float[] { 90, 70, 30 });
        Assert.Equal(new float[] { 90, 60, 0 }, proc);

        // A trace that already reports the process is kept as it is.
        proc = new float[] { 0.6f, 0.6f, 0 };
        Call(form, "ApplySelectedAffinityFallback", proc, new float[] { 90, 70, 30 });
        Assert.Equal(new float[] { 0.6f, 0.6f, 0 }, proc);
        form.Dispose();
    }

    [Fact]
    public void PidParsing_ReadsThePidMarkerOrTheLastNumber()
    {
        // The marker is matched regardless of case and with extra spaces after it. "rapid42" gives
        // -1 even though it contains "pid" followed by digits.
        Assert.Equal(42, Call(typeof(MainForm), "TryParsePid", "yes.exe | PID  42 | title 7"));
        Assert.Equal(-1, Call(typeof(MainForm), "TryParsePid", "pid none"));
        Assert.Equal(-1, Call(typeof(MainForm), "TryParsePid", "rapid42"));
        // The last run of digits wins, even when a letter follows it.
        Assert.Equal(345, Call(typeof(MainForm), "TryParseLastNumber", "a 12 b 345x"));
        Assert.Equal(-1, Call(typeof(MainForm), "TryParseLastNumber", "no digits"));
    }

    [Fact]
    public void Candidates_AreOrderedByScoreAndNeedAMatch()
    {
        MainForm form = new MainForm();
        // The cache and a current cache time are set together, and the list below is built from
        // exactly these five entries.
        Set(form, "processCache", new List<ProcessSnapshot>
        {
            new ProcessSnapshot(4, "other", "yes window"),
            new ProcessSnapshot(3, "myyes", ""),
            new ProcessSnapshot(5, "zzz", "some window"),
            new ProcessSnapshot(2, "yesman", ""),
            new ProcessSnapshot(1, "yes", ""),
        });
        Set(form, "processCacheTime", DateTime.UtcNow);

        string[] candidates = (string[])Call(form, "BuildProcessCandidateList", "yes.exe", 20);
        // The order puts the exact name first, then a name starting with the query, then a name
        // containing it, then a window title match. "zzz" matches nothing and is left out. The
        // ".exe" in the query still matches the bare names.
        Assert.Equal(new[] { "yes.exe | pid 1", "yesman.exe | pid 2", "myyes.exe | pid 3", "other.exe | pid 4 | yes window" }, candidates);
        form.Dispose();
    }

    [Fact]
    public void Sampler_CountsIdleInsideKernelTimeAsNotBusy()
    {
        CpuSampler sampler = new CpuSampler();
        long[] before = MachineBusyAndTotal();
        sampler.Initialize();
        Thread.Sleep(500);
        sampler.Sample();
        long[] after = MachineBusyAndTotal();
        // The /proc/stat readings bracket the sampler's interval, so the expected value covers a
        // slightly wider window, which the 15-point range allows for.
        double expected = 100.0 * (after[0] - before[0]) / (after[1] - before[1]);
        Assert.InRange(sampler.LastOverallPercent, expected - 15, expected + 15);
    }

    /// <summary>Busy and total ticks of the machine as Linux counts them in /proc/stat.</summary>
    private static long[] MachineBusyAndTotal()
    {
        string[] f = File.ReadAllLines("/proc/stat")[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Fields 4 and 5 (idle and iowait) count as idle, and fields 1, 2, 3, 6 and 7 (user, nice,
        // system, irq and softirq) count as busy.
        long idle = long.Parse(f[4]) + long.Parse(f[5]);
        long busy = long.Parse(f[1]) + long.Parse(f[2]) + long.Parse(f[3]) + long.Parse(f[6]) + long.Parse(f[7]);
        return new[] { busy, busy + idle };
    }

    [Fact]
    public void Graph_FallsBackWhenTheCoreMapSaysTooLittle()
    {
        CpuGraphControl graph = new CpuGraphControl();
        // With no topology set, 4 CPUs count as 4 physical cores.
        graph.Reset(4);
        Assert.Equal(4, Call(graph, "EffectivePhysicalCoreCount"));

        // A map that puts every CPU on one core is read as SMT pairs.
        CpuTopologyInfo oneCore = new CpuTopologyInfo(4);
        // A CoreIndex of all zeros puts all four CPUs on core 0.
        oneCore.CoreIndex = new int[4];
        graph.SetTopology(oneCore, 2);
        Assert.Equal(2, Call(graph, "EffectivePhysicalCoreCount"));

        // Hiding siblings never leaves the grid empty.
        CpuTopologyInfo allSiblings = new CpuTopologyInfo(4);
        allSiblings.IsSmtSibling = new[] { true, true, true, true };
        graph.SetTopology(allSiblings, 2);
        Assert.Equal(new[] { 0, 1, 2, 3 }, (int[])Call(graph, "BuildDisplayCpuList"));
    }

    [Fact]
    public void Topology_WithoutSiblingsGuessesAdjacentPairs()
    {
        try
        {
            // Each CPU lists only itself as a sibling, so there is no sibling information and the
            // query guesses pairs.
            UseTopology("0", "1", "2", "3");
            CpuTopologyInfo four = CpuTopologyUtil.Query(4);
            Assert.Equal(new[] { 0, 0, 1, 1 }, four.CoreIndex);
            Assert.Equal(new[] { false, true, false, true }, four.IsSmtSibling);
            Assert.Equal(2, four.PhysicalCoreCount);

            // Fewer than four CPUs keep a core each.
            UseTopology("0", "1");
            CpuTopologyInfo two = CpuTopologyUtil.Query(2);
            Assert.Equal(new[] { false, false }, two.IsSmtSibling);
            Assert.Equal(2, two.PhysicalCoreCount);
        }
        finally
        {
            UseMachineTopology();
        }
    }

    [Fact]
    public void WindowPlace_OffEveryScreenIsCentredOnThePrimary()
    {
        string folder = SettingsFolder();
        Directory.CreateDirectory(folder);
        // The saved place lies off every screen. For example, on a 1920 × 1040 working area at 0,0
        // the form keeps its 800 × 450 size and moves to 560, 295.
        File.WriteAllText(Path.Combine(folder, "window_state.txt"), "-5000|-5000|800|450|0");

        Form form = new Form();
        WindowStateStore.Restore(form);
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        Assert.Equal(new Rectangle(area.Left + (area.Width - 800) / 2, area.Top + (area.Height - 450) / 2, 800, 450), form.Bounds);
        form.Dispose();
    }

    [Fact]
    public void Trace_IsRefusedWhileTheKernelSessionIsTaken()
    {
        EtwKernelMonitor first = new EtwKernelMonitor();
        EtwKernelMonitor second = new EtwKernelMonitor();
        string message;
        // The first monitor takes the kernel logger session.
        Assert.True(first.Start(out message), message);
        try
        {
            // The second start must fail while the first holds the session, and its message must
            // contain "183". After that failure, the second monitor reports an empty suffix and a
            // zero-filled sample of the requested length.
            Assert.False(second.Start(out message));
            Assert.Contains("183", message);
            Assert.Equal("", second.GetStatusSuffix());
            Assert.Equal(new float[3], second.SampleProcessCorePercent(250, 3));
        }
        finally
        {
            // Stopping in finally releases the kernel session for later tests.
            first.Stop();
        }
    }

    [Fact]
    public void TraceSummary_ListsTopCpusFromMinPctHighestFirst()
    {
        EtwKernelMonitor etw = new EtwKernelMonitor();
        // The null name at CPU2 is never listed, whatever minPct is.
        Set(etw, "topNames", new[] { "mono", "yes", null });
        Set(etw, "topPercents", new[] { 15f, 98f, 0f });
        Assert.Equal("CPU1 yes 98%, CPU0 mono 15%", etw.GetTopCoreSummary(5, 10f));
        Assert.Equal("CPU1 yes 98%", etw.GetTopCoreSummary(1, 10f));
        // With minPct above every percent, String.Join over no entries returns an empty string.
        Assert.Equal("", etw.GetTopCoreSummary(5, 99f));
    }
}
