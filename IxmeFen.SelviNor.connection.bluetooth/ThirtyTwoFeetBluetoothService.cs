/*
 * Adapts the InTheHand BluetoothClient to IBluetoothService: connection, stream and PIN calls go
 * to the one injected client, while pairing and device removal use the library's static
 * BluetoothSecurity methods.
 */
namespace IxmeFen.SelviNor.connection.bluetooth
{
    public class ThirtyTwoFeetBluetoothService : IBluetoothService
    {
        private readonly InTheHand.Net.Sockets.BluetoothClient _client;

        public ThirtyTwoFeetBluetoothService(InTheHand.Net.Sockets.BluetoothClient client)
        {
            _client = client;
        }

        public bool Connected()
        {
            return _client.Connected;
        }

        public bool RemoveDevice(InTheHand.Net.BluetoothAddress address)
        {
            // Static call that does not touch _client, so it works whatever the client's
            // connection state.
            return InTheHand.Net.Bluetooth.BluetoothSecurity.RemoveDevice(address);
        }

        public bool Pair(InTheHand.Net.BluetoothAddress address, string pin)
        {
            return InTheHand.Net.Bluetooth.BluetoothSecurity.PairRequest(address, pin);
        }

        public void SetRemotePin(string pin)
        {
            _client.SetPin(pin);
        }

        public void Connect(InTheHand.Net.BluetoothAddress address, System.Guid service)
        {
            _client.Connect(address, service);
        }

        public System.IO.Stream GetStream()
        {
            return _client.GetStream();
        }

        public void Disconnect()
        {
            // Closes the shared client that Connected, Connect, GetStream and SetRemotePin all
            // rely on.
            _client.Close();
        }

        public void DiscoverDevicesAsync(System.EventHandler<InTheHand.Net.Bluetooth.DiscoverDevicesEventArgs> onProgress, System.EventHandler<InTheHand.Net.Bluetooth.DiscoverDevicesEventArgs> onComplete, bool discoverableOnly)
        {
            // Each call builds a new component on the shared client and attaches the caller's
            // handlers to it.
            var bluetoothComponent = new InTheHand.Net.Bluetooth.BluetoothComponent(_client);
            bluetoothComponent.DiscoverDevicesProgress += onProgress;
            bluetoothComponent.DiscoverDevicesComplete += onComplete;
            // Asks for at most 255 devices, including authenticated, remembered and unknown ones,
            // with no state object; results arrive only through the two handlers.
            bluetoothComponent.DiscoverDevicesAsync(255, true, true, true, discoverableOnly, null);
        }
    }
}
