/*
 * Contract for chunkers: split a payload for a given MTU and report how many header bytes each
 * frame uses.
 */
using System.Collections.Generic;

namespace QUARAREL.Device.Communication.ProtocolChunking
{
    public interface IChunker
    {
        public int HeaderOffsetBytes { get; }

        List<byte[]> ChunkData(byte[] data, int mtuSize);
    }
}
