/*
 * Turns one line of JSON into a Command subtype in two passes. The first pass reads the base
 * Command to get the name, then the same text is read again as the subtype that carries that
 * command's arguments. Failures are not thrown. Malformed input or an unknown name prints a
 * CommandError JSON line to standard output and returns null, so callers only have to handle null.
 */
using Newtonsoft.Json;
using QUARAREL.Device.Communication.Commands;

namespace QUARAREL.Device.Communication.DeviceBridge;

public class JsonCommandParser
{
    /// <summary>
    /// Code 1 marks input that fails to deserialize, and code 2 marks a name not in the switch.
    /// </summary>
    private const int MalformedCommandErrorCode = 1;
    private const int UnknownCommandErrorCode = 2;

    public static Command? ParseJsonCommand(string json)
    {
        // Line breaks are stripped, so a multi-line object is parsed and echoed in error messages
        // as a single line.
        var input = json.Trim().Replace("\n", string.Empty).Replace("\r", string.Empty);

        Command? command;
        try
        {
            // First pass reads only the base fields to find the command name. An empty line or a
            // literal JSON null gives no command and is malformed too.
            command = JsonConvert.DeserializeObject<Command>(input) ?? throw new JsonSerializationException();
        }
        catch (Exception)
        {
            Console.WriteLine(JsonConvert.SerializeObject(new CommandError
            {
                ErrorCode = MalformedCommandErrorCode,
                ErrorMessage = "Malformed Command. Check Syntax: " + input,
            }));
            return null;
        }

        switch ((command.CommandName ?? string.Empty).ToLowerInvariant())
        {
            // Commands that take no arguments reuse the first-pass base object.
            case "devices":
            case "quit":
            case "stopscan":
            case "scantypes":
            case "bondeddevices":
            case "version":
                return command;
            case "scan":
                // Commands with arguments reread the whole input as their subtype, and fields
                // missing from the JSON keep their defaults.
                return ParseCommandWithArgs<ScanCommand>(input);
            case "protocols":
                return ParseCommandWithArgs<GetProtocolsCommand>(input);
            case "pair":
                return ParseCommandWithArgs<PairCommand>(input);
            case "unpair":
                return ParseCommandWithArgs<UnPairCommand>(input);
            case "pin":
                return ParseCommandWithArgs<PinCommand>(input);
            case "connect":
                return ParseCommandWithArgs<ConnectCommand>(input);
            case "blocks":
                return ParseCommandWithArgs<GetBlocksAvailableCommand>(input);
            case "sendblock":
                return ParseCommandWithArgs<SendBlockCommand>(input);
            case "readblock":
                return ParseCommandWithArgs<ReadBlockCommand>(input);
            case "disconnect":
                return ParseCommandWithArgs<DisconnectCommand>(input);
            case "upload_catalog":
                return ParseCommandWithArgs<SetCatalogCommand>(input);
            case "set_log_level":
                return ParseCommandWithArgs<SetLogLevelCommand>(input);
            default:
                Console.WriteLine(JsonConvert.SerializeObject(new CommandError
                {
                    ErrorCode = UnknownCommandErrorCode,
                    ErrorMessage = "Unknown command: " + command.CommandName,
                }));
                // Matching ignores case, but the message echoes the name as it was sent.
                return null;
        }
    }

    private static Command? ParseCommandWithArgs<T>(string input) where T : Command
    {
        try
        {
            // A field whose value cannot convert to the subtype's member type throws here and is
            // reported by the catch below.
            return JsonConvert.DeserializeObject<T>(input);
        }
        catch (Exception)
        {
            Console.WriteLine(JsonConvert.SerializeObject(new CommandError
            {
                ErrorCode = MalformedCommandErrorCode,
                ErrorMessage = "Malformed Command. Check Syntax: " + input,
            }));
            return null;
        }
    }
}
