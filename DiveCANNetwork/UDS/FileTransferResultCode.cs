/*
 * Three integer result codes; zero is the one named success.
 */
namespace DiveCANNetwork.UDS
{
    public class FileTransferResultCode
    {
        public const int SUCCESS = 0x00;
        public const int CRC_ERROR = 0x01;
        public const int FILE_VERSION_ERROR = 0x02;
    }
}
