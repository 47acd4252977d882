/*
 * Starts Stock Outbox: one window whose button checks for updates with a dialog, and a silent
 * check once the window is first shown. The library calls the updater's callbacks from a thread
 * of its own, so each one does its work on the window's thread.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

static class Program
{
    public const string CurrentVersion = "1.0.0";

    [STAThread]
    static void Main()
    {
        var language = CultureInfo.CurrentUICulture.Name;
        var window = new Form();
        window.Text = "Stock Outbox";
        var check = new Button();
        check.Text = "Check for Updates...";
        check.AutoSize = true;
        window.Controls.Add(check);
        // A disabled window is one made ready to close, so no new work starts in it.
        using (
            var updater = new Updater(
                () => (bool)window.Invoke((Func<bool>)(() =>
                {
                    window.Enabled = false;
                    return true;
                })),
                () => !window.IsDisposed && (bool)window.Invoke((Func<bool>)(() => !window.Enabled)),
                // Mono ignores Close on a disabled window.
                () => window.Invoke((Action)(() =>
                {
                    window.Enabled = true;
                    window.Close();
                })),
                () => window.Invoke((Action)(() => window.Enabled = true))
            )
        )
        {
            check.Click += (sender, e) => updater.Check(language);
            window.Shown += (sender, e) => updater.CheckAtLaunch(language);
            Application.Run(window);
        }
    }
}
