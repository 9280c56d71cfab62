/*
 * Holds helpers shared by the connect and protocol-query paths. They parse hex addresses, build
 * success and failure results, turn GATT statuses into failures, find services by UUID or protocol
 * name, turn on notifications and read characteristics. The failure-producing helpers return null
 * when nothing failed, so callers can write "if result is not null, return it", as ConnectorQuery
 * does. The two status mappers use the same codes 2, 3, 4 and 8 but build different result types.
 */
using QUARAREL.Device.Communication.Connection;
using QUARAREL.Device.Communication.DataLink;
using QUARAREL.Device.Communication.Discovery;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace QUARAREL.Device.Communication.Windows10.Connection
{
    internal static class ConnectorUtilities
    {
        /// <summary>
        /// Parses plain hexadecimal. For example, "1A2B3C4D5E6F" gives 0x1A2B3C4D5E6F, while a
        /// colon-separated form such as "1A:2B", a "0x" prefix or more than 16 hex digits makes it
        /// return false.
        /// </summary>
        internal static bool TryParseAddress(string addressString, out ulong address) 
            => ulong.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out address);

        /// <summary>
        /// The exception is optional and is attached only when a caught one is passed in.
        /// </summary>
        internal static ConnectDeviceResult CreateConnectFailure(int errorCode, string errorMessage, Exception exception = null) => new ConnectDeviceResult
        {
            Success = false,
            ErrorCode = errorCode,
            ErrorMessage = errorMessage,
            Exception = exception
        };

        internal static ConnectDeviceResult CreateConnectSuccess(IDeviceDataLink deviceConnection) => new ConnectDeviceResult
        {
            Success = true,
            DeviceConnection = deviceConnection
        };

        internal static QueryConnectionProtocolResult CreateQueryFailure(int errorCode, string errorMessage) => new QueryConnectionProtocolResult
        {
            Success = false,
            ErrorCode = errorCode,
            ErrorMessage = errorMessage
        };

        /// <summary>
        /// The list is stored as given rather than copied, so a caller that adds to it afterwards,
        /// as ConnectorQuery does, changes the returned result.
        /// </summary>
        internal static QueryConnectionProtocolResult CreateQuerySuccess(List<int> connectionProtocols) => new QueryConnectionProtocolResult
        {
            Success = true,
            ConnectionProtocols = connectionProtocols
        };

        /// <summary>
        /// Success maps to null, meaning no failure, and callers must treat null as "carry on".
        /// </summary>
        internal static ConnectDeviceResult CreateConnectFailureFromGattStatus(GattCommunicationStatus status)
        {
            switch (status)
            {
                case GattCommunicationStatus.Success:
                    {
                        return null;
                    }

                case GattCommunicationStatus.Unreachable:
                    {
                        return CreateConnectFailure(2, "FAIL_CONNECT: Device is Unreachable. Try turning bluetooth off and on on the DC.");
                    }

                case GattCommunicationStatus.AccessDenied:
                    {
                        return CreateConnectFailure(3, "Access to the bluetooth device is denied.");
                    }

                case GattCommunicationStatus.ProtocolError:
                    {
                        return CreateConnectFailure(4, "Protocol error getting services.");
                    }

                // Any status not named above, including enum values added later, becomes code 8
                // with the status text in the message.
                default:
                    {
                        return CreateConnectFailure(8, $"Unknown serviceResult.Status: {status}");
                    }
            }
        }

        internal static QueryConnectionProtocolResult CreateQueryFailureFromGattStatus(GattCommunicationStatus status)
        {
            switch (status)
            {
                case GattCommunicationStatus.Success:
                    {
                        return null;
                    }

                case GattCommunicationStatus.Unreachable:
                    {
                        return CreateQueryFailure(2, "FAIL_PROTOCOL_REQUEST: Device is Unreachable. Try turning bluetooth off and on on the DC.");
                    }

                case GattCommunicationStatus.AccessDenied:
                    {
                        return CreateQueryFailure(3, "Access to the bluetooth device is denied.");
                    }

                case GattCommunicationStatus.ProtocolError:
                    {
                        return CreateQueryFailure(4, "Protocol error getting services.");
                    }

                default:
                    {
                        return CreateQueryFailure(8, $"Unknown serviceResult.Status: {status}");
                    }
            }
        }

        /// <summary>
        /// The first service whose UUID matches wins, and the out value is null when there is none.
        /// </summary>
        internal static bool TryFindService(IReadOnlyList<GattDeviceService> services, Guid serviceUuid, out GattDeviceService gattService)
        {
            gattService = services.FirstOrDefault(deviceService => deviceService.Uuid == serviceUuid);
            return gattService != null;
        }

        /// <summary>
        /// Tries the protocol's UUIDs in list order, so an earlier UUID takes priority even when a
        /// later one's service comes first in the services list. When nothing matches, both outs
        /// are reset to Guid.Empty and null.
        /// </summary>
        internal static bool TryFindProtocolService(IReadOnlyList<GattDeviceService> services, string protocolName, out Guid serviceUuid, out GattDeviceService gattService)
        {
            IReadOnlyList<Guid> serviceUuids = Resources.GetProtocolServiceUuids(protocolName);

            foreach (Guid nextServiceUuid in serviceUuids)
            {
                if (TryFindService(services, nextServiceUuid, out gattService))
                {
                    serviceUuid = nextServiceUuid;
                    return true;
                }
            }

            serviceUuid = Guid.Empty;
            gattService = null;

            return false;
        }
    
        /// <summary>
        /// Writes Notify to the client characteristic configuration descriptor. It returns null on
        /// success, code 6 when the write throws, and code 7 when the write returns a non-Success
        /// status.
        /// </summary>
        internal static async Task<ConnectDeviceResult> TryConfigureNotificationsAsync(GattCharacteristic characteristic)
        {
            GattCommunicationStatus status;

            try
            {
                status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            }
            catch (Exception exception)
            {
                return CreateConnectFailure(6, $"Exception writing notification: {exception}", exception);
            }

            if (status != GattCommunicationStatus.Success) 
            {
                return CreateConnectFailure(7, $"Notify Descriptor failed");
            }

            return null;
        }

        /// <summary>
        /// Reads the characteristics uncached first. If that result is missing or its status is not
        /// Success, it retries with the overload that takes no cache mode and returns that second
        /// result whatever its status.
        /// </summary>
        public static async Task<GattCharacteristicsResult> GetCharacteristicsResult(GattDeviceService gattDeviceService)
        {
            var characteristicResult = await gattDeviceService?.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);

            // The property pattern is also false for a null result, which sends it to the
            // fallback.
            if (characteristicResult is { Status: GattCommunicationStatus.Success })
            {
                return characteristicResult;
            }

            return await gattDeviceService?.GetCharacteristicsAsync();
        }
    }
}
