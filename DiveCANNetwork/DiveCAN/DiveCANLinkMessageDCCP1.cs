/*
 * Packs and unpacks a link frame laid out as source address, target address, a length byte,
 * message type, then payload. DataGram builds the bytes from the stored fields, and Parse reverses
 * it for payloads under 255 bytes, returning null for input it cannot frame. Both sit behind
 * IDiveCANLinkMessage, so callers can treat this format and DCCP2 alike.
 */
using System;


namespace DiveCANNetwork.DiveCAN
{
    public class DiveCANLinkMessageDCCP1: IDiveCANLinkMessage
    {
        private int _sourceAddress;
        private int _targetAddress;
        private int _messageType;
        private byte[] _data;

        public DiveCANLinkMessageDCCP1(int sourceAddress, int targetAddress, int messageType, byte[] data)
        {
            _sourceAddress = sourceAddress;
            _targetAddress = targetAddress;
            _messageType = messageType;
            // The payload array is kept as passed, not copied, so later changes by the caller show
            // up in Data and DataGram.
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
                byte[] returned = new byte[4 + _data.Length];
                returned[0] = (byte)_sourceAddress;
                returned[1] = (byte)_targetAddress;
                returned[2] = (byte)(_data.Length + 1);  // The wet link length field is length of message type + data length
                returned[3] = (byte)_messageType;
                Array.Copy(_data, 0, returned, 4, _data.Length);
                return returned;
            }
        }

        public static IDiveCANLinkMessage Parse(byte[] dataGram)
        {
            if( dataGram == null || dataGram.Length < 4)
            {
                return null;
            }
            int sourceAddress = dataGram[0];
            int targetAddress = dataGram[1];
            int length = dataGram[2];
            int messageType = dataGram[3];
            // The length counts the type byte, so it must be at least 1 and must not reach past
            // the input; for 01 02 03 0A AA BB, length 3 gives type 0x0A and payload AA BB, and
            // extra trailing bytes are ignored.
            if(length < 1 || length > dataGram.Length -3)
            {
                return null;
            }
            byte[] data = new byte[length - 1];
            Array.Copy(dataGram, 4, data, 0, data.Length);

            return new DiveCANLinkMessageDCCP1( sourceAddress, targetAddress, messageType, data);
        }

    }
}
