// Stand-in for nopCommerce (the host program): the system log. Written from the plug-in's callers.
using Microsoft.Extensions.Logging;

namespace Nop.Services.Logging;

public interface ILogger
{
    Task WarningAsync(string message);

    Task ErrorAsync(string message, Exception exception = null);
}

/// <summary>
/// Writes to the host's logging (category Nop.Services.Logging.Logger).
/// </summary>
public class Logger(ILogger<Logger> logger) : ILogger
{
    public virtual Task WarningAsync(string message)
    {
        logger.LogWarning("{Message}", message);
        return Task.CompletedTask;
    }

    public virtual Task ErrorAsync(string message, Exception exception = null)
    {
        logger.LogError(exception, "{Message}", message);
        return Task.CompletedTask;
    }
}
