/*
 * Packs and unpacks a link frame of source, target, message type, a two-byte big-endian payload
 * length, then payload. Unlike DCCP1, the length counts only payload bytes and can reach 65535.
 * DataGram and Parse are inverses, and Parse returns null when the frame is too short.
 */
using System;


namespace DiveCANNetwork.DiveCAN
{
    public class DiveCANLinkMessageDCCP2: IDiveCANLinkMessage
    {
        /// <summary>
        /// Same zero value as CANConstants.UDS.
        /// </summary>
        public const int UDS = 0x0;

        private int _sourceAddress;
        private int _targetAddress;
        private int _messageType;
        private byte[] _data;

        public DiveCANLinkMessageDCCP2(int sourceAddress, int targetAddress, int messageType, byte[] data)
        {
            _sourceAddress = sourceAddress;
            _targetAddress = targetAddress;
            _messageType = messageType;
            // The payload is stored by reference, as in DCCP1.
            _data = data;
        }

        public int SourceAddress
        {
            get { return _sourceAddress; }
        }

        public int TargetAddress
        {
            get { return _targetAddress; }
        }

        public int MessageType
        {
            get { return _messageType; }
        }

        public byte[] Data
        {
            get { return _data; }
        }

        public byte[] DataGram
        {
            get
            {
                byte[] returned = new byte[5 + _data.Length];
                returned[0] = (byte)_sourceAddress;
                returned[1] = (byte)_targetAddress;
                returned[2] = (byte)_messageType;
                // The length is written high byte first, so a 300-byte payload gives 0x01 0x2C;
                // lengths above 65535 lose their upper bits.
                returned[3] = (byte)((_data.Length & 0xff00)>>8);
                returned[4] = (byte)(_data.Length & 0x00ff);
                Array.Copy(_data, 0, returned, 5, _data.Length);
                return returned;
            }
        }

        public static IDiveCANLinkMessage Parse(byte[] dataGram)
        {
            // Fewer than 5 bytes, or fewer data bytes than the declared length, returns null.
            // Bytes past the declared length are ignored.
            if( dataGram == null || dataGram.Length < 5)
            {
                return null;
            }
            byte sourceAddress = dataGram[0];
            int targetAddress = dataGram[1];
            int messageType = dataGram[2];
            // Example: 01 02 00 00 02 AA BB yields source 1, target 2, type 0 and payload AA BB.
            byte[] data = new byte[(dataGram[3] << 8) | dataGram[4]];
            if (dataGram.Length < 5 + data.Length)
            {
                return null;
            }
            Array.Copy(dataGram, 5, data , 0, data.Length);

            return new DiveCANLinkMessageDCCP2( sourceAddress, targetAddress, messageType, data);
        }

    }
}
