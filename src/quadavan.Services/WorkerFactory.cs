/*
 * Maps each ReportType to a handler class and creates handlers on request. A lazily created
 * singleton scans the executing assembly once: concrete types whose interfaces include
 * IReportHandler, including through a base class, are registered under each Report attribute they
 * carry. A ReportType claimed by two classes stops construction with an exception.
 * CreateReportHandler creates the mapped class through reflection, using the five dependencies in
 * a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;

namespace quadavan.Services;

/// <summary>
/// Specifies the ReportType that a class handles.
/// The factory creates class instances based on this attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class ReportAttribute(ReportType reportType) : Attribute
{
    /// <summary>
    /// Gets or sets the report type.
    /// </summary>
    public ReportType ReportType { get; set; } = reportType;
}

public class ReportFactory : IReportFactory
{
    /// <summary>
    /// Lazy's default mode runs the assembly scan once, even if several threads ask for Instance at
    /// the same time.
    /// </summary>
    private static readonly Lazy<IReportFactory> _lazy = new(() => new ReportFactory());

    public static IReportFactory Instance => _lazy.Value;

    private Dictionary<ReportType, Type> _reportTypeMapper;

    private ReportFactory()
    {
        _reportTypeMapper = [];
        foreach (var serviceType in Assembly.GetExecutingAssembly().GetTypes()
                       .Where(t => !t.IsAbstract && t.GetInterfaces().Contains(typeof(IReportHandler))).ToList())
        {
            // AllowMultiple lets one class register under several report types, so every attribute
            // is processed.
            var attributes = (ReportAttribute[])serviceType.GetCustomAttributes(typeof(ReportAttribute), false);
            if (attributes.Any())
            {
                foreach (var attribute in attributes)
                {
                    try
                    {
                        // Dictionary.Add throws ArgumentException when the key already exists,
                        // which is how duplicate registrations are found.
                        _reportTypeMapper.Add(attribute.ReportType, serviceType);
                    }
                    catch (ArgumentException ex)
                    {
                        _reportTypeMapper.TryGetValue(attribute.ReportType, out var currentType);
                        if (currentType != null)
                        {
                            // Names both competing classes so the conflict can be found from the
                            // message alone.
                            throw new ArgumentException(
                                $"Conflicting service type between: {serviceType.Name} and {currentType}", ex);
                        }

                        throw;
                    }
                }
            }
        }
    }

    public IReportHandler CreateReportHandler(ReportType reportType, ILogger logger,
                                              ILocalizationSource localizationSource,
                                              ITempFileCacheManager tempFileCacheManager,
                                              IReportService reportService, ILordavoUserEmailer userEmailer)
    {
        if (_reportTypeMapper.ContainsKey(reportType))
        {
            // The argument order must match the worker constructors; a mismatch throws
            // MissingMethodException at this point.
            return Activator.CreateInstance(_reportTypeMapper[reportType], [
                logger, localizationSource, tempFileCacheManager, reportService, userEmailer]) as IReportHandler;
        }

        // Unregistered report types give null, so callers must check before calling Run.
        return null;
    }
}
