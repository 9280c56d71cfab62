namespace QUARAREL.Device.Communication.NameEvents
{
    /// <summary>
    /// An event the host did not ask for, such as a discovered device.
    /// </summary>
    public class NamedEventWithPayload<T>
    {
        public string? EventName { get; set; }
        public T? Payload { get; set; }
    }

    /// <summary>
    /// The answer to one command, matched to it by the receipt number.
    /// </summary>
    public class CommandResponseWithPayload<T>
    {
        public int ReceiptNumber { get; set; }
        public T? Payload { get; set; }
    }
}
