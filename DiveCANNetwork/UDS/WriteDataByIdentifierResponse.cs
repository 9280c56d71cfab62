/*
 * Builds and parses the three-byte write acknowledgement: 0x6E and the identifier that was
 * written, high byte first.
 */
using System;
using System.Text;

namespace DiveCANNetwork.UDS
{
    public class WriteDataByIdentifierResponse
    {
        private const int SERVICE_MESSAGE_ID = 0x6E;
        private int _dataIdentifier;


        public WriteDataByIdentifierResponse(int dataIdentifier)
        {
            _dataIdentifier = dataIdentifier;
        }

        public int DataIdentifier
        {
            get { return _dataIdentifier; }
        }

        public byte[] DataGram
        {
            get 
            {
                // Takes bytes 1 and 0 of the little-endian BitConverter output, so 0x8040 goes out
                // as 6E 80 40 and bits above 16 are dropped.
                byte[] aDataIdentifier = BitConverter.GetBytes(_dataIdentifier);
                byte[] returned = new byte[3];

                returned[0] = SERVICE_MESSAGE_ID;
                returned[1] = aDataIdentifier[1];
                returned[2] = aDataIdentifier[0];
                return returned;
            }
        }

        public static WriteDataByIdentifierResponse Parse(byte[] dataGram)
        {
            // Extra bytes past the third are ignored; shorter or null input, or a first byte other
            // than 0x6E, returns null.
            if (dataGram != null && dataGram.Length >= 3 &&
                    dataGram[0] == SERVICE_MESSAGE_ID)
            {
                int dataIdentifier = (dataGram[2] | dataGram[1] << 8);
                return new WriteDataByIdentifierResponse(dataIdentifier);
            }
            else
            {
                return null;
            }
        }
    }
}
