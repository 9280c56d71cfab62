/*
 * Parses the command-line switches, loads the operation catalog and runs either the JSON or the
 * human console loop. A help switch or any unknown argument prints usage and exits before any
 * catalog is loaded or device object is created. JSON mode loads the catalog if present or falls
 * back to a default; human mode writes one when missing.
 */
using System;
using QUARAREL.Device.Communication.DeviceBridge;
using QUARAREL.Device.Communication.Windows10;
using QUARAREL.Device.Communication.Windows10.Discovery;

namespace QUARAREL.Device.CLIConsole
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // Null means usage was printed and the program should exit.
            bool? useJson = ParseArgs(args);
            if (useJson == null)
            {
                return;
            }
            DeviceDiscoverer discoverer;
            ConnectedDeviceLinks connectedComputers;
            Resources.Catalog = useJson == true
                ? OperationCatalogSupport.LoadCatalogIfPresentOrDefault()
                : OperationCatalogSupport.LoadCatalogAndWriteIfMissing();

            
            discoverer = new DeviceDiscoverer();
            connectedComputers = new ConnectedDeviceLinks();

            if (useJson == true)
            {
                JsonConsoleInterface consoleInterface = new JsonConsoleInterface(discoverer, connectedComputers);
                consoleInterface.Run();
            }
            else
            {
                HumanInterfacePairing pairing = new HumanInterfacePairing(60);

                HumanConsoleInterface consoleInterface = new HumanConsoleInterface(discoverer, connectedComputers, pairing);
                consoleInterface.Run();
            }
        }

        /// <summary>
        /// Matching is case-insensitive, so "-J" counts as JSON. Repeating the switch is harmless,
        /// and no arguments gives false. For example, ["-j", "x"] sets true, then hits "x", prints
        /// usage and returns null.
        /// </summary>
        private static bool? ParseArgs(string[] args)
        {
            bool useJson = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case Argument.ARGS_HELP:
                    case Argument.ARGS_HELP_SHORT:
                        PrintArgsHelp();
                        // Returning here leaves any remaining arguments unchecked.
                        return null;
                    case Argument.JSON_INTERFACE:
                    case Argument.JSON_SHORT:
                        useJson = true;
                        break;
                    default:
                        PrintArgsHelp();
                        return null;
                }
            }
            return useJson;
        }

        private static void PrintArgsHelp()
        {
            Console.WriteLine($"BriroZa [{Argument.ARGS_HELP_SHORT}|{Argument.ARGS_HELP}] [{Argument.JSON_SHORT}|{Argument.JSON_INTERFACE}]");
            Console.WriteLine($"\t{Argument.ARGS_HELP_SHORT} or {Argument.ARGS_HELP}: prints argument help (which you are reading now), then exits");
            Console.WriteLine($"\t{Argument.JSON_SHORT} or {Argument.JSON_INTERFACE}: switches input/output mode from human readable to Json object passing. Used for calling by script/program.");
        }
    }
}
