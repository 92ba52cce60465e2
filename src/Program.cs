/*
 * Runs a plugin process that connects to the host's local WebSocket, registers itself, and turns
 * host events into OSC messages for a button action and a dial action. Main parses the launch
 * arguments, connects, sends the registration message and then stays in ReceiveLoop. ReceiveLoop
 * joins the frames of each message and hands the text to HandleMessage, which dispatches on the
 * event name. Static per-context dictionaries carry state from one event to the next: cached
 * button and dial settings, each button's toggle state, each dial's absolute value and press
 * toggle, the last device id seen, and the time of the last unauthorized alert. Hardware events go
 * ahead only when the event's own device id is in the whitelist. Settings events refresh the
 * caches and can redraw toggle buttons through setState and setImage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;

namespace MiveRia
{
    /// <summary>
    /// All state is static and shared. HandleMessage runs one message at a time from ReceiveLoop,
    /// but most replies to the host are started without being awaited, so several sends can still
    /// be running when the next message is handled.
    /// </summary>
    internal class Program
    {
        // LISTA BLANCA: pon aquí los device ids de los AR5 / Pro++ autorizados.
        // Con estos valores el AR5 seguirá funcionando igual.
        //
        // ⚠️⚠️ RECORDATORIO IMPORTANTE ⚠️⚠️
        // Este plugin reutiliza EXACTAMENTE los mismos IDs autorizados que el plugin
        // de teclado original (AlnoLia - Plugin). Si en el futuro añades o eliminas
        // IDs en el plugin de teclado, acuérdate de replicar el mismo cambio aquí,
        // y al revés. De lo contrario los deck dejarían de ser interoperables.
        private static readonly HashSet<string> AuthorizedDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "2ed8d9252e3307cddb0bf8fb628422cb",
            "b373afce50a547acd9fc83f88548f06a",
            "0ebdb9f51efc2319fa9048f7e7cccd67",
            "9186e4a727092db8644149b1cca8af08",
            "b5b3ee809c0ef89427703c7180933e7a",
            "4e9f9efeb68434a6be8df4f7973c0c95",
            "693c9c005bca5dd4f9d9941eb72f1802",
            "113609f348083605147daf08835e4e71",
            "fc76582011e6f11fb2203a71acd75c22",
            "f7e3f4f673353c688054721f6b3ff579",
            "f438fed173750cb57d577647e6bfa2bf",
            "123efcea0571cc1db1fd5bd249f5af13",
            "f4f8146c32c4bd28862441c483190629",
            "693076211f0f634315c6eb5bb6afa540",
            "d5745b0df52a8b8fe48299ea73bd1109",
            "5100cdaca1e28d2bf5ff6b2182c85963",
            "ea013875645b485835eceec2574168c4",
            "f767ab0d32b7c7035b5ed88b6d68503d",
            "7999b112a7ba250eb4ba0ffa640c8ddd",
            "5eabb5c12856390a7d62694f3528e1d9",
            "9e2742dd130b25c8bbc2d77fcdbe2a2b",
            "e75c962a38c6d87c864aa579cd7f1b11",
            "e6f398364cb9e614598e90734048e1d4",
            "fb70138863d9800956f061f5fa6493a1",
            "dcd4f7e73e20d62074e35228e50b593c",
            "347354444fe778e7d5cdba66232fafc9",
            "fc602a1f6c99d3402aa690c2ee457839",
            "f91f99d9a9040507a3a95fa2cf300a5f",
            "3955ad9f9944d0cc11d28b50eb2d396a",
            "41b9e1afadac37812d5acd7d29335711",
            "e49ca7ae321c3c86a80b0c46b11d19a6"
        };

        // UUIDs de las acciones del plugin OSC. DEBEN coincidir con los del manifest.
        private const string ActionOscButton = "com.alnolia.osc.button";
        /// <summary>
        /// The handlers compare both action strings with plain ==. An action id that differs from
        /// these only in letter case is therefore ignored by every handler.
        /// </summary>
        private const string ActionOscDial = "com.alnolia.osc.dial";

        /// <summary>
        /// Created once in Main and null before that. SendAsync and ReceiveLoop check for null and
        /// for the Open state before using it.
        /// </summary>
        private static ClientWebSocket? _webSocket;
        /// <summary>
        /// Zero means no usable -port was parsed. ParseArgs treats zero as failure, so an explicit
        /// "-port 0" is rejected as well.
        /// </summary>
        private static int _port = 0;
        /// <summary>
        /// Sent back unchanged as the uuid of the registration message. If it is empty, ParseArgs
        /// fails and the process exits before connecting.
        /// </summary>
        private static string _pluginUUID = "";
        /// <summary>
        /// Becomes the event name of the first message sent after connecting. If it is empty,
        /// ParseArgs fails.
        /// </summary>
        private static string _registerEvent = "";
        /// <summary>
        /// Read only by DetectAuthorizedDeviceFromInfo. If -info is not given it stays empty, and
        /// that check returns false without parsing.
        /// </summary>
        private static string _infoJson = ""; // El Info que viene con -info en el launch
        /// <summary>
        /// Set once in Main from the launch info and written to the log. The gating of each event
        /// uses that event's own device field instead.
        /// </summary>
        private static volatile bool _hardwareAuthorized = false; // Si el dispositivo es AR5

        // Contexto → Device ID (para avisos sin depender solo de la última orden).
        private static readonly Dictionary<string, string> _contextDeviceId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Control de avisos "no autorizado" para no spamear al Stream Deck.
        private static readonly Dictionary<string, DateTime> _lastAlertPerContext = new Dictionary<string, DateTime>();
        /// <summary>
        /// With the 2 second cooldown, unauthorized presses on one context at 0.0 s, 0.5 s and 2.1
        /// s alert at 0.0 s and 2.1 s only. Unlike _contextDeviceId, _lastAlertPerContext compares
        /// its keys case-sensitively.
        /// </summary>
        private static readonly TimeSpan _alertCooldown = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Names the five physical-input events that HandleMessage checks against the whitelist.
        /// Settings and property inspector events are not listed, so they pass through whatever the
        /// device.
        /// </summary>
        private static bool IsHardwareEvent(string ev)
        {
            // The event name must match exactly, including letter case.
            return ev == "keyDown" || ev == "keyUp"
                || ev == "dialRotate" || ev == "dialDown" || ev == "dialUp";
        }

        // El plugin OSC toma el "device" autorizado SIEMPRE del evento
        // (cada pulsación trae el `device` del deck que la emite). Ya no
        // usamos el "Info" global del arranque, así que en el mismo servidor
        // pueden convivir varios deck autorizados sin interferencias,
        // igual que harían varias instancias del plugin de teclado.
        // Devuelve true si el device del evento está en la lista blanca
        // (AuthorizedDeviceIds). Cubre carasta de evento null/inesperada
        // como NO autorizado (seguridad por defecto).
        private static bool IsAuthorizedDeviceForHardwareEvent(JsonElement root)
        {
            // An empty whitelist denies every device.
            if (AuthorizedDeviceIds.Count == 0)
                return false;
            // An event with no device field is treated as unauthorized.
            if (!root.TryGetProperty("device", out var d))
                return false;

            // A device value that is not a string (a number or an object) becomes empty and fails
            // the check below instead of throwing.
            string mid = d.ValueKind == JsonValueKind.String ? (d.GetString() ?? "") : "";
            if (string.IsNullOrWhiteSpace(mid))
                return false;

            // The id is trimmed and the set ignores case, so " ABC " in the event matches "abc" in
            // the list.
            return AuthorizedDeviceIds.Contains(mid.Trim());
        }

        /// <summary>
        /// True only when HandleMessage has recorded a device id for this context and that id is
        /// whitelisted. A context never seen with a device returns false.
        /// </summary>
        private static bool IsAuthorizedForContext(string context)
        {
            return _contextDeviceId.TryGetValue(context, out var did) && !string.IsNullOrWhiteSpace(did) && AuthorizedDeviceIds.Contains(did.Trim());
        }

        /// <summary>
        /// This is not the negation of IsAuthorizedForContext. A context with no recorded device is
        /// neither authorized nor known-unauthorized, so the property inspector and sendToPlugin
        /// paths treat such contexts as allowed.
        /// </summary>
        private static bool IsKnownUnauthorizedForContext(string context)
        {
            return _contextDeviceId.TryGetValue(context, out var did) && !string.IsNullOrWhiteSpace(did) && !AuthorizedDeviceIds.Contains(did.Trim());
        }

        /// <summary>
        /// Order matters here. Arguments are parsed before connecting, and the registration message
        /// is the first thing sent on the open socket, before ReceiveLoop starts handling events.
        /// Main returns when the loop ends, or when connecting or registering throws.
        /// </summary>
        static async Task Main(string[] args)
        {
            // Logging starts first so that the argument dump and any ParseArgs failure also reach
            // the log file.
            Logger.Init("alnolia_osc_log.txt");
            Logger.Info("========== AlnoLia OSC plugin started ==========");
            Logger.Info("Args: " + string.Join(" ", args));

            // Without a port, a plugin UUID and a register event there is nothing to connect to or
            // register as, so Main stops here.
            if (!ParseArgs(args))
            {
                Logger.Error("ParseArgs failed. Closing.");
                return;
            }

            Logger.Info($"Parsed args → port={_port}, pluginUUID={_pluginUUID}, registerEvent={_registerEvent}");
            Logger.Info($"AuthorizedDeviceIds count = {AuthorizedDeviceIds.Count}");

            // Detectamos el dispositivo autorizado (solo para log; el plugin NO
            // se bloquea globalmente — los avisos/bloqueos se hacen por evento
            // según el `device` que traiga cada orden, igual que en el plugin
            // de teclado).
            _hardwareAuthorized = DetectAuthorizedDeviceFromInfo(_infoJson);
            Logger.Info($"HardwareAuthorized from -info (global): {_hardwareAuthorized}");

            // The socket is created once. When the host closes it or a receive fails, ReceiveLoop
            // exits and Main returns.
            _webSocket = new ClientWebSocket();

            try
            {
                Uri serverUri = new Uri($"ws://127.0.0.1:{_port}/");
                Logger.Info("Connecting WebSocket to " + serverUri);
                await _webSocket.ConnectAsync(serverUri, CancellationToken.None);
                Logger.Info("WebSocket connected OK.");

                // The anonymous object serializes to {"event": registerEvent, "uuid": pluginUUID}.
                // The @ prefix is needed because event is a C# keyword, and without a naming
                // policy System.Text.Json writes the property names as declared.
                string registerMessage = JsonSerializer.Serialize(new
                {
                    @event = _registerEvent,
                    uuid = _pluginUUID
                });
                await SendAsync(registerMessage);
                Logger.Info("Registration event sent.");

                // Awaited, so Main leaves the try block only when the socket closes or the loop
                // breaks on an error.
                await ReceiveLoop();
            }
            catch (Exception ex)
            {
                // Failures to connect or to send the registration land here. They are logged and
                // Main returns.
                Logger.Error($"Main exception: {ex}");
            }
        }

        /// <summary>
        /// Busca en el JSON del "Info" si hay algún device autorizado (por si algún día
        /// queremos comprobar algo global aparte de por evento). Usado aquí solo para log.
        /// </summary>
        private static bool DetectAuthorizedDeviceFromInfo(string infoJson)
        {
            try
            {
                // A missing -info argument leaves the string empty, so the method returns false
                // without parsing.
                if (string.IsNullOrWhiteSpace(infoJson))
                {
                    return false;
                }

                // Malformed JSON throws here and is caught below, which gives false.
                using var doc = JsonDocument.Parse(infoJson);
                var root = doc.RootElement;
                // A top-level "devices" array is expected. Any other shape means no authorized
                // device is found.
                if (!root.TryGetProperty("devices", out var devices) || devices.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }

                foreach (var dev in devices.EnumerateArray())
                {
                    // Entries without a string "id" are skipped instead of failing the whole scan.
                    if (dev.TryGetProperty("id", out var idE) && idE.ValueKind == JsonValueKind.String)
                    {
                        string mid = (idE.GetString() ?? "").Trim();
                        if (!string.IsNullOrEmpty(mid) && AuthorizedDeviceIds.Contains(mid))
                        {
                            // One whitelisted id anywhere in the array is enough. With three
                            // devices where only the second matches, the scan stops at the second.
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Warn("DetectAuthorizedDeviceFromInfo parse error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Scans the arguments as flag and value pairs. The loop does not skip the value after a
        /// flag, so each value is also tested against the cases and, being no flag, matches none.
        /// Unknown flags are ignored, and a repeated flag keeps its last value.
        /// </summary>
        private static bool ParseArgs(string[] args)
        {
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "-port":
                            // "-port 28196" sets _port to 28196. A missing or non-numeric value
                            // leaves _port at 0, which makes the final check fail.
                            if (i + 1 < args.Length && int.TryParse(args[i + 1], out int portVal))
                            {
                                _port = portVal;
                            }
                            break;
                        case "-pluginUUID":
                            // If -pluginUUID is the last argument it has no value, so _pluginUUID
                            // stays empty and the final check fails.
                            if (i + 1 < args.Length)
                            {
                                _pluginUUID = args[i + 1];
                            }
                            break;
                        case "-registerEvent":
                            if (i + 1 < args.Length)
                            {
                                _registerEvent = args[i + 1];
                            }
                            break;
                        case "-info":
                            if (i + 1 < args.Length)
                            {
                                // The whole info JSON arrives as a single argument. Only its
                                // length is logged, not its content.
                                _infoJson = args[i + 1];
                                Logger.Info("Info param length: " + _infoJson.Length);
                            }
                            break;
                    }
                }

                // Success needs a nonzero port and a non-empty UUID and register event. The -info
                // argument is optional.
                return _port != 0 && !string.IsNullOrEmpty(_pluginUUID) && !string.IsNullOrEmpty(_registerEvent);
            }
            catch (Exception ex)
            {
                Logger.Error($"ParseArgs exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Reads one WebSocket message at a time into a memory stream, because the host may split a
        /// message across frames and a frame can be larger than the buffer. The text is dispatched
        /// only after EndOfMessage. A Close frame is answered with a normal close and ends the
        /// loop, and any receive error is logged and also ends it.
        /// </summary>
        private static async Task ReceiveLoop()
        {
            if (_webSocket == null) return;
            // Reads arrive in chunks of up to 8192 bytes. A 20,000-byte message could come as
            // reads of 8192, 8192 and 3616 bytes, all appended to the same stream.
            var buffer = new byte[8192];
            while (_webSocket.State == WebSocketState.Open)
            {
                try
                {
                    // A new stream for each message, so fragments of different messages never mix.
                    var ms = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            Logger.Info("WebSocket close requested by host.");
                            // Answering with CloseAsync completes the close handshake the host
                            // started, and the method returns so nothing more is read.
                            await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            return;
                        }
                        ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    // The payload is decoded once, after all fragments are joined, so a multi-byte
                    // UTF-8 character split between two frames still decodes correctly.
                    string json = Encoding.UTF8.GetString(ms.ToArray());
                    // HandleMessage is synchronous and catches its own errors, so the next receive
                    // starts only after it returns.
                    HandleMessage(json);
                }
                catch (Exception ex)
                {
                    Logger.Error($"ReceiveLoop exception: {ex}");
                    break;
                }
            }
        }

        /// <summary>
        /// If the socket is missing or not open, the message is dropped with a log entry instead of
        /// throwing, so callers that discard the returned task see no failure in that case. Each
        /// message goes out as one complete text frame.
        /// </summary>
        private static async Task SendAsync(string json)
        {
            if (_webSocket == null || _webSocket.State != WebSocketState.Open)
            {
                Logger.Error("SendAsync: WebSocket is not open.");
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            await _webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            // Logged only after the send has completed.
            Logger.Info(">>> " + json);
        }

        /// <summary>
        /// Sends the host's showAlert event for one context. An empty context returns a completed
        /// task and sends nothing.
        /// </summary>
        private static Task ShowAlertAsync(string context)
        {
            if (string.IsNullOrEmpty(context))
                return Task.CompletedTask;

            string payload = JsonSerializer.Serialize(new
            {
                @event = "showAlert",
                context = context
            });
            return SendAsync(payload);
        }

        /// <summary>
        /// Tells the property inspector of one context whether its device is authorized. Both flags
        /// are sent, and they are always opposite. An empty action or context sends nothing.
        /// </summary>
        private static Task SendHardwareStatusToPropertyInspectorAsync(string action, string context, bool authorized)
        {
            if (string.IsNullOrEmpty(action) || string.IsNullOrEmpty(context))
                return Task.CompletedTask;

            var payload = JsonSerializer.Serialize(new
            {
                action = action,
                @event = "sendToPropertyInspector",
                context = context,
                payload = new { pluginAuthorized = authorized, pluginUnauthorized = !authorized }
            });
            return SendAsync(payload);
        }

        /// <summary>
        /// Throttles alerts per context. The timestamp is stored before the sends start, so a
        /// second call within the cooldown returns early even if those sends fail. Each allowed
        /// call logs the device, shows the alert and sends authorized=false to the property
        /// inspector, without awaiting either send.
        /// </summary>
        private static void NotifyUnauthorizedOnce(string action, string context, JsonElement root)
        {
            try
            {
                var now = DateTime.UtcNow;
                // Times are in UTC, so changes of the local clock offset do not lengthen or
                // shorten the cooldown.
                if (_lastAlertPerContext.TryGetValue(context, out var last) && (now - last) < _alertCooldown)
                    return;
                _lastAlertPerContext[context] = now;

                // A missing device field is logged as the placeholder text instead of an id.
                string did = root.TryGetProperty("device", out var d) ? (d.GetString() ?? "") : "(sin device)";

                Logger.Warn($"NO AUTORIZADO: device={did} (ctx={context}, action={action})");
                // Sin MessageBox aquí: el servidor puede llamar a KeyDown en bucle y se repetiría el aviso.
                _ = ShowAlertAsync(context);
                _ = SendHardwareStatusToPropertyInspectorAsync(action, context, false);
            }
            catch (Exception ex)
            {
                Logger.Error($"NotifyUnauthorizedOnce exception: {ex}");
            }
        }

        /// <summary>
        /// Sends setImage with target 0. A null image becomes an empty string in the payload, which
        /// is what ApplyToggleVisual and HandleKeyDown send for the OFF look.
        /// </summary>
        private static Task SetImageAsync(string context, string? base64Image)
        {
            var payload = JsonSerializer.Serialize(new
            {
                @event = "setImage",
                context = context,
                payload = new
                {
                    image = base64Image ?? "",
                    target = 0
                }
            });
            return SendAsync(payload);
        }

        /// <summary>
        /// Sends setState with the given state index. The callers here only pass 0 for off and 1
        /// for on.
        /// </summary>
        private static Task ShowStateAsync(string context, int state)
        {
            var payload = JsonSerializer.Serialize(new
            {
                @event = "setState",
                context = context,
                payload = new { state = state }
            });
            return SendAsync(payload);
        }

        /// <summary>
        /// Persiste la configuracion actual del boton OSC via setSettings. Se
        /// llama solo cuando el modo toggle esta activo, para grabar el nuevo
        /// estado ISON justo despues de una pulsacion. Si el modo toggle NO esta activo
        /// no persistimos nada (asi no quitamos protagonismo al Property
        /// Inspector cuando es lo que manda la misma configuracion).
        /// </summary>
        private static Task PersistButtonSettingsAsync(string context, OscButtonSettings s)
        {
            // Serialization errors are caught and turned into a completed task. The toggle press
            // in HandleKeyDown, which calls this before sending OSC, therefore still sends its
            // message.
            try
            {
                var payload = JsonSerializer.Serialize(new
                {
                    @event = "setSettings",
                    context = context,
                    payload = BuildButtonSettingsPayload(s)
                });
                return SendAsync(payload);
            }
            catch (Exception ex)
            {
                Logger.Error($"PersistButtonSettingsAsync exception: {ex}");
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Maps every settings field back to the same camelCase keys that ParseOscButtonSettings
        /// reads, so settings saved with setSettings parse back to the same values. Because
        /// pushSendString is always written, the parser keeps the saved value on the next load
        /// instead of deriving it from oscArgString.
        /// </summary>
        private static Dictionary<string, object?> BuildButtonSettingsPayload(OscButtonSettings s)
        {
            return new Dictionary<string, object?>
            {
                ["oscHost"] = s.OscHost,
                ["oscPort"] = s.OscPort,
                ["oscAddress"] = s.OscAddress,
                ["oscArgString"] = s.OscArgString,
                ["isToggle"] = s.IsToggle,
                ["toggleValueOn"] = s.ToggleValueOn,
                ["toggleValueOff"] = s.ToggleValueOff,
                ["toggleSendValues"] = s.ToggleSendValues,
                ["toggleOnImage"] = s.ToggleOnImage,
                ["toggleIsOn"] = s.ToggleIsOn,

                ["pushSendString"] = s.PushSendString,
                ["pushSendInt"] = s.PushSendInt,
                ["pushSendFloat"] = s.PushSendFloat,
                ["pushSendBool"] = s.PushSendBool,
                ["pushArgInt"] = s.PushArgInt,
                ["pushArgFloat"] = s.PushArgFloat,
                ["pushArgBool"] = s.PushArgBool,

                ["pushReleaseEnabled"] = s.PushReleaseEnabled,
                ["pushReleaseAddress"] = s.PushReleaseAddress,
                ["pushReleaseSendString"] = s.PushReleaseSendString,
                ["pushReleaseSendInt"] = s.PushReleaseSendInt,
                ["pushReleaseSendFloat"] = s.PushReleaseSendFloat,
                ["pushReleaseSendBool"] = s.PushReleaseSendBool,
                ["pushReleaseArgString"] = s.PushReleaseArgString,
                ["pushReleaseArgInt"] = s.PushReleaseArgInt,
                ["pushReleaseArgFloat"] = s.PushReleaseArgFloat,
                ["pushReleaseArgBool"] = s.PushReleaseArgBool
            };
        }

        /// <summary>
        /// Estado de toggle en memoria para reaplicar la imagen (mensaje "ON" o imagen) al abrir la app.
        /// </summary>
        private static readonly Dictionary<string, bool> _buttonToggleState = new Dictionary<string, bool>();

        /// <summary>
        /// Redraws a toggle button from the ToggleIsOn value in its settings: state 1 with the
        /// configured on-image, or state 0 with an empty image. Non-toggle buttons and blank
        /// contexts are left untouched. It reads the settings object, not _buttonToggleState, so
        /// callers update both before calling it.
        /// </summary>
        private static void ApplyToggleVisual(string context, OscButtonSettings s)
        {
            if (string.IsNullOrWhiteSpace(context))
            {
                return;
            }
            if (!s.IsToggle)
            {
                return;
            }

            bool on = s.ToggleIsOn;
            // setState goes first, then setImage. Neither send is awaited, so the order in which
            // they finish is not guaranteed.
            _ = ShowStateAsync(context, on ? 1 : 0);
            if (on)
            {
                // An empty ToggleOnImage is passed as null, which SetImageAsync sends as an empty
                // image string.
                string? img = !string.IsNullOrEmpty(s.ToggleOnImage) ? s.ToggleOnImage : null;
                _ = SetImageAsync(context, img);
            }
            else
            {
                _ = SetImageAsync(context, null);
            }
        }

        /// <summary>
        /// Last known settings for each button context. willAppear, didReceiveSettings,
        /// sendToPlugin and every keyDown write it. keyUp reads only this cache, because it never
        /// parses settings from its own payload.
        /// </summary>
        private static readonly Dictionary<string, OscButtonSettings> _buttonSettings = new Dictionary<string, OscButtonSettings>();
        /// <summary>
        /// Last known settings for each dial context. Every dial event that carries non-empty
        /// settings replaces the entry, and events without settings reuse it.
        /// </summary>
        private static readonly Dictionary<string, OscDialSettings> _dialSettings = new Dictionary<string, OscDialSettings>();
        /// <summary>
        /// Per-dial running state: the absolute value, the time of the last accelerated pulse and
        /// the press toggle flag. It is created on the first absolute turn or press and is never
        /// reset when settings change, so a changed range only affects the value through the clamp
        /// in HandleDialRotate.
        /// </summary>
        private static readonly Dictionary<string, OscDialAbsState> _dialAbsState = new Dictionary<string, OscDialAbsState>();

        /// <summary>
        /// Parses one host message and routes it by event name. The device id is recorded for the
        /// context before the authorization check. Later events for that context that lack a device
        /// field can then still be judged by IsKnownUnauthorizedForContext.
        /// </summary>
        private static void HandleMessage(string json)
        {
            Logger.Info("<<< " + json);
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // A message with no "event" field is ignored.
                if (!root.TryGetProperty("event", out var eventElement))
                {
                    return;
                }
                string evName = eventElement.GetString() ?? "";

                // A missing action or context becomes an empty string. The handlers then match no
                // action, and the helpers that check for empty values send nothing.
                string action = root.TryGetProperty("action", out var aEl) ? (aEl.GetString() ?? "") : "";
                string context = root.TryGetProperty("context", out var cEl) ? (cEl.GetString() ?? "") : "";

                // Only non-blank string ids are recorded, trimmed. An event without a device never
                // clears an id recorded earlier for the same context.
                if (!string.IsNullOrWhiteSpace(context) && root.TryGetProperty("device", out var dEl) && dEl.ValueKind == JsonValueKind.String)
                {
                    var did = dEl.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(did))
                    {
                        _contextDeviceId[context] = did.Trim();
                    }
                }

                // The central gate for keyDown, keyUp and the three dial events. A non-whitelisted
                // device gets a throttled alert, and the event is not dispatched.
                if (IsHardwareEvent(evName) && !IsAuthorizedDeviceForHardwareEvent(root))
                {
                    NotifyUnauthorizedOnce(action, context, root);
                    return;
                }

                switch (evName)
                {
                    case "willAppear":
                        HandleWillAppear(action, context, root);
                        // After the settings are applied, the property inspector is told whether
                        // the device recorded for this context is whitelisted. That id may have
                        // been recorded moments ago from this same message.
                        _ = SendHardwareStatusToPropertyInspectorAsync(action, context, IsAuthorizedForContext(context));
                        break;
                    case "didReceiveSettings":
                        HandleDidReceiveSettings(action, context, root);
                        break;
                    case "propertyInspectorDidAppear":
                        HandlePropertyInspectorDidAppear(action, context);
                        break;
                    case "sendToPlugin":
                        HandleSendToPlugin(action, context, root);
                        break;
                    case "keyDown":
                        HandleKeyDown(action, context, root);
                        break;
                    case "keyUp":
                        HandleKeyUp(action, context, root);
                        break;
                    case "dialRotate":
                        HandleDialRotate(action, context, root);
                        break;
                    case "dialDown":
                        HandleDialDown(action, context, root);
                        break;
                    case "dialUp":
                        HandleDialUp(action, context, root);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"HandleMessage exception: {ex}");
            }
        }

        /// <summary>
        /// True for a JSON object with at least one property. Arrays, strings, null and {} all
        /// return false. The loop returns on the first property, so large objects are never fully
        /// walked. Handlers use this to decide whether incoming settings replace the cache.
        /// </summary>
        private static bool IsNonEmptyObject(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            foreach (var _ in e.EnumerateObject())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Acepta alternativas de nombre por compatibilidad con PIs antiguos/variantes.
        /// </summary>
        private static double ReadDoubleAny(JsonElement obj, double fallback, params string[] keys)
        {
            // Keys are tried in the order given, and the first numeric one wins. With {"absMin":
            // "x", "absMinValue": 5}, the string under absMin is skipped and 5 is returned.
            foreach (var key in keys)
            {
                if (!obj.TryGetProperty(key, out var el) || el.ValueKind != JsonValueKind.Number)
                {
                    continue;
                }
                try
                {
                    // A number that GetDouble rejects does not abort the lookup. The loop moves on
                    // to the next key.
                    return el.GetDouble();
                }
                catch
                {
                    // siguiente key
                }
            }
            // If no key holds a usable number, the caller's default is returned, for example 0.0
            // for the dial minimum and 100.0 for the maximum.
            return fallback;
        }

        /// <summary>
        /// Chooses settings in priority order: non-empty settings from the payload, then the cache
        /// for this context, then defaults. The result is stored so later events without settings
        /// can use it. For a toggle button, _buttonToggleState is seeded from the saved toggleIsOn
        /// and the key is redrawn, so the key shows the saved on/off look when it appears.
        /// </summary>
        private static void HandleWillAppear(string action, string context, JsonElement root)
        {
            try
            {
                // With no payload there is nothing to load, and the cache stays as it was.
                if (!root.TryGetProperty("payload", out var payload))
                {
                    return;
                }

                if (action == ActionOscButton)
                {
                    OscButtonSettings btnSettings;
                    // An empty {} settings object falls back to the cache instead of wiping an
                    // existing configuration.
                    if (payload.TryGetProperty("settings", out var settingsEl) && IsNonEmptyObject(settingsEl))
                    {
                        btnSettings = ParseOscButtonSettings(settingsEl);
                    }
                    else if (_buttonSettings.TryGetValue(context, out var cached))
                    {
                        btnSettings = cached;
                    }
                    else
                    {
                        btnSettings = new OscButtonSettings();
                    }

                    _buttonSettings[context] = btnSettings;
                    Logger.Info($"willAppear (OSC Button) ctx={context}, host={btnSettings.OscHost}:{btnSettings.OscPort}, addr={btnSettings.OscAddress}");

                    // Non-toggle buttons are not redrawn here, and their entry in
                    // _buttonToggleState is left as it was.
                    if (btnSettings.IsToggle)
                    {
                        _buttonToggleState[context] = btnSettings.ToggleIsOn;
                        ApplyToggleVisual(context, btnSettings);
                    }
                }
                else if (action == ActionOscDial)
                {
                    OscDialSettings dialSettings;
                    // The same priority rule as for buttons. The dial's running value in
                    // _dialAbsState is not touched, so it carries over when the dial reappears.
                    if (payload.TryGetProperty("settings", out var settingsEl) && IsNonEmptyObject(settingsEl))
                    {
                        dialSettings = ParseOscDialSettings(settingsEl);
                    }
                    else if (_dialSettings.TryGetValue(context, out var cached))
                    {
                        dialSettings = cached;
                    }
                    else
                    {
                        dialSettings = new OscDialSettings();
                    }

                    _dialSettings[context] = dialSettings;
                    Logger.Info($"willAppear (OSC Dial) ctx={context}, host={dialSettings.OscHost}:{dialSettings.OscPort}, relMode={dialSettings.UseRelativeMode}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"HandleWillAppear exception: {ex}");
            }
        }

        /// <summary>
        /// Unlike willAppear, there is no fallback here. The settings must be a non-empty object or
        /// the event is ignored. Parsed settings replace the cache entry whole, so keys missing
        /// from the payload fall back to the type's defaults rather than to earlier values.
        /// </summary>
        private static void HandleDidReceiveSettings(string action, string context, JsonElement root)
        {
            try
            {
                if (!root.TryGetProperty("payload", out var payload))
                {
                    return;
                }
                if (!payload.TryGetProperty("settings", out var settingsElement))
                {
                    return;
                }
                if (!IsNonEmptyObject(settingsElement))
                {
                    Logger.Info("didReceiveSettings with empty settings for ctx=" + context + ", action=" + action);
                    return;
                }

                if (action == ActionOscButton)
                {
                    var s = ParseOscButtonSettings(settingsElement);
                    _buttonSettings[context] = s;
                    Logger.Info($"didReceiveSettings (OSC Button) ctx={context}, host={s.OscHost}:{s.OscPort}, addr={s.OscAddress}");

                    // A received toggleIsOn overrides the in-memory toggle state, and the key is
                    // redrawn to match it.
                    if (s.IsToggle)
                    {
                        _buttonToggleState[context] = s.ToggleIsOn;
                        ApplyToggleVisual(context, s);
                    }
                }
                else if (action == ActionOscDial)
                {
                    var d = ParseOscDialSettings(settingsElement);
                    _dialSettings[context] = d;
                    Logger.Info($"didReceiveSettings (OSC Dial) ctx={context}, host={d.OscHost}:{d.OscPort}, relMode={d.UseRelativeMode}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"HandleDidReceiveSettings exception: {ex}");
            }
        }

        /// <summary>
        /// El PI puede abrirse sin haber cambiado nada (p. ej. tras restart del PI en Stream Deck+).
        /// Reenviamos el estado de licencia de la misma forma que en teclado (sendToPropertyInspector).
        /// </summary>
        private static async void HandlePropertyInspectorDidAppear(string action, string context)
        {
            try
            {
                Logger.Info("PropertyInspectorDidAppear → action=" + action + ", ctx=" + context);
                // A context with no recorded device counts as authorized here, because only a
                // recorded id that is not whitelisted sets knownUnauthorized.
                bool knownUnauthorized = IsKnownUnauthorizedForContext(context);
                var msg = new
                {
                    action = action,
                    @event = "sendToPropertyInspector",
                    context = context,
                    payload = new
                    {
                        pluginAuthorized = !knownUnauthorized,
                        pluginUnauthorized = knownUnauthorized
                    }
                };
                // The message is built inline rather than through
                // SendHardwareStatusToPropertyInspectorAsync, so it is sent even when the action
                // or context is empty.
                await SendAsync(JsonSerializer.Serialize(msg));
            }
            catch (Exception ex)
            {
                Logger.Error($"HandlePropertyInspectorDidAppear exception: {ex}");
            }
        }

        /// <summary>
        /// Mensajes del PI: los datos vienen en payload.settings o directamente en payload.
        /// </summary>
        private static void HandleSendToPlugin(string action, string context, JsonElement root)
        {
            try
            {
                // A context already known to belong to a non-whitelisted device gets an alert and
                // a status update, and its settings are not stored. This path does not go through
                // the cooldown in NotifyUnauthorizedOnce.
                if (IsKnownUnauthorizedForContext(context))
                {
                    _ = ShowAlertAsync(context);
                    _ = SendHardwareStatusToPropertyInspectorAsync(action, context, false);
                    return;
                }

                if (!root.TryGetProperty("payload", out var payload))
                {
                    return;
                }

                JsonElement settingsEl;
                // Accepts both {"payload":{"settings":{...}}} and a flat {"payload":{...}}. If a
                // "settings" key is present it is used even when empty, and an empty one then ends
                // processing at the check below.
                if (payload.TryGetProperty("settings", out var ss))
                {
                    settingsEl = ss;
                }
                else
                {
                    settingsEl = payload;
                }
                if (!IsNonEmptyObject(settingsEl))
                {
                    return;
                }

                if (action == ActionOscButton)
                {
                    // El preview del PI puede enviar estado atrasado de toggle (ON/OFF anterior)
                    // mezclado con Ip/Puerto/etiquetas. Preservamos siempre el estado de toggle actual
                    // del Stream Deck salvo que incluya explícitamente "toggleIsOn" en el payload
                    // interno.
                    var prevWasToggleOn = _buttonToggleState.TryGetValue(context, out var prevT) && prevT;

                    OscButtonSettings s = ParseOscButtonSettings(settingsEl);
                    // Example: the toggle is ON in memory and the inspector sends only oscHost and
                    // oscPort. ToggleIsOn is set back to true instead of keeping what the parser
                    // left. If the payload does include toggleIsOn, that value wins.
                    if (!settingsEl.TryGetProperty("toggleIsOn", out _))
                    {
                        s.ToggleIsOn = prevWasToggleOn;
                    }

                    _buttonSettings[context] = s;
                    // For toggle buttons the in-memory state and the key image are updated at
                    // once. The settings are not sent back with setSettings on this path.
                    if (s.IsToggle)
                    {
                        _buttonToggleState[context] = s.ToggleIsOn;
                        ApplyToggleVisual(context, s);
                    }
                }
                else if (action == ActionOscDial)
                {
                    // Dial settings replace the cache entry whole. The absolute-mode value and
                    // press toggle flag in _dialAbsState are kept.
                    var d = ParseOscDialSettings(settingsEl);
                    _dialSettings[context] = d;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"HandleSendToPlugin exception: {ex}");
            }
        }

        /// <summary>
        /// Handles a button press. Settings are resolved as in willAppear; then the method either
        /// flips the toggle state and sends the ON or OFF message, or, for a push button, sends the
        /// press message. OSC is sent only when a host and a positive port are configured. The
        /// client comes from OscClient.GetOrCreate with that host and port.
        /// </summary>
        private static void HandleKeyDown(string action, string context, JsonElement root)
        {
            try
            {
                if (action != ActionOscButton)
                {
                    return;
                }
                // The same device check that HandleMessage makes. On failure the throttled alert
                // is shown and nothing is sent.
                if (!IsAuthorizedDeviceForHardwareEvent(root))
                {
                    NotifyUnauthorizedOnce(action, context, root);
                    return;
                }

                OscButtonSettings s;
                if (root.TryGetProperty("payload", out var payload)
                    && payload.TryGetProperty("settings", out var settingsEl)
                    && IsNonEmptyObject(settingsEl))
                {
                    s = ParseOscButtonSettings(settingsEl);
                }
                else if (_buttonSettings.TryGetValue(context, out var cached))
                {
                    s = cached;
                }
                else
                {
                    s = new OscButtonSettings();
                }
                // The resolved settings are cached even if the send below is skipped, so keyUp
                // later sees the same settings this press used.
                _buttonSettings[context] = s;

                // A blank host or a port of 0 or less means the button is not set up. No OSC is
                // sent, and the key is not redrawn.
                if (string.IsNullOrWhiteSpace(s.OscHost) || s.OscPort <= 0)
                {
                    return;
                }

                var client = OscClient.GetOrCreate(s.OscHost, s.OscPort);

                if (s.IsToggle)
                {
                    // Cada pulsación alterna el estado y lo persiste.
                    var wasOn = _buttonToggleState.TryGetValue(context, out var prev) && prev;
                    // The new state comes from _buttonToggleState, not from settings in this
                    // event, so a stale toggleIsOn in the payload does not decide the direction. A
                    // context with no recorded state counts as OFF, so its first press turns it
                    // ON.
                    var toggleNow = !wasOn;
                    _buttonToggleState[context] = toggleNow;
                    s.ToggleIsOn = toggleNow;
                    _buttonSettings[context] = s;
                    // The new ON/OFF state is written back with setSettings, so it is part of the
                    // saved settings the next time willAppear or didReceiveSettings arrives.
                    _ = PersistButtonSettingsAsync(context, s);

                    var args = new List<object>();
                    // On ON the arguments go in this order: string, int, float, bool as 1/0, then
                    // the toggle ON value. Example: PushSendInt with 5 and ToggleSendValues with
                    // ON value 1.0 sends [5, 1.0f] to OscAddress.
                    if (toggleNow)
                    {
                        if (s.PushSendString && !string.IsNullOrEmpty(s.OscArgString)) args.Add(s.OscArgString);
                        if (s.PushSendInt) args.Add(s.PushArgInt);
                        if (s.PushSendFloat) args.Add((float)s.PushArgFloat);
                        if (s.PushSendBool) args.Add(s.PushArgBool ? 1 : 0);
                        if (s.ToggleSendValues) args.Add((float)s.ToggleValueOn);

                        // With no arguments selected, the message goes out with the address alone.
                        if (args.Count == 0) client.Send(s.OscAddress);
                        else client.Send(s.OscAddress, args.ToArray());
                    }
                    else
                    {
                        // Switching OFF uses the release argument set, so the release settings
                        // also decide what a toggle sends when it turns off.
                        if (s.PushReleaseSendString && !string.IsNullOrEmpty(s.PushReleaseArgString)) args.Add(s.PushReleaseArgString);
                        if (s.PushReleaseSendInt) args.Add(s.PushReleaseArgInt);
                        if (s.PushReleaseSendFloat) args.Add((float)s.PushReleaseArgFloat);
                        if (s.PushReleaseSendBool) args.Add(s.PushReleaseArgBool ? 1 : 0);
                        if (s.ToggleSendValues) args.Add((float)s.ToggleValueOff);

                        // OFF goes to the release address only when release is enabled and that
                        // address is not blank. Otherwise the ON address is reused.
                        string offAddr = s.PushReleaseEnabled && !string.IsNullOrWhiteSpace(s.PushReleaseAddress) ? s.PushReleaseAddress : s.OscAddress;
                        if (args.Count == 0) client.Send(offAddr);
                        else client.Send(offAddr, args.ToArray());
                    }

                    // The key image is updated after the OSC send: state 1 with the on-image, or
                    // state 0 with an empty image.
                    if (toggleNow)
                    {
                        _ = ShowStateAsync(context, 1);
                        string? img = !string.IsNullOrEmpty(s.ToggleOnImage) ? s.ToggleOnImage : null;
                        _ = SetImageAsync(context, img);
                    }
                    else
                    {
                        _ = ShowStateAsync(context, 0);
                        _ = SetImageAsync(context, null);
                    }
                }
                else
                {
                    // Push buttons are set to state 0 with an empty image on every press, which
                    // clears any toggle look left over from earlier settings.
                    _ = ShowStateAsync(context, 0);
                    _ = SetImageAsync(context, null);

                    var args = new List<object>();
                    // The same argument order as the toggle ON case, without a toggle value. The
                    // string is added only when it is non-empty.
                    if (s.PushSendString && !string.IsNullOrEmpty(s.OscArgString)) args.Add(s.OscArgString);
                    if (s.PushSendInt) args.Add(s.PushArgInt);
                    if (s.PushSendFloat) args.Add((float)s.PushArgFloat);
                    if (s.PushSendBool) args.Add(s.PushArgBool ? 1 : 0);

                    if (args.Count == 0) client.Send(s.OscAddress);
                    else client.Send(s.OscAddress, args.ToArray());
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"HandleKeyDown (OSC Button) exception: {ex}");
            }
        }

        /// <summary>
        /// Sends a release message only for push buttons with PushReleaseEnabled; toggle buttons
        /// act only on keyDown. Settings come only from the cache, so a release on a context that
        /// was never pressed or loaded sends nothing. The unauthorized branch shows an alert
        /// directly, without the cooldown that the press path uses.
        /// </summary>
        private static void HandleKeyUp(string action, string context, JsonElement root)
        {
            try
            {
                if (action != ActionOscButton)
                {
                    return;
                }
                if (!IsAuthorizedDeviceForHardwareEvent(root))
                {
                    _ = ShowAlertAsync(context);
                    return;
                }

                // Solo actuamos si es un boton push con accion de release
                // explicita (PushReleaseEnabled).
                if (!_buttonSettings.TryGetValue(context, out var s))
                {
                    return;
                }
                if (s.IsToggle)
                {
                    return; // Con toggle no enviamos nada en el release.
                }
                if (!s.PushReleaseEnabled)
                {
                    return; // Boton push sin accion en release.
                }
                if (string.IsNullOrWhiteSpace(s.OscHost) || s.OscPort <= 0)
                {
                    return;
                }

                // A blank release address falls back to the press address. If both are blank,
                // nothing is sent.
                string addr = !string.IsNullOrWhiteSpace(s.PushReleaseAddress) ? s.PushReleaseAddress : s.OscAddress;
                if (string.IsNullOrWhiteSpace(addr))
                {
                    return;
                }

                var client = OscClient.GetOrCreate(s.OscHost, s.OscPort);
                var releaseArgs = new List<object>();
                // Arguments go in this order: string, int, float, bool as 1/0. The string is
                // skipped when empty even if its flag is set.
                if (s.PushReleaseSendString && !string.IsNullOrEmpty(s.PushReleaseArgString)) releaseArgs.Add(s.PushReleaseArgString);
                if (s.PushReleaseSendInt) releaseArgs.Add(s.PushReleaseArgInt);
                if (s.PushReleaseSendFloat) releaseArgs.Add((float)s.PushReleaseArgFloat);
                if (s.PushReleaseSendBool) releaseArgs.Add(s.PushReleaseArgBool ? 1 : 0);
                if (releaseArgs.Count == 0) client.Send(addr);
                else client.Send(addr, releaseArgs.ToArray());
            }
            catch (Exception ex)
            {
                Logger.Error($"HandleKeyUp (OSC Button) exception: {ex}");
            }
        }

        /// <summary>
        /// Turns a dial rotation into OSC. ticks is the signed number of steps in the payload; the
        /// code treats values above zero as right and below as left, and ignores zero. Relative
        /// mode forwards the tick count or only the direction. Absolute mode keeps a running value
        /// per context and sends it after each turn.
        /// </summary>
        private static void HandleDialRotate(string action, string context, JsonElement root)
        {
            try
            {
                if (action != ActionOscDial)
                {
                    return;
                }
                if (!IsAuthorizedDeviceForHardwareEvent(root))
                {
                    NotifyUnauthorizedOnce(action, context, root);
                    return;
                }
                if (!root.TryGetProperty("payload", out var payload))
                {
                    return;
                }
                if (!payload.TryGetProperty("ticks", out var ticksEl))
                {
                    return;
                }
                int ticks = ticksEl.GetInt32();
                // A zero tick count returns before settings are resolved, so such an event leaves
                // the cache unchanged.
                if (ticks == 0)
                {
                    return;
                }

                OscDialSettings s;
                if (payload.TryGetProperty("settings", out var settingsEl) && IsNonEmptyObject(settingsEl))
                {
                    s = ParseOscDialSettings(settingsEl);
                }
                else if (_dialSettings.TryGetValue(context, out var cached))
                {
                    s = cached;
                }
                else
                {
                    s = new OscDialSettings();
                }
                _dialSettings[context] = s;

                if (string.IsNullOrWhiteSpace(s.OscHost) || s.OscPort <= 0)
                {
                    return;
                }

                var client = OscClient.GetOrCreate(s.OscHost, s.OscPort);

                if (s.UseRelativeMode)
                {
                    // In tick mode one address receives the optional extras followed by ticks as
                    // the last argument. With ticks -3 and an int extra of 7, the message carries
                    // [7, -3].
                    if (s.RelSendTicks)
                    {
                        var relArgs = new List<object>();
                        if (s.RelExtraSendString && !string.IsNullOrEmpty(s.RelExtraArgString)) relArgs.Add(s.RelExtraArgString);
                        if (s.RelExtraSendInt) relArgs.Add(s.RelExtraArgInt);
                        if (s.RelExtraSendFloat) relArgs.Add((float)s.RelExtraArgFloat);
                        if (s.RelExtraSendBool) relArgs.Add(s.RelExtraArgBool ? 1 : 0);
                        relArgs.Add(ticks);
                        // When ticks is the only argument, it is sent as a single value rather
                        // than inside an array.
                        if (relArgs.Count == 1) client.Send(s.RelAddress, ticks);
                        else client.Send(s.RelAddress, relArgs.ToArray());
                    }
                    else
                    {
                        // Una direccion para izquierda, otra para derecha
                        bool isRight = ticks > 0;
                        // Example: ticks 2 with RelAddressRight blank goes to RelAddress, and
                        // ticks -1 with RelAddressLeft set goes to that left address. The tick
                        // count itself is not sent in this mode.
                        string addr = isRight
                            ? (string.IsNullOrWhiteSpace(s.RelAddressRight) ? s.RelAddress : s.RelAddressRight)
                            : (string.IsNullOrWhiteSpace(s.RelAddressLeft) ? s.RelAddress : s.RelAddressLeft);
                        var dirArgs = new List<object>();
                        // With separate arguments, each direction uses its own extra set.
                        // Otherwise both directions share the general relative extras.
                        if (s.RelDirectionalSeparateArgs)
                        {
                            if (isRight)
                            {
                                if (s.RelRightExtraSendString && !string.IsNullOrEmpty(s.RelRightExtraArgString)) dirArgs.Add(s.RelRightExtraArgString);
                                if (s.RelRightExtraSendInt) dirArgs.Add(s.RelRightExtraArgInt);
                                if (s.RelRightExtraSendFloat) dirArgs.Add((float)s.RelRightExtraArgFloat);
                                if (s.RelRightExtraSendBool) dirArgs.Add(s.RelRightExtraArgBool ? 1 : 0);
                            }
                            else
                            {
                                if (s.RelLeftExtraSendString && !string.IsNullOrEmpty(s.RelLeftExtraArgString)) dirArgs.Add(s.RelLeftExtraArgString);
                                if (s.RelLeftExtraSendInt) dirArgs.Add(s.RelLeftExtraArgInt);
                                if (s.RelLeftExtraSendFloat) dirArgs.Add((float)s.RelLeftExtraArgFloat);
                                if (s.RelLeftExtraSendBool) dirArgs.Add(s.RelLeftExtraArgBool ? 1 : 0);
                            }
                        }
                        else
                        {
                            if (s.RelExtraSendString && !string.IsNullOrEmpty(s.RelExtraArgString)) dirArgs.Add(s.RelExtraArgString);
                            if (s.RelExtraSendInt) dirArgs.Add(s.RelExtraArgInt);
                            if (s.RelExtraSendFloat) dirArgs.Add((float)s.RelExtraArgFloat);
                            if (s.RelExtraSendBool) dirArgs.Add(s.RelExtraArgBool ? 1 : 0);
                        }
                        if (dirArgs.Count == 0) client.Send(addr);
                        else client.Send(addr, dirArgs.ToArray());
                    }
                }
                else
                {
                    // Modo absoluto
                    if (!_dialAbsState.TryGetValue(context, out var absState))
                    {
                        // The first absolute turn starts from the middle of the range, so a range
                        // of 0 to 100 starts at 50 before this turn's step is applied.
                        absState = new OscDialAbsState
                        {
                            CurrentValue = (s.AbsMin + s.AbsMax) * 0.5
                        };
                        _dialAbsState[context] = absState;
                    }

                    // The step is never less than 0.0001, so a zero or negative configured step
                    // still moves the value a little in the direction of the turn.
                    double step = Math.Max(0.0001, s.AbsStep);
                    int direction = Math.Sign(ticks);
                    int mag = Math.Abs(ticks);

                    double accelMultiplier = 1.0;
                    // A pulse measures its gap from the last accelerated turn. A new state holds
                    // no earlier pulse, so its first accelerated turn counts as slow (x2). The
                    // timestamp is only updated inside this branch.
                    if (s.AbsAccelEnabled)
                    {
                        var now = DateTime.UtcNow;
                        var deltaMs = (now - absState.LastRotateTime).TotalMilliseconds;
                        absState.LastRotateTime = now;
                        // < 40ms entre pulsos = acelerado fuerte
                        // < 120ms = rapido
                        // resto = x2
                        if (deltaMs < 40) accelMultiplier = 8.0;
                        else if (deltaMs < 120) accelMultiplier = 4.0;
                        else accelMultiplier = 2.0;
                    }

                    // The stored value is first clamped to the current range. If new settings
                    // narrowed the range, the old value is pulled inside before the step is added.
                    absState.CurrentValue = Math.Clamp(absState.CurrentValue, s.AbsMin, s.AbsMax);
                    // Worked example: range 0 to 100, step 1, value 50, ticks -3, acceleration on
                    // and 80 ms since the last pulse gives 4x, so delta = -1 * 3 * 1 * 4 = -12 and
                    // 38 is sent. The same turn 150 ms after the last pulse gets 2x, giving 44.
                    double delta = direction * mag * step * accelMultiplier;
                    // Clamping again stops a large delta at the range ends. A value of 95 with a
                    // delta of +12 becomes 100, not 107.
                    absState.CurrentValue = Math.Clamp(absState.CurrentValue + delta, s.AbsMin, s.AbsMax);

                    var absArgs = new List<object>();
                    if (s.AbsExtraSendString && !string.IsNullOrEmpty(s.AbsExtraArgString)) absArgs.Add(s.AbsExtraArgString);
                    if (s.AbsExtraSendInt) absArgs.Add(s.AbsExtraArgInt);
                    if (s.AbsExtraSendFloat) absArgs.Add((float)s.AbsExtraArgFloat);
                    if (s.AbsExtraSendBool) absArgs.Add(s.AbsExtraArgBool ? 1 : 0);
                    // The current value is always the last argument, after any extras, and is sent
                    // as a 32-bit float.
                    absArgs.Add((float)absState.CurrentValue);
                    // When there are no extras, the value is sent alone rather than inside an
                    // array.
                    if (absArgs.Count == 1) client.Send(s.AbsAddress, (float)absState.CurrentValue);
                    else client.Send(s.AbsAddress, absArgs.ToArray());
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"HandleDialRotate (OSC) exception: {ex}");
            }
        }

        /// <summary>
        /// Sends the dial's press message when PressEnabled is set and a host and port are
        /// configured. In toggle mode each press flips PressToggleState and sends either the ON
        /// message or the release message. Otherwise every press sends the same press message.
        /// dialUp sends nothing to pair with it.
        /// </summary>
        private static void HandleDialDown(string action, string context, JsonElement root)
        {
            try
            {
                if (action != ActionOscDial)
                {
                    return;
                }
                if (!IsAuthorizedDeviceForHardwareEvent(root))
                {
                    NotifyUnauthorizedOnce(action, context, root);
                    return;
                }

                OscDialSettings s;
                if (root.TryGetProperty("payload", out var payload)
                    && payload.TryGetProperty("settings", out var settingsEl)
                    && IsNonEmptyObject(settingsEl))
                {
                    s = ParseOscDialSettings(settingsEl);
                }
                else if (_dialSettings.TryGetValue(context, out var cached))
                {
                    s = cached;
                }
                else
                {
                    s = new OscDialSettings();
                }
                _dialSettings[context] = s;

                // With press disabled the settings are still cached, but nothing is sent.
                if (!s.PressEnabled)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(s.OscHost) || s.OscPort <= 0)
                {
                    return;
                }

                var client = OscClient.GetOrCreate(s.OscHost, s.OscPort);

                // Press state shares its object with the absolute-mode state. A state created here
                // also starts CurrentValue at the range midpoint, as a first absolute turn does.
                if (!_dialAbsState.TryGetValue(context, out var absState))
                {
                    absState = new OscDialAbsState { CurrentValue = (s.AbsMin + s.AbsMax) * 0.5 };
                    _dialAbsState[context] = absState;
                }

                // Example: from a new state the first press sets the flag to true and sends the
                // press extras to PressAddress. The second press sets it to false and sends the
                // release arguments.
                if (s.PressToggle)
                {
                    absState.PressToggleState = !absState.PressToggleState;
                    bool isOn = absState.PressToggleState;
                    string addr;
                    if (isOn)
                    {
                        addr = s.PressAddress;
                    }
                    else
                    {
                        // OFF uses PressReleaseAddress only when the alternate-address option is
                        // on and that address is not blank. Otherwise OFF reuses the press
                        // address, with the release arguments.
                        addr = s.PressReleaseUseAltAddress
                            && !string.IsNullOrWhiteSpace(s.PressReleaseAddress)
                            ? s.PressReleaseAddress
                            : s.PressAddress;
                    }
                    var pdArgs = new List<object>();
                    if (isOn)
                    {
                        // Arguments go in this order: string, int, float, bool as 1/0. An empty
                        // string is skipped even when its flag is set.
                        if (s.PressExtraSendString && !string.IsNullOrEmpty(s.PressExtraArgString)) pdArgs.Add(s.PressExtraArgString);
                        if (s.PressExtraSendInt) pdArgs.Add(s.PressExtraArgInt);
                        if (s.PressExtraSendFloat) pdArgs.Add((float)s.PressExtraArgFloat);
                        if (s.PressExtraSendBool) pdArgs.Add(s.PressExtraArgBool ? 1 : 0);
                        if (pdArgs.Count == 0) client.Send(addr);
                        else client.Send(addr, pdArgs.ToArray());
                    }
                    else
                    {
                        if (s.PressReleaseSendString && !string.IsNullOrEmpty(s.PressReleaseArgString)) pdArgs.Add(s.PressReleaseArgString);
                        if (s.PressReleaseSendInt) pdArgs.Add(s.PressReleaseArgInt);
                        if (s.PressReleaseSendFloat) pdArgs.Add((float)s.PressReleaseArgFloat);
                        if (s.PressReleaseSendBool) pdArgs.Add(s.PressReleaseArgBool ? 1 : 0);
                        if (pdArgs.Count == 0) client.Send(addr);
                        else client.Send(addr, pdArgs.ToArray());
                    }
                    // Toggle mode returns here, so the plain press message below is not sent as
                    // well.
                    return;
                }

                // Plain press mode sends the press extras to PressAddress on every press. The
                // press toggle flag is left as it is.
                var pdmArgs = new List<object>();
                if (s.PressExtraSendString && !string.IsNullOrEmpty(s.PressExtraArgString)) pdmArgs.Add(s.PressExtraArgString);
                if (s.PressExtraSendInt) pdmArgs.Add(s.PressExtraArgInt);
                if (s.PressExtraSendFloat) pdmArgs.Add((float)s.PressExtraArgFloat);
                if (s.PressExtraSendBool) pdmArgs.Add(s.PressExtraArgBool ? 1 : 0);
                if (pdmArgs.Count == 0) client.Send(s.PressAddress);
                else client.Send(s.PressAddress, pdmArgs.ToArray());
            }
            catch (Exception ex)
            {
                Logger.Error($"HandleDialDown (OSC) exception: {ex}");
            }
        }

        /// <summary>
        /// Only refreshes the cached dial settings from the event, after the same device check as
        /// the other dial events. No OSC message is sent when the dial is released.
        /// </summary>
        private static void HandleDialUp(string action, string context, JsonElement root)
        {
            try
            {
                if (action != ActionOscDial)
                {
                    return;
                }
                if (!IsAuthorizedDeviceForHardwareEvent(root))
                {
                    NotifyUnauthorizedOnce(action, context, root);
                    return;
                }

                OscDialSettings s;
                if (root.TryGetProperty("payload", out var payload)
                    && payload.TryGetProperty("settings", out var settingsEl)
                    && IsNonEmptyObject(settingsEl))
                {
                    s = ParseOscDialSettings(settingsEl);
                }
                else if (_dialSettings.TryGetValue(context, out var cached))
                {
                    s = cached;
                }
                else
                {
                    s = new OscDialSettings();
                }
                _dialSettings[context] = s;
            }
            catch (Exception ex)
            {
                Logger.Error($"HandleDialUp (OSC) exception: {ex}");
            }
        }

        // ---------------------------------------------------------------
        // PARSERS
        // ---------------------------------------------------------------

        /// <summary>
        /// Herencia para pushSendString si el PI no envia el campo y hay texto en push.
        /// </summary>
        private static OscButtonSettings ParseOscButtonSettings(JsonElement s)
        {
            // Starts from the type's defaults and overwrites only the fields whose JSON value has
            // the expected kind. A missing key, or one with the wrong kind, keeps the default.
            var o = new OscButtonSettings();

            // A present string value is taken as it is, even when empty. An empty oscHost then
            // stops the sends in HandleKeyDown.
            if (s.TryGetProperty("oscHost", out var h) && h.ValueKind == JsonValueKind.String) o.OscHost = h.GetString() ?? "127.0.0.1";
            // GetInt32 accepts only integers. A port such as 8000.5 throws here, and the caller's
            // catch logs it without changing the cache.
            if (s.TryGetProperty("oscPort", out var p) && p.ValueKind == JsonValueKind.Number) o.OscPort = p.GetInt32();
            if (s.TryGetProperty("oscAddress", out var a) && a.ValueKind == JsonValueKind.String) o.OscAddress = a.GetString() ?? "/cmd";
            if (s.TryGetProperty("oscArgString", out var arg) && arg.ValueKind == JsonValueKind.String) o.OscArgString = arg.GetString() ?? "";

            // Booleans are read only from JSON true and false literals. A string such as "true" is
            // ignored and the default stays.
            if (s.TryGetProperty("isToggle", out var it))
                if (it.ValueKind == JsonValueKind.True || it.ValueKind == JsonValueKind.False) o.IsToggle = it.GetBoolean();
            if (s.TryGetProperty("toggleSendValues", out var tsv))
                if (tsv.ValueKind == JsonValueKind.True || tsv.ValueKind == JsonValueKind.False) o.ToggleSendValues = tsv.GetBoolean();
            if (s.TryGetProperty("toggleValueOn", out var tvon) && tvon.ValueKind == JsonValueKind.Number) o.ToggleValueOn = tvon.GetDouble();
            if (s.TryGetProperty("toggleValueOff", out var tvoff) && tvoff.ValueKind == JsonValueKind.Number) o.ToggleValueOff = tvoff.GetDouble();
            if (s.TryGetProperty("toggleOnImage", out var toi) && toi.ValueKind == JsonValueKind.String) o.ToggleOnImage = toi.GetString() ?? "";
            if (s.TryGetProperty("toggleIsOn", out var tio))
                if (tio.ValueKind == JsonValueKind.True || tio.ValueKind == JsonValueKind.False) o.ToggleIsOn = tio.GetBoolean();

            if (s.TryGetProperty("pushSendString", out var pss))
                if (pss.ValueKind == JsonValueKind.True || pss.ValueKind == JsonValueKind.False) o.PushSendString = pss.GetBoolean();
            if (s.TryGetProperty("pushSendInt", out var psi))
                if (psi.ValueKind == JsonValueKind.True || psi.ValueKind == JsonValueKind.False) o.PushSendInt = psi.GetBoolean();
            if (s.TryGetProperty("pushSendFloat", out var psf))
                if (psf.ValueKind == JsonValueKind.True || psf.ValueKind == JsonValueKind.False) o.PushSendFloat = psf.GetBoolean();
            if (s.TryGetProperty("pushSendBool", out var psb))
                if (psb.ValueKind == JsonValueKind.True || psb.ValueKind == JsonValueKind.False) o.PushSendBool = psb.GetBoolean();
            if (s.TryGetProperty("pushArgInt", out var pai) && pai.ValueKind == JsonValueKind.Number) o.PushArgInt = pai.GetInt32();
            if (s.TryGetProperty("pushArgFloat", out var paf) && paf.ValueKind == JsonValueKind.Number) o.PushArgFloat = paf.GetDouble();
            if (s.TryGetProperty("pushArgBool", out var pab))
                if (pab.ValueKind == JsonValueKind.True || pab.ValueKind == JsonValueKind.False) o.PushArgBool = pab.GetBoolean();

            if (s.TryGetProperty("pushReleaseEnabled", out var pre))
                if (pre.ValueKind == JsonValueKind.True || pre.ValueKind == JsonValueKind.False) o.PushReleaseEnabled = pre.GetBoolean();
            if (s.TryGetProperty("pushReleaseAddress", out var pra) && pra.ValueKind == JsonValueKind.String) o.PushReleaseAddress = pra.GetString() ?? "";
            if (s.TryGetProperty("pushReleaseSendString", out var prss))
                if (prss.ValueKind == JsonValueKind.True || prss.ValueKind == JsonValueKind.False) o.PushReleaseSendString = prss.GetBoolean();
            if (s.TryGetProperty("pushReleaseSendInt", out var prsi))
                if (prsi.ValueKind == JsonValueKind.True || prsi.ValueKind == JsonValueKind.False) o.PushReleaseSendInt = prsi.GetBoolean();
            if (s.TryGetProperty("pushReleaseSendFloat", out var prsf))
                if (prsf.ValueKind == JsonValueKind.True || prsf.ValueKind == JsonValueKind.False) o.PushReleaseSendFloat = prsf.GetBoolean();
            if (s.TryGetProperty("pushReleaseSendBool", out var prsb))
                if (prsb.ValueKind == JsonValueKind.True || prsb.ValueKind == JsonValueKind.False) o.PushReleaseSendBool = prsb.GetBoolean();
            if (s.TryGetProperty("pushReleaseArgString", out var prag) && prag.ValueKind == JsonValueKind.String) o.PushReleaseArgString = prag.GetString() ?? "";
            if (s.TryGetProperty("pushReleaseArgInt", out var prai) && prai.ValueKind == JsonValueKind.Number) o.PushReleaseArgInt = prai.GetInt32();
            if (s.TryGetProperty("pushReleaseArgFloat", out var praf) && praf.ValueKind == JsonValueKind.Number) o.PushReleaseArgFloat = praf.GetDouble();
            if (s.TryGetProperty("pushReleaseArgBool", out var prab))
                if (prab.ValueKind == JsonValueKind.True || prab.ValueKind == JsonValueKind.False) o.PushReleaseArgBool = prab.GetBoolean();

            // When pushSendString is absent, it is derived: a non-empty oscArgString turns it on,
            // and an empty one turns it off. An explicit false in the JSON is kept even when text
            // is present.
            if (!s.TryGetProperty("pushSendString", out _))
                o.PushSendString = !string.IsNullOrEmpty(o.OscArgString);

            return o;
        }

        /// <summary>
        /// Lee settings del dial.
        /// </summary>
        private static OscDialSettings ParseOscDialSettings(JsonElement s)
        {
            // Follows the same pattern as the button parser: defaults first, then only the values
            // whose JSON kind matches are overwritten. Some keys are read under several names, and
            // the absolute range is normalized before it is returned.
            var o = new OscDialSettings();

            if (s.TryGetProperty("oscHost", out var h) && h.ValueKind == JsonValueKind.String) o.OscHost = h.GetString() ?? "127.0.0.1";
            if (s.TryGetProperty("oscPort", out var p) && p.ValueKind == JsonValueKind.Number) o.OscPort = p.GetInt32();

            if (s.TryGetProperty("useRelativeMode", out var urm))
                if (urm.ValueKind == JsonValueKind.True || urm.ValueKind == JsonValueKind.False) o.UseRelativeMode = urm.GetBoolean();
            if (s.TryGetProperty("relAddress", out var ra) && ra.ValueKind == JsonValueKind.String) o.RelAddress = ra.GetString() ?? "/encoder/rel";
            if (s.TryGetProperty("relSendTicks", out var rst))
                if (rst.ValueKind == JsonValueKind.True || rst.ValueKind == JsonValueKind.False) o.RelSendTicks = rst.GetBoolean();
            if (s.TryGetProperty("relAddressLeft", out var ral) && ral.ValueKind == JsonValueKind.String) o.RelAddressLeft = ral.GetString() ?? "/encoder/left";
            if (s.TryGetProperty("relAddressRight", out var rar) && rar.ValueKind == JsonValueKind.String) o.RelAddressRight = rar.GetString() ?? "/encoder/right";
            if (s.TryGetProperty("relDirectionalSeparateArgs", out var rdsa))
                if (rdsa.ValueKind == JsonValueKind.True || rdsa.ValueKind == JsonValueKind.False) o.RelDirectionalSeparateArgs = rdsa.GetBoolean();
            if (s.TryGetProperty("relLeftExtraSendString", out var rles))
                if (rles.ValueKind == JsonValueKind.True || rles.ValueKind == JsonValueKind.False) o.RelLeftExtraSendString = rles.GetBoolean();
            if (s.TryGetProperty("relLeftExtraArgString", out var rlea) && rlea.ValueKind == JsonValueKind.String) o.RelLeftExtraArgString = rlea.GetString() ?? "";
            if (s.TryGetProperty("relLeftExtraSendInt", out var rlesi))
                if (rlesi.ValueKind == JsonValueKind.True || rlesi.ValueKind == JsonValueKind.False) o.RelLeftExtraSendInt = rlesi.GetBoolean();
            if (s.TryGetProperty("relLeftExtraArgInt", out var rleai) && rleai.ValueKind == JsonValueKind.Number) o.RelLeftExtraArgInt = rleai.GetInt32();
            if (s.TryGetProperty("relLeftExtraSendFloat", out var rlesf))
                if (rlesf.ValueKind == JsonValueKind.True || rlesf.ValueKind == JsonValueKind.False) o.RelLeftExtraSendFloat = rlesf.GetBoolean();
            if (s.TryGetProperty("relLeftExtraArgFloat", out var rleaf) && rleaf.ValueKind == JsonValueKind.Number) o.RelLeftExtraArgFloat = rleaf.GetDouble();
            if (s.TryGetProperty("relLeftExtraSendBool", out var rlesb))
                if (rlesb.ValueKind == JsonValueKind.True || rlesb.ValueKind == JsonValueKind.False) o.RelLeftExtraSendBool = rlesb.GetBoolean();
            if (s.TryGetProperty("relLeftExtraArgBool", out var rleab))
                if (rleab.ValueKind == JsonValueKind.True || rleab.ValueKind == JsonValueKind.False) o.RelLeftExtraArgBool = rleab.GetBoolean();
            if (s.TryGetProperty("relRightExtraSendString", out var rres))
                if (rres.ValueKind == JsonValueKind.True || rres.ValueKind == JsonValueKind.False) o.RelRightExtraSendString = rres.GetBoolean();
            if (s.TryGetProperty("relRightExtraArgString", out var rrea) && rrea.ValueKind == JsonValueKind.String) o.RelRightExtraArgString = rrea.GetString() ?? "";
            if (s.TryGetProperty("relRightExtraSendInt", out var rresi))
                if (rresi.ValueKind == JsonValueKind.True || rresi.ValueKind == JsonValueKind.False) o.RelRightExtraSendInt = rresi.GetBoolean();
            if (s.TryGetProperty("relRightExtraArgInt", out var rreai) && rreai.ValueKind == JsonValueKind.Number) o.RelRightExtraArgInt = rreai.GetInt32();
            if (s.TryGetProperty("relRightExtraSendFloat", out var rresf))
                if (rresf.ValueKind == JsonValueKind.True || rresf.ValueKind == JsonValueKind.False) o.RelRightExtraSendFloat = rresf.GetBoolean();
            if (s.TryGetProperty("relRightExtraArgFloat", out var rreaf) && rreaf.ValueKind == JsonValueKind.Number) o.RelRightExtraArgFloat = rreaf.GetDouble();
            if (s.TryGetProperty("relRightExtraSendBool", out var rresb))
                if (rresb.ValueKind == JsonValueKind.True || rresb.ValueKind == JsonValueKind.False) o.RelRightExtraSendBool = rresb.GetBoolean();
            if (s.TryGetProperty("relRightExtraArgBool", out var rreab))
                if (rreab.ValueKind == JsonValueKind.True || rreab.ValueKind == JsonValueKind.False) o.RelRightExtraArgBool = rreab.GetBoolean();

            if (s.TryGetProperty("absAddress", out var aa) && aa.ValueKind == JsonValueKind.String) o.AbsAddress = aa.GetString() ?? "/encoder/abs";
            // Soportamos varios nombres para compatibilidad con settings ya guardados.
            o.AbsMin = ReadDoubleAny(s, 0.0, "absMin", "absMinValue", "absMinFloat", "absOutputMin");
            // Each bound tries its keys in order and takes the first numeric value, so settings
            // saved under an older key name still load.
            o.AbsMax = ReadDoubleAny(s, 100.0, "absMax", "absMaxValue", "absMaxFloat", "absOutputMax");
            // A reversed range is swapped, so a minimum of 80 and a maximum of 20 become 20 to 80.
            if (o.AbsMax < o.AbsMin)
            {
                var t = o.AbsMin;
                o.AbsMin = o.AbsMax;
                o.AbsMax = t;
            }
            // A range narrower than 1e-7 is widened by one unit, so 5 to 5 becomes 5 to 6 and the
            // midpoint start and the clamps in HandleDialRotate have room to move.
            if (Math.Abs(o.AbsMax - o.AbsMin) < 1e-7)
            {
                o.AbsMax = o.AbsMin + 1.0;
            }
            // absStep is stored as given here. HandleDialRotate raises anything below 0.0001 to
            // 0.0001 when it uses the step.
            if (s.TryGetProperty("absStep", out var ast) && ast.ValueKind == JsonValueKind.Number) o.AbsStep = ast.GetDouble();
            if (s.TryGetProperty("absAccelEnabled", out var aae))
                if (aae.ValueKind == JsonValueKind.True || aae.ValueKind == JsonValueKind.False) o.AbsAccelEnabled = aae.GetBoolean();

            if (s.TryGetProperty("pressEnabled", out var pe))
                if (pe.ValueKind == JsonValueKind.True || pe.ValueKind == JsonValueKind.False) o.PressEnabled = pe.GetBoolean();
            if (s.TryGetProperty("pressAddress", out var pa) && pa.ValueKind == JsonValueKind.String) o.PressAddress = pa.GetString() ?? "/encoder/press";
            if (s.TryGetProperty("pressToggle", out var pt))
                if (pt.ValueKind == JsonValueKind.True || pt.ValueKind == JsonValueKind.False) o.PressToggle = pt.GetBoolean();
            if (s.TryGetProperty("pressValueOn", out var pvon) && pvon.ValueKind == JsonValueKind.Number) o.PressValueOn = pvon.GetDouble();
            if (s.TryGetProperty("pressValueOff", out var pvoff) && pvoff.ValueKind == JsonValueKind.Number) o.PressValueOff = pvoff.GetDouble();
            if (s.TryGetProperty("relExtraSendString", out var res))
                if (res.ValueKind == JsonValueKind.True || res.ValueKind == JsonValueKind.False) o.RelExtraSendString = res.GetBoolean();
            if (s.TryGetProperty("relExtraArgString", out var reas) && reas.ValueKind == JsonValueKind.String) o.RelExtraArgString = reas.GetString() ?? "";
            if (s.TryGetProperty("relExtraSendInt", out var resi))
                if (resi.ValueKind == JsonValueKind.True || resi.ValueKind == JsonValueKind.False) o.RelExtraSendInt = resi.GetBoolean();
            if (s.TryGetProperty("relExtraArgInt", out var reai) && reai.ValueKind == JsonValueKind.Number) o.RelExtraArgInt = reai.GetInt32();
            if (s.TryGetProperty("relExtraSendFloat", out var resf))
                if (resf.ValueKind == JsonValueKind.True || resf.ValueKind == JsonValueKind.False) o.RelExtraSendFloat = resf.GetBoolean();
            if (s.TryGetProperty("relExtraArgFloat", out var reaf) && reaf.ValueKind == JsonValueKind.Number) o.RelExtraArgFloat = reaf.GetDouble();
            if (s.TryGetProperty("relExtraSendBool", out var resb))
                if (resb.ValueKind == JsonValueKind.True || resb.ValueKind == JsonValueKind.False) o.RelExtraSendBool = resb.GetBoolean();
            if (s.TryGetProperty("relExtraArgBool", out var reab))
                if (reab.ValueKind == JsonValueKind.True || reab.ValueKind == JsonValueKind.False) o.RelExtraArgBool = reab.GetBoolean();
            if (s.TryGetProperty("absExtraSendString", out var aes))
                if (aes.ValueKind == JsonValueKind.True || aes.ValueKind == JsonValueKind.False) o.AbsExtraSendString = aes.GetBoolean();
            if (s.TryGetProperty("absExtraArgString", out var aea) && aea.ValueKind == JsonValueKind.String) o.AbsExtraArgString = aea.GetString() ?? "";
            if (s.TryGetProperty("absExtraSendInt", out var aesi))
                if (aesi.ValueKind == JsonValueKind.True || aesi.ValueKind == JsonValueKind.False) o.AbsExtraSendInt = aesi.GetBoolean();
            if (s.TryGetProperty("absExtraArgInt", out var aeai) && aeai.ValueKind == JsonValueKind.Number) o.AbsExtraArgInt = aeai.GetInt32();
            if (s.TryGetProperty("absExtraSendFloat", out var aesf))
                if (aesf.ValueKind == JsonValueKind.True || aesf.ValueKind == JsonValueKind.False) o.AbsExtraSendFloat = aesf.GetBoolean();
            if (s.TryGetProperty("absExtraArgFloat", out var aeaf) && aeaf.ValueKind == JsonValueKind.Number) o.AbsExtraArgFloat = aeaf.GetDouble();
            if (s.TryGetProperty("absExtraSendBool", out var aesb))
                if (aesb.ValueKind == JsonValueKind.True || aesb.ValueKind == JsonValueKind.False) o.AbsExtraSendBool = aesb.GetBoolean();
            if (s.TryGetProperty("absExtraArgBool", out var aeab))
                if (aeab.ValueKind == JsonValueKind.True || aeab.ValueKind == JsonValueKind.False) o.AbsExtraArgBool = aeab.GetBoolean();
            if (s.TryGetProperty("pressReleaseUseAltAddress", out var pruaa))
                if (pruaa.ValueKind == JsonValueKind.True || pruaa.ValueKind == JsonValueKind.False) o.PressReleaseUseAltAddress = pruaa.GetBoolean();
            if (s.TryGetProperty("pressReleaseAddress", out var prea) && prea.ValueKind == JsonValueKind.String) o.PressReleaseAddress = prea.GetString() ?? "";
            if (s.TryGetProperty("pressReleaseEnabled", out var pre))
                if (pre.ValueKind == JsonValueKind.True || pre.ValueKind == JsonValueKind.False) o.PressReleaseEnabled = pre.GetBoolean();
            if (s.TryGetProperty("pressReleaseSendString", out var prss))
                if (prss.ValueKind == JsonValueKind.True || prss.ValueKind == JsonValueKind.False) o.PressReleaseSendString = prss.GetBoolean();
            if (s.TryGetProperty("pressReleaseArgString", out var prag) && prag.ValueKind == JsonValueKind.String) o.PressReleaseArgString = prag.GetString() ?? "";
            if (s.TryGetProperty("pressReleaseSendInt", out var prsi))
                if (prsi.ValueKind == JsonValueKind.True || prsi.ValueKind == JsonValueKind.False) o.PressReleaseSendInt = prsi.GetBoolean();
            if (s.TryGetProperty("pressReleaseArgInt", out var prai) && prai.ValueKind == JsonValueKind.Number) o.PressReleaseArgInt = prai.GetInt32();
            if (s.TryGetProperty("pressReleaseSendFloat", out var prsf))
                if (prsf.ValueKind == JsonValueKind.True || prsf.ValueKind == JsonValueKind.False) o.PressReleaseSendFloat = prsf.GetBoolean();
            if (s.TryGetProperty("pressReleaseArgFloat", out var praf) && praf.ValueKind == JsonValueKind.Number) o.PressReleaseArgFloat = praf.GetDouble();
            if (s.TryGetProperty("pressReleaseSendBool", out var prsb))
                if (prsb.ValueKind == JsonValueKind.True || prsb.ValueKind == JsonValueKind.False) o.PressReleaseSendBool = prsb.GetBoolean();
            if (s.TryGetProperty("pressReleaseArgBool", out var prab))
                if (prab.ValueKind == JsonValueKind.True || prab.ValueKind == JsonValueKind.False) o.PressReleaseArgBool = prab.GetBoolean();
            if (s.TryGetProperty("pressExtraSendString", out var pes))
                if (pes.ValueKind == JsonValueKind.True || pes.ValueKind == JsonValueKind.False) o.PressExtraSendString = pes.GetBoolean();
            if (s.TryGetProperty("pressExtraArgString", out var pea) && pea.ValueKind == JsonValueKind.String) o.PressExtraArgString = pea.GetString() ?? "";
            if (s.TryGetProperty("pressExtraSendInt", out var pesi))
                if (pesi.ValueKind == JsonValueKind.True || pesi.ValueKind == JsonValueKind.False) o.PressExtraSendInt = pesi.GetBoolean();
            if (s.TryGetProperty("pressExtraArgInt", out var peai) && peai.ValueKind == JsonValueKind.Number) o.PressExtraArgInt = peai.GetInt32();
            if (s.TryGetProperty("pressExtraSendFloat", out var pesf))
                if (pesf.ValueKind == JsonValueKind.True || pesf.ValueKind == JsonValueKind.False) o.PressExtraSendFloat = pesf.GetBoolean();
            if (s.TryGetProperty("pressExtraArgFloat", out var peaf) && peaf.ValueKind == JsonValueKind.Number) o.PressExtraArgFloat = peaf.GetDouble();
            if (s.TryGetProperty("pressExtraSendBool", out var pesb))
                if (pesb.ValueKind == JsonValueKind.True || pesb.ValueKind == JsonValueKind.False) o.PressExtraSendBool = pesb.GetBoolean();
            if (s.TryGetProperty("pressExtraArgBool", out var peab))
                if (peab.ValueKind == JsonValueKind.True || peab.ValueKind == JsonValueKind.False) o.PressExtraArgBool = peab.GetBoolean();
            // Each call returns a new object. Callers replace their cache entries with it, so
            // values from earlier settings never carry into the result.
            return o;
        }
    }
}
