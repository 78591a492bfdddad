using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms, the trace session and the made-up topology folder are process-wide, so the tests run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestSupport
{
    private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    static TestSupport()
    {
        // The saved window place goes to a folder of the tests' own, not the user's.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempFolder());
    }

    public static T Get<T>(object target, string field)
    {
        return (T)target.GetType().GetField(field, AnyMember).GetValue(target);
    }

    public static void Set(object target, string field, object value)
    {
        target.GetType().GetField(field, AnyMember).SetValue(target, value);
    }

    public static object Call(object target, string method, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        return type.GetMethod(method, AnyMember).Invoke(target is Type ? null : target, args);
    }

    /// <summary>Shows a MainForm, so that its Shown handler starts sampling.</summary>
    public static MainForm ShowMainForm()
    {
        MainForm form = new MainForm();
        form.Show();
        Pump(300);
        return form;
    }

    /// <summary>Runs the message loop, and with it the form's timers, for the given time.</summary>
    public static void Pump(int ms)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public const string BusyName = "sha1sum";

    /// <summary>Runs the body beside a child process that keeps one CPU busy, and ends the child.</summary>
    public static void WithBusyChild(Action<Process> body)
    {
        using (Process child = Process.Start(new ProcessStartInfo(BusyName, "/dev/zero") { UseShellExecute = false }))
        {
            try
            {
                body(child);
            }
            finally
            {
                child.Kill();
            }
        }
    }

    /// <summary>Where WindowStateStore keeps the window place: under the tests' own folder.</summary>
    public static string SettingsFolder()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CoreScope");
    }

    public static string TempFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "cpumonitor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Writes cpuN/topology/thread_siblings_list for each given list, one per logical CPU, and
    /// points the kernel32 stand-in at it.
    /// </summary>
    public static void UseTopology(params string[] siblingLists)
    {
        string root = TempFolder();
        for (int i = 0; i < siblingLists.Length; i++)
        {
            string folder = Path.Combine(root, "cpu" + i, "topology");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "thread_siblings_list"), siblingLists[i] + "\n");
        }
        Environment.SetEnvironmentVariable("KERNEL32_STUB_CPU_DIR", root);
    }

    public static void UseMachineTopology()
    {
        Environment.SetEnvironmentVariable("KERNEL32_STUB_CPU_DIR", null);
    }
}
