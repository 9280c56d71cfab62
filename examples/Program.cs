// Short examples of the library calls that the console program does not make.
// Usage: dotnet run --project examples -- transport <address> <kind>
return args.FirstOrDefault() switch
{
    "transport" when args.Length == 3 => await TransportExample.RunAsync(args[1], int.Parse(args[2])),
    _ => Usage(),
};

static int Usage()
{
    Console.WriteLine("examples transport <address> <kind>");
    return 1;
}
