/*
 * Builds and parses the three-byte read request: service id 0x22 followed by a 16-bit data
 * identifier, high byte first.
 */
using System;
using System.Text;

namespace DiveCANNetwork.UDS
{
    public class ReadDataByIdentifierMessage
    {
        private const int SERVICE_MESSAGE_ID = 0x22;
        private int _dataIdentifier;

        public ReadDataByIdentifierMessage(int dataIdentifier)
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
                byte[] returned = new byte[3];

                returned[0] = SERVICE_MESSAGE_ID;
                // BitConverter yields host byte order; on a little-endian host data[0] is the low
                // byte, so 0x8011 becomes 22 80 11 and bits above 16 are dropped.
                byte[] data = BitConverter.GetBytes(_dataIdentifier);
                returned[1] = data[1];
                returned[2] = data[0];
                return returned;
            }
        }

        public static ReadDataByIdentifierMessage Parse( byte[] dataGram)
        {

            // Bytes past the first three are ignored; null, short input or a different first byte
            // returns null.
            if (dataGram != null && dataGram.Length >= 3 &&
                    dataGram[0] == SERVICE_MESSAGE_ID)
            {

                int dataIdent = (dataGram[2] | (dataGram[1]) << 8);
                return new ReadDataByIdentifierMessage(dataIdent);
            }
            else
            {
                return null;
            }
        }
    }
}
