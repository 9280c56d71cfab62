/*
 * Formats a chunk list as text, one bracketed line of decimal bytes per chunk; for example, chunks
 * {1,2} and {3} give "[1,2]\n[3]\n", and an empty list gives "".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUARAREL.Device.Communication.ProtocolChunking
{
    public static class ChunkFormatTools
    {
        public static string ChunkDataToOutputString(List<byte[]> data)
        {
            string output = "";
            foreach (byte[] chunk in data)
            {
                output += "[" + String.Join<byte>(",", chunk) + "]\n";
            }
            return output;
        }
    }
}
