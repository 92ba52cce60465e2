// Stand-in for the deck's host application, which can't be had here: it launches the plug-in from
// its folder as the host does, stamps its own made-up deck id on deck events, sends the events it is
// given and prints what the plug-in answers. It is not the host and does no more than this.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace MiveRia
{
    public sealed class StreamDeckHost
    {
        // The stand-in deck's own id: made up, never one of the plug-in's authorized ids.
        public const string DeviceId = "standin-deck-0001";
        private const string RegisterEvent = "registerPlugin";

        private readonly Channel<string> _received = Channel.CreateUnbounded<string>();
        private WebSocket _socket = null!;
        private Task _receiveLoop = Task.CompletedTask;

        public Process Plugin { get; private set; } = null!;
        public string Registration { get; private set; } = "";

        /// <summary>
        /// Starts the program named by CodePath in the folder's manifest.json with -port -pluginUUID
        /// -registerEvent -info, accepts its WebSocket and checks its registration message.
        /// </summary>
        public static async Task<StreamDeckHost> LaunchAsync(string pluginDir)
        {
            using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(pluginDir, "manifest.json")));
            string codePath = manifest.RootElement.GetProperty("CodePath").GetString()!;
            if (OperatingSystem.IsWindows() && manifest.RootElement.TryGetProperty("CodePathWin", out var win))
            {
                codePath = win.GetString()!;
            }

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();

            string uuid = Guid.NewGuid().ToString("N");
            string info = JsonSerializer.Serialize(new
            {
                devices = new[] { new { id = DeviceId, name = "Stand-in deck", type = 7 } }
            });
            var start = new ProcessStartInfo(Path.GetFullPath(Path.Combine(pluginDir, codePath)))
            {
                WorkingDirectory = pluginDir,
                UseShellExecute = false
            };
            foreach (var a in new[] { "-port", port.ToString(), "-pluginUUID", uuid, "-registerEvent", RegisterEvent, "-info", info })
            {
                start.ArgumentList.Add(a);
            }

            var host = new StreamDeckHost { Plugin = Process.Start(start)! };
            try
            {
                var accept = listener.GetContextAsync();
                if (await Task.WhenAny(accept, host.Plugin.WaitForExitAsync(), Task.Delay(30000)) != accept)
                {
                    throw new InvalidOperationException("The plug-in did not connect.");
                }
                host._socket = (await (await accept).AcceptWebSocketAsync(null)).WebSocket;
                host._receiveLoop = host.ReceiveLoop();
                host.Registration = await host.ReceiveAsync(TimeSpan.FromSeconds(30))
                    ?? throw new InvalidOperationException("The plug-in did not register.");
                using var reg = JsonDocument.Parse(host.Registration);
                if (reg.RootElement.GetProperty("event").GetString() != RegisterEvent || reg.RootElement.GetProperty("uuid").GetString() != uuid)
                {
                    throw new InvalidOperationException("Unexpected registration: " + host.Registration);
                }
            }
            catch
            {
                host.Plugin.Kill();
                throw;
            }
            return host;
        }

        // Messages are read in the background into a queue: cancelling a pending ReceiveAsync would
        // abort the socket.
        private async Task ReceiveLoop()
        {
            var buffer = new byte[8192];
            var ms = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    ms.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        _received.Writer.TryWrite(Encoding.UTF8.GetString(ms.ToArray()));
                        ms.SetLength(0);
                    }
                }
            }
            catch (WebSocketException) { }
            _received.Writer.TryComplete();
        }

        /// <summary>
        /// The next message from the plug-in, or null when none comes within the time or the socket
        /// is closed.
        /// </summary>
        public async Task<string?> ReceiveAsync(TimeSpan timeout)
        {
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                return await _received.Reader.ReadAsync(cts.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is ChannelClosedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends one event. Every event but sendToPlugin, which comes from the Property Inspector, is
        /// stamped with the stand-in deck's id, as the host stamps each event with its deck.
        /// </summary>
        public async Task<string> SendAsync(string eventJson)
        {
            var ev = JsonNode.Parse(eventJson)!.AsObject();
            if ((string?)ev["event"] != "sendToPlugin")
            {
                ev["device"] = DeviceId;
            }
            string json = ev.ToJsonString();
            await _socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
            return json;
        }

        /// <summary>
        /// Closes the socket normally and waits for the plug-in to exit; returns its exit code.
        /// </summary>
        public async Task<int> CloseAsync()
        {
            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            await _receiveLoop;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await Plugin.WaitForExitAsync(cts.Token);
            return Plugin.ExitCode;
        }

        // dotnet run --project stubs/StreamDeckHost -- <plug-in folder> [events file]
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: StreamDeckHost <plug-in folder> [events file, one JSON event a line]");
                return 2;
            }
            var host = await LaunchAsync(args[0]);
            Console.WriteLine("registered: " + host.Registration);
            var printer = Task.Run(async () =>
            {
                await foreach (var msg in host._received.Reader.ReadAllAsync())
                {
                    Console.WriteLine("< " + msg);
                }
            });

            using var input = args.Length > 1 ? new StreamReader(args[1]) : Console.In;
            string? line;
            while ((line = await input.ReadLineAsync()) != null)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    Console.WriteLine("> " + await host.SendAsync(line));
                }
            }

            int code = await host.CloseAsync();
            await printer;
            Console.WriteLine("plug-in exited with code " + code);
            return 0;
        }
    }
}
