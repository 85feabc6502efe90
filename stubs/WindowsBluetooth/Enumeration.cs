// Stand-in for Windows.Devices.Enumeration: the system's known devices are the paired
// peripherals of the devices file, with their address in lower case.
using Windows.Devices.Bluetooth;

namespace Windows.Devices.Enumeration;

public enum DeviceInformationKind { AssociationEndpoint }

public sealed class DeviceInformation
{
    private DeviceInformation(string name, IReadOnlyDictionary<string, object> properties)
    {
        Name = name;
        Properties = properties;
    }

    public string Name { get; }

    public IReadOnlyDictionary<string, object> Properties { get; }

    public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        => Task.FromResult<IReadOnlyList<DeviceInformation>>(Peripheral.All.Where(p => p.Paired)
            .Select(p => new DeviceInformation(p.Name, new Dictionary<string, object> { ["System.Devices.Aep.DeviceAddress"] = p.Address.ToLowerInvariant() }))
            .ToList());
}
