// Short examples of the library calls that the console program does not make.
return args.FirstOrDefault() switch
{
    "transport" when args.Length == 3 => await TransportExample.RunAsync(args[1], int.Parse(args[2])),
    "catalog" when args.Length == 6 => CatalogExample.Run(args[1], args[2], args[3], args[4], int.Parse(args[5])),
    "pipeline" => await PipelineExample.RunAsync(),
    "bridge" => await BridgeExample.RunAsync(),
    "datalink" when args.Length == 2 => await DataLinkExample.RunAsync(args[1]),
    "unpair" when args.Length == 3 => await UnpairExample.RunAsync(args[1], int.Parse(args[2])),
    _ => Usage(),
};

// Reached for any argument list that no switch arm takes, including a known command with the wrong
// count, such as "transport" with an address but no kind (two arguments, not three). The 1 it
// returns becomes the process exit code, because the top-level statements return the switch
// result.
static int Usage()
{
    Console.WriteLine("examples transport <address> <kind>");
    // The command name counts as the first argument, so "catalog" needs these five more to make
    // the six that the switch checks.
    Console.WriteLine("examples catalog <full catalog json> <output json> <product> <capability> <firmware version>");
    Console.WriteLine("examples pipeline");
    Console.WriteLine("examples bridge");
    Console.WriteLine("examples datalink <address>");
    Console.WriteLine("examples unpair <address> <kind>");
    return 1;
}
