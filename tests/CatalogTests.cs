/*
 * Tests the catalog library on one shared catalog text. It checks generating the compact Bluetooth
 * catalog file and its C# sidecar, and lookups by service UUID, product name and fallback on both
 * the full and the compact catalog. It also checks version-gated command support and the
 * exceptions the loaders raise. Each test parses the constant into its own catalog, and the file
 * test writes only inside a fresh temporary directory.
 */
using QUARAREL.Device.Catalog;
using Xunit;

public class CatalogTests
{
    /// <summary>
    /// Built to reach edge cases. alpha has a channel and an empty id, beta has only a service
    /// UUID, and empty has no transport. ghost has members but no protocol entry, only Unit One has
    /// a devices entry, and the discovery filters repeat a UUID and a name in other letter case
    /// beside a blank service.
    /// </summary>
    private const string FullCatalog = @"{
  ""schema_version"": 3, ""updated"": 1700000000, ""missing_default"": true,
  ""protocols"": {
    ""alpha"": { ""transport"": { ""bluetooth"": [ { ""id"": """", ""channel"": ""main"", ""service_uuid"": ""AAAA0001-0000-0000-0000-000000000000"",
      ""write_characteristic_uuid"": ""AAAA0002-0000-0000-0000-000000000000"", ""read_characteristic_uuid"": ""AAAA0003-0000-0000-0000-000000000000"" } ] } },
    ""beta"": { ""transport"": { ""bluetooth"": [ { ""service_uuid"": ""BBBB0001-0000-0000-0000-000000000000"" } ] } },
    ""empty"": { }
  },
  ""protocol_members"": { ""alpha"": [ ""Unit One"" ], ""beta"": [ ""Unit Two"" ], ""ghost"": [ ""Unit Three"" ] },
  ""discovery"": { ""transport"": { ""bluetooth"": { ""filters"": [
      { ""services"": [ ""AAAA0001-0000-0000-0000-000000000000"", "" "" ], ""device_broadcast_names"": [ ""Unit One"" ] },
      { ""services"": [ ""aaaa0001-0000-0000-0000-000000000000"" ], ""device_broadcast_names"": [ ""Unit Two"", ""UNIT ONE"" ] } ] } },
    ""signal"": { ""rssi"": { ""thresholds"": { ""enter_dbm"": -70, ""exit_dbm"": -80 }, ""zones"": { ""near"": { ""min"": -50, ""max"": 0 } } } } },
  ""devices"": {
    ""Unit One"": { ""product_id"": 1, ""capability_overrides"": {
      ""speed_boost"": { ""version"": 40, ""max_version"": 55 },
      ""enable_ai"": { ""supported"": false } } }
  }
}";

    [Fact]
    public void FullCatalogBuildsTheCompactCatalogAndItsSidecar()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var source = Path.Combine(dir, "catalog.json");
        File.WriteAllText(source, FullCatalog);
        var output = Path.Combine(dir, "bt.json");

        // Generation reads the source path and writes the output path; the sidecar is then
        // expected beside it, named from the output's base name plus .default.cs.txt, so bt.json
        // gives bt.default.cs.txt.
        CatalogLib.GenerateBluetoothOperationCatalogFile(source, output);

        var compact = CatalogLib.LoadBluetoothOperationCatalog(output);
        // The compact catalog carries its own schema version 1 and keeps the source's 3 in a
        // separate field.
        Assert.Equal(1, compact.SchemaVersion);
        Assert.Equal(3, compact.SourceSchemaVersion);
        Assert.Equal("main", compact.Protocols["alpha"][0].Name);
        // beta's transport entry has no channel, so its protocol entry is expected to take the
        // name primary.
        Assert.Equal("primary", compact.Protocols["beta"][0].Name);
        Assert.Empty(compact.Protocols["empty"]);
        // The two filters' service lists are expected to collapse to one UUID: the lowercase
        // repeat and the blank string are both dropped.
        Assert.Equal(new[] { "AAAA0001-0000-0000-0000-000000000000" }, compact.Discovery.Services);
        // Names merge in first-seen order, with UNIT ONE treated as the same name as Unit One.
        Assert.Equal(new[] { "Unit One", "Unit Two" }, compact.Discovery.DeviceBroadcastNames);
        Assert.Equal(-70, compact.Discovery.Signal.Rssi.Thresholds.EnterDbm);
        Assert.Equal(-50, compact.Discovery.Signal.Rssi.Zones["near"].Min);

        var sidecar = File.ReadAllText(Path.Combine(dir, "bt.default.cs.txt"));
        // The sidecar holds the compact JSON as a C# verbatim string, so every quote inside it is
        // doubled.
        Assert.StartsWith("private const string DEFAULT_JSON = @\"", sidecar);
        Assert.Contains("\"\"schema_version\"\": 1", sidecar);
    }

    [Fact]
    public void CompactLookupsMatchServiceFirstThenMemberName()
    {
        var compact = CatalogLib.BuildBluetoothOperationCatalog(CatalogLib.LoadFromJson(FullCatalog));

        // Service lookup ignores letter case, and Assert.Same requires the very list stored under
        // beta, not a copy.
        Assert.True(compact.GetProtocolByServiceUUID("bbbb0001-0000-0000-0000-000000000000", out var byService));
        Assert.Same(compact.Protocols["beta"], byService);
        Assert.False(compact.GetProtocolByServiceUUID(" ", out _));
        Assert.True(compact.GetProtocolByProductName("unit one", out var byName));
        Assert.Same(compact.Protocols["alpha"], byName);
        // Unit Three belongs to ghost, which has no protocol entry, so the lookup fails and leaves
        // the out value null.
        Assert.False(compact.GetProtocolByProductName("Unit Three", out var missing));
        Assert.Null(missing);
        // Fallback tries the service UUID first and then the product name; here only the name
        // matches.
        Assert.True(compact.GetProtocolByFallback("no-such-service", "Unit Two", out var fallback));
        Assert.Same(compact.Protocols["beta"], fallback);
        Assert.False(compact.GetProtocolByFallback("no-such-service", "Unit Nine", out _));
    }

    [Fact]
    public void FullCatalogLookupsAndDeviceInfo()
    {
        var catalog = CatalogLib.LoadFromJson(FullCatalog);
        Assert.True(catalog.GetProtocolByServiceUUID("AAAA0001-0000-0000-0000-000000000000", out var alpha));
        Assert.Same(catalog.Protocols["alpha"], alpha);
        Assert.True(catalog.GetProtocolByFallback("none", "Unit Two", out var beta));
        Assert.Same(catalog.Protocols["beta"], beta);
        Assert.False(catalog.GetProtocolByProductName("Unit Three", out _));
        // Device info comes only from the devices section, so Unit Two, which has a protocol,
        // still has none.
        Assert.True(catalog.GetDeviceInfoWithName("Unit One", out var info));
        Assert.Equal(1, info.ProductId);
        Assert.False(catalog.GetDeviceInfoWithName("Unit Two", out _));
    }

    [Fact]
    public void IsSupportedHonoursInclusiveBoundsAndDefaults()
    {
        var catalog = CatalogLib.LoadFromJson(FullCatalog);
        // The speed_boost override bounds are inclusive at both ends: 40 and 55 pass, 39 and 56
        // fail.
        Assert.False(CatalogLib.IsSupported(catalog, "Unit One", DeviceCommand.SpeedBoost, 39));
        Assert.True(CatalogLib.IsSupported(catalog, "Unit One", DeviceCommand.SpeedBoost, 40));
        Assert.True(CatalogLib.IsSupported(catalog, "Unit One", DeviceCommand.SpeedBoost, 55));
        Assert.False(CatalogLib.IsSupported(catalog, "Unit One", DeviceCommand.SpeedBoost, 56));
        // supported false turns the command off whatever the firmware version.
        Assert.False(CatalogLib.IsSupported(catalog, "Unit One", DeviceCommand.EnableAi, 50));
        // Manifest has no override for Unit One and is still expected to be supported.
        Assert.True(CatalogLib.IsSupported(catalog, "Unit One", DeviceCommand.Manifest, 1));

        // With MissingDefault off, a device absent from devices is unsupported, while a null
        // catalog still answers true.
        catalog.MissingDefault = false;
        Assert.False(CatalogLib.IsSupported(catalog, "Unit Nine", DeviceCommand.Manifest, 1));
        Assert.True(CatalogLib.IsSupported(null, "Unit Nine", DeviceCommand.Manifest, 1));
    }

    [Fact]
    public void LoadersReportThePathOrTheText()
    {
        // Assert.Throws demands exactly Exception, not a subclass, and the message must name the
        // path in path[...] form.
        var missing = Assert.Throws<Exception>(() => CatalogLib.Load("/no/such/catalog.json"));
        Assert.Contains("path[/no/such/catalog.json]", missing.Message);
        // The JSON literal null parses without error but yields no object, which must still be
        // raised as an Exception.
        var bad = Assert.Throws<Exception>(() => CatalogLib.LoadBluetoothOperationCatalogFromJson("null"));
        Assert.Contains("deserialized as null", bad.Message);
        Assert.Throws<Exception>(() => CatalogLib.LoadFromJson("{ not json"));
    }
}
