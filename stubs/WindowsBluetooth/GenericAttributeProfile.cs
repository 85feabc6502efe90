// Stand-in for Windows.Devices.Bluetooth.GenericAttributeProfile: the GATT services and
// characteristics of the devices file. A write the characteristic allows comes back from the
// peripheral as a notification on each subscribed characteristic (a loopback serial port).
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus { Success, ProtocolError }

[Flags]
public enum GattCharacteristicProperties { WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32 }

public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

public sealed class GattDeviceServicesResult
{
    internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
    {
        Status = status;
        Services = services;
    }

    public GattCommunicationStatus Status { get; }

    public IReadOnlyList<GattDeviceService> Services { get; }
}

public sealed class GattCharacteristicsResult
{
    internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
    {
        Status = status;
        Characteristics = characteristics;
    }

    public GattCommunicationStatus Status { get; }

    public IReadOnlyList<GattCharacteristic> Characteristics { get; }
}

public sealed class GattWriteResult
{
    internal GattWriteResult(GattCommunicationStatus status, byte? protocolError)
    {
        Status = status;
        ProtocolError = protocolError;
    }

    public GattCommunicationStatus Status { get; }

    public byte? ProtocolError { get; }
}

public sealed class GattValueChangedEventArgs
{
    internal GattValueChangedEventArgs(IBuffer characteristicValue) => CharacteristicValue = characteristicValue;

    public IBuffer CharacteristicValue { get; }
}

public sealed class GattDeviceService : IDisposable
{
    internal GattDeviceService(Guid uuid, IReadOnlyList<GattCharacteristic> characteristics)
    {
        Uuid = uuid;
        Characteristics = characteristics;
    }

    internal Guid Uuid { get; }

    internal IReadOnlyList<GattCharacteristic> Characteristics { get; }

    /// <summary>
    /// The cache mode is ignored, and the result is always Success with the characteristics from
    /// the devices file.
    /// </summary>
    public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        => Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, Characteristics));

    public void Dispose() { }
}

public sealed class GattCharacteristic
{
    private readonly BluetoothLEDevice _device;
    private GattClientCharacteristicConfigurationDescriptorValue _configuration;

    internal GattCharacteristic(BluetoothLEDevice device, Guid uuid, GattCharacteristicProperties properties)
    {
        _device = device;
        Uuid = uuid;
        CharacteristicProperties = properties;
    }

    public Guid Uuid { get; }

    public GattCharacteristicProperties CharacteristicProperties { get; }

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
        GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
    {
        if (clientCharacteristicConfigurationDescriptorValue != GattClientCharacteristicConfigurationDescriptorValue.None
            && (CharacteristicProperties & (GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate)) == 0)
            return Task.FromResult(GattCommunicationStatus.ProtocolError);
        _configuration = clientCharacteristicConfigurationDescriptorValue;
        return Task.FromResult(GattCommunicationStatus.Success);
    }

    public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption)
    {
        var needed = writeOption == GattWriteOption.WriteWithoutResponse
            ? GattCharacteristicProperties.WriteWithoutResponse : GattCharacteristicProperties.Write;
        if (!CharacteristicProperties.HasFlag(needed))
            return Task.FromResult(new GattWriteResult(GattCommunicationStatus.ProtocolError, 0x03));
        // The loopback raises ValueChanged on every subscribed characteristic synchronously,
        // before this task is returned, whereas Windows delivers notifications later on their own.
        // Only buffers made by this stub's DataWriter pass the cast.
        _device.SendBack(((ByteBuffer)value).Bytes);
        return Task.FromResult(new GattWriteResult(GattCommunicationStatus.Success, null));
    }

    internal void Notify(byte[] bytes)
    {
        if (_configuration != GattClientCharacteristicConfigurationDescriptorValue.None)
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(bytes)));
    }
}

public sealed class GattSession : IDisposable
{
    private GattSession(ushort maxPduSize) => MaxPduSize = maxPduSize;

    public ushort MaxPduSize { get; }

    /// <summary>
    /// Stored but never read in this stub; in Windows, setting it keeps the link up while the
    /// session lives.
    /// </summary>
    public bool MaintainConnection { get; set; }

    /// <summary>The stand-in's PDU size never changes, so this never fires.</summary>
    public event TypedEventHandler<GattSession, object>? MaxPduSizeChanged { add { } remove { } }

    public static Task<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId)
        => Task.FromResult(new GattSession(deviceId.Peripheral.MaxPdu ?? 23));

    public void Dispose() { }
}
