namespace QUARAREL.Device.Communication.Common
{
    public enum TransferDirection
    {
        Receive,
        Send
    }

    /// <summary>
    /// Bytes moved so far out of the total of one transfer.
    /// </summary>
    public class TransferProgressEventArgs : EventArgs
    {
        public TransferProgressEventArgs(TransferDirection direction, int bytesTransferred, int totalBytes)
        {
            Direction = direction;
            BytesTransferred = bytesTransferred;
            TotalBytes = totalBytes;
        }

        public TransferDirection Direction { get; }
        public int BytesTransferred { get; }
        public int TotalBytes { get; }
    }
}
