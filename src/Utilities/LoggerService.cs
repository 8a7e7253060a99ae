/*
 * Configures the global Serilog logger once to write daily-rolling text files under the user's
 * application data folder, and flushes it on shutdown. Init is guarded by a flag that is set only
 * after configuration succeeds, so a later call can retry a failed attempt.
 */
using Serilog;
using System;
using System.IO;

namespace LanriLor.Utilities;

public static class LoggerService
{
    private static bool _initialized;

    public static void Init()
    {
        if (_initialized)
            return;

        try
        {
            string logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LanriLor",
                "Logs");

            Directory.CreateDirectory(logDir);

            // Serilog adds the rolling period to the "log-.txt" name. A new file also starts past
            // 5,000,000 bytes, and only the newest seven files are kept.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                .WriteTo.File(
                    path: Path.Combine(logDir, "log-.txt"),
                    outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.ffff}] [{Level:u4}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 5000000L,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 7)
                .CreateLogger();

            _initialized = true;
            // showInRhino is false, so this start-up note goes to the file only.
            Logger.Info("Logging initialized", false);
        }
        catch
        {
            // logger must never break the plugin
        }
    }

    public static void Shutdown()
    {
        try
        {
            Log.CloseAndFlush();
        }
        catch
        {
        }
    }
}
