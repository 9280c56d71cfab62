/*
 * Watches for Bluetooth association endpoints of one protocol, classic or LE, and turns the
 * watcher's added, updated and removed events into discovered, updated and removed devices. Each
 * watcher callback is chained onto the single task in _pending under _lock, so the events run on
 * the thread pool one at a time in arrival order, and _devices is only touched inside that chain.
 * Starting a scan swaps in a new watcher, stops the previous one and queues a clear of the device
 * map behind the events already waiting. Enumeration completing or the watcher stopping queues a
 * finish step, which ends the scan only while that watcher is still current. Bonded devices are
 * found by a separate lookup that does not use the map or the catalog filter.
 */
using QUARAREL.Device.Communication.Connection;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.Windows10.Extensions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace QUARAREL.Device.Communication.Windows10.Discovery
{
    /// <summary>
    /// Scans with a Windows device watcher. The watcher's events are handled one at a time in the
    /// order they came, and only devices that the current catalog's discovery rules match are
    /// reported.
    /// </summary>
    public class DeviceDiscoverer : IDeviceDiscoverer
    {
        /// <summary>
        /// Returned by ScanForDevicesAsync for any scan type other than Classic or Ble.
        /// </summary>
        private const int ErrorCodeUnknownScanType = 1;
        /// <summary>
        /// Returned by StopScanForDevicesAsync when no watcher is current.
        /// </summary>
        private const int ErrorCodeNoScan = 2;

        /// <summary>
        /// The same property list is requested by the watcher and by the bonded lookup, so both
        /// kinds of DeviceInformation carry these values.
        /// </summary>
        private static readonly string[] RequestedProperties =
        {
            "System.Devices.Aep.DeviceAddress",
            "System.Devices.Aep.IsConnected",
            "System.Devices.Aep.SignalStrength",
            "System.Devices.Aep.ProtocolId",
            "System.Devices.AepService.Bluetooth.ServiceGuid",
        };

        /// <summary>
        /// Guards _watcher, _scanType and each reassignment of _pending.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by DeviceInformation Id and filled on Added. Updated and Removed events for ids
        /// that are not here are dropped.
        /// </summary>
        private readonly Dictionary<string, DiscoveredDevice> _devices = new Dictionary<string, DiscoveredDevice>();
        /// <summary>
        /// The tail of the event chain. It starts completed, so the first queued step runs at once.
        /// </summary>
        private Task _pending = Task.CompletedTask;
        /// <summary>
        /// Null before any scan, and again once Finish has run for the current watcher.
        /// </summary>
        private DeviceWatcher _watcher;
        /// <summary>
        /// The scan type of the current watcher, read by Finish for OnScanFinished.
        /// </summary>
        private int _scanType;

        public event EventHandler<DiscoveredDevice> OnDeviceDiscovered;
        public event EventHandler<DiscoveredDevice> OnDeviceUpdated;
        public event EventHandler<DiscoveredDevice> OnDeviceRemoved;
        public event EventHandler<ScanFinishedEventArgs> OnScanFinished;

        public Task<GetAvailableScanTypesResult> GetAvailableScanTypesAsync()
        {
            // A fixed answer that offers both scan types.
            return Task.FromResult(new GetAvailableScanTypesResult
            {
                Success = true,
                AvailableScanTypes = new[] { ScanMode.Classic, ScanMode.Ble }
            });
        }

        public Task<StartScanResult> ScanForDevicesAsync(int scanType)
        {
            string protocolId;
            switch (scanType)
            {
                case ScanMode.Classic:
                    protocolId = DEVICE_UUIDS.BtClassicProtocolId;
                    break;
                case ScanMode.Ble:
                    protocolId = DEVICE_UUIDS.BtLeProtocolId;
                    break;
                default:
                    // Returns before any state changes, so a scan that is already running carries
                    // on.
                    return Task.FromResult(new StartScanResult
                    {
                        Success = false,
                        ErrorCode = ErrorCodeUnknownScanType,
                        ErrorMessage = $"Unknown scan type [{scanType}]"
                    });
            }

            // Paired and unpaired devices alike, of the protocol that the scan type names.
            var protocolFilter = $"System.Devices.Aep.ProtocolId:=\"{{{protocolId}}}\"";
            var kind = DeviceInformationKind.AssociationEndpoint;
            // The tripled braces in the interpolation give one literal brace on each side, so the
            // filter reads ProtocolId:="{id}".
            var watcher = DeviceInformation.CreateWatcher(protocolFilter, RequestedProperties, kind);
            // The handlers only queue the event. Processing happens later on the chain, in arrival
            // order.
            watcher.Added += (sender, info) => Enqueue(new PendingDeviceWatcherEvent(DeviceWatcherEventType.Added, kind, info));
            watcher.Updated += (sender, update) => Enqueue(new PendingDeviceWatcherEvent(DeviceWatcherEventType.Updated, kind, update));
            watcher.Removed += (sender, update) => Enqueue(new PendingDeviceWatcherEvent(DeviceWatcherEventType.Removed, kind, update));
            // Both ends of a scan lead to Finish. A second call for the same watcher finds it no
            // longer current and does nothing.
            watcher.EnumerationCompleted += (sender, args) => Finish(sender);
            watcher.Stopped += (sender, args) => Finish(sender);

            DeviceWatcher previous;
            // The clear is queued behind every event already waiting, so earlier events finish
            // first and the new watcher's events come after it.
            lock (_lock)
            {
                previous = _watcher;
                _watcher = watcher;
                _scanType = scanType;
                _pending = _pending.ContinueWith(_ => _devices.Clear(), TaskScheduler.Default);
            }
            // Stopped outside the lock. Its Stopped event reaches Finish, which sees it is no
            // longer current, so a replaced scan raises no scan finished.
            previous?.Stop();
            // Started only after it is current, so its own completion is not ignored by Finish.
            watcher.Start();
            // Success here only means the watcher started. Results arrive through the events.
            return Task.FromResult(new StartScanResult { Success = true });
        }

        public Task<StopScanResult> StopScanForDevicesAsync()
        {
            DeviceWatcher watcher;
            lock (_lock)
            {
                watcher = _watcher;
            }
            if (watcher == null)
            {
                return Task.FromResult(new StopScanResult { Success = false, ErrorCode = ErrorCodeNoScan, ErrorMessage = "No scan in progress" });
            }
            // This does not clear _watcher. The Stopped event queues Finish, which clears it and
            // raises OnScanFinished after the events already queued. A second stop made before
            // that runs succeeds again.
            watcher.Stop();
            return Task.FromResult(new StopScanResult { Success = true });
        }

        public async Task<IEnumerable<DiscoveredDevice>> GetBondedDevicesAsync()
        {
            var bonded = new List<DiscoveredDevice>();
            // Paired classic devices are listed first, then paired LE devices. These are not
            // passed through Report, so the catalog filter does not apply to them.
            foreach (var selector in new[] { BluetoothDevice.GetDeviceSelectorFromPairingState(true), BluetoothLEDevice.GetDeviceSelectorFromPairingState(true) })
            {
                foreach (var info in await DeviceInformation.FindAllAsync(selector, RequestedProperties))
                {
                    // Each device is converted and awaited in turn.
                    bonded.Add(await ToDiscoveredDevice(info));
                }
            }
            return bonded;
        }

        private static async Task<DiscoveredDevice> ToDiscoveredDevice(DeviceInformation info)
        {
            var device = await new DiscoveredDevice().FromDeviceInformation(info);
            device.ApplyDeviceInformationUpdate(info.Properties);
            return device;
        }

        private void Enqueue(PendingDeviceWatcherEvent watcherEvent)
        {
            lock (_lock)
            {
                // Unwrap makes the chain wait until the async Process has finished, not just
                // started. ContinueWith without options also runs after a faulted step, so one
                // failing event does not stop later ones.
                _pending = _pending.ContinueWith(_ => Process(watcherEvent), TaskScheduler.Default).Unwrap();
            }
        }

        private async Task Process(PendingDeviceWatcherEvent watcherEvent)
        {
            DiscoveredDevice device;
            switch (watcherEvent.EventType)
            {
                case DeviceWatcherEventType.Added:
                    // Added carries a DeviceInformation, while Updated and Removed carry a
                    // DeviceInformationUpdate.
                    var info = (DeviceInformation)watcherEvent.Payload;
                    device = await ToDiscoveredDevice(info);
                    // An Added event for an id that is already stored replaces the entry and
                    // raises discovered again.
                    _devices[info.Id] = device;
                    Report(OnDeviceDiscovered, device);
                    break;
                case DeviceWatcherEventType.Updated:
                    var update = (DeviceInformationUpdate)watcherEvent.Payload;
                    if (_devices.TryGetValue(update.Id, out device))
                    {
                        device.ApplyDeviceInformationUpdate(update.Properties);
                        Report(OnDeviceUpdated, device);
                    }
                    break;
                case DeviceWatcherEventType.Removed:
                    if (_devices.Remove(((DeviceInformationUpdate)watcherEvent.Payload).Id, out device))
                    {
                        Report(OnDeviceRemoved, device);
                    }
                    break;
            }
        }

        private void Report(EventHandler<DiscoveredDevice> handler, DiscoveredDevice device)
        {
            // Each report is checked on its own, against the device's name and service UUID at
            // that moment. A stored device may never be reported, and its updates and removals are
            // filtered the same way.
            if (Resources.MatchesDiscovery(device.ServiceUUID, device.Name))
            {
                // Raised on the thread-pool thread that runs the chain.
                handler?.Invoke(this, device);
            }
        }

        /// <summary>
        /// Ends the scan once, after the events before it are handled, whether enumeration
        /// completed or the scan was stopped.
        /// </summary>
        private void Finish(DeviceWatcher watcher)
        {
            // Queued behind the pending events, so OnScanFinished follows every event that arrived
            // before it.
            lock (_lock)
            {
                _pending = _pending.ContinueWith(_ =>
                {
                    int scanType;
                    lock (_lock)
                    {
                        // Only the current watcher may finish, so each scan ends at most once.
                        if (_watcher != watcher)
                            return;
                        _watcher = null;
                        scanType = _scanType;
                    }
                    // Stop is also called after enumeration completes. The Stopped event that
                    // follows reaches this check and returns.
                    watcher.Stop();
                    OnScanFinished?.Invoke(this, new ScanFinishedEventArgs { ScanType = scanType });
                }, TaskScheduler.Default);
            }
        }
    }
}
