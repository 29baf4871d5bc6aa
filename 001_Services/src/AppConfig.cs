using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.IO;
using System;

/// <summary>
/// Application configuration model containing all launcher settings.
/// </summary>
public class AppConfig
{
    /// <summary>
    /// Desired Docker network name for AppStore.
    /// </summary>
    [JsonPropertyName("appstore_docker_network")]
    public string? AppstoreDockerNetwork { get; set; } = "appstore";

    /// <summary>
    /// Container registry username.
    /// </summary>
    [JsonPropertyName("container_registry_username")]
    public string? ContainerRegistryUsername { get; set; }

    /// <summary>
    /// Container registry token/password.
    /// </summary>
    [JsonPropertyName("container_registry_token")]
    public string? ContainerRegistryToken { get; set; }
    
    /// <summary>
    /// AppStore API endpoint URL.
    /// </summary>
    [JsonPropertyName("appstore_api_url")]
    public string AppstoreApiUrl { get; set; } = "http://localhost:50051";
    
    /// <summary>
    /// WebSocket server address for real-time communication.
    /// </summary>
    [JsonPropertyName("websocket_server_address")]
    public string WebsocketServerAddress { get; set; } = "ws://localhost:50051";
    
    /// <summary>
    /// Deployment environment (e.g., "UAT", "PRD", "DEV").
    /// Used to replace {env} in URLs.
    /// </summary>
    [JsonPropertyName("environment")]
    public string Environment { get; set; } = "UAT";
    
    /// <summary>
    /// URL template for application releases.
    /// </summary>
    [JsonPropertyName("release_url")]
    public string ReleaseUrl { get; set; } = "https://git.example/api/v1/repos/Apps/Unity-Win-{env}/releases";
    
    /// <summary>
    /// URL template for database releases.
    /// </summary>
    [JsonPropertyName("database_release_url")]
    public string DatabaseReleaseUrl { get; set; } = "https://git.example/api/v1/repos/Apps/Database-{env}/releases/latest";
    
    /// <summary>
    /// URL template for AppStore releases.
    /// </summary>
    [JsonPropertyName("appstore_release_url")]
    public string AppstoreReleaseUrl { get; set; } = "https://git.example/api/v1/repos/Apps/Appstore-{env}/releases/latest";
    
    /// <summary>
    /// Application versions tracked per environment.
    /// </summary>
    [JsonPropertyName("app_versions")]
    public Dictionary<string, string> AppVersions { get; set; } = new Dictionary<string, string>();
    
    /// <summary>
    /// Current AppStore version.
    /// </summary>
    [JsonPropertyName("appstore_version")]
    public string AppstoreVersion { get; set; } = "v1.0.0";
    
    /// <summary>
    /// Current launcher version.
    /// </summary>
    [JsonPropertyName("launcher_version")]
    public string LauncherVersion { get; set; } = "v1.0.0";
    
    /// <summary>
    /// Container registry URL.
    /// </summary>
    [JsonPropertyName("container_registry_url")]
    public string ContainerRegistryUrl { get; set; } = "git.example";
    
    /// <summary>
    /// Container image name (without registry and tag).
    /// </summary>
    [JsonPropertyName("container_image_name")]
    public string ContainerImageName { get; set; } = "apps/appstore";
    
    /// <summary>
    /// Gets the version for a specific environment.
    /// </summary>
    public string GetAppVersion(string? environment)
    {
        // With no environment, the first entry in the dictionary's enumeration order is returned,
        // not the highest version. An empty map gives "v1.0.0".
        if (string.IsNullOrEmpty(environment))
        {
            // Return first available version or default
            if (AppVersions != null && AppVersions.Count > 0)
            {
                return AppVersions.First().Value;
            }
            return "v1.0.0";
        }
        
        // AppVersions is null when the JSON sets app_versions to null. This getter replaces it
        // with an empty map.
        if (AppVersions == null)
        {
            AppVersions = new Dictionary<string, string>();
            return "v1.0.0";
        }
        
        return AppVersions.TryGetValue(environment, out string? version) ? version : "v1.0.0";
    }
    
    /// <summary>
    /// Sets the version for a specific environment.
    /// </summary>
    public void SetAppVersion(string? environment, string version)
    {
        // An empty environment or version is ignored silently, so an entry can be overwritten here
        // but never removed.
        if (string.IsNullOrEmpty(environment) || string.IsNullOrEmpty(version))
            return;
            
        if (AppVersions == null)
        {
            AppVersions = new Dictionary<string, string>();
        }
        
        AppVersions[environment] = version;
    }
    
    /// <summary>
    /// Gets the parsed release URL with {env} replaced by Environment.
    /// </summary>
    public string GetParsedReleaseUrl()
    {
        if (string.IsNullOrEmpty(ReleaseUrl))
            return "";
        
        // An empty Environment becomes "QA", not the "UAT" property default. Example: Environment
        // "PRD" gives .../Apps/Unity-Win-PRD/releases.
        var env = string.IsNullOrEmpty(Environment) ? "QA" : Environment;
        return ReleaseUrl.Replace("{env}", env);
    }
    
    /// <summary>
    /// Gets the parsed database release URL.
    /// </summary>
    public string GetParsedDatabaseReleaseUrl()
    {
        // With no database template, the URL is derived from the release URL. For example,
        // .../Apps/Unity-Win-PRD/releases becomes .../Apps/Database-Win-PRD/releases, without the
        // /latest suffix of the default template. A release URL without "Apps/Unity-" comes back
        // unchanged.
        if (string.IsNullOrEmpty(DatabaseReleaseUrl))
            // Fall back to release URL with Database instead of Unity-
            return GetParsedReleaseUrl()?.Replace("Apps/Unity-", "Apps/Database-") ?? "";
        
        var env = string.IsNullOrEmpty(Environment) ? "QA" : Environment;
        return DatabaseReleaseUrl.Replace("{env}", env);
    }
    
    /// <summary>
    /// Gets the parsed AppStore release URL.
    /// </summary>
    public string GetParsedAppstoreReleaseUrl()
    {
        // Unlike the database URL, an empty Environment also takes this fallback, so the "QA"
        // substitution then comes from GetParsedReleaseUrl.
        if (string.IsNullOrEmpty(AppstoreReleaseUrl) || string.IsNullOrEmpty(Environment))
            // Fall back to release URL with Appstore instead of Unity-
            return GetParsedReleaseUrl()?.Replace("Apps/Unity-", "Apps/Appstore-");
            
        return AppstoreReleaseUrl.Replace("{env}", Environment);
    }
    
    /// <summary>
    /// Gets the full container image reference.
    /// </summary>
    public string GetFullImageRef(string tag)
    {
        // A null registry or image name falls back to the defaults, and the tag is inserted as
        // given. Example: tag "v1.2.0" gives git.example/apps/appstore:v1.2.0.
        return $"{ContainerRegistryUrl ?? "git.example"}/{ContainerImageName ?? "apps/appstore"}:{tag}";
    }

    /// <summary>
    /// True if value is safe as a docker network operand (single name, no whitespace).
    /// </summary>
    public static bool IsValidDockerNetworkName(string? name)
    {
        // Accepts 1 to 64 characters made of letters, digits, '_', '.' and '-'. Whitespace and
        // quotes are rejected, so the name stays one token inside a command-line string.
        // char.IsLetterOrDigit also accepts non-ASCII letters and digits.
        if (string.IsNullOrEmpty(name) || name.Length > 64)
        {
            return false;
        }

        // A leading '-', '.' or '_' is rejected, so the name cannot be read as a command-line
        // option.
        if (!char.IsLetterOrDigit(name[0]))
        {
            return false;
        }

        for (var i = 1; i < name.Length; i++)
        {
            var c = name[i];
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '.' && c != '-')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Copies all properties from another AppConfig instance.
    /// </summary>
    public void CopyFrom(AppConfig other)
    {
        if (other == null) return;

        // Only null values in other are skipped. Empty strings still overwrite, unlike the
        // whitespace checks in the merge methods.
        AppstoreApiUrl = other.AppstoreApiUrl ?? AppstoreApiUrl;
        WebsocketServerAddress = other.WebsocketServerAddress ?? WebsocketServerAddress;
        Environment = other.Environment ?? Environment;
        ReleaseUrl = other.ReleaseUrl ?? ReleaseUrl;
        DatabaseReleaseUrl = other.DatabaseReleaseUrl ?? DatabaseReleaseUrl;
        AppstoreReleaseUrl = other.AppstoreReleaseUrl ?? AppstoreReleaseUrl;
        AppstoreVersion = other.AppstoreVersion ?? AppstoreVersion;
        LauncherVersion = other.LauncherVersion ?? LauncherVersion;
        ContainerRegistryUrl = other.ContainerRegistryUrl ?? ContainerRegistryUrl;
        ContainerImageName = other.ContainerImageName ?? ContainerImageName;
        AppstoreDockerNetwork = other.AppstoreDockerNetwork ?? AppstoreDockerNetwork;
        ContainerRegistryUsername = other.ContainerRegistryUsername ?? ContainerRegistryUsername;
        ContainerRegistryToken = other.ContainerRegistryToken ?? ContainerRegistryToken;
        // The map is copied, so later edits to either instance's AppVersions do not reach the
        // other.
        AppVersions = other.AppVersions != null 
            ? new Dictionary<string, string>(other.AppVersions) 
            : AppVersions ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// Merges registry credentials from source into target only if target values are empty/null.
    /// </summary>
    public void MergeRegistryCredentialsFrom(AppConfig source)
    {
        if (source == null) return;
        
        // Only update username/token if current config has empty/null values
        if (string.IsNullOrWhiteSpace(ContainerRegistryUsername) && !string.IsNullOrWhiteSpace(source.ContainerRegistryUsername))
        {
            ContainerRegistryUsername = source.ContainerRegistryUsername;
        }
        
        if (string.IsNullOrWhiteSpace(ContainerRegistryToken) && !string.IsNullOrWhiteSpace(source.ContainerRegistryToken))
        {
            ContainerRegistryToken = source.ContainerRegistryToken;
        }
    }

    /// <summary>
    /// Applies release_url from source when source has a non-empty URL.
    /// </summary>
    public void MergeReleaseUrlFrom(AppConfig source)
    {
        // Unlike the credentials, ReleaseUrl is replaced whenever the source has a non-blank
        // value, even if this instance already has one.
        if (source == null || string.IsNullOrWhiteSpace(source.ReleaseUrl))
            return;
        ReleaseUrl = source.ReleaseUrl;
    }

    /// <summary>
    /// Merges registry credentials from bundled config.json into target if credentials are empty.
    /// </summary>
    public static async Task MergeRegistryCredentialsFromBundledAsync(AppConfig target)
    {
        if (target == null) return;
        
        var bundledPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        if (!File.Exists(bundledPath)) return;
        
        // A read or parse failure is swallowed and leaves target unchanged, because both merges
        // run only after deserialization succeeds.
        try
        {
            var bundledJson = await File.ReadAllTextAsync(bundledPath);
            // Deserialize returns null for a literal JSON null. Both merge methods then return
            // without changes.
            var bundledConfig = JsonSerializer.Deserialize<AppConfig>(bundledJson);
            target.MergeRegistryCredentialsFrom(bundledConfig);
            target.MergeReleaseUrlFrom(bundledConfig);
        }
        catch { }
    }
}
