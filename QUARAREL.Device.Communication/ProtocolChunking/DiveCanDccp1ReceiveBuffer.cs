/*
 * Rebuilds a DCCP1 block from frames by stripping each frame's two header bytes and appending the
 * rest in arrival order; the index is used only to detect the last frame. The block is complete
 * when index + 1 equals the total, so frames [2,0,a,b] then [2,1,c] give abc after the second
 * frame. A total of 0 replaces the buffer with that frame's payload and completes at once.
 */
using QUARAREL.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUARAREL.Device.Communication.ProtocolChunking
{
    public class DiveCanDccp1ReceiveBuffer: IChunkedReceiveBuffer
    {
        /// <summary>
        /// Used as the header length, so the payload starts at this offset.
        /// </summary>
        public const int HEADER_LENGTH_INDEX = 2;
        private List<byte> _buffer = new List<byte>();
 
        public bool Complete { get; private set; }

        public byte[] Data
        {
            get 
            {
                // Until the block completes, callers get an empty array rather than a partial
                // block.
                if(!Complete)
                {
                    return new byte[0];
                }
                return _buffer.ToArray();
            }
        }

      

        public void Reset()
        {
            // Must be called between blocks; without it, later frames keep appending to the
            // finished block and Complete stays true.
            _buffer = new List<byte>();
            Complete = false;
        }

        public void OnData(byte[] data)
        {
            // Frames shorter than the two header bytes are dropped without changing any state.
            if (data == null || data.Length < HEADER_LENGTH_INDEX)
            {
                return;
            }
            byte totalBlockLength = data[0];
            byte blockIndex = data[1];
            byte[] dataWithHeaderStripped = new byte[data.Length - HEADER_LENGTH_INDEX];

            Array.Copy(data, HEADER_LENGTH_INDEX, dataWithHeaderStripped, 0, data.Length - HEADER_LENGTH_INDEX);

            if(totalBlockLength == 0)
            {
                _buffer = new List<byte>();
                foreach(byte dataByte in dataWithHeaderStripped)
                {
                    _buffer.Add(dataByte);
                }
                Complete = true;
            }
            else if(_buffer != null)
            {
                foreach(byte dataByte in dataWithHeaderStripped)
                {
                    _buffer.Add(dataByte);
                }
            }

            if(totalBlockLength == blockIndex + 1)
            {
                Complete = true;
            }

        }
    }
}
