/*
 * Implements each console command as a method that takes the words after the command name, calls
 * the discoverer, the connector, the shared map of connected device links or the pairing helper,
 * and prints the result as text or JSON. Connect adds a link to the map under a normalized key
 * from DeviceIdKey and hooks the link's disconnect event so the entry is removed again.
 * Disconnect, sendblock, readblock and blocks look the link up by that same key. Pair hands the
 * pairing helper's GetPin to the pairing call, so a later pin command on the same helper can
 * answer it. Missing or unparsable arguments print that command's help instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QUARAREL.Common.Utils;
using QUARAREL.Device.Communication.Commands;
using QUARAREL.Device.Communication.Connection;
using QUARAREL.Device.Communication.DataLink;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.DeviceBridge;
using QUARAREL.Device.Communication.Windows10.Discovery;

namespace QUARAREL.Device.CLIConsole;

internal sealed class HumanConsoleCommandHandlers
{
	private readonly IDeviceDiscoverer _discoverer;
	private readonly IDeviceConnector _connector;
	/// <summary>
	/// Shared with the caller; entries added here are keyed by DeviceIdKey results and hold the
	/// live link returned by the connector.
	/// </summary>
	private readonly ConnectedDeviceLinks _connectedComputers;
	private readonly HumanInterfacePairing _pairing;

	public HumanConsoleCommandHandlers(IDeviceDiscoverer discoverer, IDeviceConnector connector, ConnectedDeviceLinks connectedComputers, HumanInterfacePairing pairing)
	{
		_discoverer = discoverer;
		_connector = connector;
		_connectedComputers = connectedComputers;
		_pairing = pairing;
	}

	public async Task ScanTypesAsync(string[] args)
	{
		// Each scan type prints as number:name, one per line; the number is the value the scan
		// command expects.
		var scanTypes = (await _discoverer.GetAvailableScanTypesAsync()).AvailableScanTypes.Select(i => $"{i}:{ScanMode.Stringify(i)}");
		System.Console.WriteLine(string.Join("\n", scanTypes));
	}

	public Task ConnectedDevicesAsync(string[] args)
	{
		// Prints a JSON array with one entry per map entry; DeviceId is the normalized key, so it
		// can differ in case or spacing from what was typed at connect.
		System.Console.WriteLine(JsonConvert.SerializeObject(_connectedComputers.Select(pair => new ConnectedComputer { ConnectionKind = pair.Value.ConnectionKind, DeviceId = pair.Key }).ToArray()));
		return Task.CompletedTask;
	}

	public async Task BondedDevicesAsync(string[] args)
	{
		System.Console.WriteLine(JsonConvert.SerializeObject(await _discoverer.GetBondedDevicesAsync(), Formatting.Indented));
	}

	public async Task ScanAsync(string[] args)
	{
		// For example, "scan 2" gives scanType 2. A failed start is reported, but success prints
		// nothing here, because discoveries and scan completion are printed by the interface's
		// discoverer event handlers.
		if (args.Length < 1 || !int.TryParse(args[0], out var scanType))
		{
			HumanConsoleHelp.PrintHelp("scan");
			return;
		}

		var result = await _discoverer.ScanForDevicesAsync(scanType);
		if (!result.Success)
		{
			System.Console.WriteLine("Could not start scan:" + JsonConvert.SerializeObject(result));
		}
	}

	public async Task StopScanAsync(string[] args)
	{
		var result = await _discoverer.StopScanForDevicesAsync();
		if (!result.Success)
		{
			System.Console.WriteLine("Could not stop scan:" + JsonConvert.SerializeObject(result));
		}
	}

	public async Task GetAvailableProtocolsAsync(string[] args)
	{
		// The arguments are deviceID then connectionType; the device id goes to the connector raw,
		// not through DeviceIdKey.
		if (args.Length < 2 || !int.TryParse(args[1], out var connectionType))
		{
			HumanConsoleHelp.PrintHelp("protocols");
			return;
		}
		// The warning does not return, so the query below still runs with the given type.
		if (connectionType != ConnectorInformation.CONNECTION_KIND_BT_CLASSIC && connectionType != ConnectorInformation.CONNECTION_KIND_BT_LE)
		{
			System.Console.WriteLine("Invalid connection type:" + JsonConvert.SerializeObject(connectionType));
			System.Console.WriteLine("Valid connection types are : 1 (Classic) or 2 (BTLE).");
		}
		System.Console.WriteLine(JsonConvert.SerializeObject(await _connector.GetAvailableConnectionProtocols(args[0], connectionType)));
	}

	public async Task ConnectAsync(string[] args)
	{
		if (args.Length < 2 || !int.TryParse(args[1], out var connectionType))
		{
			HumanConsoleHelp.PrintHelp("connect");
			return;
		}

		// Normalized, so " aa:bb " and "AA:BB" both map to the key "AA:BB".
		var connectDeviceId = DeviceIdKey(args[0]);

		// An existing link is reported as a successful result built from the stored link, without
		// reconnecting; DeviceId echoes the raw argument.
		if (_connectedComputers.ContainsKey(connectDeviceId))
		{
			var alreadyConnected = new ConnectionResult
			{
				Success = true,
				DeviceId = args[0],
				ConnectionKind = _connectedComputers[connectDeviceId].ConnectionKind,
				ConnectionProtocol = _connectedComputers[connectDeviceId].ConnectionProtocol
			};
			System.Console.WriteLine("Already Connected:" + JsonConvert.SerializeObject(alreadyConnected));
			return;
		}

		ConnectDeviceResult deviceConnectResult = await _connector.ConnectToDeviceAsync(args[0], connectionType);
		if (deviceConnectResult.Success)
		{
			// The link is stored before its events are hooked, so a disconnect raised later finds
			// the entry to remove.
			_connectedComputers[connectDeviceId] = deviceConnectResult.DeviceConnection;
			// The id reported by the event is normalized and removed first; if no entry has that
			// key, the key captured at connect time is removed instead, so the entry still goes
			// when the reported id differs in form.
			_connectedComputers[connectDeviceId].OnDeviceDisconnected += (sender, deviceId) =>
			{
				System.Console.WriteLine("Disconnected:" + deviceId);
				var disconnectKey = DeviceIdKey(deviceId);
				if (!_connectedComputers.Remove(disconnectKey))
				{
					_connectedComputers.Remove(connectDeviceId);
				}
			};
			_connectedComputers[connectDeviceId].OnBlockReady += (sender, eventArgs) =>
			{
				return;
			};
			var connectionResult = new ConnectionResult
			{
				Success = deviceConnectResult.Success,
				ErrorMessage = deviceConnectResult.ErrorMessage,
				ErrorCode = deviceConnectResult.ErrorCode,
				DeviceId = args[0],
				ConnectionKind = deviceConnectResult.DeviceConnection.ConnectionKind,
				ConnectionProtocol = deviceConnectResult.DeviceConnection.ConnectionProtocol
			};
			System.Console.WriteLine("Connected:" + JsonConvert.SerializeObject(connectionResult));
		}
		else
		{
			System.Console.WriteLine("Could not connect:" + JsonConvert.SerializeObject(deviceConnectResult));
		}
	}

	public async Task PairAsync(string[] args)
	{
		if (args.Length < 2 || !int.TryParse(args[1], out var connectionType))
		{
			HumanConsoleHelp.PrintHelp("pair");
			return;
		}
		// GetPin may block for up to the pairing helper's timeout while it waits for a pin command
		// to be read by the console loop.
		var pairingResult = await DevicePairing.PairDeviceAsync(args[0], connectionType, _pairing.GetPin);
		if (pairingResult.Success)
		{
			System.Console.WriteLine("Paired:" + JsonConvert.SerializeObject(pairingResult));
		}
		else
		{
			System.Console.WriteLine("Could not pair:" + JsonConvert.SerializeObject(pairingResult));
		}
	}

	public Task ProvidePinAsync(string[] args)
	{
		if (args.Length < 1)
		{
			HumanConsoleHelp.PrintHelp("pin");
			return Task.CompletedTask;
		}
		// The pin is only stored here; a waiting or later GetPin call picks it up and clears it.
		_pairing.SubmitPin(args[0]);
		System.Console.WriteLine("Checking Pin. Please wait.");
		return Task.CompletedTask;
	}

	public Task UnpairAsync(string[] args)
	{
		if (args.Length < 2 || !int.TryParse(args[1], out var connectionType))
		{
			HumanConsoleHelp.PrintHelp("unpair");
			return Task.CompletedTask;
		}
		System.Console.WriteLine("Pairing commands not supported atm");
		return Task.CompletedTask;
	}

	public async Task DisconnectAsync(string[] args)
	{
		if (args.Length < 1)
		{
			HumanConsoleHelp.PrintHelp("disconnect");
			return;
		}

		var disconnectDeviceId = DeviceIdKey(args[0]);
		if (!_connectedComputers.ContainsKey(disconnectDeviceId))
		{
			System.Console.WriteLine($"Could not disconnect: device [{args[0]}] is not in the list of connected devices ({BuildDeviceIdDiagnostics(args[0])}).");
			return;
		}
		// The map entry is not removed here; removal happens in the disconnect handler that
		// connect hooked, when the link raises that event.
		var result = await _connectedComputers[disconnectDeviceId].Disconnect();
		if (!result.Success)
		{
			System.Console.WriteLine("Could not disconnect:" + JsonConvert.SerializeObject(result));
		}
		else
		{
			System.Console.WriteLine("Disconnect sent:" + JsonConvert.SerializeObject(result));
		}
	}

	public async Task SendBlockAsync(string[] args)
	{
		if (args.Length < 2)
		{
			HumanConsoleHelp.PrintHelp("sendblock");
			return;
		}

		var deviceId = DeviceIdKey(args[0]);

		if (!_connectedComputers.ContainsKey(deviceId))
		{
			System.Console.WriteLine($"Could not send: device [{args[0]}] is not in the list of connected devices ({BuildDeviceIdDiagnostics(args[0])}).");
			return;
		}
		// Only the length is checked: "abc" is rejected as three characters, while "34f354" passes
		// with six.
		if (args[1].Length % 2 != 0)
		{
			System.Console.WriteLine("Frame data is invalid. Data must be hex digit pairs e.g., 34f354");
			return;
		}
		var data = args[1].ToByteArray();
		var sendResult = await _connectedComputers[deviceId].SendAsync(data);
		if (!sendResult.Success)
		{
			System.Console.WriteLine("Could not send:" + JsonConvert.SerializeObject(sendResult));
		}
		else
		{
			System.Console.WriteLine("Sent:" + JsonConvert.SerializeObject(sendResult));
		}
	}

	public async Task ReadBlockAsync(string[] args)
	{
		// The timeout must parse as an integer and is passed to ReadFrameAsync unchanged.
		if (args.Length < 2 || !int.TryParse(args[1], out var timeout))
		{
			HumanConsoleHelp.PrintHelp("readblock");
			return;
		}

		var deviceId = DeviceIdKey(args[0]);

		if (!_connectedComputers.ContainsKey(deviceId))
		{
			System.Console.WriteLine($"Could not read: device [{args[0]}] is not in the list of connected devices ({BuildDeviceIdDiagnostics(args[0])}).");
			return;
		}

		var response = await _connectedComputers[deviceId].ReadFrameAsync(timeout);

		if (!response.Success)
		{
			System.Console.WriteLine("Could not read:" + JsonConvert.SerializeObject(response));
		}
		else
		{
			// Bytes print as uppercase hex pairs with no separator; bytes 0x0A and 0xFF give
			// "0AFF".
			System.Console.WriteLine("read:" + string.Join("", response.Data.Select(b => b.ToString("X2"))));
		}
	}

	public Task GetBlocksAvailableAsync(string[] args)
	{
		if (args.Length < 1)
		{
			HumanConsoleHelp.PrintHelp("blocks");
			return Task.CompletedTask;
		}

		var deviceId = DeviceIdKey(args[0]);
		if (!_connectedComputers.ContainsKey(deviceId))
		{
			System.Console.WriteLine($"Device [{args[0]}] is not in the list of connected devices ({BuildDeviceIdDiagnostics(args[0])}).");
			return Task.CompletedTask;
		}

		System.Console.WriteLine($"Frames ready to read: {_connectedComputers[deviceId].BlocksReady}");
		return Task.CompletedTask;
	}

	public Task ApiVersionAsync(string[] args)
	{
		// Hard-coded; it matches the API number printed in the preamble by HumanConsoleHelp, so
		// the two strings change together.
		System.Console.WriteLine("API Version 3");
		return Task.CompletedTask;
	}

	public Task HelpAsync(string[] args)
	{
		// With no argument an empty string is passed, which matches no case in PrintHelp and so
		// prints the general list.
		HumanConsoleHelp.PrintHelp(args.Length == 0 ? string.Empty : args[0]);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Null, empty or all-whitespace ids all map to the empty key; any other id is trimmed and
	/// upper-cased with the invariant culture.
	/// </summary>
	public static string DeviceIdKey(string deviceId)
	{
		return string.IsNullOrWhiteSpace(deviceId) ? string.Empty : deviceId.Trim().ToUpperInvariant();
	}

	/// <summary>
	/// Shows the raw input, its normalized key and the stored keys side by side, so a mismatch in
	/// case or spacing shows up on a failed lookup.
	/// </summary>
	private string BuildDeviceIdDiagnostics(string requestedId)
	{
		var availableIds = string.Join(", ", _connectedComputers.Keys);
		return $"requestedRaw=[{requestedId}], requestedKey=[{DeviceIdKey(requestedId)}], availableRaw=[{availableIds}]";
	}
}
