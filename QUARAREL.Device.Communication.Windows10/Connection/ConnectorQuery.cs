/*
 * Works out which connection protocols a Bluetooth device offers, given its address as a hex
 * string and a connection kind. The entry method parses the address and then branches. For classic
 * devices it probes for a serial-port RFCOMM service. For all other kinds it opens the device as
 * Bluetooth LE and matches its GATT service UUIDs against per-protocol UUID lists. Each outcome is
 * a QueryConnectionProtocolResult built by ConnectorUtilities, and failures carry a numeric code
 * and a message.
 */
using QUARAREL.Device.Communication.Connection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;

namespace QUARAREL.Device.Communication.Windows10.Connection
{
    internal static class ConnectorQuery
    {
        internal static async Task<QueryConnectionProtocolResult> GetAvailableConnectionProtocols(string addressString, int connectionType)
        {
            if (!ConnectorUtilities.TryParseAddress(addressString, out ulong address))
            {
                return ConnectorUtilities.CreateQueryFailure(1, $"Could not parse address [{addressString}]");
            }

            // Any connection type other than the classic kind, including unknown values, falls
            // through to the LE query.
            if (connectionType == ConnectorInformation.CONNECTION_KIND_BT_CLASSIC)
            {
                return await QueryBTClassicProtocol(address);
            }

            return await QueryBTLEProtocol(address);
        }

        private static async Task<QueryConnectionProtocolResult> QueryBTLEProtocol(ulong address)
        {
            // The query's own device handle and services are released on every return.
            using var bluetoothLEDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(address);

            if (bluetoothLEDevice == null)
            {
                return ConnectorUtilities.CreateQueryFailure(3, "Could not connect to device");
            }

            // Uncached mode asks the device itself rather than the system's stored service list,
            // so the protocol answer reflects what the device currently exposes.
            var serviceResult = await bluetoothLEDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            // A null here means the status was Success. Any other status becomes a failure with
            // code 2, 3, 4 or 8.
            var queryFailureFromGatt = ConnectorUtilities.CreateQueryFailureFromGattStatus(serviceResult.Status);

            if (queryFailureFromGatt != null)
            {
                return queryFailureFromGatt;
            }

            var pchmpServiceUuid = Guid.Parse(DEVICE_UUIDS.SERVICE_PCHMP_UP);

            var result = ConnectorUtilities.CreateQuerySuccess(new List<int>());

            // Retrieve list of services
            var serviceUuids = new HashSet<Guid>(serviceResult.Services.Select(service => service.Uuid));
            // The UUIDs are copied into the set first, so the service objects can be disposed here
            // while the protocol checks below still work on the set alone.
            foreach (var service in serviceResult.Services)
            {
                service.Dispose();
            }

            // A protocol may list several service UUIDs, and a match on any one of them counts.
            // The result order follows these checks, so a device matching this list and the PCHMP
            // service yields [2, 3].
            if (Resources.GetProtocolServiceUuids(Resources.ProtocolDccp2).Any(serviceUuid => serviceUuids.Contains(serviceUuid)))
            {
                result.ConnectionProtocols.Add(2);
            }

            // The Storm list maps to the same protocol 2, and the Contains check keeps 2 from
            // being added twice when both lists match.
            if (Resources.GetProtocolServiceUuids(Resources.ProtocolDccp2Storm).Any(serviceUuid => serviceUuids.Contains(serviceUuid)))
            {
                if (!result.ConnectionProtocols.Contains(2))
                {
                    result.ConnectionProtocols.Add(2);
                }
            }

            if (serviceUuids.Contains(pchmpServiceUuid))
            {
                result.ConnectionProtocols.Add(3);
            }

            if (Resources.GetProtocolServiceUuids(Resources.ProtocolDccp1).Any(serviceUuid => serviceUuids.Contains(serviceUuid)))
            {
                result.ConnectionProtocols.Add(ConnectionProtocol.Dccp1);
            }

            return result;
        }

        private static async Task<QueryConnectionProtocolResult> QueryBTClassicProtocol(ulong address)
        {
            BluetoothDevice btDevice = await BluetoothDevice.FromBluetoothAddressAsync(address);

            if (btDevice == null)
            {
                return ConnectorUtilities.CreateQueryFailure(3, "Could not connect to device");
            }

            var serviceResult = await btDevice.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort);

            if (serviceResult.Error != BluetoothError.Success)
            {
                return ConnectorUtilities.CreateQueryFailure(3, $"Error Retrieving service: {serviceResult.Error}");
            }

            // Only the first serial-port service returned is inspected.
            var service = serviceResult.Services.FirstOrDefault();

            // A device with no serial-port service is still a successful query and is reported as
            // protocol 0.
            if (service == null) 
            {
                return ConnectorUtilities.CreateQuerySuccess(new List<int> {0});
            }

            else if (service.ServiceId.Uuid == Guid.Parse("00001101-0000-1000-8000-00805f9b34fb"))
            {
                // Protocol 1 is reported only when the first service's UUID equals the fixed UUID
                // above.
                return ConnectorUtilities.CreateQuerySuccess(new List<int> { 1 });
            }

            // A serial-port service with a different UUID gives success with an empty protocol
            // list.
            return ConnectorUtilities.CreateQuerySuccess(new List<int>());
        }
    }
}
