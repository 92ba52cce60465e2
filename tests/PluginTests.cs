/*
 * Runs the built plug-in as a child process through StreamDeckHost and checks, event by event, the
 * messages it answers with, the log file it writes and, in one case, the UDP datagrams it must not
 * send. Each test launches a fresh process, sends JSON events built by Ev, reads replies strictly
 * in order with the Expect helpers and ends by closing the socket and asserting exit code 0.
 * Because replies are consumed in order, a missing or extra message shifts every later assertion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace MiveRia.Tests
{
    /// <summary>
    /// Tests in this collection don't run in parallel with others; they share the plug-in folder
    /// and its log file, which Log reads whole.
    /// </summary>
    [CollectionDefinition("Plug-in process", DisableParallelization = true)]
    public class PluginProcessCollection { }

    // The plug-in as the host starts it: a separate process from the plug-in folder, driven through
    // the stand-in host. The stand-in deck is not on the licence list.
    [Collection("Plug-in process")]
    public class PluginTests
    {
        private const string Button = "com.alnolia.osc.button";
        private const string Dial = "com.alnolia.osc.dial";

        /// <summary>
        /// The folder comes from assembly metadata keyed PluginDir; Single throws unless exactly
        /// one such attribute exists.
        /// </summary>
        internal static readonly string PluginDir = typeof(PluginTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "PluginDir").Value!;

        private static string Log => File.ReadAllText(Path.Combine(PluginDir, "alnolia_osc_log.txt"));

        private static string Ev(string ev, string action, string context, object payload)
        {
            return JsonSerializer.Serialize(new { @event = ev, action, context, payload });
        }

        private static async Task<JsonElement> Next(StreamDeckHost host)
        {
            // Waits at most 10 s, so a missing reply fails the test with a TimeoutException
            // instead of hanging.
            string msg = await host.ReceiveAsync(TimeSpan.FromSeconds(10)) ?? throw new TimeoutException("no message from the plug-in");
            return JsonDocument.Parse(msg).RootElement;
        }

        private static async Task ExpectEvent(StreamDeckHost host, string ev, string context)
        {
            var m = await Next(host);
            Assert.Equal(ev, m.GetProperty("event").GetString());
            Assert.Equal(context, m.GetProperty("context").GetString());
        }

        /// <summary>
        /// The licence status payload carries two flags; both are checked, and they must be
        /// opposite.
        /// </summary>
        private static async Task ExpectStatus(StreamDeckHost host, string context, bool authorized)
        {
            var m = await Next(host);
            Assert.Equal("sendToPropertyInspector", m.GetProperty("event").GetString());
            Assert.Equal(context, m.GetProperty("context").GetString());
            Assert.Equal(authorized, m.GetProperty("payload").GetProperty("pluginAuthorized").GetBoolean());
            Assert.Equal(!authorized, m.GetProperty("payload").GetProperty("pluginUnauthorized").GetBoolean());
        }

        /// <summary>
        /// A toggle look is two messages in this order: setState, whose context isn't checked, then
        /// setImage for the context.
        /// </summary>
        private static async Task ExpectToggleLook(StreamDeckHost host, string context, int state, string image)
        {
            var m = await Next(host);
            Assert.Equal("setState", m.GetProperty("event").GetString());
            Assert.Equal(state, m.GetProperty("payload").GetProperty("state").GetInt32());
            m = await Next(host);
            Assert.Equal("setImage", m.GetProperty("event").GetString());
            Assert.Equal(context, m.GetProperty("context").GetString());
            Assert.Equal(image, m.GetProperty("payload").GetProperty("image").GetString());
        }

        [Fact]
        public async Task StartRegistersAndEndsWhenTheSocketCloses()
        {
            var host = await StreamDeckHost.LaunchAsync(PluginDir);
            Assert.Contains("\"registerPlugin\"", host.Registration);
            Assert.Equal(0, await host.CloseAsync());

            // Started without -port or -info, the plug-in can't connect; it must still exit within
            // 30 s and log the argument failure.
            var start = new ProcessStartInfo(Path.Combine(PluginDir, "MiveRia")) { WorkingDirectory = PluginDir };
            foreach (var a in new[] { "-pluginUUID", "abc", "-registerEvent", "registerPlugin" }) start.ArgumentList.Add(a);
            using var p = Process.Start(start)!;
            Assert.True(p.WaitForExit(30000));
            Assert.Contains("ParseArgs failed", Log);
        }

        [Fact]
        public async Task KeyAppearsAndSettingsApplyTheToggleLook()
        {
            var host = await StreamDeckHost.LaunchAsync(PluginDir);
            // toggleIsOn true gives state 1 and the toggleOnImage as the image; the status follows
            // the look.
            await host.SendAsync(Ev("willAppear", Button, "k1", new { settings = new { isToggle = true, toggleIsOn = true, toggleOnImage = "data:image/png;base64,AAAA" } }));
            await ExpectToggleLook(host, "k1", 1, "data:image/png;base64,AAAA");
            await ExpectStatus(host, "k1", false);

            // With toggleIsOn false, the state is 0 and the image is cleared to an empty string.
            await host.SendAsync(Ev("didReceiveSettings", Button, "k1", new { settings = new { isToggle = true, toggleIsOn = false } }));
            await ExpectToggleLook(host, "k1", 0, "");

            // Empty settings give nothing: the next answer is the one to the event after them.
            await host.SendAsync(Ev("didReceiveSettings", Button, "k1", new { settings = new { } }));
            await host.SendAsync(Ev("propertyInspectorDidAppear", Button, "k1", new { }));
            await ExpectStatus(host, "k1", false);
            Assert.Equal(0, await host.CloseAsync());
        }

        [Fact]
        public async Task PropertyInspectorGetsTheLicenceStatusAndSendsSettings()
        {
            var host = await StreamDeckHost.LaunchAsync(PluginDir);
            await host.SendAsync(Ev("propertyInspectorDidAppear", Button, "k1", new { }));
            await ExpectStatus(host, "k1", false);

            // A context no deck event has named yet takes the PI's settings; the toggle state is
            // kept when toggleIsOn isn't named.
            await host.SendAsync(Ev("sendToPlugin", Button, "pi1", new { settings = new { isToggle = true, toggleIsOn = true } }));
            await ExpectToggleLook(host, "pi1", 1, "");
            // This payload has no settings wrapper; its keys are taken as settings all the same.
            await host.SendAsync(Ev("sendToPlugin", Button, "pi1", new { isToggle = true, oscPort = 9000 }));
            await ExpectToggleLook(host, "pi1", 1, "");

            // A context on the stand-in deck refuses them: a later willAppear without settings
            // finds the push button cached before, not the toggle.
            await host.SendAsync(Ev("willAppear", Button, "k2", new { settings = new { oscAddress = "/push" } }));
            await ExpectStatus(host, "k2", false);
            // Refused settings give an alert and the status, but no setState or setImage.
            await host.SendAsync(Ev("sendToPlugin", Button, "k2", new { settings = new { isToggle = true, toggleIsOn = true } }));
            await ExpectEvent(host, "showAlert", "k2");
            await ExpectStatus(host, "k2", false);
            // Only a status comes back; a toggle would have sent its look first.
            await host.SendAsync(Ev("willAppear", Button, "k2", new { settings = new { } }));
            await ExpectStatus(host, "k2", false);
            Assert.Equal(0, await host.CloseAsync());
        }

        [Fact]
        public async Task HardwareEventsFromAnUnlistedDeckAlertOncePerContextAndSendNoOsc()
        {
            // A UDP socket on a free loopback port is the OSC target; the settings point both
            // actions at it.
            using var osc = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)osc.Client.LocalEndPoint!).Port;
            var settings = new { oscHost = "127.0.0.1", oscPort = port, oscAddress = "/go" };
            var host = await StreamDeckHost.LaunchAsync(PluginDir);

            // For the unlisted deck, the first press answers with an alert and the status instead
            // of sending OSC.
            await host.SendAsync(Ev("keyDown", Button, "k1", new { settings }));
            await ExpectEvent(host, "showAlert", "k1");
            await ExpectStatus(host, "k1", false);

            // The second press within 2 s gives no alert: the next answer is the dial's.
            await host.SendAsync(Ev("keyDown", Button, "k1", new { settings }));
            await host.SendAsync(Ev("dialRotate", Dial, "d1", new { settings, ticks = 1 }));
            await ExpectEvent(host, "showAlert", "d1");
            await ExpectStatus(host, "d1", false);

            Assert.Equal(0, await host.CloseAsync());
            // After the plug-in exits, a short wait lets any late datagram arrive before checking
            // that none did.
            await Task.Delay(200);
            Assert.Equal(0, osc.Available);
        }

        [Fact]
        public async Task DialAppearsWithItsSettings()
        {
            var host = await StreamDeckHost.LaunchAsync(PluginDir);
            // useRelativeMode false is logged as relMode=False, with host and port joined as
            // host:port.
            await host.SendAsync(Ev("willAppear", Dial, "d1", new { settings = new { oscHost = "localhost", oscPort = 9100, useRelativeMode = false } }));
            await ExpectStatus(host, "d1", false);
            Assert.Contains("willAppear (OSC Dial) ctx=d1, host=localhost:9100, relMode=False", Log);
            Assert.Equal(0, await host.CloseAsync());
        }
    }
}
