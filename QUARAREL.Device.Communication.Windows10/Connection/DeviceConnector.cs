/*
 * Connects to a dive computer over Bluetooth and returns a ConnectDeviceResult that holds either a
 * data link or an error code and message. ConnectToDeviceAsync chooses between the RFCOMM classic
 * path and the BLE path by connection kind, and the BLE path can still hand off to the classic
 * path when the device reports the matching class-of-device value. For BLE, the device is paired
 * first and its GATT services are read, with a wait for pairing and an uncached re-read when
 * needed. The first protocol found, in the fixed order DCCP2, DCCP2 Storm, PCHMP, DCCP1, is then
 * wrapped with its characteristics in a data link. Failures caught by the checks come back as
 * results rather than exceptions. The only state is the injected PIN callback and a static list of
 * known service UUIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking;
using BluetoothCacheMode = Windows.Devices.Bluetooth.BluetoothCacheMode;
using System.Runtime.InteropServices.WindowsRuntime;
using Newtonsoft.Json;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.Commands;
using QUARAREL.Device.Communication.Common.Responses;
using QUARAREL.Device.Communication.Connection;
using QUARAREL.Device.Communication.Windows10.DataLinks;
using QUARAREL.Device.Communication.Windows10.Discovery;
using System.Runtime.InteropServices;

namespace QUARAREL.Device.Communication.Windows10.Connection;

public class DeviceConnector : IDeviceConnector
{
    /// <summary>
    /// PIN callback for BLE pairing, passed to DevicePairing during the pre-discovery pairing step;
    /// the classic path does not use it and supplies its own fixed reply.
    /// </summary>
    private readonly Func<PinCommand, string> _getBtlePinFunc;

    public DeviceConnector(Func<PinCommand, string> getBtlePinFunc)
    {
        _getBtlePinFunc = getBtlePinFunc;
    }

    /// <summary>
    /// An unknown kind does not throw and returns a failed result with the generic connect-failed
    /// code. Choosing the LE kind does not guarantee an LE link, because ConnectBTLEAsync may
    /// redirect to the classic path.
    /// </summary>
    public async Task<ConnectDeviceResult> ConnectToDeviceAsync(string address, int connectionKind)
    {
        switch (connectionKind)
        {
            case ConnectorInformation.CONNECTION_KIND_BT_CLASSIC:
                return await ConnectBTClassicAsync(address);
            case ConnectorInformation.CONNECTION_KIND_BT_LE:
                return await ConnectBTLEAsync(address, _getBtlePinFunc);
            default:
                return new ConnectDeviceResult
                {
                    Success = false,
                    ErrorCode = ConnectorInformation.ERROR_CODE_CONNECT_FAILED,
                    ErrorMessage = $"Cannot connect to dive computer: unknown connection type [{connectionKind}]",
                };
        }
    }

    /// <summary>
    /// Only forwards to ConnectorQuery; this connector adds no state or checks to the query.
    /// </summary>
    public async Task<QueryConnectionProtocolResult> GetAvailableConnectionProtocols(string addressString, int connectionType)
    {
        return await ConnectorQuery.GetAvailableConnectionProtocols( addressString, connectionType);
    }

    /// <summary>
    /// Steps run in a fixed order: parse the address, probe for a classic device, open the LE
    /// device, pair, read services, then try the protocols in priority order. Each early failure
    /// returns a result instead of throwing, and the paths shown here dispose the LE device before
    /// returning.
    /// </summary>
    private async Task<ConnectDeviceResult> ConnectBTLEAsync(string addressString, Func<PinCommand, string> getPinFunc)
    {
        if (!ConnectorUtilities.TryParseAddress(addressString, out var address))
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_INVALID_ARGUMENT,
                $"Could not parse address [{addressString}]");
        }

        try
        {
            // Probes the same address as a classic device first. A failure or exception here ends
            // the whole call with ERROR_CODE_CONNECT_INVALID_INPUT, and the LE lookup is never
            // attempted.
            BluetoothDevice bluetoothClassicDevice = await BluetoothDevice.FromBluetoothAddressAsync(address);
            if (bluetoothClassicDevice != null && bluetoothClassicDevice.ClassOfDevice.RawValue == BT_CLASSIC_CLASS_OF_DEVICE)
            {
                // The classic path opens a device of its own, so the probe is released either way.
                bluetoothClassicDevice.Dispose();
                return await ConnectBTClassicAsync(addressString);
            }
            bluetoothClassicDevice?.Dispose();
        }
        catch (Exception err)
        {
            return new ConnectDeviceResult
            {
                Success = false,
                ErrorCode = ConnectorInformation.ERROR_CODE_CONNECT_INVALID_INPUT,
                ErrorMessage = err.Message,
                Exception = err
            };
        }

        // A null device means the address did not resolve to a BLE device, so this is reported as
        // an invalid address rather than a connection failure.
        var bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
        if (bluetoothLeDevice == null)
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_INVALID_ADDRESS,
                $"Could not connect to bluetooth le device");
        }

        // Pairing has to finish before services are listed, so that services the device exposes
        // only to paired clients appear in the discovery result. The fallback message covers a
        // failed result with a blank message.
        var preparePairingResult = await DevicePairing.EnsurePairedBeforeServiceDiscoveryAsync(bluetoothLeDevice, getPinFunc);
        if (!preparePairingResult.Success)
        {
            bluetoothLeDevice.Dispose();
            return ConnectorUtilities.CreateConnectFailure(preparePairingResult.ErrorCode,
                string.IsNullOrWhiteSpace(preparePairingResult.ErrorMessage)
                    ? "Could not pair before service discovery"
                    : preparePairingResult.ErrorMessage);
        }

        var gattServicesResult = await TryGetGattServices(bluetoothLeDevice);
        // The helper returns null for a successful status, so a non-null value is the failure to
        // return.
        var gattFailure = ConnectorUtilities.CreateConnectFailureFromGattStatus(gattServicesResult.Status);
        if (gattFailure != null)
        {
            bluetoothLeDevice.Dispose();
            return gattFailure;
        }

        var discoveredServices = gattServicesResult.Services;

        // Parsed here because the PCHMP check matches by service GUID, while the DCCP checks go
        // through Resources' protocol lookups.
        var pchmpServiceId = Guid.Parse(DEVICE_UUIDS.SERVICE_PCHMP_UP);
        // The order of these checks sets the priority when a device exposes several protocols. A
        // device with both DCCP2 and DCCP1 services connects over DCCP2, and DCCP1 is only the
        // last resort.
        if (ConnectorUtilities.TryFindProtocolService(discoveredServices, Resources.ProtocolDccp2, out var dccp2Uuid, out var dccp2Service))
        {
            return await ConnectToDccp2Service(
                bluetoothLeDevice,
                dccp2Service,
                dccp2Uuid);
        }

        if (ConnectorUtilities.TryFindProtocolService(discoveredServices, Resources.ProtocolDccp2Storm, out var dccp2StormUuid, out var dccp2StormService))
        {
            return await ConnectToDccp2Service(
                bluetoothLeDevice,
                dccp2StormService,
                dccp2StormUuid);
        }

        if (ConnectorUtilities.TryFindService(discoveredServices, pchmpServiceId, out _))
        {
            return await ConnectToPchmpService(
                            bluetoothLeDevice,
                            discoveredServices,
                            getPinFunc);
        }

        if (ConnectorUtilities.TryFindProtocolService(discoveredServices, Resources.ProtocolDccp1, out var dccp1Uuid, out var dccp1Service))
        {
            return await ConnectToDccp1Service(
                bluetoothLeDevice,
                dccp1Service,
                dccp1Uuid);
        }

        // Reached only when none of the four protocol services was found.
        bluetoothLeDevice.Dispose();
        return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_SERVICE,
            $"Tordefen Service not found. Is this device really a tordefen?");
    }

    /// <summary>
    /// Stored in lower case, and compared against lower-cased service UUID strings, so the match
    /// does not depend on letter case. These are the same four services the connect path looks for.
    /// </summary>
    private static readonly List<string> _servicesIds = new List<string>{ DEVICE_UUIDS.QUARAREL_DCCP_2_SERVICE.ToLower(),
        DEVICE_UUIDS.QUARAREL_DCCP_2_STORM_SERVICE.ToLower(),
        DEVICE_UUIDS.SERVICE_PCHMP_UP.ToLower(),
        DEVICE_UUIDS.QUARAREL_DCCP_1_SERVICE.ToLower(),
    };

    /// <summary>
    /// Reads the services from the cache first. When the device is not yet paired and the first
    /// read either found a known service, failed, or returned nothing, it waits for pairing and
    /// then reads again uncached. Otherwise it returns the first result unchanged.
    /// </summary>
    private static async Task<GattDeviceServicesResult> TryGetGattServices(
        BluetoothLEDevice device,
        BluetoothCacheMode cacheMode = BluetoothCacheMode.Cached)
    {
        var result = await device.GetGattServicesAsync(cacheMode);
        var hasKnownService = result.Services.Select(s => s.Uuid.ToString()).ToList().Any(x => _servicesIds.Contains(x.ToLower()));
        // A fresh DeviceInformation is fetched so the pairing state is current rather than taken
        // from the device object's snapshot.
        var info = await Windows.Devices.Enumeration.DeviceInformation.CreateFromIdAsync(device.DeviceInformation.Id);

        // Example: an unpaired device that returns Success with zero services gives true, and so
        // does one whose services include a known UUID. A paired device never reloads, whatever
        // the first read returned.
        var mustTryReload = !info.Pairing.IsPaired && (hasKnownService || result.Status != GattCommunicationStatus.Success || result.Services.Count == 0);
        if (mustTryReload)
        {
            var isPaired = await WaitForDccp2PairingResolutionAsync(device);

            // If pairing never finishes within the wait, the first cached result is returned as
            // is, which may still be a failed status or an empty list.
            if (isPaired)
            {
                result = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            }
        }

        return result;
    }

    private const int Dccp2PairingWaitTimeoutMs = 30000;
    private const int Dccp2PairingPollDelayMs = 300;

    /// <summary>
    /// Polls the pairing state until the device reports paired or the deadline passes. With a 30000
    /// ms deadline and a 300 ms delay, that is at most about 100 polls. Each poll also takes the
    /// time of the lookup, and the last delay can run slightly past the deadline.
    /// </summary>
    private static async Task<bool> WaitForDccp2PairingResolutionAsync(BluetoothLEDevice bluetoothLeDevice)
    {
        var deviceInfo = await Windows.Devices.Enumeration.DeviceInformation.CreateFromIdAsync(bluetoothLeDevice.DeviceInformation.Id);
        // An already paired device returns at once without starting the deadline.
        if (deviceInfo.Pairing.IsPaired)
        {
            return true;
        }

        // The deadline uses UTC time, so local time-zone changes do not shorten or lengthen the
        // wait.
        var deadline = DateTime.UtcNow.AddMilliseconds(Dccp2PairingWaitTimeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            deviceInfo = await Windows.Devices.Enumeration.DeviceInformation.CreateFromIdAsync(bluetoothLeDevice.DeviceInformation.Id);
            if (deviceInfo.Pairing.IsPaired)
            {
                return true;
            }

            await Task.Delay(Dccp2PairingPollDelayMs);
        }

        return false;
    }

    /// <summary>
    /// DCCP1 needs only one characteristic. The lookup returns two UUIDs, and this path uses the
    /// second and discards the first.
    /// </summary>
    private async Task<ConnectDeviceResult> ConnectToDccp1Service(BluetoothLEDevice bluetoothLeDevice, GattDeviceService gattService, Guid serviceUuid)
    {
        if (!Resources.TryGetCharacteristicUuids(serviceUuid, out _, out Guid dccp1CharacteristicUuid))
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_CHARACTERISTIC,
                $"Tordefen Characteristic not found. :(");
        }

        GattCharacteristic characteristic;
        try
        {
            // Queried uncached so the characteristic list comes from the device rather than from
            // data stored before pairing.
            var characteristicsResult = await gattService.GetCharacteristicsForUuidAsync(dccp1CharacteristicUuid, BluetoothCacheMode.Uncached);
            if (characteristicsResult.Status != GattCommunicationStatus.Success)
            {
                gattService.Dispose();

                return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_CHARACTERISTIC,
                    "Could not get characteristic: " + JsonConvert.SerializeObject(characteristicsResult));
            }
            // The status can be Success while no characteristic matches, so the null check below
            // is still needed.
            characteristic = characteristicsResult.Characteristics.FirstOrDefault(characteristic => characteristic.Uuid == dccp1CharacteristicUuid);
        }
        catch (Exception err)
        {
            gattService.Dispose();
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_CHARACTERISTIC,
                $"Exception getting characteristic: {err}\n {bluetoothLeDevice.BluetoothAddress}", err);
        }

        if (characteristic == null)
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_CHARACTERISTIC,
                $"Tordefen Characteristic not found. :(");
        }

        // The helper returns null when notifications were set up, and a failed result otherwise,
        // which is returned unchanged.
        var notificationFailure = await ConnectorUtilities.TryConfigureNotificationsAsync(characteristic);
        if (notificationFailure != null)
        {
            return notificationFailure;
        }

        // Success!
        return ConnectorUtilities.CreateConnectSuccess(new BtleDccp1DataLink(bluetoothLeDevice, ConnectionProtocol.Dccp1, characteristic));
    }

    /// <summary>
    /// DCCP2 uses separate characteristics: the first UUID from Resources is the read (indication)
    /// side and the second is the write side. Both must be present before any descriptor is
    /// written.
    /// </summary>
    private async Task<ConnectDeviceResult> ConnectToDccp2Service(BluetoothLEDevice bluetoothLeDevice, GattDeviceService gattDeviceService, Guid serviceUuid)
    {
        if (!Resources.TryGetCharacteristicUuids(serviceUuid, out Guid readGuid, out Guid writeGuid))
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_CHARACTERISTIC,
                $"Read Characteristic not found");
        }

        GattCharacteristic writeCharacteristic;
        GattCharacteristic readCharacteristic;
        var characteristicsResult = await ConnectorUtilities.GetCharacteristicsResult(gattDeviceService);

        // The helper may return null. The message then shows an empty status, because the
        // null-conditional access yields null.
        if (characteristicsResult == null || characteristicsResult.Status != GattCommunicationStatus.Success)
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_CHARACTERISTIC,
                $"FAIL_GET_CHARACTERISTICS | {characteristicsResult?.Status}");
        }
        // The write characteristic is checked before the read characteristic, so a device missing
        // both reports the write one.
        writeCharacteristic = characteristicsResult.Characteristics.FirstOrDefault(c => c.Uuid == writeGuid);
        if (writeCharacteristic == null)
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_CHARACTERISTIC,
                $"Write Characteristic not found");
        }
        readCharacteristic = characteristicsResult.Characteristics.FirstOrDefault(c => c.Uuid == readGuid);
        if (readCharacteristic == null)
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_CHARACTERISTIC,
                $"Read Characteristic not found");
        }
        //
        // BT_Code: Must write the CCCD in order for server to send indications.
        // We receive them in the ValueChanged event handler.
        // Note that this sample configures either Indicate or Notify, but not both.
        //
        try
        {
            // Only indications are requested on the read characteristic, not notifications. A
            // non-Success status and a thrown exception both map to ERROR_CODE_CONNECT_NOTIFY.
            var result = await readCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Indicate);
            if (result == GattCommunicationStatus.Success)
            {
                // Server has been informed of clients interest.
            }
            else
            {
                return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_NOTIFY,
                    $"Failed on WriteClientCharacteristicConfigurationDescriptorAsync");
            }
        }
        catch (Exception err)
        {
            return new ConnectDeviceResult()
            {
                Success = false,
                ErrorCode = ConnectorInformation.ERROR_CODE_CONNECT_NOTIFY,
                ErrorMessage = "Failed to subscribe to notifications: " + err.Message,
                Exception = err
            };
        }
        // Success!
        return ConnectorUtilities.CreateConnectSuccess(new BtleDccp2DataLink(bluetoothLeDevice, writeCharacteristic, readCharacteristic));
    }

    /// <summary>
    /// The caller has already seen this service in the list. It is looked up again here to get the
    /// GattDeviceService object itself.
    /// </summary>
    private async Task<ConnectDeviceResult> ConnectToPchmpService(BluetoothLEDevice bluetoothLeDevice, IReadOnlyList<GattDeviceService> services, Func<PinCommand, string> getPinFunc)
    {
        var tordefenServiceId = Guid.Parse(DEVICE_UUIDS.SERVICE_PCHMP_UP);
        if (!ConnectorUtilities.TryFindService(services, tordefenServiceId, out var gattService))
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_SERVICE,
                $"Tordefen Service not found. Is this device really a tordefen?");
        }
        // Asks the GATT session to keep the link up, so the connection is held while the data link
        // is in use.
        gattService.Session.MaintainConnection = true;
        var pchmpUpCharacteristicUuid = Guid.Parse(DEVICE_UUIDS.CHARACTERISTIC_PCHMP_UP);
        GattCharacteristic characteristic;
        try
        {
            // The characteristic is read uncached, as in the DCCP1 path, and the same
            // status-then-null checks follow.
            var characteristicsResult = await gattService.GetCharacteristicsForUuidAsync(pchmpUpCharacteristicUuid, BluetoothCacheMode.Uncached);
            if (characteristicsResult.Status != GattCommunicationStatus.Success)
            {
                return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_CHARACTERISTIC,
                    "Could not get characteristic: " + JsonConvert.SerializeObject(characteristicsResult));
            }
            characteristic = characteristicsResult.Characteristics.FirstOrDefault(characteristic => characteristic.Uuid == pchmpUpCharacteristicUuid);
        }
        catch (Exception err)
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_CHARACTERISTIC,
                $"Exception getting characteristic: {err}\n {bluetoothLeDevice.BluetoothAddress}", err);
        }

        if (characteristic == null)
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_CHARACTERISTIC,
                $"PCHMP UP Characteristic not found. :(");
        }

        // Notification setup is shared with the DCCP1 path, and the resulting link uses the same
        // data-link class.
        var notificationFailure = await ConnectorUtilities.TryConfigureNotificationsAsync(characteristic);
        if (notificationFailure != null)
        {
            return notificationFailure;
        }

        // Success!
        return ConnectorUtilities.CreateConnectSuccess(new BtleDccp1DataLink(bluetoothLeDevice, 3, characteristic));
    }

    public const int BT_CLASSIC_CLASS_OF_DEVICE = 526084; // 0x080704

    /// <summary>
    /// Retries after the first attempt, so a failing socket connect is tried up to five times in
    /// total.
    /// </summary>
    private const int BtClassicConnectMaxRetries = 4;

    private async Task<ConnectDeviceResult> ConnectBTClassicAsync(string address)
        => await ConnectBTClassicWithRetriesAsync(address, retries: BtClassicConnectMaxRetries);

    /// <summary>
    /// Each attempt starts over from parsing the address and opening the device. Only the socket
    /// connect step is retried, and parse, lookup and pairing failures return at once.
    /// </summary>
    private async Task<ConnectDeviceResult> ConnectBTClassicWithRetriesAsync(string addressString, int retries)
    {
        if (!ConnectorUtilities.TryParseAddress(addressString, out var address))
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_INVALID_ARGUMENT,
                $"Could not parse address [{addressString}]");
        }

        BluetoothDevice bluetoothDevice;
        try
        {
            bluetoothDevice = await BluetoothDevice.FromBluetoothAddressAsync(address);
        }
        catch (Exception err)
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_INVALID_ARGUMENT,
                    "From Bluetooth Address threw an exception: " + err.Message);
        }
        if (bluetoothDevice == null)
        {
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_FAILED,
                $"Could not find bluetooth device [{addressString}]");
        }
        // Looks only for the serial-port RFCOMM service and takes the first one found.
        var rfcommServicesResult = await bluetoothDevice.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort);
        var rfcommService = rfcommServicesResult.Services.FirstOrDefault();
        if (rfcommService == null)
        {
            // An empty service list is treated as "not paired yet". The device is paired with a
            // callback that ignores the command and always returns the same fixed PIN, and the
            // services are read again.
            var pairingResult = await DevicePairing.PairDeviceAsync(addressString, (int)DevicePairing.ProtectionLevel, command => "0000");
            if (!pairingResult.Success)
            {
                bluetoothDevice.Dispose();
                return ConnectorUtilities.CreateConnectFailure(pairingResult.ErrorCode, pairingResult.ErrorMessage);
            }
            rfcommServicesResult = await bluetoothDevice.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort);
            rfcommService = rfcommServicesResult.Services.FirstOrDefault();
        }
        if (rfcommService == null)
        {
            bluetoothDevice.Dispose();
            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_FAILED, $"Could not connect to RFcomm Service ");
        }

        // The socket is created only after a service is known, so the earlier failure paths have
        // no socket to release.
        var socket = new StreamSocket();
        try
        {
            // This protection level lets the encrypted link come up without requiring
            // authentication.
            await socket.ConnectAsync(rfcommService.ConnectionHostName, rfcommService.ConnectionServiceName, SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);
        }
        catch (Exception err)
        {
            // A retry opens a new device and socket, so this attempt's are released first.
            socket.Dispose();
            bluetoothDevice.Dispose();
            // Example: with 4 retries, a connect that keeps failing recurses with 3, 2, 1 and 0,
            // waiting 500 ms before each retry. The fifth failure, with 0 retries left, returns
            // the serialized exception.
            if (retries > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500));
                return await ConnectBTClassicWithRetriesAsync(addressString, retries - 1);
            }

            return ConnectorUtilities.CreateConnectFailure(ConnectorInformation.ERROR_CODE_CONNECT_FAILED,
                    "Connect to socket failed: " + JsonConvert.SerializeObject(err), err);
        }

        // On success the device and socket are not disposed here, because the data link takes both
        // over.
        return ConnectorUtilities.CreateConnectSuccess(new BluetoothClassicDataLink(
            bluetoothDevice,
            socket));
    }
}
