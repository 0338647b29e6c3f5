/*
 * Logging as the library calls it: ILog.For names the category, This holds a message that is built
 * only when the level it is written at is on. Writes through Microsoft.Extensions.Logging.
 */
using Microsoft.Extensions.Logging;

namespace Lantenix.Common.Logging;

public interface ILog
{
    ILog For<T>();

    ILog For(object owner);

    LogMessage This(Func<string> message);
}

public class Log : ILog
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    public Log(ILoggerFactory loggerFactory) : this(loggerFactory, loggerFactory.CreateLogger<Log>())
    {
    }

    private Log(ILoggerFactory loggerFactory, ILogger logger)
    {
        _loggerFactory = loggerFactory;
        _logger = logger;
    }

    public ILog For<T>() => new Log(_loggerFactory, _loggerFactory.CreateLogger<T>());

    public ILog For(object owner) => new Log(_loggerFactory, _loggerFactory.CreateLogger(owner.GetType()));

    public LogMessage This(Func<string> message) => new(_logger, message);
}

/// <summary>
/// Each level method returns whether the message was written.
/// </summary>
public record LogMessage(ILogger Logger, Func<string> Message)
{
    public bool Trace() => Write(LogLevel.Trace);

    public bool Debug() => Write(LogLevel.Debug);

    public bool Information() => Write(LogLevel.Information);

    public bool Warning() => Write(LogLevel.Warning);

    private bool Write(LogLevel level)
    {
        if (!Logger.IsEnabled(level))
        {
            return false;
        }

        Logger.Log(level, "{Message}", Message());
        return true;
    }
}
