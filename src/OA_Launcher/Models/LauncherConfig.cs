/*
 * Holds launcher settings bound to snake_case JSON keys, with defaults for the environment, the
 * release URL template and the version, and builds the release URL by filling the {env}
 * placeholder.
 */
using System.Text.Json.Serialization;

namespace OA_Launcher.Models;

public class LauncherConfig
{
    [JsonPropertyName("environment")]
    public string Environment { get; set; } = "QA";
    
    [JsonPropertyName("launcher_release_url")]
    public string LauncherReleaseUrl { get; set; } = "https://git.example/api/v1/repos/Apps/Launcher-{env}/releases/latest";
    
    [JsonPropertyName("launcher_version")]
    public string LauncherVersion { get; set; } = "v1.0.0";
    
    // Helper method to get the release URL with environment interpolated
    public string GetParsedLauncherReleaseUrl(string? environment = null)
    {
        // When either the template or the configured Environment is empty, a fixed QA release URL
        // comes back, whatever argument was passed.
        if (string.IsNullOrEmpty(LauncherReleaseUrl) || string.IsNullOrEmpty(Environment))
        {
            return "https://git.example/api/v1/repos/Apps/Launcher-QA/releases/latest";
        }
        
        // An explicit argument wins over the configured environment; e.g. passing "PROD" turns
        // "Launcher-{env}" into "Launcher-PROD".
        return LauncherReleaseUrl.Replace("{env}", environment ?? Environment);
    }
} 
