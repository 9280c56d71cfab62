/*
 * Plain data classes for the commands the host sends. Each carries the command name and receipt
 * number from Command, plus its own arguments. DeviceID defaults to an empty string and Data to an
 * empty array, so a command parsed without them still has non-null values. The PinCommand fields
 * and SetCatalogCommand.Json stay nullable. CommandError pairs an error code with its message.
 */
namespace QUARAREL.Device.Communication.Commands
{
    /// <summary>
    /// One command from the host: its name, and the receipt number its answer carries.
    /// </summary>
    public class Command
    {
        public string? CommandName { get; set; }
        public int ReceiptNumber { get; set; }
    }

    public class PinCommand : Command
    {
        public string? DeviceID { get; set; }
        public string? PairingKind { get; set; }
        public string? Pin { get; set; }
    }

    public class ScanCommand : Command
    {
        /// <summary>
        /// Used with the same numbering as ConnectionKindEnum: 1 is classic and 2 is BLE, as in the
        /// scan command of the bridge example.
        /// </summary>
        public int ConnectionKind { get; set; }
    }

    public class GetProtocolsCommand : Command
    {
        public string DeviceID { get; set; } = string.Empty;
        public int ConnectionKind { get; set; }
    }

    public class PairCommand : Command
    {
        public string DeviceID { get; set; } = string.Empty;
        public int ConnectionKind { get; set; }
    }

    public class UnPairCommand : Command
    {
        public string DeviceID { get; set; } = string.Empty;
        public int ConnectionKind { get; set; }
    }

    public class ConnectCommand : Command
    {
        public string DeviceID { get; set; } = string.Empty;
        public int ConnectionKind { get; set; }
    }

    public class GetBlocksAvailableCommand : Command
    {
        public string DeviceID { get; set; } = string.Empty;
    }

    public class SendBlockCommand : Command
    {
        public string DeviceID { get; set; } = string.Empty;
        /// <summary>
        /// An empty array, not null, when no data is given.
        /// </summary>
        public byte[] Data { get; set; } = [];
    }

    public class ReadBlockCommand : Command
    {
        public string DeviceID { get; set; } = string.Empty;
        public int Timeout { get; set; }
    }

    public class DisconnectCommand : Command
    {
        public string DeviceID { get; set; } = string.Empty;
    }

    /// <summary>
    /// Json is the text of a Bluetooth operation catalog.
    /// </summary>
    public class SetCatalogCommand : Command
    {
        public string? Json { get; set; }
    }

    public class SetLogLevelCommand : Command
    {
        public int Level { get; set; }
    }

    public class CommandError
    {
        public int ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
