/*
 * Builds and parses a transfer data block: service id 0x36, a one-byte block counter, then the
 * block's payload.
 */
using System;

namespace DiveCANNetwork.UDS
{
    public class TransferDataMessage
    {
        private const int SERVICE_MESSAGE_ID = 0x36;
        private int _blockCounter;
        private byte[] _data;

        /// <summary>
        /// The payload is optional; null encodes as just the two header bytes.
        /// </summary>
        public TransferDataMessage(int blockCounter, byte[] data = null)
        {
            _blockCounter = blockCounter;
            _data = data;
        }

        public int BlockCounter
        {
            get { return _blockCounter; }
        }

        public byte[] Data
        {
            get { return _data; }
        }

        public byte[] DataGram
        {
            get 
            {
                int length = _data == null ? 0 : _data.Length;
                byte[] returned = new byte[2 + length];
                returned[0]= SERVICE_MESSAGE_ID;
                // Only the low 8 bits of the counter are sent, so 256 goes out as 0x00.
                returned[1] =(byte)_blockCounter;
                if (length > 0)
                {
                    Array.Copy(_data,0,returned, 2, _data.Length);
                }
                return returned;
            }
        }

        /// <summary>
        /// The first byte is not checked and input must hold at least two bytes; a two-byte input
        /// yields an empty payload, not null.
        /// </summary>
        public static TransferDataMessage Parse(byte[] dataGram)
        {
            int blockCount = dataGram[1];
            byte[] data = new byte[dataGram.Length - 2];
            Array.Copy(dataGram, 2, data, 0, data.Length);
            return new TransferDataMessage(blockCount, data);
        }
    }
}
