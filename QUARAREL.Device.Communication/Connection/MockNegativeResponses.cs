/*
 * Holds one prebuilt negative response, shared by all callers through a static field.
 */
namespace QUARAREL.Device.Communication.Connection
{
    public class MockNegativeResponses
    {
        public MockNegativeResponses(){    }
        /// <summary>
        /// Created once before first use; readonly stops reassignment of the field, not changes to
        /// the object.
        /// </summary>
        public static readonly DiveCANNetwork.UDS.NegativeResponse RequestTransferToDeviceLowBattery = new DiveCANNetwork.UDS.NegativeResponse(1, 0x94);
    }
}
