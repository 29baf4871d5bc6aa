using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Settings stored as JSON. The snake_case names in JsonPropertyName are the keys in the stored
/// file, so renaming one leaves existing saved values unread.
/// </summary>
public class AppConfig
{
    [JsonPropertyName("appstore_api_url")]
    public string AppstoreApiUrl { get; set; } = "http://localhost:50051";
    
    [JsonPropertyName("websocket_server_address")]
    public string WebsocketServerAddress { get; set; } = "ws://localhost:50051";

    [JsonPropertyName("environment")]
    public string Environment { get; set; } = "PROD"; // Default to PROD, can be QA or UAT as well.

    /// <summary>
    /// "{env}" is filled from Environment by GetParsedReleaseUrl. For example, "PROD" gives
    /// ".../Unity-PROD/releases".
    /// </summary>
    [JsonPropertyName("release_url")]
    public string ReleaseUrl { get; set; } = "https://git.example/api/v1/repos/Apps/Unity-{env}/releases";

    [JsonPropertyName("database_release_url")]
    public string DatabaseReleaseUrl { get; set; } = "https://git.example/api/v1/repos/Apps/Database-{env}/releases/latest";

    [JsonPropertyName("appstore_release_url")]
    public string AppstoreReleaseUrl { get; set; } = "https://git.example/api/v1/repos/Apps/Appstore-{env}/releases/latest";

    [JsonPropertyName("app_versions")]
    public Dictionary<string, string> AppVersions { get; set; } = new Dictionary<string, string>();

    [JsonPropertyName("appstore_version")]
    public string AppstoreVersion { get; set; } = "v1.0.0";

    // Launcher self-update feature
    [JsonPropertyName("launcher_version")]
    public string LauncherVersion { get; set; } = "v1.0.0";
    /// <summary>
    /// Gets the version for the specified environment
    /// </summary>
    /// <param name="environment">The environment to get the version for (e.g., "PROD", "QA", "UAT")</param>
    /// <returns>The version string if the environment exists, empty string otherwise</returns>
    public string GetAppVersion(string environment)
    {
        // Handle null or empty environment
        if (string.IsNullOrEmpty(environment))
        {
            // If environment is null or empty, return the first version in the dictionary or default value
            if (AppVersions != null && AppVersions.Count > 0)
            {
                // This takes whichever entry enumerates first, so with several environments stored
                // the result depends on dictionary order.
                return AppVersions.First().Value;
            }
            return "v1.0.0";
        }

        // If AppVersions is null, return default value
        if (AppVersions == null)
        {
            // A JSON null for app_versions deserializes to null. Re-creating the dictionary here
            // means later reads and writes do not see null again.
            AppVersions = new Dictionary<string, string>();
            return "v1.0.0";
        }

        // Try to get the version, return default if not found
        if (AppVersions.TryGetValue(environment, out var version))
        {
            return version;
        }

        return "v1.0.0";
    }

    /// <summary>
    /// Sets the version for the specified environment
    /// </summary>
    /// <param name="environment">The environment to set the version for (e.g., "PROD", "QA", "UAT")</param>
    /// <param name="version">The version string to set</param>
    public void SetAppVersion(string environment, string version)
    {
        // Validate input parameters
        if (string.IsNullOrEmpty(environment) || string.IsNullOrEmpty(version))
        {
            // An empty environment or version is ignored without error, and any existing entry
            // stays unchanged.
            return;
        }

        // Ensure AppVersions dictionary exists
        if (AppVersions == null)
        {
            AppVersions = new Dictionary<string, string>();
        }

        // Set or update the version for the environment
        AppVersions[environment] = version;
    }

    /// <summary>
    /// Gets the parsed release URL by replacing the {env} placeholder with the current environment value
    /// </summary>
    /// <returns>The parsed release URL with environment value inserted</returns>
    public string GetParsedReleaseUrl()
    {
        if (string.IsNullOrEmpty(ReleaseUrl) || string.IsNullOrEmpty(Environment))
        {
            // With no Environment, the template is returned with "{env}" still in it.
            return ReleaseUrl;
        }

        // Replace is ordinal and case-sensitive and swaps every "{env}"; "{ENV}" stays as written.
        return ReleaseUrl.Replace("{env}", Environment);
    }

    /// <summary>
    /// Gets the parsed database release URL by replacing the {env} placeholder with the current environment value
    /// </summary>
    /// <returns>The parsed database release URL with environment value inserted</returns>
    public string GetParsedDatabaseReleaseUrl()
    {
        // If ReleaseUrl is also null, the ?. in the fallback makes this return null.
        if (string.IsNullOrEmpty(DatabaseReleaseUrl) || string.IsNullOrEmpty(Environment))
        {
            // Fallback to using the main release URL pattern but with Database repository
            return GetParsedReleaseUrl()?.Replace("Apps/Unity-", "Apps/Database-");
        }

        return DatabaseReleaseUrl.Replace("{env}", Environment);
    }

    /// <summary>
    /// Gets the parsed Appstore release URL by replacing the {env} placeholder with the current environment value
    /// </summary>
    /// <returns>The parsed Appstore release URL with environment value inserted</returns>
    public string GetParsedAppstoreReleaseUrl()
    {
        if (string.IsNullOrEmpty(AppstoreReleaseUrl) || string.IsNullOrEmpty(Environment))
        {
            // Fallback to using the main release URL pattern but with Appstore repository
            return GetParsedReleaseUrl()?.Replace("Apps/Unity-", "Apps/Appstore-");
        }

        return AppstoreReleaseUrl.Replace("{env}", Environment);
    }
}
