/*
 * Tests the GPU stress worker, which runs the Vulkan test in a child process of this assembly:
 * adapter listing and a short run, a vanished adapter, input checks, the deadline rule, and the
 * child's reply to a garbled request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace DriverBox.Tests
{
    public class GpuWorkerTests
    {
        [Fact]
        public void VulkanAdaptersAreListedAndStressedInTheChildWorker()
        {
            List<VulkanTest.Adapter> adapters = GpuWorker.ReadAdapters(CancellationToken.None);
            // Needs at least one Vulkan adapter, so this test fails on a machine without one.
            Assert.NotEmpty(adapters);
            Assert.All(adapters, adapter => Assert.False(string.IsNullOrWhiteSpace(adapter.Name)));
            var seen = new List<int>();
            string report = GpuWorker.Run(adapters[0], 2, CancellationToken.None, data => seen.Add(data.Percent));
            Assert.Contains(adapters[0].Name, report);
            // ToolTestView.Complete looks for this phrase before calling a GPU run complete.
            Assert.Contains("расхождений и сброса драйвера не обнаружено", report);
            Assert.Equal(100, seen[seen.Count - 1]);
        }

        [Fact]
        public void AnAdapterThatIsGoneComesBackAsTheChildsError()
        {
            // This made-up identity matches no device, and the child's error text comes back as
            // the IOException message.
            var gone = new VulkanTest.Adapter { Name = "Пропавшая видеокарта", Uuid = "00", Vendor = 1, Device = 2 };
            IOException error = Assert.Throws<IOException>(() => GpuWorker.Run(gone, 1, CancellationToken.None, null));
            Assert.Contains("Vulkan: Выбранная видеокарта больше недоступна", error.Message);
        }

        [Fact]
        public void BadInputIsRefusedBeforeAChildStarts()
        {
            var adapter = new VulkanTest.Adapter { Name = "GPU" };
            Assert.Throws<ArgumentException>(() => GpuWorker.Run(new VulkanTest.Adapter { Name = " " }, 5, CancellationToken.None, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => GpuWorker.Run(adapter, 301, CancellationToken.None, null));
            // An already cancelled token is refused with OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => GpuWorker.Run(adapter, 5, new CancellationToken(true), null));
        }

        [Fact]
        public void DeadlinesAllowThirtySecondsOverTheTestAndFifteenOfSilence()
        {
            // With a 60-second test, 90 seconds elapsed and 15 silent are still allowed; 90.1
            // elapsed or 15.1 silent exceed it, and a zero-length test allows 30.
            Assert.False(GpuWorker.DeadlineExceeded(90, 15, 60));
            Assert.True(GpuWorker.DeadlineExceeded(90.1, 0, 60));
            Assert.True(GpuWorker.DeadlineExceeded(1, 15.1, 60));
            Assert.True(GpuWorker.DeadlineExceeded(30.1, 0, 0));
        }

        [Fact]
        public void TheChildAnswersAnUnreadableRequestWithAnErrorAndExitCodeOne()
        {
            string program = typeof(GpuWorker).Assembly.Location;
            // The child is the test assembly's own file started with GpuWorker.Argument, with
            // input and output redirected.
            var start = new ProcessStartInfo(program, GpuWorker.Argument) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(program) };
            using (Process child = Process.Start(start))
            {
                child.StandardInput.WriteLine("это не запрос");
                // Closing input gives the child end-of-stream after the one bad line.
                child.StandardInput.Close();
                string line = child.StandardOutput.ReadLine();
                Assert.True(child.WaitForExit(30000));
                Assert.Equal(1, child.ExitCode);
                // The reply line is Base64 of UTF-8 JSON, decoded here into a Reply.
                GpuWorker.Reply reply = new JavaScriptSerializer().Deserialize<GpuWorker.Reply>(Encoding.UTF8.GetString(Convert.FromBase64String(line)));
                Assert.Equal("error", reply.Kind);
                Assert.StartsWith("Vulkan: ", reply.Text);
            }
        }
    }
}
