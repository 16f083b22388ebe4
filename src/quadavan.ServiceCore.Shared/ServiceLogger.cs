/*
 * Process-wide holder for one ILogger. Instance lazily creates the single object, RegisterLogger
 * replaces the stored logger, and GetLogger returns null until a logger is registered.
 */
using Microsoft.Extensions.Logging;
using System;

namespace quadavan.ServiceCore.Shared;
public class ServiceLogger
{
    private ILogger _logger;
    private static readonly Lazy<ServiceLogger> _lazy = new(() => new ServiceLogger());

    private ServiceLogger()
    {
    }

    public static ServiceLogger Instance => _lazy.Value;

    public void RegisterLogger(ILogger logger)
    {
        _logger = logger;
    }

    public ILogger GetLogger()
    {
        return _logger;
    }
}
