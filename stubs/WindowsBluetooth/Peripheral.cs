// Stand-in for the BLE peripherals in range: read from the JSON file named by the environment
// variable BLE_DEVICES (none when it is unset). See devices.json for the shape.
using System.Text.Json;

namespace Windows.Devices.Bluetooth;

internal sealed record PeripheralCharacteristic(string Uuid, string Properties);

internal sealed record PeripheralService(string Uuid, List<PeripheralCharacteristic> Characteristics);

internal sealed record Peripheral(string Address, string Name, short? Rssi, bool Connectable, bool Paired,
    ushort? MaxPdu, int? DropAfterMs, List<PeripheralService> Services)
{
    public static IReadOnlyList<Peripheral> All { get; } = Load();

    public ulong RawAddress => Convert.ToUInt64(Address.Replace(":", ""), 16);

    private static List<Peripheral> Load()
    {
        var path = Environment.GetEnvironmentVariable("BLE_DEVICES");
        if (string.IsNullOrEmpty(path)) return new();
        return JsonSerializer.Deserialize<List<Peripheral>>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
    }
}
