/*
 * Dispatches parsed commands to the discoverer, the connector or an open data link, and reports
 * outcomes through the emitter under the command's receipt number. Discovery events are forwarded
 * to the emitter by subscriptions made in the constructor. Link events such as disconnect and
 * block ready are emitted as named events with no receipt. Open links live in the shared
 * ConnectedDeviceLinks map, keyed by the trimmed upper-case form from DeviceIdKey. Connect adds
 * entries and a link's disconnect event removes them. The disconnect, sendblock, readblock and
 * blocks commands look entries up and emit a not-connected error when the key is absent.
 */
using QUARAREL.Device.Communication.Commands;
using QUARAREL.Device.Communication.Common.Responses;
using QUARAREL.Device.Communication.Connection;
using QUARAREL.Device.Communication.DataLink;
using QUARAREL.Device.Communication.DeviceBridge.Emitters;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.NameEvents;
using QUARAREL.Logging;

namespace QUARAREL.Device.Communication.DeviceBridge;

public class DeviceJsonBridge
{
    /// <summary>
    /// Goes in the ErrorCode of results for commands that name a device with no entry in the link
    /// map.
    /// </summary>
    private const int DeviceNotConnectedErrorCode = -4919;
    /// <summary>
    /// Same value the parser uses for unknown names; upload_catalog, which the parser accepts, has
    /// no case here and ends up with this code.
    /// </summary>
    private const int UnknownCommandErrorCode = 2;
    /// <summary>
    /// Returned unchanged by the version command.
    /// </summary>
    private const int BridgeVersion = 3;

    private readonly IDeviceJsonBridgeEmitter _emitter;
    private readonly IDeviceDiscoverer _discoverer;
    private readonly IDeviceConnector _connector;
    private readonly ConnectedDeviceLinks _connectedDeviceLinks;

    public IDeviceJsonBridgeEmitter Emitter => _emitter;

    public DeviceJsonBridge(
        IDeviceDiscoverer discoverer,
        IDeviceConnector connector,
        IDeviceJsonBridgeEmitter emitter,
        ConnectedDeviceLinks connectedDeviceLinks)
    {
        _discoverer = discoverer;
        _connector = connector;
        _emitter = emitter;
        _connectedDeviceLinks = connectedDeviceLinks;

        // This class never unsubscribes, so the emitter stays attached to the discoverer for as
        // long as the discoverer lives; scan-finished events go to OnScanStopped.
        _discoverer.OnDeviceUpdated += emitter.OnDeviceUpdated;
        _discoverer.OnDeviceDiscovered += emitter.OnDeviceDiscovered;
        _discoverer.OnDeviceRemoved += emitter.OnDeviceRemoved;
        _discoverer.OnScanFinished += emitter.OnScanStopped;
    }

    /// <summary>
    /// Returns to the caller at the first incomplete await, and results reach the host only through
    /// the emitter, so the host matches responses by receipt number.
    /// </summary>
    public async void ExecuteCommand(Command command)
    {
        if (command is null)
            return;

        // Names match case-insensitively; a null name becomes empty and falls to the default
        // error.
        switch ((command.CommandName ?? string.Empty).ToLowerInvariant())
        {
            case "scantypes":
                _emitter.Emit(command.ReceiptNumber, await _discoverer.GetAvailableScanTypesAsync());
                break;

            case "devices":
                // Lists the map's stored keys, which are normalized ids rather than ids as sent: a
                // device connected as " ab12 " is listed as "AB12".
                var devices = _connectedDeviceLinks
                    .Select(pair => new ConnectedDevice
                    {
                        ConnectionKind = pair.Value.ConnectionKind,
                        DeviceId = pair.Key,
                    })
                    .ToArray();
                _emitter.Emit(command.ReceiptNumber, devices);
                break;

            case "bondeddevices":
                // The result always reports success, with the discoverer's device sequence copied
                // into an array.
                var bondedResult = new GetBondedDevicesResult { Success = true };
                var bondedDevices = await _discoverer.GetBondedDevicesAsync();
                bondedResult.BondedDevices = bondedDevices.ToArray();
                _emitter.Emit(command.ReceiptNumber, bondedResult);
                break;

            case "scan":
                // This cast and the ones below rely on the command object being the subtype the
                // parser builds for this name.
                var scanCommand = command as ScanCommand;
                _emitter.Emit(command.ReceiptNumber, await _discoverer.ScanForDevicesAsync(scanCommand!.ConnectionKind));
                break;

            case "stopscan":
                _emitter.Emit(command.ReceiptNumber, await _discoverer.StopScanForDevicesAsync());
                break;

            case "connect":
                await ConnectAsync(command as ConnectCommand);
                break;

            case "protocols":
                var protocolsCommand = command as GetProtocolsCommand;
                _emitter.Emit(
                    command.ReceiptNumber,
                    await _connector.GetAvailableConnectionProtocols(protocolsCommand!.DeviceID, protocolsCommand.ConnectionKind));
                break;

            case "disconnect":
                await DisconnectAsync(command as DisconnectCommand);
                break;

            case "sendblock":
                await SendBlockAsync(command as SendBlockCommand);
                break;

            case "readblock":
                await ReadBlockAsync(command as ReadBlockCommand);
                break;

            case "blocks":
                EmitBlocksAvailable(command as GetBlocksAvailableCommand);
                break;

            case "pin":
                // Stores the PIN on the emitter, where the console emitter's GetPin polls for it;
                // no response is emitted.
                _emitter.UserProvidedPin = (command as PinCommand)!.Pin;
                break;

            case "version":
                _emitter.Emit(command.ReceiptNumber, BridgeVersion);
                break;

            case "set_log_level":
                // Casts the numeric level straight to LogLevel; no response is emitted.
                Logger.Level = (LogLevel)(command as SetLogLevelCommand)!.Level;
                break;

            // Accepted names that do nothing here and emit no response.
            case "pair":
            case "quit":
            case "unpair":
                break;

            default:
                _emitter.Emit(command.ReceiptNumber, new CommandError
                {
                    ErrorCode = UnknownCommandErrorCode,
                    ErrorMessage = "Unknown command: " + command.CommandName,
                });
                break;
        }
    }

    /// <summary>
    /// Asks the connector to connect, records the link under its normalized key on success, wires
    /// up the link's events, then emits a ConnectionResult that carries the caller's original id.
    /// </summary>
    private async Task ConnectAsync(ConnectCommand? connectCommand)
    {
        if (connectCommand is null)
            return;

        var connectResult = await _connector.ConnectToDeviceAsync(connectCommand.DeviceID, connectCommand.ConnectionKind);
        var connectedDeviceId = DeviceIdKey(connectCommand.DeviceID);

        var result = new ConnectionResult
        {
            Success = connectResult.Success,
            ErrorMessage = connectResult.ErrorMessage,
            ErrorCode = connectResult.ErrorCode,
            DeviceId = connectCommand.DeviceID,
        };

        if (connectResult.Success)
        {
            var link = connectResult.DeviceConnection;
            // The indexer replaces any existing link under the same key, so connecting "ab12"
            // after "AB12 " overwrites that entry.
            _connectedDeviceLinks[connectedDeviceId] = link;

            link.OnDeviceDisconnected += (sender, deviceId) =>
            {
                _emitter.Emit(new NamedEventWithPayload<string>
                {
                    EventName = "devicedisconnected",
                    Payload = deviceId,
                });

                // Tries the id the link reports first and, if that key is absent, falls back to
                // the key captured at connect time, so a link that spells its id differently still
                // clears its entry.
                if (!_connectedDeviceLinks.Remove(DeviceIdKey(deviceId)))
                    _connectedDeviceLinks.Remove(connectedDeviceId);
            };

            // The payload is the id as the host sent it, not the normalized key.
            link.OnBlockReady += (sender, eventArgs) =>
            {
                _emitter.Emit(new NamedEventWithPayload<string>
                {
                    EventName = "blockready",
                    Payload = connectCommand.DeviceID,
                });
            };

            // Blocks queued before this handler was attached would raise no event, so one
            // blockready is emitted now.
            if (link.BlocksReady > 0)
            {
                _emitter.Emit(new NamedEventWithPayload<string>
                {
                    EventName = "blockready",
                    Payload = connectCommand.DeviceID,
                });
            }

            // Kind and protocol are filled only on success; a failed result leaves them at their
            // defaults.
            result.ConnectionKind = link.ConnectionKind;
            result.ConnectionProtocol = link.ConnectionProtocol;
        }

        _emitter.Emit(connectCommand.ReceiptNumber, result);
    }

    /// <summary>
    /// Does not remove the map entry itself; removal happens when the link raises
    /// OnDeviceDisconnected.
    /// </summary>
    private async Task DisconnectAsync(DisconnectCommand? disconnectCommand)
    {
        if (disconnectCommand is null)
            return;

        var key = DeviceIdKey(disconnectCommand.DeviceID);
        if (!_connectedDeviceLinks.ContainsKey(key))
        {
            EmitDeviceNotConnected<DisconnectDeviceResult>(disconnectCommand, disconnectCommand.DeviceID);
            return;
        }

        _emitter.Emit(disconnectCommand.ReceiptNumber, await _connectedDeviceLinks[key].Disconnect());
    }

    private async Task SendBlockAsync(SendBlockCommand? sendBlockCommand)
    {
        if (sendBlockCommand is null)
            return;

        var key = DeviceIdKey(sendBlockCommand.DeviceID);
        if (!_connectedDeviceLinks.ContainsKey(key))
        {
            EmitDeviceNotConnected<DataLinkSendResult>(sendBlockCommand, sendBlockCommand.DeviceID);
            return;
        }

        _emitter.Emit(sendBlockCommand.ReceiptNumber, await _connectedDeviceLinks[key].SendAsync(sendBlockCommand.Data));
    }

    private async Task ReadBlockAsync(ReadBlockCommand? readBlockCommand)
    {
        if (readBlockCommand is null)
            return;

        var key = DeviceIdKey(readBlockCommand.DeviceID);
        if (!_connectedDeviceLinks.ContainsKey(key))
        {
            EmitDeviceNotConnected<DataLinkSendResult>(readBlockCommand, readBlockCommand.DeviceID);
            return;
        }

        // The timeout is passed straight to the link's frame read.
        _emitter.Emit(readBlockCommand.ReceiptNumber, await _connectedDeviceLinks[key].ReadFrameAsync(readBlockCommand.Timeout));
    }

    private void EmitBlocksAvailable(GetBlocksAvailableCommand? getBlocksAvailableCommand)
    {
        if (getBlocksAvailableCommand is null)
            return;

        var key = DeviceIdKey(getBlocksAvailableCommand.DeviceID);
        if (!_connectedDeviceLinks.ContainsKey(key))
        {
            EmitDeviceNotConnected<DataLinkSendResult>(getBlocksAvailableCommand, getBlocksAvailableCommand.DeviceID);
            return;
        }

        // Reports the link's current count of ready blocks, for example 0 when nothing is queued.
        _emitter.Emit(getBlocksAvailableCommand.ReceiptNumber, new DataLinkReadResult<int>
        {
            Success = true,
            Data = _connectedDeviceLinks[key].BlocksReady,
        });
    }

    /// <summary>
    /// The new() constraint lets this build a response of the type the caller expects with only the
    /// failure fields set.
    /// </summary>
    private void EmitDeviceNotConnected<TResult>(Command command, string deviceId)
        where TResult : BaseResponse, new()
    {
        _emitter.Emit(command.ReceiptNumber, new TResult
        {
            ErrorMessage = "Device is not in the list of connected dive computers (" + BuildDeviceIdDiagnostics(deviceId) + ")",
            Success = false,
            ErrorCode = DeviceNotConnectedErrorCode,
        });
    }

    /// <summary>
    /// Normalizes ids for map keys: null, empty or whitespace gives the empty string, otherwise the
    /// id is trimmed and upper-cased, so " ab:cd " becomes "AB:CD". The map already ignores case,
    /// so the trim is what changes lookups.
    /// </summary>
    private static string DeviceIdKey(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return string.Empty;

        return deviceId.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Shows the raw and normalized requested id next to the stored keys, for example
    /// requestedRaw=[ab ], requestedKey=[AB], availableRaw=[CD, EF].
    /// </summary>
    private string BuildDeviceIdDiagnostics(string requestedId)
    {
        var available = string.Join(", ", _connectedDeviceLinks.Keys);
        return $"requestedRaw=[{requestedId}], requestedKey=[{DeviceIdKey(requestedId)}], availableRaw=[{available}]";
    }
}
