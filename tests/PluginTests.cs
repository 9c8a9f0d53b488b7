using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace TorlaVel.Tests;

public class PluginTests
{
    private static IEnumerable<string> Repeat(string line, int count) => Enumerable.Repeat(line, count);

    [Fact]
    public void Start_RegistersFirst()
    {
        using var host = new Host();
        var reg = JsonNode.Parse(host.Registration)!;
        Assert.Equal("registerPlugin", (string?)reg["event"]);
        Assert.Equal(host.PluginUUID, (string?)reg["uuid"]);
    }

    [Fact]
    public void Start_WithAnArgumentMissing_LogsAndExits()
    {
        var appData = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo(Host.Plugin, ["-port", "1", "-pluginUUID", "u"]);
        start.Environment["XDG_CONFIG_HOME"] = appData;
        using var plugin = Process.Start(start)!;
        Assert.True(plugin.WaitForExit(10000));
        Assert.Contains("Invalid args", File.ReadAllText(Path.Combine(appData, "AlnoLiaEncoderMouseWheel", "plugin.log")));
    }

    [Fact]
    public void DialTurn_MovesAndScrollsByDirection()
    {
        using var host = new Host();
        host.Settings("c", """{"cwX":10,"cwY":20,"cwWheelDelta":7,"cwWheelRepeatPerTick":3,"ccwMoveEnabled":false,"ccwWheelDelta":-9,"ccwWheelRepeatPerTick":30,"throttleMs":0}""");
        host.Send("dialRotate", "c", """{"ticks":2}""");
        host.Send("dialRotate", "c", """{"ticks":-2}""");
        // 30 repeats x 2 ticks are held at 50 notches.
        Assert.Equal(["user32 move 10 20", .. Repeat("user32 wheel 7", 6), .. Repeat("user32 wheel -9", 50)], host.Drain("c"));

        host.Settings("t", """{"cwWheelEnabled":false,"throttleMs":60000}""");
        host.Send("dialRotate", "t", """{"ticks":1}""");
        host.Send("dialRotate", "t", """{"ticks":1}""");
        Assert.Equal(["user32 move 1000 500"], host.Drain("t"));
    }

    [Fact]
    public void DialPress_MovesThenClicks()
    {
        using var host = new Host();
        host.Settings("c", """{"pressMoveEnabled":true,"pressX":5,"pressY":6,"pressClickType":"right"}""");
        host.Send("dialDown", "c");
        host.Send("dialUp", "c");
        Assert.Equal(["user32 move 5 6", "user32 right down", "user32 right up"], host.Drain("c"));
    }

    [Fact]
    public void KeyPress_UsesClockwiseSettingsThenClicks_Throttled()
    {
        using var host = new Host();
        host.Settings("k", """{"cwX":3,"cwY":4,"cwWheelRepeatPerTick":60,"pressClickType":"left","throttleMs":60000}""", Host.Key);
        host.Send("keyDown", "k", action: Host.Key);
        host.Send("keyDown", "k", action: Host.Key);
        // Dials are the encoder action's alone.
        host.Send("dialRotate", "k", """{"ticks":1}""", action: Host.Key);
        // No 50-notch cap for a key press.
        Assert.Equal(["user32 move 3 4", .. Repeat("user32 wheel 120", 60), "user32 left down", "user32 left up"],
            host.Drain("k", Host.Key));
    }

    [Fact]
    public void Settings_AreKeptPerContext_AndEmptyOnesDoNotReset()
    {
        using var host = new Host();
        host.Settings("c", """{"cwX":11,"cwY":12,"cwWheelEnabled":false,"throttleMs":0}""");
        host.Send("dialRotate", "c");
        host.Settings("c", "{}");
        host.Send("dialRotate", "c");
        host.Send("didReceiveSettings", "c", """{"settings":{"cwX":21,"cwY":22,"cwWheelEnabled":false,"throttleMs":0}}""");
        host.Send("dialRotate", "c");
        host.Send("didReceiveSettings", "c", """{"settings":{}}""");
        host.Send("dialRotate", "c");
        host.Send("dialRotate", "c", """{"settings":{"cwX":31,"cwY":32,"cwWheelEnabled":false,"throttleMs":0}}""");
        host.Send("dialRotate", "c");
        host.Send("dialRotate", "d");
        Assert.Equal(["user32 move 11 12", "user32 move 11 12", "user32 move 21 22", "user32 move 21 22",
            "user32 move 31 32", "user32 move 31 32", "user32 move 1000 500", .. Repeat("user32 wheel 120", 2)],
            host.Drain("c"));
    }

    [Fact]
    public void SettingsPage_GetsAllSettingsAndAuthorization()
    {
        using var host = new Host();
        host.Settings("c", """{"cwX":42,"pressClickType":"left"}""");
        host.Send("propertyInspectorDidAppear", "c");
        host.Send("sendToPlugin", "c", """{"command":"piReady"}""");
        for (int i = 0; i < 2; i++)
        {
            var m = JsonNode.Parse(host.Next())!;
            Assert.Equal("sendToPropertyInspector", (string?)m["event"]);
            var settings = m["payload"]!["settings"]!.AsObject();
            Assert.Equal(17, settings.Count);
            Assert.Equal(42, (int)settings["cwX"]!);
            Assert.Equal("left", (string?)settings["pressClickType"]);
            Assert.True((bool)m["payload"]!["isAuthorized"]!);
            Assert.False((bool)m["payload"]!["unauthorized"]!);
        }
    }

    [Fact]
    public void LiveCursor_StreamsUntilStoppedOrGone()
    {
        using var host = new Host();
        host.Settings("c", """{"pressMoveEnabled":true,"pressX":321,"pressY":654}""");
        host.Send("dialDown", "c");
        Assert.Equal("user32 move 321 654", host.Next());
        foreach (var stop in new[] { "stopMouseLive", "willDisappear" })
        {
            host.Send("sendToPlugin", "c", """{"command":"startMouseLive"}""");
            var m = JsonNode.Parse(host.Next())!;
            Assert.Equal(321, (int)m["payload"]!["mouse"]!["x"]!);
            Assert.Equal(654, (int)m["payload"]!["mouse"]!["y"]!);
            if (stop == "willDisappear") host.Send("willDisappear", "c");
            else host.Send("sendToPlugin", "c", $$"""{"command":"{{stop}}"}""");
            host.Drain("c");
            Thread.Sleep(200);
            Assert.Empty(host.Drain("c"));
        }
    }

    [Fact]
    public void UnlistedDevice_IsRefusedWithOneNotice()
    {
        using var host = new Host();
        host.Send("willAppear", "u", """{"settings":{"throttleMs":0}}""", device: "0123456789abcdef0123456789abcdef");
        host.Send("dialRotate", "u", """{"ticks":1}""", device: null);
        host.Send("dialDown", "u", device: null);
        host.Send("sendToPlugin", "u", """{"command":"startMouseLive"}""", device: null);
        Thread.Sleep(200);
        var lines = host.Drain("u");
        var notice = JsonNode.Parse(Assert.Single(lines))!["payload"]!;
        Assert.False((bool)notice["isAuthorized"]!);
        Assert.True((bool)notice["unauthorized"]!);

        // A context with no device at all is refused too.
        host.Send("keyDown", "n", device: null, action: Host.Key);
        Assert.Contains("\"unauthorized\":true", Assert.Single(host.Drain("n", Host.Key)));
    }

    [Theory]
    [InlineData("""{"ticks":-3}""", "user32 move 200 900", 6)]
    [InlineData("""{"ticks":0}""", "user32 move 1000 500", 2)]
    [InlineData("""{"ticks":-1,"direction":1}""", "user32 move 1000 500", 2)]
    [InlineData("""{"direction":0}""", "user32 move 200 900", 2)]
    [InlineData("""{"direction":"CCW"}""", "user32 move 200 900", 2)]
    [InlineData("""{"direction":"left"}""", "user32 move 200 900", 2)]
    [InlineData("""{"ticks":-1,"direction":"right"}""", "user32 move 1000 500", 2)]
    [InlineData("""{"ticks":-1,"delta":0}""", "user32 move 200 900", 2)]
    [InlineData("""{"ticks":-1,"delta":4}""", "user32 move 1000 500", 2)]
    [InlineData("""{"delta":-4}""", "user32 move 200 900", 2)]
    public void DialTurn_DirectionForms(string payload, string move, int notches)
    {
        using var host = new Host();
        host.Send("dialRotate", "c", payload);
        var lines = host.Drain("c");
        Assert.Equal(move, lines[0]);
        Assert.Equal(notches, lines.Count - 1);
    }

    [Fact]
    public void SettingsParser_FallsBackAndNormalizes()
    {
        using var host = new Host();
        host.Settings("c", """{"cwX":"5","cwWheelRepeatPerTick":0,"pressClickType":" LEFT ","pressMoveEnabled":"yes"}""");
        host.Send("dialRotate", "c", """{"ticks":1}""");
        host.Send("dialDown", "c");
        host.Settings("d", """{"pressClickType":"middle"}""");
        host.Send("dialDown", "d");
        Assert.Equal(["user32 move 1000 500", "user32 wheel 120", "user32 left down", "user32 left up"], host.Drain("c"));
        Assert.Empty(host.Drain("d"));
    }

    [Theory]
    [InlineData(""" "device":"2ED8D9252E3307CDDB0BF8FB628422CB","payload":{}""")]
    [InlineData(""" "device":{"id":"2ed8d9252e3307cddb0bf8fb628422cb"},"payload":{}""")]
    [InlineData(""" "device":{"deviceId":"2ed8d9252e3307cddb0bf8fb628422cb"},"payload":{}""")]
    [InlineData(""" "device":{"hardwareId":"2ed8d9252e3307cddb0bf8fb628422cb"},"payload":{}""")]
    [InlineData(""" "payload":{"deviceId":"2ed8d9252e3307cddb0bf8fb628422cb"}""")]
    [InlineData(""" "payload":{"hardwareId":"2ed8d9252e3307cddb0bf8fb628422cb"}""")]
    [InlineData(""" "payload":{"device":"2ed8d9252e3307cddb0bf8fb628422cb"}""")]
    [InlineData(""" "payload":{"device":{"id":"2ed8d9252e3307cddb0bf8fb628422cb"}}""")]
    [InlineData(""" "payload":{"device":{"deviceId":"2ed8d9252e3307cddb0bf8fb628422cb"}}""")]
    public void DeviceId_IsReadInEachForm(string fields)
    {
        using var host = new Host();
        host.Line($$"""{"event":"keyDown","action":"{{Host.Key}}","context":"k",{{fields}}}""");
        Assert.Equal("user32 move 1000 500", host.Drain("k", Host.Key)[0]);
    }
}
