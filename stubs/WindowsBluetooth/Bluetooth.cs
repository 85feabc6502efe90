// Stand-in for Windows.Devices.Bluetooth: opens the peripherals of the devices file by address.
// The link comes up on the first GATT call; with dropAfterMs the peripheral drops it that long after.
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth;

public enum BluetoothError { Success }

public enum BluetoothCacheMode { Uncached }

public enum BluetoothConnectionStatus { Disconnected, Connected }

public sealed class BluetoothDeviceId
{
    internal BluetoothDeviceId(Peripheral peripheral) => Peripheral = peripheral;

    internal Peripheral Peripheral { get; }
}

public sealed class BluetoothLEDevice : IDisposable
{
    private readonly List<GattDeviceService> _services;
    private Timer? _drop;

    private BluetoothLEDevice(Peripheral peripheral)
    {
        BluetoothDeviceId = new BluetoothDeviceId(peripheral);
        _services = peripheral.Services.Select(s => new GattDeviceService(Guid.Parse(s.Uuid),
            s.Characteristics.Select(c => new GattCharacteristic(this, Guid.Parse(c.Uuid),
                Enum.Parse<GattCharacteristicProperties>(c.Properties))).ToList())).ToList();
    }

    public BluetoothDeviceId BluetoothDeviceId { get; }

    public BluetoothConnectionStatus ConnectionStatus { get; private set; }

    public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

    public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress)
    {
        var peripheral = Peripheral.All.FirstOrDefault(p => p.RawAddress == bluetoothAddress);
        return Task.FromResult(peripheral == null ? null : new BluetoothLEDevice(peripheral));
    }

    /// <summary>
    /// The cache mode is ignored here: the services always come from the devices file, with status
    /// Success.
    /// </summary>
    public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) => Services(_ => true);

    public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        => Services(s => s.Uuid == serviceUuid);

    /// <summary>
    /// Here Dispose only cancels a pending drop timer and leaves ConnectionStatus as it was; in
    /// Windows, disposing the device also releases the app's hold on the link.
    /// </summary>
    public void Dispose() => _drop?.Dispose();

    /// <summary>The peripheral sends the bytes on every characteristic with notify or indicate enabled.</summary>
    internal void SendBack(byte[] bytes)
    {
        foreach (var characteristic in _services.SelectMany(s => s.Characteristics))
            characteristic.Notify(bytes);
    }

    private Task<GattDeviceServicesResult> Services(Func<GattDeviceService, bool> filter)
    {
        if (ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            ConnectionStatus = BluetoothConnectionStatus.Connected;
            if (BluetoothDeviceId.Peripheral.DropAfterMs is int ms)
                _drop = new Timer(_ => Drop(), null, ms, Timeout.Infinite);
        }
        return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, _services.Where(filter).ToList()));
    }

    private void Drop()
    {
        ConnectionStatus = BluetoothConnectionStatus.Disconnected;
        ConnectionStatusChanged?.Invoke(this, null!);
    }
}
