/*
 * Adapts the DiveCAN library's DCCP2 message parser to IDataLinkMessageParser so that a profile
 * can hold it.
 */
using DiveCANNetwork.DiveCAN;

namespace QUARAREL.Device.Communication.DataLink
{
    public class Dccp2MessageParserAdapter : IDataLinkMessageParser
    {
        public IDiveCANLinkMessage ParseMessage(byte[] bytes)
        {
            return DiveCANLinkMessageDCCP2.Parse(bytes);
        }
    }
}
