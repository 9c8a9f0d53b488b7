using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace TorlaVel.Tests;

/// <summary>
/// Runs the built plugin under the host stand-in, as the README does, and reads what comes back:
/// the plugin's messages and the user32 stand-in's lines.
/// </summary>
internal sealed class Host : IDisposable
{
    public const string Encoder = "com.alnolia.mouse.encoder";
    public const string Key = "com.alnolia.mouse.key";
    // One of Program.AuthorizedDeviceIds: the tests' own events get behind the device check with it.
    public const string Listed = "2ed8d9252e3307cddb0bf8fb628422cb";

    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    // bin/<configuration>/net10.0, as the tests were built
    private static readonly string Build = Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory);
    public static readonly string Plugin = Path.Combine(Root, "src", Build, "TorlaVel");

    private readonly Process _process;
    private readonly BlockingCollection<string> _lines = new();

    public string PluginUUID { get; }
    public string Registration { get; }

    public Host()
    {
        var start = new ProcessStartInfo("dotnet",
            [Path.Combine(Root, "stubs/host", Build, "host.dll"), Plugin, Path.Combine(Root, "stubs/user32")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null) _lines.Add(e.Data);
        };
        _process.BeginOutputReadLine();
        PluginUUID = Next().Split(' ')[3];
        Registration = Next();
    }

    public string Next() => _lines.TryTake(out var line, 10000) ? line : throw new TimeoutException("no line from the host");

    public void Line(string json) => _process.StandardInput.WriteLine(json);

    public void Send(string ev, string context, string payload = "{}", string? device = Listed, string action = Encoder)
        => Line($$"""{"event":"{{ev}}","action":"{{action}}","context":"{{context}}",{{(device == null ? "" : $"\"device\":\"{device}\",")}}"payload":{{payload}}}""");

    public void Settings(string context, string settings, string action = Encoder)
        => Send("willAppear", context, $$"""{"settings":{{settings}}}""", action: action);

    /// <summary>
    /// Asks for the settings page's reply of this context and returns every line that came before it.
    /// </summary>
    public List<string> Drain(string context, string action = Encoder)
    {
        Send("propertyInspectorDidAppear", context, device: null, action: action);
        var lines = new List<string>();
        for (var line = Next(); !IsSettingsReply(line, context); line = Next())
            lines.Add(line);
        return lines;
    }

    private static bool IsSettingsReply(string line, string context)
        => line.StartsWith('{') && JsonNode.Parse(line) is JsonNode m
           && (string?)m["context"] == context && m["payload"]?["settings"] != null;

    public void Dispose()
    {
        _process.StandardInput.Close();
        if (!_process.WaitForExit(5000)) _process.Kill(true);
        _process.Dispose();
    }
}
