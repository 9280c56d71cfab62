/*
 * Holds the command-line switch spellings that Program matches against lowercased arguments and
 * prints in its usage text.
 */
namespace QUARAREL.Device.CLIConsole
{
    internal class Argument
    {
        public const string JSON_INTERFACE = "--json";
        public const string JSON_SHORT = "-j";
        public const string ARGS_HELP = "--help";
        public const string ARGS_HELP_SHORT = "-h";
    }
}
