/*
 * Holds one process-wide ILogger in a lazily created singleton. RegisterLogger replaces whatever
 * logger was stored before, and GetLogger returns the stored logger, which is null until a logger
 * has been registered.
 */
using Microsoft.Extensions.Logging;

namespace quadavan.ServiceCore.Shared;

public class ServiceLogger
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode is thread-safe, so concurrent first access still creates
    /// only one instance.
    /// </summary>
    private static readonly Lazy<ServiceLogger> _lazy = new(() => new ServiceLogger());
    private ILogger _logger;

    private ServiceLogger()
    { }

    public static ServiceLogger Instance => _lazy.Value;

    public void RegisterLogger(ILogger logger)
    {
        _logger = logger;
    }

    public ILogger GetLogger() => _logger;
}
