/*
 * Builds and refreshes the DiscoveredDevice model from Windows device enumeration data.
 * FromDeviceInformation reads the protocol id from the property bag. For a Bluetooth Classic or LE
 * id it opens the device to use its Bluetooth address as the Id. When opening fails, or the
 * protocol id is absent or unrecognised, it falls back to the enumeration Id with an Unknown kind.
 * ApplyDeviceInformationUpdate later merges a property-change dictionary into an existing model.
 * Both use the Get*Property helpers, which try several property names in order and skip values of
 * the wrong type.
 */
using QUARAREL.Device.Communication.Connection;
using QUARAREL.Device.Communication.Discovery;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace QUARAREL.Device.Communication.Windows10.Extensions
{
  static public class DiscoveredDeviceExtensions
  {
    /// <summary>
    /// Property keys read from the enumeration property bag; where two keys carry the same value,
    /// the helpers try them in the order passed and the first usable one wins.
    /// </summary>
    private const string AepSignalStrength = "System.Devices.Aep.SignalStrength";
    private const string AepProtocolId = "System.Devices.Aep.ProtocolId";
    private const string AepServiceProtocolId = "System.Devices.AepService.ProtocolId";
    private const string AepIsConnected = "System.Devices.Aep.IsConnected";
    private const string AepServiceClassId = "System.Devices.AepService.ServiceClassId";
    private const string AepBtServiceGuid = "System.Devices.AepService.Bluetooth.ServiceGuid";

    /// <summary>
    /// Only ServiceUUID is taken from the receiver; every other field comes from deviceInformation,
    /// and a new instance is returned instead of changing the receiver.
    /// </summary>
    public static async Task<DiscoveredDevice> FromDeviceInformation(this DiscoveredDevice discoveredDevice, DeviceInformation deviceInformation)
    {
      var protocolId = GetGuidProperty(deviceInformation.Properties, AepProtocolId, AepServiceProtocolId);
      if (protocolId.HasValue)
      {
        // Stays 0 when the property is missing or null.
        var signalStrength = 0;
        if (deviceInformation.Properties.ContainsKey(AepSignalStrength) && deviceInformation.Properties[AepSignalStrength] != null)
          signalStrength = (Int32)deviceInformation.Properties[AepSignalStrength];

        if (protocolId.Value == Guid.Parse(DEVICE_UUIDS.BtClassicProtocolId))
        {

          try
          {
            //classic bluetooth
            var bluetoothDevice = await BluetoothDevice.FromIdAsync(deviceInformation.Id);
            // Throwing here sends a null result into the catch below, so the caller gets the
            // fallback entry instead of an error.
            if (bluetoothDevice == null)
              throw new Exception("Unable to get bluetooth device with Id " + deviceInformation?.Id);

            // The Bluetooth address in hex becomes the Id, e.g. address 4660 gives "1234".
            var result = new DiscoveredDevice
            {
              Id = bluetoothDevice.BluetoothAddress.ToString("X"),
              Name = deviceInformation.Name,
              Bonded = deviceInformation.Pairing.IsPaired,
              Connected = GetBoolProperty(deviceInformation.Properties, AepIsConnected),
              ConnectionKind = ConnectionKindEnum.Classic,
              SignalStrength = signalStrength,
              ServiceUUID = discoveredDevice.ServiceUUID
            };

            // The device object is needed only to read the address, so it is released before
            // returning.
            bluetoothDevice.Dispose();

            return result;
          }
          catch (Exception)
          {
            // A failure to open the device still keeps the entry, but with the enumeration Id and
            // an Unknown kind, so its Id has a different form from the address-based one.
            return new DiscoveredDevice
            {
              Id = deviceInformation.Id,
              Name = deviceInformation.Name,
              Bonded = deviceInformation.Pairing.IsPaired,
              Connected = GetBoolProperty(deviceInformation.Properties, AepIsConnected),
              ConnectionKind = ConnectionKindEnum.Unknown,
              SignalStrength = signalStrength,
              ServiceUUID = discoveredDevice.ServiceUUID
            };
          }
        }
        else if (protocolId.Value == Guid.Parse(DEVICE_UUIDS.BtLeProtocolId))
        {
          try
          {
            //Bluetooth Low Energy 
            var bluetoothLeDevice = await BluetoothLEDevice.FromIdAsync(deviceInformation.Id);
            if (bluetoothLeDevice == null)
              throw new Exception("Unable to get bluetooth device with Id " + deviceInformation?.Id);

            var result = new DiscoveredDevice
            {
              Id = bluetoothLeDevice.BluetoothAddress.ToString("X"),
              Name = deviceInformation.Name,
              Bonded = deviceInformation.Pairing.IsPaired,
              Connected = GetBoolProperty(deviceInformation.Properties, AepIsConnected),
              ConnectionKind = ConnectionKindEnum.Ble,
              SignalStrength = signalStrength,
              ServiceUUID = discoveredDevice.ServiceUUID
            };

            bluetoothLeDevice.Dispose();

            return result;
          }
          catch (Exception)
          {
            return new DiscoveredDevice
            {
              Id = deviceInformation.Id,
              Name = deviceInformation.Name,
              Bonded = deviceInformation.Pairing.IsPaired,
              Connected = GetBoolProperty(deviceInformation.Properties, AepIsConnected),
              ConnectionKind = ConnectionKindEnum.Unknown,
              SignalStrength = signalStrength,
              ServiceUUID = discoveredDevice.ServiceUUID
            };
          }
        }
      }

      // Reached when no protocol id is present or it matches neither Bluetooth id; SignalStrength
      // keeps its default here.
      return new DiscoveredDevice
      {
        Id = deviceInformation.Id,
        Name = deviceInformation.Name,
        Bonded = deviceInformation.Pairing.IsPaired,
        Connected = GetBoolProperty(deviceInformation.Properties, AepIsConnected),
        ConnectionKind = ConnectionKindEnum.Unknown,
        ServiceUUID = discoveredDevice.ServiceUUID
      };
    }

    /// <summary>
    /// Each field changes only when its key is present with the expected type, so a partial update
    /// leaves the other fields as they were; a null bonded argument leaves Bonded unchanged.
    /// </summary>
    public static void ApplyDeviceInformationUpdate(this DiscoveredDevice discoveredDevice, IReadOnlyDictionary<string, object> properties, bool? bonded = null)
    {
      // The pattern match skips null or non-Int32 values instead of casting them.
      if (properties.TryGetValue(AepSignalStrength, out var signalStrengthObj) && signalStrengthObj is Int32 signalStrength)
      {
        discoveredDevice.SignalStrength = signalStrength;
      }

      var advertisedServiceUuid = GetStringProperty(properties, AepServiceClassId, AepBtServiceGuid);
      if (!string.IsNullOrWhiteSpace(advertisedServiceUuid))
      {
        discoveredDevice.ServiceUUID = FirstNonEmpty(advertisedServiceUuid, discoveredDevice.ServiceUUID);
      }

      if (properties.TryGetValue(AepIsConnected, out var connectedObj) && connectedObj is bool connected)
      {
        discoveredDevice.Connected = connected;
      }

      if (bonded.HasValue)
      {
        discoveredDevice.Bonded = bonded.Value;
      }

      var protocolId = GetGuidProperty(properties, AepProtocolId, AepServiceProtocolId);
      if (protocolId.HasValue)
      {
        // Other protocol ids map to Unknown, so an update carrying one overwrites an earlier
        // Classic or Ble kind.
        discoveredDevice.ConnectionKind = MapConnectionKind(protocolId.Value) ?? discoveredDevice.ConnectionKind;
      }
    }

    /// <summary>
    /// Returns the Guid stored under the first listed name whose value is a Guid, or null when no
    /// name has one.
    /// </summary>
    private static Guid? GetGuidProperty(IReadOnlyDictionary<string, object> properties, params string[] propertyNames)
    {
      foreach (var propertyName in propertyNames)
      {
        if (properties.TryGetValue(propertyName, out var value) && value is Guid guid)
          return guid;
      }

      return null;
    }

    /// <summary>
    /// A missing or non-bool value reads as false, so an absent connection flag means not
    /// connected.
    /// </summary>
    private static bool GetBoolProperty(IReadOnlyDictionary<string, object> properties, params string[] propertyNames)
    {
      foreach (var propertyName in propertyNames)
      {
        if (properties.TryGetValue(propertyName, out var value) && value is bool boolean)
          return boolean;
      }

      return false;
    }

    /// <summary>
    /// Unlike the other getters, this one accepts any non-null value through ToString. Text that is
    /// only whitespace falls through to the next name, and the result is empty, not null, when
    /// nothing matches.
    /// </summary>
    private static string GetStringProperty(IReadOnlyDictionary<string, object> properties, params string[] propertyNames)
    {
      foreach (var propertyName in propertyNames)
      {
        if (!properties.TryGetValue(propertyName, out var value) || value == null)
          continue;

        var text = value.ToString() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(text))
          return text;
      }

      return string.Empty;
    }

    /// <summary>
    /// Compares against the two Bluetooth protocol ids; any other id gives Unknown, never null.
    /// </summary>
    private static ConnectionKindEnum? MapConnectionKind(Guid protocolId)
    {
      if (protocolId == Guid.Parse(DEVICE_UUIDS.BtClassicProtocolId))
        return ConnectionKindEnum.Classic;

      if (protocolId == Guid.Parse(DEVICE_UUIDS.BtLeProtocolId))
        return ConnectionKindEnum.Ble;

      return ConnectionKindEnum.Unknown;
    }

    /// <summary>
    /// Returns the first value that is neither null nor empty; whitespace counts as a value.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
      foreach (var value in values)
      {
        if (!string.IsNullOrEmpty(value))
          return value;
      }

      return string.Empty;
    }
  }
}
