/*
 * Drive the device bridge and the pairing and retry helpers directly, without the console program,
 * and check what they return or raise. The bridge test collects answers and events through a
 * CallbackEmitter. It waits on a TaskCompletionSource that the scan-finished event completes, so
 * the order is: send the commands, await that signal, then assert. The pairing test chains unpair,
 * lookup, unpair and pair on one address, so each step depends on the pairing state the step
 * before left behind.
 */
using QUARAREL.Device.Communication.Commands;
using QUARAREL.Device.Communication.DeviceBridge;
using QUARAREL.Device.Communication.DeviceBridge.Emitters;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.NameEvents;
using QUARAREL.Device.Communication.Windows10.Connection;
using QUARAREL.Device.Communication.Windows10.Discovery;
using Windows.Devices.Enumeration;
using Xunit;

public class HostCallTests
{
    [Fact]
    public async Task CallbackEmitterHandsTheBridgesAnswersAndEventsToTheHost()
    {
        var answers = new List<(int, object)>();
        var events = new List<object>();
        var finished = new TaskCompletionSource();
        // Answers arrive with their receipt number and events without one, so they are gathered in
        // separate lists. Each add is locked because the scan raises its events asynchronously
        // while the test is waiting.
        var emitter = new CallbackEmitter((receipt, payload) => { lock (answers) answers.Add((receipt, payload)); }, payload =>
        {
            lock (events) events.Add(payload);
            if (payload is NamedEventWithPayload<ScanFinishedEventArgs>)
                finished.TrySetResult();
        });
        // The connector's PIN callback answers null; the last assertion checks that the emitter
        // holds no PIN for the scanned device.
        var bridge = new DeviceJsonBridge(new DeviceDiscoverer(), new DeviceConnector(_ => null), emitter, new ConnectedDeviceLinks());

        bridge.ExecuteCommand(new Command { CommandName = "version", ReceiptNumber = 1 });
        bridge.ExecuteCommand(new Command { CommandName = "jump", ReceiptNumber = 2 });
        // The scan answers its receipt with a StartScanResult; devices then come as events, and
        // the wait below ends on the scan-finished event or fails after ten seconds.
        bridge.ExecuteCommand(new ScanCommand { CommandName = "scan", ReceiptNumber = 3, ConnectionKind = 2 });
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Version answers with the number 3 as its payload, boxed so it matches the tuple's object
        // element.
        Assert.Contains((1, (object)3), answers);
        // An unknown name is not dropped: its receipt gets a CommandError naming the command.
        var error = Assert.IsType<CommandError>(answers.Single(a => a.Item1 == 2).Item2);
        Assert.Equal("Unknown command: jump", error.ErrorMessage);
        Assert.True(Assert.IsType<StartScanResult>(answers.Single(a => a.Item1 == 3).Item2).Success);
        // Only events named devicediscovered count, and the device named Heart Rate Strap must not
        // be among them.
        var discovered = events.OfType<NamedEventWithPayload<DiscoveredDevice>>().Where(e => e.EventName == "devicediscovered").ToList();
        Assert.Contains(discovered, e => e.Payload.Id == "A1B2C3D4E501");
        Assert.DoesNotContain(discovered, e => e.Payload.Name == "Heart Rate Strap");
        Assert.Null(emitter.GetPin("A1B2C3D4E501"));
    }

    [Fact]
    public async Task UnpairLeavesThePairedDeviceUnpairedAndAcceptsAnUnpairedOne()
    {
        // Unpairing succeeds, the device then reads as not paired, and a second unpair of the now
        // unpaired device also succeeds.
        var unpaired = await DevicePairing.UnpairAsync("A1B2C3D4E501", 2);
        var info = await DeviceInformation.CreateFromIdAsync("BluetoothLE#A1B2C3D4E501");
        var again = await DevicePairing.UnpairAsync("A1B2C3D4E501", 2);
        // Pairing again with a fixed PIN returns the device to paired, the state the
        // bonded-devices test expects of it.
        var repaired = await DevicePairing.PairDeviceAsync("A1B2C3D4E501", 2, _ => "111111");

        Assert.True(unpaired.Success);
        Assert.False(info.Pairing.IsPaired);
        Assert.True(again.Success);
        Assert.True(repaired.Success);
        // Error codes by input: a malformed id gives 1, an unsupported kind 3 gives 2, and an
        // unknown address gives 1 for both kind 1 and kind 2.
        Assert.Equal(1, (await DevicePairing.UnpairAsync("A1:B2", 2)).ErrorCode);
        Assert.Equal(2, (await DevicePairing.UnpairAsync("A1B2C3D4E501", 3)).ErrorCode);
        Assert.Equal(1, (await DevicePairing.UnpairAsync("A1B2C3D4E599", 1)).ErrorCode);
        Assert.Equal(1, (await DevicePairing.UnpairAsync("A1B2C3D4E599", 2)).ErrorCode);
    }

    [Fact]
    public async Task RetryReturnsTheFirstGoodValueOrTheLastOneAndWrapsTheLastThrow()
    {
        var calls = 0;
        // The first call returns 1, which is rejected, and the second returns 2, which is
        // accepted, so the result is 2 after exactly two calls.
        Assert.Equal(2, await TaskUtils.RetryActionAsync(() => Task.FromResult(++calls), value => value == 2, 3, 1));
        Assert.Equal(2, calls);

        calls = 0;
        // When no value is ever accepted, the value from the last of the three calls, 3, is
        // returned rather than an error.
        Assert.Equal(3, await TaskUtils.RetryActionAsync(() => Task.FromResult(++calls), value => false, 3, 1));

        calls = 0;
        // If every attempt throws, a plain Exception reports the attempt count and wraps only the
        // last throw, here from the second try.
        var thrown = await Assert.ThrowsAsync<Exception>(() =>
            TaskUtils.RetryActionAsync<int>(() => throw new InvalidOperationException("try " + ++calls), value => true, 2, 1));
        Assert.Equal("Action failed after 2 attempts.", thrown.Message);
        Assert.Equal("try 2", thrown.InnerException!.Message);

        calls = 0;
        // A throw on the first try is retried, and the second try's value, 5, is returned.
        Assert.Equal(5, await TaskUtils.RetryActionAsync(() => ++calls == 1 ? throw new TimeoutException() : Task.FromResult(5), value => true, 2, 1));
    }
}
