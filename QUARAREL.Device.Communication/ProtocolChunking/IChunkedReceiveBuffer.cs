namespace QUARAREL.Device.Communication.ProtocolChunking
{
    /// <summary>
    /// Gathers the pieces of one incoming message; Data is the whole message once Complete.
    /// </summary>
    public interface IChunkedReceiveBuffer
    {
        bool Complete { get; }
        byte[] Data { get; }

        void OnData(byte[] data);

        void Reset();
    }
}
