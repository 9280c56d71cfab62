/*
 * Splits a payload into pieces of at most mtuSize - 3 bytes and adds no header, because the three
 * bytes are only reserved from the MTU. For example, 40 bytes with MTU 20 gives pieces of 17, 17
 * and 6 bytes.
 */
using System;
using System.Collections.Generic;

namespace QUARAREL.Device.Communication.ProtocolChunking
{
    public static class DiveCanDccp2Chunker
    {
        public const int BluetoothTransportHeaderBytes = 3;

        public static List<byte[]> ChunkData(byte[] data, int mtuSize)
        {
            List<byte[]> protocolAppChunks = new List<byte[]>();
            // Null or empty input returns an empty list, which DCCPDataLink reports as CHUNK_FAIL.
            if (data == null || data.Length == 0)
            {
                return protocolAppChunks;
            }
            int pos = 0;
            int bytesPerChunk = mtuSize - BluetoothTransportHeaderBytes;
            while (pos < data.Length)
            {
                int chunkSize = data.Length - pos;
                if (chunkSize > bytesPerChunk)
                {
                    chunkSize = bytesPerChunk;
                }
                byte[] chunkData = new byte[chunkSize];
                Array.Copy(data, pos, chunkData, 0, chunkSize);
                pos += chunkSize;
                protocolAppChunks.Add(chunkData);
            }
            return protocolAppChunks;
        }
    }
}
