// Stand-in for the Windows 10 Bluetooth API (Windows.Devices.Bluetooth.Rfcomm, Windows.Networking
// and its sockets): the serial port service of a classic device and the socket to it.
using Windows.Devices;
using Windows.Devices.Bluetooth;
using Windows.Networking;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId
    {
        private RfcommServiceId(Guid uuid) => Uuid = uuid;
        public Guid Uuid { get; }
        public static RfcommServiceId SerialPort { get; } = new(Guid.Parse("00001101-0000-1000-8000-00805f9b34fb"));
    }

    public sealed class RfcommDeviceService
    {
        internal RfcommDeviceService(RadioDevice device, ServiceSpec spec)
        {
            // In this stub every service reports SerialPort as its ID, whatever its spec's UUID;
            // the real service reports the ID it was found under.
            ServiceId = RfcommServiceId.SerialPort;
            ConnectionHostName = new HostName(device.Address.ToString("X"));
            ConnectionServiceName = spec.Uuid.ToString("B");
        }

        public RfcommServiceId ServiceId { get; }
        public HostName ConnectionHostName { get; }
        public string ConnectionServiceName { get; }
    }

    public sealed class RfcommDeviceServicesResult
    {
        internal RfcommDeviceServicesResult(IReadOnlyList<RfcommDeviceService> services) => Services = services;
        /// <summary>
        /// Error is fixed at Success in this stub, whereas the real result can carry a failure
        /// code.
        /// </summary>
        public BluetoothError Error => BluetoothError.Success;
        public IReadOnlyList<RfcommDeviceService> Services { get; }
    }
}

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName) => RawName = hostName;
        public string RawName { get; }
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel
    {
        BluetoothEncryptionAllowNullAuthentication = 3,
    }

    /// <summary>An RFCOMM connection: what is written reaches the device, what it sends is read.</summary>
    public sealed class StreamSocket : IOutputStream, IDisposable
    {
        private RadioDevice? _device;

        public IInputStream InputStream => _device?.SocketInput ?? throw new InvalidOperationException("Socket is not connected");
        public IOutputStream OutputStream => this;

        /// <summary>
        /// The protection level is ignored in this stub; the real socket applies it when
        /// connecting.
        /// </summary>
        public Task ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel) => Radio.Run(() =>
        {
            var device = ulong.TryParse(remoteHostName.RawName, System.Globalization.NumberStyles.HexNumber, null, out var address) ? Radio.Find(address) : null;
            var service = device?.Spec.Services.FirstOrDefault(s => s.Uuid.ToString("B") == remoteServiceName);
            if (device == null || service == null || !device.Paired)
                throw new InvalidOperationException($"No connection could be made to [{remoteHostName.RawName}] {remoteServiceName}");
            device.SocketInput?.Close();
            device.SocketInput = new ByteStream();
            _device = device;
            return true;
        });

        /// <summary>The socket lets go of its connection; later writes fail.</summary>
        public void Dispose() => _device = null;

        Task<uint> IOutputStream.WriteAsync(byte[] bytes) => Radio.Run(() =>
        {
            var device = _device?.SocketInput != null ? _device : throw new InvalidOperationException("The connection is closed");
            device.Receive(device.Spec.Services[0], bytes);
            return (uint)bytes.Length;
        });
    }
}
