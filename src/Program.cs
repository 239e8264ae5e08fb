/*
 * Starts the driver installer. It sends unresolved assembly loads to a data folder and routes a
 * single worker argument to the GPU child. Otherwise it holds a named mutex so only one instance
 * runs. It then checks admin rights, license acceptance and the mandatory update, in that order,
 * before showing the main form.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace DriverBox {
    internal static class Program {
        private const string SingleInstanceName = @"Global\DriverBox.SingleInstance";

        [STAThread]
        static void Main(string[] args) {
            // Registered first so the child-process branch can also load its dependencies from the
            // data folder.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromData;
            // The Vulkan test's child process: no window, no mutex, only the stdin/stdout exchange.
            if (args.Length == 1 && args[0] == GpuWorker.Argument) Environment.Exit(GpuWorker.ChildMain());

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool isNewInstance;
            Mutex mutex;
            try {
                mutex = new Mutex(true, SingleInstanceName, out isNewInstance);
            } catch {
                // If creating the Global-prefixed mutex throws, a plain name is tried, which
                // limits the check to the current session.
                mutex = new Mutex(true, "DriverBox.SingleInstance", out isNewInstance);
            }

            using (mutex) {
                if (!isNewInstance) {
                    MessageBox.Show("DriverBox уже запущен.", "DriverBox", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                try {
                    RunApplication();
                } finally {
                    // Release failures are ignored; the using block still closes the handle.
                    try { mutex.ReleaseMutex(); } catch { }
                }
            }
        }

        private static void RunApplication() {
            if (!IsAdmin()) {
                MessageBox.Show(
                    "Нужны права администратора, чтобы ставить драйверы.",
                    "Установщик драйверов",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            // A false result from either check ends the program before any form is created.
            if (!LicenseAgreement.EnsureAccepted()) return;

            if (!AppUpdate.EnforceMandatoryUpdate()) return;

            var form = new MainForm();
            // Tracking starts only after the form is constructed, and Stop runs even if Run
            // throws.
            UsageTracker.Start();
            try {
                Application.Run(form);
            } finally {
                UsageTracker.Stop();
            }
        }

        private static Assembly ResolveFromData(object sender, ResolveEventArgs args) {
            try {
                var name = new AssemblyName(args.Name).Name;
                // Satellite requests such as "Foo.resources" return null and are never looked up
                // as data\Foo.resources.dll.
                if (string.IsNullOrEmpty(name) || name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                    return null;
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
                var path = Path.Combine(dir, name + ".dll");
                if (File.Exists(path)) return Assembly.LoadFrom(path);
            } catch {}
            // Any exception or missing file reports the assembly as unresolved.
            return null;
        }

        private static bool IsAdmin() {
            try {
                var id = WindowsIdentity.GetCurrent();
                var p = new WindowsPrincipal(id);
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            } catch { return false; }
        }
    }
}
