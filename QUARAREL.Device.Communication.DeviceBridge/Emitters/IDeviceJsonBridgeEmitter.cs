/*
 * Contract the bridge reports through: the IEmitter output methods, the discovery handlers the
 * bridge subscribes to discoverer events, and the PIN slot that pin commands fill.
 */
using QUARAREL.Device.Communication.Common.Emission;
using QUARAREL.Device.Communication.Discovery;

namespace QUARAREL.Device.Communication.DeviceBridge.Emitters;

public interface IDeviceJsonBridgeEmitter : IEmitter
{
    string? GetPin(string deviceId);

    void OnDeviceDiscovered(object sender, DiscoveredDevice device);

    void OnDeviceUpdated(object sender, DiscoveredDevice device);

    void OnDeviceRemoved(object sender, DiscoveredDevice device);

    void OnScanStopped(object sender, ScanFinishedEventArgs e);

    string? UserProvidedPin { get; set; }
}
