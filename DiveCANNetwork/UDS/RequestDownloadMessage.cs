using System;
using System.Text;

namespace DiveCANNetwork.UDS
{
    /// <summary>
    /// Layout: 0x34, format, a length byte, then the address and the size, each big-endian. The low
    /// nibble of the length byte is the address byte count and the high nibble the size byte count.
    /// </summary>
    public class RequestDownloadMessage
    {
        private const int SERVICE_MESSAGE_ID = 0x34;
        private int _dataFormat;
        private UInt32 _memoryAddress;
        private UInt32 _memorySize;

        public RequestDownloadMessage(int dataFormat, UInt32 memoryAddress, UInt32 memorySize)
        {
            _dataFormat = dataFormat;
            _memoryAddress = memoryAddress;
            _memorySize = memorySize;
        }

        public int DataFormat
        {
            get { return _dataFormat; }
        }

        public UInt32 MemoryAddress
        {
            get { return _memoryAddress; }
        }

        public UInt32 MemorySize
        {
            get { return _memorySize; }
        }

        public byte[] DataGram
        {
            get 
            {
                // Both fields use the fewest bytes that hold the value. Address 0x08000000 with
                // size 1536 gives counts 4 and 2, length byte 0x24, and datagram 34 00 24 08 00 00
                // 00 06 00.
                int byteAddressLength = BitBuddy.ByteLength(_memoryAddress);
                int byteSizeLength = BitBuddy.ByteLength(_memorySize);

                byte[] returned = new byte[3 + byteAddressLength + byteSizeLength];
                returned[0] = SERVICE_MESSAGE_ID;
                returned[1] = (byte)_dataFormat;
                returned[2] = (byte)byteAddressLength;
                returned[2] |= (byte)(byteSizeLength << 4);

                // A zero address or size takes no bytes and its nibble is 0.
                if (_memoryAddress > 0)
                {
                    byte[] memoryAddressData = BitConverter.GetBytes(_memoryAddress);
                    // How to properly convert from UInt32 to Byte[]
                    // We create a byteArray of 4 byte representing our 32 bit unsigned int
                    // We reverse the array, so the byte order in our array is now in Big Endian order
                    // We copy the last n bytes of our array to our return data, starting at byte 3
                    // n is the number of bytes required to represet our original unsigned it
                    // This operation causes our number to be left padded with 0's if it
                    // is less than the number of bytes required to opresent our destination array
                    Array.Reverse(memoryAddressData);
                    Array.Copy(memoryAddressData, memoryAddressData.Length - byteAddressLength,
                        returned, 3, byteAddressLength);
                }

                if (_memorySize > 0)
                {
                    byte[] memorySize = BitConverter.GetBytes(_memorySize);
                    Array.Reverse(memorySize);
                    Array.Copy(memorySize, memorySize.Length - byteSizeLength,
                        returned, 3 + byteAddressLength, byteSizeLength);
                }
                return returned;
            }
        }

        /// <summary>
        /// No null, length or service id check is made here. The caller must pass at least 3 bytes
        /// plus the address and size bytes its nibbles declare.
        /// </summary>
        public static RequestDownloadMessage Parse(byte[] dataGram)
        {
            int dataFormat = dataGram[1];
            int byteAddressLength = dataGram[2] & 0xf;
            int byteSizeLength = (dataGram[2] >> 4);
            UInt32 memoryAddress = 0;
            UInt32 memorySize = 0;
            if (byteAddressLength > 0)
            {
                // Counts from 1 to 4 decode as big-endian values. A zero count leaves the field at
                // 0.
                memoryAddress = BitBuddy.ToUint(dataGram, 3, byteAddressLength);
            }
            if (byteSizeLength > 0)
            {
                memorySize = BitBuddy.ToUint(dataGram, 3 + byteAddressLength , byteSizeLength);
            }
            return new RequestDownloadMessage(dataFormat, memoryAddress, memorySize);
        }
    }
}
