// Stand-in for the Windows 10 Bluetooth API (Windows.Devices.Enumeration): device records,
// watchers and pairing.
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    [Flags]
    public enum DevicePairingKinds
    {
        None = 0,
        ConfirmOnly = 1,
        DisplayPin = 2,
        ProvidePin = 4,
        ConfirmPinMatch = 8,
    }

    public enum DevicePairingProtectionLevel
    {
        Default = 0,
        None = 1,
        Encryption = 2,
        EncryptionAndAuthentication = 3,
    }

    /// <summary>
    /// Members take implicit values 0 to 4 here, so only Paired keeps its Windows number, and code
    /// that casts these to int sees values other than Windows gives.
    /// </summary>
    public enum DevicePairingResultStatus
    {
        Paired,
        AlreadyPaired,
        NoSupportedProfiles,
        AuthenticationFailure,
        RejectedByHandler,
    }

    public enum DeviceUnpairingResultStatus
    {
        Unpaired,
        AlreadyUnpaired,
    }

    public enum DeviceInformationKind
    {
        Unknown = 0,
        AssociationEndpoint = 5,
    }

    public sealed class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status) => Status = status;
        public DevicePairingResultStatus Status { get; }
    }

    public sealed class DeviceUnpairingResult
    {
        internal DeviceUnpairingResult(DeviceUnpairingResultStatus status) => Status = status;
        public DeviceUnpairingResultStatus Status { get; }
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        internal DevicePairingRequestedEventArgs(DevicePairingKinds kind, string? pin)
        {
            PairingKind = kind;
            Pin = pin;
        }

        public DevicePairingKinds PairingKind { get; }
        public string? Pin { get; }
        internal bool Accepted { get; private set; }
        internal string? AcceptedPin { get; private set; }

        public void Accept() => Accepted = true;

        public void Accept(string pin)
        {
            Accepted = true;
            AcceptedPin = pin;
        }
    }

    public sealed class DeviceInformationCustomPairing
    {
        private readonly RadioDevice _device;

        internal DeviceInformationCustomPairing(RadioDevice device) => _device = device;

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs>? PairingRequested;

        /// <summary>
        /// Asks the handler in the device's own pairing kind; the device pairs only on an accepted
        /// request, and for ProvidePin only when the accepted pin is its own.
        /// </summary>
        public Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel) => Radio.Run(() =>
        {
            // minProtectionLevel is never read in this stub, while Windows can fail a pairing with
            // ProtectionLevelCouldNotBeMet.
            if (_device.Paired)
                return new DevicePairingResult(DevicePairingResultStatus.AlreadyPaired);
            if ((pairingKindsSupported & _device.PairingKind) == 0)
                return new DevicePairingResult(DevicePairingResultStatus.NoSupportedProfiles);

            var shownPin = _device.PairingKind == DevicePairingKinds.ProvidePin ? null : _device.Spec.Pin;
            var request = new DevicePairingRequestedEventArgs(_device.PairingKind, shownPin);
            PairingRequested?.Invoke(this, request);
            if (!request.Accepted)
                return new DevicePairingResult(DevicePairingResultStatus.RejectedByHandler);
            if (_device.PairingKind == DevicePairingKinds.ProvidePin && request.AcceptedPin != _device.Spec.Pin)
                return new DevicePairingResult(DevicePairingResultStatus.AuthenticationFailure);

            _device.Paired = true;
            return new DevicePairingResult(DevicePairingResultStatus.Paired);
        });
    }

    public sealed class DeviceInformationPairing
    {
        private readonly RadioDevice _device;

        internal DeviceInformationPairing(RadioDevice device)
        {
            _device = device;
            IsPaired = device.Paired;
            Custom = new DeviceInformationCustomPairing(device);
        }

        /// <summary>As it was when the record was read.</summary>
        public bool IsPaired { get; }

        public DeviceInformationCustomPairing Custom { get; }

        public Task<DeviceUnpairingResult> UnpairAsync() => Radio.Run(() =>
        {
            var status = _device.Paired ? DeviceUnpairingResultStatus.Unpaired : DeviceUnpairingResultStatus.AlreadyUnpaired;
            _device.Paired = false;
            return new DeviceUnpairingResult(status);
        });
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Properties = properties;
        }

        public string Id { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    /// <summary>A snapshot of one device record.</summary>
    public sealed class DeviceInformation
    {
        internal DeviceInformation(RadioDevice device, int rssi)
        {
            Id = device.Id;
            Name = device.Spec.Name;
            Pairing = new DeviceInformationPairing(device);
            Properties = device.Properties(rssi);
        }

        public string Id { get; }
        public string Name { get; }
        public DeviceInformationPairing Pairing { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }

        internal static DeviceInformation Of(RadioDevice device) => new(device, device.Spec.Rssi[0]);

        /// <summary>
        /// additionalProperties is ignored here, whereas Windows adds the named properties to each
        /// returned record.
        /// </summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties) =>
            Radio.Run<IReadOnlyList<DeviceInformation>>(() => Radio.Devices.Select(Of).Where(info => Radio.Matches(aqsFilter, info.Properties)).ToList());

        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId) =>
            Radio.Run(() => Radio.FindById(deviceId) is { } device ? Of(device) : throw new ArgumentException("No device with id " + deviceId));

        /// <summary>
        /// kind and additionalProperties are ignored, so the watcher filters only by aqsFilter,
        /// unlike Windows, which enumerates the kind of object asked for.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) =>
            new(aqsFilter);
    }

    /// <summary>
    /// Enumerates the devices its filter names: each is added with its first signal reading and
    /// updated with each later one, then enumeration completes.
    /// </summary>
    public sealed class DeviceWatcher
    {
        private readonly string _filter;
        private int _stopped;

        internal DeviceWatcher(string filter) => _filter = filter;

        public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Updated;
        /// <summary>
        /// Removed is never raised by this stub, while Windows raises it when a matching device
        /// goes away.
        /// </summary>
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;
        public event TypedEventHandler<DeviceWatcher, object?>? EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object?>? Stopped;

        public void Start() => Task.Run(() =>
        {
            var found = Radio.Devices.Where(d => Radio.Matches(_filter, d.Properties(0))).ToList();
            foreach (var device in found.TakeWhile(_ => _stopped == 0))
                Added?.Invoke(this, DeviceInformation.Of(device));
            foreach (var device in found)
                foreach (var rssi in device.Spec.Rssi.Skip(1).TakeWhile(_ => _stopped == 0))
                    Updated?.Invoke(this, new DeviceInformationUpdate(device.Id, device.Properties(rssi)));
            if (_stopped == 0)
                EnumerationCompleted?.Invoke(this, null);
        });

        public void Stop()
        {
            if (Interlocked.Exchange(ref _stopped, 1) == 0)
                Task.Run(() => Stopped?.Invoke(this, null));
        }
    }
}
