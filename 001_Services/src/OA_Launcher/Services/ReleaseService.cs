/*
 * Looks up release metadata over HTTP from configured release endpoints and turns release JSON
 * (tag_name, published_at, body, assets) into Release objects, recording trace tags and events
 * along the way. Public entry points take one of three routes. They search a release list for an
 * exact configured tag (GetSpecificVersionReleaseAsync), pick the highest-version non-draft
 * release from a list (TrySelectHighestSemverReleaseIndex), or read one release object from a URL
 * (GetReleaseFromUrlAsync). Each route ends in ParseReleaseFromJsonElement. One HttpClient per
 * instance serves every request and is released by Dispose. Inside the fetch helpers, HTTP errors,
 * empty bodies, bad JSON and cancellation become a null result rather than an exception, so
 * callers treat null as "no release known".
 */
using System.Net.Http;
using System.Text.Json;
using OA_Launcher.Models;

namespace OA_Launcher.Services
{
    /// <summary>
    /// Holds configuration and one HttpClient for its lifetime. Requests can run concurrently, as
    /// GetAllReleasesAsync does, because both fields are readonly and only the client is shared.
    /// </summary>
    public class ReleaseService
    {
        /// <summary>
        /// Created in the constructor with a 30-second timeout and default JSON headers. Every
        /// fetch helper sends through it, and Dispose releases it.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Source of release URLs and target versions. Its methods are called on each request
        /// rather than cached here, so each call uses whatever the configuration returns at that
        /// moment.
        /// </summary>
        private readonly AppConfig _config;

        public ReleaseService(AppConfig config)
        {
            // A null config fails at construction instead of at the first request.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _httpClient = new HttpClient();
            // A request that runs past 30 seconds surfaces as a TaskCanceledException, which the
            // fetch helpers catch and turn into a null result.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
            // Default headers go on every request this client sends, for all three release kinds.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "PELDETEC-Launcher/1.0");
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        /// <summary>
        /// Get PELDETEC App release for current environment and configured version
        /// </summary>
        public async Task<Release?> GetOAAppReleaseAsync(CancellationToken cancellationToken = default)
        {
                        // The lambda's result becomes the method's result. The null-conditional
                        // tag calls let it run when no activity is supplied.
                        return await TracingUtility.TraceOperationAsync("ReleaseService.GetOAAppRelease", async activity =>
            {
                // The target version is looked up by the configured environment, so each
                // environment searches for its own tag.
                var targetVersion = _config.GetAppVersion(_config.Environment);
                var releaseUrl = _config.GetParsedReleaseUrl();
                
                activity?.SetTag("release.url", releaseUrl);
                activity?.SetTag("release.type", "oa_app");
                activity?.SetTag("release.target_version", targetVersion);
                                Console.WriteLine($"Getting PELDETEC app release from URL: {releaseUrl} for version: {targetVersion}");
                // Needs an exact tag match in the list. Unlike GetLatestOAAppReleaseAsync, it
                // never picks a newer release.
                return await GetSpecificVersionReleaseAsync(releaseUrl, targetVersion, cancellationToken);
            }, new Dictionary<string, object>
            {
                ["operation.type"] = "get_oa_app_release"
            });
        }

        /// <summary>
        /// Get latest PELDETEC App release from the releases list endpoint (no version filter).
        /// </summary>
        public async Task<Release?> GetLatestOAAppReleaseAsync(CancellationToken cancellationToken = default)
        {
            // Takes the first asset with a download URL rather than the first .zip, and does not
            // try the /latest endpoint first.
            return await FetchLatestOAAppFromReleasesListAsync(preferZipAsset: false, cancellationToken);
        }

        /// <summary>
        /// Same as GetLatestOAAppReleaseAsync but prefers the .zip asset (for update download).
        /// </summary>
        public async Task<Release?> GetLatestOAAppReleaseForWindowsAsync(CancellationToken cancellationToken = default)
        {
            // Try /latest first for the download URL the updater will fetch (same tag as “latest release”).
            var fromLatest = await GetLatestOAAppReleaseForDownloadAsync(cancellationToken);
            // Only a null from /latest triggers the list fallback. A release found there is
            // returned even if the list holds a higher version.
            if (fromLatest != null)
                return fromLatest;

            // Fallback: choose the highest-version non-draft release from the list, still
            // preferring a .zip asset.
            return await FetchLatestOAAppFromReleasesListAsync(preferZipAsset: true, cancellationToken);
        }

        /// <summary>
        /// Only a JSON true counts as draft. A missing property, false, or the string "true" leaves
        /// the release eligible.
        /// </summary>
        private static bool IsDraftRelease(JsonElement el) =>
            el.TryGetProperty("draft", out var d) && d.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Only a JSON true marks a prerelease. Any other value or a missing property counts as
        /// stable in the tiebreak.
        /// </summary>
        private static bool IsPrereleaseRelease(JsonElement el) =>
            el.TryGetProperty("prerelease", out var p) && p.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Orders by semver first. When versions are equal, a stable release (prerelease == false)
        /// ranks above a prerelease; after that the tag names decide.
        /// </summary>
        private static int CompareOAAppReleasesByVersion(
            JsonElement a, string tagA, Version verA,
            JsonElement b, string tagB, Version verB)
        {
            // Version comparison is numeric per component, so a tag parsed as 1.10 ranks above one
            // parsed as 1.9, where a plain string comparison would say the opposite.
            var cmp = verA.CompareTo(verB);
            if (cmp != 0)
                return cmp;

            var preA = IsPrereleaseRelease(a);
            var preB = IsPrereleaseRelease(b);
            // Example: both tags parse to 2.0, a is a prerelease and b is not, so the result is -1
            // and b wins.
            if (preA != preB)
                return preA ? -1 : 1;

            // The last tiebreak ignores case, so tags differing only in case compare equal and the
            // entry already selected stays selected.
            return string.Compare(tagA, tagB, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the non-draft release whose tag parses as the highest semantic version (supports pre-release).
        /// If no tag parses cleanly, falls back to the lexicographically greatest non-empty tag_name.
        /// </summary>
        private static bool TrySelectHighestSemverReleaseIndex(JsonElement array, out int index)
        {
            // index stays -1 until a candidate is found. The out value is meaningful only when the
            // method returns true.
            index = -1;
            string bestTag = "";
            // These starting values are overwritten by the first parsed release, which is taken
            // without comparison.
            var best = new Version(0, 0);
            var anyParsed = false;

            // First pass: considers only non-draft releases with a non-blank tag that the loose
            // version parser accepts. Prereleases are eligible and only lose ties.
            for (var i = 0; i < array.GetArrayLength(); i++)
            {
                var elem = array[i];
                if (IsDraftRelease(elem))
                    continue;
                if (!elem.TryGetProperty("tag_name", out var tagEl))
                    continue;
                var tag = tagEl.GetString();
                if (string.IsNullOrWhiteSpace(tag))
                    continue;
                // A tag the parser rejects is skipped here and only counts in the fallback pass
                // below.
                if (!OciRegistryService.TryParseLooseImageVersion(tag, out var ver))
                    continue;

                if (!anyParsed)
                {
                    anyParsed = true;
                    index = i;
                    best = ver!;
                    bestTag = tag;
                    continue;
                }

                // Only a strictly greater result replaces the best, so among identical candidates
                // the first in array order wins. array[index] is re-read to get the current best's
                // prerelease flag.
                if (CompareOAAppReleasesByVersion(elem, tag, ver!, array[index], bestTag, best) > 0)
                {
                    index = i;
                    best = ver!;
                    bestTag = tag;
                }
            }

            // Any parsed tag ends the search. The fallback pass runs only when no eligible tag
            // parsed at all.
            if (anyParsed)
                return true;

            // Fallback pass: compares tag strings ordinally, ignoring case. For tags "alpha" and
            // "beta", "beta" wins, and "v9" outranks "v10".
            for (var i = 0; i < array.GetArrayLength(); i++)
            {
                var elem = array[i];
                if (IsDraftRelease(elem))
                    continue;
                if (!elem.TryGetProperty("tag_name", out var tagEl))
                    continue;
                var tag = tagEl.GetString();
                if (string.IsNullOrWhiteSpace(tag))
                    continue;
                // index < 0 takes the first eligible tag unconditionally. Later tags replace it
                // only when they sort strictly higher.
                if (index < 0 || string.Compare(tag, bestTag, StringComparison.OrdinalIgnoreCase) > 0)
                {
                    index = i;
                    bestTag = tag;
                }
            }

            // False when every element is a draft or lacks a non-blank tag.
            return index >= 0;
        }

        /// <summary>
        /// Uses the same configured release URL as GetOAAppReleaseAsync but selects by highest
        /// version instead of an exact tag. It records no trace events and returns null on every
        /// failure path.
        /// </summary>
        private async Task<Release?> FetchLatestOAAppFromReleasesListAsync(bool preferZipAsset, CancellationToken cancellationToken = default)
        {
            var url = _config.GetParsedReleaseUrl();
            // A missing URL yields null without sending a request.
            if (string.IsNullOrEmpty(url))
                return null;

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                using var resp = await _httpClient.SendAsync(req, cancellationToken);
                if (!resp.IsSuccessStatusCode)
                    return null;
                var content = await resp.Content.ReadAsStringAsync(cancellationToken);
                if (string.IsNullOrWhiteSpace(content))
                    return null;

                using var doc = JsonDocument.Parse(content);
                JsonElement releaseElement;
                // A list response goes through version selection. Any other root is treated as a
                // single release object and parsed as is.
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    var arr = doc.RootElement;
                    // An empty list returns null before selection.
                    if (arr.GetArrayLength() == 0)
                        return null;
                    if (!TrySelectHighestSemverReleaseIndex(arr, out var index))
                        return null;
                    releaseElement = arr[index];
                }
                else
                {
                    releaseElement = doc.RootElement;
                }

                return ParseReleaseFromJsonElement(releaseElement, preferZipAsset);
            }
            catch
            {
                // This catch also swallows cancellation and timeouts, so callers cannot tell them
                // apart from a missing release.
                return null;
            }
        }

        /// <summary>
        /// Get PELDETEC App release from the '/latest' endpoint for download.
        /// </summary>
        public async Task<Release?> GetLatestOAAppReleaseForDownloadAsync(CancellationToken cancellationToken = default)
        {
            // TrimEnd avoids a double slash: ".../releases/" and ".../releases" both become
            // ".../releases/latest". A null URL becomes empty and returns null.
            var baseUrl = _config.GetParsedReleaseUrl()?.TrimEnd('/') ?? "";
            if (string.IsNullOrEmpty(baseUrl))
                return null;

            // Base is .../releases, latest endpoint is .../releases/latest
            var latestUrl = baseUrl + "/latest";
            // Prefers a .zip asset because the result feeds the update download.
            return await GetReleaseFromUrlAsync(latestUrl, cancellationToken, preferZipAsset: true);
        }

        /// <summary>
        /// Get App Store release for current environment using appstore release URL
        /// </summary>
        public async Task<Release?> GetAppStoreReleaseAsync(CancellationToken cancellationToken = default)
        {
            return await TracingUtility.TraceOperationAsync("ReleaseService.GetAppStoreRelease", async activity =>
            {
                // The target comes straight from configuration, not from the environment lookup
                // used for the app release.
                var targetVersion = _config.AppstoreVersion;
                // Removes every "/latest" occurrence so the request hits the release list that
                // GetSpecificVersionReleaseAsync searches. For example, ".../releases/latest"
                // becomes ".../releases".
                var releaseUrl = _config.GetParsedAppstoreReleaseUrl().Replace("/latest", "");
                
                activity?.SetTag("release.url", releaseUrl);
                activity?.SetTag("release.type", "appstore");
                activity?.SetTag("release.target_version", targetVersion);
                
                Console.WriteLine($"Getting App Store release from URL: {releaseUrl} for version: {targetVersion}");
                
                // Needs an exact tag match with the configured store version, or the result is
                // null.
                return await GetSpecificVersionReleaseAsync(releaseUrl, targetVersion, cancellationToken);
            }, new Dictionary<string, object>
            {
                ["operation.type"] = "get_appstore_release"
            });
        }

        /// <summary>
        /// Get Database release using database release URL
        /// </summary>
        public async Task<Release?> GetDatabaseReleaseAsync(CancellationToken cancellationToken = default)
        {
            return await TracingUtility.TraceOperationAsync("ReleaseService.GetDatabaseRelease", async activity =>
            {
                // The database release is read as a single object with no target version, so
                // whatever release the URL returns is used.
                var releaseUrl = _config.GetParsedDatabaseReleaseUrl();
                
                activity?.SetTag("release.url", releaseUrl);
                activity?.SetTag("release.type", "database");
                Console.WriteLine($"Getting Database release from URL: {releaseUrl}");
                
                // preferZipAsset keeps its default of false here, so the first asset with a
                // download URL is used.
                return await GetReleaseFromUrlAsync(releaseUrl,cancellationToken);
            }, new Dictionary<string, object>
            {
                ["operation.type"] = "get_database_release"
            });
        }

        /// <summary>
        /// Check if database updates are available
        /// </summary>
        public async Task<(bool UpdateAvailable, string? LatestVersion, string? CurrentVersion)> CheckDatabaseUpdatesAsync(string currentDbPath, CancellationToken cancellationToken = default)
        {
            return await TracingUtility.TraceOperationAsync("ReleaseService.CheckDatabaseUpdates", async activity =>
            {
                // The path is tagged before any work, so failed checks still carry it.
                activity?.SetTag("database.path", currentDbPath);
                
                var latestRelease = await GetDatabaseReleaseAsync(cancellationToken);
                // If the latest release cannot be read, reports no update and no versions. Callers
                // can tell this apart from being up to date only by the null LatestVersion.
                if (latestRelease == null)
                {
                    TracingUtility.AddEvent("database.update_check_failed", new Dictionary<string, object>
                    {
                        ["reason"] = "failed_to_get_latest_release"
                    });
                    return (false, null, null);
                }

                var latestVersion = latestRelease.Version;
                string? currentVersion = null;
                // Starts as true, so a missing, small or unreadable local database is reported as
                // needing the download.
                bool updateAvailable = true; // Assume update needed if can't verify

                // Check if current database exists and has valid content
                if (File.Exists(currentDbPath) && new FileInfo(currentDbPath).Length >= 10240)
                {
                    // Reached only for files of at least 10240 bytes. Smaller files take the else
                    // branch and keep updateAvailable true.
                    try
                    {
                        currentVersion = await GetCurrentDatabaseVersionAsync(currentDbPath);
                        
                        // A null or empty current version skips the comparison, so updateAvailable
                        // stays true.
                        if (!string.IsNullOrEmpty(currentVersion))
                        {
                            // Plain string inequality: any difference counts as an update, even an
                            // older latest tag. For example, current "v3" and latest "v2" gives
                            // true.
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
                        TracingUtility.AddEvent("database.version_check_error", new Dictionary<string, object>
                        {
                            ["error"] = ex.Message
                        });
                        // An exception while reading the version forces the flag back to true.
                        updateAvailable = true; // Assume update needed if version check fails
                    }
                }
                else
                {
                    // Existence and size are checked again for the event, so they reflect the file
                    // at logging time.
                    TracingUtility.AddEvent("database.file_not_found_or_invalid", new Dictionary<string, object>
                    {
                        ["path"] = currentDbPath,
                        ["exists"] = File.Exists(currentDbPath),
                        ["size"] = File.Exists(currentDbPath) ? new FileInfo(currentDbPath).Length : 0
                    });
                }

                // currentVersion stays null unless a non-empty version was read.
                return (updateAvailable, latestVersion, currentVersion);
            }, new Dictionary<string, object>
            {
                ["operation.type"] = "check_database_updates"
            });
        }

        /// <summary>
        /// Get all releases (PELDETEC App, App Store, and Database) at once
        /// </summary>
        public async Task<Dictionary<string, Release?>> GetAllReleasesAsync(CancellationToken cancellationToken = default)
        {
                                    // Fetches the three release kinds concurrently and returns a
                                    // dictionary keyed "oa_app", "appstore" and "database".
                                    return await TracingUtility.TraceOperationAsync("ReleaseService.GetAllReleases", async activity =>
            {
                var results = new Dictionary<string, Release?>();
                                
                // Each task pairs its key with its result, so the dictionary can be filled without
                // tracking task order. If the token is cancelled before a task starts, Task.Run
                // cancels that task and WhenAll throws instead of returning partial results.
                var tasks = new[]
                {
                    Task.Run(async () => {
                        
                        // Uses the latest-by-version lookup, not the configured-version lookup of
                        // GetOAAppReleaseAsync.
                        var oaAppRelease = await GetLatestOAAppReleaseAsync(cancellationToken);
                        return new KeyValuePair<string, Release?>("oa_app", oaAppRelease);
                    }, cancellationToken),
                    
                    Task.Run(async () => {
                        var appStoreRelease = await GetAppStoreReleaseAsync(cancellationToken);
                        return new KeyValuePair<string, Release?>("appstore", appStoreRelease);
                    }, cancellationToken),
                    
                    Task.Run(async () => {
                        var databaseRelease = await GetDatabaseReleaseAsync(cancellationToken);
                        return new KeyValuePair<string, Release?>("database", databaseRelease);
                    }, cancellationToken)
                };

                // WhenAll returns results in task order, and an exception from any task propagates
                // from here.
                var completedTasks = await Task.WhenAll(tasks);
                foreach (var task in completedTasks)
                {
                    results[task.Key] = task.Value;
                }

                // Indexing by key cannot miss, because each of the three tasks that completes adds
                // its own key.
                TracingUtility.AddEvent("release.all_fetched", new Dictionary<string, object>
                {
                    ["oa_app_success"] = results["oa_app"] != null,
                    ["appstore_success"] = results["appstore"] != null,
                    ["database_success"] = results["database"] != null
                });

                return results;
            }, new Dictionary<string, object>
            {
                ["operation.type"] = "get_all_releases"
            });
        }

        /// <summary>
        /// Get release for a specific version from the releases URL (at root level)
        /// </summary>
        private async Task<Release?> GetSpecificVersionReleaseAsync(string releasesUrl, string targetVersion, CancellationToken cancellationToken = default)
        {
            // An empty URL or version returns null without a request, after recording which input
            // was empty.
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
                
                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                
                if (string.IsNullOrWhiteSpace(content))
                {
                    TracingUtility.AddEvent("release.specific_version_fetch_failed", new Dictionary<string, object>
                    {
                        ["url"] = releasesUrl,
                        ["reason"] = "empty_response",
                        ["target_version"] = targetVersion
                    });
                    return null;
                }

                // Parse JSON array and find the specific version
                using var doc = JsonDocument.Parse(content);

                // Handle both single release objects and release arrays
                JsonElement[] releasesToSearch;
                // Accepts either a release list or a single release object; a single object is
                // searched as a one-element list.
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    // Copied into an array so its length can be reported when no match is found.
                    releasesToSearch = doc.RootElement.EnumerateArray().ToArray();
                }
                else
                {
                    // Single release object
                    releasesToSearch = new[] { doc.RootElement };
                }

                // Find the release with the matching version
                foreach (var releaseElement in releasesToSearch)
                {
                    // The match is exact and case-sensitive on tag_name, so target "1.2.0" does
                    // not match tag "v1.2.0". A matching release that fails to parse is skipped
                    // and the search continues.
                    if (releaseElement.TryGetProperty("tag_name", out var tagElement) &&
                        tagElement.GetString() == targetVersion)
                    {
                        // No .zip preference here: the first asset with a download URL is used.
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

                TracingUtility.AddEvent("release.specific_version_not_found", new Dictionary<string, object>
                {
                    ["url"] = releasesUrl,
                    ["target_version"] = targetVersion,
                    ["total_releases"] = releasesToSearch.Length
                });

                return null;
                
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including the client timeout, is recorded apart from other
                // failures. This catch must stay before the general one.
                TracingUtility.AddEvent("release.specific_version_fetch_cancelled", new Dictionary<string, object>
                {
                    ["url"] = releasesUrl,
                    ["target_version"] = targetVersion
                });
                return null;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a network error or invalid JSON, is recorded with
                // its message and turned into null.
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
        /// Get the current version of the database
        /// </summary>
        private async Task<string?> GetCurrentDatabaseVersionAsync(string dbPath)
        {
            await Task.CompletedTask;
            
            TracingUtility.AddEvent("database.version_query_placeholder", new Dictionary<string, object>
            {
                ["note"] = "This method needs SQLite integration to query database_version table",
                ["path"] = dbPath
            });

            return null;
        }

        /// <summary>
        /// Get release information from GitHub URL
        /// </summary>
        private async Task<Release?> GetReleaseFromUrlAsync(string url, CancellationToken cancellationToken = default, bool preferZipAsset = false)
        {
            // Used for single release objects, such as the /latest endpoint and the database
            // release URL.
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
                
                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                
                if (string.IsNullOrWhiteSpace(content))
                {
                    TracingUtility.AddEvent("release.fetch_failed", new Dictionary<string, object>
                    {
                        ["url"] = url,
                        ["reason"] = "empty_response"
                    });
                    return null;
                }

                // Parse failures return null here rather than throwing, so they reach the
                // parse_error event below.
                var release = ParseReleaseFromJson(content, preferZipAsset);
                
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

        // Helper method to parse JSON string
        private static Release? ParseReleaseFromJson(string jsonContent, bool preferZipAsset = false)
        {
            try
            {
                // Invalid JSON is caught and returned as null. The Release keeps only strings and
                // numbers read from the document, so the document can be disposed on return.
                using var doc = JsonDocument.Parse(jsonContent);
                return ParseReleaseFromJsonElement(doc.RootElement, preferZipAsset);
            }
            catch (Exception)
            {
                return null;
            }
        }
                
        // Helper method to parse JsonElement
        private static Release? ParseReleaseFromJsonElement(JsonElement releaseElement, bool preferZipAsset = false)
        {
            // Builds a Release from tag_name, published_at, body and the chosen asset. Missing
            // properties leave their fields at defaults. Any exception, such as a non-string tag,
            // a non-numeric size or a non-object element, returns null.
            try
            {
                var release = new Release();

                // Parse version from tag_name
                if (releaseElement.TryGetProperty("tag_name", out var tagElement))
                {
                    // tag_name doubles as the version. A JSON null gives an empty string, which
                    // fails the check at the end.
                    release.Version = tagElement.GetString() ?? string.Empty;
                }

                // Parse release date
                if (releaseElement.TryGetProperty("published_at", out var publishedElement) &&
                    DateTime.TryParse(publishedElement.GetString(), out var releaseDate))
                {
                    // A missing or unparseable date leaves ReleaseDate at its default.
                    release.ReleaseDate = releaseDate;
                }

                // Parse release notes/body
                if (releaseElement.TryGetProperty("body", out var bodyElement))
                {
                    release.ReleaseNotes = bodyElement.GetString() ?? string.Empty;
                }

                // Parse download URL from assets; optionally prefer .zip for updater.
                if (releaseElement.TryGetProperty("assets", out var assetsElement) && 
                    assetsElement.ValueKind == JsonValueKind.Array)
                {
                    // Asset selection has two passes. With preferZipAsset, it takes the first
                    // asset whose name ends in .zip (any case) and has a non-empty download URL.
                    // Otherwise, or if none qualifies, it takes the first asset with any non-empty
                    // download URL. Example: assets setup.exe then app.zip, both with URLs, give
                    // app.zip when preferring zip and setup.exe otherwise.
                    JsonElement? chosen = null;
                    if (preferZipAsset)
                    {
                        foreach (var asset in assetsElement.EnumerateArray())
                        {
                            if (!asset.TryGetProperty("name", out var nameEl))
                                continue;
                            var name = nameEl.GetString() ?? "";
                            if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (asset.TryGetProperty("browser_download_url", out var urlProp) &&
                                !string.IsNullOrEmpty(urlProp.GetString()))
                            {
                                chosen = asset;
                                break;
                            }
                        }
                    }
                    if (chosen == null)
                    {
                        foreach (var asset in assetsElement.EnumerateArray())
                        {
                            if (asset.TryGetProperty("browser_download_url", out var urlProperty) && 
                                !string.IsNullOrEmpty(urlProperty.GetString()))
                            {
                                chosen = asset;
                                break;
                            }
                        }
                    }

                    // If no asset qualifies, DownloadUrl, AssetSize and AssetName keep their
                    // defaults; the release is still returned if it has a version.
                    if (chosen.HasValue)
                    {
                        var asset = chosen.Value;
                        if (asset.TryGetProperty("browser_download_url", out var urlProp))
                        {
                            release.DownloadUrl = urlProp.GetString() ?? string.Empty;
                        }
                        if (asset.TryGetProperty("size", out var sizeProp))
                        {
                            // GetInt64 throws for a non-numeric size, which discards the whole
                            // release through the catch below.
                            release.AssetSize = sizeProp.GetInt64();
                        }
                        if (asset.TryGetProperty("name", out var nameProp))
                        {
                            release.AssetName = nameProp.GetString() ?? string.Empty;
                        }
                    }
                }

                // Validate that we have at least a version
                if (string.IsNullOrEmpty(release.Version))
                {
                    // A release without a usable tag is rejected even if it has assets.
                    return null;
                }

                return release;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            // Releases the client created in the constructor; requests made through this instance
            // afterwards will not work.
            _httpClient?.Dispose();
        }
    }
}
