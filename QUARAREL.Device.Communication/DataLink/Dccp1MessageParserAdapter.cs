/*
 * Adapts the DiveCAN library's DCCP1 message parser to IDataLinkMessageParser so that a profile
 * can hold it.
 */
using DiveCANNetwork.DiveCAN;

namespace QUARAREL.Device.Communication.DataLink
{
    public class Dccp1MessageParserAdapter : IDataLinkMessageParser
    {
        public IDiveCANLinkMessage ParseMessage(byte[] bytes)
        {
            return DiveCANLinkMessageDCCP1.Parse(bytes);
        }
    }
}
