/*
 * Plain record pairing a connected device's id with its connection kind.
 */
namespace QUARAREL.Device.Communication.DeviceBridge;

public class ConnectedDevice
{
    public int ConnectionKind { get; set; }

    public string? DeviceId { get; set; }
}
