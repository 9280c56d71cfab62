/*
 * Builds and parses the transfer data acknowledgement: service id 0x76, the block counter being
 * answered, then optional payload bytes.
 */
using System;

namespace DiveCANNetwork.UDS
{
    public class TransferDataResponse
    {
        private const int SERVICE_MESSAGE_ID = 0x76;
        private int _blockCounter;
        private byte[] _data;

        public TransferDataResponse(int blockCounter, byte[] data)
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
                // A null payload leaves only the id and counter bytes.
                int length = 2 + (_data != null ? _data.Length : 0);
                byte[] returned = new byte[length];
                returned[0] =SERVICE_MESSAGE_ID;
                // The counter is cut to its low 8 bits, so 257 is sent as 0x01.
                returned[1] = (byte)_blockCounter;
                if(_data != null)
                {
                    Array.Copy(_data,0,returned,2,_data.Length);
                }
                return returned;
            }
        }

        /// <summary>
        /// Does not check the id byte; input needs at least two bytes, and a two-byte input gives
        /// an empty payload array.
        /// </summary>
        public static TransferDataResponse Parse(byte[] dataGram)
        {
            int blockCount = dataGram[1];
            byte[] data = new byte[dataGram.Length - 2];
            Array.Copy(dataGram, 2, data, 0, data.Length);
            return new TransferDataResponse(blockCount, data);
        }
    }
}
