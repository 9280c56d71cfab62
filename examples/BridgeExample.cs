/*
 * Drives the bridge with three JSON commands: version, the scan types, and a BLE scan. It prints
 * every answer and event, then waits for the scan to finish.
 */
using Newtonsoft.Json;
using QUARAREL.Device.Communication.DeviceBridge;
using QUARAREL.Device.Communication.DeviceBridge.Emitters;
using QUARAREL.Device.Communication.Windows10.Connection;
using QUARAREL.Device.Communication.Windows10.Discovery;

/// <summary>
/// The device bridge embedded in a host: commands go in parsed, answers and events come back
/// through CallbackEmitter's callbacks.
/// </summary>
public static class BridgeExample
{
    public static async Task<int> RunAsync()
    {
        var scanFinished = new TaskCompletionSource();
        var emitter = new CallbackEmitter(
            (receipt, payload) => Console.WriteLine($"answer {receipt}: {JsonConvert.SerializeObject(payload)}"),
            payload =>
            {
                Console.WriteLine($"event: {JsonConvert.SerializeObject(payload)}");
                // The payload is serialized again and its text searched for the quoted event name,
                // which is how a scan finished event is spotted.
                if (JsonConvert.SerializeObject(payload).Contains("\"scanfinished\""))
                    scanFinished.TrySetResult();
            });
        // PIN requests are answered by the emitter, using the requesting device's id.
        var bridge = new DeviceJsonBridge(new DeviceDiscoverer(), new DeviceConnector(request => emitter.GetPin(request.DeviceID)),
            emitter, new ConnectedDeviceLinks());

        // ConnectionKind 2 is the BLE scan type.
        foreach (var line in new[]
                 {
                     "{\"CommandName\":\"version\",\"ReceiptNumber\":1}",
                     "{\"CommandName\":\"scantypes\",\"ReceiptNumber\":2}",
                     "{\"CommandName\":\"scan\",\"ReceiptNumber\":3,\"ConnectionKind\":2}",
                 })
        {
            Console.WriteLine("command: " + line);
            bridge.ExecuteCommand(JsonCommandParser.ParseJsonCommand(line));
        }

        // WaitAsync throws a TimeoutException if no scan finished event comes within ten seconds,
        // so 0 is only returned after one has.
        await scanFinished.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return 0;
    }
}
