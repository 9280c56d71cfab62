/*
 * Builds and parses the upload acceptance reply: 0x75, a byte whose high nibble counts the bytes
 * that follow, then the maximum block length big-endian in that many bytes.
 */
using System;
using System.Text;

namespace DiveCANNetwork.UDS
{
    public class RequestUploadResponse
    {
        private const int SERVICE_MESSAGE_ID = 0x75;
        private UInt32 _maxBlockLength;

        public RequestUploadResponse(UInt32 maxBlockLength)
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
                // Uses the fewest bytes that fit: 300 needs 9 bits, so 2 bytes, giving 75 20 01
                // 2C.
                int byteLength = BitBuddy.ByteLength(_maxBlockLength);
                byte[] returned = new byte[2 + byteLength];
                returned[0] = SERVICE_MESSAGE_ID;
                returned[1] |= (byte)(byteLength << 4);
                byte[] maxBlockLengthData = BitConverter.GetBytes(MaxBlockLength);
                Array.Reverse(maxBlockLengthData);
                Array.Copy(maxBlockLengthData, maxBlockLengthData.Length - byteLength, returned, 2, byteLength);
                return returned;
            }
        }

        public static RequestUploadResponse Parse(byte[] dataGram)
        {
            // Needs at least three bytes, so the two-byte datagram built for a maximum block
            // length of zero returns null here. The nibble count is not checked against the input
            // length.
            if (dataGram != null && dataGram.Length >= 3 && dataGram[0] == SERVICE_MESSAGE_ID)
            {
                int length = (dataGram[1] >> 4);
                UInt32 maxBlockLength = 0;
                if (length > 0)
                {
                    maxBlockLength = BitBuddy.ToUint(dataGram, 2, length);
                }
                return new RequestUploadResponse(maxBlockLength);
            }
            else
            {
                return null;
            }
        }
    }
}
