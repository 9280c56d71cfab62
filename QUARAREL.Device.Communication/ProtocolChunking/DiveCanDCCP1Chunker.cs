using DiveCANNetwork.DiveCAN;
using QUARAREL.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUARAREL.Device.Communication.ProtocolChunking
{
    /// <summary>
    /// Divecan DCCP v1 spec uses 2 header bytes which are actually additional bytes
    /// following an artificial, max header length of 20
    /// Byte 0: Total Block Frames
    /// Byte 1: Block Frame Index
    /// </summary>
    public static class DiveCanDccp1Chunker
    {
        /// <summary>
        /// Each frame is prefixed with two header bytes: the total frame count, then the zero-based
        /// frame index.
        /// </summary>
        public const int HeaderLengthBytes = 2;
        public const int HEADER_FRAMES_LENGTH = 2;
        public const int DEFAULT_MTU_BYTES = 20;

        /// <summary>
        /// With MTU 20 there are 18 payload bytes per frame, so 40 bytes give ceil(40/18) = 3
        /// frames of 20, 20 and 6 bytes with headers [3,0], [3,1] and [3,2].
        /// </summary>
        public static List<byte[]> ChunkData(byte[] data, int mtuBytes = DEFAULT_MTU_BYTES)
        {
            int totalFrames = 1;
            int frameIndex = 0;
            List<byte[]> chunks = new List<byte[]>();
            // A payload that fits in one frame, including an empty one, keeps totalFrames at 1;
            // empty data yields the single frame [1,0].
            if (data.Length > (mtuBytes - HEADER_FRAMES_LENGTH))
            {
                totalFrames = (int)Math.Ceiling((float)data.Length / (mtuBytes - HEADER_FRAMES_LENGTH));
            }
            for (int chunkIndex = 0; chunkIndex < totalFrames; chunkIndex++)
            {
                int bytesPerChunk = mtuBytes - HEADER_FRAMES_LENGTH;
                int offset = chunkIndex * bytesPerChunk;
                // The last frame is sized to the bytes left over rather than padded out to the
                // MTU.
                byte[] chunk = new byte[Math.Min(bytesPerChunk, data.Length - offset) + HEADER_FRAMES_LENGTH];
                
                Array.Copy(data, offset, chunk, HEADER_FRAMES_LENGTH, Math.Min(bytesPerChunk, data.Length - offset));
                // The count and index are cast to byte, so only values up to 255 are stored
                // exactly.
                chunk[0] = (byte)totalFrames;
                chunk[1] = (byte)frameIndex;
                frameIndex++;
                chunks.Add(chunk);
            }
            return chunks;
        }
    }
}
