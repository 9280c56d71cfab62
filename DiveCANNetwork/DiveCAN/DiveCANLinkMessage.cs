/*
 * Deprecated alias of DiveCANLinkMessageDCCP1 that passes all four constructor arguments straight
 * through, so framing and parsing behave identically.
 */
using System;


namespace DiveCANNetwork.DiveCAN
{
    [Obsolete("The 'DiveCANLinkMessage' class is deprecated. Use 'DiveCANLinkMessageDCCP1' instead.")]
    public class DiveCANLinkMessage: DiveCANLinkMessageDCCP1
    {
        public DiveCANLinkMessage(int sourceAddress, int targetAddress, int messageType, byte[] data)
        : base(sourceAddress, targetAddress, messageType, data)
        {
        }
    }
}
