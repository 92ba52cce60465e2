/*
 * Loads the plug-in folder's pi.html in a headless browser and plays the host's side of its
 * WebSocket, to check what the page sends after one field changes. OpenAndChange serves the page
 * with an extra script, accepts the page's WebSocket on the same HttpListener port, then reads
 * exactly three messages; the two tests assert on those messages' events, contexts and settings
 * keys. The HTTP loop must run before any read, since the page has to load before it can connect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MiveRia.Tests
{
    // The plug-in folder's pi.html in headless Chromium, opened as the host opens it: served on
    // 127.0.0.1, connectElgatoStreamDeckSocket called with a port whose WebSocket is the test's.
    public class PropertyInspectorTests
    {
        // Opens the page for the action with these saved settings, changes one text field and
        // returns the messages that the page sends: registration, setSettings, sendToPlugin.
        private static async Task<JsonElement[]> OpenAndChange(string action, object settings, string field, string value)
        {
            // HttpListener needs a fixed port in its prefix, so a free one is found by binding a
            // TcpListener to port 0 and releasing it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();

            // The saved settings go into the action info under payload.settings, with context ctx.
            string actionInfo = JsonSerializer.Serialize(new { action, context = "ctx", payload = new { settings } });
            // The script calls the page's connect function with the port, uuid pi-uuid and the
            // action info, which is serialized a second time to become a quoted JavaScript string;
            // once the page's websocket opens, it sets the field and fires change, which is what
            // makes the page send its setSettings and sendToPlugin.
            string page = File.ReadAllText(Path.Combine(PluginTests.PluginDir, "pi.html")).Replace("</body>",
                $"<script>connectElgatoStreamDeckSocket({port}, 'pi-uuid', 'registerPropertyInspector', '{{}}', {JsonSerializer.Serialize(actionInfo)});" +
                $"websocket.addEventListener('open', function () {{ var i = document.getElementById('{field}'); i.value = '{value}'; i.dispatchEvent(new Event('change')); }});</script></body>");

            // A fresh profile folder per run keeps browser state from carrying over between tests;
            // it is removed in finally.
            string profile = Directory.CreateTempSubdirectory().FullName;
            var start = new ProcessStartInfo("/usr/bin/chromium") { RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync",
                "--user-data-dir=" + profile, $"http://127.0.0.1:{port}/pi.html" })
            {
                start.ArgumentList.Add(a);
            }
            using var chromium = Process.Start(start)!;
            // Its output is drained, unread, so that a full pipe can't stall it.
            chromium.BeginOutputReadLine();
            chromium.BeginErrorReadLine();
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                WebSocket? socket = null;
                while (socket == null)
                {
                    // One 60 s budget covers serving, accepting and reading; WaitAsync ends the
                    // wait with an OperationCanceledException when it runs out.
                    var ctx = await listener.GetContextAsync().WaitAsync(cts.Token);
                    if (ctx.Request.IsWebSocketRequest)
                    {
                        socket = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                        continue;
                    }
                    // Only /pi.html is served; any other request gets an empty 404.
                    byte[] body = ctx.Request.Url!.AbsolutePath == "/pi.html" ? Encoding.UTF8.GetBytes(page) : Array.Empty<byte>();
                    ctx.Response.StatusCode = body.Length > 0 ? 200 : 404;
                    ctx.Response.ContentType = "text/html; charset=utf-8";
                    await ctx.Response.OutputStream.WriteAsync(body, cts.Token);
                    ctx.Response.Close();
                }

                var messages = new JsonElement[3];
                var buffer = new byte[1 << 16];
                // Each message is reassembled from frames until EndOfMessage; the 64 KiB buffer
                // only bounds one frame read.
                for (int n = 0; n < messages.Length; n++)
                {
                    var ms = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await socket.ReceiveAsync(buffer, cts.Token);
                        ms.Write(buffer, 0, r.Count);
                    } while (!r.EndOfMessage);
                    messages[n] = JsonDocument.Parse(ms.ToArray()).RootElement;
                }
                return messages;
            }
            finally
            {
                // Kill(true) ends the browser's whole process tree, and the wait lets it release
                // the profile before the folder is deleted.
                chromium.Kill(true);
                chromium.WaitForExit();
                Directory.Delete(profile, true);
            }
        }

        /// <summary>
        /// Counts the object's top-level properties, to compare against the number of settings
        /// keys.
        /// </summary>
        private static int Count(JsonElement obj)
        {
            int n = 0;
            foreach (var _ in obj.EnumerateObject()) n++;
            return n;
        }

        [Fact]
        public async Task ButtonPageRegistersFillsItsFieldsAndSendsAChange()
        {
            var m = await OpenAndChange("com.alnolia.osc.button",
                new { oscHost = "localhost", oscPort = 9001, isToggle = true, toggleIsOn = true, pushArgFloat = 0.5 }, "oscAddress", "/new");

            // The registration carries the uuid given to the connect function.
            Assert.Equal("registerPropertyInspector", m[0].GetProperty("event").GetString());
            Assert.Equal("pi-uuid", m[0].GetProperty("uuid").GetString());

            Assert.Equal("setSettings", m[1].GetProperty("event").GetString());
            // setSettings uses that uuid as its context, and its payload is the settings
            // themselves, toggleIsOn among them.
            Assert.Equal("pi-uuid", m[1].GetProperty("context").GetString());
            var saved = m[1].GetProperty("payload");
            Assert.True(saved.GetProperty("toggleIsOn").GetBoolean());
            // 27 keys are saved against 26 sent: the only difference is toggleIsOn.
            Assert.Equal(27, Count(saved));

            Assert.Equal("sendToPlugin", m[2].GetProperty("event").GetString());
            Assert.Equal("com.alnolia.osc.button", m[2].GetProperty("action").GetString());
            var sent = m[2].GetProperty("payload").GetProperty("settings");
            // Every key of ParseOscButtonSettings but toggleIsOn, which is state.
            Assert.Equal(26, Count(sent));
            Assert.False(sent.TryGetProperty("toggleIsOn", out _));
            foreach (var s in new[] { saved, sent })
            {
                // Saved values come back unchanged, and the changed field carries its new value in
                // both messages.
                Assert.Equal("localhost", s.GetProperty("oscHost").GetString());
                Assert.Equal(9001, s.GetProperty("oscPort").GetInt32());
                Assert.Equal("/new", s.GetProperty("oscAddress").GetString());
                Assert.True(s.GetProperty("isToggle").GetBoolean());
                Assert.Equal(0.5, s.GetProperty("pushArgFloat").GetDouble());
                // Not saved: the parser's defaults, in its types.
                Assert.True(s.GetProperty("toggleSendValues").GetBoolean());
                Assert.False(s.GetProperty("pushSendString").GetBoolean());
                Assert.Equal(JsonValueKind.Number, s.GetProperty("pushArgInt").ValueKind);
                Assert.Equal("", s.GetProperty("toggleOnImage").GetString());
            }
        }

        [Fact]
        public async Task DialPageFillsItsFieldsAndSendsAChange()
        {
            // Only these keys are saved; absAddress is the field the page changes.
            var m = await OpenAndChange("com.alnolia.osc.dial",
                new { oscPort = 9002, useRelativeMode = false, absMin = 2, absMax = 10, absStep = 0.5 }, "absAddress", "/level");

            Assert.Equal("setSettings", m[1].GetProperty("event").GetString());
            var sent = m[2].GetProperty("payload").GetProperty("settings");
            // Every key of ParseOscDialSettings, with one name for absMin and absMax.
            Assert.Equal(69, Count(sent));
            // The saved payload and the sent settings must agree on the given values, the changed
            // absAddress and defaults such as relAddress and pressReleaseSendBool.
            foreach (var s in new[] { m[1].GetProperty("payload"), sent })
            {
                Assert.Equal(9002, s.GetProperty("oscPort").GetInt32());
                Assert.False(s.GetProperty("useRelativeMode").GetBoolean());
                Assert.Equal(2, s.GetProperty("absMin").GetDouble());
                Assert.Equal(10, s.GetProperty("absMax").GetDouble());
                Assert.Equal(0.5, s.GetProperty("absStep").GetDouble());
                Assert.Equal("/level", s.GetProperty("absAddress").GetString());
                Assert.Equal("/encoder/rel", s.GetProperty("relAddress").GetString());
                Assert.True(s.GetProperty("pressReleaseSendBool").GetBoolean());
            }
        }
    }
}
