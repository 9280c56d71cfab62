using QUARAREL.Device.Catalog;

/// <summary>
/// Builds the compact Bluetooth catalog (and its C# sidecar) from a full catalog, reads it back,
/// and asks the full catalog whether a product supports a capability at a firmware version.
/// </summary>
public static class CatalogExample
{
    public static int Run(string fullCatalogPath, string outputPath, string product, string capability, int firmwareVersion)
    {
        CatalogLib.GenerateBluetoothOperationCatalogFile(fullCatalogPath, outputPath);
        Console.WriteLine($"wrote {outputPath} and {Path.ChangeExtension(outputPath, null)}.default.cs.txt");

        var compact = CatalogLib.LoadBluetoothOperationCatalog(outputPath);
        foreach (var protocol in compact.Protocols)
        {
            var endpoints = protocol.Value.Select(e => $"{e.Name} service {e.ServiceUuid} write {e.WriteCharacteristicUuid} read {e.ReadCharacteristicUuid}");
            var members = compact.ProtocolMembers.TryGetValue(protocol.Key, out var names) ? string.Join(", ", names) : "";
            Console.WriteLine($"protocol {protocol.Key} [{members}]: {string.Join("; ", endpoints)}");
        }

        var supported = CatalogLib.IsSupported(CatalogLib.Load(fullCatalogPath), product, capability, firmwareVersion);
        Console.WriteLine($"{product} supports {capability} at firmware {firmwareVersion}: {supported}");
        return 0;
    }
}
