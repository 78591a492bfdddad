/*
 * Samples per-core CPU load on a timer, smooths it, and feeds a graph control with those values.
 * The graph also gets a per-core overlay for one chosen process, and a side list shows the busiest
 * processes. Each tick runs in a fixed order: the exponential average of the sampler's values, the
 * status rebuild in UpdateProcessInfo, the trace monitor's per-core figures for the chosen
 * process, a fallback estimate when those are nearly empty, attack/release smoothing, the graph
 * update, and the top-list refresh. A process is chosen by typing in the editable combo box, which
 * is debounced by searchTimer, or by clicking a top-list row. Both paths end in FindProcess, which
 * tries "pid N" first and then fuzzy scoring against a process snapshot cached for two seconds.
 * The updatingProcessDropDown flag stops text set by code from re-triggering search and lookup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public sealed class MainForm : Form
{
    private readonly CpuSampler sampler = new CpuSampler();
    private readonly CpuGraphControl graph = new CpuGraphControl();
    private readonly ProcessCpuTracker processCpu = new ProcessCpuTracker();
    /// <summary>
    /// Drives TickSample; its interval follows sampleMs and is changed by the polling selector.
    /// </summary>
    private readonly Timer timer = new Timer();
    /// <summary>
    /// Debounce timer: each keystroke restarts it, so candidates are rebuilt only after 250 ms
    /// without typing, and its handler stops it on the first tick.
    /// </summary>
    private readonly Timer searchTimer = new Timer();
    private readonly EtwKernelMonitor etw = new EtwKernelMonitor();
    private readonly ComboBox polling = new ComboBox();
    private readonly ComboBox smoothing = new ComboBox();
    private readonly ComboBox procThreshold = new ComboBox();
    private readonly ComboBox topologyMode = new ComboBox();
    private readonly ComboBox processFilter = new ComboBox();
    private readonly Label status = new Label();
    private readonly ListBox topProcessList = new ListBox();
    private readonly Button reset = new Button();
    private readonly Button etwButton = new Button();
    private readonly CheckBox topmost = new CheckBox();

    /// <summary>
    /// Per-core smoothed totals; empty until the form is shown, and reallocated in TickSample if
    /// the sampler returns a different length.
    /// </summary>
    private float[] smooth = new float[0];
    /// <summary>
    /// Per-core smoothed overlay for the selected process, using separate rise and fall weights
    /// instead of alpha.
    /// </summary>
    private float[] procSmooth = new float[0];
    private int sampleMs = 250;
    /// <summary>
    /// Weight of the newest sample in the exponential average: 1.0 shows raw values, while 0.15
    /// keeps 85% of the previous value each tick.
    /// </summary>
    private double alpha = 1.0;
    /// <summary>
    /// A high attack and a low release make overlay spikes appear quickly and fade slowly.
    /// </summary>
    private double procAttackAlpha = 1.0;
    private double procReleaseAlpha = 1.0;
    /// <summary>
    /// Passed to the graph as its two process levels; procThresholdPct also decides which cores
    /// qualify in the unrestricted affinity fallback.
    /// </summary>
    private float procThresholdPct = 2.0f;
    private float procSeriousPct = 10.0f;
    /// <summary>
    /// Pid (as text), CPU time and wall time of the previous reading; UpdateProcessInfo diffs
    /// against them to get the selected process's load between two calls.
    /// </summary>
    private string lastProc = "";
    private TimeSpan lastProcCpu = TimeSpan.Zero;
    private DateTime lastProcTime = DateTime.UtcNow;
    /// <summary>
    /// Selection state read by ApplySelectedAffinityFallback; every failed lookup resets these four
    /// fields to zero or false.
    /// </summary>
    private int selectedPidForOverlay = 0;
    private UInt64 selectedAffinityMask = 0;
    private bool selectedAffinityRestricted = false;
    private double selectedProcessMachinePct = 0.0;
    /// <summary>
    /// Throttles redraws of the top list to once per second while its smoothing still runs every
    /// tick.
    /// </summary>
    private DateTime lastTopListUiUpdate = DateTime.MinValue;
    /// <summary>
    /// Smoothed top-process entries keyed by pid, updated in place each tick and dropped once they
    /// decay below 0.05.
    /// </summary>
    private readonly Dictionary<int, ProcessCpuSample> smoothedTopProcesses = new Dictionary<int, ProcessCpuSample>();
    private CpuTopologyInfo cpuTopology = null;
    /// <summary>
    /// Index into the topologyMode items, passed unchanged to the graph.
    /// </summary>
    private int cpuTopologyMode = 0;
    /// <summary>
    /// Set while code writes the process box or its items, so TextUpdate, UpdateProcessDropDown and
    /// UpdateProcessInfo ignore those changes.
    /// </summary>
    private bool updatingProcessDropDown = false;
    /// <summary>
    /// Snapshot of running processes and when it was taken; EnsureProcessCache rebuilds it when it
    /// is older than two seconds.
    /// </summary>
    private DateTime processCacheTime = DateTime.MinValue;
    private List<ProcessSnapshot> processCache = new List<ProcessSnapshot>();

    public MainForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "CoreScope";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(760, 420);
        Size = new Size(980, 520);
        WindowStateStore.Restore(this);
        BackColor = Color.FromArgb(22, 24, 28);
        ForeColor = Color.Gainsboro;
        Font = new Font("Segoe UI", 9.0f);

        FlowLayoutPanel top = new FlowLayoutPanel();
        top.Dock = DockStyle.Top;
        top.Height = 42;
        top.Padding = new Padding(8, 7, 8, 4);
        top.FlowDirection = FlowDirection.LeftToRight;
        top.BackColor = Color.FromArgb(28, 31, 36);
        top.WrapContents = false;

        reset.Text = "Reset";
        reset.Width = 70;
        reset.Height = 27;
        reset.Click += delegate { ResetHistory(); };

        etwButton.Text = "Trace";
        etwButton.Width = 58;
        etwButton.Height = 27;
        etwButton.Click += delegate { ToggleEtw(); };

        polling.DropDownStyle = ComboBoxStyle.DropDownList;
        polling.Width = 86;
        polling.Items.AddRange(new object[] { "50 ms", "100 ms", "250 ms", "500 ms", "1000 ms" });
        // Index 2 matches the initial sampleMs of 250.
        polling.SelectedIndex = 2;
        polling.SelectedIndexChanged += delegate
        {
            // Any index past 3 falls through to 1000 ms.
            if (polling.SelectedIndex == 0) sampleMs = 50;
            else if (polling.SelectedIndex == 1) sampleMs = 100;
            else if (polling.SelectedIndex == 2) sampleMs = 250;
            else if (polling.SelectedIndex == 3) sampleMs = 500;
            else sampleMs = 1000;
            timer.Interval = sampleMs;
        };

        smoothing.DropDownStyle = ComboBoxStyle.DropDownList;
        smoothing.Width = 92;
        smoothing.Items.AddRange(new object[] { "No inertia", "Low", "Medium", "High" });
        smoothing.SelectedIndex = 2;
        smoothing.SelectedIndexChanged += delegate { ApplySmoothingMode(); };
        // The handler is attached after SelectedIndex is set, so it is called directly once to
        // seed alpha 0.30, attack 0.75 and release 0.18 for "Medium".
        ApplySmoothingMode();

        procThreshold.DropDownStyle = ComboBoxStyle.DropDownList;
        procThreshold.Width = 128;
        procThreshold.Items.AddRange(new object[] { "Min 1 / Hot 5", "Min 2 / Hot 10", "Min 5 / Hot 15", "Min 5 / Hot 20", "Min 10 / Hot 25", "Min 15 / Hot 30" });
        // Index 1 matches the field defaults of 2 and 10, so no handler call is needed at startup.
        procThreshold.SelectedIndex = 1;
        procThreshold.SelectedIndexChanged += delegate
        {
            // Each entry sets the overlay minimum and the "hot" level; any index past 4 gives 15 /
            // 30.
            if (procThreshold.SelectedIndex == 0) { procThresholdPct = 1.0f; procSeriousPct = 5.0f; }
            else if (procThreshold.SelectedIndex == 1) { procThresholdPct = 2.0f; procSeriousPct = 10.0f; }
            else if (procThreshold.SelectedIndex == 2) { procThresholdPct = 5.0f; procSeriousPct = 15.0f; }
            else if (procThreshold.SelectedIndex == 3) { procThresholdPct = 5.0f; procSeriousPct = 20.0f; }
            else if (procThreshold.SelectedIndex == 4) { procThresholdPct = 10.0f; procSeriousPct = 25.0f; }
            else { procThresholdPct = 15.0f; procSeriousPct = 30.0f; }
            graph.SetProcessThresholds(procThresholdPct, procSeriousPct);
        };

        topologyMode.DropDownStyle = ComboBoxStyle.DropDownList;
        topologyMode.Width = 118;
        topologyMode.Items.AddRange(new object[] { "All logical", "Shade SMT", "Hide SMT" });
        topologyMode.SelectedIndex = 0;
        topologyMode.SelectedIndexChanged += delegate
        {
            cpuTopologyMode = topologyMode.SelectedIndex;
            // The topology is still null if the mode changes before Shown has run; Math.Max keeps
            // the queried count at least 1 in that case.
            if (cpuTopology == null)
                cpuTopology = CpuTopologyUtil.Query(Math.Max(1, sampler.ProcessorCount));
            graph.SetTopology(cpuTopology, cpuTopologyMode);
        };

        processFilter.Width = 300;
        processFilter.DropDownStyle = ComboBoxStyle.DropDown;
        processFilter.IntegralHeight = false;
        processFilter.DropDownHeight = 260;
        processFilter.MaxDropDownItems = 16;
        processFilter.FlatStyle = FlatStyle.Flat;
        processFilter.ForeColor = Color.Gainsboro;
        processFilter.BackColor = Color.FromArgb(40, 44, 50);
        // Only typing restarts the debounce; text written by code while the guard is set does not
        // start a search.
        processFilter.TextUpdate += delegate
        {
            if (!updatingProcessDropDown)
            {
                searchTimer.Stop();
                searchTimer.Start();
            }
        };
        processFilter.SelectionChangeCommitted += delegate { UpdateProcessInfo(); };
        // Enter runs the lookup at once, and SuppressKeyPress keeps the key from reaching the
        // combo box itself.
        processFilter.KeyDown += delegate(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                UpdateProcessInfo();
            }
        };
        searchTimer.Interval = 250;
        searchTimer.Tick += delegate
        {
            // Stopping first makes the timer one-shot per burst of typing.
            searchTimer.Stop();
            UpdateProcessDropDown();
        };

        topmost.Text = "Top";
        topmost.Width = 52;
        topmost.CheckedChanged += delegate { TopMost = topmost.Checked; };

        status.AutoSize = false;
        status.Width = 430;
        status.Height = 28;
        status.TextAlign = ContentAlignment.MiddleLeft;
        status.ForeColor = Color.Silver;

        // Controls are added in their left-to-right order on the toolbar.
        top.Controls.Add(reset);
        top.Controls.Add(etwButton);
        top.Controls.Add(LabelText("Polling"));
        top.Controls.Add(polling);
        top.Controls.Add(LabelText("Inertia"));
        top.Controls.Add(smoothing);
        top.Controls.Add(LabelText("Proc"));
        top.Controls.Add(procThreshold);
        top.Controls.Add(LabelText("Cores"));
        top.Controls.Add(topologyMode);
        top.Controls.Add(LabelText("Process"));
        top.Controls.Add(processFilter);
        top.Controls.Add(topmost);
        top.Controls.Add(status);

        topProcessList.Dock = DockStyle.Right;
        topProcessList.Width = 230;
        topProcessList.BackColor = Color.FromArgb(18, 20, 24);
        topProcessList.ForeColor = Color.FromArgb(230, 230, 210);
        topProcessList.BorderStyle = BorderStyle.FixedSingle;
        topProcessList.Font = new Font("Consolas", 9.0f);
        topProcessList.SelectedIndexChanged += delegate { SelectProcessFromTopList(); };
        topProcessList.MouseDoubleClick += delegate { SelectProcessFromTopList(); };

        graph.Dock = DockStyle.Fill;
        // WinForms docks controls in reverse of the order they were added, so the top bar claims
        // the top edge first, the list takes the right edge, and the graph fills what is left.
        Controls.Add(graph);
        Controls.Add(topProcessList);
        Controls.Add(top);

        timer.Interval = sampleMs;
        timer.Tick += delegate { TickSample(); };
        // Sampler setup waits until the form is shown. Both smoothing arrays and the graph are
        // sized from the same ProcessorCount before the timer starts, so TickSample never runs
        // before Initialize.
        Shown += delegate
        {
            sampler.Initialize();
            processCpu.Reset();
            cpuTopology = CpuTopologyUtil.Query(sampler.ProcessorCount);
            smooth = new float[sampler.ProcessorCount];
            procSmooth = new float[sampler.ProcessorCount];
            graph.Reset(sampler.ProcessorCount);
            graph.SetTopology(cpuTopology, cpuTopologyMode);
            graph.SetProcessThresholds(procThresholdPct, procSeriousPct);
            // The total-load levels are fixed at 40 and 60 here and again in ResetHistory.
            graph.SetTotalThresholds(40.0f, 60.0f);
            timer.Start();
        };
        // Window state is saved and any running trace is stopped before the form closes.
        FormClosing += delegate
        {
            WindowStateStore.Save(this);
            etw.Stop();
        };
    }

    /// <summary>
    /// Stops a running trace, or else tries to start one; a green button marks a running trace. On
    /// failure, the text returned through Start's out parameter is shown after a hint to run
    /// elevated.
    /// </summary>
    private void ToggleEtw()
    {
        if (etw.IsRunning)
        {
            etw.Stop();
            etwButton.Text = "Trace";
            etwButton.BackColor = SystemColors.Control;
            return;
        }

        string message;
        if (etw.Start(out message))
        {
            etwButton.Text = "Trace";
            etwButton.BackColor = Color.FromArgb(60, 120, 70);
        }
        else
        {
            MessageBox.Show(this, "Trace did not start. Run as Administrator.\r\n\r\n" + message, "CoreScope Trace", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }

    /// <summary>
    /// Fills in an estimated per-core load for the selected process when the trace overlay sums
    /// below 1, yet the process's own CPU time shows at least 0.2% of the machine. The target is
    /// that machine share times the logical processor count. For example, 3% of a 16-CPU machine
    /// gives targetTotal 48. procCore is changed in place, and values are only ever raised, never
    /// lowered.
    /// </summary>
    private void ApplySelectedAffinityFallback(float[] procCore, float[] totalCore)
    {
        if (procCore == null || totalCore == null)
            return;

        if (selectedPidForOverlay <= 0)
            return;

        if (selectedProcessMachinePct < 0.2)
            return;

        double processSum = 0.0;
        for (int i = 0; i < procCore.Length; i++)
            processSum += procCore[i];

        if (processSum >= 1.0)
            return;

        // The affinity mask has 64 bits, so only the first 64 cores can be matched against it.
        int n = Math.Min(procCore.Length, Math.Min(totalCore.Length, 64));
        double targetTotal = selectedProcessMachinePct * Math.Max(1, Environment.ProcessorCount);
        if (targetTotal <= 0.1)
            return;

        if (selectedAffinityRestricted)
        {
            double allowedMax = 0.0;
            for (int i = 0; i < n; i++)
            {
                if ((selectedAffinityMask & (1UL << i)) != 0UL)
                    allowedMax += Math.Max(0, totalCore[i]);
            }

            if (allowedMax <= 0.01)
                return;

            double scale = Math.Min(1.0, targetTotal / allowedMax);
            for (int i = 0; i < n; i++)
            {
                if ((selectedAffinityMask & (1UL << i)) == 0UL)
                    continue;
                float shown = (float)(Math.Max(0, totalCore[i]) * scale);
                if (shown > procCore[i])
                    procCore[i] = shown;
            }
        }
        else
        {
            // Without an affinity hint, the target is poured into the busiest cores first. Cores
            // at or above procThresholdPct are sorted by load, and each receives up to its own
            // total until less than 0.1 remains. Example: target 48 with cores at 30, 25 and 10
            // gives 30, then 18, and the loop stops.
            int[] indices = Enumerable.Range(0, n)
                .Where(delegate(int i) { return totalCore[i] >= procThresholdPct; })
                .OrderByDescending(delegate(int i) { return totalCore[i]; })
                .ToArray();
            double remaining = targetTotal;
            for (int k = 0; k < indices.Length && remaining > 0.1; k++)
            {
                int idx = indices[k];
                float shown = (float)Math.Min(Math.Max(0, totalCore[idx]), remaining);
                if (shown > procCore[idx])
                    procCore[idx] = shown;
                remaining -= shown;
            }
        }
    }

    /// <summary>
    /// Takes a pid from the clicked row, first from its "pid N" text and else from the last number
    /// on the line. Header rows contain no digits and are ignored. It writes "name.exe | pid N"
    /// into the process box under the guard, so no search starts, then runs the lookup.
    /// </summary>
    private void SelectProcessFromTopList()
    {
        try
        {
            if (topProcessList.SelectedItem == null)
                return;

            string line = topProcessList.SelectedItem.ToString();
            if (String.IsNullOrEmpty(line))
                return;

            int pid = TryParsePid(line);
            if (pid <= 0)
                pid = TryParseLastNumber(line);
            if (pid <= 0)
                return;

            string name = "";
            try
            {
                using (Process p = Process.GetProcessById(pid))
                    name = p.ProcessName + ".exe";
            }
            catch
            {
                // If the process is gone or unreadable, a placeholder name is used; the "pid N"
                // part still lets FindProcess try the id.
                name = "pid" + pid;
            }

            updatingProcessDropDown = true;
            processFilter.Text = name + " | pid " + pid;
            processFilter.SelectionStart = processFilter.Text.Length;
            processFilter.SelectionLength = 0;
            // The guard is released before UpdateProcessInfo, which would otherwise return at
            // once.
            updatingProcessDropDown = false;
            UpdateProcessInfo();
        }
        catch
        {
            // Clearing the guard here keeps a failure from leaving search and lookup switched off.
            updatingProcessDropDown = false;
        }
    }

    /// <summary>
    /// Walks back to the last run of digits and parses it. "x 12 pid 4312" gives 4312. A string
    /// without digits gives -1, and a run too long for Int32 fails TryParse and also gives -1.
    /// </summary>
    private static int TryParseLastNumber(string s)
    {
        if (String.IsNullOrEmpty(s))
            return -1;
        int i = s.Length - 1;
        while (i >= 0 && !Char.IsDigit(s[i])) i--;
        if (i < 0) return -1;
        int end = i;
        while (i >= 0 && Char.IsDigit(s[i])) i--;
        string num = s.Substring(i + 1, end - i);
        int parsed;
        if (Int32.TryParse(num, out parsed))
            return parsed;
        return -1;
    }

    /// <summary>
    /// Runs every tick and blends fresh samples into smoothedTopProcesses at 70% old and 30% new.
    /// Pids absent from this sample decay by 25% per tick; for example, 10 becomes 7.5, then 5.625,
    /// then about 4.22. Entries below 0.05 are removed. The list itself is redrawn at most once per
    /// second.
    /// </summary>
    private void UpdateTopProcessList()
    {
        try
        {
            ProcessCpuSample[] fresh = processCpu.SampleTop(32);

            foreach (ProcessCpuSample x in fresh)
            {
                ProcessCpuSample prev;
                if (smoothedTopProcesses.TryGetValue(x.Pid, out prev))
                {
                    prev.Percent = prev.Percent * 0.70 + x.Percent * 0.30;
                    prev.Name = x.Name;
                }
                else
                {
                    // A new pid starts at its raw value rather than being blended up from zero.
                    smoothedTopProcesses[x.Pid] = new ProcessCpuSample(x.Pid, x.Name, x.Percent);
                }
            }

            // The keys are copied first because entries are removed inside the loop.
            int[] keys = smoothedTopProcesses.Keys.ToArray();
            for (int i = 0; i < keys.Length; i++)
            {
                bool stillPresent = fresh.Any(delegate(ProcessCpuSample x) { return x.Pid == keys[i]; });
                if (!stillPresent)
                    smoothedTopProcesses[keys[i]].Percent *= 0.75;

                if (smoothedTopProcesses[keys[i]].Percent < 0.05)
                    smoothedTopProcesses.Remove(keys[i]);
            }

            if ((DateTime.UtcNow - lastTopListUiUpdate).TotalMilliseconds < 1000.0)
                return;
            lastTopListUiUpdate = DateTime.UtcNow;

            // The top 12 entries by smoothed percent are shown, with ties ordered by name.
            ProcessCpuSample[] ordered = smoothedTopProcesses.Values
                .Where(delegate(ProcessCpuSample x) { return x.Percent >= 0.05; })
                .OrderByDescending(delegate(ProcessCpuSample x) { return x.Percent; })
                .ThenBy(delegate(ProcessCpuSample x) { return x.Name; })
                .Take(12)
                .ToArray();

            topProcessList.BeginUpdate();
            topProcessList.Items.Clear();
            // The three header lines contain no digits, so SelectProcessFromTopList ignores clicks
            // on them.
            topProcessList.Items.Add("TOP PROCESSES");
            topProcessList.Items.Add("CPU %   core eq  process");
            topProcessList.Items.Add("----------------------");

            for (int i = 0; i < ordered.Length; i++)
            {
                ProcessCpuSample x = ordered[i];
                string nm = x.Name;
                if (nm.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    nm = nm.Substring(0, nm.Length - 4);
                if (nm.Length > 13)
                    nm = nm.Substring(0, 13);

                // Core equivalents are the machine share times logical processors divided by 100;
                // for example, 12.5% on 8 CPUs gives 1.00c.
                double coreEq = x.Percent * Math.Max(1, Environment.ProcessorCount) / 100.0;
                // Each row ends in "pid N", which SelectProcessFromTopList parses back when the
                // row is clicked.
                string row = x.Percent.ToString("0.0").PadLeft(5) + "% " + (("eq " + coreEq.ToString("0.00") + "c").PadRight(9)) + nm.PadRight(13) + " pid " + x.Pid;
                topProcessList.Items.Add(row);
            }

            topProcessList.EndUpdate();
        }
        catch
        {
            // Ending the update here keeps the list from staying frozen if an exception occurs
            // after BeginUpdate.
            try { topProcessList.EndUpdate(); } catch { }
        }
    }

    /// <summary>
    /// Maps the inertia choice to the three weights; lower values mean slower movement, and any
    /// index past 2 gives "High".
    /// </summary>
    private void ApplySmoothingMode()
    {
        if (smoothing.SelectedIndex == 0)
        {
            alpha = 1.0;
            procAttackAlpha = 1.0;
            procReleaseAlpha = 1.0;
        }
        else if (smoothing.SelectedIndex == 1)
        {
            alpha = 0.55;
            procAttackAlpha = 0.90;
            procReleaseAlpha = 0.35;
        }
        else if (smoothing.SelectedIndex == 2)
        {
            alpha = 0.30;
            procAttackAlpha = 0.75;
            procReleaseAlpha = 0.18;
        }
        else
        {
            alpha = 0.15;
            procAttackAlpha = 0.60;
            procReleaseAlpha = 0.08;
        }
    }

    private static Label LabelText(string s)
    {
        return new Label { Text = s, AutoSize = true, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Silver, Padding = new Padding(10, 5, 2, 0) };
    }

    /// <summary>
    /// Zeroes both averages and repeats the Shown sequence, so the graph restarts at the current
    /// processor count. Clearing lastProc makes the next UpdateProcessInfo report 0% for the
    /// selected process until a second reading exists.
    /// </summary>
    private void ResetHistory()
    {
        Array.Clear(smooth, 0, smooth.Length);
        Array.Clear(procSmooth, 0, procSmooth.Length);
        sampler.Initialize();
        processCpu.Reset();
        cpuTopology = CpuTopologyUtil.Query(sampler.ProcessorCount);
        graph.Reset(sampler.ProcessorCount);
        graph.SetTopology(cpuTopology, cpuTopologyMode);
        graph.SetProcessThresholds(procThresholdPct, procSeriousPct);
        graph.SetTotalThresholds(40.0f, 60.0f);
        lastProc = "";
        lastProcCpu = TimeSpan.Zero;
        lastProcTime = DateTime.UtcNow;
        UpdateProcessInfo();
    }

    private void TickSample()
    {
        float[] raw = sampler.Sample();
        if (smooth.Length != raw.Length)
            smooth = new float[raw.Length];

        // Exponential average: with alpha 0.30, a previous value of 50 and a raw value of 100 give
        // 65.
        for (int i = 0; i < raw.Length; i++)
            smooth[i] = (float)(smooth[i] * (1.0 - alpha) + raw[i] * alpha);

        // The status line is rebuilt first, so the " | top " suffix below is added to fresh text,
        // and the selection fields the fallback reads are current.
        UpdateProcessInfo();

        float[] processCore = etw.SampleProcessCorePercent(sampleMs, sampler.ProcessorCount);
        ApplySelectedAffinityFallback(processCore, smooth);
        string top = etw.GetTopCoreSummary(5, 10.0f);
        // The IndexOf check keeps the suffix from being added twice when the status text was not
        // rebuilt this tick.
        if (top.Length > 0 && status.Text.IndexOf(" | top ") < 0)
            status.Text = status.Text + " | top " + top;

        if (procSmooth.Length != processCore.Length)
            procSmooth = new float[processCore.Length];

        for (int i = 0; i < processCore.Length; i++)
        {
            // Rising values use the attack weight and falling ones the release weight. With
            // "Medium", 0 to 40 jumps to 30, while 40 to 0 only drops to 32.8.
            double a = (processCore[i] >= procSmooth[i]) ? procAttackAlpha : procReleaseAlpha;
            procSmooth[i] = (float)(procSmooth[i] * (1.0 - a) + processCore[i] * a);
            // Snapping small values to zero lets a slow release actually reach zero instead of
            // leaving a faint trail.
            if (procSmooth[i] < 0.15f)
                procSmooth[i] = 0.0f;
        }

        graph.SetValues(smooth, sampler.LastOverallPercent, status.Text, procSmooth, etw.GetTopNames(), etw.GetTopPercents());
        UpdateTopProcessList();
    }

    /// <summary>
    /// Runs from the debounce timer. An empty box closes the list and clears the selection through
    /// UpdateProcessInfo. Otherwise the items are refilled with up to 20 ranked candidates, and the
    /// lookup runs on the final text.
    /// </summary>
    private void UpdateProcessDropDown()
    {
        if (updatingProcessDropDown)
            return;

        string query = processFilter.Text ?? "";
        if (query.Trim().Length == 0)
        {
            processFilter.DroppedDown = false;
            UpdateProcessInfo();
            return;
        }

        try
        {
            string[] candidates = BuildProcessCandidateList(query, 20);

            updatingProcessDropDown = true;
            // Refilling the items of an editable combo can disturb its text and caret, so the
            // typed query and caret position are restored afterwards under the guard.
            int selectionStart = processFilter.SelectionStart;

            processFilter.BeginUpdate();
            processFilter.Items.Clear();
            for (int i = 0; i < candidates.Length; i++)
                processFilter.Items.Add(candidates[i]);
            processFilter.EndUpdate();

            processFilter.Text = query;
            processFilter.SelectionStart = Math.Min(selectionStart, processFilter.Text.Length);
            processFilter.SelectionLength = 0;

            // The list opens only while the box has focus, so a debounce ending after focus has
            // moved away does not pop it up.
            if (candidates.Length > 0 && processFilter.Focused)
            {
                processFilter.DroppedDown = true;
            }
            else
            {
                processFilter.DroppedDown = false;
            }

        }
        catch (Exception ex)
        {
            status.Text = "search error: " + ex.Message;
        }
        finally
        {
            // The guard is cleared even after an error, so later typing still triggers searches.
            updatingProcessDropDown = false;
        }

        UpdateProcessInfo();
    }

    /// <summary>
    /// Scores each cached process with additive rules, so an exact name match also earns the prefix
    /// and substring bonuses (1000+850+650). If every word of the query appears in name plus title,
    /// it adds 300 plus 30 per word. Any positive score with a window title earns 40 more. Example:
    /// "note" against "notepad", with a title lacking "note", scores 850+650+330+40 = 1870.
    /// </summary>
    private string[] BuildProcessCandidateList(string query, int limit)
    {
        string q = Normalize(query);
        // Process names carry no ".exe", so the suffix is removed to let "notepad.exe" match
        // "notepad".
        if (q.EndsWith(".exe"))
            q = q.Substring(0, q.Length - 4);

        EnsureProcessCache(false);
        // Splitting also on '|' lets a pasted candidate line such as "name.exe | pid 12 | title"
        // still be matched word by word.
        string[] parts = q.Split(new char[] { ' ', '_', '-', '.', '\\', '/', '|' }, StringSplitOptions.RemoveEmptyEntries);

        List<ScoredSnapshot> scored = new List<ScoredSnapshot>();

        for (int i = 0; i < processCache.Count; i++)
        {
            ProcessSnapshot p = processCache[i];
            string name = Normalize(p.Name);
            string title = Normalize(p.Title);
            string all = name + " " + title;

            int score = 0;
            if (name == q) score += 1000;
            if (name.StartsWith(q)) score += 850;
            if (name.Contains(q)) score += 650;
            if (title.Contains(q)) score += 400;

            if (parts.Length > 0)
            {
                bool all_ok = true;
                for (int j = 0; j < parts.Length; j++)
                {
                    if (!all.Contains(parts[j]))
                    {
                        all_ok = false;
                        break;
                    }
                }

                if (all_ok)
                    score += 300 + parts.Length * 30;
            }

            if (score > 0 && p.Title.Length > 0)
                score += 40;

            if (score > 0)
                scored.Add(new ScoredSnapshot(p, score));
        }

        // Ranked by score, with ties ordered by name; Math.Max keeps at least one result even if
        // the limit is zero.
        return scored
            .OrderByDescending(delegate(ScoredSnapshot x) { return x.Score; })
            .ThenBy(delegate(ScoredSnapshot x) { return x.Item.Name; })
            .Take(Math.Max(1, limit))
            .Select(delegate(ScoredSnapshot x) { return FormatCandidate(x.Item); })
            .ToArray();
    }

    /// <summary>
    /// Reuses the snapshot for up to two seconds unless forced or empty. Otherwise it builds a
    /// fresh list of id, name and window title, disposing each Process object it read. The cache is
    /// replaced as a whole list rather than edited.
    /// </summary>
    private void EnsureProcessCache(bool force)
    {
        if (!force && (DateTime.UtcNow - processCacheTime).TotalMilliseconds < 2000 && processCache.Count > 0)
            return;

        List<ProcessSnapshot> next = new List<ProcessSnapshot>();
        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                string title = "";
                try
                {
                    // The title is read in its own try, so a process whose title can't be read is
                    // still listed with an empty title.
                    title = p.MainWindowTitle;
                }
                catch
                {
                    title = "";
                }

                next.Add(new ProcessSnapshot(p.Id, p.ProcessName, title));
            }
            catch
            {
                // Procesos terminándose o sin permisos.
            }
            finally
            {
                try
                {
                    p.Dispose();
                }
                catch
                {
                }
            }
        }

        processCache = next;
        processCacheTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Produces "name.exe | pid N", plus " | title" when one exists; the "pid N" part is what
    /// TryParsePid reads back when the line is chosen.
    /// </summary>
    private static string FormatCandidate(ProcessSnapshot p)
    {
        string line = p.Name + ".exe | pid " + p.Id;
        if (!String.IsNullOrEmpty(p.Title))
            line += " | " + p.Title;
        return line;
    }

    /// <summary>
    /// Resolves the box text to a process, records its affinity and CPU share for the overlay, and
    /// rebuilds the status line. Every failure path clears the same four selection fields and tells
    /// the trace monitor and the graph that nothing is selected.
    /// </summary>
    private void UpdateProcessInfo()
    {
        if (updatingProcessDropDown)
            return;

        string query = processFilter.Text.Trim();
        if (query.Length == 0)
        {
            selectedPidForOverlay = 0;
            selectedAffinityMask = 0;
            selectedAffinityRestricted = false;
            selectedProcessMachinePct = 0.0;
            etw.SetSelectedPid(0);
            graph.SetAffinityMask(null, false);
            status.Text = "CPU total: " + sampler.LastOverallPercent.ToString("0.0") + "%" + etw.GetStatusSuffix();
            return;
        }

        try
        {
            MatchResult result = FindProcess(query);
            if (result.Process == null)
            {
                selectedPidForOverlay = 0;
                selectedAffinityMask = 0;
                selectedAffinityRestricted = false;
                selectedProcessMachinePct = 0.0;
                etw.SetSelectedPid(0);
                graph.SetAffinityMask(null, false);
                status.Text = query + ": not found | CPU total: " + sampler.LastOverallPercent.ToString("0.0") + "%";
                return;
            }

            Process p = result.Process;
            // The affinity counts as restricted when any core from 0 to ProcessorCount-1 is
            // missing from the mask. Example: on 8 cores, full is 0xFF, so a mask of 0x0F is
            // restricted and the overlay stays on cores 0 to 3.
            UInt64 mask = (UInt64)p.ProcessorAffinity.ToInt64();
            UInt64 full = FullMaskForCores(sampler.ProcessorCount);
            bool restricted = ((mask & full) != full);

            selectedPidForOverlay = p.Id;
            selectedAffinityMask = mask;
            selectedAffinityRestricted = restricted;
            etw.SetSelectedPid(p.Id);
            graph.SetAffinityMask(restricted ? mask : (UInt64?)null, restricted);

            double procPct = 0.0;
            DateTime now = DateTime.UtcNow;
            TimeSpan cpu = p.TotalProcessorTime;
            // Load is measured between two consecutive calls for the same pid: CPU-time delta over
            // wall-time delta, divided by logical processors. Example: 500 ms of CPU in 250 ms on
            // 8 CPUs gives 25% of the machine, shown as 2.00c. The first reading after a pid
            // change reports 0.
            if (lastProc == p.Id.ToString())
            {
                double wallMs = (now - lastProcTime).TotalMilliseconds;
                double cpuMs = (cpu - lastProcCpu).TotalMilliseconds;
                if (wallMs > 0)
                    procPct = 100.0 * cpuMs / wallMs / Math.Max(1, Environment.ProcessorCount);
            }
            selectedProcessMachinePct = procPct;
            lastProc = p.Id.ToString();
            lastProcCpu = cpu;
            lastProcTime = now;

            string affText = restricted ? "0x" + mask.ToString("X") : "ALL";
            string matchesText = result.TotalMatches > 1 ? " | matches " + result.TotalMatches : "";
            double eqCores = procPct * Math.Max(1, Environment.ProcessorCount) / 100.0;
            string overlayMode = restricted ? " | overlay aff" : " | overlay hot-est";
            status.Text = p.ProcessName + " pid " + p.Id + " | affinity " + affText + " | proc CPU " + procPct.ToString("0.0") + "% | eq " + eqCores.ToString("0.00") + "c" + overlayMode + matchesText + etw.GetStatusSuffix();

            // The Process returned by FindProcess belongs to this method and is disposed here.
            try { p.Dispose(); } catch { }
        }
        catch (Exception ex)
        {
            selectedPidForOverlay = 0;
            selectedAffinityMask = 0;
            selectedAffinityRestricted = false;
            selectedProcessMachinePct = 0.0;
            etw.SetSelectedPid(0);
            graph.SetAffinityMask(null, false);
            status.Text = "process error: " + ex.Message;
        }
    }

    /// <summary>
    /// Sets bits 0 to cores-1, so 4 gives 0xF. Counts of 64 or more return all bits, because C#
    /// masks a 64-bit shift count to six bits and 1UL &lt;&lt; 64 would give 1, not 0.
    /// </summary>
    private static UInt64 FullMaskForCores(int cores)
    {
        if (cores <= 0)
            return 0;
        if (cores >= 64)
            return UInt64.MaxValue;
        return (1UL << cores) - 1UL;
    }

    /// <summary>
    /// Tries an explicit "pid N" first; if that process is gone, it falls back to name matching.
    /// The name match ranks cached snapshots with the same scoring as the candidate list and opens
    /// the best one. The match count is every snapshot with a positive score. If the best process
    /// has exited since the snapshot, null is returned with a count of 0. The caller must dispose
    /// the returned Process.
    /// </summary>
    private MatchResult FindProcess(string query)
    {
        int pid = TryParsePid(query);
        if (pid > 0)
        {
            try
            {
                Process byPid = Process.GetProcessById(pid);
                return new MatchResult(byPid, 1);
            }
            catch
            {
                // fallback por nombre
            }
        }

        string q = Normalize(query);
        if (q.EndsWith(".exe"))
            q = q.Substring(0, q.Length - 4);

        EnsureProcessCache(false);
        string[] parts = q.Split(new char[] { ' ', '_', '-', '.', '\\', '/', '|' }, StringSplitOptions.RemoveEmptyEntries);
        List<ScoredSnapshot> scored = new List<ScoredSnapshot>();

        for (int i = 0; i < processCache.Count; i++)
        {
            ProcessSnapshot p = processCache[i];
            string name = Normalize(p.Name);
            string title = Normalize(p.Title);
            string all = name + " " + title;
            int score = 0;

            if (name == q) score += 1000;
            if (name.StartsWith(q)) score += 850;
            if (name.Contains(q)) score += 650;
            if (title.Contains(q)) score += 400;

            if (parts.Length > 0)
            {
                bool multi = true;
                for (int j = 0; j < parts.Length; j++)
                {
                    if (!all.Contains(parts[j]))
                    {
                        multi = false;
                        break;
                    }
                }

                if (multi)
                    score += 300 + parts.Length * 30;
            }

            if (score > 0 && p.Title.Length > 0)
                score += 40;

            if (score > 0)
                scored.Add(new ScoredSnapshot(p, score));
        }

        if (scored.Count == 0)
            return new MatchResult(null, 0);

        ScoredSnapshot best = scored
            .OrderByDescending(delegate(ScoredSnapshot x) { return x.Score; })
            .ThenBy(delegate(ScoredSnapshot x) { return x.Item.Name; })
            .First();

        try
        {
            return new MatchResult(Process.GetProcessById(best.Item.Id), scored.Count);
        }
        catch
        {
            return new MatchResult(null, 0);
        }
    }

    /// <summary>
    /// Finds the first "pid " case-insensitively, skips spaces and reads the digits that follow:
    /// "Foo.exe | PID  42" gives 42. "pid" with no digits gives -1, and "pid 0" gives 0, which
    /// callers treat as no pid since they test for values above zero.
    /// </summary>
    private static int TryParsePid(string s)
    {
        if (String.IsNullOrEmpty(s))
            return -1;

        string lower = s.ToLowerInvariant();
        int idx = lower.IndexOf("pid ");
        if (idx < 0)
            return -1;

        idx += 4;
        while (idx < lower.Length && lower[idx] == ' ')
            idx++;

        int value = 0;
        bool found = false;
        while (idx < lower.Length && Char.IsDigit(lower[idx]))
        {
            found = true;
            value = value * 10 + (lower[idx] - '0');
            idx++;
        }

        return found ? value : -1;
    }

    /// <summary>
    /// Null becomes empty, and trimming and invariant lowercasing let all name and title
    /// comparisons ignore case and surrounding spaces.
    /// </summary>
    private static string Normalize(string s)
    {
        if (s == null)
            return "";
        return s.Trim().ToLowerInvariant();
    }

    private static long SafeWorkingSet(Process p)
    {
        try { return p.WorkingSet64; } catch { return 0; }
    }
}
