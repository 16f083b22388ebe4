using System.Text.Json;

namespace quadavan.ServiceCore.Shared;

/// <summary>
/// Reads the host's appsettings.json and the environment file named by GetAppSettingsFileName
/// from the application folder; a value in the environment file overrides the main one.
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

    private static string GetValue(string path)
    {
        string value = null;
        foreach (var fileName in new[] { "appsettings.json", GetAppSettingsFileName() })
        {
            var filePath = Path.Combine(AppContext.BaseDirectory, fileName);
            if (!File.Exists(filePath))
                continue;

            using var document = JsonDocument.Parse(File.ReadAllText(filePath),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var element = document.RootElement;
            var found = true;
            foreach (var name in path.Split(':'))
            {
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element))
                {
                    found = false;
                    break;
                }
            }
            if (found && element.ValueKind == JsonValueKind.String)
                value = element.GetString();
        }
        return value;
    }
}
