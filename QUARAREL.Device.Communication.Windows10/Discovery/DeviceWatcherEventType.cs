/*
 * Names the three kinds of device-watcher change: a device added, updated or removed.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Networking;

namespace QUARAREL.Device.Communication.Windows10.Discovery
{
    internal enum DeviceWatcherEventType
    {
        Added,
        Updated,
        Removed
    }
}
