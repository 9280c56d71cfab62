/*
 * Exposes DiveCanDccp1Chunker through IChunker, reporting its two-byte header as the offset and
 * passing the data and MTU through unchanged.
 */
using System.Collections.Generic;

namespace QUARAREL.Device.Communication.ProtocolChunking
{
    public class DCCP1Chunker : IChunker
    {
        public int HeaderOffsetBytes => DiveCanDccp1Chunker.HeaderLengthBytes;
        public List<byte[]> ChunkData(byte[] data, int mtuSize)
        {
            return DiveCanDccp1Chunker.ChunkData(data, mtuSize);
        }
    }
}
