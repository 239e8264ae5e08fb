/*
 * Polls the running job every 250 ms until it completes, releasing each progress snapshot after
 * reading it, and aborts once either stopwatch passes its limit.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace DriverBox
{
    internal static partial class WindowsUpdates
    {
        private static void AwaitDownload(
            dynamic job,
            Action<string, int> progress)
        {
            Stopwatch wall = Stopwatch.StartNew();
            Stopwatch stall = Stopwatch.StartNew();
            // Starts below any real byte count, so the first reading, even zero, counts as new
            // data and restarts the stall timer.
            decimal lastBytes = -1m;

            while (!job.IsCompleted)
            {
                decimal bytes = 0m;
                dynamic progressInfo = job.GetProgress();
                try
                {
                    bytes = Convert.ToDecimal(progressInfo.TotalBytesDownloaded);
                    if (bytes > lastBytes)
                    {
                        lastBytes = bytes;
                        // Only a strictly larger total restarts the stall clock; a repeated
                        // reading, such as 500 then 500, lets it keep running.
                        stall.Restart();
                    }
                    if (progress != null)
                    {
                        progress(
                            "Прямая загрузка · Windows Update",
                            (int)progressInfo.PercentComplete);
                    }
                }
                finally
                {
                    // Runs in finally, so the snapshot is released even when the conversion or the
                    // callback throws.
                    Release(progressInfo);
                }

                if (stall.Elapsed > TimeSpan.FromSeconds(90) ||
                    wall.Elapsed > TimeSpan.FromMinutes(20))
                {
                    job.RequestAbort();
                    throw new TimeoutException(
                        "Прямая загрузка WUA не отвечает или превысила лимит времени.");
                }
                Thread.Sleep(250);
            }
        }
    }
}
