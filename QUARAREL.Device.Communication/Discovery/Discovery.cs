/*
 * Contracts and data types for device discovery. Scan types are connection kind numbers,
 * DiscoveredDevice is what each event carries, and the result classes add their payload to
 * BaseResponse.
 */
using QUARAREL.Device.Communication.Common.Responses;

namespace QUARAREL.Device.Communication.Discovery
{
    /// <summary>
    /// Finds devices: scans of a scan type raise discovered, updated and removed devices, then scan
    /// finished.
    /// </summary>
    public interface IDeviceDiscoverer
    {
        event EventHandler<DiscoveredDevice> OnDeviceDiscovered;
        event EventHandler<DiscoveredDevice> OnDeviceUpdated;
        event EventHandler<DiscoveredDevice> OnDeviceRemoved;
        event EventHandler<ScanFinishedEventArgs> OnScanFinished;

        Task<GetAvailableScanTypesResult> GetAvailableScanTypesAsync();

        Task<StartScanResult> ScanForDevicesAsync(int scanType);

        Task<StopScanResult> StopScanForDevicesAsync();

        Task<IEnumerable<DiscoveredDevice>> GetBondedDevicesAsync();
    }

    /// <summary>
    /// Connection kinds as the host numbers them: 1 classic, 2 BLE. A BLE data link reports LINKED.
    /// </summary>
    public enum ConnectionKindEnum
    {
        Unknown = 0,
        Classic = 1,
        Ble = 2,
        /// <summary>
        /// Shares the value 2 with Ble, so comparisons cannot tell the two apart, and turning 2
        /// into a name may give either one.
        /// </summary>
        LINKED = 2,
    }

    public class DiscoveredDevice
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public bool Bonded { get; set; }
        public bool Connected { get; set; }
        public ConnectionKindEnum ConnectionKind { get; set; }
        public int SignalStrength { get; set; }
        public string? ServiceUUID { get; set; }
    }

    /// <summary>
    /// The scan types are the connection kinds.
    /// </summary>
    public static class ScanMode
    {
        /// <summary>
        /// Constants taken from the enum, so Stringify can use them as case labels.
        /// </summary>
        public const int Classic = (int)ConnectionKindEnum.Classic;
        public const int Ble = (int)ConnectionKindEnum.Ble;

        /// <summary>
        /// Gives 1 as "Classic" and 2 as "BLE". Any other value, 0 included, gives "Unknown".
        /// </summary>
        public static string Stringify(int scanType)
        {
            switch (scanType)
            {
                case Classic:
                    return "Classic";
                case Ble:
                    return "BLE";
                default:
                    return "Unknown";
            }
        }
    }

    public class ScanFinishedEventArgs : EventArgs
    {
        public int ScanType { get; set; }
    }

    public class GetAvailableScanTypesResult : BaseResponse
    {
        /// <summary>
        /// An empty array, not null, when nothing is set.
        /// </summary>
        public int[] AvailableScanTypes { get; set; } = [];
    }

    public class StartScanResult : BaseResponse
    {
    }

    public class StopScanResult : BaseResponse
    {
    }

    public class GetBondedDevicesResult : BaseResponse
    {
        /// <summary>
        /// An empty array, not null, when nothing is set.
        /// </summary>
        public DiscoveredDevice[] BondedDevices { get; set; } = [];
    }

    public class DisconnectDeviceResult : BaseResponse
    {
    }
}
