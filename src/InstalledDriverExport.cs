/*
 * Copies third-party driver packages that devices currently use into driverDir\exported, skipping
 * those the known catalog already holds. FindCurrentPublishedInfs lists oem*.inf names from WMI.
 * Each one is parsed from the Windows INF folder and checked against a DriverPackageIndex, and the
 * rest are exported with pnputil into fresh per-package folders. Failures inside the export step
 * are collected in the result instead of stopping the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;

namespace DriverBox
{
    /// <summary>
    /// Each examined package adds to Found and then to exactly one of Skipped, Exported or Errors,
    /// so a returned result has Found equal to their sum.
    /// </summary>
    internal sealed class DriverExportResult
    {
        public int Found;
        public int Exported;
        public int Skipped;
        public List<string> Errors = new List<string>();
    }

    // Exports only third-party (oemNN.inf) packages currently in use by devices.
    internal static class InstalledDriverExport
    {
        public static DriverExportResult ExportMissing(string driverDir, IList<InfPackage> known, Action<string> progress)
        {
            var result = new DriverExportResult();
            var current = FindCurrentPublishedInfs();
            var index = new DriverPackageIndex(known ?? new List<InfPackage>());
            var destination = Path.Combine(driverDir, "exported");
            Directory.CreateDirectory(destination);

            int n = 0;
            foreach (var inf in current)
            {
                n++;
                InfPackage package;
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", inf);
                // A missing or unreadable INF yields null; such a package cannot be matched
                // against the catalog and is always exported.
                try { package = File.Exists(path) ? InfParser.Read(path) : null; }
                catch { package = null; }

                result.Found++;
                if (package != null && package.HardwareIds != null && package.HardwareIds.Count > 0 && AlreadyInCatalog(index, package))
                {
                    result.Skipped++;
                    continue;
                }

                var folder = UniqueFolder(destination, inf);
                Directory.CreateDirectory(folder);
                if (progress != null)
                    progress("На флешку " + n + "/" + current.Count + ": " + inf);
                try
                {
                    RunPnpUtil("/export-driver \"" + inf + "\" \"" + folder + "\"");
                    // An exit code of 0 alone is not treated as success; the folder must also
                    // contain at least one file.
                    if (!HasFiles(folder))
                        throw new IOException("pnputil не создал файлы пакета.");
                    result.Exported++;
                }
                catch (Exception ex)
                {
                    result.Errors.Add(inf + ": " + ex.Message);
                    // The folder is removed so a failed export leaves no partial package in the
                    // exported tree.
                    try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
                    catch { }
                }
            }
            return result;
        }

        private static HashSet<string> FindCurrentPublishedInfs()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names are kept only if they start with "oem" and end in ".inf", ignoring case; the
            // HashSet collapses devices sharing one package into a single entry.
            using (var searcher = new ManagementObjectSearcher("SELECT InfName FROM Win32_PnPSignedDriver"))
            using (var rows = searcher.Get())
                foreach (ManagementObject row in rows)
                {
                    var value = Convert.ToString(row["InfName"]);
                    if (!string.IsNullOrWhiteSpace(value) && value.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
                        && value.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                        result.Add(Path.GetFileName(value));
                }
            return result;
        }

        private static bool AlreadyInCatalog(DriverPackageIndex index, InfPackage package)
        {
            foreach (var hardwareId in package.HardwareIds)
            {
                // Each hardware id is looked up separately; one id whose best catalog match is the
                // same package is enough to skip the export.
                var found = index.FindBest(new string[] { hardwareId });
                if (found != null && SamePackage(found, package))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Provider must match ignoring case, with null treated as empty. Version and date are
        /// compared only when both sides have them, and dates by day only. Example: same provider,
        /// one version missing, same day means the same package.
        /// </summary>
        private static bool SamePackage(InfPackage left, InfPackage right)
        {
            if (left == null || right == null)
                return false;
            if (!string.Equals(left.Provider ?? "", right.Provider ?? "", StringComparison.OrdinalIgnoreCase))
                return false;
            if (left.Version != null && right.Version != null && left.Version != right.Version)
                return false;
            if (left.Date.HasValue && right.Date.HasValue && left.Date.Value.Date != right.Date.Value.Date)
                return false;
            return true;
        }

        private static bool HasFiles(string folder)
        {
            try { return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// "oem12.inf" gives "oem12", then "oem12-2", "oem12-3" and so on while earlier names
        /// already exist.
        /// </summary>
        private static string UniqueFolder(string root, string infName)
        {
            var name = Path.GetFileNameWithoutExtension(infName);
            var candidate = Path.Combine(root, name);
            int n = 2;
            while (Directory.Exists(candidate))
                candidate = Path.Combine(root, name + "-" + (n++));
            return candidate;
        }

        private static void RunPnpUtil(string arguments)
        {
            // pnputil is started by its full path in the system folder, and its output is decoded
            // with code page 866.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe");
            using (var process = Process.Start(new ProcessStartInfo
            {
                FileName = path, Arguments = arguments, UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.GetEncoding(866), StandardErrorEncoding = Encoding.GetEncoding(866)
            }))
            {
                // Both streams are read asynchronously before waiting, so a full output pipe
                // cannot stall the process during the wait. After 120000 ms (two minutes) the
                // process is killed and a TimeoutException is thrown.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(120000))
                {
                    try { process.Kill(); } catch { }
                    throw new TimeoutException("pnputil не завершился за 2 минуты.");
                }
                var text = (output.GetAwaiter().GetResult() + "\n" + error.GetAwaiter().GetResult()).Trim();
                // A non-zero exit code becomes an IOException carrying pnputil's combined output,
                // which ExportMissing records in Errors.
                if (process.ExitCode != 0)
                    throw new IOException("код pnputil " + process.ExitCode
                        + (string.IsNullOrWhiteSpace(text) ? "" : ": " + text));
            }
        }
    }
}
