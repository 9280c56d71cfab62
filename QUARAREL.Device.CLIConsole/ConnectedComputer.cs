/*
 * Pairs an integer connection kind with a device identifier string.
 */
namespace QUARAREL.Device.CLIConsole
{
    internal class ConnectedComputer
    {
        public int ConnectionKind { get; set; }
        public string DeviceId { get; set; }
    }
}
