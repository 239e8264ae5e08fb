/*
 * Counts starts and seconds of use in data/usage.dat as "starts=N" and "seconds=N" lines. Nothing
 * leaves the computer, and a file that can't be written never stops the program.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DriverBox {
    internal static class UsageTracker {
        private static Stopwatch session;
        public static void Start() { session = Stopwatch.StartNew(); Add(1, 0); }
        public static void Stop() {
            if (session == null) return;
            Add(0, (long)Math.Round(session.Elapsed.TotalSeconds));
            session = null;
        }
        private static void Add(long starts, long seconds) {
            try {
                if (File.Exists(Paths.UsageFile))
                    foreach (string line in File.ReadAllLines(Paths.UsageFile)) {
                        long value;
                        if (line.StartsWith("starts=") && long.TryParse(line.Substring(7), out value)) starts += value;
                        if (line.StartsWith("seconds=") && long.TryParse(line.Substring(8), out value)) seconds += value;
                    }
                Directory.CreateDirectory(Path.GetDirectoryName(Paths.UsageFile));
                File.WriteAllText(Paths.UsageFile, "starts=" + starts + "\r\nseconds=" + seconds + "\r\n");
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }
}
