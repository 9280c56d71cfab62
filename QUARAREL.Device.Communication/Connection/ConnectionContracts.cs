/*
 * Contracts for connecting to devices. A connect returns a ConnectDeviceResult that may carry the
 * open data link or the exception that stopped it. A protocol query returns a list of protocol
 * numbers. ConnectionResult is what the host is told afterwards.
 */
using QUARAREL.Device.Communication.Common.Responses;
using QUARAREL.Device.Communication.DataLink;

namespace QUARAREL.Device.Communication.Connection
{
    /// <summary>
    /// Opens data links to devices and tells which connection protocols a device offers.
    /// </summary>
    public interface IDeviceConnector
    {
        Task<ConnectDeviceResult> ConnectToDeviceAsync(string address, int connectionKind);

        Task<QueryConnectionProtocolResult> GetAvailableConnectionProtocols(string addressString, int connectionType);
    }

    public class ConnectDeviceResult : BaseResponse
    {
        public IDeviceDataLink? DeviceConnection { get; set; }
        public Exception? Exception { get; set; }
    }

    public class QueryConnectionProtocolResult : BaseResponse
    {
        /// <summary>
        /// Starts empty, so the list is never null when no protocols are added.
        /// </summary>
        public List<int> ConnectionProtocols { get; set; } = new List<int>();
    }

    /// <summary>
    /// What the host is told of a connect.
    /// </summary>
    public class ConnectionResult : BaseResponse
    {
        public string? DeviceId { get; set; }
        public int ConnectionKind { get; set; }
        public int ConnectionProtocol { get; set; }
    }

    public static class ConnectorInformation
    {
        /// <summary>
        /// These equal ScanMode.Classic and ScanMode.Ble, so one number names both the scan type
        /// and the connection kind.
        /// </summary>
        public const int CONNECTION_KIND_BT_CLASSIC = 1;
        public const int CONNECTION_KIND_BT_LE = 2;

        /// <summary>
        /// The connect error codes run from 20 to 26, apart from the smaller codes in the data-link
        /// tables.
        /// </summary>
        public const int ERROR_CODE_CONNECT_FAILED = 20;
        public const int ERROR_CODE_INVALID_ARGUMENT = 21;
        public const int ERROR_CODE_CONNECT_INVALID_INPUT = 22;
        public const int ERROR_CODE_CONNECT_INVALID_ADDRESS = 23;
        public const int ERROR_CODE_CONNECT_SERVICE = 24;
        public const int ERROR_CODE_CONNECT_CHARACTERISTIC = 25;
        public const int ERROR_CODE_CONNECT_NOTIFY = 26;
    }
}
