/*
 * Represents the three-byte rejection reply: marker 0x7F, the service id of the rejected request,
 * and a reason code such as those in NegativeResponseCode. DataGram and Parse are inverses.
 */
namespace DiveCANNetwork.UDS
{
    public class NegativeResponse
    {
        private const int SERVICE_MESSAGE_ID = 0x7F;
        private int _requestServiceId;
        private int _responseCode;

        public NegativeResponse(int requestServiceId, int responseCode)
        {
            _requestServiceId = requestServiceId;
            _responseCode = responseCode;
        }

        public int RequestServiceId
        {
            get { return _requestServiceId; }
        }

        public int ResponseCode
        {
            get { return _responseCode; }
        }

        public byte[] DataGram
        {
            get 
            {
                byte[] returned = new byte[3];
                returned[0] = SERVICE_MESSAGE_ID;
                // Values above 255 keep only their low byte.
                returned[1] = (byte)_requestServiceId;
                returned[2] = (byte)_responseCode;
                return returned;
            }
        }

        /// <summary>
        /// Only an exact three-byte array starting with 0x7F parses; 7F 22 31 gives request 0x22
        /// and code 0x31, while any other length or null returns null.
        /// </summary>
        public static NegativeResponse Parse( byte[] dataGram)
        {
            if (dataGram != null && dataGram.Length == 3 &&
                    dataGram[0] == SERVICE_MESSAGE_ID)
            {
                byte requestServiceId = dataGram[1];
                int responseCode = dataGram[2];
                return new NegativeResponse(requestServiceId, responseCode);
            }
            else
            {
                return null;
            }
        }
    }
}
