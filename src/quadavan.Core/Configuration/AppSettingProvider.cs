/*
 * Declares the application's setting definitions and their defaults. Each may be set at
 * application level and overridden per tenant, and values are strings, so "0", "false" and "1800"
 * are parsed by whatever reads them.
 */
using System.Collections.Generic;
using Abp.Configuration;

namespace quadavan.Configuration
{
    /// <summary>
    /// Defines the application settings with their defaults.
    /// </summary>
    public class AppSettingProvider : SettingProvider
    {
        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context)
        {
            // Definitions marked isVisibleToClients are sent to client scripts, while retention
            // days and expired delay are not. The defaults leave session time-out off with 1800
            // seconds (30 minutes), a notification value of 30 seconds, and the lock screen off.
            // The playback offset and expired delay start at zero, and viewing PINs is off.
            return new[]
            {
                // Zero or less turns the purge of history logs off.
                new SettingDefinition(AppSettings.TenantManagement.HistoryRetentionDays, "0", scopes: SettingScopes.Application | SettingScopes.Tenant),
                new SettingDefinition(AppSettings.TenantManagement.VideoPlaybackOffsetSeconds, "0", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(AppSettings.TenantManagement.AllowViewPin, "false", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(AppSettings.Configuration.ExpiredDelayDays, "0", scopes: SettingScopes.Application | SettingScopes.Tenant),

                new SettingDefinition(AppSettings.UserManagement.SessionTimeOut.IsEnabled, "false", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(AppSettings.UserManagement.SessionTimeOut.TimeOutSecond, "1800", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(AppSettings.UserManagement.SessionTimeOut.ShowTimeOutNotificationSecond, "30", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(AppSettings.UserManagement.SessionTimeOut.ShowLockScreenWhenTimedOut, "false", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true)
            };
        }
    }
}
