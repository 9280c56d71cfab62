namespace QUARAREL.Device.Communication.Common.Emission
{
    /// <summary>
    /// Hands answers (with the receipt number of their command) and events to the host.
    /// </summary>
    public interface IEmitter
    {
        void Emit<T>(int receiptNumber, T payload);

        void Emit(object payload);
    }
}
