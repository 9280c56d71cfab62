#nullable enable

using Windows.Devices.Enumeration;

namespace QUARAREL.Device.Communication.Windows10.Discovery
{
    /// <summary>
    /// Represents the DeviceWatcherEventType and DeviceInformationKind enums in combination with an optional payload.
    /// </summary>
    /// <param name="EventType">The event currently being handled.</param>
    /// <param name="Kind">The kind of device corresponding to the event.</param>
    /// <param name="Payload">An optional payload associated with the event.</param>
    internal readonly record struct PendingDeviceWatcherEvent(
        DeviceWatcherEventType EventType,
        DeviceInformationKind Kind,
        object? Payload);
}
