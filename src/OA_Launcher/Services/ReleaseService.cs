/*
 * Fetches release metadata over HTTP for three sources and checks whether a local database needs
 * updating. The app and appstore lookups download a list of releases and pick the one whose tag
 * equals a version from the configuration, while the database lookup takes the single release its
 * URL returns; both paths end in the same JSON parser, which builds a Release from the tag, date,
 * notes and first downloadable asset. The fetch helpers turn HTTP errors, empty bodies, parse
 * errors and exceptions into null results and record each outcome as a trace event. The local
 * database version is read by running the sqlite3 command-line program, and one HttpClient is
 * shared by all requests until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CliWrap.Buffered;
using OA_Launcher.Models;

namespace OA_Launcher.Services
{
    /// <summary>
    /// Service responsible for fetching release information from configured URLs
    /// </summary>
    public class ReleaseService
    {
        /// <summary>
        /// Shared by every request this instance makes, including the three concurrent ones in
        /// GetAllReleasesAsync; its timeout and default headers are set once in the constructor.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly AppConfig _config;

        public ReleaseService(AppConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // A request that runs past the 30-second timeout ends in a cancellation exception,
            // which the fetch helpers catch in their OperationCanceledException branch, so a slow
            // server is recorded as cancelled rather than failed.
            _httpClient = new HttpClient();
            
            // Configure HTTP client with reasonable defaults
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "OA-Launcher/1.0");
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        /// <summary>
        /// Gets the latest OA app release information from the oa_release_url
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for the async operation</param>
        /// <returns>Release information or null if failed to fetch</returns>
        public async Task<Release> GetOAAppReleaseAsync(CancellationToken cancellationToken = default)
        {
            return await TracingUtility.TraceOperationAsync(
                "ReleaseService.GetOAAppRelease",
                async activity =>
                {
                    // The version comes from the configuration for the current environment; if it
                    // is null or empty the helper returns null without sending a request.
                    var targetVersion = _config.GetAppVersion(_config.Environment);
                    var releaseUrl = _config.GetParsedReleaseUrl();
                    activity?.SetTag("release.url", releaseUrl);
                    activity?.SetTag("release.type", "oa_app");
                    activity?.SetTag("release.target_version", targetVersion);
                    
                    Console.WriteLine($"Getting OA app release from URL: {releaseUrl} for version: {targetVersion}");
                    // Matched by exact tag name against the list at releaseUrl, so the result is
                    // the configured version, not necessarily the newest release.
                    return await GetSpecificVersionReleaseAsync(releaseUrl, targetVersion, cancellationToken);
                },
                new Dictionary<string, object>
                {
                    ["operation.type"] = "get_oa_app_release"
                });
        }

        /// <summary>
        /// Gets the latest App Store release information from the appstore_release_url
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for the async operation</param>
        /// <returns>Release information or null if failed to fetch</returns>
        public async Task<Release> GetAppStoreReleaseAsync(CancellationToken cancellationToken = default)
        {
            return await TracingUtility.TraceOperationAsync(
                "ReleaseService.GetAppStoreRelease",
                async activity =>
                {
                    var targetVersion = _config.AppstoreVersion;
                    // App Store uses releases/latest endpoint, so we need to modify the URL to use releases endpoint
                    var baseUrl = _config.GetParsedAppstoreReleaseUrl().Replace("/latest", "");
                    activity?.SetTag("release.url", baseUrl);
                    activity?.SetTag("release.type", "appstore");
                    activity?.SetTag("release.target_version", targetVersion);
                    
                    Console.WriteLine($"Getting App Store release from URL: {baseUrl} for version: {targetVersion}");
                    return await GetSpecificVersionReleaseAsync(baseUrl, targetVersion, cancellationToken);
                },
                new Dictionary<string, object>
                {
                    ["operation.type"] = "get_appstore_release"
                });
        }

        /// <summary>
        /// Gets the latest Database release information from the database_release_url
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for the async operation</param>
        /// <returns>Release information or null if failed to fetch</returns>
        public async Task<Release> GetDatabaseReleaseAsync(CancellationToken cancellationToken = default)
        {
            return await TracingUtility.TraceOperationAsync(
                "ReleaseService.GetDatabaseRelease",
                async activity =>
                {
                    var releaseUrl = _config.GetParsedDatabaseReleaseUrl();
                    activity?.SetTag("release.url", releaseUrl);
                    activity?.SetTag("release.type", "database");
                    
                    Console.WriteLine($"Getting Database release from URL: {releaseUrl}");
                    // No version is matched here: whatever single release object the URL returns
                    // is taken as the latest database release.
                    return await GetReleaseFromUrlAsync(releaseUrl, cancellationToken);
                },
                new Dictionary<string, object>
                {
                    ["operation.type"] = "get_database_release"
                });
        }

        /// <summary>
        /// Checks if database update is available by comparing versions
        /// </summary>
        /// <param name="currentDbPath">Path to current database file</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Tuple indicating if update is available and the latest version</returns>
        public async Task<(bool updateAvailable, string latestVersion, string currentVersion)> CheckDatabaseUpdatesAsync(string currentDbPath, CancellationToken cancellationToken = default)
        {
            return await TracingUtility.TraceOperationAsync(
                "ReleaseService.CheckDatabaseUpdates",
                async activity =>
                {
                    activity?.SetTag("database.path", currentDbPath);
                    
                    var latestRelease = await GetDatabaseReleaseAsync(cancellationToken);
                    if (latestRelease == null)
                    {
                        TracingUtility.AddEvent("database.update_check_failed", new Dictionary<string, object>
                        {
                            ["reason"] = "failed_to_get_latest_release"
                        });
                        // A failed fetch yields (false, null, null); the null latest version is
                        // what sets this case apart from an up-to-date database.
                        return (false, null, null);
                    }

                    var latestVersion = latestRelease.Version;
                    string currentVersion = null;
                    // Starts as true so each path that cannot read a local version reports an
                    // update: a missing or small file, an empty version, or an error while running
                    // sqlite3.
                    bool updateAvailable = true;

                    // Check if current database exists
                    if (File.Exists(currentDbPath) && new FileInfo(currentDbPath).Length >= 10240)
                    {
                        try
                        {
                            // A non-zero sqlite3 exit gives null and an empty table gives an empty
                            // string; both skip the comparison, leave updateAvailable at true and
                            // are returned as currentVersion.
                            currentVersion = await GetCurrentDatabaseVersionAsync(currentDbPath);
                            if (!string.IsNullOrEmpty(currentVersion))
                            {
                                // Plain string equality, so any textual difference counts as an
                                // update, e.g. "1.2" against "1.2.0" reports true.
                                updateAvailable = currentVersion != latestVersion;
                                TracingUtility.AddEvent("database.version_comparison", new Dictionary<string, object>
                                {
                                    ["current_version"] = currentVersion,
                                    ["latest_version"] = latestVersion,
                                    ["update_available"] = updateAvailable
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // If we can't read current version, assume update is needed
                            TracingUtility.AddEvent("database.version_check_error", new Dictionary<string, object>
                            {
                                ["error"] = ex.Message
                            });
                            updateAvailable = true;
                        }
                    }
                    else
                    {
                        // Database doesn't exist or is invalid
                        TracingUtility.AddEvent("database.file_not_found_or_invalid", new Dictionary<string, object>
                        {
                            ["path"] = currentDbPath,
                            ["exists"] = File.Exists(currentDbPath),
                            ["size"] = File.Exists(currentDbPath) ? new FileInfo(currentDbPath).Length : 0
                        });
                    }

                    return (updateAvailable, latestVersion, currentVersion);
                },
                new Dictionary<string, object>
                {
                    ["operation.type"] = "check_database_updates"
                });
        }

        /// <summary>
        /// Gets all release information (OA app, App Store, and Database)
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Dictionary with release information</returns>
        public async Task<Dictionary<string, Release>> GetAllReleasesAsync(CancellationToken cancellationToken = default)
        {
            return await TracingUtility.TraceOperationAsync(
                "ReleaseService.GetAllReleases",
                async activity =>
                {
                    var results = new Dictionary<string, Release>();
                    
                    // Run all requests in parallel
                    var tasks = new[]
                    {
                        Task.Run(async () =>
                        {
                            var release = await GetOAAppReleaseAsync(cancellationToken);
                            return new KeyValuePair<string, Release>("oa_app", release);
                        }, cancellationToken),
                        Task.Run(async () =>
                        {
                            var release = await GetAppStoreReleaseAsync(cancellationToken);
                            return new KeyValuePair<string, Release>("appstore", release);
                        }, cancellationToken),
                        Task.Run(async () =>
                        {
                            var release = await GetDatabaseReleaseAsync(cancellationToken);
                            return new KeyValuePair<string, Release>("database", release);
                        }, cancellationToken)
                    };

                    // WhenAll returns results in task order, but the key in each pair, not its
                    // position, decides where a release is stored.
                    var completedTasks = await Task.WhenAll(tasks);
                    
                    foreach (var result in completedTasks)
                    {
                        results[result.Key] = result.Value;
                    }

                    // Once WhenAll has completed, all three keys are present because each task
                    // returns a fixed key, so these lookups cannot miss; a null value means that
                    // source produced no release.
                    TracingUtility.AddEvent("release.all_fetched", new Dictionary<string, object>
                    {
                        ["oa_app_success"] = results["oa_app"] != null,
                        ["appstore_success"] = results["appstore"] != null,
                        ["database_success"] = results["database"] != null
                    });

                    return results;
                },
                new Dictionary<string, object>
                {
                    ["operation.type"] = "get_all_releases"
                });
        }

        /// <summary>
        /// Gets release information for a specific version from a releases URL
        /// </summary>
        /// <param name="releasesUrl">URL that returns a list of releases</param>
        /// <param name="targetVersion">Target version tag name (e.g., "1.0.0-dev.5")</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Release information or null if failed to fetch</returns>
        private async Task<Release> GetSpecificVersionReleaseAsync(string releasesUrl, string targetVersion, CancellationToken cancellationToken = default)
        {
            // Either value null or empty ends the lookup before any request is sent, recording
            // "null" in the event for a missing value.
            if (string.IsNullOrEmpty(releasesUrl) || string.IsNullOrEmpty(targetVersion))
            {
                TracingUtility.AddEvent("release.specific_version_fetch_failed", new Dictionary<string, object>
                {
                    ["reason"] = "empty_url_or_version",
                    ["url"] = releasesUrl ?? "null",
                    ["version"] = targetVersion ?? "null"
                });
                return null;
            }

            try
            {
                TracingUtility.AddEvent("release.specific_version_fetch_started", new Dictionary<string, object>
                {
                    ["url"] = releasesUrl,
                    ["target_version"] = targetVersion
                });

                using var request = new HttpRequestMessage(HttpMethod.Get, releasesUrl);
                using var response = await _httpClient.SendAsync(request, cancellationToken);
                
                if (!response.IsSuccessStatusCode)
                {
                    TracingUtility.AddEvent("release.specific_version_fetch_failed", new Dictionary<string, object>
                    {
                        ["url"] = releasesUrl,
                        ["status_code"] = (int)response.StatusCode,
                        ["reason"] = "http_error",
                        ["target_version"] = targetVersion
                    });
                    return null;
                }

                var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
                
                // A successful status with a blank body counts as a failure, not as an empty list.
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    TracingUtility.AddEvent("release.specific_version_fetch_failed", new Dictionary<string, object>
                    {
                        ["url"] = releasesUrl,
                        ["reason"] = "empty_response",
                        ["target_version"] = targetVersion
                    });
                    return null;
                }

                // Parse as array of releases
                using var document = JsonDocument.Parse(jsonContent);
                // Parse above throws on malformed JSON, which the general catch records as reason
                // exception. A single release object is wrapped in a one-element array below, so
                // the loop treats it like a list and total_releases reports 1.
                var root = document.RootElement;
                
                // Handle both single release and array of releases
                var releaseElements = root.ValueKind == JsonValueKind.Array 
                    ? root.EnumerateArray().ToArray()
                    : new[] { root };

                // Look for the release with matching tag_name
                foreach (var releaseElement in releaseElements)
                {
                    // Tags are compared with exact, case-sensitive equality and the first matching
                    // element that parses is returned; a match that fails to parse is skipped and
                    // the search goes on. A tag_name that is not a JSON string or null makes
                    // GetString throw, which ends the whole lookup through the catch below.
                    if (releaseElement.TryGetProperty("tag_name", out var tagNameElement) &&
                        tagNameElement.GetString() == targetVersion)
                    {
                        var release = ParseReleaseFromJsonElement(releaseElement);
                        if (release != null)
                        {
                            TracingUtility.AddEvent("release.specific_version_found", new Dictionary<string, object>
                            {
                                ["url"] = releasesUrl,
                                ["target_version"] = targetVersion,
                                ["found_version"] = release.Version,
                                ["asset_size"] = release.AssetSize
                            });
                            return release;
                        }
                    }
                }

                // total_releases counts every element checked, e.g. 12 when a 12-item list held no
                // matching tag.
                TracingUtility.AddEvent("release.specific_version_not_found", new Dictionary<string, object>
                {
                    ["url"] = releasesUrl,
                    ["target_version"] = targetVersion,
                    ["total_releases"] = releaseElements.Length
                });
                return null;
            }
            catch (OperationCanceledException)
            {
                TracingUtility.AddEvent("release.specific_version_fetch_cancelled", new Dictionary<string, object>
                {
                    ["url"] = releasesUrl,
                    ["target_version"] = targetVersion
                });
                // Cancellation, including the client timeout, returns null instead of rethrowing,
                // so callers get the same result as for any other failure.
                return null;
            }
            catch (Exception ex)
            {
                TracingUtility.AddEvent("release.specific_version_fetch_failed", new Dictionary<string, object>
                {
                    ["url"] = releasesUrl,
                    ["target_version"] = targetVersion,
                    ["reason"] = "exception",
                    ["error"] = ex.Message
                });
                return null;
            }
        }

        /// <summary>
        /// Gets the current database version from the database_version table
        /// </summary>
        /// <param name="dbPath">Path to database file</param>
        /// <returns>Current database version or null if unable to determine</returns>
        private async Task<string> GetCurrentDatabaseVersionAsync(string dbPath)
        {
            // Runs sqlite3 with the path and query as separate arguments, so a path with spaces
            // stays one argument; the query takes the row with the highest rowid. If the program
            // cannot be started, ExecuteBufferedAsync throws and CheckDatabaseUpdatesAsync catches
            // it.
            var result = await CliWrap.Cli.Wrap("sqlite3")
                .WithArguments(new[] { dbPath, "SELECT version FROM database_version ORDER BY rowid DESC LIMIT 1;" })
                .WithValidation(CliWrap.CommandResultValidation.None)
                .ExecuteBufferedAsync();
            // With validation turned off a non-zero exit code does not throw, so it is mapped to
            // null here; trimming removes the newline sqlite3 prints after the value.
            return result.ExitCode == 0 ? result.StandardOutput.Trim() : null;
        }
        
        /// <summary>
        /// Gets release information from a specific URL (for direct releases endpoints)
        /// </summary>
        /// <param name="url">URL to fetch release information from</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Release information or null if failed to fetch</returns>
        public async Task<Release> GetReleaseFromUrlAsync(string url, CancellationToken cancellationToken = default)
        {
            // Unlike GetSpecificVersionReleaseAsync, no version is matched, and the body must be a
            // single release object.
            if (string.IsNullOrEmpty(url))
            {
                TracingUtility.AddEvent("release.fetch_failed", new Dictionary<string, object>
                {
                    ["reason"] = "empty_url"
                });
                return null;
            }

            try
            {
                TracingUtility.AddEvent("release.fetch_started", new Dictionary<string, object>
                {
                    ["url"] = url
                });

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                using var response = await _httpClient.SendAsync(request, cancellationToken);
                
                if (!response.IsSuccessStatusCode)
                {
                    TracingUtility.AddEvent("release.fetch_failed", new Dictionary<string, object>
                    {
                        ["url"] = url,
                        ["status_code"] = (int)response.StatusCode,
                        ["reason"] = "http_error"
                    });
                    return null;
                }

                var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
                
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    TracingUtility.AddEvent("release.fetch_failed", new Dictionary<string, object>
                    {
                        ["url"] = url,
                        ["reason"] = "empty_response"
                    });
                    return null;
                }

                // If the body is a JSON array, TryGetProperty on the array root throws inside the
                // parser, which returns null, so a list response is recorded as parse_error.
                var release = ParseReleaseFromJson(jsonContent);
                
                if (release != null)
                {
                    TracingUtility.AddEvent("release.fetch_success", new Dictionary<string, object>
                    {
                        ["url"] = url,
                        ["version"] = release.Version,
                        ["asset_size"] = release.AssetSize
                    });
                }
                else
                {
                    TracingUtility.AddEvent("release.fetch_failed", new Dictionary<string, object>
                    {
                        ["url"] = url,
                        ["reason"] = "parse_error"
                    });
                }
                
                return release;
            }
            catch (OperationCanceledException)
            {
                TracingUtility.AddEvent("release.fetch_cancelled", new Dictionary<string, object>
                {
                    ["url"] = url
                });
                return null;
            }
            catch (Exception ex)
            {
                TracingUtility.AddEvent("release.fetch_failed", new Dictionary<string, object>
                {
                    ["url"] = url,
                    ["reason"] = "exception",
                    ["error"] = ex.Message
                });
                return null;
            }
        }

        /// <summary>
        /// Parses Forgejo/Gitea API response to extract release information
        /// </summary>
        /// <param name="jsonContent">JSON response from API</param>
        /// <returns>Release object or null if parsing failed</returns>
        private static Release ParseReleaseFromJson(string jsonContent)
        {
            try
            {
                using var document = JsonDocument.Parse(jsonContent);
                var root = document.RootElement;
                // The document is disposed on return; the element parser copies strings and
                // numbers into the Release first, so the result does not depend on it.
                return ParseReleaseFromJsonElement(root);
            }
            catch (Exception)
            {
                // Malformed JSON becomes null here, which GetReleaseFromUrlAsync records as
                // parse_error.
                return null;
            }
        }

        /// <summary>
        /// Parses release information from a JSON element (used for both single release and array items)
        /// </summary>
        /// <param name="releaseElement">JSON element containing release data</param>
        /// <returns>Release object or null if parsing failed</returns>
        private static Release ParseReleaseFromJsonElement(JsonElement releaseElement)
        {
            try
            {
                // Each field is optional and keeps the Release default when absent; only the
                // version decides validity at the end.
                var release = new Release();

                // Extract version from tag_name
                if (releaseElement.TryGetProperty("tag_name", out var tagNameElement))
                {
                    release.Version = tagNameElement.GetString() ?? string.Empty;
                }

                // Extract publish date
                if (releaseElement.TryGetProperty("published_at", out var publishedAtElement) &&
                    DateTime.TryParse(publishedAtElement.GetString(), out var publishedAt))
                {
                    release.ReleaseDate = publishedAt;
                }

                // Extract release notes from body
                if (releaseElement.TryGetProperty("body", out var bodyElement))
                {
                    release.ReleaseNotes = bodyElement.GetString() ?? string.Empty;
                }

                // Take the first asset that has a download URL
                if (releaseElement.TryGetProperty("assets", out var assetsElement) && 
                    assetsElement.ValueKind == JsonValueKind.Array)
                {
                    // Each asset overwrites the fields it has, and the loop stops after the first
                    // asset with a non-empty download URL, so values from earlier assets without a
                    // URL can remain; e.g. for assets [{name a, size 5}, {url u, name b}] the
                    // result is URL u, name b, size 5.
                    foreach (var asset in assetsElement.EnumerateArray())
                    {
                        if (asset.TryGetProperty("browser_download_url", out var downloadUrlElement))
                        {
                            release.DownloadUrl = downloadUrlElement.GetString() ?? string.Empty;
                        }

                        if (asset.TryGetProperty("size", out var sizeElement))
                        {
                            // GetInt64 throws if size is not an integer JSON number, which sends
                            // the whole parse to the catch and returns null.
                            release.AssetSize = sizeElement.GetInt64();
                        }

                        if (asset.TryGetProperty("name", out var assetNameElement))
                        {
                            release.AssetName = assetNameElement.GetString() ?? string.Empty;
                        }

                        if (!string.IsNullOrEmpty(release.DownloadUrl))
                        {
                            break;
                        }
                    }
                }

                // Must have at least a version to be valid
                return string.IsNullOrEmpty(release.Version) ? null : release;
            }
            catch (Exception)
            {
                // Any exception while reading, e.g. a property of the wrong JSON type or a
                // non-object element, discards the partly built release.
                return null;
            }
        }

        /// <summary>
        /// Disposes the HTTP client
        /// </summary>
        public void Dispose()
        {
            // Releases the shared client; a fetch made afterwards throws inside its try block and
            // so comes back as null.
            _httpClient?.Dispose();
        }
    }
}
