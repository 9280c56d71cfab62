/*
 * Builds and parses the write request: 0x2E, the 16-bit data identifier high byte first, then the
 * record bytes to store. DataGram and Parse are inverses when at least one record byte is present.
 */
using System;
using System.Text;

namespace DiveCANNetwork.UDS
{
    public class WriteDataByIdentifierMessage
    {
        private const int SERVICE_MESSAGE_ID = 0x2E;
        private int _dataIdentifier;
        private byte[] _dataRecords;

        public WriteDataByIdentifierMessage(int dataIdentifier, byte[] dataRecords)
        {
            _dataIdentifier = dataIdentifier;
            _dataRecords = dataRecords;
        }

        public int DataIdentifier
        {
            get { return _dataIdentifier; }
        }

        public byte[] DataRecords
        {
            get { return _dataRecords; }
        }

        public byte[] DataGram
        {
            get 
            {
                // On a little-endian host BitConverter puts the low byte first, so bytes 1 and 0
                // give high then low; identifier 0x9030 with record 01 becomes 2E 90 30 01.
                byte[] aDataIdentifier = BitConverter.GetBytes(_dataIdentifier);
                byte[] returned = new byte[3 + _dataRecords.Length];

                returned[0] = SERVICE_MESSAGE_ID;
                returned[1] = aDataIdentifier[1];
                returned[2] = aDataIdentifier[0];
                Array.Copy(_dataRecords, 0, returned, 3, _dataRecords.Length);
                return returned;
            }
        }

        public static WriteDataByIdentifierMessage Parse( byte[] dataGram)
        {

            // A request with no record bytes, null input or a wrong first byte returns null.
            if (dataGram != null && dataGram.Length >= 4 &&
                    dataGram[0] == SERVICE_MESSAGE_ID)
            {

                int dataIdent = (dataGram[2] | (dataGram[1]) << 8);
                byte[] dataRecords = new byte[dataGram.Length - 3];
                Array.Copy(dataGram, 3, dataRecords, 0, dataRecords.Length);
                return new WriteDataByIdentifierMessage(dataIdent, dataRecords);
            }
            else
            {
                return null;
            }
        }
    }
}
