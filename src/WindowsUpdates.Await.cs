/*
 * Polls a Windows Update job until it finishes, reporting its percent progress and aborting it
 * after a time limit; Safe starts the check in SafeNode.
 */
using System;
using System.Diagnostics;

namespace DriverBox
{
    internal static partial class WindowsUpdates
    {
        private static void Await(dynamic job, double minutes, Action<int> progress = null)
        {
            var watch = Stopwatch.StartNew();
            while (!job.IsCompleted)
            {
                // With minutes = 0.5 and 250 ms sleeps, about 120 polls run before the abort.
                if (watch.Elapsed > TimeSpan.FromMinutes(minutes))
                {
                    job.RequestAbort();
                    throw new TimeoutException("Превышено время операции Windows Update.");
                }
                if (progress != null)
                {
                    var progressObj = job.GetProgress();
                    // The finally block releases the progress object even when the callback
                    // throws.
                    try { progress((int)progressObj.PercentComplete); }
                    finally { Release(progressObj); }
                }
                System.Threading.Thread.Sleep(250);
            }
        }

        private static bool Safe(dynamic update)
        {
            int counter = 0;
            // The counter is passed by reference, so SafeNode keeps one shared count.
            return SafeNode(update, 0, ref counter);
        }
    }
}
