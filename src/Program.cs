/*
 * Runs either a one-shot snapshot or a single-instance tray app: a named mutex detects an existing
 * instance, and a named event lets later launches ask that instance to show its window.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    static void Main(string[] args) {
        // Snapshot mode returns before the mutex is taken, so it can run beside a tray instance.
        if (args.Length == 2 && args[0] == "--snapshot") {
            Application.EnableVisualStyles();
            using (var app = new TrayApp(false)) app.Snapshot(args[1]);
            return;
        }
        using (var single = new Mutex(true, "ow-club-uploader", out var first)) {
            using (var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "ow-club-uploader-show")) {
                // A later launch wakes the running instance and exits.
                if (!first) { showSignal.Set(); return; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Store.Load();
                Api.LoadSession();
                var app = new TrayApp(args.Contains("--startup"));
                // The signal wait blocks on this background thread, and Invoke runs ShowWindow on
                // the form's UI thread.
                new Thread(() => {
                    while (showSignal.WaitOne()) app.Invoke((Action)app.ShowWindow);
                }) { IsBackground = true }.Start();
                Application.Run(app);
            }
        }
    }
}
