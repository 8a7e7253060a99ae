/*
 * Sends each message to the Serilog pipeline, prefixed with the calling file's name, and
 * optionally echoes it to the Rhino command line with a local timestamp and a four-letter level
 * tag. Serilog must be configured through LoggerService.Init for file output. The Rhino echo does
 * not depend on that configuration.
 */
using Rhino;
using Serilog.Events;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace LanriLor.Utilities
{
    public static class Logger
    {
        /// <summary>
        /// The compiler fills callerFilePath with the source path of the call site, so callers pass
        /// only the message and the flag.
        /// </summary>
        public static void Info(string message, bool showInRhino = true, [CallerFilePath] string callerFilePath = "")
        {
            Serilog.Log.Information(FormatCallerMessage(callerFilePath, message));

            if (showInRhino)
            {
                RhinoApp.WriteLine(FormatLogLine(LogEventLevel.Information, message));
            }
        }

        public static void Warn(string message, bool showInRhino = true, [CallerFilePath] string callerFilePath = "")
        {
            Serilog.Log.Warning(FormatCallerMessage(callerFilePath, message));

            if (showInRhino)
            {
                RhinoApp.WriteLine(FormatLogLine(LogEventLevel.Warning, message));
            }
        }

        public static void Error(string message, Exception? ex = null, bool showInRhino = true, [CallerFilePath] string callerFilePath = "")
        {
            string callerMessage = FormatCallerMessage(callerFilePath, message);

            // Passing the exception separately lets Serilog render it through the {Exception} part
            // of the output template rather than inside the message.
            if (ex != null)
                Serilog.Log.Error(ex, callerMessage);
            else
                Serilog.Log.Error(callerMessage);

            if (showInRhino)
            {
                RhinoApp.WriteLine(FormatLogLine(LogEventLevel.Error, message, ex));
            }
        }

        public static void Debug(string message, [CallerFilePath] string callerFilePath = "")
        {
        }

        private static string FormatCallerMessage(string callerFilePath, string message)
        {
            // For a caller at src/Utilities/LayerUtils.cs this yields "[LayerUtils] message"; an
            // empty path falls back to "Unknown".
            string callerName = Path.GetFileNameWithoutExtension(callerFilePath);
            if (string.IsNullOrWhiteSpace(callerName))
                callerName = "Unknown";

            return $"[{callerName}] {message}";
        }

        private static string FormatLogLine(LogEventLevel level, string message, Exception? ex = null)
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff");
            string levelText = FormatLevel(level);
            string line = $"[{timestamp}] [{levelText}] {message}";

            if (ex == null)
                return line;

            // The exception's full text, including its stack trace, goes on the lines after the
            // message.
            return $"{line}{Environment.NewLine}{ex}";
        }

        /// <summary>
        /// Maps levels to fixed four-letter tags so Rhino lines stay aligned; unrecognized values
        /// print UNKN.
        /// </summary>
        private static string FormatLevel(LogEventLevel level) => level switch
        {
            LogEventLevel.Verbose => "VERB",
            LogEventLevel.Debug => "DEBU",
            LogEventLevel.Information => "INFO",
            LogEventLevel.Warning => "WARN",
            LogEventLevel.Error => "ERRO",
            LogEventLevel.Fatal => "FATA",
            _ => "UNKN"
        };
    }
}
