using MelmeVel.Core.Interfaces;
using Serilog;
using Serilog.Events;

namespace MelmeVel.Infrastructure.Logging;

/// <summary>
/// Builds the app's Serilog logger: one file a day in the logs folder.
/// </summary>
public static class SerilogBootstrap
{
    public static ILogger CreateLogger(IPathService paths, LogEventLevel minimumLevel)
    {
        paths.EnsureDirectoryExists(paths.LogsDirectory);
        return new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .WriteTo.File(Path.Combine(paths.LogsDirectory, "melmevel-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
    }
}
