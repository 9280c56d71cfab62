// Stand-in for the Windows 10 Bluetooth API: the radio and the devices it can reach. The devices
// come from a data file, named by the BT_STANDIN_DEVICES environment variable (default: the
// devices.json copied beside the program). State such as pairing lasts for the process.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace Windows.Devices
{
    internal sealed class ServiceSpec
    {
        public Guid Uuid { get; set; }
        public string Protocol { get; set; } = string.Empty;
        public Guid Write { get; set; }
        public Guid Notify { get; set; }
    }

    internal sealed class DeviceSpec
    {
        public string Address { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool LowEnergy { get; set; }
        public bool Paired { get; set; }
        public string PairingKind { get; set; } = "None";
        public string? Pin { get; set; }
        public uint ClassOfDevice { get; set; }
        public ushort Mtu { get; set; } = 23;
        public int[] Rssi { get; set; } = [-60];
        public Guid? AdvertisedService { get; set; }
        public string SerialNumber { get; set; } = string.Empty;
        public uint MaxBlockLength { get; set; } = 130;
        public List<ServiceSpec> Services { get; set; } = new();
    }

    /// <summary>One device in range, as the radio knows it.</summary>
    internal sealed class RadioDevice
    {
        public static readonly Guid ClassicProtocolId = Guid.Parse("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");
        public static readonly Guid LowEnergyProtocolId = Guid.Parse("bb7bb05e-5972-42b5-94fc-76eaa7084d49");

        private readonly List<GattCharacteristic> _subscribers = new();

        public RadioDevice(DeviceSpec spec)
        {
            Spec = spec;
            Address = ulong.Parse(spec.Address, NumberStyles.HexNumber);
            Paired = spec.Paired;
            PairingKind = Enum.Parse<DevicePairingKinds>(spec.PairingKind);
            DiveComputer = new DiveComputer(this);
        }

        public DeviceSpec Spec { get; }
        public ulong Address { get; }
        public bool Paired { get; set; }
        public DevicePairingKinds PairingKind { get; }
        public string Id => (Spec.LowEnergy ? "BluetoothLE#" : "Bluetooth#") + Address.ToString("X");

        public DiveComputer DiveComputer { get; }

        /// <summary>The open RFCOMM connection of a classic device: what the device sends.</summary>
        public ByteStream? SocketInput { get; set; }

        /// <summary>A device that asks for pairing refuses GATT access until it is paired.</summary>
        public bool Locked => !Paired && PairingKind != DevicePairingKinds.None;

        public Dictionary<string, object> Properties(int rssi) => new()
        {
            ["System.Devices.Aep.DeviceAddress"] = string.Join(":", Spec.Address.Chunk(2).Select(c => new string(c))).ToLowerInvariant(),
            ["System.Devices.Aep.IsPaired"] = Paired,
            ["System.Devices.Aep.IsConnected"] = SocketInput != null,
            ["System.Devices.Aep.SignalStrength"] = rssi,
            ["System.Devices.Aep.ProtocolId"] = Spec.LowEnergy ? LowEnergyProtocolId : ClassicProtocolId,
            ["System.Devices.AepService.Bluetooth.ServiceGuid"] = Spec.AdvertisedService ?? Spec.Services.FirstOrDefault()?.Uuid ?? Guid.Empty,
        };

        public void Subscribe(GattCharacteristic characteristic, bool on)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(characteristic);
                if (on)
                    _subscribers.Add(characteristic);
            }
        }

        /// <summary>Takes the bytes a host wrote to one of the device's services.</summary>
        public void Receive(ServiceSpec service, byte[] bytes) => DiveComputer.Receive(service, bytes);

        /// <summary>Sends bytes on a characteristic to the hosts that listen to it.</summary>
        public void Notify(Guid characteristicUuid, byte[] bytes)
        {
            List<GattCharacteristic> listening;
            lock (_subscribers)
                listening = _subscribers.Where(c => c.Uuid == characteristicUuid).ToList();
            foreach (var characteristic in listening)
                characteristic.Notify(bytes);
        }
    }

    internal static class Radio
    {
        public const string DevicesSetting = "BT_STANDIN_DEVICES";

        private static readonly Lazy<List<RadioDevice>> _devices = new(Load);

        public static IReadOnlyList<RadioDevice> Devices => _devices.Value;

        private static List<RadioDevice> Load()
        {
            var path = Environment.GetEnvironmentVariable(DevicesSetting);
            if (string.IsNullOrWhiteSpace(path))
                path = Path.Combine(AppContext.BaseDirectory, "devices.json");
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var file = JsonSerializer.Deserialize<DeviceFile>(File.ReadAllText(path), options)!;
            return file.Devices.Select(spec => new RadioDevice(spec)).ToList();
        }

        private sealed class DeviceFile
        {
            public List<DeviceSpec> Devices { get; set; } = new();
        }

        public static RadioDevice? Find(ulong address) => Devices.FirstOrDefault(d => d.Address == address);

        public static RadioDevice? FindById(string id) =>
            ulong.TryParse(id[(id.LastIndexOf('#') + 1)..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var address)
                ? Find(address)
                : null;

        /// <summary>Like the radio, every call completes on the thread pool.</summary>
        public static Task<T> Run<T>(Func<T> work) => Task.Run(work);

        public static string Selector(Guid protocolId, bool paired) =>
            $"System.Devices.Aep.ProtocolId:=\"{protocolId:B}\" AND System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#{(paired ? "True" : "False")}";

        /// <summary>An AQS filter of Property:=Value clauses joined by AND.</summary>
        public static bool Matches(string aqs, IReadOnlyDictionary<string, object> properties)
        {
            foreach (Match clause in Regex.Matches(aqs ?? string.Empty, "([\\w.]+):=(\"[^\"]*\"|[^\\s)]+)"))
            {
                properties.TryGetValue(clause.Groups[1].Value, out var value);
                var have = value switch
                {
                    bool flag => "System.StructuredQueryType.Boolean#" + (flag ? "True" : "False"),
                    Guid guid => guid.ToString("B"),
                    _ => value?.ToString(),
                };
                if (!string.Equals(have, clause.Groups[2].Value.Trim('"'), StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }
    }
}
