/*
 * Runs as a StreamDock plugin process: it reads its launch arguments, connects a WebSocket to a
 * local port, sends a registration message, and then reads JSON messages in a loop, dispatching
 * each one by its "event" field. Per-context state is kept in dictionaries: cached settings, the
 * device id seen for the context, throttle timestamps, alert times, and live-mouse cancellation
 * sources. Hardware events go ahead only when the context's recorded device id is in the allow
 * list; otherwise the property inspector is told the context is unauthorized. Dial and key events
 * turn the settings into WinMouse calls. The property inspector can ask for the current settings
 * and start or stop a loop that streams the cursor position, and every outgoing message passes
 * through SendAsync.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TorlaVel;

internal class Program
{
    /// <summary>
    /// Device ids accepted for hardware events, compared case-insensitively; IsAuthorizedForContext
    /// checks a context's recorded id against this set.
    /// </summary>
    private static readonly HashSet<string> AuthorizedDeviceIds = new(StringComparer.OrdinalIgnoreCase)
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
        "e49ca7ae321c3c86a80b0c46b11d19a6",
    };

    /// <summary>
    /// Matched against each message's "action": the encoder action handles dialRotate and dialDown,
    /// and the key action handles keyDown.
    /// </summary>
    private const string ActionMouseEncoder = "com.alnolia.mouse.encoder";
    private const string ActionMouseKey = "com.alnolia.mouse.key";

    /// <summary>
    /// Created and connected in Main and shared by ReceiveLoop and SendAsync; it stays null if
    /// argument parsing fails.
    /// </summary>
    private static ClientWebSocket? _ws;
    private static int _port;
    private static string _pluginUUID = "";
    private static string _registerEvent = "";

    /// <summary>
    /// Guards _mouseLiveCts, which is changed both by the message handlers and by the background
    /// live-mouse task when it ends.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Keyed by context and filled by willAppear, didReceiveSettings and each hardware handler,
    /// which stores back whatever settings it used.
    /// </summary>
    private static readonly Dictionary<string, MouseEncoderSettings> _settings = new();
    /// <summary>
    /// Holds one cancellation source for each context whose live-mouse loop is running; an existing
    /// entry makes a second start a no-op.
    /// </summary>
    private static readonly Dictionary<string, CancellationTokenSource> _mouseLiveCts = new();
    /// <summary>
    /// Lets only one socket send run at a time, because the live-mouse task and the handlers can
    /// send concurrently and ClientWebSocket allows only one outstanding send.
    /// </summary>
    private static readonly SemaphoreSlim _sendLock = new(1, 1);

    // context -> deviceId (din willAppear)
    private static readonly Dictionary<string, string> _contextDeviceId = new(StringComparer.OrdinalIgnoreCase);

    // throttle per context
    private static readonly Dictionary<string, long> _lastTickMs = new();

    // alert-spam guard
    private static readonly Dictionary<string, DateTime> _lastAlertPerContext = new();
    /// <summary>
    /// Minimum gap between unauthorized notices for one context; for example, a second blocked
    /// dialRotate 1.5 s after the first sends no notice.
    /// </summary>
    private static readonly TimeSpan _alertCooldown = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Only these events go through the device check in HandleMessage. dialUp and keyUp are checked
    /// but have no case in the dispatch switch, so they do nothing further.
    /// </summary>
    private static bool IsHardwareEvent(string ev)
        => ev is "dialRotate" or "dialDown" or "dialUp" or "keyDown" or "keyUp";

    private static bool IsOurAction(string action)
        => action == ActionMouseEncoder || action == ActionMouseKey;

    /// <summary>
    /// The steps must run in this order: parse arguments, connect, register, then receive. The
    /// registration message has to be the first thing sent, and ReceiveLoop returns only when the
    /// socket closes, so Main ends there. Any exception is logged and the process exits.
    /// </summary>
    static async Task Main(string[] args)
    {
        try
        {
            if (!TryParseArgs(args, out _port, out _pluginUUID, out _registerEvent))
            {
                Logger.Error("Invalid args. StreamDock didn't launch the plugin correctly.");
                return;
            }

            _ws = new ClientWebSocket();
            // Connects to loopback on the port taken from -port.
            await _ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}"), CancellationToken.None);

            await SendAsync(new { @event = _registerEvent, uuid = _pluginUUID });

            await ReceiveLoop();
        }
        catch (Exception ex)
        {
            Logger.Error("Main exception: " + ex);
        }
    }

    /// <summary>
    /// Scans flag and value pairs case-insensitively; for example, "-port 28196 -pluginUUID abc
    /// -registerEvent reg" gives port 28196. A flag in last position with no value after it is
    /// ignored, and unknown arguments are skipped one at a time.
    /// </summary>
    private static bool TryParseArgs(string[] args, out int port, out string uuid, out string registerEvent)
    {
        port = 0;
        uuid = "";
        registerEvent = "";

        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a.Equals("-port", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                // A non-numeric value leaves port at 0, which makes the final check fail.
                int.TryParse(args[i + 1], out port);
                i++;
            }
            else if (a.Equals("-pluginUUID", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                uuid = args[i + 1];
                i++;
            }
            else if (a.Equals("-registerEvent", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                registerEvent = args[i + 1];
                i++;
            }
        }
        // Succeeds only with a nonzero port and a non-blank uuid and register event.
        return port != 0 && !string.IsNullOrWhiteSpace(uuid) && !string.IsNullOrWhiteSpace(registerEvent);
    }

    private static async Task ReceiveLoop()
    {
        if (_ws == null) return;

        // A 256 KiB buffer; longer messages still arrive over several reads and are joined in the
        // stream below.
        var buffer = new byte[1024 * 256];

        while (_ws.State == WebSocketState.Open)
        {
            // A fresh stream for each message, so the fragments of one message are concatenated
            // and nothing carries over to the next.
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;

            do
            {
                result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);

                // A close frame ends the loop even in the middle of a message, and any partial
                // data is dropped.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Logger.Info("WS closed by server.");
                    return;
                }

                ms.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            var text = Encoding.UTF8.GetString(ms.ToArray());
            if (string.IsNullOrWhiteSpace(text)) continue;

            // Runs synchronously, so the next message is not read until this returns; an async
            // handler continues in the background after its first await.
            HandleMessage(text);
        }
    }

    /// <summary>
    /// Handles one JSON message. It records a device id if the message carries one, blocks
    /// unauthorized hardware events, and then dispatches on "event". A missing action or context
    /// becomes an empty string, unknown events are ignored, and any exception is logged so the
    /// receive loop keeps running.
    /// </summary>
    private static void HandleMessage(string message)
    {
        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;

            if (!root.TryGetProperty("event", out var evEl)) return;
            var ev = evEl.GetString() ?? "";

            var action = root.TryGetProperty("action", out var aEl) ? (aEl.GetString() ?? "") : "";
            var context = root.TryGetProperty("context", out var cEl) ? (cEl.GetString() ?? "") : "";

            // capture device id
            if (!string.IsNullOrWhiteSpace(context) && TryExtractDeviceId(root, out var did))
            {
                // The id is recorded before the check below, so a hardware event that carries its
                // own device id is judged by that id. The id is kept across later messages for the
                // same context.
                _contextDeviceId[context] = did;
            }

            // enforce auth AFTER capture
            if (IsHardwareEvent(ev) && !IsAuthorizedForContext(context))
            {
                // The event is dropped here, so no settings are cached and no mouse action runs.
                NotifyUnauthorizedOnce(action, context);
                return;
            }

            switch (ev)
            {
                case "willAppear":
                    HandleWillAppear(action, context, root);
                    break;
                case "willDisappear":
                    HandleWillDisappear(action, context);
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
                case "dialRotate":
                    HandleDialRotate(action, context, root);
                    break;
                case "dialDown":
                    HandleDialDown(action, context, root);
                    break;
                case "keyDown":
                    HandleKeyDown(action, context, root);
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("HandleMessage exception: " + ex);
        }
    }

    // --- DeviceId extraction ---
    private static bool TryExtractDeviceId(JsonElement root, out string deviceId)
    {
        deviceId = "";

        // device formats: device:"id" OR device:{id,...}
        if (root.TryGetProperty("device", out var dev))
        {
            if (dev.ValueKind == JsonValueKind.String)
            {
                deviceId = (dev.GetString() ?? "").Trim();
                return deviceId.Length > 0;
            }
            if (dev.ValueKind == JsonValueKind.Object)
            {
                if (dev.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                {
                    deviceId = (idEl.GetString() ?? "").Trim();
                    return deviceId.Length > 0;
                }
                if (dev.TryGetProperty("deviceId", out var did1) && did1.ValueKind == JsonValueKind.String)
                {
                    deviceId = (did1.GetString() ?? "").Trim();
                    return deviceId.Length > 0;
                }
                if (dev.TryGetProperty("hardwareId", out var did2) && did2.ValueKind == JsonValueKind.String)
                {
                    deviceId = (did2.GetString() ?? "").Trim();
                    return deviceId.Length > 0;
                }
            }
        }

        // payload formats
        if (root.TryGetProperty("payload", out var payload) && payload.ValueKind == JsonValueKind.Object)
        {
            if (payload.TryGetProperty("deviceId", out var p1) && p1.ValueKind == JsonValueKind.String)
            {
                deviceId = (p1.GetString() ?? "").Trim();
                return deviceId.Length > 0;
            }
            if (payload.TryGetProperty("hardwareId", out var p2) && p2.ValueKind == JsonValueKind.String)
            {
                deviceId = (p2.GetString() ?? "").Trim();
                return deviceId.Length > 0;
            }
            if (payload.TryGetProperty("device", out var p3))
            {
                if (p3.ValueKind == JsonValueKind.String)
                {
                    deviceId = (p3.GetString() ?? "").Trim();
                    return deviceId.Length > 0;
                }
                if (p3.ValueKind == JsonValueKind.Object)
                {
                    if (p3.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                    {
                        deviceId = (id.GetString() ?? "").Trim();
                        return deviceId.Length > 0;
                    }
                    if (p3.TryGetProperty("deviceId", out var did) && did.ValueKind == JsonValueKind.String)
                    {
                        deviceId = (did.GetString() ?? "").Trim();
                        return deviceId.Length > 0;
                    }
                }
            }
        }

        return false;
    }

    private static bool IsAuthorizedForContext(string context)
    {
        // A context that was never seen with a device id is refused.
        if (!_contextDeviceId.TryGetValue(context, out var did) || string.IsNullOrWhiteSpace(did))
            return false; // STRICT

        // AuthorizedDeviceIds is case-insensitive, so an id that differs from an entry only in
        // letter case still matches.
        return AuthorizedDeviceIds.Contains(did);
    }

    /// <summary>
    /// Rate-limited per context through _lastAlertPerContext. It sends {isAuthorized:false,
    /// unauthorized:true} to the property inspector without waiting for the send to finish.
    /// </summary>
    private static void NotifyUnauthorizedOnce(string action, string context)
    {
        try
        {
            var now = DateTime.UtcNow;
            if (_lastAlertPerContext.TryGetValue(context, out var last) && now - last < _alertCooldown)
                return;

            // The time is stored before sending, so the cooldown applies even if the send fails.
            _lastAlertPerContext[context] = now;

            _ = SendToPropertyInspector(action, context, new { isAuthorized = false, unauthorized = true });
            Logger.Info("UNAUTHORIZED hardware blocked for ctx=" + context);
        }
        catch { /* ignore */ }
    }
    // --- Event handlers ---

    // IMPORTANT:
    // - NU suprascriem cu default cand settings lipsesc / vin goale.
    // - Asta rezolvă EXACT “reset to 0” când repornești StreamDock și paletele refac willAppear.
    private static bool IsNonEmptyObject(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return false;
        foreach (var _ in e.EnumerateObject()) return true;
        return false;
    }

    /// <summary>
    /// Non-empty settings in the payload replace the cache. Otherwise defaults are created only
    /// when nothing is cached yet, so settings cached earlier survive a willAppear that comes with
    /// empty settings.
    /// </summary>
    private static void HandleWillAppear(string action, string context, JsonElement root)
    {
        try
        {
            if (!IsOurAction(action)) return;

            if (root.TryGetProperty("payload", out var payload)
                && payload.TryGetProperty("settings", out var s)
                && IsNonEmptyObject(s))
            {
                _settings[context] = ParseMouseEncoderSettings(s);
            }
            else
            {
                // doar dacă nu avem nimic încă
                if (!_settings.ContainsKey(context))
                    _settings[context] = new MouseEncoderSettings();
            }
        }
        catch (Exception ex)
        {
            Logger.Error("HandleWillAppear exception: " + ex);
        }
    }

    private static void HandleWillDisappear(string action, string context)
    {
        try
        {
            if (!IsOurAction(action)) return;
            // Only stops the live-mouse loop; the cached settings and the recorded device id stay
            // in place.
            StopMouseLive(context);
        }
        catch (Exception ex)
        {
            Logger.Error("HandleWillDisappear exception: " + ex);
        }
    }

    private static void HandleDidReceiveSettings(string action, string context, JsonElement root)
    {
        try
        {
            if (!IsOurAction(action)) return;

            if (!root.TryGetProperty("payload", out var payload))
                return;

            // Only non-empty settings replace the cache; missing or empty settings leave it
            // unchanged.
            if (payload.TryGetProperty("settings", out var s) && IsNonEmptyObject(s))
            {
                _settings[context] = ParseMouseEncoderSettings(s);

                // IMPORTANT: NU verificăm authorization aici (settings live pot sosi înainte)
            }
        }
        catch (Exception ex)
        {
            Logger.Error("HandleDidReceiveSettings exception: " + ex);
        }
    }

    /// <summary>
    /// Declared async void so it can be called without awaiting; callers can't observe it
    /// finishing, and its exceptions are caught and logged here. When nothing is cached it stores
    /// defaults, then replies with the settings under the same camelCase names that
    /// ParseMouseEncoderSettings reads.
    /// </summary>
    private static async void HandlePropertyInspectorDidAppear(string action, string context)
    {
        try
        {
            if (!IsOurAction(action)) return;

            if (!_settings.TryGetValue(context, out var st))
            {
                st = new MouseEncoderSettings();
                _settings[context] = st;
            }

            // Authorization is checked at reply time, so the reply reflects whatever device id has
            // been recorded so far.
            var isAuth = IsAuthorizedForContext(context);

            var settings = new
            {
                cwMoveEnabled = st.CwMoveEnabled,
                cwX = st.CwX,
                cwY = st.CwY,
                cwWheelEnabled = st.CwWheelEnabled,
                cwWheelDelta = st.CwWheelDelta,
                cwWheelRepeatPerTick = st.CwWheelRepeatPerTick,

                ccwMoveEnabled = st.CcwMoveEnabled,
                ccwX = st.CcwX,
                ccwY = st.CcwY,
                ccwWheelEnabled = st.CcwWheelEnabled,
                ccwWheelDelta = st.CcwWheelDelta,
                ccwWheelRepeatPerTick = st.CcwWheelRepeatPerTick,

                throttleMs = st.ThrottleMs,
                pressClickType = st.PressClickType,
                pressMoveEnabled = st.PressMoveEnabled,
                pressX = st.PressX,
                pressY = st.PressY
            };

            await SendAsync(new
            {
                action,
                @event = "sendToPropertyInspector",
                context,
                payload = new
                {
                    settings,
                    isAuthorized = isAuth,
                    unauthorized = !isAuth
                }
            });
        }
        catch (Exception ex)
        {
            Logger.Error("HandlePropertyInspectorDidAppear exception: " + ex);
        }
    }

    /// <summary>
    /// Handles commands sent by the property inspector. "piReady" resends the settings and
    /// authorization state, "startMouseLive" runs only for an authorized context, and
    /// "stopMouseLive" always runs. Other commands and payloads that aren't objects are ignored.
    /// </summary>
    private static void HandleSendToPlugin(string action, string context, JsonElement root)
    {
        try
        {
            if (!IsOurAction(action)) return;

            if (!root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object)
                return;

            if (!payload.TryGetProperty("command", out var cmdEl) || cmdEl.ValueKind != JsonValueKind.String)
                return;

            var cmd = cmdEl.GetString() ?? "";

            if (cmd == "piReady")
            {
                HandlePropertyInspectorDidAppear(action, context);
                return;
            }

            if (cmd == "startMouseLive")
            {
                if (!IsAuthorizedForContext(context)) return;
                StartMouseLive(action, context);
                return;
            }

            if (cmd == "stopMouseLive")
            {
                StopMouseLive(context);
                return;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("HandleSendToPlugin exception: " + ex);
        }
    }

    /// <summary>
    /// Settings from the event payload take priority over the cache and are then stored back, so
    /// later events without settings reuse them. The rotation is worked out from the payload,
    /// throttled, and turned into an optional cursor move and a number of wheel steps.
    /// </summary>
    private static void HandleDialRotate(string action, string context, JsonElement root)
    {
        try
        {
            if (action != ActionMouseEncoder) return;
            // settings din root dacă există, altfel din cache
            MouseEncoderSettings st;
            if (root.TryGetProperty("payload", out var payload)
                && payload.TryGetProperty("settings", out var s)
                && IsNonEmptyObject(s))
            {
                st = ParseMouseEncoderSettings(s);
            }
            else
            {
                st = _settings.TryGetValue(context, out var cached) ? cached : new MouseEncoderSettings();
            }
            _settings[context] = st;

            // --- AUTODETECT forma ticks universală (multi-device) ---
            int ticks = 1;
            int direction = 1; // 1=CW, 0=CCW

            // 1) ticks ca NUMĂR
            if (root.TryGetProperty("payload", out var p2)
                && p2.TryGetProperty("ticks", out var tn)
                && tn.ValueKind == JsonValueKind.Number)
            {
                // GetInt32 throws for non-integer or out-of-range values, and the outer catch then
                // logs the exception and drops the event. For example, -3 gives 3 counterclockwise
                // ticks, and 0 gives 1 clockwise tick.
                var raw = tn.GetInt32();
                if (raw < 0)
                {
                    direction = 0; // CCW
                    ticks = Math.Max(1, -raw);
                }
                else
                {
                    ticks = Math.Max(1, raw);
                }
            }

            // 2) direction explicit (0/1 sau "CW"/"CCW")
            if (root.TryGetProperty("payload", out var p3)
                && p3.TryGetProperty("direction", out var dn)
                && dn.ValueKind == JsonValueKind.Number)
            {
                direction = dn.GetInt32() != 0 ? 1 : 0;
            }
            else if (root.TryGetProperty("payload", out var p4)
                     && p4.TryGetProperty("direction", out var ds)
                     && ds.ValueKind == JsonValueKind.String)
            {
                var ss = (ds.GetString() ?? "").Trim().ToLowerInvariant();
                // acceptă CW/CCW/0/1/right/left
                if (ss.Contains("ccw") || ss == "0" || ss.Contains("left")) direction = 0;
                else if (ss.Contains("cw") || ss == "1" || ss.Contains("right")) direction = 1;
            }

            // 3) delta (unele device-uri)
            if (root.TryGetProperty("payload", out var p5)
                && p5.TryGetProperty("delta", out var dd)
                && dd.ValueKind == JsonValueKind.Number)
            {
                var delta = dd.GetInt32();
                if (delta < 0) direction = 0;      // CCW
                else if (delta > 0) direction = 1; // CW
                // delta == 0 => nu schimbăm nimic (păstrăm direction existent)
            }

            Logger.Info($"dialRotate ctx={context} direction={(direction == 1 ? "CW" : "CCW")} ticks={ticks}");
            // Environment.TickCount64 counts milliseconds. With ThrottleMs 6 and the last tick at
            // 1000, an event at 1004 is dropped, while one at 1006 is handled and becomes the new
            // last tick. Dropped events do not move the timestamp.
            var now = Environment.TickCount64;
            if (_lastTickMs.TryGetValue(context, out var last) && (now - last) < Math.Max(0, st.ThrottleMs))
                return;

            _lastTickMs[context] = now;

            if (direction == 1)
            {
                if (st.CwMoveEnabled)
                {
                    WinMouse.MoveAbsPixels(st.CwX, st.CwY);
                }
                if (st.CwWheelEnabled)
                {
                    // For example, 2 repeats × 3 ticks gives 6 wheel steps, while 30 × 2 would
                    // give 60, which is clamped to 50.
                    int reps = st.CwWheelRepeatPerTick * ticks;
                    reps = Math.Clamp(reps, 1, 50);
                    WinMouse.WheelRepeated(st.CwWheelDelta, reps);
                }
            }
            else
            {
                if (st.CcwMoveEnabled)
                {
                    WinMouse.MoveAbsPixels(st.CcwX, st.CcwY);
                }
                if (st.CcwWheelEnabled)
                {
                    int reps = st.CcwWheelRepeatPerTick * ticks;
                    reps = Math.Clamp(reps, 1, 50);
                    WinMouse.WheelRepeated(st.CcwWheelDelta, reps);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("HandleDialRotate exception: " + ex);
        }
    }

    /// <summary>
    /// No throttle applies to presses. Each press does an optional move to PressX and PressY
    /// followed by the configured click, and "none" clicks nothing.
    /// </summary>
    private static void HandleDialDown(string action, string context, JsonElement root)
    {
        try
        {
            if (action != ActionMouseEncoder) return;
            // settings din root dacă există, altfel cache
            MouseEncoderSettings st;
            if (root.TryGetProperty("payload", out var payload)
                && payload.TryGetProperty("settings", out var s)
                && IsNonEmptyObject(s))
            {
                st = ParseMouseEncoderSettings(s);
            }
            else
            {
                st = _settings.TryGetValue(context, out var cached) ? cached : new MouseEncoderSettings();
            }
            _settings[context] = st;

            if (st.PressMoveEnabled)
            {
                WinMouse.MoveAbsPixels(st.PressX, st.PressY);
            }

            switch (st.PressClickType)
            {
                case "left":
                    WinMouse.LeftClick();
                    break;
                case "right":
                    WinMouse.RightClick();
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("HandleDialDown exception: " + ex);
        }
    }

    /// <summary>
    /// A key press uses the clockwise move and wheel settings plus PressClickType, under the same
    /// throttle as rotation. The wheel turns a fixed repeat count with no tick multiplier, and
    /// PressMoveEnabled is not used.
    /// </summary>
    private static void HandleKeyDown(string action, string context, JsonElement root)
    {
        try
        {
            if (action != ActionMouseKey) return;

            MouseEncoderSettings st;
            if (root.TryGetProperty("payload", out var payload)
                && payload.TryGetProperty("settings", out var s)
                && IsNonEmptyObject(s))
            {
                st = ParseMouseEncoderSettings(s);
            }
            else
            {
                st = _settings.TryGetValue(context, out var cached) ? cached : new MouseEncoderSettings();
            }
            _settings[context] = st;

            var now = Environment.TickCount64;
            if (_lastTickMs.TryGetValue(context, out var last) && (now - last) < Math.Max(0, st.ThrottleMs))
                return;

            _lastTickMs[context] = now;

            if (st.CwMoveEnabled)
            {
                WinMouse.MoveAbsPixels(st.CwX, st.CwY);
            }

            if (st.CwWheelEnabled)
            {
                // The lower bound of 1 covers settings objects that didn't come through the
                // parser.
                WinMouse.WheelRepeated(st.CwWheelDelta, Math.Max(1, st.CwWheelRepeatPerTick));
            }

            switch (st.PressClickType)
            {
                case "left":
                    WinMouse.LeftClick();
                    break;
                case "right":
                    WinMouse.RightClick();
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("HandleKeyDown exception: " + ex);
        }
    }

    // --- Parsing ---
    private static MouseEncoderSettings ParseMouseEncoderSettings(JsonElement s)
    {
        int GetInt(string name, int def)
        {
            if (s.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number)
                try { return v.GetInt32(); } catch { }

            return def;
        }

        string GetString(string name, string def)
            => s.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? def) : def;

        // Only JSON true and false are accepted; a string such as "true" gives the default.
        bool GetBool(string name, bool def)
        {
            if (s.TryGetProperty(name, out var v))
            {
                if (v.ValueKind == JsonValueKind.True) return true;
                if (v.ValueKind == JsonValueKind.False) return false;
            }
            return def;
        }

        return new MouseEncoderSettings
        {
            CwMoveEnabled = GetBool("cwMoveEnabled", true),
            CwX = GetInt("cwX", 1000),
            CwY = GetInt("cwY", 500),
            CwWheelEnabled = GetBool("cwWheelEnabled", true),
            CwWheelDelta = GetInt("cwWheelDelta", 120),
            CwWheelRepeatPerTick = Math.Max(1, GetInt("cwWheelRepeatPerTick", 2)),

            CcwMoveEnabled = GetBool("ccwMoveEnabled", true),
            CcwX = GetInt("ccwX", 200),
            CcwY = GetInt("ccwY", 900),
            CcwWheelEnabled = GetBool("ccwWheelEnabled", true),
            CcwWheelDelta = GetInt("ccwWheelDelta", -120),
            CcwWheelRepeatPerTick = Math.Max(1, GetInt("ccwWheelRepeatPerTick", 2)),

            ThrottleMs = Math.Max(0, GetInt("throttleMs", 6)),
            PressClickType = NormalizeClickType(GetString("pressClickType", "none")),
            PressMoveEnabled = GetBool("pressMoveEnabled", false),
            PressX = GetInt("pressX", 0),
            PressY = GetInt("pressY", 0),
        };
    }

    /// <summary>
    /// Case and surrounding whitespace are ignored, so " Left " gives "left"; anything else,
    /// including an empty string, gives "none".
    /// </summary>
    private static string NormalizeClickType(string s)
    {
        s = (s ?? "").Trim().ToLowerInvariant();
        return s switch
        {
            "left" => "left",
            "right" => "right",
            _ => "none",
        };
    }

    // --- Live mouse (pin) ---
    private static void StartMouseLive(string action, string context)
    {
        CancellationTokenSource cts;

        lock (_lock)
        {
            if (_mouseLiveCts.ContainsKey(context)) return;
            cts = new CancellationTokenSource();
            _mouseLiveCts[context] = cts;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    (int x, int y) = WinMousePos.Get();
                    await SendToPropertyInspector(action, context, new { mouse = new { x, y } });
                    await Task.Delay(30, cts.Token);
                }
            }
            catch { }
            finally
            {
                // A loop that ends on its own frees its entry, so a later start can run again.
                lock (_lock)
                {
                    // The entry is removed only if it still holds this loop's source, so a newer
                    // loop started after a stop keeps its own entry.
                    if (_mouseLiveCts.TryGetValue(context, out var current) && current == cts)
                        _mouseLiveCts.Remove(context);
                }
            }
        }, cts.Token);
    }

    /// <summary>
    /// Cancels the loop and removes the entry at once, so a new start can register immediately; the
    /// old loop stops at its next wait or check. Does nothing when no loop is running.
    /// </summary>
    private static void StopMouseLive(string context)
    {
        lock (_lock)
        {
            if (_mouseLiveCts.TryGetValue(context, out var cts))
            {
                cts.Cancel();
                _mouseLiveCts.Remove(context);
            }
        }
    }

    // --- WS send helpers ---
    private static async Task SendToPropertyInspector(string action, string context, object payload)
    {
        await SendAsync(new
        {
            action,
            @event = "sendToPropertyInspector",
            context,
            payload
        });
    }

    private static async Task SendAsync(object obj)
    {
        if (_ws == null || _ws.State != WebSocketState.Open) return;

        var json = JsonSerializer.Serialize(obj);
        var bytes = Encoding.UTF8.GetBytes(json);
        await _sendLock.WaitAsync();
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
