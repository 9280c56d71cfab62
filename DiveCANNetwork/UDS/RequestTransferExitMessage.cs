/*
 * Builds and parses the transfer exit request: service id 0x37 followed by optional parameter
 * bytes. A null parameter array encodes as the single id byte, but Parse always returns an array,
 * empty in that case. Parse does not check the first byte and expects at least one byte of input.
 */
using System;

namespace DiveCANNetwork.UDS
{
    /// <summary>
    /// Derives from EventArgs, so instances can be passed as event data.
    /// </summary>
    public class RequestTransferExitMessage: EventArgs
    {
        private const int SERVICE_ID = 0x37;
        private byte[] _paramRecords;

        public RequestTransferExitMessage(byte[] paramRecords)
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
                int length = 1 + (_paramRecords != null ? _paramRecords.Length : 0);
                byte[] returned = new byte[length];
                returned[0] = SERVICE_ID;
                if (_paramRecords != null)
                {
                    Array.Copy(_paramRecords, 0, returned, 1, _paramRecords.Length);
                }
                return returned;
            }
        }

        public static RequestTransferExitMessage Parse(byte[] dataGram)
        {
            byte[] data = new byte[dataGram.Length - 1];
            Array.Copy(dataGram, 1, data, 0, data.Length);
            return new RequestTransferExitMessage(data);
        }
    }
}
