/*
 * Drives MainForm and its parts end to end through reflection helpers. Each test shows or builds a
 * form, pumps the message loop so the form's timer samples, reads private fields such as the
 * graph's history or the status label's text, and then closes the form. Tests that need real CPU
 * load run inside WithBusyChild, which kills the child process after the body. Close stops the
 * form's timer before it closes the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static TestSupport;

/// <summary>One test a job, through MainForm as the program joins its parts.</summary>
public class JobTests
{
    private static void Close(MainForm form)
    {
        Get<System.Windows.Forms.Timer>(form, "timer").Stop();
        form.Close();
    }

    [Fact]
    public void Window_ShowsABoxPerCpuTheTotalAndTheMiniGraph()
    {
        MainForm form = ShowMainForm();
        // Pumping for 1000 ms gives the timer time for the two or more history entries that the
        // next assertions expect.
        Pump(1000);
        CpuGraphControl graph = Get<CpuGraphControl>(form, "graph");
        Assert.Equal(Environment.ProcessorCount, Get<int>(graph, "cores"));
        Assert.True(Get<List<float[]>>(graph, "history").Count >= 2);
        Assert.StartsWith("CPU total: ", Get<string>(graph, "caption"));

        // An empty sample leaves one box at zero.
        graph.SetValues(new float[0], 0f, "");
        Assert.Equal(new[] { 0f }, Get<float[]>(graph, "values"));
        Close(form);
    }

    [Fact]
    public void Sampling_BusyThreadRaisesItsCpuAndTheTotal()
    {
        CpuSampler sampler = new CpuSampler();
        sampler.Initialize();
        bool stop = false;
        // The loop checks stop with Volatile.Read, so it sees the write made after sampling and
        // ends. Until then it keeps one CPU busy for the 600 ms sleep.
        Thread spin = new Thread(delegate() { while (!Volatile.Read(ref stop)) { } });
        spin.Start();
        Thread.Sleep(600);
        float[] values = sampler.Sample();
        Volatile.Write(ref stop, true);
        spin.Join();

        Assert.Equal(Environment.ProcessorCount, values.Length);
        // The total only has to exceed one busy CPU's share of the machine. With 8 CPUs, for
        // example, that is above 8.75.
        Assert.True(values.Max() > 70f, "busiest CPU " + values.Max());
        Assert.True(sampler.LastOverallPercent > 70f / values.Length, "total " + sampler.LastOverallPercent);
    }

    [Fact]
    public void TopProcessList_ListsABusyChildAndAClickSelectsIt()
    {
        WithBusyChild(delegate(Process child)
        {
            MainForm form = ShowMainForm();
            Pump(1600);
            ListBox list = Get<ListBox>(form, "topProcessList");
            int row = list.Items.Cast<object>().ToList().FindIndex(x => x.ToString().EndsWith(" pid " + child.Id));
            Assert.True(row >= 3, "rows: " + string.Join(" / ", list.Items.Cast<object>()));

            // Setting SelectedIndex runs the list's selection handling, which fills processFilter
            // with "name.exe | pid id" and starts the status with "name pid id ".
            list.SelectedIndex = row;
            Assert.Equal(BusyName + ".exe | pid " + child.Id, Get<ComboBox>(form, "processFilter").Text);
            Assert.StartsWith(BusyName + " pid " + child.Id + " ", Get<Label>(form, "status").Text);
            Close(form);
        });
    }

    [Fact]
    public void ProcessSearch_ListsCandidatesSelectsOnReturnOrPickAndSaysNotFound()
    {
        WithBusyChild(delegate(Process child)
        {
            MainForm form = ShowMainForm();
            ComboBox box = Get<ComboBox>(form, "processFilter");
            Label status = Get<Label>(form, "status");
            KeyEventArgs enter = new KeyEventArgs(Keys.Return);

            box.Text = BusyName;
            // The drop-down is rebuilt directly, without waiting for typing events.
            Call(form, "UpdateProcessDropDown");
            int item = box.Items.Cast<object>().ToList().FindIndex(x => x.ToString().StartsWith(BusyName + ".exe | pid " + child.Id));
            Assert.True(item >= 0);
            // Return with just the bare name may pick any matching process, so only the "name pid
            // " prefix is checked here.
            Call(box, "OnKeyDown", enter);
            Assert.StartsWith(BusyName + " pid ", status.Text);

            box.SelectedIndex = item;
            // The commit handler is what selects the exact child pid, as the next assertion
            // checks.
            Call(box, "OnSelectionChangeCommitted", EventArgs.Empty);
            Assert.StartsWith(BusyName + " pid " + child.Id + " ", status.Text);

            box.Text = "no-such-process-here";
            Call(box, "OnKeyDown", enter);
            // An unknown name gives a status that starts with the typed text, then ": not found",
            // then the CPU total.
            Assert.StartsWith("no-such-process-here: not found | CPU total: ", status.Text);

            box.Text = "";
            // Empty text clears the selection, and the status falls back to the plain total.
            Call(box, "OnKeyDown", enter);
            Assert.StartsWith("CPU total: ", status.Text);
            Close(form);
        });
    }

    [Fact]
    public void Polling_SetsTheTimer()
    {
        MainForm form = new MainForm();
        // Polling index 4 sets both the timer interval and sampleMs to 1000.
        Get<ComboBox>(form, "polling").SelectedIndex = 4;
        Assert.Equal(1000, Get<System.Windows.Forms.Timer>(form, "timer").Interval);
        Assert.Equal(1000, Get<int>(form, "sampleMs"));
        form.Dispose();
    }

    [Fact]
    public void Inertia_SetsTheSmoothing()
    {
        MainForm form = new MainForm();
        ComboBox inertia = Get<ComboBox>(form, "smoothing");
        inertia.SelectedIndex = 0;
        Assert.Equal(1.0, Get<double>(form, "alpha"));
        // Index 3 sets two values at once: alpha to 0.15 and procReleaseAlpha to 0.08.
        inertia.SelectedIndex = 3;
        Assert.Equal(0.15, Get<double>(form, "alpha"));
        Assert.Equal(0.08, Get<double>(form, "procReleaseAlpha"));
        form.Dispose();
    }

    [Fact]
    public void Proc_SetsTheGraphThresholds()
    {
        MainForm form = new MainForm();
        Get<ComboBox>(form, "procThreshold").SelectedIndex = 5;
        CpuGraphControl graph = Get<CpuGraphControl>(form, "graph");
        Assert.Equal(15f, Get<float>(graph, "procThresholdPct"));
        Assert.Equal(30f, Get<float>(graph, "procSeriousPct"));
        form.Dispose();
    }

    [Fact]
    public void Cores_ShadeAndHideSmtSiblingsOfAMadeUpTopology()
    {
        int n = Environment.ProcessorCount;
        // Adjacent CPUs are siblings: 0-1, 2-3, ...
        UseTopology(Enumerable.Range(0, n).Select(i => (i ^ 1) < n ? (i & ~1) + "-" + (i | 1) : i.ToString()).ToArray());
        try
        {
            MainForm form = ShowMainForm();
            CpuGraphControl graph = Get<CpuGraphControl>(form, "graph");
            ComboBox cores = Get<ComboBox>(form, "topologyMode");

            // Mode 1 still lists every CPU but marks the odd ones as siblings, while mode 2 hides
            // those siblings.
            cores.SelectedIndex = 1;
            Assert.Equal(Enumerable.Range(0, n), (int[])Call(graph, "BuildDisplayCpuList"));
            Assert.Equal(Enumerable.Range(0, n).Select(i => i % 2 == 1), Get<CpuTopologyInfo>(graph, "topology").IsSmtSibling);

            cores.SelectedIndex = 2;
            Assert.Equal(Enumerable.Range(0, n).Where(i => i % 2 == 0), (int[])Call(graph, "BuildDisplayCpuList"));
            Assert.Equal(2, Get<int>(graph, "topologyDisplayMode"));
            Close(form);
        }
        finally
        {
            // Restoring in finally makes later tests read the machine's own topology again.
            UseMachineTopology();
        }
    }

    [Fact]
    public void Reset_ClearsTheMaximaAndHistory()
    {
        MainForm form = ShowMainForm();
        Pump(800);
        CpuGraphControl graph = Get<CpuGraphControl>(form, "graph");
        Assert.NotEmpty(Get<List<float[]>>(graph, "history"));

        Get<Button>(form, "reset").PerformClick();
        Assert.Empty(Get<List<float[]>>(graph, "history"));
        Assert.All(Get<float[]>(graph, "max"), x => Assert.Equal(0f, x));
        Close(form);
    }

    [Fact]
    public void Trace_StartsDrawsTheSelectedProcessAndTopNamesThenStops()
    {
        WithBusyChild(delegate(Process child)
        {
            MainForm form = ShowMainForm();
            Button trace = Get<Button>(form, "etwButton");
            EtwKernelMonitor etw = Get<EtwKernelMonitor>(form, "etw");
            CpuGraphControl graph = Get<CpuGraphControl>(form, "graph");
            ComboBox box = Get<ComboBox>(form, "processFilter");

            // The click has to start the kernel trace, and IsRunning is checked right after it.
            trace.PerformClick();
            Assert.True(etw.IsRunning);
            box.Text = BusyName + ".exe | pid " + child.Id;
            // Return on the full "name.exe | pid id" text makes the child the selected pid, whose
            // per-CPU share feeds procValues.
            Call(box, "OnKeyDown", new KeyEventArgs(Keys.Return));
            Pump(2500);

            Assert.Contains(" | trace on", Get<Label>(form, "status").Text);
            Assert.Contains(BusyName, Get<string[]>(graph, "topProcNames"));
            // The child keeps about one CPU busy, so its overlay summed over all CPUs must exceed
            // 50.
            Assert.True(Get<float[]>(graph, "procValues").Sum() > 50f, "overlay " + string.Join(",", Get<float[]>(graph, "procValues")));

            trace.PerformClick();
            Assert.False(etw.IsRunning);
            // After stopping, a pump lets the next tick replace the top names with empty ones.
            Pump(600);
            Assert.DoesNotContain(BusyName, Get<string[]>(graph, "topProcNames"));
            Assert.DoesNotContain(" | trace on", Get<Label>(form, "status").Text);
            Close(form);
        });
    }

    [Fact]
    public void WindowPlace_IsRestoredOnTheNextStart()
    {
        MainForm first = ShowMainForm();
        first.Bounds = new Rectangle(40, 30, 800, 450);
        Pump(200);
        // The bounds are read back after pumping, because the form may not keep exactly the
        // rectangle it was given.
        Rectangle saved = first.Bounds;
        Close(first);

        // The new form is never shown, so these checks show that the constructor itself applies
        // the saved place and sets Manual start.
        MainForm next = new MainForm();
        Assert.Equal(FormStartPosition.Manual, next.StartPosition);
        Assert.Equal(saved, next.Bounds);
        next.Dispose();
    }
}
