using System;
using System.IO;
using CytaVex.Apps.MVVM.Services.Data;
using Serilog;

namespace CytaVex.Apps.MVVM.Services.Logging;

/// <summary>The program's log, a daily file in the app-data folder.</summary>
public static class AppLog
{
    private static ILogger _logger = new LoggerConfiguration().WriteTo.File(Path.Combine(
            Path.GetDirectoryName(AppSettingsManager.DefaultPath)!, "logs", "app-.log"),
        rollingInterval: RollingInterval.Day).CreateLogger();

    public static void Error(Exception exception, string template, params object?[] args) =>
        _logger.Error(exception, template, args);

    public static void Error(string template, params object?[] args) => _logger.Error(template, args);

    public static void Warning(string template, params object?[] args) => _logger.Warning(template, args);
}
