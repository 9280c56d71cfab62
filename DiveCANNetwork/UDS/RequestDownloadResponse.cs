/*
 * Builds and parses the download acceptance reply: 0x74, a format byte whose high nibble gives how
 * many bytes follow, then the maximum block length in that many big-endian bytes.
 */
using System;
using System.Text;

namespace DiveCANNetwork.UDS
{
    public class RequestDownloadResponse
    {
        private const int SERVICE_MESSAGE_ID = 0x74;
        private UInt32 _maxBlockLength;

        public RequestDownloadResponse(UInt32 maxBlockLength)
        {
            _maxBlockLength = maxBlockLength;
        }

        public UInt32 MaxBlockLength
        {
            get { return _maxBlockLength; }
        }

        public byte[] DataGram
        {
            get 
            {
                // Uses the fewest bytes that hold the value: 0x0102 needs 9 bits, so 2 bytes,
                // giving 74 20 01 02; zero gives just 74 00.
                int byteLength = BitBuddy.ByteLength(_maxBlockLength);
                byte[] returned = new byte[2 + byteLength];
                returned[0] = SERVICE_MESSAGE_ID;
                returned[1] |= (byte)(byteLength << 4);
                byte[] maxBlockLengthData = BitConverter.GetBytes(MaxBlockLength);
                Array.Reverse(maxBlockLengthData);
                Array.Copy(maxBlockLengthData, maxBlockLengthData.Length - byteLength,returned,2,byteLength);
                return returned;
            }
        }

        /// <summary>
        /// Expects at least two bytes plus the encoded length; the service id byte is not checked.
        /// </summary>
        public static RequestDownloadResponse Parse(byte[] dataGram)
        {
            int length = (dataGram[1] >> 4);
            UInt32 maxBlockLength = 0;
            if (length > 0)
            {
                maxBlockLength = BitBuddy.ToUint(dataGram, 2, length);
            }
            return new RequestDownloadResponse(maxBlockLength);
        }

    }

}
