using System.Linq;
using System.Reflection;
using Abp.Authorization;

namespace quadavan.Authorization
{
    /// <summary>
    /// Defines the permissions that the app services' [AbpAuthorize] attributes name and AppAuthorizationProvider
    /// has not defined, each as a child of the name before its last dot (so that no app service asks for a
    /// permission nobody can be granted).
    /// </summary>
    public class AppAuthProviderExtension : AuthorizationProvider
    {
        public override void SetPermissions(IPermissionDefinitionContext context)
        {
            var names = typeof(AppAuthProviderExtension).Assembly.GetTypes()
                .SelectMany(t => new MemberInfo[] { t }.Concat(t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
                .SelectMany(m => m.GetCustomAttributes<AbpAuthorizeAttribute>(false))
                .SelectMany(a => a.Permissions)
                .Distinct()
                .OrderBy(n => n.Count(c => c == '.'));

            foreach (var name in names)
            {
                if (Find(context, name) != null)
                {
                    continue;
                }

                var dot = name.LastIndexOf('.');
                var parent = dot > 0 ? Find(context, name.Substring(0, dot)) : null;
                if (parent != null)
                {
                    parent.CreateChildPermission(name);
                }
                else
                {
                    context.CreatePermission(name);
                }
            }
        }

        /// <summary>The context finds only the permissions made at its top level; a child is found under its parent.</summary>
        private static Permission Find(IPermissionDefinitionContext context, string name)
        {
            var dot = name.LastIndexOf('.');
            return context.GetPermissionOrNull(name)
                ?? (dot > 0 ? Find(context, name.Substring(0, dot))?.Children.FirstOrDefault(c => c.Name == name) : null);
        }
    }
}
