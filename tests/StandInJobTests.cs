/*
 * Check the Windows 10 discovery, connection and pairing classes, and the human console handlers
 * built on them, against devices at the A1B2C3D4E5xx addresses. Handlers print their results, so
 * Printed swaps Console.Out for a StringWriter around an action and returns what was written. Some
 * tests change shared state: the pairing of a device, or the process-wide Resources.Catalog, which
 * is put back to null in finally.
 */
using QUARAREL.Device.CLIConsole;
using QUARAREL.Device.Catalog;
using QUARAREL.Device.Communication.Commands;
using QUARAREL.Device.Communication.Connection;
using QUARAREL.Device.Communication.DeviceBridge;
using QUARAREL.Device.Communication.Windows10;
using QUARAREL.Device.Communication.Windows10.Connection;
using QUARAREL.Device.Communication.Windows10.Discovery;
using Xunit;

/// <summary>
/// The program's own classes, joined as Program joins them, on the stand-in radio.
/// </summary>
public class StandInJobTests
{
    /// <summary>
    /// Console.Out is process-wide, so it is put back in finally even if the action throws; the
    /// text is read only after restoring.
    /// </summary>
    private static async Task<string> Printed(Func<Task> action)
    {
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        try
        {
            await action();
        }
        finally
        {
            Console.SetOut(original);
        }
        return output.ToString();
    }

    [Fact]
    public async Task BondedDevicesAreThePairedOnesAndStopWithoutAScanFails()
    {
        var discoverer = new DeviceDiscoverer();
        // Every bonded device is reported with Bonded set, and the list includes E501 and E504.
        var bonded = (await discoverer.GetBondedDevicesAsync()).ToList();
        Assert.Contains(bonded, d => d.Id == "A1B2C3D4E501" && d.Bonded);
        Assert.All(bonded, d => Assert.True(d.Bonded));
        Assert.Contains(bonded, d => d.Id == "A1B2C3D4E504");

        // Stopping with no scan running reports failure, and so does a scan with the unknown kind
        // 7.
        Assert.False((await discoverer.StopScanForDevicesAsync()).Success);
        Assert.False((await discoverer.ScanForDevicesAsync(7)).Success);
    }

    [Fact]
    public async Task ProtocolsAreThoseTheDeviceOffers()
    {
        var connector = new DeviceConnector(_ => null);
        // Protocols come per device: 1 for E501, 3 for E504 and none for E506. An id with non-hex
        // characters gives code 1, and a six-digit hex id gives code 3.
        Assert.Equal(new[] { 1 }, (await connector.GetAvailableConnectionProtocols("A1B2C3D4E501", 2)).ConnectionProtocols);
        Assert.Equal(new[] { 3 }, (await connector.GetAvailableConnectionProtocols("A1B2C3D4E504", 2)).ConnectionProtocols);
        Assert.Empty((await connector.GetAvailableConnectionProtocols("A1B2C3D4E506", 2)).ConnectionProtocols);
        Assert.Equal(1, (await connector.GetAvailableConnectionProtocols("not-hex", 2)).ErrorCode);
        Assert.Equal(3, (await connector.GetAvailableConnectionProtocols("ABCDEF", 2)).ErrorCode);
    }

    [Fact]
    public async Task ConnectOpensEachLinkKindOnceAndDisconnectTakesItOut()
    {
        var links = new ConnectedDeviceLinks();
        var handlers = new HumanConsoleCommandHandlers(new DeviceDiscoverer(), new DeviceConnector(_ => null), links, new HumanInterfacePairing(1));

        var output = await Printed(async () =>
        {
            // Six connects run in turn. E501 goes over kind 2, and then the same id in lower case
            // is seen as already connected. E504 takes protocol 3, and E505 goes over kind 1. E506
            // offers no protocol and fails with the connect-service error, and E501 is tried again
            // with kind 7.
            await handlers.ConnectAsync(new[] { "A1B2C3D4E501", "2" });
            await handlers.ConnectAsync(new[] { "a1b2c3d4e501", "2" });
            await handlers.ConnectAsync(new[] { "A1B2C3D4E504", "2" });
            await handlers.ConnectAsync(new[] { "A1B2C3D4E505", "1" });
            await handlers.ConnectAsync(new[] { "A1B2C3D4E506", "2" });
            await handlers.ConnectAsync(new[] { "A1B2C3D4E501", "7" });
        });

        Assert.Contains("Connected:{\"DeviceId\":\"A1B2C3D4E501\",\"ConnectionKind\":2,\"ConnectionProtocol\":1", output);
        Assert.Contains("Already Connected:{\"DeviceId\":\"a1b2c3d4e501\"", output);
        Assert.Contains("Connected:{\"DeviceId\":\"A1B2C3D4E504\",\"ConnectionKind\":2,\"ConnectionProtocol\":3", output);
        Assert.Contains("Connected:{\"DeviceId\":\"A1B2C3D4E505\",\"ConnectionKind\":1,\"ConnectionProtocol\":1", output);
        Assert.Contains($"\"ErrorCode\":{ConnectorInformation.ERROR_CODE_CONNECT_SERVICE}", output);
        // Only the three successful connects are kept in links, keyed by the id as first given;
        // the lower-case repeat adds no key.
        Assert.Equal(new[] { "A1B2C3D4E501", "A1B2C3D4E504", "A1B2C3D4E505" }, links.Keys.OrderBy(k => k));
        // The empty collection expression passes no arguments; the listing prints each link's kind
        // and id.
        Assert.Contains("[{\"ConnectionKind\":2,\"DeviceId\":\"A1B2C3D4E501\"}", await Printed(() => handlers.ConnectedDevicesAsync([])));

        output = await Printed(async () =>
        {
            foreach (var id in new[] { "A1B2C3D4E501", "A1B2C3D4E504", "A1B2C3D4E505" })
                await handlers.DisconnectAsync(new[] { id });
            // Disconnecting removes each link, so a second disconnect of E501 reports that it is
            // not in the list.
            await handlers.DisconnectAsync(new[] { "A1B2C3D4E501" });
        });
        Assert.Empty(links);
        Assert.Contains("Disconnected:A1B2C3D4E505", output);
        Assert.Contains("Could not disconnect: device [A1B2C3D4E501] is not in the list", output);
    }

    [Fact]
    public async Task SentFramesComeBackWholeAsBlocks()
    {
        var links = new ConnectedDeviceLinks();
        var handlers = new HumanConsoleCommandHandlers(new DeviceDiscoverer(), new DeviceConnector(_ => null), links, new HumanInterfacePairing(1));
        // E505 over kind 1 is the link the block calls use; the connect output is discarded.
        await Printed(() => handlers.ConnectAsync(new[] { "A1B2C3D4E505", "1" }));

        var sent = await Printed(() => handlers.SendBlockAsync(new[] { "A1B2C3D4E505", "FF800400228010C0" }));
        // A hex string of odd length is refused as invalid frame data.
        var odd = await Printed(() => handlers.SendBlockAsync(new[] { "A1B2C3D4E505", "FF8" }));
        // The delay gives the device time to answer before the queue is counted, after which one
        // whole frame is ready.
        await Task.Delay(300);
        var blocks = await Printed(() => handlers.GetBlocksAvailableAsync(new[] { "A1B2C3D4E505" }));
        var read = await Printed(() => handlers.ReadBlockAsync(new[] { "A1B2C3D4E505", "2000" }));
        // The first read takes the one queued frame; this second read, with a shorter wait, finds
        // none and times out.
        var none = await Printed(() => handlers.ReadBlockAsync(new[] { "A1B2C3D4E505", "100" }));
        await Printed(() => handlers.DisconnectAsync(new[] { "A1B2C3D4E505" }));

        Assert.StartsWith("Sent:{\"Success\":true", sent);
        Assert.StartsWith("Frame data is invalid", odd);
        Assert.Equal("Frames ready to read: 1", blocks.Trim());
        Assert.Equal("read:80FF0B00628010" + Convert.ToHexString(System.Text.Encoding.ASCII.GetBytes("SN-0005")) + "C0", read.Trim());
        Assert.Contains("Timeout exceeded", none);
    }

    [Fact]
    public async Task Dccp2ConnectPairsWithThePinFirstWhenTheCatalogListsTheName()
    {
        // E502 is unpaired first so that connect has to pair it, and the wrong PIN 999999 fails to
        // pair it.
        Assert.True((await DevicePairing.UnpairAsync("A1B2C3D4E502", 2)).Success);
        Assert.False((await DevicePairing.PairDeviceAsync("A1B2C3D4E502", 2, _ => "999999")).Success);

        var catalog = CatalogLib.LoadBluetoothOperationCatalogFromJson(Resources.GetDefaultCatalogJson());
        // Adding the device name to the Dccp2 members of a catalog copy makes connect choose
        // protocol 2 and pair first. Resources.Catalog is shared, so it is set back to null in
        // finally.
        catalog.ProtocolMembers[Resources.ProtocolDccp2].Add("Dive Unit Two");
        Resources.Catalog = catalog;
        try
        {
            var requests = new List<PinCommand>();
            // The PIN callback records each request and answers 123456; the single ProvidePin
            // request shows that the PIN was asked for exactly once.
            var connector = new DeviceConnector(request => { requests.Add(request); return "123456"; });
            var result = await connector.ConnectToDeviceAsync("A1B2C3D4E502", 2);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(2, result.DeviceConnection.ConnectionProtocol);
            Assert.Equal("ProvidePin", Assert.Single(requests).PairingKind);

            var disconnected = new TaskCompletionSource<string>();
            // The handler is attached before Disconnect so that the event, which carries the
            // device id, cannot be missed.
            result.DeviceConnection.OnDeviceDisconnected += (s, id) => disconnected.TrySetResult(id);
            Assert.True((await result.DeviceConnection.Disconnect()).Success);
            Assert.Equal("A1B2C3D4E502", await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            Resources.Catalog = null;
        }
    }

    [Fact]
    public async Task ConfirmPinMatchPairsOnlyWhenTheShownPinIsConfirmed()
    {
        Assert.True((await DevicePairing.UnpairAsync("A1B2C3D4E503", 2)).Success);
        // For ConfirmPinMatch any answer other than the shown PIN, here 000000, fails; returning
        // the request's own Pin, 654321, pairs.
        Assert.False((await DevicePairing.PairDeviceAsync("A1B2C3D4E503", 2, _ => "000000")).Success);
        PinCommand shown = null;
        var paired = await DevicePairing.PairDeviceAsync("A1B2C3D4E503", 2, request => { shown = request; return request.Pin; });
        Assert.True(paired.Success);
        Assert.Equal("ConfirmPinMatch", shown.PairingKind);
        Assert.Equal("654321", shown.Pin);

        // Codes match unpair: 1 for a malformed id and 2 for the unsupported kind 5.
        Assert.Equal(1, (await DevicePairing.PairDeviceAsync("0xA1", 2, _ => null)).ErrorCode);
        Assert.Equal(2, (await DevicePairing.PairDeviceAsync("A1B2C3D4E503", 5, _ => null)).ErrorCode);
        // No device answers at this address.
        Assert.False((await DevicePairing.PairDeviceAsync("A1B2C3D4E599", 2, _ => null)).Success);
        Assert.False((await DevicePairing.PairDeviceAsync("A1B2C3D4E599", 1, _ => null)).Success);
    }
}
