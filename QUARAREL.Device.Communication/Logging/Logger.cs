namespace QUARAREL.Logging
{
    /// <summary>
    /// Lower numbers are more severe; a message is written when its level is at or below Level.
    /// </summary>
    public enum LogLevel
    {
        Critical = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
        Spam = 5,
    }

    /// <summary>
    /// Writes to standard error, so that standard output carries only the program's answers.
    /// </summary>
    public static class Logger
    {
        public static LogLevel Level { get; set; } = LogLevel.Warning;

        public static void Log(string message, LogLevel level)
        {
            if (level <= Level)
            {
                Console.Error.WriteLine($"[{level}] {message}");
            }
        }

        public static void Error(string message) => Log(message, LogLevel.Error);

        public static void Warn(string message) => Log(message, LogLevel.Warning);

        public static void Info(string message) => Log(message, LogLevel.Info);

        public static void Debug(string message) => Log(message, LogLevel.Debug);

        public static void Spam(string message) => Log(message, LogLevel.Spam);
    }

    public static class DiagnosticExtensions
    {
        /// <summary>
        /// Uppercase hex pairs with no separator, so 34 F3 gives "34F3".
        /// </summary>
        public static string ToHexString(this byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }
    }
}
