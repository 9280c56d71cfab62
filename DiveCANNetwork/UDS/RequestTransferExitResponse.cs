/*
 * Builds and parses the transfer exit reply: 0x77 followed by optional parameter bytes.
 */
using System;

namespace DiveCANNetwork.UDS
{
    public class RequestTransferExitResponse: EventArgs
    {
        private const int SERVICE_ID = 0x77;
        private byte[] _paramRecords;

        public RequestTransferExitResponse(byte[] paramRecords)
        {
            _paramRecords = paramRecords;
        }

        public byte[] ParamRecords
        {
            get { return _paramRecords; }
        }

        public byte[] DataGram
        {
            get 
            {
                // A null parameter array adds nothing, so the datagram is the single id byte.
                int length = 1 + (_paramRecords != null ? _paramRecords.Length : 0);
                byte[] returned = new byte[length];
                returned[0] = SERVICE_ID;
                if(_paramRecords != null)
                {
                    Array.Copy(_paramRecords, 0, returned, 1, _paramRecords.Length);
                }
                return returned;
            }
        }

        public static RequestTransferExitResponse Parse(byte[] dataGram)
        {
            // Returns null when the first byte is not 0x77; otherwise every later byte becomes a
            // parameter, so a one-byte reply yields an empty array rather than null. Input must
            // hold at least one byte.
            if (dataGram[0] == SERVICE_ID)
            {
                byte[] data = new byte[dataGram.Length - 1];
                Array.Copy(dataGram, 1, data, 0, data.Length);
                return new RequestTransferExitResponse(data);
            }
            return null;
        }
    }
}
