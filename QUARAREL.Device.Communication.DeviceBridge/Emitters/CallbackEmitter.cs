/*
 * Delivers responses and events to host-supplied delegates instead of writing text. Receipted
 * responses go to one delegate; named events and discovery notifications go to the other. Extra
 * listeners can be chained onto either delegate with AddListener and detached with RemoveListener.
 * PIN prompting is not supported, so GetPin returns null.
 */
using QUARAREL.Device.Communication.Common.Emission;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.NameEvents;

namespace QUARAREL.Device.Communication.DeviceBridge.Emitters;

public class CallbackEmitter : IDeviceJsonBridgeEmitter, IEmitter
{
    /// <summary>
    /// Multicast delegates: += appends a listener and -= removes the last matching occurrence.
    /// </summary>
    private Action<int, object?> _handlerWithReceipt;
    private Action<object?> _handlerWithoutReceipt;

    public CallbackEmitter(Action<int, object?> handlerWithReceipt, Action<object?> handlerWithoutReceipt)
    {
        _handlerWithReceipt = handlerWithReceipt;
        _handlerWithoutReceipt = handlerWithoutReceipt;
    }

    public string? UserProvidedPin { get; set; }

    public void AddListener(Action<object?> listener)
    {
        _handlerWithoutReceipt += listener;
    }

    public void RemoveListener(Action<object?> listener)
    {
        // At least one listener must remain, because once the last one is removed the field is
        // null and invoking it in Emit throws.
        _handlerWithoutReceipt -= listener;
    }

    public void AddListener(Action<int, object?> listener)
    {
        _handlerWithReceipt += listener;
    }

    public void RemoveListener(Action<int, object?> listener)
    {
        _handlerWithReceipt -= listener;
    }

    /// <summary>
    /// The typed payload is boxed to object for the delegate; the receipt passes through unchanged.
    /// </summary>
    public void Emit<T>(int receiptNumber, T payload)
    {
        _handlerWithReceipt(receiptNumber, payload);
    }

    public void Emit(object payload)
    {
        _handlerWithoutReceipt(payload);
    }

    public string? GetPin(string deviceId)
    {
        return null;
    }

    /// <summary>
    /// Discovery callbacks wrap the device in a named event and send it along the receipt-less
    /// path.
    /// </summary>
    public void OnDeviceDiscovered(object sender, DiscoveredDevice device)
    {
        Emit(new NamedEventWithPayload<DiscoveredDevice>
        {
            EventName = "devicediscovered",
            Payload = device,
        });
    }

    public void OnDeviceUpdated(object sender, DiscoveredDevice device)
    {
        Emit(new NamedEventWithPayload<DiscoveredDevice>
        {
            EventName = "deviceupdated",
            Payload = device,
        });
    }

    public void OnDeviceRemoved(object sender, DiscoveredDevice device)
    {
        Emit(new NamedEventWithPayload<DiscoveredDevice>
        {
            EventName = "deviceremoved",
            Payload = device,
        });
    }

    public void OnScanStopped(object sender, ScanFinishedEventArgs e)
    {
        Emit(new NamedEventWithPayload<ScanFinishedEventArgs>
        {
            EventName = "scanfinished",
            Payload = e,
        });
    }
}
