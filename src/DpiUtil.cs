/*
 * Turns on per-monitor DPI awareness for the process, trying the newest Windows API first and
 * stepping down to older ones whenever a call fails or throws, and ending with system-wide
 * awareness.
 */
using System;
using System.Runtime.InteropServices;

public static class DpiUtil {
    private static readonly IntPtr DpiAwarenessContextPerMonitorAwareV2 = new IntPtr(-4);
    private const int ProcessPerMonitorDpiAware = 2;

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

    [DllImport("shcore.dll")]
    private static extern int SetProcessDpiAwareness(int value);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    public static void Enable() {
        try {
            if (SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2)) {
                return;
            }
        } catch {
            // Fall through to older APIs.
        }

        try {
            // A return of 0 (S_OK) means success; any other HRESULT moves on to the last option.
            if (SetProcessDpiAwareness(ProcessPerMonitorDpiAware) == 0) {
                return;
            }
        } catch {
            // Fall through.
        }

        try {
            SetProcessDPIAware();
        } catch {
            // No DPI awareness available.
        }
    }
}
