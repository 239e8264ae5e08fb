/*
 * Records error reports in a local on-disk queue and delivers them in the background as form
 * posts. Report cleans six fields, writes them Base64-encoded into a new GUID-named .log file
 * under Paths.DiagnosticsDir, caps the queue at 30 files and schedules TrySendPending on the
 * thread pool. TrySendPending takes one file at a time and tries three endpoints in turn. It
 * deletes the file only after a 2xx reply, then schedules itself again until the folder is empty.
 * The Sync lock keeps listing, writing and trimming from interleaving between threads.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace DriverBox
{
    internal static class DiagnosticsReporter
    {
        private const string ReportUrl = "https://api.devicehub.example/driverbox/diagnostic";
        private static readonly object Sync = new object();

        public static void AttachUnhandledHandlers()
        {
            try
            {
                // Both handlers funnel into Report; an ExceptionObject that is not an Exception
                // becomes null, which Report records as "Unknown".
                Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs args)
                {
                    Report("ui_exception", "", args.Exception);
                };
                AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs args)
                {
                    Report("unhandled_exception", "", args.ExceptionObject as Exception);
                };
            }
            catch { }
        }

        public static void Report(string kind, string item, Exception error)
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                var payload = new StringBuilder();
                // Clean turns CR and LF into spaces so each field stays on one line;
                // TrySendPending relies on this exact line order (kind, item, type, message,
                // version, OS) when it splits the file.
                payload.AppendLine(Clean(kind, 48));
                payload.AppendLine(Clean(item, 120));
                payload.AppendLine(Clean(error != null ? error.GetType().FullName : "Unknown", 120));
                payload.AppendLine(Clean(error != null ? error.Message : "Unknown error", 700));
                payload.AppendLine(version == null ? "0.0.0" : version.ToString(3));
                payload.AppendLine(Environment.OSVersion.Version.ToString());

                var path = Path.Combine(Paths.DiagnosticsDir, Guid.NewGuid().ToString("N") + ".log");
                lock (Sync)
                {
                    Directory.CreateDirectory(Paths.DiagnosticsDir);
                    File.WriteAllText(path, Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToString())), Encoding.ASCII);
                    // Trimming runs inside the lock right after the write, so the new file already
                    // counts toward the 30-file cap.
                    TrimQueue();
                }
                ThreadPool.QueueUserWorkItem(delegate { TrySendPending(); });
            }
            catch { }
        }

        public static void TrySendPending()
        {
            try
            {
                string path;
                lock (Sync)
                {
                    if (!Directory.Exists(Paths.DiagnosticsDir))
                        return;
                    var files = Directory.GetFiles(Paths.DiagnosticsDir, "*.log");
                    if (files.Length == 0)
                        return;
                    path = files[0];
                }

                // AppendLine writes Environment.NewLine, so splitting on '\n' leaves a '\r' on
                // each line (removed by Trim below) and an empty element after the last line.
                // Fewer than six elements means a damaged entry, which is deleted rather than
                // retried.
                var lines = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(path).Trim())).Split('\n');
                if (lines.Length < 6)
                {
                    File.Delete(path);
                    return;
                }
                string pcId = GetPcId();
                // When GetPcId fails it returns "", which fails this check, so the entry stays
                // queued and nothing is sent this round.
                if (!Regex.IsMatch(pcId ?? "", "^[0-9a-f]{32}$"))
                    return;

                // The file name, the GUID chosen in Report, is sent as i alongside the id and the
                // six fields; every value is percent-encoded for the form body.
                string body = "i=" + Uri.EscapeDataString(Path.GetFileNameWithoutExtension(path))
                    + "&p=" + Uri.EscapeDataString(pcId)
                    + "&k=" + Uri.EscapeDataString(lines[0].Trim())
                    + "&n=" + Uri.EscapeDataString(lines[1].Trim())
                    + "&t=" + Uri.EscapeDataString(lines[2].Trim())
                    + "&e=" + Uri.EscapeDataString(lines[3].Trim())
                    + "&v=" + Uri.EscapeDataString(lines[4].Trim())
                    + "&o=" + Uri.EscapeDataString(lines[5].Trim());
                var bytes = Encoding.UTF8.GetBytes(body);

                // The short-circuit || stops at the first endpoint that answers with 2xx. The
                // version line also serves as the User-Agent suffix.
                bool sent = Post(ReportUrl, bytes, lines[4].Trim())
                            || Post("https://devicehub.example/driverbox/diagnostic", bytes, lines[4].Trim())
                            || Post("https://203.0.113.66/driverbox/diagnostic", bytes, lines[4].Trim());
                if (!sent)
                    return;
                File.Delete(path);

                // Send the next queued entry, if any.
                ThreadPool.QueueUserWorkItem(delegate { TrySendPending(); });
            }
            catch { }
        }

        /// <summary>
        /// Returns true only for a 2xx status; any exception, including an 8-second connect or read
        /// timeout, yields false so the caller moves on to the next endpoint.
        /// </summary>
        private static bool Post(string url, byte[] bytes, string version)
        {
            try
            {
                // The direct address relies on the pinned origin certificate.
                if (url.IndexOf("203.0.113.66", StringComparison.Ordinal) >= 0)
                    AppUpdate.EnsureDirectOriginCertificatePin();
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                request.ContentLength = bytes.Length;
                request.Timeout = 8000;
                request.ReadWriteTimeout = 8000;
                request.UserAgent = "DriverBox-Diagnostics/" + version;
                request.KeepAlive = false;

                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reuses a stored id if, after trimming and lowering, it is 32 hex digits. Otherwise it
        /// writes a fresh GUID in "N" format, which has the same shape, so the check in
        /// TrySendPending passes. On any failure it returns "".
        /// </summary>
        private static string GetPcId()
        {
            try
            {
                if (File.Exists(Paths.YandexInstallPcIdFile))
                {
                    string existing = File.ReadAllText(Paths.YandexInstallPcIdFile).Trim().ToLowerInvariant();
                    if (Regex.IsMatch(existing, "^[0-9a-f]{32}$"))
                        return existing;
                }

                // Always try to leave a stable id.
                Directory.CreateDirectory(Path.GetDirectoryName(Paths.YandexInstallPcIdFile));
                string generated = Guid.NewGuid().ToString("N");
                File.WriteAllText(Paths.YandexInstallPcIdFile, generated, Encoding.ASCII);
                return generated;
            }
            catch { return ""; }
        }

        private static string Clean(string value, int max)
        {
            string result = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            try
            {
                if (!string.IsNullOrWhiteSpace(Environment.UserName))
                    result = result.Replace(Environment.UserName, "<user>");
            }
            catch { }
            result = Regex.Replace(result, @"[A-Za-z]:\\[^ ]+", "<path>");
            result = Regex.Replace(result, @"\\\\[^ ]+", "<path>");
            if (result.Length > max)
                result = result.Substring(0, max);
            return result;
        }

        private static void TrimQueue()
        {
            try
            {
                var files = Directory.GetFiles(Paths.DiagnosticsDir, "*.log");
                // Sorting by last write time puts the oldest files first, so only the newest 30
                // survive; with 33 files, indices 0 to 2 are deleted.
                Array.Sort(Array.ConvertAll(files, File.GetLastWriteTimeUtc), files);
                for (int i = 0; i < files.Length - 30; i++)
                    File.Delete(files[i]);
            }
            catch { }
        }
    }
}
