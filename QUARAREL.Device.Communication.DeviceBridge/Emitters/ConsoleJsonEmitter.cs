/*
 * Writes every response and event as one JSON line on standard output, and wraps receipted
 * payloads in a CommandResponseWithPayload envelope. It also carries the PIN handshake: GetPin
 * prints a pinrequest event and then polls UserProvidedPin, which the bridge sets when a pin
 * command arrives on another call.
 */
using Newtonsoft.Json;
using QUARAREL.Device.Communication.Commands;
using QUARAREL.Device.Communication.Common.Emission;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.NameEvents;

namespace QUARAREL.Device.Communication.DeviceBridge.Emitters;

public class ConsoleJsonEmitter : IDeviceJsonBridgeEmitter, IEmitter
{
    public string? UserProvidedPin { get; set; }

    public void Emit<T>(int receiptNumber, T payload)
    {
        Console.WriteLine(GetJson(receiptNumber, payload));
    }

    /// <summary>
    /// Public and static so the envelope text can be built without printing it.
    /// </summary>
    public static string GetJson<T>(int receiptNumber, T payload)
    {
        var response = new CommandResponseWithPayload<T>
        {
            ReceiptNumber = receiptNumber,
            Payload = payload,
        };
        return JsonConvert.SerializeObject(response);
    }

    public string? GetPin(string deviceId)
    {
        // The prompt is skipped when a PIN is already waiting, and that PIN is taken on the first
        // poll.
        if (UserProvidedPin == null)
        {
            Console.WriteLine(JsonConvert.SerializeObject(new NamedEventWithPayload<string>
            {
                EventName = "pinrequest",
                Payload = deviceId,
            }));
        }

        // Blocks the calling thread and checks every 100 ms for up to PAIRING_TIMEOUT_SECONDS,
        // which is 60 s or about 600 checks; the PIN is cleared after reading so each PIN is used
        // once.
        var start = DateTime.Now;
        while (DateTime.Now - start < TimeSpan.FromSeconds(EmitterConstants.PAIRING_TIMEOUT_SECONDS))
        {
            Thread.Sleep(TimeSpan.FromMilliseconds(100));
            if (UserProvidedPin != null)
            {
                var pin = UserProvidedPin;
                UserProvidedPin = null;
                return pin;
            }
        }

        // Null means no PIN arrived before the timeout.
        return null;
    }

    public void OnDeviceDiscovered(object sender, DiscoveredDevice device)
    {
        Console.WriteLine(JsonConvert.SerializeObject(new NamedEventWithPayload<DiscoveredDevice>
        {
            EventName = "devicediscovered",
            Payload = device,
        }));
    }

    public void OnDeviceUpdated(object sender, DiscoveredDevice device)
    {
        Console.WriteLine(JsonConvert.SerializeObject(new NamedEventWithPayload<DiscoveredDevice>
        {
            EventName = "deviceupdated",
            Payload = device,
        }));
    }

    public void OnDeviceRemoved(object sender, DiscoveredDevice device)
    {
        Console.WriteLine(JsonConvert.SerializeObject(new NamedEventWithPayload<DiscoveredDevice>
        {
            EventName = "deviceremoved",
            Payload = device,
        }));
    }

    public void OnScanStopped(object sender, ScanFinishedEventArgs e)
    {
        Console.WriteLine(JsonConvert.SerializeObject(new NamedEventWithPayload<ScanFinishedEventArgs>
        {
            EventName = "scanfinished",
            Payload = e,
        }));
    }

    public void Emit(object payload)
    {
        Console.WriteLine(JsonConvert.SerializeObject(payload));
    }
}
