using System.Text.Json;

namespace Bridges.Tests;

/// <summary>CanBridge run on the ControlCAN stand-in, found by its default name as the README starts it.</summary>
public class CanBridgeTests
{
    private static readonly string Stubs = Path.Combine(AppContext.BaseDirectory, "stubs");

    private static BridgeProcess Start(string devices = "4:0")
        => new("CanBridge", new() { ["CONTROLCAN_DEVICES"] = devices, ["LD_LIBRARY_PATH"] = Stubs }, Stubs);

    /// <summary>
    /// This matches the default devices: type 4, index 0, channel 0, at 500000 baud.
    /// </summary>
    private const string Connect = """{"type":"connect","seq":2,"deviceType":4,"deviceIndex":0,"channel":0,"baud":500000}""";

    private static int[] Data(JsonElement frame) => frame.GetProperty("data").EnumerateArray().Select(b => b.GetInt32()).ToArray();

    [Fact]
    public void List_reports_the_first_index_of_each_plugged_type()
    {
        using var can = Start("4:1,4:3,21:2");
        can.Send("""{"type":"list","seq":1}""");
        var resp = can.Expect("list_resp");
        Assert.Equal(1, resp.GetProperty("seq").GetInt32());
        // From "4:1,4:3,21:2", type 4's first index is 1 and type 21's is 2, so 4:3 is left out.
        Assert.Equal(["4:1", "21:2"], resp.GetProperty("items").EnumerateArray()
            .Select(i => $"{i.GetProperty("deviceType")}:{i.GetProperty("deviceIndex")}"));
    }

    [Fact]
    public void List_without_the_driver_file_is_empty_and_says_so()
    {
        using var can = Start();
        can.Send("""{"type":"list","seq":1,"dll":"missing/ControlCAN.dll"}""");
        var resp = can.Expect("list_resp");
        // A missing driver file is not a failed reply: items come back empty, and the message
        // names the missing driver.
        Assert.Empty(resp.GetProperty("items").EnumerateArray());
        Assert.Contains("未找到 CAN 驱动 DLL", resp.GetProperty("message").GetString());
    }

    [Fact]
    public void Connect_opens_the_requested_adapter()
    {
        using var can = Start();
        can.Send(Connect);
        var resp = can.Expect("connect_resp");
        Assert.True(resp.GetProperty("ok").GetBoolean());
        Assert.Equal("创新CAN 类型4 索引0", resp.GetProperty("info").GetProperty("title").GetString());
    }

    [Fact]
    public void Connect_with_device_type_0_probes_to_the_plugged_type()
    {
        using var can = Start("7:0");
        // With deviceType 0, the bridge tries types until one opens; only type 7 is plugged, so
        // the title reports type 7.
        can.Send("""{"type":"connect","seq":2,"deviceType":0}""");
        var resp = can.Expect("connect_resp");
        Assert.True(resp.GetProperty("ok").GetBoolean());
        Assert.Equal("创新CAN 类型7 索引0", resp.GetProperty("info").GetProperty("title").GetString());
    }

    [Fact]
    public void Reference_baud_types_connect_only_at_a_listed_rate()
    {
        using var can = Start("21:0");
        // 123456 is not a listed rate for type 21, so setting the baud fails. 250000 then connects
        // on the same process.
        can.Send("""{"type":"connect","seq":2,"deviceType":21,"baud":123456}""");
        var failed = can.Expect("connect_resp");
        Assert.False(failed.GetProperty("ok").GetBoolean());
        Assert.Contains("Type21:设置波特率失败", failed.GetProperty("message").GetString());
        can.Send("""{"type":"connect","seq":3,"deviceType":21,"baud":250000}""");
        Assert.True(can.Expect("connect_resp").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void Failed_connect_reports_the_tried_range_and_the_last_8_failures()
    {
        using var can = Start("99:0");
        can.Send("""{"type":"connect","seq":2,"deviceType":0}""");
        var resp = can.Expect("connect_resp");
        Assert.False(resp.GetProperty("ok").GetBoolean());
        var message = resp.GetProperty("message").GetString();
        // Type 99 lies outside the probed 1..23, so every type fails to open.
        Assert.Contains("已尝试设备类型 1..23", message);
        Assert.Contains("Type16:Open失败", message);
        Assert.Contains("Type23:Open失败", message);
        // Keeping the last 8 of the 23 failures leaves Type16 to Type23 (23 − 8 + 1 = 16), so
        // Type15 is gone.
        Assert.DoesNotContain("Type15:", message);
    }

    [Fact]
    public void Tx_sends_the_frame_and_the_bus_echoes_it()
    {
        using var can = Start();
        can.Send(Connect, """{"type":"tx","seq":3,"id":291,"data":[1,2,3]}""");
        // The receive loop writes the echoed frame on its own thread, so it may come before the log line.
        var lines = can.ExpectAll("log", "frame");
        // 291 is 0x123 in hex, and the data has 3 bytes.
        Assert.Equal("CAN 0x123 · 3 字节", lines["log"].GetProperty("message").GetString());
        var frame = lines["frame"];
        Assert.Equal(291, frame.GetProperty("id").GetInt32());
        Assert.Equal([1, 2, 3], Data(frame));
    }

    [Fact]
    public void Tx_caps_data_at_8_bytes_and_narrows_each_value_to_a_byte()
    {
        using var can = Start();
        can.Send(Connect, """{"type":"tx","seq":3,"id":5,"data":[1,2,3,4,5,6,7,256,9,10]}""");
        var lines = can.ExpectAll("log", "frame");
        // Ten values are capped at 8. 256 narrows to a byte as 0 (256 mod 256), and 9 and 10 are
        // dropped.
        Assert.Equal("CAN 0x5 · 8 字节", lines["log"].GetProperty("message").GetString());
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 0], Data(lines["frame"]));
    }

    [Fact]
    public void Disconnect_releases_the_adapter_and_no_frame_follows_it()
    {
        using var can = Start();
        // A burst of frames keeps the receive loop busy while disconnect arrives.
        can.Send([Connect, .. Enumerable.Repeat("""{"type":"tx","seq":3,"id":2,"data":[2]}""", 200),
            """{"type":"disconnect","seq":4}""", """{"type":"tx","seq":5,"id":4,"data":[4]}"""]);
        // Finish closes standard input, so the bridge handles every line, then exits; only then
        // are all its lines read.
        var lines = can.Finish(out int exitCode);
        Assert.Equal(0, exitCode);
        var types = lines.Select(l => l.GetProperty("type").GetString()).ToList();
        int disconnected = types.IndexOf("disconnect_resp");
        Assert.True(disconnected >= 0);
        // No frame may appear after disconnect_resp, even with 200 echoes queued ahead of it.
        Assert.DoesNotContain("frame", types.Skip(disconnected));
        // The tx sent after disconnect must give the not-connected error as the very next line.
        Assert.Equal("CAN 未连接", lines[disconnected + 1].GetProperty("message").GetString());
    }

    [Fact]
    public void Tx_before_connect_unknown_commands_and_malformed_lines_give_errors()
    {
        using var can = Start();
        can.Send("""{"type":"tx","seq":3,"id":1,"data":[1]}""");
        Assert.Equal("CAN 未连接", can.Expect("error").GetProperty("message").GetString());
        can.Send("""{"type":"reset","seq":4}""");
        var unknown = can.Expect("error");
        Assert.Equal(4, unknown.GetProperty("seq").GetInt32());
        Assert.Equal("unknown command: reset", unknown.GetProperty("message").GetString());
        can.Send("{not json");
        // A malformed line has no seq to echo, so its error carries none.
        Assert.False(can.Expect("error").TryGetProperty("seq", out _));
        can.Send("""{"type":"list","seq":5}""");
        // The bridge keeps serving after the errors.
        Assert.Equal(5, can.Expect("list_resp").GetProperty("seq").GetInt32());
    }
}
