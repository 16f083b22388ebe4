/*
 * Builds a map from ReportType to the handler class tagged with ReportAttribute by scanning this
 * assembly once, then creates handler instances from that map on request. The map is filled only
 * in the private constructor and only read afterwards.
 */
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace quadavan.Services
{
    /// <summary>
    /// AllowMultiple lets one worker class serve several report types; Inherited is false, so a
    /// subclass does not take its base class's tags.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class ReportAttribute : Attribute
    {
        public ReportAttribute(ReportType reportType)
        {
            ReportType = reportType;
        }

        public ReportType ReportType { get; set; }
    }

    public class ReportFactory : IReportFactory
    {
        /// <summary>
        /// Lazy defers the assembly scan until Instance is first read and, in its default
        /// thread-safety mode, runs it once.
        /// </summary>
        private static readonly Lazy<IReportFactory> _lazy = new Lazy<IReportFactory>(() => new ReportFactory()); 
        public static IReportFactory Instance { get { return _lazy.Value; } }

        private Dictionary<ReportType, Type> _reportTypeMapper;

        private ReportFactory()
        {
            _reportTypeMapper = new Dictionary<ReportType, Type>();

            // Keeps non-abstract types that implement IReportHandler directly or through a base
            // class; those without ReportAttribute are skipped below.
            Type[] implementors = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => !t.IsAbstract && t.GetInterfaces().Contains(typeof(IReportHandler))).ToList().ToArray();

            foreach (Type t in implementors)
            {
                var reportAttributes = (ReportAttribute[])t.GetCustomAttributes(typeof(ReportAttribute), false);
                if (reportAttributes.Any())
                {
                    foreach (var s in reportAttributes)
                    {
                        try
                        {
                            // Dictionary.Add throws ArgumentException on a repeated ReportType,
                            // which is rethrown as an error naming both classes that claim it.
                            _reportTypeMapper.Add(s.ReportType, t);
                        }
                        catch (ArgumentException e)
                        {
                            Type type;
                            _reportTypeMapper.TryGetValue(s.ReportType, out type);
                            if (type != null)
                                throw new ArgumentException($"Conflicting service type between: {t.Name} and {type}", e);
                            else
                                throw;
                        }
                    }
                }
            }
        }

        public IReportHandler CreateReportHandler(ReportType reportType,
            ILogger logger, ILocalizationSource localizationSource, ITempFileCacheManager tempFileCacheManager, IReportService reportService, ILordavoUserEmailer userEmailer)
        {
            // Returns null for an unmapped type; the mapped class needs a public constructor
            // taking these five arguments in this order.
            return _reportTypeMapper.ContainsKey(reportType) ? (IReportHandler) Activator.CreateInstance(_reportTypeMapper[reportType], logger, localizationSource, tempFileCacheManager, reportService, userEmailer) : null;
        }
    }
}
