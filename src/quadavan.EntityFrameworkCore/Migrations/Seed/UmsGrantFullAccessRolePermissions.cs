/*
 * Grants every known permission name to a list of role ids. GetAllPermissionNames gathers the
 * names from string constants on two classes, from ServiceResourceManager commands and report
 * templates, and from their parent prefixes. For each role, raw SQL reads the role's tenant and
 * its granted and denied names. Denied rows are flipped to granted and absent names are inserted
 * as granted rows. The SQL uses T-SQL syntax (TOP, ISNULL, GETDATE).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed;

public static class UmsGrantFullAccessRolePermissions
{
    public static List<int> SnapshotFullAccessRoles(quadavanDbContext context)
    {
        return new List<int>();
    }

    /// <summary>
    /// After each seed run, grants roles that had full access at the start of this run
    /// to any permission entries added during this run by migration or seed scripts.
    /// </summary>
    public static void GrantMissingPermissions(quadavanDbContext context, List<int> fullAccessRoleIds)
    {
        // An empty list returns before any reflection or query work.
        if (fullAccessRoleIds.Count == 0)
        {
            return;
        }

        // Computed once and shared by every role in the loop.
        var allPermNames = GetAllPermissionNames();

        foreach (var roleId in fullAccessRoleIds)
        {
            // Takes the tenant from any one of the role's permission rows. ISNULL turns a host
            // (null) tenant into -1, and a role with no rows gives a null tenantRow.
            var tenantRow = context.Database.SqlQueryRaw<TenantId>(
                $"SELECT TOP 1 ISNULL(TenantId, -1) AS Value FROM AbpPermissions WHERE RoleId = {roleId} AND Discriminator = 'RolePermissionSetting'").AsEnumerable().FirstOrDefault();

            var existing = context.Database.SqlQueryRaw<PermName>(
                    $"SELECT Name AS Value FROM AbpPermissions WHERE RoleId = {roleId} AND Discriminator = 'RolePermissionSetting' AND IsGranted = 1")
                .Select(x => x.Value)
                .ToHashSet();

            var missing = allPermNames.Where(p => !existing.Contains(p)).ToList();
            if (missing.Count == 0) continue;

            // A null row and -1 both become the SQL literal NULL; tenant 3 becomes "3".
            var tenantParam = (tenantRow?.Value ?? -1) == -1 ? "NULL" : tenantRow.Value.ToString();

            // Names that already have a denied row are updated rather than inserted, so no second
            // row is added for the same name.
            var existingDenied = context.Database.SqlQueryRaw<PermName>(
                    $"SELECT Name AS Value FROM AbpPermissions WHERE RoleId = {roleId} AND Discriminator = 'RolePermissionSetting' AND IsGranted = 0")
                .Select(x => x.Value)
                .ToHashSet();

            var toUpdate = missing.Where(p => existingDenied.Contains(p)).ToList();
            var toInsert = missing.Where(p => !existingDenied.Contains(p)).ToList();

            if (toUpdate.Count > 0)
            {
                // Single quotes inside names are doubled, so O'Neil becomes 'O''Neil'.
                var allNames = string.Join(",", toUpdate.Select(p => $"'{p.Replace("'", "''")}'"));
                context.Database.ExecuteSqlRaw(
                    $"UPDATE AbpPermissions SET IsGranted = 1 WHERE RoleId = {roleId} AND Discriminator = 'RolePermissionSetting' AND Name IN ({allNames})");
            }

            if (toInsert.Count > 0)
            {
                // All absent names go into one multi-row INSERT. Each row gets the current time, a
                // null creator, granted set to 1, the role's tenant and a null user.
                var values = string.Join(",",
                    toInsert.Select(p => $"(GETDATE(), NULL, 'RolePermissionSetting', 1, '{p.Replace("'", "''")}', {tenantParam}, {roleId}, NULL)"));

                context.Database.ExecuteSqlRaw(
                    $"INSERT INTO AbpPermissions (CreationTime, CreatorUserId, Discriminator, IsGranted, Name, TenantId, RoleId, UserId) VALUES {values}");
            }
        }
    }

    private static HashSet<string> GetAllPermissionNames()
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
        // IsLiteral keeps only const fields, so static readonly strings are not collected.
        var staticFields = typeof(AppPermissions).GetFields(flags)
            .Concat(typeof(AppPermsExtension).GetFields(flags))
            .Where(f => f.IsLiteral && f.FieldType == typeof(string))
            .Select(f => (string)f.GetRawConstantValue());

        var rm = new ServiceResourceManager();
        var dynamicCommands = rm.GetAllSupportCommands().Select(c => c.Permission);
        var dynamicReports = rm.GetAllReportTemplates().Select(r => r.Permission);

        // Intermediate node patterns: e.g. "Module2300.Command9" -> also needs "Module2300"
        // and "Report.Guard Patrols" -> also needs "Report"
        var dynamicIntermediates = rm.GetAllSupportCommands()
            .Select(c => c.Permission.Contains('.') ? c.Permission.Substring(0, c.Permission.LastIndexOf('.')) : null)
            .Where(p => p != null);
        // Only the immediate parent is added: "A.B.C" yields "A.B" but not "A".
        var reportIntermediates = rm.GetAllReportTemplates()
            .Select(r => r.Permission.Contains('.') ? r.Permission.Substring(0, r.Permission.LastIndexOf('.')) : null)
            .Where(p => p != null);

        // The HashSet removes names that appear in more than one source.
        return staticFields
            .Concat(dynamicCommands)
            .Concat(dynamicReports)
            .Concat(dynamicIntermediates)
            .Concat(reportIntermediates)
            .ToHashSet();
    }

    private class RoleId
    {
        public int Value { get; set; }
    }

    /// <summary>
    /// Row shape for SqlQueryRaw; each query aliases its column as Value to match this property.
    /// </summary>
    private class TenantId
    {
        public int Value { get; set; }
    }

    private class PermName
    {
        public string Value { get; set; } = null!;
    }
}
