/*
 * Reads a device catalog from JSON and answers lookups against it: which protocol a Bluetooth
 * device speaks, found by advertised service UUID or by broadcast name, and whether a product
 * supports a capability at a given firmware version. It can also reduce the full catalog to a
 * compact Bluetooth operation catalog that keeps only protocol endpoints, protocol membership and
 * discovery filters, and write that out as JSON plus a C# verbatim-string constant. Lookups on
 * both forms take the same route: a service UUID is matched against endpoints first, and only then
 * is the broadcast name matched against protocol membership lists. Loading a full catalog copies
 * its missing_default flag into a static field, and per-device capability checks fall back on that
 * field, so their answers depend on which catalog was loaded last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace QUARAREL.Device.Catalog
{
    /// <summary>
    /// One capability rule for a device. In IsSupported, Supported set to false rejects outright,
    /// while a null Supported counts as allowed. Version is an inclusive lower bound on firmware
    /// and MaxVersion an inclusive upper bound; either one may be absent.
    /// </summary>
    public class Capability
    {
        [JsonProperty("supported")] public bool? Supported { get; set; }
        [JsonProperty("version")] public int? Version { get; set; }
        [JsonProperty("max_version")] public int? MaxVersion { get; set; }
        [JsonProperty("notes")] public string Notes { get; set; } = string.Empty;
    }


    /// <summary>
    /// A language entry, stored in the catalog's language map under a string key.
    /// </summary>
    public class LanguageInfo
    {
        [JsonProperty("id")] public int? Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;
        [JsonProperty("notes")] public string Notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Adds nothing to LanguageInfo; it deserializes the same three fields.
    /// </summary>
    public class Langauge : LanguageInfo
    {
    }

    /// <summary>
    /// A protocol entry in the full catalog, keyed by protocol name in Catalog.Protocols. Only its
    /// Bluetooth transport list is read when building the compact form and when matching service
    /// UUIDs.
    /// </summary>
    public class ProtocolDevice
    {
        [JsonProperty("transport")] public ProtocolTransportDefinition Transport { get; set; } = new ProtocolTransportDefinition();
    }

    public class ProtocolTransportDefinition
    {
        [JsonProperty("bluetooth")] public List<ProtocolBluetoothInfo> Bluetooth { get; set; } = new List<ProtocolBluetoothInfo>();
    }

    /// <summary>
    /// One Bluetooth endpoint of a protocol. When compacted, Id becomes the endpoint Name, with
    /// Channel as the second choice and "primary" as the last.
    /// </summary>
    public class ProtocolBluetoothInfo
    {
        [JsonProperty("id")] public string Id { get; set; } = string.Empty;
        [JsonProperty("channel")] public string Channel { get; set; } = string.Empty;
        [JsonProperty("service_uuid")] public string ServiceUuid { get; set; } = string.Empty;
        [JsonProperty("write_characteristic_uuid")] public string WriteCharacteristicUuid { get; set; } = string.Empty;
        [JsonProperty("read_characteristic_uuid")] public string ReadCharacteristicUuid { get; set; } = string.Empty;
    }

    // Canonical behaviour IDs
    public static class DeviceBehaviour
    {
        /// <summary>
        /// ManifestGate and ManifestGateFixed hold the same string, so either one selects the same
        /// dictionary entry.
        /// </summary>
        public const string ManifestGate = "manifest_gate";
        public const string TankPressure = "tank_pressure";
        public const string EnableAiButton = "enable_ai_button";
        public const string KeepAlive = "keep_alive";
        public const string ManifestGateFixed = "manifest_gate";
    }

    /// <summary>
    /// Per-product entry in Catalog.Devices, keyed by product name. Of its fields, only
    /// CapabilityOverrides is read here, by IsSupported. A capability id absent from it falls back
    /// to the static MissingDefault.
    /// </summary>
    public class DeviceInfo
    {
        [JsonProperty("product_name")] public string ProductName { get; set; } = string.Empty;
        [JsonProperty("product_id")] public int ProductId { get; set; }
        [JsonProperty("fwids")] public List<string> FWIDs { get; set; } = new List<string>();
        [JsonProperty("image_url")] public string ImageUrl { get; set; } = string.Empty;
        [JsonProperty("support_url")] public string SupportUrl { get; set; } = string.Empty;
        /// <summary>
        /// Keyed by string; this code never reads it.
        /// </summary>
        [JsonProperty("model_number")] public Dictionary<string, ModelNumberInfo> ModelNumber { get; set; } = new();
        [JsonProperty("capability_overrides")] public Dictionary<string, Capability> CapabilityOverrides { get; set; } = new();
    }

    public class ModelNumberInfo
    {
        [JsonProperty("id")] public string Id { get; set; } = string.Empty;
        [JsonProperty("product_name")] public string ProductName { get; set; } = string.Empty;
        [JsonProperty("image_url")] public string ImageUrl { get; set; } = string.Empty;
        [JsonProperty("support_url")] public string SupportUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// A named command. Args maps argument names to strings, which this code passes through without
    /// interpreting.
    /// </summary>
    public class CommandDefinition
    {
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;
        [JsonProperty("description")] public string Description { get; set; } = string.Empty;
        [JsonProperty("args")] public Dictionary<string, string> Args { get; set; } = new();
    }

    /// <summary>
    /// How devices are found during scanning. BuildCompactDiscovery merges its transport filters
    /// and copies its signal rules into CompactDiscoveryDefinition.
    /// </summary>
    public class DiscoveryDefinition
    {
        [JsonProperty("transport")] public DiscoveryTransportDefinition Transport { get; set; } = new DiscoveryTransportDefinition();
        [JsonProperty("signal")] public DiscoverySignalDefinition Signal { get; set; } = new DiscoverySignalDefinition();
    }

    public class DiscoverySignalDefinition
    {
        [JsonProperty("rssi")] public DiscoveryRssiDefinition Rssi { get; set; } = new DiscoveryRssiDefinition();
    }

    public class DiscoveryRssiDefinition
    {
        /// <summary>
        /// Thresholds arrive as plain ints. A missing JSON object leaves the initializer's instance
        /// in place, so both values read 0.
        /// </summary>
        [JsonProperty("thresholds")] public DiscoveryRssiThresholdDefinition Thresholds { get; set; } = new DiscoveryRssiThresholdDefinition();
        /// <summary>
        /// Named RSSI ranges; each zone is copied field by field into the compact form.
        /// </summary>
        [JsonProperty("zones")] public Dictionary<string, DiscoveryRssiZoneDefinition> Zones { get; set; } = new();
    }

    public class DiscoveryRssiThresholdDefinition
    {
        [JsonProperty("enter_dbm")] public int EnterDbm { get; set; }
        [JsonProperty("exit_dbm")] public int ExitDbm { get; set; }
    }

    public class DiscoveryRssiZoneDefinition
    {
        [JsonProperty("min")] public int Min { get; set; }
        [JsonProperty("max")] public int Max { get; set; }
    }
    
    public class DiscoveryTransportDefinition
    {
        [JsonProperty("bluetooth")] public DiscoveryBluetoothDefinition Bluetooth { get; set; } = new DiscoveryBluetoothDefinition();
    }

    public class DiscoveryBluetoothDefinition
    {
        /// <summary>
        /// Each filter has its own service and name lists. The compact form merges every filter
        /// into one deduplicated pair of lists, so any grouping between a filter's services and its
        /// names is lost.
        /// </summary>
        [JsonProperty("filters")] public List<DiscoveryFilterDefinition> Filters { get; set; } = new List<DiscoveryFilterDefinition>();
    }

    public class DiscoveryFilterDefinition
    {
        [JsonProperty("services")] public List<string> Services { get; set; } = new List<string>();
        [JsonProperty("device_broadcast_names")] public List<string> DeviceBroadcastNames { get; set; } = new List<string>();
    }

    /// <summary>
    /// Compact form produced by BuildBluetoothOperationCatalog. SchemaVersion describes this form,
    /// and the Source fields record the full catalog it came from. Protocols maps each protocol
    /// name straight to its endpoint list, without the transport nesting of the full catalog.
    /// </summary>
    public class BluetoothOperationCatalog
    {
        [JsonProperty("schema_version")] public int SchemaVersion { get; set; }
        /// <summary>
        /// When built, Updated and SourceUpdated both receive the full catalog's Updated value.
        /// </summary>
        [JsonProperty("updated")] public long Updated { get; set; }
        [JsonProperty("source_schema_version")] public int SourceSchemaVersion { get; set; }
        [JsonProperty("source_updated")] public long SourceUpdated { get; set; }
        [JsonProperty("protocols")] public Dictionary<string, List<CompactBluetoothEndpoint>> Protocols { get; set; } = new Dictionary<string, List<CompactBluetoothEndpoint>>();
        [JsonProperty("protocol_members")] public Dictionary<string, List<string>> ProtocolMembers { get; set; } = new Dictionary<string, List<string>>();
        [JsonProperty("discovery")] public CompactDiscoveryDefinition Discovery { get; set; } = new CompactDiscoveryDefinition();
    }

    /// <summary>
    /// Flattened ProtocolBluetoothInfo. Name is filled by FirstNonEmpty, so in a built catalog it
    /// is never blank.
    /// </summary>
    public class CompactBluetoothEndpoint
    {
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;
        [JsonProperty("service_uuid")] public string ServiceUuid { get; set; } = string.Empty;
        [JsonProperty("write_characteristic_uuid")] public string WriteCharacteristicUuid { get; set; } = string.Empty;
        [JsonProperty("read_characteristic_uuid")] public string ReadCharacteristicUuid { get; set; } = string.Empty;
    }

    /// <summary>
    /// Services and DeviceBroadcastNames are the union of every discovery filter of the full
    /// catalog. Blank entries and case-insensitive duplicates are dropped, and the first spelling
    /// seen is the one kept.
    /// </summary>
    public class CompactDiscoveryDefinition
    {
        [JsonProperty("services")] public List<string> Services { get; set; } = new List<string>();
        [JsonProperty("device_broadcast_names")] public List<string> DeviceBroadcastNames { get; set; } = new List<string>();
        [JsonProperty("signal")] public CompactDiscoverySignalDefinition Signal { get; set; } = new CompactDiscoverySignalDefinition();
    }

    public class CompactDiscoverySignalDefinition
    {
        [JsonProperty("rssi")] public CompactDiscoveryRssiDefinition Rssi { get; set; } = new CompactDiscoveryRssiDefinition();
    }

    public class CompactDiscoveryRssiDefinition
    {
        [JsonProperty("thresholds")] public DiscoveryRssiThresholdDefinition Thresholds { get; set; } = new DiscoveryRssiThresholdDefinition();
        [JsonProperty("zones")] public Dictionary<string, DiscoveryRssiZoneDefinition> Zones { get; set; } = new();
    }

    /// <summary>
    /// Root of the full device catalog JSON. Protocols holds endpoint definitions keyed by protocol
    /// name, and ProtocolMembers maps each protocol name to the product or broadcast names that use
    /// it.
    /// </summary>
    public class Catalog
    {
        [JsonProperty("schema_version")] public int SchemaVersion { get; set; }
        [JsonProperty("updated")] public long Updated { get; set; }
        /// <summary>
        /// LoadFromJson copies this into CatalogLib.MissingDefault. The static IsSupported overload
        /// also returns it for unknown products.
        /// </summary>
        [JsonProperty("missing_default")] public bool MissingDefault { get; set; }
        [JsonProperty("notes")] public string Notes { get; set; } = string.Empty;
        [JsonProperty("protocols")] public Dictionary<string, ProtocolDevice> Protocols { get; set; } = new Dictionary<string, ProtocolDevice>();
        [JsonProperty("protocol_members")] public Dictionary<string, List<string>> ProtocolMembers { get; set; } = new Dictionary<string, List<string>>();
        [JsonProperty("discovery")] public DiscoveryDefinition Discovery { get; set; } = new DiscoveryDefinition();
        [JsonProperty("language")] public Dictionary<string, LanguageInfo> Language { get; set; } = new();
        [JsonProperty("commands")] public Dictionary<string, CommandDefinition> Commands { get; set; } = new();
        [JsonProperty("behaviours")] public Dictionary<string, Capability> Behaviours { get; set; } = new();
        [JsonProperty("devices")] public Dictionary<string, DeviceInfo> Devices { get; set; } = new();
    }

    public static class CatalogLib
    {
        /// <summary>
        /// Default answer of the DeviceInfo capability check when the device or capability has no
        /// override. It starts as true, and each successful LoadFromJson overwrites it with the
        /// loaded catalog's missing_default, so the last catalog loaded decides it for all callers.
        /// </summary>
        public static bool MissingDefault = true;

        /// <summary>
        /// Only file read errors are wrapped here, in a message carrying the path. Parse errors
        /// come from LoadBluetoothOperationCatalogFromJson with their own message.
        /// </summary>
        public static BluetoothOperationCatalog LoadBluetoothOperationCatalog(string path)
        {
            string raw;
            try
            {
                raw = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to load Bluetooth operation catalog at path[{path}]\nError: {ex.Message}");
            }

            return LoadBluetoothOperationCatalogFromJson(raw);
        }

        public static BluetoothOperationCatalog LoadBluetoothOperationCatalogFromJson(string json)
        {
            try
            {
                // JsonConvert returns null for input such as the literal null, which is why the
                // explicit check follows.
                var pack = JsonConvert.DeserializeObject<BluetoothOperationCatalog>(json);
                if (pack == null)
                {
                    throw new Exception("Bluetooth operation catalog deserialized as null.");
                }

                return pack;
            }
            catch (Exception ex)
            {
                // Also catches the null-result exception thrown just above. The rethrown message
                // embeds the whole input JSON after the original error text.
                throw new Exception($"Parse failure\nError: {ex.Message}\n{json}");
            }
        }

        public static string SerializeBluetoothOperationCatalog(BluetoothOperationCatalog pack)
        {
            return JsonConvert.SerializeObject(pack, Formatting.Indented);
        }

        /// <summary>
        /// The catalog must not be null, since its members are read directly. SchemaVersion is
        /// fixed at 1 for the compact form. Language, commands, behaviours, devices, notes and
        /// missing_default are not carried over. The membership map is deep-copied so that changes
        /// to the result do not reach the source catalog.
        /// </summary>
        public static BluetoothOperationCatalog BuildBluetoothOperationCatalog(Catalog catalog)
        {
            return new BluetoothOperationCatalog
            {
                SchemaVersion = 1,
                Updated = catalog.Updated,
                SourceSchemaVersion = catalog.SchemaVersion,
                SourceUpdated = catalog.Updated,
                ProtocolMembers = CloneProtocolDeviceMap(catalog.ProtocolMembers),
                Protocols = BuildCompactProtocols(catalog.Protocols),
                Discovery = BuildCompactDiscovery(catalog.Discovery)
            };
        }

        public static string BuildBluetoothOperationCatalogJson(Catalog catalog)
        {
            return SerializeBluetoothOperationCatalog(BuildBluetoothOperationCatalog(catalog));
        }

        /// <summary>
        /// Returns the compact JSON wrapped as a private const declaration named DEFAULT_JSON,
        /// ready to paste into a class body.
        /// </summary>
        public static string BuildBluetoothOperationCatalogCSharpDefault(Catalog catalog)
        {
            var json = BuildBluetoothOperationCatalogJson(catalog);
            return BuildCSharpJsonConstant("DEFAULT_JSON", json);
        }

        /// <summary>
        /// Writes two files: the indented compact JSON to outputPath, and the DEFAULT_JSON snippet
        /// beside it under the name from GetCSharpDefaultOutputPath. The JSON is built once and
        /// shared by both. Load also resets the static MissingDefault as a side effect, and any
        /// load or parse error is thrown before either file is written.
        /// </summary>
        public static void GenerateBluetoothOperationCatalogFile(string catalogPath, string outputPath)
        {
            var catalog = Load(catalogPath);
            var json = BuildBluetoothOperationCatalogJson(catalog);
            var csharp = BuildCSharpJsonConstant("DEFAULT_JSON", json);

            File.WriteAllText(outputPath, json);
            File.WriteAllText(GetCSharpDefaultOutputPath(outputPath), csharp);
        }

        private static Dictionary<string, List<CompactBluetoothEndpoint>> BuildCompactProtocols(Dictionary<string, ProtocolDevice> protocols)
        {
            // The result is case-insensitive, so lookups by protocol key on a freshly built
            // catalog ignore case. Source keys that differ only by case collapse into one entry,
            // and the last one enumerated wins.
            var result = new Dictionary<string, List<CompactBluetoothEndpoint>>(StringComparer.OrdinalIgnoreCase);
            if (protocols == null)
            {
                return result;
            }

            foreach (var pair in protocols)
            {
                var endpoints = new List<CompactBluetoothEndpoint>();
                // A protocol with no Bluetooth transport still gets an entry, holding an empty
                // endpoint list, so the key stays present.
                if (pair.Value != null && pair.Value.Transport != null && pair.Value.Transport.Bluetooth != null)
                {
                    foreach (var item in pair.Value.Transport.Bluetooth)
                    {
                        if (item == null)
                        {
                            continue;
                        }

                        // Example: an item with Id "" and Channel "ctrl" becomes an endpoint named
                        // "ctrl". The UUID strings are copied as they are, even when empty.
                        endpoints.Add(new CompactBluetoothEndpoint
                        {
                            Name = FirstNonEmpty(item.Id, item.Channel),
                            ServiceUuid = item.ServiceUuid,
                            WriteCharacteristicUuid = item.WriteCharacteristicUuid,
                            ReadCharacteristicUuid = item.ReadCharacteristicUuid
                        });
                    }
                }

                result[pair.Key] = endpoints;
            }

            return result;
        }

        private static CompactDiscoveryDefinition BuildCompactDiscovery(DiscoveryDefinition discovery)
        {
            // A null discovery yields empty lists and zero thresholds, not null.
            var result = new CompactDiscoveryDefinition();
            if (discovery == null)
            {
                return result;
            }

            if (discovery.Signal != null && discovery.Signal.Rssi != null)
            {
                // A missing Thresholds object yields 0 dBm for both values. If Signal or Rssi
                // itself is missing, this block is skipped and both values also stay 0.
                result.Signal.Rssi.Thresholds.EnterDbm = discovery.Signal.Rssi.Thresholds == null ? 0 : discovery.Signal.Rssi.Thresholds.EnterDbm;
                result.Signal.Rssi.Thresholds.ExitDbm = discovery.Signal.Rssi.Thresholds == null ? 0 : discovery.Signal.Rssi.Thresholds.ExitDbm;
                if (discovery.Signal.Rssi.Zones != null)
                {
                    foreach (var zonePair in discovery.Signal.Rssi.Zones)
                    {
                        // Null zone values are skipped, so the zone name is absent from the result
                        // rather than mapped to null.
                        if (zonePair.Value == null)
                        {
                            continue;
                        }

                        result.Signal.Rssi.Zones[zonePair.Key] = new DiscoveryRssiZoneDefinition
                        {
                            Min = zonePair.Value.Min,
                            Max = zonePair.Value.Max
                        };
                    }
                }
            }

            if (discovery.Transport != null && discovery.Transport.Bluetooth != null && discovery.Transport.Bluetooth.Filters != null)
            {
                foreach (var filter in discovery.Transport.Bluetooth.Filters)
                {
                    if (filter == null)
                    {
                        continue;
                    }

                    if (filter.Services != null)
                    {
                        foreach (var service in filter.Services)
                        {
                            // Contains with OrdinalIgnoreCase is a linear scan, making the merge
                            // quadratic in list size. For example, "ABCD" followed by "abcd" keeps
                            // only "ABCD".
                            if (!string.IsNullOrWhiteSpace(service) && !result.Services.Contains(service, StringComparer.OrdinalIgnoreCase))
                            {
                                result.Services.Add(service);
                            }
                        }
                    }

                    if (filter.DeviceBroadcastNames != null)
                    {
                        foreach (var deviceBroadcastName in filter.DeviceBroadcastNames)
                        {
                            if (!string.IsNullOrWhiteSpace(deviceBroadcastName) && !result.DeviceBroadcastNames.Contains(deviceBroadcastName, StringComparer.OrdinalIgnoreCase))
                            {
                                result.DeviceBroadcastNames.Add(deviceBroadcastName);
                            }
                        }
                    }
                }
            }

            return result;
        }

        private static string GetCSharpDefaultOutputPath(string outputPath)
        {
            // Path.GetDirectoryName can return null, for instance for a root path; empty is used
            // then, so Path.Combine produces a bare file name.
            var directory = Path.GetDirectoryName(outputPath);
            if (directory == null)
            {
                directory = string.Empty;
            }

            var fileName = Path.GetFileNameWithoutExtension(outputPath);
            // Example: "out/pack.json" becomes "out/pack.default.cs.txt"; only the last extension
            // is replaced.
            return Path.Combine(directory, fileName + ".default.cs.txt");
        }

        private static string BuildCSharpJsonConstant(string constantName, string json)
        {
            // Inside a C# verbatim string, a quote is written as two quotes. For example, {"a":1}
            // becomes {""a"":1}. A null json gives an empty constant.
            var escaped = (json ?? string.Empty).Replace("\"", "\"\"");
            // The literal opens with a line break, so the constant's value begins with
            // Environment.NewLine ahead of the JSON.
            return "private const string " + constantName + " = @\"" + Environment.NewLine + escaped + "\";" + Environment.NewLine;
        }

        /// <summary>
        /// Scans every protocol's endpoints for one whose ServiceUuid equals the argument, ignoring
        /// case. On a hit it returns the protocol's whole endpoint list, not the single matching
        /// endpoint. If several protocols share the UUID, the first one enumerated wins. Blank
        /// UUIDs never match.
        /// </summary>
        public static bool GetProtocolByServiceUUID(this BluetoothOperationCatalog pack, string serviceUuid, out List<CompactBluetoothEndpoint>? protocolEndpoints)
        {
            protocolEndpoints = null;
            if (pack == null || pack.Protocols == null || string.IsNullOrWhiteSpace(serviceUuid))
            {
                return false;
            }

            foreach (var endpoints in pack.Protocols.Values)
            {
                if (endpoints == null)
                {
                    continue;
                }

                var match = endpoints.FirstOrDefault(x => x != null && !string.IsNullOrEmpty(x.ServiceUuid) && x.ServiceUuid.Equals(serviceUuid, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    protocolEndpoints = endpoints;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the name to a protocol key through ProtocolMembers, then looks the key up in
        /// Protocols. That second lookup uses the Protocols dictionary's own key comparer. A name
        /// listed under a key with no Protocols entry returns false.
        /// </summary>
        public static bool GetProtocolByProductName(this BluetoothOperationCatalog pack, string productName, out List<CompactBluetoothEndpoint>? protocolEndpoints)
        {
            protocolEndpoints = null;
            if (pack == null || pack.ProtocolMembers == null || pack.Protocols == null)
            {
                return false;
            }

            var protocolKey = FindProtocolKeyForName(pack.ProtocolMembers, productName);
            if (string.IsNullOrWhiteSpace(protocolKey))
            {
                return false;
            }

            if (!pack.Protocols.TryGetValue(protocolKey, out var endpoints))
            {
                return false;
            }

            protocolEndpoints = endpoints;
            return true;
        }

        /// <summary>
        /// Service UUID matching takes precedence. The broadcast name is tried only when no
        /// endpoint advertises that UUID, and it is treated as a product name in the membership
        /// lists.
        /// </summary>
        public static bool GetProtocolByFallback(this BluetoothOperationCatalog pack, string serviceUuid, string broadCastName, out List<CompactBluetoothEndpoint>? protocolEndpoints)
        {
            if (GetProtocolByServiceUUID(pack, serviceUuid, out protocolEndpoints))
            {
                return true;
            }

            if (GetProtocolByProductName(pack, broadCastName, out protocolEndpoints))
            {
                return true;
            }

            protocolEndpoints = null;
            return false;
        }

        /// <summary>
        /// Same wrapping as LoadBluetoothOperationCatalog: read failures report the path, and
        /// parsing is delegated to LoadFromJson.
        /// </summary>
        public static Catalog Load(string path)
        {
            string raw;
            try
            {
                raw = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to load device catalog at path[{path}]\nError: {ex.Message}");
            }

            return LoadFromJson(raw);
        }

        public static Catalog LoadFromJson(string json)
        {
            try
            {
                var catalog = JsonConvert.DeserializeObject<Catalog>(json);
                if (catalog == null)
                {
                    throw new Exception("Catalog deserialized as null.");
                }

                // Set only after a successful, non-null parse, so a failed load leaves the
                // previous default in place.
                MissingDefault = catalog.MissingDefault;
                return catalog;
            }
            catch (Exception ex)
            {
                throw new Exception($"Parse failure\nError: {ex.Message}\n{json}");
            }
        }

        /// <summary>
        /// Returns true only for an exact key match under the Devices dictionary's comparer.
        /// Otherwise, if the fixed fallback key below exists, info receives that entry while the
        /// method still returns false, so callers must check the return value and not just info.
        /// </summary>
        public static bool GetDeviceInfoWithName(this Catalog catalog, string productName, out DeviceInfo? info)
        {
            info = null;
            if (catalog == null || catalog.Devices == null)
            {
                return false;
            }

            if (catalog.Devices.TryGetValue(productName, out var found))
            {
                info = found;
                return true;
            }

            if(catalog.Devices.TryGetValue("Shearwater Device", out found))
            {
                info = found;
            }

            return false;
        }

        /// <summary>
        /// Checks run in this order: missing override, explicit false, upper bound, then lower
        /// bound. Example with Version 3 and MaxVersion 5: firmware 4 gives true, 6 gives false and
        /// 2 gives false. An override with all fields null gives true, whatever MissingDefault
        /// holds.
        /// </summary>
        public static bool IsSupported(this DeviceInfo info, string capabilityId, int fwVersion)
        {
            if (info == null || info.CapabilityOverrides == null)
            {
                // Uses the static MissingDefault, not a catalog's own flag, because a DeviceInfo
                // has no link back to its catalog.
                return MissingDefault;
            }

            if (!info.CapabilityOverrides.TryGetValue(capabilityId, out var cap))
            {
                return MissingDefault;
            }

            if (cap.Supported == false)
            {
                return false;
            }

            if (cap.MaxVersion.HasValue)
            {
                if (fwVersion > cap.MaxVersion.Value)
                {
                    return false;
                }                
            }

            if (cap.Version.HasValue)
            {
                if (fwVersion < cap.Version.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Takes its default from this catalog's MissingDefault for an unknown product, but returns
        /// true when the catalog or its Devices map is null. A known product without the capability
        /// falls through to the static MissingDefault instead.
        /// </summary>
        public static bool IsSupported(Catalog catalog, string productName, string capabilityId, int fwVersion)
        {
            if (catalog == null || catalog.Devices == null)
            {
                return true;
            }

            if (catalog.Devices.TryGetValue(productName, out var info))
            {
                return IsSupported(info, capabilityId, fwVersion);
            }

            return catalog.MissingDefault;
        }

        /// <summary>
        /// Full-catalog counterpart of the compact overload. It resolves the name through
        /// ProtocolMembers and returns the whole ProtocolDevice, not an endpoint list.
        /// </summary>
        public static bool GetProtocolByProductName(this Catalog catalog, string productName, out ProtocolDevice? protocolDevice)
        {
            protocolDevice = null;
            if (catalog == null || catalog.ProtocolMembers == null || catalog.Protocols == null)
            {
                return false;
            }

            var protocolKey = FindProtocolKeyForName(catalog.ProtocolMembers, productName);
            if (string.IsNullOrWhiteSpace(protocolKey))
            {
                return false;
            }

            if (!catalog.Protocols.TryGetValue(protocolKey, out var found))
            {
                return false;
            }

            protocolDevice = found;
            return true;
        }


        /// <summary>
        /// Returns the first protocol enumerated that has any Bluetooth endpoint whose ServiceUuid
        /// matches, ignoring case. Protocols without a Bluetooth transport are skipped rather than
        /// treated as a failure.
        /// </summary>
        public static bool GetProtocolByServiceUUID(this Catalog catalog, string serviceUuid, out ProtocolDevice? protocolDevice)
        {
            protocolDevice = null;
            if (catalog == null || catalog.Protocols == null || string.IsNullOrWhiteSpace(serviceUuid))
            {
                return false;
            }

            foreach (var protocolDefinition in catalog.Protocols.Values)
            {
                if (protocolDefinition == null || protocolDefinition.Transport == null || protocolDefinition.Transport.Bluetooth == null)
                {
                    continue;
                }

                var match = protocolDefinition.Transport.Bluetooth.FirstOrDefault(x => x != null && !string.IsNullOrEmpty(x.ServiceUuid) && x.ServiceUuid.Equals(serviceUuid, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    protocolDevice = protocolDefinition;                  
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Same precedence as the compact overload: service UUID first, then the broadcast name
        /// matched against protocol membership.
        /// </summary>
        public static bool GetProtocolByFallback(this Catalog catalog, string serviceUuid, string broadCastName, out ProtocolDevice? protocolDevice)
        {
            if(GetProtocolByServiceUUID(catalog, serviceUuid, out protocolDevice))
            {
                return true;
            }
            if (GetProtocolByProductName(catalog, broadCastName, out protocolDevice))
            {
                return true;
            }
            protocolDevice= null;
            return false;
        }

        /// <summary>
        /// Builds new lists so that the compact catalog shares no mutable lists with the source. A
        /// null member list becomes an empty one, and the clone's keys are case-insensitive.
        /// </summary>
        private static Dictionary<string, List<string>> CloneProtocolDeviceMap(Dictionary<string, List<string>> source)
        {
            var clone = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (source == null)
            {
                return clone;
            }

            foreach (var pair in source)
            {
                clone[pair.Key] = pair.Value == null ? new List<string>() : new List<string>(pair.Value);
            }

            return clone;
        }

        /// <summary>
        /// Returns the first protocol key enumerated whose member list contains the name, ignoring
        /// case. The empty string means no match, and callers test for it with IsNullOrWhiteSpace.
        /// A name listed under two protocols resolves to whichever is enumerated first.
        /// </summary>
        private static string FindProtocolKeyForName(Dictionary<string, List<string>> protocolDeviceMap, string productName)
        {
            if (protocolDeviceMap == null || string.IsNullOrWhiteSpace(productName))
            {
                return string.Empty;
            }

            foreach (var pair in protocolDeviceMap)
            {
                if (pair.Value == null)
                {
                    continue;
                }

                var match = pair.Value.Any(name => !string.IsNullOrWhiteSpace(name) && name.Equals(productName, StringComparison.OrdinalIgnoreCase));
                if (match)
                {
                    return pair.Key;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Whitespace-only values count as empty. Example: first "  " and second "aux" gives "aux",
        /// and both blank gives "primary".
        /// </summary>
        private static string FirstNonEmpty(string first, string second)
        {
            if (!string.IsNullOrWhiteSpace(first))
            {
                return first;
            }

            if (!string.IsNullOrWhiteSpace(second))
            {
                return second;
            }

            return "primary";
        }

    }
}
