namespace QUARAREL.Device.Communication.Common.Responses
{
    public interface IDeviceResponse
    {
        bool Success { get; }
        int ErrorCode { get; }
        string? ErrorMessage { get; }
    }

    /// <summary>
    /// The outcome every call reports: success, or an error code with its message.
    /// </summary>
    public class BaseResponse : IDeviceResponse
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class PairingResult : BaseResponse
    {
    }
}
