using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Localization;
using Castle.Core.Logging;
using quadavan.ServiceCore.Shared;

namespace quadavan.Authorization
{
    /// <summary>
    /// Defines the permission tree: every name of AppPermissions, a report permission per ReportType under
    /// Pages.Reports, and the command and report permissions that the system resources name. Each name is a
    /// child of the name before its last dot.
    /// </summary>
    public class AppAuthorizationProvider : AuthorizationProvider
    {
        private readonly IIocResolver _iocResolver;

        public ILogger Logger { get; set; }

        public AppAuthorizationProvider(IIocResolver iocResolver)
        {
            _iocResolver = iocResolver;
            Logger = NullLogger.Instance;
        }

        public override void SetPermissions(IPermissionDefinitionContext context)
        {
            var names = typeof(AppPermissions)
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral && f.FieldType == typeof(string))
                .Select(f => (string)f.GetRawConstantValue())
                .ToList();

            names.AddRange(Enum.GetNames(typeof(ReportType)).Select(r => $"{AppPermissions.Pages_Reports}.{r}"));
            names.AddRange(GetResourcePermissions());

            var created = new Dictionary<string, Permission>();
            foreach (var name in names.Distinct().OrderBy(n => n.Count(c => c == '.')).ThenBy(n => n, StringComparer.Ordinal))
            {
                CreatePermission(context, created, name);
            }
        }

        private IEnumerable<string> GetResourcePermissions()
        {
            try
            {
                using (var resourceManager = _iocResolver.ResolveAsDisposable<IServiceResourceManager>())
                {
                    return resourceManager.Object.GetAllSupportCommands().Select(c => c.Permission)
                        .Concat(resourceManager.Object.GetAllReportTemplates().Select(r => r.Permission))
                        .Where(p => !string.IsNullOrEmpty(p))
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                // Without the system resources there are no command or report permissions to define.
                Logger.Warn("Command and report permissions of the system resources are not defined: " + ex.Message, ex);
                return Enumerable.Empty<string>();
            }
        }

        private static Permission CreatePermission(IPermissionDefinitionContext context, IDictionary<string, Permission> created, string name)
        {
            if (created.TryGetValue(name, out var existing))
            {
                return existing;
            }

            // The application module adds this provider once more: a second pass finds what the first made.
            var dot = name.LastIndexOf('.');
            var parent = dot < 0 ? null : CreatePermission(context, created, name.Substring(0, dot));
            var permission = dot < 0
                ? context.GetPermissionOrNull(name) ?? context.CreatePermission(name, L(name))
                : parent.Children.FirstOrDefault(c => c.Name == name) ?? parent.CreateChildPermission(name, L(name));

            created[name] = permission;
            return permission;
        }

        private static ILocalizableString L(string name)
        {
            return new LocalizableString(name, quadavanConsts.LocalizationSourceName);
        }
    }
}
