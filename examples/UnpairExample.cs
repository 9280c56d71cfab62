using QUARAREL.Device.Communication.Windows10.Connection;
using QUARAREL.Device.Communication.Windows10.Discovery;

/// <summary>
/// Unpairs a device through DevicePairing, retried by TaskUtils until the result succeeds, and
/// shows whether DeviceDiscoverer lists it as bonded before and after.
/// </summary>
public static class UnpairExample
{
    public static async Task<int> RunAsync(string address, int connectionKind)
    {
        Console.WriteLine($"bonded before: {await IsBonded(address)}");
        var result = await TaskUtils.RetryActionAsync(() => DevicePairing.UnpairAsync(address, connectionKind), r => r.Success);
        Console.WriteLine($"unpair: {result.Success} error code {result.ErrorCode} {result.ErrorMessage}");
        Console.WriteLine($"bonded after: {await IsBonded(address)}");
        return result.Success ? 0 : 1;
    }

    private static async Task<bool> IsBonded(string address) =>
        (await new DeviceDiscoverer().GetBondedDevicesAsync()).Any(device => string.Equals(device.Id, address, StringComparison.OrdinalIgnoreCase));
}
