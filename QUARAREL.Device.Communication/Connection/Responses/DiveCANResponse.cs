/*
 * A typed DiveCAN reply that holds a payload or a UDS negative response, plus the shared success
 * and error fields.
 */
using QUARAREL.Device.Communication.Common.Responses;
using DiveCANNetwork.UDS;

namespace QUARAREL.Device.Communication.Connection.Responses;

public sealed class DiveCANResponse<T> : BaseResponse
{
    public T? Response { get; set; }

    public NegativeResponse? NegativeResponse { get; set; }
}

internal static class DiveCANResponseExtensions
{
    /// <summary>
    /// Copies only the success flag, error code and message, leaving both payloads as they are, and
    /// returns the same instance.
    /// </summary>
    public static DiveCANResponse<T> PropagateErrorFrom<T>(this DiveCANResponse<T> response, IDeviceResponse source)
    {
        response.Success = source.Success;
        response.ErrorCode = source.ErrorCode;
        response.ErrorMessage = source.ErrorMessage;
        return response;
    }
}
