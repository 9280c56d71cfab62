using DiveCANNetwork.DiveCAN;
using QUARAREL.Device.Communication.Common.Responses;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.ProtocolChunking;

namespace QUARAREL.Device.Communication.DataLink
{
    /// <summary>
    /// An open link to one device: frames go out whole and come back whole, oldest first.
    /// </summary>
    public interface IDeviceDataLink
    {
        int ConnectionKind { get; }
        int ConnectionProtocol { get; }
        int BlocksReady { get; }

        event EventHandler<string> OnDeviceDisconnected;
        event EventHandler OnBlockReady;

        Task<DataLinkSendResult> SendAsync(byte[] bytes);

        Task<DataLinkReadResult<byte[]>> ReadFrameAsync(int timeoutMs);

        Task<DisconnectDeviceResult> Disconnect();

        IDiveCANLinkMessage ParseMessage(byte[] bytes);
    }

    public class DataLinkSendResult : BaseResponse
    {
    }

    /// <summary>
    /// Data is the payload of a successful read.
    /// </summary>
    public class DataLinkReadResult<T> : BaseResponse
    {
        public T? Data { get; set; }
    }

    /// <summary>
    /// The transport a DCCPDataLink writes to and hears from.
    /// </summary>
    public interface IDataLinkChannel
    {
        int MaxBlockSize { get; }

        event EventHandler<byte[]> DataReceived;
        event EventHandler<string> DeviceDisconnected;

        Task<DataLinkSendResult> WriteAsync(byte[] bytes);

        Task<DisconnectDeviceResult> DisconnectAsync();
    }

    public interface IDataLinkMessageParser
    {
        IDiveCANLinkMessage ParseMessage(byte[] bytes);
    }

    public interface IDccpDataLinkProfile
    {
        IDataLinkChannel Channel { get; }
        IChunkedReceiveBuffer ReceiveBuffer { get; }
        IChunker Chunker { get; }
        IDataLinkMessageParser MessageParser { get; }
        int ConnectionProtocol { get; }
        int ConnectionKind { get; }
    }
}
