/*
 * Maps device ids to their open data links and builds a ConnectedDevice snapshot from a stored
 * link on request.
 */
using QUARAREL.Device.Communication.DataLink;

namespace QUARAREL.Device.Communication.DeviceBridge;

/// <summary>
/// Active <see cref="IDeviceDataLink"/> instances keyed case-insensitively.
/// </summary>
public class ConnectedDeviceLinks : Dictionary<string, IDeviceDataLink>
{
    public ConnectedDeviceLinks()
        : base(StringComparer.OrdinalIgnoreCase) { }

    public ConnectedDevice? GetConnectedDevice(string deviceId)
    {
        // An absent key or a stored null link both yield null rather than a device record.
        if (!TryGetValue(deviceId, out var link) || link is null)
            return null;

        return new ConnectedDevice
        {
            DeviceId = deviceId,
            ConnectionKind = link.ConnectionKind,
        };
    }
}
