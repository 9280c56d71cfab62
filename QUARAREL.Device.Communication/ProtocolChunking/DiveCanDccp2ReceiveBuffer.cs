/*
 * Gathers raw packets unchanged, 0xC0 terminator included, and treats the block as complete when
 * the last byte received is 0xC0.
 */
using DiveCANNetwork.DiveCAN;
using System.Collections.Generic;
using System.Linq;

namespace QUARAREL.Device.Communication.ProtocolChunking
{
    public class DiveCanDccp2ReceiveBuffer : IChunkedReceiveBuffer
    {
        private List<byte> _buffer = new List<byte>();
        public bool Complete { get; private set; }

        public byte[] Data
        {
            get
            {
                if(!Complete)
                {
                    return new byte[0];
                }
                return _buffer.ToArray();
            }
        }

        public void Reset()
        {
            _buffer = new List<byte>();
            Complete = false;
        }

        public void OnData(byte[] data)
        {
            // Null or empty packets are ignored and leave Complete as it was.
            if (data == null || data.Length == 0)
            {
                return;
            }
            _buffer.AddRange(data);

            // Recomputed on every packet, so a later packet that does not end in 0xC0 clears
            // Complete again unless Reset ran first.
            Complete = _buffer[_buffer.Count - 1] == 0xC0;
        }

    }
}
