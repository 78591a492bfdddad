/*
 * Saves a form's normal-state bounds and maximized flag to a per-user text file and restores them
 * at start, fitting the saved rectangle onto a screen that still shows enough of it. The file
 * holds five integers separated by '|' in the order x, y, width, height, maximized; Save writes
 * them and Restore reads them back in that order. A missing file or malformed data leaves the
 * form's own defaults in place, and every error is swallowed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

public static class WindowStateStore {
    private static string SettingsPath {
        get {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CoreScope");
            return Path.Combine(root, "window_state.txt");
        }
    }

    public static void Restore(Form form) {
        try {
            if (!File.Exists(SettingsPath)) {
                return;
            }

            string[] parts = File.ReadAllText(SettingsPath).Split('|');
            // Fewer than five fields cannot be used; extra fields are ignored.
            if (parts.Length < 5) {
                return;
            }

            int x, y, width, height, maximized;
            if (!int.TryParse(parts[0], out x) ||
                !int.TryParse(parts[1], out y) ||
                !int.TryParse(parts[2], out width) ||
                !int.TryParse(parts[3], out height) ||
                !int.TryParse(parts[4], out maximized)) {
                return;
            }

            // Saved sizes are never allowed below the form's minimum size.
            width = Math.Max(form.MinimumSize.Width, width);
            height = Math.Max(form.MinimumSize.Height, height);

            Rectangle desired = new Rectangle(x, y, width, height);
            Rectangle target = Rectangle.Empty;
            bool found = false;

            // The first screen whose working area overlaps the saved rectangle by at least 80 by
            // 60 pixels is chosen as the target.
            foreach (Screen screen in Screen.AllScreens) {
                Rectangle overlap = Rectangle.Intersect(desired, screen.WorkingArea);
                if (overlap.Width >= 80 && overlap.Height >= 60) {
                    target = screen.WorkingArea;
                    found = true;
                    break;
                }
            }

            // With no such screen, the size is capped to the primary working area and centred
            // there; for example width 800 in a 1920-wide area gives x = left + 560.
            if (!found) {
                Rectangle primary = Screen.PrimaryScreen.WorkingArea;
                width = Math.Min(width, primary.Width);
                height = Math.Min(height, primary.Height);
                x = primary.Left + Math.Max(0, (primary.Width - width) / 2);
                y = primary.Top + Math.Max(0, (primary.Height - height) / 2);
                desired = new Rectangle(x, y, width, height);
            } else {
                // Otherwise the size is capped to the target area and the position clamped so the
                // whole window stays inside it.
                width = Math.Min(width, target.Width);
                height = Math.Min(height, target.Height);
                x = Math.Max(target.Left, Math.Min(x, target.Right - width));
                y = Math.Max(target.Top, Math.Min(y, target.Bottom - height));
                desired = new Rectangle(x, y, width, height);
            }

            // A Manual start position is needed for the assigned Bounds to decide where the form
            // first appears.
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = desired;
            if (maximized != 0) {
                form.WindowState = FormWindowState.Maximized;
            }
        } catch {
            // Ignore saved-state failures.
        }
    }

    public static void Save(Form form) {
        try {
            // While minimized or maximized, RestoreBounds gives the normal-state rectangle, so the
            // saved size is the one to restore to.
            Rectangle bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            string root = Path.GetDirectoryName(SettingsPath);
            if (!Directory.Exists(root)) {
                Directory.CreateDirectory(root);
            }

            int maximized = form.WindowState == FormWindowState.Maximized ? 1 : 0;
            string payload = bounds.X + "|" + bounds.Y + "|" + bounds.Width + "|" + bounds.Height + "|" + maximized;
            File.WriteAllText(SettingsPath, payload);
        } catch {
            // Ignore saved-state failures.
        }
    }
}
