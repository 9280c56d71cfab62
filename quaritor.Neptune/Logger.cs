/*
 * Provides static, process-wide logging whose output goes through replaceable delegates. Each
 * level method funnels into Log, which drops a message whose numeric level is above the current
 * threshold. Otherwise Log hands the message to LogMessage, which prints to the console by
 * default. LogError and LogException pass through Log at Error level, so the same threshold
 * filters them. A JSON helper serializes any object for use in log text.
 */
using System;
using System.Diagnostics;

namespace quaritor.Neptune
{
    public class Logger
    {
        public static Action<string> LogMessage = s => { Console.WriteLine(s); };
        
        public static Action<string> LogError = s =>
        {
            Logger.Log("ERROR: " + s, LogLevel.Error);
        };

        public static Action<Exception> LogException = ex =>
        {
            Logger.Log(ex.ToString(), LogLevel.Error);
        };

        /// <summary>
        /// Starts at Critical (0), so only level-0 messages print until SetLogLevel raises it. With
        /// Debug (4), for example, Spam (5) is dropped and the rest print.
        /// </summary>
        private static int _level = (int) LogLevel.Critical;
        public static int Level => _level;
        
        public static void SetLogLevel(int level)
        {
            _level = level;
        }

        public static void SetLogLevel(LogLevel level)
        {
            _level = (int) level;
        }

        public static void Log(string message, int level = 4)
        {
            // Lower numbers are more severe: a message passes when its level is at or below the
            // threshold.
            if (level > Level)
            {
                return;
            }

            LogMessage(message);
        }

        public static void Log(string message, LogLevel level = LogLevel.Info)
        {
            Log(message, (int) level);
        }

        public static void Error(string message)
        {
            Logger.Log(message, LogLevel.Error);
        }
        
        public static void Warning(string message)
        {
            Logger.Log(message, LogLevel.Warning);
        }
        
        public static void Info(string message)
        {
            Logger.Log(message, LogLevel.Info);
        }
        
        public static void Debug(string message)
        {
            Logger.Log(message, LogLevel.Debug);
        }
        
        public static void Spam(string message)
        {
            Logger.Log(message, LogLevel.Spam);
        }
    }

    public static class LoggerExtensions
    {
        public static string Jsonify(this object obj, bool indented = false)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj,
                indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
        }
    }

    public enum LogLevel
    {
        Critical = 0, 
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
        Spam = 5,
    }
}
