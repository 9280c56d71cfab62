/*
 * Runs the interactive console. The constructor builds a DeviceConnector and the command handlers
 * around the shared discoverer, link map and pairing helper. It also subscribes to the
 * discoverer's events, so discoveries, updates, removals and scan completion print as they happen,
 * and it fills a table from command name to handler. Run reads lines until quit or end of input
 * and dispatches each line by its first word, lower-cased, passing the remaining words as
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.DeviceBridge;
using QUARAREL.Device.Communication.Windows10.Connection;

namespace QUARAREL.Device.CLIConsole;

internal sealed class HumanConsoleInterface
{
	private readonly IDeviceDiscoverer _discoverer;
	/// <summary>
	/// ExecuteCommand lower-cases the command word before lookup, so a handler must be registered
	/// under a lower-case name to be found.
	/// </summary>
	private readonly Dictionary<string, Func<string[], Task>> _commands = new();

	public HumanConsoleInterface(IDeviceDiscoverer discoverer, ConnectedDeviceLinks connectedComputers, HumanInterfacePairing pairing)
	{
		_discoverer = discoverer;
		// The connector gets the same GetPin callback as pairing, so pin requests raised while
		// connecting are also answered by the pin command.
		var deviceConnector = new DeviceConnector(pairing.GetPin);
		var commandHandlers = new HumanConsoleCommandHandlers(discoverer, deviceConnector, connectedComputers, pairing);

		_discoverer.OnDeviceDiscovered += DiscovererOnDeviceDiscovered;
		_discoverer.OnScanFinished += DiscovererOnScanFinished;
		_discoverer.OnDeviceRemoved += DiscovererOnDeviceRemoved;
		_discoverer.OnDeviceUpdated += DiscovererOnDeviceUpdated;

		RegisterCommands(commandHandlers);
	}

	private void RegisterCommands(HumanConsoleCommandHandlers handlers)
	{
		RegisterCommand("scantypes", handlers.ScanTypesAsync);
		RegisterCommand("devices", handlers.ConnectedDevicesAsync);
		RegisterCommand("bondeddevices", handlers.BondedDevicesAsync);
		RegisterCommand("scan", handlers.ScanAsync);
		RegisterCommand("stopscan", handlers.StopScanAsync);
		RegisterCommand("protocols", handlers.GetAvailableProtocolsAsync);
		RegisterCommand("connect", handlers.ConnectAsync);
		RegisterCommand("pair", handlers.PairAsync);
		RegisterCommand("pin", handlers.ProvidePinAsync);
		RegisterCommand("unpair", handlers.UnpairAsync);
		RegisterCommand("disconnect", handlers.DisconnectAsync);
		RegisterCommand("sendblock", handlers.SendBlockAsync);
		RegisterCommand("readblock", handlers.ReadBlockAsync);
		RegisterCommand("blocks", handlers.GetBlocksAvailableAsync);
		RegisterCommand("version", handlers.ApiVersionAsync);
		RegisterCommand("help", handlers.HelpAsync);
		// Both are no-op handlers, so they are not reported as unrecognized; only a line equal to
		// quit ends the loop in Run.
		RegisterCommand("quit", _ => Task.CompletedTask);
		RegisterCommand("exit", _ => Task.CompletedTask);
	}

	public void RegisterCommand(string name, Func<string[], Task> handler)
	{
		// A later registration under the same name replaces the earlier handler.
		_commands[name] = handler;
	}

	public void Run()
	{
		HumanConsoleHelp.PrintHumanPreamble();
		Console.InputEncoding = Encoding.UTF8;

		var input = string.Empty;
		// The loop ends on a line equal to "quit" ignoring case, or at the end of input; surrounding
		// spaces keep it running.
		while (!string.Equals(input, "quit", StringComparison.OrdinalIgnoreCase))
		{
			// A null from ReadLine, at end of input, ends the loop as quit does.
			input = Console.ReadLine() ?? "quit";
			if (!string.IsNullOrWhiteSpace(input))
			{
				// Not awaited: Run returns to ReadLine as soon as a handler first yields, so a pin
				// line can be read while pair or connect is still waiting.
				ExecuteCommand(input);
			}
		}
	}

	private async void ExecuteCommand(string input)
	{
		// Splits on single spaces, so doubled spaces give empty arguments: "connect  X 1" yields
		// the args "", "X" and "1".
		var parts = input.Split(' ');
		var command = parts[0].ToLowerInvariant();
		var args = parts.Skip(1).ToArray();

		if (_commands.TryGetValue(command, out var handler))
		{
			await handler(args);
		}
		else
		{
			Console.WriteLine("Command not recognized.");
			HumanConsoleHelp.PrintHelp(command);
		}
	}

	private void DiscovererOnScanFinished(object sender, ScanFinishedEventArgs e)
	{
		Console.WriteLine("Scan finished " + JsonConvert.SerializeObject(e));
	}

	private void DiscovererOnDeviceUpdated(object sender, DiscoveredDevice e)
	{
		Console.WriteLine("Updated: " + JsonConvert.SerializeObject(e));
	}

	private void DiscovererOnDeviceRemoved(object sender, DiscoveredDevice e)
	{
		Console.WriteLine("Removed: " + JsonConvert.SerializeObject(e));
	}

	private void DiscovererOnDeviceDiscovered(object sender, DiscoveredDevice e)
	{
		Console.WriteLine("Discovered: " + JsonConvert.SerializeObject(e));
	}
}
