/*
 * Opens a GattChannel to an LE device by its hex address and wraps it in a DCCP1 DCCPDataLink. It
 * then runs four UDS exchanges: reading the serial number, writing the startup text, reading the
 * text back, and reading an unlisted identifier. Each exchange puts the UDS datagram into a DCCP1
 * link message from host to computer, SLIP-encodes it and sends it. It then waits for a block,
 * reads one frame, decodes it and parses out the UDS data. Finally it disconnects and waits for
 * the link's disconnect event.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using DiveCANNetwork.DiveCAN;
using DiveCANNetwork.SLIP;
using DiveCANNetwork.UDS;
using QUARAREL.Device.Communication.Connection;
using QUARAREL.Device.Communication.DataLink;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.ProtocolChunking;
using QUARAREL.Logging;
using QUARAREL.Device.Communication.Windows10;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

/// <summary>
/// DCCPDataLink over a channel of the caller's own: the DCCP1 characteristic of an LE device,
/// found through the catalog in Resources, written in blocks of at most 20 bytes.
/// </summary>
public static class DataLinkExample
{
    /// <summary>
    /// Used as the destination of every DCCP1 message this example sends.
    /// </summary>
    private const int DiveComputerAddress = 0x80;
    /// <summary>
    /// Used as the source of every DCCP1 message this example sends.
    /// </summary>
    private const int HostAddress = 0xFF;

    public static async Task<int> RunAsync(string address)
    {
        // The address is read as hex, so "1A2B" gives 6699. Text that is not hex throws.
        var channel = await GattChannel.OpenAsync(Convert.ToUInt64(address, 16));
        if (channel == null)
        {
            Console.WriteLine($"could not open the device {address}");
            return 1;
        }

        // The profile supplies the channel, receive buffer, chunker, parser and protocol number
        // that the link uses together.
        var link = new DCCPDataLink(new DccpDataLinkProfile(channel, new DiveCanDccp1ReceiveBuffer(), new DCCP1Chunker(),
            new Dccp1MessageParserAdapter(), QUARAREL.Device.Communication.ConnectionProtocol.Dccp1));

        await Exchange(link, channel, "read serial number", new ReadDataByIdentifierMessage(DiveCANDataIdentifier.SerialNumber).DataGram);
        // Forty ASCII bytes, so the frame cannot fit in one 20-byte block, and the printed write
        // count shows how it was split.
        var value = Encoding.ASCII.GetBytes("A STARTUP TEXT OF FORTY BYTES, OR MORE..");
        await Exchange(link, channel, "write startup text", new WriteDataByIdentifierMessage(DiveCANDataIdentifier.UpdateStartupText, value).DataGram);
        await Exchange(link, channel, "read startup text", new ReadDataByIdentifierMessage(DiveCANDataIdentifier.UpdateStartupText).DataGram);
        await Exchange(link, channel, "read unknown identifier", new ReadDataByIdentifierMessage(0x9999).DataGram);

        var disconnected = new TaskCompletionSource<string>();
        // Subscribed before disconnecting, so the event cannot be missed.
        link.OnDeviceDisconnected += (sender, deviceId) => disconnected.TrySetResult(deviceId);
        var disconnect = await link.Disconnect();
        Console.WriteLine($"disconnect: {disconnect.Success} {disconnect.ErrorMessage}");
        // Throws a TimeoutException if no disconnect event arrives within five seconds.
        Console.WriteLine($"device disconnected: {await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5))}");
        return 0;
    }

    private static async Task Exchange(DCCPDataLink link, GattChannel channel, string name, byte[] uds)
    {
        var blockReady = new TaskCompletionSource();
        // TrySetResult lets later blocks arrive without throwing. Subscribing before the send
        // means a reply that comes during SendAsync is not missed.
        EventHandler onBlockReady = (sender, args) => blockReady.TrySetResult();
        link.OnBlockReady += onBlockReady;

        // The UDS datagram is wrapped in a DCCP1 link message, passed through datagramHack, then
        // SLIP-encoded.
        var frame = SLIPUtil.Encode(DiveCANTransport.datagramHack(new DiveCANLinkMessageDCCP1(HostAddress, DiveComputerAddress, 0, uds)));
        // The difference in Writes after the send is the number of channel writes it took.
        var writesBefore = channel.Writes;
        var send = await link.SendAsync(frame);
        Console.WriteLine($"{name}: sent {frame.ToHexString()} in {channel.Writes - writesBefore} chunks: {send.Success} {send.ErrorMessage}");

        // Throws a TimeoutException if no block is ready within five seconds.
        await blockReady.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Removed so that the next exchange waits on its own completion source.
        link.OnBlockReady -= onBlockReady;
        var read = await link.ReadFrameAsync(1000);
        Console.WriteLine($"  frame: {read.Data?.ToHexString()} {read.ErrorMessage}");
        // The frame is SLIP-decoded before parsing. The null-conditional prints nothing when
        // parsing gives no message.
        Console.WriteLine($"  UDS data: {link.ParseMessage(SLIPUtil.Decode(read.Data))?.Data.ToHexString()}");
    }

    /// <summary>
    /// The DCCP1 characteristic, opened the way DeviceConnector opens it: notifications on,
    /// writes without response, and the device disposed on disconnect.
    /// </summary>
    private sealed class GattChannel : IDataLinkChannel
    {
        private readonly BluetoothLEDevice _device;
        private readonly GattCharacteristic _characteristic;

        private GattChannel(BluetoothLEDevice device, GattCharacteristic characteristic)
        {
            _device = device;
            _characteristic = characteristic;
            // Each notification value is copied into a new array and raised as received data.
            _characteristic.ValueChanged += (sender, args) => DataReceived?.Invoke(this, args.CharacteristicValue.ToArray());
            _device.ConnectionStatusChanged += (sender, args) =>
            {
                // Only a change to disconnected is passed on. The address is printed as uppercase
                // hex without leading zeros, so 6699 gives "1A2B".
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                    DeviceDisconnected?.Invoke(this, sender.BluetoothAddress.ToString("X"));
            };
        }

        /// <summary>
        /// The link is told to send blocks of at most 20 bytes.
        /// </summary>
        public int MaxBlockSize => 20;
        /// <summary>
        /// Counts every WriteAsync call, failed ones included.
        /// </summary>
        public int Writes { get; private set; }

        public event EventHandler<byte[]> DataReceived;
        public event EventHandler<string> DeviceDisconnected;

        public static async Task<GattChannel> OpenAsync(ulong address)
        {
            var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
            // A null return tells RunAsync that the device could not be opened.
            if (device == null)
                return null;
            // Uncached, so the services are read from the device rather than from the system
            // cache.
            var services = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            // Picks the first service whose UUID is among the catalog's DCCP1 service UUIDs.
            var service = services.Services?.FirstOrDefault(s => Resources.GetProtocolServiceUuids(Resources.ProtocolDccp1).Contains(s.Uuid));
            // The catalog must also list characteristic UUIDs for that service. The second one is
            // the characteristic opened here.
            if (service == null || !Resources.TryGetCharacteristicUuids(service.Uuid, out _, out var characteristicUuid))
                return null;
            var characteristics = await service.GetCharacteristicsForUuidAsync(characteristicUuid, BluetoothCacheMode.Uncached);
            var characteristic = characteristics.Characteristics.FirstOrDefault();
            // Notifications must be switched on, or no replies would reach DataReceived.
            if (characteristic == null || await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify) != GattCommunicationStatus.Success)
                return null;
            return new GattChannel(device, characteristic);
        }

        public async Task<DataLinkSendResult> WriteAsync(byte[] bytes)
        {
            // Counted before the write, so failures still add to the total.
            Writes++;
            // Written without response, so no acknowledgement from the device is awaited.
            var status = await _characteristic.WriteValueAsync(bytes.AsBuffer(), GattWriteOption.WriteWithoutResponse);
            return status == GattCommunicationStatus.Success
                ? new DataLinkSendResult { Success = true }
                : new DataLinkSendResult { Success = false, ErrorMessage = status.ToString() };
        }

        public Task<DisconnectDeviceResult> DisconnectAsync()
        {
            // Disposes the device and always reports success.
            _device.Dispose();
            return Task.FromResult(new DisconnectDeviceResult { Success = true });
        }
    }
}
