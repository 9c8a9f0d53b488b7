// Stand-in for the StreamDock desktop app (the host), which is not on this machine. It does the
// host's part and no more: it listens on ws://127.0.0.1, starts the plugin, prints every message
// the plugin sends, sends each line typed on stdin (one JSON event) to the plugin unchanged, and
// relays between the plugin and connected settings pages.
// Usage: host <plugin program> <folder of the user32 stand-in>
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
var port = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();
var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{port}/");
http.Start();

var pluginUUID = Guid.NewGuid().ToString("N");
Console.WriteLine($"port {port} pluginUUID {pluginUUID}");

var start = new ProcessStartInfo(args[0], ["-port", $"{port}", "-pluginUUID", pluginUUID, "-registerEvent", "registerPlugin"]);
start.Environment["LD_LIBRARY_PATH"] = Path.GetFullPath(args[1]);
using var process = Process.Start(start)!;

var plugin = new TaskCompletionSource<WebSocket>(TaskCreationOptions.RunContinuationsAsynchronously);
var pages = new ConcurrentDictionary<string, WebSocket>();
var actions = new ConcurrentDictionary<string, string>();
var sendLock = new SemaphoreSlim(1, 1);

_ = Task.Run(async () =>
{
    while (true)
    {
        var context = await http.GetContextAsync();
        _ = Serve((await context.AcceptWebSocketAsync(null)).WebSocket);
    }
});

var typed = Task.Run(async () =>
{
    while (Console.ReadLine() is string line)
    {
        if (string.IsNullOrWhiteSpace(line)) continue;
        try
        {
            var ev = JsonNode.Parse(line);
            if (ev?["context"] is JsonNode context && ev["action"] is JsonNode action)
                actions[(string)context!] = (string)action!;
        }
        catch { }
        await Send(await plugin.Task, line);
    }
});

await Task.WhenAny(typed, process.WaitForExitAsync());
if (!process.HasExited)
{
    if (plugin.Task.IsCompleted)
        await plugin.Task.Result.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
    if (!process.WaitForExit(2000)) process.Kill();
}

async Task Serve(WebSocket ws)
{
    var register = await Receive(ws);
    if (register == null) return;
    var reg = JsonNode.Parse(register)!;
    if ((string?)reg["event"] == "registerPropertyInspector")
    {
        // A settings page: its uuid is the context it belongs to.
        var context = (string)reg["uuid"]!;
        pages[context] = ws;
        while (await Receive(ws) is string text)
        {
            var msg = JsonNode.Parse(text)!;
            if ((string?)msg["event"] == "setSettings")
            {
                msg = new JsonObject
                {
                    ["action"] = actions.GetValueOrDefault(context),
                    ["event"] = "didReceiveSettings",
                    ["context"] = context,
                    ["payload"] = new JsonObject { ["settings"] = msg["payload"]?.DeepClone() },
                };
            }
            await Send(await plugin.Task, msg.ToJsonString());
        }
        return;
    }

    Console.WriteLine(register);
    plugin.TrySetResult(ws);
    while (await Receive(ws) is string text)
    {
        Console.WriteLine(text);
        var msg = JsonNode.Parse(text)!;
        if ((string?)msg["event"] == "sendToPropertyInspector"
            && pages.TryGetValue((string?)msg["context"] ?? "", out var page))
            await Send(page, text);
    }
}

async Task Send(WebSocket ws, string text)
{
    await sendLock.WaitAsync();
    try
    {
        if (ws.State == WebSocketState.Open)
            await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);
    }
    finally
    {
        sendLock.Release();
    }
}

static async Task<string?> Receive(WebSocket ws)
{
    var buffer = new byte[4096];
    using var ms = new MemoryStream();
    try
    {
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, default);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
    }
    catch (WebSocketException)
    {
        return null;
    }
    return Encoding.UTF8.GetString(ms.ToArray());
}
