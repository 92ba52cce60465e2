/*
 * Defines the settings for OSC-sending buttons and dials, the mutable state of one absolute dial,
 * a size-capped file logger and a UDP OSC client. The settings classes hold the target host and
 * port, OSC addresses and which typed arguments to attach. The state object keeps a dial's current
 * value, its last rotation time and its press toggle between events. OscClient instances are
 * cached per host:port, and Send encodes an address, a type tag string and the arguments into a
 * single datagram. Logger.Init must run before logging does anything, and failures in either class
 * are logged or swallowed rather than thrown.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiveRia
{
    // ==========================
    // Settings (Generic)
    // ==========================
    class OscButtonSettings
    {
        /// <summary>
        /// Loopback on port 8000 is the default target until a user setting replaces it. The same
        /// pair is later joined as "host:port" to pick the shared OscClient.
        /// </summary>
        public string OscHost { get; set; } = "127.0.0.1";
        public int OscPort { get; set; } = 8000;

        public string OscAddress { get; set; } = "/cmd";
        public string OscArgString { get; set; } = "";
        public int OscArgInt { get; set; } = 0;
        /// <summary>
        /// Send tags only float as 'f'. A double passed as it is goes down the string branch, so
        /// these double values are sent as floats only after a cast to float.
        /// </summary>
        public double OscArgFloat { get; set; } = 0.0;

        /// <summary>
        /// The toggle fields hold both the configured off and on values and the current on or off
        /// state. ToggleIsOn is stored beside the configuration, so it is saved with it.
        /// </summary>
        public bool IsToggle { get; set; } = false;
        public bool ToggleSendValues { get; set; } = true;
        public double ToggleValueOff { get; set; } = 0.0;
        public double ToggleValueOn { get; set; } = 1.0;
        public bool ToggleIsOn { get; set; } = false;

        public string ToggleOnImage { get; set; } = "";

        public bool PushSendString { get; set; } = true;
        public bool PushSendInt { get; set; } = false;
        public bool PushSendFloat { get; set; } = false;
        /// <summary>
        /// Send has no bool branch. A bool argument is written as its ToString text with tag 's',
        /// not as an OSC true or false tag.
        /// </summary>
        public bool PushSendBool { get; set; } = false;
        public int PushArgInt { get; set; } = 0;
        public double PushArgFloat { get; set; } = 0.0;
        public bool PushArgBool { get; set; } = true;

        /// <summary>
        /// The release fields mirror the push fields, with their own address and argument flags,
        /// and are used only when PushReleaseEnabled is set.
        /// </summary>
        public bool PushReleaseEnabled { get; set; } = false;
        public string PushReleaseAddress { get; set; } = "";
        public bool PushReleaseSendString { get; set; } = false;
        public bool PushReleaseSendInt { get; set; } = false;
        public bool PushReleaseSendFloat { get; set; } = false;
        public int PushReleaseArgInt { get; set; } = 0;
        public double PushReleaseArgFloat { get; set; } = 0.0;
        public bool PushReleaseSendBool { get; set; } = true;
        public bool PushReleaseArgBool { get; set; } = false;
        public string PushReleaseArgString { get; set; } = "";
    }

    class OscDialSettings
    {
        public string OscHost { get; set; } = "127.0.0.1";
        public int OscPort { get; set; } = 8000;

        /// <summary>
        /// UseRelativeMode chooses between the Rel* and Abs* groups. Each group keeps its own
        /// address and optional extra arguments.
        /// </summary>
        public bool UseRelativeMode { get; set; } = true;

        public string RelAddress { get; set; } = "/encoder/rel";
        public bool RelSendTicks { get; set; } = true;
        /// <summary>
        /// RelDirectionalSeparateArgs works with separate left and right addresses, and each
        /// direction has its own extra-argument flags and values.
        /// </summary>
        public bool RelDirectionalSeparateArgs { get; set; } = false;
        public string RelAddressLeft { get; set; } = "/encoder/left";
        public string RelAddressRight { get; set; } = "/encoder/right";

        public bool RelLeftExtraSendString { get; set; } = false;
        public bool RelLeftExtraSendInt { get; set; } = false;
        public int RelLeftExtraArgInt { get; set; } = 0;
        public bool RelLeftExtraSendFloat { get; set; } = false;
        public double RelLeftExtraArgFloat { get; set; } = 0.0;
        public bool RelLeftExtraSendBool { get; set; } = false;
        public bool RelLeftExtraArgBool { get; set; } = false;
        public string RelLeftExtraArgString { get; set; } = "";

        public bool RelRightExtraSendString { get; set; } = false;
        public bool RelRightExtraSendInt { get; set; } = false;
        public int RelRightExtraArgInt { get; set; } = 0;
        public bool RelRightExtraSendFloat { get; set; } = false;
        public double RelRightExtraArgFloat { get; set; } = 0.0;
        public bool RelRightExtraSendBool { get; set; } = false;
        public bool RelRightExtraArgBool { get; set; } = false;
        public string RelRightExtraArgString { get; set; } = "";

        public bool RelExtraSendString { get; set; } = false;
        public bool RelExtraSendInt { get; set; } = false;
        public int RelExtraArgInt { get; set; } = 0;
        public bool RelExtraSendFloat { get; set; } = false;
        public double RelExtraArgFloat { get; set; } = 0.0;
        public bool RelExtraSendBool { get; set; } = false;
        public bool RelExtraArgBool { get; set; } = false;
        public string RelExtraArgString { get; set; } = "";


        public string AbsAddress { get; set; } = "/encoder/abs";
        /// <summary>
        /// The absolute value moves within AbsMin to AbsMax, 0 to 100 by default. AbsStep is 0.01,
        /// so 100 steps cover one unit of that range.
        /// </summary>
        public double AbsMax { get; set; } = 100.0;
        public double AbsMin { get; set; } = 0.0;
        public double AbsStep { get; set; } = 0.01;
        public bool AbsAccelEnabled { get; set; } = false;

        public bool AbsExtraSendString { get; set; } = false;
        public bool AbsExtraSendInt { get; set; } = false;
        public int AbsExtraArgInt { get; set; } = 0;
        public bool AbsExtraSendFloat { get; set; } = false;
        public double AbsExtraArgFloat { get; set; } = 0.0;
        public bool AbsExtraSendBool { get; set; } = false;
        public bool AbsExtraArgBool { get; set; } = false;
        public string AbsExtraArgString { get; set; } = "";

        public bool PressEnabled { get; set; } = false;
        public bool PressToggle { get; set; } = false;
        public string PressAddress { get; set; } = "/encoder/press";
        public double PressValueOn { get; set; } = 1.0;
        public double PressValueOff { get; set; } = 0.0;

        /// <summary>
        /// Press release can go to PressReleaseAddress instead of PressAddress, with its own typed
        /// arguments.
        /// </summary>
        public bool PressReleaseUseAltAddress { get; set; } = false;
        public bool PressReleaseEnabled { get; set; } = false;
        public string PressReleaseAddress { get; set; } = "";
        public bool PressReleaseSendString { get; set; } = false;
        public bool PressReleaseSendInt { get; set; } = false;
        public int PressReleaseArgInt { get; set; } = 0;
        public bool PressReleaseSendFloat { get; set; } = false;
        public double PressReleaseArgFloat { get; set; } = 0.0;
        public bool PressReleaseSendBool { get; set; } = true;
        public bool PressReleaseArgBool { get; set; } = false;
        public string PressReleaseArgString { get; set; } = "";

        public bool PressExtraSendString { get; set; } = false;
        public bool PressExtraSendInt { get; set; } = false;
        public int PressExtraArgInt { get; set; } = 0;
        public bool PressExtraSendFloat { get; set; } = false;
        public double PressExtraArgFloat { get; set; } = 0.0;
        public bool PressExtraSendBool { get; set; } = false;
        public bool PressExtraArgBool { get; set; } = false;
        public string PressExtraArgString { get; set; } = "";
    }

    /// <summary>
    /// Holds the per-dial values that must survive between events. This is what makes absolute mode
    /// and press toggling stateful, unlike the settings classes.
    /// </summary>
    class OscDialAbsState
    {
        /// <summary>
        /// 50.0 is the middle of the default AbsMin 0 to AbsMax 100 range; the handlers that create
        /// a state start it at the middle of the dial's own range.
        /// </summary>
        public double CurrentValue { get; set; } = 50.0;
        /// <summary>
        /// UTC is used so that time between rotations is unaffected by local clock changes. It
        /// starts at MinValue, no earlier pulse, so the first accelerated turn counts as slow.
        /// </summary>
        public DateTime LastRotateTime { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Holds the last on or off state of a toggling press, so the next press can flip it.
        /// </summary>
        public bool PressToggleState { get; set; } = false;
    }

    /// <summary>
    /// This is a static, process-wide logger. Nothing is written until Init has set the file path.
    /// </summary>
    internal static class Logger
    {
        private static string _logFilePath = "";
        /// <summary>
        /// 1024 * 1024 is 1,048,576 bytes, so the cap is 1 MiB.
        /// </summary>
        private static readonly long MaxLogSizeBytes = 1024 * 1024;

        public static void Init(string fileName)
        {
            try
            {
                // The log sits next to the application binaries, not in the working directory.
                _logFilePath = Path.Combine(AppContext.BaseDirectory, fileName);
                if (File.Exists(_logFilePath) && new FileInfo(_logFilePath).Length > MaxLogSizeBytes)
                {
                    File.Delete(_logFilePath);
                }
                string initText = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ==== Logger init (OVERWRITE) ===={Environment.NewLine}";
                // WriteAllText overwrites the file, so every Init starts a fresh log whether or
                // not the size check deleted it first.
                File.WriteAllText(_logFilePath, initText);
            }
            catch { }
        }
        public static void Info(string msg) => Write("Info", msg);
        public static void Warn(string msg) => Write("Warn", msg);
        public static void Error(string msg) => Write("Error", msg);

        private static void Write(string level, string msg)
        {
            try
            {
                // Until Init sets a path, every Info, Warn and Error call returns without output.
                if (string.IsNullOrEmpty(_logFilePath)) return;
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level}: {msg}{Environment.NewLine}";
                try
                {
                    // The size is checked on every write. Past 1 MiB the whole file is replaced by
                    // a notice plus the current line, so it never grows much beyond the cap plus
                    // one line.
                    if (File.Exists(_logFilePath) && new FileInfo(_logFilePath).Length > MaxLogSizeBytes)
                    {
                        string resetPrefix = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Info: Log truncated due to size > {MaxLogSizeBytes} bytes{Environment.NewLine}";
                        File.WriteAllText(_logFilePath, resetPrefix + line);
                        return;
                    }
                }
                catch { }

                File.AppendAllText(_logFilePath, line);
            }
            catch { }
        }
    }

    // ==========================
    // OSC client (UDP)
    // ==========================
    internal class OscClient
    {
        // One client per host:port, shared by every key and dial.
        private static readonly ConcurrentDictionary<string, OscClient> _clients = new ConcurrentDictionary<string, OscClient>();

        private readonly string _host;
        private readonly int _port;
        /// <summary>
        /// The UdpClient is not connected. The destination is given on each Send, so one socket per
        /// host:port serves every caller of that pair.
        /// </summary>
        private readonly UdpClient _udp = new UdpClient();

        private OscClient(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public static OscClient GetOrCreate(string host, int port)
        {
            return _clients.GetOrAdd(host + ":" + port, _ => new OscClient(host, port));
        }

        /// <summary>
        /// Sends one OSC 1.0 message in one datagram: address, type tags, then the arguments
        /// (int32 'i', float32 'f', string 's'), big-endian. A failure is logged, not thrown.
        /// </summary>
        public void Send(string address, params object[] args)
        {
            try
            {
                var ms = new MemoryStream();
                WriteOscString(ms, address);
                // The OSC type tag string always starts with a comma, so a call with no arguments
                // still sends "," after the address.
                var tags = new StringBuilder(",");
                foreach (var a in args)
                {
                    // Tags follow runtime types: int becomes 'i', float becomes 'f', and anything
                    // else, including null, double and bool, becomes 's'. For example,
                    // Send("/cmd", 1, 0.5f, "go") produces ",ifs".
                    tags.Append(a is int ? 'i' : a is float ? 'f' : 's');
                }
                WriteOscString(ms, tags.ToString());

                // One 4-byte buffer is reused for every int and float, because each is written out
                // before the next one overwrites it.
                var word = new byte[4];
                foreach (var a in args)
                {
                    // The second loop must branch in the same order as the tag loop, so that each
                    // argument's bytes match its tag.
                    if (a is int i)
                    {
                        BinaryPrimitives.WriteInt32BigEndian(word, i);
                        ms.Write(word, 0, 4);
                    }
                    else if (a is float f)
                    {
                        BinaryPrimitives.WriteSingleBigEndian(word, f);
                        ms.Write(word, 0, 4);
                    }
                    else
                    {
                        // A null argument was tagged 's', so it is written as an empty OSC string,
                        // four NUL bytes.
                        WriteOscString(ms, a?.ToString() ?? "");
                    }
                }

                byte[] data = ms.ToArray();
                // The whole message goes in one datagram. A host name is passed as it is and
                // resolved by UdpClient on each call.
                _udp.Send(data, data.Length, _host, _port);
            }
            catch (Exception ex)
            {
                Logger.Error($"OscClient.Send {_host}:{_port} {address} exception: {ex.Message}");
            }
        }

        // An OSC string is UTF-8, NUL-terminated and padded with NULs to a multiple of 4 bytes.
        private static void WriteOscString(Stream ms, string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            ms.Write(bytes, 0, bytes.Length);
            // pad ranges from 1 to 4, never 0. A length already divisible by 4 therefore still
            // gets a full word of NULs, which holds the terminator.
            int pad = 4 - bytes.Length % 4;
            // A new byte array is zero-filled, so it supplies exactly pad NUL bytes.
            ms.Write(new byte[pad], 0, pad);
        }
    }
}
