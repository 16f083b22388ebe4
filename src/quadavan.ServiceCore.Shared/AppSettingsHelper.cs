using Microsoft.Extensions.Configuration;

namespace quadavan.ServiceCore.Shared;

/// <summary>
/// Reads the settings the hosts read, in the order ASP.NET Core's configuration applies them: the
/// application folder's appsettings.json, the environment file named by GetAppSettingsFileName, then
/// environment variables (ConnectionStrings__Default and the like); a later source overrides an earlier one.
/// </summary>
public static class AppSettingsHelper
{
    /// <summary>
    /// "appsettings.{environment}.json", the environment coming from DOTNET_ENVIRONMENT or
    /// ASPNETCORE_ENVIRONMENT and defaulting to Production.
    /// </summary>
    public static string GetAppSettingsFileName()
    {
        var environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                          ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                          ?? "Production";
        return $"appsettings.{environment}.json";
    }

    public static string GetDbConnection() => GetValue("ConnectionStrings:Default");

    /// <summary>
    /// The installation's runtime encryption key, App:RuntimeEncryptionKey; empty when not set.
    /// </summary>
    public static string GetRuntimeEncryptionKey() => GetValue("App:RuntimeEncryptionKey") ?? string.Empty;

    private static string GetValue(string path) =>
        new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile(GetAppSettingsFileName(), optional: true)
            .AddEnvironmentVariables()
            .Build()[path];
}
