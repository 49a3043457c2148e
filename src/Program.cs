/*
 * Starts the WinForms app. With "--smoke-test" it fetches an icon over HTTPS, builds the main form
 * without showing it, and writes the byte count and memory use, or the exception text, to
 * smoke-result.txt beside the executable, returning 0 or 1. Otherwise a named mutex lets only one
 * instance run per session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BoatAppNative {
    internal static class Program {
        [STAThread]
        static int Main(string[] args) {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length > 0 && args[0] == "--smoke-test") {
                // Reading form.Handle forces the window to be created, so the memory figures
                // include it; dividing by 1048576 gives MiB, e.g. 52428800 bytes prints "50.0".
                try { using (var api = new Api(Api.Server)) { var bytes = api.Bytes("/static/boat-icon.svg", "GET", null).GetAwaiter().GetResult(); using (var form = new MainForm(api, true)) { var handle = form.Handle; var process = Process.GetCurrentProcess(); process.Refresh(); File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smoke-result.txt"), "Native WinForms; HTTPS bytes=" + bytes.Length + "; working set MiB=" + (process.WorkingSet64 / 1048576.0).ToString("F1") + "; private MiB=" + (process.PrivateMemorySize64 / 1048576.0).ToString("F1")); } return 0; } }
                catch (Exception error) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smoke-result.txt"), error.ToString()); return 1; }
            }
            // first is false when another process in this session already owns the mutex; the
            // using keeps it owned until Application.Run returns.
            bool first; using (var mutex = new Mutex(true, @"Local\BoatAppNative", out first)) { if (!first) { MessageBox.Show("BoatApp уже запущен.", "BoatApp"); return 0; } using (var api = new Api(Api.Server)) using (var form = new MainForm(api, true)) Application.Run(form); }
            return 0;
        }
    }
}
