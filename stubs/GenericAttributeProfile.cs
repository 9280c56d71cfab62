// Stand-in for the Windows 10 Bluetooth API (Windows.Devices.Bluetooth.GenericAttributeProfile):
// GATT services and characteristics. Writes reach the device; the device's bytes come back as
// ValueChanged on the characteristics that asked for notifications or indications.
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2,
        AccessDenied = 3,
    }

    public enum GattWriteOption
    {
        WriteWithResponse = 0,
        WriteWithoutResponse = 1,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
        Indicate = 2,
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattSession
    {
        internal GattSession(int maxPduSize) => MaxPduSize = maxPduSize;
        public int MaxPduSize { get; }
        /// <summary>
        /// Setting MaintainConnection has no effect in this stub, whereas in Windows it asks the
        /// system to keep the connection to the device open.
        /// </summary>
        public bool MaintainConnection { get; set; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value) => CharacteristicValue = value;
        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        internal GattDeviceService(BluetoothLEDevice owner, ServiceSpec spec)
        {
            Owner = owner;
            Spec = spec;
            Session = new GattSession(owner.Device.Spec.Mtu);
        }

        internal BluetoothLEDevice Owner { get; }
        internal ServiceSpec Spec { get; }
        public Guid Uuid => Spec.Uuid;
        public GattSession Session { get; }

        /// <summary>
        /// cacheMode is ignored here as in the other lookups, so Cached and Uncached give the same
        /// list.
        /// </summary>
        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode = BluetoothCacheMode.Cached) =>
            Radio.Run(() => Characteristics(_ => true));

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode) =>
            Radio.Run(() => Characteristics(uuid => uuid == characteristicUuid));

        private GattCharacteristicsResult Characteristics(Func<Guid, bool> wanted)
        {
            if (Owner.ConnectionStatus != BluetoothConnectionStatus.Connected)
                return new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, []);
            var uuids = new[] { Spec.Write, Spec.Notify }.Where(uuid => uuid != Guid.Empty).Distinct().Where(wanted);
            return new GattCharacteristicsResult(GattCommunicationStatus.Success, uuids.Select(uuid => new GattCharacteristic(this, uuid)).ToList());
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas in Windows it closes the service and releases
        /// its session.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristic
    {
        internal GattCharacteristic(GattDeviceService service, Guid uuid)
        {
            Service = service;
            Uuid = uuid;
        }

        public Guid Uuid { get; }
        public GattDeviceService Service { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

        private RadioDevice Device => Service.Owner.Device;

        private GattCommunicationStatus Access() =>
            Service.Owner.ConnectionStatus != BluetoothConnectionStatus.Connected ? GattCommunicationStatus.Unreachable
            : Device.Locked ? GattCommunicationStatus.AccessDenied
            : GattCommunicationStatus.Success;

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue) => Radio.Run(() =>
        {
            var status = Access();
            if (status == GattCommunicationStatus.Success)
                Device.Subscribe(this, clientCharacteristicConfigurationDescriptorValue != GattClientCharacteristicConfigurationDescriptorValue.None);
            return status;
        });

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption) => Radio.Run(() =>
        {
            // writeOption is ignored, so both options hand the bytes to the device the same way,
            // while in Windows only WriteWithResponse waits for the device's acknowledgement.
            var status = Access();
            if (status == GattCommunicationStatus.Success)
                Device.Receive(Service.Spec, value.ToArray());
            return status;
        });

        /// <summary>Delivers what the device sends, while this characteristic's device is connected.</summary>
        internal void Notify(byte[] bytes)
        {
            if (Service.Owner.ConnectionStatus == BluetoothConnectionStatus.Connected)
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(bytes.AsBuffer()));
        }
    }
}
