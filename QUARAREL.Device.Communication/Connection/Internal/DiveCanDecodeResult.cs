using QUARAREL.Device.Communication.Common.Responses;

namespace QUARAREL.Device.Communication.Connection.Internal;

/// <summary>
/// The SLIP-decoded frame of a device's reply.
/// </summary>
public class DiveCanDecodeResult : BaseResponse
{
    public byte[]? Data { get; set; }
    public Exception? Exception { get; set; }
}
