using System.Text.Json;

namespace Bridges.Tests;

/// <summary>BleBridge run on the Windows Bluetooth stand-in, with peripherals from a devices file written here.</summary>
public class BleBridgeTests
{
    /// <summary>
    /// The devices' names come from the last two characters, so these give dev-01 to dev-05.
    /// </summary>
    private const string Uart = "C0:FF:EE:00:00:01", Hc08 = "C0:FF:EE:00:00:02", WithoutResponseOnly = "C0:FF:EE:00:00:03",
        Dropping = "C0:FF:EE:00:00:04", NoSerial = "C0:FF:EE:00:00:05";

    /// <summary>
    /// Written once when the class is first used, so every test reads the same file; the process id
    /// in the name keeps test hosts running side by side from overwriting each other's file.
    /// </summary>
    private static readonly string Devices = WriteDevices();

    private static string WriteDevices()
    {
        // Expands a 16-bit UUID into the Bluetooth base UUID, so "fff0" becomes
        // "0000fff0-0000-1000-8000-00805f9b34fb".
        static string Uuid(string shortUuid) => $"0000{shortUuid}-0000-1000-8000-00805f9b34fb";
        static object Device(string address, object[] characteristics, string service = "fff0", bool paired = false, int? dropAfterMs = null)
            => new { address, name = "dev-" + address[^2..], rssi = -60, connectable = true, paired, maxPdu = 185, dropAfterMs,
                services = new[] { new { uuid = Uuid(service), characteristics } } };
        static object Characteristic(string uuid, string properties) => new { uuid = Uuid(uuid), properties };
        var uart = new[] { Characteristic("fff1", "Notify"), Characteristic("fff2", "Write, WriteWithoutResponse") };
        var path = Path.Combine(Path.GetTempPath(), $"ble-devices-{Environment.ProcessId}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new[]
        {
            Device(Uart, uart, paired: true),
            Device(Hc08, [Characteristic("ffe1", "WriteWithoutResponse, Notify")], service: "ffe0"),
            Device(WithoutResponseOnly, [Characteristic("fff1", "Notify"), Characteristic("fff2", "WriteWithoutResponse")]),
            Device(Dropping, uart, dropAfterMs: 300),
            Device(NoSerial, [Characteristic("2a19", "Notify")], service: "180f"),
        }));
        return path;
    }

    private static BridgeProcess Start() => new("BleBridge", new() { ["BLE_DEVICES"] = Devices });

    /// <summary>
    /// The $$ raw string keeps single braces literal, so only {{address}} is filled in.
    /// </summary>
    private static string Connect(string address) => $$"""{"type":"connect","address":"{{address}}"}""";

    private static void ExpectLog(BridgeProcess ble, string msg) => ble.Expect("log", l => l.GetProperty("msg").GetString() == msg);

    private static int[] Bytes(JsonElement line) => line.GetProperty("bytes").EnumerateArray().Select(b => b.GetInt32()).ToArray();

    [Fact]
    public void Ping_echoes_seq_or_0()
    {
        using var ble = Start();
        ble.Send("""{"type":"ping","seq":7}""", """{"type":"ping"}""");
        Assert.Equal(7, ble.Expect("pong").GetProperty("seq").GetInt32());
        // The second ping has no seq, and its pong carries 0.
        Assert.Equal(0, ble.Expect("pong").GetProperty("seq").GetInt32());
    }

    [Fact]
    public void Scan_reports_each_device_once_from_adverts_and_from_the_system()
    {
        using var ble = Start();
        ble.Send("""{"type":"scan_start"}""");
        // At one advert round every 250 ms, 1.5 s gives about six rounds per device. The exact
        // lists below therefore also prove the bridge reports each address only once.
        var devices = ble.ReadFor(TimeSpan.FromSeconds(1.5)).Where(l => l.GetProperty("type").GetString() == "device").ToList();
        ble.Send("""{"type":"scan_stop"}""");
        ExpectLog(ble, "BLE scan stopped");

        var adverts = devices.Where(d => d.GetProperty("source").GetString() == "advert").ToList();
        Assert.Equal([Uart, Hc08, WithoutResponseOnly, Dropping, NoSerial], adverts.Select(d => d.GetProperty("address").GetString()).Order());
        // Only the three devices whose service is fff0 are expected with bms true; Hc08 (ffe0) and
        // NoSerial (180f) are not.
        Assert.Equal([Uart, WithoutResponseOnly, Dropping], adverts.Where(d => d.GetProperty("bms").GetBoolean()).Select(d => d.GetProperty("address").GetString()).Order());
        var system = Assert.Single(devices, d => d.GetProperty("source").GetString() == "system");
        Assert.Equal(Uart, system.GetProperty("address").GetString());
    }

    [Fact]
    public void Connect_tx_and_disconnect_through_the_uart_service()
    {
        using var ble = Start();
        ble.Send(Connect(Uart));
        // The payload is the 185-byte MaxPdu less 3 bytes: 185 − 3 = 182.
        ExpectLog(ble, "MaxPduSize=185, payload=182");
        ble.Expect("connected");
        ble.Send("""{"type":"tx","bytes":[1,2,255]}""");
        Assert.Equal([1, 2, 255], Bytes(ble.Expect("rx")));
        ble.Send("""{"type":"disconnect"}""");
        ble.Expect("disconnected");
        ExpectLog(ble, "BLE disconnected");
    }

    [Fact]
    public void Rssi_lines_come_at_most_once_a_second_while_connected()
    {
        using var ble = Start();
        ble.Send(Connect(Uart));
        ble.Expect("connected");
        var rssi = ble.ReadFor(TimeSpan.FromSeconds(2.5)).Where(l => l.GetProperty("type").GetString() == "rssi").ToList();
        // Over 2.5 s, at most once a second allows up to 3 lines, and at least one must come.
        Assert.InRange(rssi.Count, 1, 3);
        Assert.All(rssi, r => Assert.Equal(Uart, r.GetProperty("address").GetString()));
        Assert.All(rssi, r => Assert.Equal(-60, r.GetProperty("rssi").GetInt32()));
    }

    [Fact]
    public void A_link_the_device_drops_gives_disconnected()
    {
        using var ble = Start();
        ble.Send(Connect(Dropping));
        ble.Expect("connected");
        ble.Expect("disconnected");
        ExpectLog(ble, "BLE device disconnected");
    }

    [Fact]
    public void Hc08_style_device_writes_and_notifies_on_one_characteristic()
    {
        using var ble = Start();
        // Both lines go in one batch, so the tx must be handled after the connect completes. ffe1
        // allows only write without response, so the default write mode must succeed on it for rx
        // to come back.
        ble.Send(Connect(Hc08), """{"type":"tx","bytes":[5,6]}""");
        ble.Expect("connected");
        Assert.Equal([5, 6], Bytes(ble.Expect("rx")));
    }

    [Fact]
    public void Write_mode_with_response_fails_where_only_write_without_response_is_allowed()
    {
        using var ble = Start();
        ble.Send(Connect(WithoutResponseOnly));
        ble.Expect("connected");
        ble.Send("""{"type":"write_mode","mode":"with"}""", """{"type":"tx","bytes":[1]}""");
        ExpectLog(ble, "write mode: with response");
        Assert.StartsWith("GATT write failed", ble.Expect("error").GetProperty("message").GetString());
        ble.Send("""{"type":"write_mode","mode":"without"}""", """{"type":"tx","bytes":[2]}""");
        ExpectLog(ble, "write mode: without response first");
        Assert.Equal([2], Bytes(ble.Expect("rx")));
    }

    [Fact]
    public void Tx_before_connect_and_failed_connects_give_errors()
    {
        using var ble = Start();
        ble.Send("""{"type":"tx","bytes":[1]}""");
        Assert.Equal("not connected", ble.Expect("error").GetProperty("message").GetString());
        // Without hex digits, the address is rejected before any device lookup.
        ble.Send(Connect("not-an-address"));
        Assert.Equal("bad address: not-an-address", ble.Expect("error").GetProperty("message").GetString());
        // The address parses but matches no peripheral in the devices file.
        ble.Send(Connect("C0:FF:EE:00:00:99"));
        Assert.Equal("cannot open device C0:FF:EE:00:00:99", ble.Expect("error").GetProperty("message").GetString());
        // NoSerial opens, but its only service is 180f.
        ble.Send(Connect(NoSerial));
        Assert.Equal($"no serial service found on {NoSerial}", ble.Expect("error").GetProperty("message").GetString());
    }
}
