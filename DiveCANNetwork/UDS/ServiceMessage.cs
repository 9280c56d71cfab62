/*
 * Service id bytes; each positive response id is its request id plus 0x40, as with 0x22 and 0x62
 * or 0x37 and 0x77, and 0x7F marks a negative response.
 */
namespace DiveCANNetwork.UDS
{
    public class ServiceMessage
    {
        public const int ReadDataByIdentifier = 0x22;
        public const int WriteDataByIdentifier = 0x2E;
        public const int RequestDownload = 0x34;
        public const int RequestDownloadResponse = 0x74;
        public const int RequestUpload = 0x35;
        public const int TransferData = 0x36;
        public const int RequestTransferExit = 0x37;
        public const int ReadDataByIdentifierResponse = 0x62;
        public const int WriteDataByIdentifierResponse = 0x6E;
        public const int TransferDataResponse = 0x76;
        public const int RequestTransferExitResponse = 0x77;
        public const int RequestUploadResponse = 0x75;
        public const int NegativeResponse = 0x7F;


    }
}
