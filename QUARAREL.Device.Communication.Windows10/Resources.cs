/*
 * Holds the Bluetooth operation catalog used for device protocols, with a built-in default and a
 * replaceable Catalog property. Each lookup reads Catalog at call time and falls back to
 * DefaultCatalog when it is null, so an assigned catalog takes effect on the next call. Protocol
 * names key the endpoint and member lists. TryGetCharacteristicUuids goes the other way, from a
 * service UUID to its characteristics. MatchesDiscovery filters scan results by advertised service
 * or broadcast name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUARAREL.Device.Catalog;

namespace QUARAREL.Device.Communication.Windows10
{
  public static class Resources
  {
    /// <summary>
    /// Built-in catalog; its Protocols and ProtocolMembers dictionaries compare keys ignoring case,
    /// so "DCCP1" finds the dccp1 entries.
    /// </summary>
    private static readonly BluetoothOperationCatalog DefaultCatalog = new()
    {
      SchemaVersion = 1,
      Updated = 1775592221,
      SourceSchemaVersion = 3,
      SourceUpdated = 1775592221,
      Protocols = new Dictionary<string, List<CompactBluetoothEndpoint>>(StringComparer.OrdinalIgnoreCase)
      {
        [ProtocolDccp1] =
        [
          new CompactBluetoothEndpoint
          {
            // This endpoint reads and writes through one characteristic, while the other two
            // endpoints use separate ones.
            Name = "primary",
            ServiceUuid = "FE25C237-0ECE-443C-B0AA-E02033E7029D",
            WriteCharacteristicUuid = "27B7570B-359E-45A3-91BB-CF7E70049BD2",
            ReadCharacteristicUuid = "27B7570B-359E-45A3-91BB-CF7E70049BD2"
          }
        ],
        [ProtocolDccp2] =
        [
          new CompactBluetoothEndpoint
          {
            Name = "primary",
            ServiceUuid = "1AA44039-1667-4B29-87CC-DFECAAF31D97",
            WriteCharacteristicUuid = "E8460ACD-E525-477D-BC50-C743E08D23F4",
            ReadCharacteristicUuid = "CD5683D6-EB69-4012-9E5B-9083E419CEF2"
          }
        ],
        [ProtocolDccp2Storm] =
        [
          new CompactBluetoothEndpoint
          {
            Name = "primary",
            ServiceUuid = "259B6906-9943-4309-835B-E38D0A96D82D",
            WriteCharacteristicUuid = "E6B8695F-3047-457B-9EF2-A628DF628448",
            ReadCharacteristicUuid = "1166FF2C-B102-46A9-964A-BC38669FA19A"
          }
        ]
      },
      ProtocolMembers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
      {
        [ProtocolDccp1] =
        [
          "Predator",
          "NERD",
          "NERD 2",
          "Perdix",
          "Perdix 2",
          "Perdix AI",
          "Peregrine",
          "Peregrine TX",
          "Petrel",
          "Petrel 2",
          "Petrel 3",
          "Teric",
          "Tern",
          "Tern TX",
          "Shearwater Device"
        ],
        [ProtocolDccp2] = ["Perdix 3"],
        [ProtocolDccp2Storm] = ["Storm"]
      },
      Discovery = new CompactDiscoveryDefinition
      {
        Services =
        [
          "FE25C237-0ECE-443C-B0AA-E02033E7029D",
          "1AA44039-1667-4B29-87CC-DFECAAF31D97",
          "259B6906-9943-4309-835B-E38D0A96D82D"
        ],
        DeviceBroadcastNames =
        [
          "Predator",
          "Petrel",
          "Petrel 2",
          "Petrel 3",
          "Perdix",
          "Perdix AI",
          "Perdix 2",
          "Perdix 3",
          "Peregrine",
          "Peregrine TX",
          "NERD",
          "NERD 2",
          "Teric",
          "Tern",
          "Tern TX",
          "Storm"
        ]
      }
    };

    /// <summary>
    /// Because these are constants, DefaultCatalog's initializer above can use them even though
    /// they are declared later.
    /// </summary>
    public const string ProtocolDccp1 = "dccp1";
    public const string ProtocolDccp2 = "dccp2";
    public const string ProtocolDccp2Storm = "dccp2_storm";

    /// <summary>
    /// Setting this to null restores the built-in default for every lookup.
    /// </summary>
    public static BluetoothOperationCatalog Catalog { get; set; }

    /// <summary>
    /// Always serializes the built-in default and ignores any assigned Catalog.
    /// </summary>
    public static string GetDefaultCatalogJson()
    {
      return CatalogLib.SerializeBluetoothOperationCatalog(DefaultCatalog);
    }

    /// <summary>
    /// A missing protocol, or a null map or list, yields an empty list rather than null.
    /// </summary>
    public static IReadOnlyList<CompactBluetoothEndpoint> GetProtocolEndpoints(string protocolName)
    {
      var catalog = Catalog ?? DefaultCatalog;
      return catalog.Protocols != null && catalog.Protocols.TryGetValue(protocolName, out var endpoints) && endpoints != null
        ? endpoints
        : [];
    }

    /// <summary>
    /// Entries whose ServiceUuid fails to parse are dropped, so this list can be shorter than the
    /// endpoint list.
    /// </summary>
    public static IReadOnlyList<Guid> GetProtocolServiceUuids(string protocolName)
    {
      return GetProtocolEndpoints(protocolName)
        .Select(endpoint => Guid.TryParse(endpoint.ServiceUuid, out var uuid) ? uuid : Guid.Empty)
        .Where(serviceUuid => serviceUuid != Guid.Empty)
        .ToList();
    }

    public static IReadOnlyList<string> GetProtocolMemberNames(string protocolName)
    {
      var catalog = Catalog ?? DefaultCatalog;
      return catalog.ProtocolMembers != null && catalog.ProtocolMembers.TryGetValue(protocolName, out var members) && members != null
        ? members
        : [];
    }

    /// <summary>
    /// Scans every endpoint of every protocol and returns the first whose service UUID equals
    /// serviceUuid; both outs are Guid.Empty when none matches.
    /// </summary>
    public static bool TryGetCharacteristicUuids(Guid serviceUuid, out Guid readCharacteristicUuid, out Guid writeCharacteristicUuid)
    {
      var catalog = Catalog ?? DefaultCatalog;
      foreach (var endpoints in catalog.Protocols.Values)
      {
        foreach (var endpoint in endpoints)
        {
          if (!Guid.TryParse(endpoint.ServiceUuid, out var endpointServiceUuid) || endpointServiceUuid != serviceUuid)
            continue;

          // Guid.Parse throws on a string that does not parse, so a matched endpoint needs valid
          // characteristic UUIDs.
          readCharacteristicUuid = Guid.Parse(endpoint.ReadCharacteristicUuid);
          writeCharacteristicUuid = Guid.Parse(endpoint.WriteCharacteristicUuid);
          return true;
        }
      }

      readCharacteristicUuid = Guid.Empty;
      writeCharacteristicUuid = Guid.Empty;
      return false;
    }

    /// <summary>
    /// A scanned device passes when either its service UUID or its broadcast name is listed.
    /// </summary>
    public static bool MatchesDiscovery(string serviceUuid, string deviceName)
    {
      var discovery = (Catalog ?? DefaultCatalog).Discovery;
      if (discovery == null)
      {
        // With no discovery section, or with both lists empty below, every device passes.
        return true;
      }

      var services = discovery.Services ?? [];
      var names = discovery.DeviceBroadcastNames ?? [];
      if (services.Count == 0 && names.Count == 0)
        return true;

      // The UUID is compared as text ignoring case, so a braced form such as "{...}" does not
      // match the bare entries.
      if (!string.IsNullOrWhiteSpace(serviceUuid) &&
          services.Any(service => string.Equals(service, serviceUuid, StringComparison.OrdinalIgnoreCase)))
      {
        return true;
      }

      // Names must match in full, so a broadcast name with extra characters appended does not
      // match.
      if (!string.IsNullOrWhiteSpace(deviceName) &&
          names.Any(name => string.Equals(name, deviceName, StringComparison.OrdinalIgnoreCase)))
      {
        return true;
      }

      return false;
    }
  }
}
