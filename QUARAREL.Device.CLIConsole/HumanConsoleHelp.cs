/*
 * Prints usage text for the console. PrintHelp maps a command name, ignoring case, to its usage
 * line and a short description, and falls back to the general command list for any other name.
 * Handlers call it with their own command name when their arguments are missing or unparsable. The
 * interface calls it with an unrecognized command name, which always lands in the fallback,
 * because every name in the switch is also a registered command. PrintHumanPreamble is printed
 * once when the console loop starts.
 */
using System;

namespace QUARAREL.Device.CLIConsole;

internal static class HumanConsoleHelp
{
	/// <summary>
	/// The command must not be null, since it is lower-cased before matching; callers pass either
	/// words split from an input line or the empty string.
	/// </summary>
	internal static void PrintHelp(string command)
	{
		switch (command.ToLowerInvariant())
		{
			case "scantypes":
				System.Console.WriteLine("scantypes");
				System.Console.WriteLine("\tReturns available Bluetooth scan types. No arguments");
				break;
			case "scan":
				System.Console.WriteLine("scan scanType");
				System.Console.WriteLine("\tScans for devices using the specified scan type (integer)");
				break;
			case "stopscan":
				System.Console.WriteLine("stopscan");
				System.Console.WriteLine("\tStops the scan in progress.");
				break;
			case "protocols":
				// The usage lines give the arguments in the order the handlers read them: the
				// device id first, then the connection type as an integer.
				System.Console.WriteLine("protocols deviceID connectionType");
				System.Console.WriteLine("\tReturns a list of the protocols that are available on this dc.");
				System.Console.WriteLine("\tProtocols can be 1 (DiveCAN), 3 (PCHMP) or 0 (Unknown)");
				break;
			case "connect":
				System.Console.WriteLine("connect deviceID connectionType");
				System.Console.WriteLine("\tConnects to the specified device.");
				break;
			case "bondeddevices":
				System.Console.WriteLine("bondeddevices");
				System.Console.WriteLine("\tReturns all devices that are bonded with this machine");
				break;
			case "devices":
				System.Console.WriteLine("devices");
				System.Console.WriteLine("\tPrints the list of currently connected computers.");
				break;
			case "pair":
				System.Console.WriteLine("pair deviceID connectionType");
				System.Console.WriteLine("\tpairs the specified device.");
				break;
			case "pin":
				System.Console.WriteLine("pin pin_number");
				// This matches HumanInterfacePairing: a submitted pin is stored once and consumed
				// by the next wait, whatever the connection type.
				System.Console.WriteLine("\ttells the pairing system to use the specified pin (once only). Currently supported for BTLE only.");
				break;
			case "unpair":
				System.Console.WriteLine("unpair deviceID connectionType");
				System.Console.WriteLine("\tunpairs the specified device.");
				break;
			case "sendblock":
				System.Console.WriteLine("sendblock deviceID bytes");
				System.Console.WriteLine("\tsends bytes to the specified device.");
				System.Console.WriteLine("\tNote that the byte format requires two hex characters per byte.");
				System.Console.WriteLine("\tBytes will be chunked if needed (but not SLIP encoded) before sending.");
				break;
			case "blocks":
				System.Console.WriteLine("blocks deviceID ");
				System.Console.WriteLine("\treturns the number of frames that the device has sent that have not yet been read.");
				break;
			case "readblock":
				// ReadBlockAsync reads the timeout as an integer and passes it on to the link as a
				// count of milliseconds.
				System.Console.WriteLine("readblock deviceID timeout_ms");
				System.Console.WriteLine("\treads bytes from the specified device.");
				System.Console.WriteLine("\tTimeout will occur if the device has not sent bytes before timeout_ms elapses.");
				System.Console.WriteLine("\tBytes will dechunked if needed, but will not be slip decoded before writing to screen.");
				break;
			case "disconnect":
				System.Console.WriteLine("disconnect deviceID");
				System.Console.WriteLine("\tdisconnects from the specified device.");
				break;
			case "help":
				System.Console.WriteLine("help [command]");
				System.Console.WriteLine("\tPrints useful help messages");
				break;
			case "quit":
				System.Console.WriteLine("quit");
				System.Console.WriteLine("\tQuits the program");
				break;
			// Names with no case, such as version, exit and the empty string, all get the general
			// list.
			default:
				PrintGenericHelp();
				break;
		}
	}

	/// <summary>
	/// Commands are grouped by area; devices, help, version and exit are registered but not listed
	/// here.
	/// </summary>
	internal static void PrintGenericHelp()
	{
		System.Console.WriteLine("-=-=-=Help-=-=-=-");
		System.Console.WriteLine("Available Commands: (type help commandName for more info)");
		System.Console.WriteLine();
		System.Console.WriteLine("Discovery");
		System.Console.WriteLine("\tscantypes");
		System.Console.WriteLine("\tscan");
		System.Console.WriteLine("\tstopscan");
		System.Console.WriteLine("\tbondeddevices");
		System.Console.WriteLine("Connection");
		System.Console.WriteLine("\tprotocols");
		System.Console.WriteLine("\tconnect");
		System.Console.WriteLine("DataLink");
		System.Console.WriteLine("\tsendblock");
		System.Console.WriteLine("\tblocks");
		System.Console.WriteLine("\treadblock");
		System.Console.WriteLine("\tdisconnect");
		System.Console.WriteLine("Pairing");
		System.Console.WriteLine("\tpair");
		System.Console.WriteLine("\tpin");
		System.Console.WriteLine("\tunpair");
		System.Console.WriteLine();
		System.Console.WriteLine("\tquit");
	}

	/// <summary>
	/// Its API number is kept in step by hand with the output of the version command.
	/// </summary>
	internal static void PrintHumanPreamble()
	{
		System.Console.WriteLine("Tordefen Device Console (API 3). Type help for more information.");
	}
}
