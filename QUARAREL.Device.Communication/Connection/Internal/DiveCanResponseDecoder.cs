/*
 * Decodes a SLIP-framed byte array and returns either a success with the decoded bytes or a
 * failure that carries the exception.
 */
using DiveCANNetwork.SLIP;

namespace QUARAREL.Device.Communication.Connection.Internal;

internal static class DiveCanResponseDecoder
{
    /// <summary>
    /// This error code is reported for every failed decode, whatever exception was thrown.
    /// </summary>
    private const int DecodeError = 1;

    public static DiveCanDecodeResult DecodeDiveCanResponse(byte[] encodedData)
    {
        try
        {
            byte[] decoded = SLIPUtil.Decode(encodedData);

            return new DiveCanDecodeResult
            {
                Success = true,
                Data = decoded
            };
        }
        catch (Exception ex)
        {
            return new DiveCanDecodeResult
            {
                Success = false,
                ErrorCode = DecodeError,
                ErrorMessage = ex.Message,
                Exception = ex
            };
        }
    }
}
