/*
 * Number tables for connection protocols, kinds and errors. Several enums reuse the same small
 * numbers with different meanings. For example, 2 is DEVICE_UNREACHABLE in ErrorCodeEnum,
 * DEVICE_DISCONNECTED in ErrorCode and TIMEOUT in RESPONSE_ERROR_STATUS, so a code can only be
 * read once its type is known.
 */
namespace QUARAREL.Device.Communication
{
    /// <summary>
    /// Connection protocol numbers; DiveCANTransport frames protocol 1 as DCCP1.
    /// </summary>
    public static class ConnectionProtocol
    {
        public const int Dccp1 = 1;
    }
}

namespace QUARAREL.Device.Communication.DataLink
{
    public enum ConnectionProtocolEnum
    {
        /// <summary>
        /// Numbered to follow ConnectionProtocol.Dccp1 = 1.
        /// </summary>
        DCCP2 = 2,
    }

    public enum DiveComputerConnectionKind
    {
        /// <summary>
        /// The same value as ConnectionKindEnum.Ble.
        /// </summary>
        DcBtle = 2,
    }

    public enum RESPONSE_ERROR_STATUS
    {
        BLUETOOTH_ERROR = 1,
        TIMEOUT = 2,
    }

    public enum ErrorCodeEnum
    {
        DEVICE_DISCONNECTED = 1,
        DEVICE_UNREACHABLE = 2,
        DEVICE_PROTOCOL_ERROR = 3,
        DEVICE_ACCESS_DENIED = 4,
        DEVICE_READ_DISCONNECTED = 5,
        DEVICE_READ_TIMEOUT = 6,
        DEVICE_ALREADY_DISCONNECTED = 7,
    }

    public enum ErrorCode
    {
        EXCEPTION_SEND_FAILED = 1,
        DEVICE_DISCONNECTED = 2,
        TIMEOUT_EXCEEDED = 3,
        COMPUTER_DISCONNECTED = 4,
    }

    public static class ExitCodes
    {
        public const int DataLinkRead = 1;
        public const int DataLinkCommunicationException = 2;
        public const int DataLinkNoPermission = 3;
        public const int DataLinkComputerAlreadyDisconnected = 4;
        public const int TimeOutErrorCode = 5;
        /// <summary>
        /// The message that goes with TimeOutErrorCode, 5.
        /// </summary>
        public const string TimeOutErrorString = "Timeout exceeded";
    }
}
