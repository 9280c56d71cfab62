/*
 * Reads JSON commands from standard input, one per line, and hands them to a DeviceJsonBridge
 * until a quit command or the end of input. An upload_catalog command is handled here instead: it
 * replaces Resources.Catalog and is acknowledged through the bridge's emitter. During pairing, the
 * DeviceConnector calls GetPinFromJsonFunc. That method writes a pinrequest event to standard
 * output and polls _userProvidedPin. Run sets that field when a pin command arrives, and
 * WaitForUserProvidedPin clears it once taken.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QUARAREL.Device.Communication.Commands;
using QUARAREL.Device.Communication.DeviceBridge;
using QUARAREL.Device.Communication.DeviceBridge.Emitters;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.NameEvents;
using QUARAREL.Device.Communication.Windows10;
using QUARAREL.Device.Communication.Windows10.Connection;


namespace QUARAREL.Device.CLIConsole
{
	internal sealed class JsonConsoleInterface
	{
		/// <summary>
		/// Upper bound in seconds on how long WaitForUserProvidedPin polls before giving up with
		/// null.
		/// </summary>
		private const int PairingTimeoutSeconds = 60;

		private readonly DeviceJsonBridge _jsonInterface;
		/// <summary>
		/// Null means no PIN is pending; a non-null value is consumed and reset by
		/// WaitForUserProvidedPin.
		/// </summary>
		private string _userProvidedPin;

		public JsonConsoleInterface(IDeviceDiscoverer discoverer, ConnectedDeviceLinks connectedComputers)
		{
			DeviceConnector deviceConnector = new DeviceConnector(GetPinFromJsonFunc);
			_jsonInterface = new DeviceJsonBridge(discoverer, deviceConnector, new ConsoleJsonEmitter(), connectedComputers);
		}

		public void Run()
		{
			Console.InputEncoding = Encoding.UTF8;
			Command command;
			do
			{
				// An unparseable line yields null, which is skipped and never ends the loop; the end
				// of input ends it, as quit does.
				string line = Console.ReadLine();
				if (line == null)
					break;
				command = JsonCommandParser.ParseJsonCommand(line);
				if (command != null)
				{
					if (string.Equals(command.CommandName, "upload_catalog", StringComparison.OrdinalIgnoreCase))
					{
						// A command named upload_catalog that is not a SetCatalogCommand loads
						// from an empty string.
						Resources.Catalog = OperationCatalogSupport.LoadCatalogFromJson(
							(command as SetCatalogCommand)?.Json ?? string.Empty);
						_jsonInterface.Emitter.Emit(command.ReceiptNumber, true);
						// In a do-while, continue jumps to the quit test, which fails for
						// upload_catalog, so reading goes on and ExecuteCommand is skipped.
						continue;
					}
					if (string.Equals(command.CommandName, "pin", StringComparison.OrdinalIgnoreCase))
					{
						// Stored before ExecuteCommand so a pending PIN wait can pick it up; a
						// pin-named command of another type stores null.
						_userProvidedPin = (command as PinCommand)?.Pin;
					}
					_jsonInterface.ExecuteCommand(command);
				}

			} while (command == null || !string.Equals(command.CommandName, "quit", StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// For ConfirmPinMatch, it waits and returns the user's PIN only if it equals the request's
		/// PIN exactly, otherwise null. If the request already carries a PIN of another kind, it
		/// announces it and returns null without waiting. Otherwise it waits, prompting only when
		/// no PIN is already pending.
		/// </summary>
		private string GetPinFromJsonFunc(PinCommand? pinRequest)
		{
			if (string.Equals(pinRequest?.PairingKind, "ConfirmPinMatch", StringComparison.OrdinalIgnoreCase))
			{
				EmitPinRequest(pinRequest);
				string userPin = WaitForUserProvidedPin();
				if (!string.Equals(userPin, pinRequest.Pin, StringComparison.Ordinal))
				{
					return null;
				}
				return userPin;
			}
			if (!string.IsNullOrWhiteSpace(pinRequest?.Pin))
			{
				EmitPinRequest(pinRequest);
				return null;
			}
			if (_userProvidedPin == null)
			{
				EmitPinRequest(pinRequest);
			}
			return WaitForUserProvidedPin();
		}

		private void EmitPinRequest(PinCommand pinRequest)
		{
			NamedEventWithPayload<PinCommand> evt = new NamedEventWithPayload<PinCommand>();
			evt.EventName = "pinrequest";
			evt.Payload = pinRequest;
			Console.WriteLine(JsonConvert.SerializeObject(evt));
		}

		private string WaitForUserProvidedPin()
		{
			DateTime start = DateTime.Now;
			// Checks every 100 ms, so about 600 checks fit in the 60-second limit.
			while (DateTime.Now - start < TimeSpan.FromSeconds(PairingTimeoutSeconds))
			{
				Task.Delay(TimeSpan.FromMilliseconds(100)).Wait();
				if (_userProvidedPin != null)
				{
					string pin = _userProvidedPin;
					// Cleared so one PIN answers only one request.
					_userProvidedPin = null;
					return pin;
				}
			}
			return null;
		}
	}
}
