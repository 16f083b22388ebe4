/*
 * Stores default settings for tenant 1: English as the default language and four session time-out
 * values. Each setting is added only if no tenant-wide row with that name exists, and is saved at
 * once.
 */
using System.Linq;
using quadavan.EntityFrameworkCore;
using Abp.Configuration;
using Abp.Localization;
using Microsoft.EntityFrameworkCore;

namespace quadavan.Migrations.Seed.Host;

public class DefaultSettingsCreator
{
    private readonly quadavanDbContext _context;

    public DefaultSettingsCreator(quadavanDbContext context)
    {
        _context = context;
    }

    public void Create()
    {
        // The tenant Id is fixed at 1 for all five settings.
        int? tenantId = 1;

        // Languages
        AddSettingIfNotExists(LocalizationSettingNames.DefaultLanguage, "en", tenantId);

        AddSettingIfNotExists("App.UserManagement.SessionTimeOut.IsEnabled", "true", tenantId);
        // The time-out is in seconds, so 1800 is 30 minutes.
        AddSettingIfNotExists("App.UserManagement.SessionTimeOut.TimeOutSecond", "1800", tenantId);

        AddSettingIfNotExists("App.UserManagement.SessionTimeOut.ShowTimeOutNotificationSecond", "30", tenantId);
        AddSettingIfNotExists("App.UserManagement.SessionTimeOut.ShowLockScreenWhenTimedOut", "false", tenantId);

    }

    private void AddSettingIfNotExists(string name, string value, int? tenantId = null)
    {
        // UserId must be null, so only tenant-wide rows block the insert and per-user rows do not.
        if (_context.Settings.IgnoreQueryFilters().Any(s => s.Name == name && s.TenantId == tenantId && s.UserId == null))
        {
            return;
        }

        _context.Settings.Add(new Setting(tenantId, null, name, value));
        _context.SaveChanges();
    }
}
