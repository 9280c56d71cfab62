/*
 * Exposes DiveCanDccp2Chunker through IChunker, reporting its three reserved transport bytes as
 * the offset and passing the data and MTU through unchanged.
 */
using System.Collections.Generic;

namespace QUARAREL.Device.Communication.ProtocolChunking
{
    public class DCCP2Chunker : IChunker
    {
        public int HeaderOffsetBytes => DiveCanDccp2Chunker.BluetoothTransportHeaderBytes;
        public List<byte[]> ChunkData(byte[] data, int mtuSize)
        {
            return DiveCanDccp2Chunker.ChunkData(data, mtuSize);
        }
    }
}
