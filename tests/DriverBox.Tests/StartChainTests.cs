/*
 * Tests of the start-up chain: licence acceptance, usage counting and the update check. Ensure
 * answers the licence dialog from a Forms timer running on an STA thread. Decide serves one JSON
 * manifest from a local HttpListener on a port chosen by FreePort and passes that address to
 * AppUpdate.Required. The licence and usage tests delete their files first, so each begins without
 * stored state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DriverBox.Tests
{
    public class StartChainTests
    {
        /// <summary>
        /// Calls EnsureAccepted while a timer presses the licence dialog's button named answer;
        /// returns the result and how many dialogs were seen.
        /// </summary>
        static bool Ensure(string answer, out int dialogs)
        {
            bool accepted = false; int seen = 0;
            Sta.Run(() =>
            {
                // The timer belongs to this thread, so its ticks fire only while EnsureAccepted
                // pumps messages, as a modal dialog does; if no dialog opens, seen stays 0.
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    timer.Tick += delegate
                    {
                        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Лицензионное соглашение DriverBox");
                        if (dialog == null) return;
                        seen++;
                        // Stopping the timer before the click means each dialog is counted and
                        // answered only once, even if it is still open on a later tick.
                        timer.Stop();
                        Sta.All(dialog).OfType<Button>().Single(button => button.Text == answer).PerformClick();
                    };
                    timer.Start();
                    accepted = LicenseAgreement.EnsureAccepted();
                }
            });
            dialogs = seen;
            return accepted;
        }

        [Fact]
        public void LicenceIsShownFirstDeclineEndsAndAcceptIsRemembered()
        {
            if (File.Exists(Paths.LicenseFile)) File.Delete(Paths.LicenseFile);
            int dialogs;
            // Declining returns false and must leave no licence file behind.
            Assert.False(Ensure("Не принимаю", out dialogs));
            Assert.Equal(1, dialogs);
            Assert.False(File.Exists(Paths.LicenseFile));
            Assert.True(Ensure("Принимаю", out dialogs));
            Assert.Equal(1, dialogs);
            // The file written by the accept lets a third call succeed without showing any dialog.
            Assert.True(Ensure("Принимаю", out dialogs));
            Assert.Equal(0, dialogs);
        }

        [Fact]
        public void UsageFileCountsStartsAndSeconds()
        {
            if (File.Exists(Paths.UsageFile)) File.Delete(Paths.UsageFile);
            UsageTracker.Start();
            // A session of 1.1 seconds is expected to be stored as seconds=1, so usage time is
            // counted in whole seconds.
            Thread.Sleep(1100);
            UsageTracker.Stop();
            Assert.Equal(new[] { "starts=1", "seconds=1" }, File.ReadAllLines(Paths.UsageFile));
            UsageTracker.Start();
            UsageTracker.Stop();
            // Only the first line is checked here; even a near-zero second session raises starts
            // to 2.
            Assert.Equal("starts=2", File.ReadAllLines(Paths.UsageFile)[0]);
        }

        static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port; the listener is stopped at once
            // so the port can be bound again.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Serves manifest once on 127.0.0.1 and asks AppUpdate for its decision.
        /// </summary>
        static AppUpdate.Manifest Decide(string manifest)
        {
            string address = "http://127.0.0.1:" + FreePort() + "/";
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(address);
                server.Start();
                // The callback answers the first request that arrives with the manifest, whatever
                // its path, so update.json needs no route of its own.
                server.BeginGetContext(result =>
                {
                    HttpListenerContext context = server.EndGetContext(result);
                    byte[] body = Encoding.UTF8.GetBytes(manifest);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }, null);
                // Required runs while the listener is live; the using block disposes it only after
                // the decision returns.
                return AppUpdate.Required(address + "update.json", new Version(1, 0, 0, 0));
            }
        }

        [Theory]
        [InlineData("{\"version\":\"1.2.0\",\"mandatory\":true,\"url\":\"https://example.test/setup.exe\"}", true)]
        [InlineData("{\"version\":\"1.2.0\",\"mandatory\":false,\"url\":\"https://example.test/setup.exe\"}", false)]
        [InlineData("{\"version\":\"1.0.0\",\"mandatory\":true,\"url\":\"https://example.test/setup.exe\"}", false)]
        [InlineData("{\"version\":\"0.9\",\"mandatory\":true,\"url\":\"https://example.test/setup.exe\"}", false)]
        [InlineData("{\"version\":\"1.2.0\",\"mandatory\":\"yes\",\"url\":\"https://example.test/setup.exe\"}", false)]
        [InlineData("{\"version\": 1.2, mandatory", false)]
        public void OnlyANewerMandatoryVersionStopsTheStart(string manifest, bool stops)
        {
            AppUpdate.Manifest required = Decide(manifest);
            Assert.Equal(stops, required != null);
            if (stops) Assert.Equal("https://example.test/setup.exe", required.url);
        }

        [Fact]
        public void AnUnreachableServerLetsTheProgramStart()
        {
            // Nothing listens on the freshly freed port, so the request fails and Required must
            // return null instead of stopping the start.
            Assert.Null(AppUpdate.Required("http://127.0.0.1:" + FreePort() + "/update.json", new Version(1, 0, 0, 0)));
        }
    }
}
