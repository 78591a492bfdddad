/*
 * Entry point that enables DPI awareness before any window exists, then runs MainForm on an STA
 * thread.
 */
using System;
using System.Windows.Forms;

public static class Program {
    [STAThread]
    public static void Main() {
        DpiUtil.Enable();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
