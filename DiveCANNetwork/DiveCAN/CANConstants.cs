/*
 * Protocol selector constants; UDS equals zero, the same as DiveCANLinkMessageDCCP2.UDS.
 */
namespace DiveCANNetwork.DiveCAN
{
    public class CANConstants
    {
        public const int UDS = 0x0;

        public const int PROTOCOL_DCCP1 = 0x01;
        public const int PROTOCOL_DCCP2 = 0x02;
    }
}
