// Stand-in for the Windows 10 Bluetooth API (Windows.Devices.Bluetooth): handles on LE and classic
// devices. A handle is connected while it uses the device; disposing it ends that connection and
// raises ConnectionStatusChanged.
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
    }

    public enum BluetoothCacheMode
    {
        Cached = 0,
        Uncached = 1,
    }

    /// <summary>
    /// Only Success is declared here, while the Windows enum has further members such as
    /// RadioNotAvailable and NotSupported.
    /// </summary>
    public enum BluetoothError
    {
        Success = 0,
    }

    public sealed class BluetoothClassOfDevice
    {
        internal BluetoothClassOfDevice(uint rawValue) => RawValue = rawValue;
        public uint RawValue { get; }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private bool _connected;
        private bool _disposed;

        private BluetoothLEDevice(RadioDevice device)
        {
            Device = device;
            DeviceInformation = DeviceInformation.Of(device);
        }

        internal RadioDevice Device { get; }
        public ulong BluetoothAddress => Device.Address;
        public string Name => Device.Spec.Name;
        public string DeviceId => Device.Id;
        public DeviceInformation DeviceInformation { get; }
        public BluetoothConnectionStatus ConnectionStatus =>
            _connected && !_disposed ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        public event TypedEventHandler<BluetoothLEDevice, object?>? ConnectionStatusChanged;

        public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            Radio.Run(() => Radio.Find(bluetoothAddress) is { Spec.LowEnergy: true } device ? new BluetoothLEDevice(device) : null);

        public static Task<BluetoothLEDevice?> FromIdAsync(string deviceId) =>
            Radio.Run(() => Radio.FindById(deviceId) is { Spec.LowEnergy: true } device ? new BluetoothLEDevice(device) : null);

        public static string GetDeviceSelectorFromPairingState(bool pairingState) => Radio.Selector(RadioDevice.LowEnergyProtocolId, pairingState);

        /// <summary>Reading the services connects the handle.</summary>
        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode = BluetoothCacheMode.Cached) => Radio.Run(() =>
        {
            // cacheMode is never read in this stub, whereas in Windows Uncached makes the call
            // query the device instead of returning cached services.
            if (_disposed)
                return new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, []);
            _connected = true;
            return new GattDeviceServicesResult(GattCommunicationStatus.Success,
                Device.Spec.Services.Select(service => new GattDeviceService(this, service)).ToList());
        });

        public void Dispose()
        {
            var wasConnected = ConnectionStatus == BluetoothConnectionStatus.Connected;
            _disposed = true;
            if (wasConnected)
                ConnectionStatusChanged?.Invoke(this, null);
        }
    }

    public sealed class BluetoothDevice : IDisposable
    {
        private bool _usesRfcomm;
        private bool _disposed;

        private BluetoothDevice(RadioDevice device)
        {
            Device = device;
            DeviceInformation = DeviceInformation.Of(device);
            ClassOfDevice = new BluetoothClassOfDevice(device.Spec.ClassOfDevice);
        }

        internal RadioDevice Device { get; }
        public ulong BluetoothAddress => Device.Address;
        public DeviceInformation DeviceInformation { get; }
        public BluetoothClassOfDevice ClassOfDevice { get; }

        /// <summary>Connected while the device's RFCOMM connection, found through this handle, is open.</summary>
        public BluetoothConnectionStatus ConnectionStatus =>
            _usesRfcomm && !_disposed && Device.SocketInput != null ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        public event TypedEventHandler<BluetoothDevice, object?>? ConnectionStatusChanged;

        public static Task<BluetoothDevice?> FromBluetoothAddressAsync(ulong address) =>
            Radio.Run(() => Radio.Find(address) is { Spec.LowEnergy: false } device ? new BluetoothDevice(device) : null);

        public static Task<BluetoothDevice?> FromIdAsync(string deviceId) =>
            Radio.Run(() => Radio.FindById(deviceId) is { Spec.LowEnergy: false } device ? new BluetoothDevice(device) : null);

        public static string GetDeviceSelectorFromPairingState(bool pairingState) => Radio.Selector(RadioDevice.ClassicProtocolId, pairingState);

        /// <summary>An unpaired device shows no RFCOMM services.</summary>
        public Task<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId) => Radio.Run(() =>
        {
            _usesRfcomm = true;
            var services = Device.Paired
                ? Device.Spec.Services.Where(s => s.Uuid == serviceId.Uuid).Select(s => new RfcommDeviceService(Device, s)).ToList()
                : [];
            return new RfcommDeviceServicesResult(services);
        });

        public void Dispose()
        {
            var wasConnected = ConnectionStatus == BluetoothConnectionStatus.Connected;
            _disposed = true;
            if (!wasConnected)
                return;
            Device.SocketInput?.Close();
            Device.SocketInput = null;
            ConnectionStatusChanged?.Invoke(this, null);
        }
    }
}
