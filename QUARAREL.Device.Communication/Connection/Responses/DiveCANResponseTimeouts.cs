namespace QUARAREL.Device.Communication.Connection.Responses;

/// <summary>
/// How long DiveCANTransport waits for a device's reply: short for a single exchange, long for
/// the start and end of a transfer.
/// </summary>
public static class DiveCANResponse
{
    public const int ShortTimeoutInMS = 3000;
    public const int LongTimeoutInMS = 15000;
}
