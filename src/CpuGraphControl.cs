/*
 * A WinForms control that paints per-CPU load as a header line, a mini line graph of averaged
 * history and a grid of boxes, one per displayed CPU. Callers push data through SetValues, which
 * copies the arrays, raises the per-CPU maxima, appends a snapshot to a history sized to the
 * control width, and invalidates. The other setters only store a value and invalidate. OnPaint
 * reads all of that state: BuildDisplayCpuList picks the CPUs that get boxes, and each box shows a
 * total bar, a max tick, threshold frames, an optional process trace and a top-process name. A
 * change in core count resets maxima and history.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

public sealed class CpuGraphControl : Control
{
    /// <summary>
    /// At least 1 after Reset; zero only before the first Reset or SetValues, and OnPaint then
    /// paints background only.
    /// </summary>
    private int cores;
    private int samples;
    private float overall;
    private ulong? affinityMask;
    private CpuTopologyInfo topology;
    private int topologyDisplayMode;
    private float[] values = new float[0];
    /// <summary>
    /// One cloned per-CPU snapshot per sample, oldest first; DrawMiniGraph plots each as its
    /// average.
    /// </summary>
    private readonly List<float[]> history = new List<float[]>();
    /// <summary>
    /// Highest value seen per CPU since the last Reset, drawn as the orange tick.
    /// </summary>
    private float[] max = new float[0];
    private float[] procValues = new float[0];
    private string[] topProcNames = new string[0];
    private float[] topProcPercents = new float[0];
    private string caption = "";
    private float procThresholdPct = 2.0f;
    private float procSeriousPct = 10.0f;
    private float totalWarnPct = 40.0f;
    private float totalHotPct = 60.0f;

    public CpuGraphControl()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(18, 20, 24);
        ForeColor = Color.Gainsboro;
    }

    /// <summary>
    /// Every per-CPU array is reallocated to the new length and zeroed, so maxima, process data and
    /// history all start over.
    /// </summary>
    public void Reset(int coreCount)
    {
        cores = Math.Max(1, coreCount);
        values = new float[cores];
        procValues = new float[cores];
        topProcNames = new string[cores];
        topProcPercents = new float[cores];
        max = new float[cores];
        samples = 0;
        history.Clear();
        Invalidate();
    }

    public void SetAffinityMask(ulong? mask)
    {
        affinityMask = mask;
        Invalidate();
    }

    /// <summary>
    /// With show false the stored mask becomes null, so no blue affinity frame is drawn whatever
    /// mask is passed.
    /// </summary>
    public void SetAffinityMask(ulong? mask, bool show)
    {
        affinityMask = show ? mask : (ulong?)null;
        Invalidate();
    }

    /// <summary>
    /// In OnPaint a process trace appears only at or above minPct and turns magenta with a thicker
    /// frame at or above seriousPct. The order of the two values is not checked.
    /// </summary>
    public void SetProcessThresholds(float minPct, float seriousPct)
    {
        procThresholdPct = minPct;
        procSeriousPct = seriousPct;
        Invalidate();
    }

    /// <summary>
    /// A box gets a red frame at hotPct or more, else a yellow one at warnPct or more.
    /// </summary>
    public void SetTotalThresholds(float warnPct, float hotPct)
    {
        totalWarnPct = warnPct;
        totalHotPct = hotPct;
        Invalidate();
    }

    public void SetTopology(CpuTopologyInfo info, int mode)
    {
        topology = info;
        topologyDisplayMode = mode;
        Invalidate();
    }

    public void SetValues(float[] newValues, float newOverall, string newCaption)
    {
        SetValues(newValues, newOverall, newCaption, null);
    }

    public void SetValues(float[] newValues, float newOverall, string newCaption, float[] newProcValues)
    {
        SetValues(newValues, newOverall, newCaption, newProcValues, null, null);
    }

    /// <summary>
    /// newValues must not be null, since its Length is read first. A different length calls Reset,
    /// which wipes maxima and history.
    /// </summary>
    public void SetValues(float[] newValues, float newOverall, string newCaption, float[] newProcValues, string[] newTopNames, float[] newTopPercents)
    {
        if (newValues.Length != cores)
        {
            Reset(newValues.Length);
        }

        // An empty array leaves Reset's one core, which is then shown as zero.
        values = newValues.Length == cores ? (float[])newValues.Clone() : new float[cores];
        // Optional arrays are used only when their length matches; otherwise they are replaced by
        // zeros or nulls, so a mismatched process array simply shows no trace.
        procValues = newProcValues != null && newProcValues.Length == values.Length ? (float[])newProcValues.Clone() : new float[values.Length];
        topProcNames = newTopNames != null && newTopNames.Length == values.Length ? (string[])newTopNames.Clone() : new string[values.Length];
        topProcPercents = newTopPercents != null && newTopPercents.Length == values.Length ? (float[])newTopPercents.Clone() : new float[values.Length];
        overall = newOverall;
        caption = newCaption;
        samples++;
        for (int i = 0; i < cores; i++)
        {
            max[i] = Math.Max(max[i], values[i]);
        }

        // The history keeps its own copy so each entry stays a fixed snapshot.
        history.Add((float[])values.Clone());
        const int historyMultiplier = 3;
        // One sample per 3 pixels of width with a floor of 20; e.g. Width 600 keeps 200 samples,
        // Width 30 keeps 20. Trimming drops the oldest from the front.
        int maxHistory = Math.Max(20, Width / historyMultiplier);
        while (history.Count > maxHistory)
        {
            history.RemoveAt(0);
        }

        Invalidate();
    }


    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.HighSpeed;
        g.Clear(BackColor);

        if (cores <= 0)
        {
            return;
        }

        using (SolidBrush text = new SolidBrush(Color.Gainsboro))
        using (Pen grid = new Pen(Color.FromArgb(40, 45, 54)))
        using (Pen affinity = new Pen(Color.FromArgb(240, 120, 90), 2.0f))
        using (Pen affinityActive = new Pen(Color.FromArgb(100, 200, 255), 2.0f))
        using (SolidBrush barBrush = new SolidBrush(Color.FromArgb(80, 170, 255)))
        using (SolidBrush maxMarker = new SolidBrush(Color.FromArgb(255, 170, 70)))
        using (Pen graph = new Pen(Color.FromArgb(90, 210, 140), 1.0f))
        {
            // Layout example: Height 400 gives miniH 100, y0 = 14+32+100+12 = 158 and a box area
            // height of 400-158-22 = 220; Width 800 gives width 776.
            int pad = 12;
            int top = 14;
            int graphHeight = 32;
            int miniH = Math.Max(70, Height / 4);
            int y0 = top + graphHeight + miniH + 12;
            int width = Width - pad * 2;
            int height = Height - y0 - 22;

            // In display mode 2 the SMT sibling logical CPUs are left out, so
            // each physical core gets one box. Other modes show every logical CPU.
            int[] displayCpus = BuildDisplayCpuList();
            int displayCount = Math.Max(1, displayCpus.Length);

            // At most 16 columns; e.g. 24 CPUs give 16 columns and 2 rows, boxW = 776/16 = 48 and
            // boxH = max(72, 220/2) = 110. The minimum sizes can push boxes past the area.
            int displayCols = displayCount <= 16 ? displayCount : 16;
            int displayRows = (int)Math.Ceiling(displayCount / (double)displayCols);
            int boxW = Math.Max(32, width / displayCols);
            int boxH = Math.Max(72, height / displayRows);

            g.DrawString("CoreScope  |  logical CPU: " + cores + (topology == null ? "" : " | physical: " + EffectivePhysicalCoreCount()) + (topologyDisplayMode == 2 ? (" | shown: " + displayCount) : "") + "  |  total: " + overall.ToString("0.0") + "%  |  " + caption, Font, text, pad, top);
            DrawMiniGraph(g, new Rectangle(pad, top + graphHeight, width, miniH), graph, grid);

            for (int di = 0; di < displayCount; di++)
            {
                // i is the logical CPU index and di the grid position; they differ only when mode
                // 2 has skipped siblings.
                int i = displayCpus[di];
                int x = di % displayCols;
                int y = di / displayCols;
                Rectangle box = new Rectangle(pad + x * boxW + 3, y0 + y * boxH + 3, boxW - 6, boxH - 6);
                // The bounds check lets a topology shorter than the CPU count treat the extra CPUs
                // as non-siblings.
                bool smtSibling = topology != null && i >= 0 && i < topology.IsSmtSibling.Length && topology.IsSmtSibling[i];
                Color fill = topologyDisplayMode == 1 && smtSibling ? Color.FromArgb(17, 20, 25) : Color.FromArgb(25, 28, 34);
                using (SolidBrush b = new SolidBrush(fill))
                using (Pen border = new Pen(Color.FromArgb(45, 50, 60)))
                {
                    g.FillRectangle(b, box);
                    g.DrawRectangle(border, box);
                }

                // Dim SMT sibling logical threads so the primary physical
                // core value stands out.
                if (topologyDisplayMode == 1 && smtSibling)
                {
                    using (Pen shade = new Pen(Color.FromArgb(70, 75, 85)))
                    {
                        for (int sx = box.X + 3; sx < box.Right; sx += 8)
                        {
                            g.DrawLine(shade, sx, box.Y + 3, sx + 10, box.Bottom - 3);
                        }
                    }
                }

                // CPU0 and CPU1 always get the orange frame, independent of the affinity mask.
                bool mandatory = i < 2;
                // The i < 64 check matters because C# masks a ulong shift count to 6 bits, so 1UL
                // << 64 would test bit 0 again.
                bool affSelected = affinityMask.HasValue && i < 64 && ((affinityMask.Value & (1UL << i)) != 0);
                // Hot is checked first, so at most one of the two threshold frames is drawn.
                if (values[i] >= totalHotPct)
                {
                    using (Pen totalHot = new Pen(Color.FromArgb(255, 80, 60), 3.0f))
                    {
                        g.DrawRectangle(totalHot, new Rectangle(box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2));
                    }
                }
                else if (values[i] >= totalWarnPct)
                {
                    using (Pen totalWarn = new Pen(Color.FromArgb(255, 205, 80), 2.0f))
                    {
                        g.DrawRectangle(totalWarn, new Rectangle(box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2));
                    }
                }

                if (mandatory)
                {
                    g.DrawRectangle(affinity, box);
                }
                if (affSelected)
                {
                    g.DrawRectangle(affinityActive, new Rectangle(box.X + 2, box.Y + 2, box.Width - 4, box.Height - 4));
                }

                int barMargin = 7;
                // The frame leaves 22 px above for the label and 22 below for the percent text.
                Rectangle barFrame = new Rectangle(box.X + barMargin, box.Y + 22, box.Width - barMargin * 2, box.Height - 44);
                // E.g. a 66 px frame at 50% gives a 33 px bar; Clamp keeps values outside 0..100
                // within the frame.
                int barH = (int)(barFrame.Height * Clamp(values[i], 0, 100) / 100.0f);
                Rectangle bar = new Rectangle(barFrame.X, barFrame.Bottom - barH, barFrame.Width, barH);
                g.FillRectangle(barBrush, bar);

                // Optional process trace is drawn alongside the total-CPU bar,
                // so it never changes the total-CPU measurement.
                float procPct = procValues != null && i < procValues.Length ? procValues[i] : 0.0f;
                if (procPct >= procThresholdPct)
                {
                    Color procColor = procPct >= procSeriousPct ? Color.FromArgb(255, 70, 190) : Color.FromArgb(90, 230, 140);
                    // The process bar takes the right quarter of the frame, at least 4 px wide,
                    // over the total bar.
                    int miniW = Math.Max(4, barFrame.Width / 4);
                    int procH = (int)(barFrame.Height * Clamp(procPct, 0, 100) / 100.0f);
                    Rectangle pbar = new Rectangle(barFrame.Right - miniW, barFrame.Bottom - procH, miniW, procH);
                    using (SolidBrush pb = new SolidBrush(procColor))
                    {
                        g.FillRectangle(pb, pbar);
                    }
                    using (Pen proc = new Pen(procColor, procPct >= procSeriousPct ? 3 : 2))
                    {
                        g.DrawRectangle(proc, new Rectangle(box.X + 4, box.Y + 4, box.Width - 8, box.Height - 8));
                    }
                    using (SolidBrush pt = new SolidBrush(procColor))
                    {
                        g.DrawString(procPct.ToString("0") + "%", Font, pt, box.Right - 34, box.Y + 4);
                    }
                }
                g.DrawRectangle(grid, barFrame);

                // The tick is 2 px tall at the height of the highest value seen since Reset.
                int maxY = barFrame.Bottom - (int)(barFrame.Height * Clamp(max[i], 0, 100) / 100.0f);
                g.FillRectangle(maxMarker, barFrame.X, maxY, barFrame.Width, 2);

                // Colour priority is CPU0/CPU1 first, then SMT sibling, then the default.
                using (SolidBrush labelBrush = new SolidBrush(mandatory ? Color.FromArgb(255, 170, 140) : (smtSibling ? Color.FromArgb(165, 175, 190) : Color.Gainsboro)))
                {
                    string label = "CPU" + i;
                    if (topology != null && i < topology.CoreIndex.Length)
                    {
                        // E.g. logical CPU 3 on physical core 1 as a sibling reads "CPU3 P1s".
                        label += " P" + topology.CoreIndex[i] + (smtSibling ? "s" : "");
                    }
                    g.DrawString(label, Font, labelBrush, box.X + 5, box.Y + 4);
                }
                g.DrawString(values[i].ToString("0") + "%", Font, text, box.X + 5, box.Bottom - 20);

                // Show the top process name and its estimated percentage INSIDE the
                // CPU block. The percentage is the same 100% scale as the CPU bar.
                float topPct = topProcPercents != null && i < topProcPercents.Length ? topProcPercents[i] : 0.0f;
                string topName = topProcNames != null && i < topProcNames.Length && topProcNames[i] != null ? topProcNames[i] : "";
                // Uses a fixed 10% cutoff, separate from procThresholdPct.
                if (topPct >= 10.0f && topName.Length > 0)
                {
                    string shortName = ShortProcName(topName);
                    using (SolidBrush tpt = new SolidBrush(Color.FromArgb(255, 220, 120)))
                    {
                        g.DrawString(shortName, Font, tpt, box.X + 5, box.Bottom - 38);
                        g.DrawString(topPct.ToString("0") + "%", Font, tpt, box.Right - 34, box.Bottom - 20);
                    }
                }
            }

            using (SolidBrush helpBrush = new SolidBrush(Color.FromArgb(180, 185, 195)))
            {
                g.DrawString("orange frame: CPU0/CPU1   blue: restricted affinity   yellow/red frame: total hot, green/magenta: selected process estimate/trace, yellow text: top process   orange tick: max, P=physical core, s=SMT sibling", Font, helpBrush, pad, Height - 20);
            }
        }
    }

    private static float Clamp(float v, float min, float max)
    {
        return v < min ? min : (v > max ? max : v);
    }

    /// <summary>
    /// Returns the highest CoreIndex plus one, e.g. {0,0,1,1} gives 2; with no usable map it
    /// returns the logical count.
    /// </summary>
    private int EffectivePhysicalCoreCount()
    {
        if (topology == null || topology.CoreIndex == null || topology.CoreIndex.Length == 0)
        {
            return cores;
        }
        int maxCore = -1;
        for (int i = 0; i < topology.CoreIndex.Length; i++)
        {
            if (topology.CoreIndex[i] > maxCore)
            {
                maxCore = topology.CoreIndex[i];
            }
        }
        int physical = maxCore + 1;
        // E.g. 8 logical CPUs all mapped to core 0 give 8/2 = 4.
        if (physical <= 1 && cores >= 4 && (cores % 2) == 0)
        {
            // Conservative fallback for SMT pairs when the map reports a single core.
            physical = cores / 2;
        }
        return Math.Max(1, physical);
    }

    /// <summary>
    /// In mode 2 SMT siblings are dropped. If that would leave nothing, every CPU is listed
    /// instead, so OnPaint always gets at least one box.
    /// </summary>
    private int[] BuildDisplayCpuList()
    {
        List<int> list = new List<int>();
        for (int i = 0; i < cores; i++)
        {
            bool sibling = topology != null && i < topology.IsSmtSibling.Length && topology.IsSmtSibling[i];
            if (topologyDisplayMode != 2 || !sibling)
            {
                list.Add(i);
            }
        }
        if (list.Count == 0)
        {
            for (int i = 0; i < cores; i++)
            {
                list.Add(i);
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Strips a trailing ".exe" in any case and keeps at most 7 characters, e.g. "explorer.exe"
    /// becomes "explore".
    /// </summary>
    private static string ShortProcName(string name)
    {
        if (name == null)
        {
            return "";
        }
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(0, name.Length - 4);
        }
        return name.Length > 7 ? name.Substring(0, 7) : name;
    }

    private void DrawMiniGraph(Graphics g, Rectangle r, Pen graphPen, Pen gridPen)
    {
        using (SolidBrush background = new SolidBrush(Color.FromArgb(14, 16, 20)))
        {
            g.FillRectangle(background, r);
        }
        g.DrawRectangle(gridPen, r);
        // Three inner grid lines at 25%, 50% and 75% of the height.
        for (int s = 1; s < 4; s++)
        {
            int y = r.Top + s * r.Height / 4;
            g.DrawLine(gridPen, r.Left, y, r.Right, y);
        }
        // A line needs two points, so the first sample after Reset draws only the grid.
        if (history.Count < 2)
        {
            return;
        }
        int n = history.Count;
        PointF[] points = new PointF[n];
        for (int i = 0; i < n; i++)
        {
            float avg = history[i].Length == 0 ? 0 : history[i].Average();
            // Points spread evenly across the width, e.g. 3 samples over a 101 px width sit at
            // offsets 0, 50 and 100.
            float x = r.Left + i * (r.Width - 1.0f) / (n - 1);
            // An average of 50% in a 100 px rectangle lands 50 px above the bottom.
            float y = r.Bottom - avg * r.Height / 100.0f;
            points[i] = new PointF(x, y);
        }
        g.DrawLines(graphPen, points);
    }
}
