// Stand-in for Windows.Devices.Bluetooth.Advertisement: while started, every peripheral of the
// devices file that has an rssi advertises about every 250 ms.
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode { Passive, Active }

public sealed class BluetoothLEAdvertisement
{
    internal BluetoothLEAdvertisement(string localName, IList<Guid> serviceUuids)
    {
        LocalName = localName;
        ServiceUuids = serviceUuids;
    }

    public string LocalName { get; }

    public IList<Guid> ServiceUuids { get; }
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    internal BluetoothLEAdvertisementReceivedEventArgs(Peripheral peripheral)
    {
        BluetoothAddress = peripheral.RawAddress;
        RawSignalStrengthInDBm = peripheral.Rssi ?? 0;
        IsConnectable = peripheral.Connectable;
        Advertisement = new BluetoothLEAdvertisement(peripheral.Name, peripheral.Services.Select(s => Guid.Parse(s.Uuid)).ToList());
    }

    public ulong BluetoothAddress { get; }

    public short RawSignalStrengthInDBm { get; }

    public bool IsConnectable { get; }

    public BluetoothLEAdvertisement Advertisement { get; }
}

public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
{
    internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error) => Error = error;

    public BluetoothError Error { get; }
}

public sealed class BluetoothLEAdvertisementWatcher
{
    private Timer? _timer;

    /// <summary>
    /// ScanningMode is stored but never read in this stub, so Passive and Active behave alike; in
    /// Windows, Active makes the watcher also request scan responses.
    /// </summary>
    public BluetoothLEScanningMode ScanningMode { get; set; }

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

    public void Start() => _timer = new Timer(_ => Advertise(), null, 0, 250);

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.Success));
    }

    private void Advertise()
    {
        foreach (var peripheral in Peripheral.All.Where(p => p.Rssi != null))
            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(peripheral));
    }
}
