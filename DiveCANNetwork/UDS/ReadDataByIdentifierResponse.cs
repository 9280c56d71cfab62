/*
 * Builds and parses the positive reply to a read request: 0x62, the 16-bit identifier high byte
 * first, then the returned record bytes. DataGram and Parse are inverses for replies with at least
 * one record byte.
 */
using System;
using System.Text;

namespace DiveCANNetwork.UDS
{
    public class ReadDataByIdentifierResponse
    {
        private const int SERVICE_MESSAGE_ID = 0x62;
        private int _dataIdentifier;
        private byte[] _dataRecords;

        public ReadDataByIdentifierResponse(int dataIdentifier, byte[] dataRecords)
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
                // Relies on little-endian BitConverter output, taking byte 1 then byte 0 so the
                // identifier goes out high byte first.
                byte[] aDataIdentifier = BitConverter.GetBytes(_dataIdentifier);
                byte[] returned = new byte[3 + _dataRecords.Length];

                returned[0] = SERVICE_MESSAGE_ID;
                returned[1] = aDataIdentifier[1];
                returned[2] = aDataIdentifier[0];
                Array.Copy(_dataRecords, 0, returned, 3, _dataRecords.Length);
                return returned;
            }
        }

        public static ReadDataByIdentifierResponse Parse(byte[] dataGram)
        {
            // At least one record byte is required, so a bare three-byte reply returns null; 62 80
            // 10 41 42 gives identifier 0x8010 and records 41 42.
            if (dataGram != null && dataGram.Length >= 4 &&
                    dataGram[0] == SERVICE_MESSAGE_ID)
            {
                int dataIdentifier = (dataGram[2] | dataGram[1] << 8);
                byte[] dataRecords = new byte[dataGram.Length -3];
                Array.Copy(dataGram, 3, dataRecords, 0, dataRecords.Length);
                return new ReadDataByIdentifierResponse(dataIdentifier, dataRecords);
            }
            else
            {
                return null;
            }
        }
    }
}
