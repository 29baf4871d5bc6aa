/*
 * Checks a release endpoint for a newer launcher build, downloads its disk image and installs it
 * on macOS through a bash script run with administrator rights, recording the installed version in
 * JSON files under ~/appstore/AppStorage. LoadConfigAsync resolves the launcher config once and
 * caches it in _config, which the check, the install and their saves all share. The public methods
 * form a sequence: CheckForUpdatesAsync yields a Release, DownloadUpdateAsync turns it into a
 * local file (stoppable through CancelDownload), and InstallUpdateAsync installs that file.
 * Versions are compared by dotted numeric parts, and a successful install writes the new version
 * to both the launcher file and the user config.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OA_Launcher.Models;

namespace OA_Launcher.Services
{
    /// <summary>
    /// The state shared by all methods is the HTTP client, the paths under the user's appstore
    /// folder, the cached config and the token source of the current download.
    /// </summary>
    public class LauncherUpdateService
    {
        /// <summary>
        /// One client serves both the release query and the binary download, so its default headers
        /// and its timeout apply to both requests.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _userHomeDir;
        /// <summary>
        /// Everything this class writes lives under AppStorage inside this folder: the launcher
        /// config, the downloaded image, the install script and the user config.json it updates.
        /// </summary>
        private readonly string _appstoreDir;
        private readonly string _appDataDir;
        /// <summary>
        /// The config.json beside the executable is only read, never written; the user copy in
        /// AppStorage is the one rewritten after an install.
        /// </summary>
        private readonly string _bundledConfigPath;
        private readonly string _launcherConfigPath; // Path to launcher-specific config
        /// <summary>
        /// Null until LoadConfigAsync first runs; after that every load returns this same instance,
        /// so whatever a method changes on it is what later saves write out.
        /// </summary>
        private LauncherConfig _config;
        /// <summary>
        /// Replaced on each DownloadUpdateAsync call, so CancelDownload reaches only the most
        /// recent download.
        /// </summary>
        private CancellationTokenSource _downloadCancellationTokenSource;

        /// <summary>
        /// Readonly fields can only be assigned in the constructor, so the catch block repeats the
        /// path setup to make sure every path is set even if something in the try threw part-way
        /// through.
        /// </summary>
        public LauncherUpdateService()
        {
            try
            {
                // Initialize HTTP client
                _httpClient = new HttpClient();
                // 300 seconds is the client-wide limit; the update check adds its own 30-second
                // token, and whichever expires first cancels that request.
                _httpClient.Timeout = TimeSpan.FromSeconds(300);
                // Default headers go on every request from this client, so the image download also
                // carries this user agent and the JSON Accept header.
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "OA-Launcher-Update/1.0");
                _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                
                // Initialize paths
                _userHomeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                _appstoreDir = Path.Combine(_userHomeDir, "appstore");
                _appDataDir = Path.Combine(_appstoreDir, "AppStorage");
                
                // Set config path for launcher-specific config 
                _launcherConfigPath = Path.Combine(_appDataDir, "launcher_update_config.json");
                
                // Fallback to bundled config
                _bundledConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                
                Console.WriteLine($"LauncherUpdateService: Main config path set to {_launcherConfigPath}");
                Console.WriteLine($"LauncherUpdateService: Fallback config path set to {_bundledConfigPath}");
                
                // Ensure directories exist
                EnsureDirectoriesExist();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateService: Error in constructor: {ex.Message}");
                Console.WriteLine($"LauncherUpdateService: Stack trace: {ex.StackTrace}");
                
                // Initialize with defaults on error
                _userHomeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                _appstoreDir = Path.Combine(_userHomeDir, "appstore");
                _appDataDir = Path.Combine(_appstoreDir, "AppStorage");
                _launcherConfigPath = Path.Combine(_appDataDir, "launcher_update_config.json");
                _bundledConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                
                // A client created here is bare, without the 300-second timeout or the default
                // headers set in the try block.
                if (_httpClient == null)
                {
                    _httpClient = new HttpClient();
                }
            }
        }

        /// <summary>
        /// Both calls are skipped when the folders exist. Failures are only logged, so later writes
        /// into AppStorage (config saves, downloads, the install script) fail on their own and are
        /// handled where they happen.
        /// </summary>
        private void EnsureDirectoriesExist()
        {
            try
            {
                if (!Directory.Exists(_appstoreDir))
                {
                    Console.WriteLine($"LauncherUpdateService: Creating directory {_appstoreDir}");
                    Directory.CreateDirectory(_appstoreDir);
                }
                
                if (!Directory.Exists(_appDataDir))
                {
                    Console.WriteLine($"LauncherUpdateService: Creating directory {_appDataDir}");
                    Directory.CreateDirectory(_appDataDir);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateService: Error creating directories: {ex.Message}");
            }
        }

        // Load the launcher configuration, falling back to the bundled config.json
        private async Task<LauncherConfig> LoadConfigAsync()
        {
            // Resolution order is cache, launcher file, bundled config.json, then defaults; every
            // fallback path saves what it built, so the next start reads the launcher file
            // directly.
            Console.WriteLine("LauncherUpdateService: Loading configuration");
            try
            {
                // If we've already loaded it and have it in memory, return that
                if (_config != null)
                {
                    // Once a config is loaded the files are never reread during this process, so
                    // edits made on disk after the first call are not seen.
                    Console.WriteLine("LauncherUpdateService: Using existing loaded config");
                    return _config;
                }

                // Try to load from launcher-specific config first
                if (File.Exists(_launcherConfigPath))
                {
                    try
                    {
                        string jsonContent = await File.ReadAllTextAsync(_launcherConfigPath);
                        // Deserialize returns null only for a JSON null literal; malformed JSON
                        // throws into the catch below, which overwrites the unreadable file with a
                        // default config.
                        _config = JsonSerializer.Deserialize<LauncherConfig>(jsonContent);
                        if (_config != null)
                        {
                            Console.WriteLine($"LauncherUpdateService: Successfully loaded launcher config with version {_config.LauncherVersion}");
                            return _config;
                        }
                        else
                        {
                            Console.WriteLine("LauncherUpdateService: Failed to deserialize config, creating default");
                            _config = new LauncherConfig();
                            await SaveConfigAsync(_config);
                            return _config;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"LauncherUpdateService: Error reading launcher config: {ex.Message}");
                        _config = new LauncherConfig();
                        await SaveConfigAsync(_config);
                        return _config;
                    }
                }
                
                // Reached only when the launcher file is absent; a launcher file that exists but
                // cannot be read never falls back to the bundled config.
                Console.WriteLine($"LauncherUpdateService: Config not found at {_launcherConfigPath}");
                
                // If launcher config doesn't exist, try to extract launcher section from main config
                if (File.Exists(_bundledConfigPath))
                {
                    Console.WriteLine($"LauncherUpdateService: Extracting launcher info from bundled config at {_bundledConfigPath}");
                    try 
                    {
                        // Load the main config to extract environment and URL
                        string mainConfigJson = await File.ReadAllTextAsync(_bundledConfigPath);
                        // Only three keys are read from the bundled file; any key that is missing
                        // keeps the LauncherConfig default.
                        using (JsonDocument mainConfigDoc = JsonDocument.Parse(mainConfigJson))
                        {
                            var root = mainConfigDoc.RootElement;
                            
                            // Extract environment and URL
                            _config = new LauncherConfig();
                            
                            if (root.TryGetProperty("environment", out var envElement))
                            {
                                // GetString gives null for a JSON null, which falls back to "QA";
                                // a non-string value throws instead, and the catch below then
                                // saves a fully default config.
                                _config.Environment = envElement.GetString() ?? "QA";
                            }
                            
                            if (root.TryGetProperty("launcher_release_url", out var urlElement))
                            {
                                _config.LauncherReleaseUrl = urlElement.GetString() ?? _config.LauncherReleaseUrl;
                            }
                            
                            // Extract version if present
                            if (root.TryGetProperty("launcher_version", out var versionElement))
                            {
                                _config.LauncherVersion = versionElement.GetString() ?? _config.LauncherVersion;
                            }
                            
                            // Save this extracted config to the launcher-specific config file
                            await SaveConfigAsync(_config);
                            // From now on the launcher file exists, so the environment and URL in
                            // the bundled config.json are no longer read; only its
                            // launcher_version is still consulted through
                            // GetVersionFromMainConfigAsync.
                            Console.WriteLine($"LauncherUpdateService: Created and saved new launcher config at {_launcherConfigPath}");
                            return _config;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"LauncherUpdateService: Error extracting launcher info from main config: {ex.Message}");
                        _config = new LauncherConfig();
                        await SaveConfigAsync(_config);
                        return _config;
                    }
                }
                
                // If all else fails, create from scratch
                Console.WriteLine($"LauncherUpdateService: No bundled config found at {_bundledConfigPath}, creating default launcher config");
                _config = new LauncherConfig();
                await SaveConfigAsync(_config);
                return _config;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateService: Critical error loading config: {ex.Message}");
                Console.WriteLine($"LauncherUpdateService: {ex.StackTrace}");
                // This default is not stored in _config, so the next call tries the files again
                // rather than serving it from cache.
                return new LauncherConfig(); // Return default as last resort
            }
        }

        // Save configuration to the launcher-specific config file
        private async Task<bool> SaveConfigAsync(LauncherConfig config)
        {
            // Serializes the whole config as indented JSON over the launcher file; it does not
            // create AppStorage, so a missing folder makes it return false. Callers in this class
            // ignore the result, so a failed save shows only in the log while the in-memory config
            // keeps the new values.
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string jsonContent = JsonSerializer.Serialize(config, options);
                await File.WriteAllTextAsync(_launcherConfigPath, jsonContent);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateService: Error saving config: {ex.Message}");
                return false;
            }
        }

        // Check if a new version is available
        public async Task<(bool isUpdateAvailable, Release? latestRelease)> CheckForUpdatesAsync(string? environment = null)
        {
            // Every failure path, from HTTP errors to malformed JSON or a missing asset, returns
            // (false, null), so a null release means there is nothing to download.
            try
            {
                Console.WriteLine("LauncherUpdateService: Starting update check");
                
                // Load the launcher config
                var config = await LoadConfigAsync();
                
                // Use version directly from config
                string currentVersion = config.LauncherVersion;
                Console.WriteLine($"LauncherUpdateService: Current version from launcher config is {currentVersion}");
                
                // Even though we get version from launcher config now, for compatibility,
                // we still check the main config for a version and use whichever is higher
                string mainConfigVersion = await GetVersionFromMainConfigAsync();
                // The helper is true when the main-config version is equal or higher, so an equal
                // version also triggers a save; e.g. main "v1.5.0" over launcher "v1.4.2" makes
                // 1.5.0 the current version and persists it.
                if (!string.IsNullOrEmpty(mainConfigVersion) && IsSameOrNewerVersion(mainConfigVersion, currentVersion))
                {
                    Console.WriteLine($"LauncherUpdateService: Found newer version {mainConfigVersion} in main config, using that instead of {currentVersion}");
                    currentVersion = mainConfigVersion;
                    
                    // Update our config with the newer version
                    config.LauncherVersion = mainConfigVersion;
                    await SaveConfigAsync(config);
                }
                
                // Get the release URL from config
                string releaseUrl = config.GetParsedLauncherReleaseUrl(environment);
                // The optional environment argument is passed through as given to build the URL.
                Console.WriteLine($"LauncherUpdateService: Checking for updates at URL: {releaseUrl}");
                
                HttpResponseMessage response;
                
                // Fetch latest release with detailed error handling
                try
                {
                    Console.WriteLine($"LauncherUpdateService: Sending HTTP request to {releaseUrl}");
                    // SendAsync without a completion option buffers the whole body, so this
                    // 30-second limit covers the full response; a timeout surfaces as an exception
                    // caught below.
                    using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    using var request = new HttpRequestMessage(HttpMethod.Get, releaseUrl);
                    
                    response = await _httpClient.SendAsync(
                        request, 
                        cancellationTokenSource.Token);
                    
                    Console.WriteLine($"LauncherUpdateService: Response received with status: {response.StatusCode} ({(int)response.StatusCode})");
                    
                    // The error body is read only for the log, and the response is disposed here
                    // because the parse step below is skipped.
                    if (!response.IsSuccessStatusCode)
                    {
                        var errorContent = await response.Content.ReadAsStringAsync();
                        Console.WriteLine($"LauncherUpdateService: HTTP request failed with status {response.StatusCode}");
                        Console.WriteLine($"LauncherUpdateService: Error response content: {errorContent}");
                        response.Dispose();
                        return (false, null);
                    }
                }
                catch (Exception httpEx)
                {
                    Console.WriteLine($"LauncherUpdateService: HTTP request error: {httpEx.Message}");
                    Console.WriteLine($"LauncherUpdateService: HTTP request stack trace: {httpEx.StackTrace}");
                    return (false, null);
                }
                
                // Parse response
                JsonDocument jsonDoc;
                try
                {
                    // Read the response content
                    var content = await response.Content.ReadAsStringAsync();
                    // The body is already held as a string, so the response can be released before
                    // parsing.
                    response.Dispose();
                    Console.WriteLine($"LauncherUpdateService: Got response of length {content.Length}");
                    
                    // Validate JSON before parsing
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        Console.WriteLine("LauncherUpdateService: Received empty response content");
                        return (false, null);
                    }
                    
                    jsonDoc = JsonDocument.Parse(content);
                }
                catch (Exception jsonEx)
                {
                    Console.WriteLine($"LauncherUpdateService: Error parsing JSON response: {jsonEx.Message}");
                    return (false, null);
                }
                
                // Extract release info
                var root = jsonDoc.RootElement.Clone();
                jsonDoc.Dispose();
                
                // Get version from tag_name
                string latestVersion = "v0.0.0";
                if (root.TryGetProperty("tag_name", out var tagNameElement))
                {
                    latestVersion = tagNameElement.GetString() ?? "v0.0.0";
                    Console.WriteLine($"LauncherUpdateService: Found tag_name: {latestVersion}");
                }
                else
                {
                    Console.WriteLine("LauncherUpdateService: tag_name property not found in response");
                }
                
                // Find download URL from assets
                if (!root.TryGetProperty("assets", out var assetsElement))
                {
                    Console.WriteLine("LauncherUpdateService: assets array not found in response");
                    return (false, null);
                }
                
                // Get the browser_download_url for the DMG file
                var assets = assetsElement.EnumerateArray();
                // These stay empty and 0 when no asset matches; the empty downloadUrl is the
                // signal checked after the loop.
                string downloadUrl = string.Empty;
                long assetSize = 0;
                string assetName = string.Empty;
                
                Console.WriteLine("LauncherUpdateService: Checking assets for DMG file");
                int assetCount = 0;
                
                // assetCount counts only the assets visited, so the break at the first match stops
                // it there.
                foreach (var asset in assets)
                {
                    assetCount++;
                    
                    if (asset.TryGetProperty("name", out var nameElement))
                    {
                        string name = nameElement.GetString() ?? string.Empty;
                        // Both tests on the name are case-sensitive and the first match wins:
                        // "oa-launcher-v1.4.0.dmg" matches, while a name in capitals or one ending
                        // in ".DMG" is skipped.
                        Console.WriteLine($"LauncherUpdateService: Found asset: {name}");
                        
                        // Match any DMG file that could be for our application
                        if (name.EndsWith(".dmg") && name.Contains("oa-launcher"))
                        {
                            // Found potential DMG file, get download URL
                            if (asset.TryGetProperty("browser_download_url", out var urlElement))
                            {
                                downloadUrl = urlElement.GetString() ?? string.Empty;
                                Console.WriteLine($"LauncherUpdateService: Found download URL: {downloadUrl}");
                            }
                            
                            // Get asset size
                            if (asset.TryGetProperty("size", out var sizeElement))
                            {
                                // GetInt64 throws when size is not a whole number, which aborts
                                // the entire check through the outer catch.
                                assetSize = sizeElement.GetInt64();
                                Console.WriteLine($"LauncherUpdateService: Asset size: {assetSize} bytes");
                            }
                            
                            assetName = name;
                            // The loop stops at the first matching name even when that asset lacks
                            // browser_download_url, leaving downloadUrl empty and ending the check
                            // below.
                            break;
                        }
                    }
                }
                
                Console.WriteLine($"LauncherUpdateService: Found {assetCount} total assets");
                
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    Console.WriteLine("LauncherUpdateService: No suitable DMG file found in assets");
                    return (false, null);
                }
                
                // Get release notes from body
                string releaseNotes = string.Empty;
                if (root.TryGetProperty("body", out var bodyElement))
                {
                    releaseNotes = bodyElement.GetString() ?? string.Empty;
                    Console.WriteLine($"LauncherUpdateService: Found release notes of length {releaseNotes.Length}");
                }
                
                // Get release date
                DateTime releaseDate = DateTime.Now;
                // The release date stays at the local current time when published_at is missing or
                // empty.
                if (root.TryGetProperty("published_at", out var dateElement))
                {
                    string dateString = dateElement.GetString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(dateString))
                    {
                        // DateTime.Parse uses the current culture; an ISO 8601 value ending in Z
                        // is converted to local time, and an unparseable string aborts the whole
                        // check through the outer catch.
                        releaseDate = DateTime.Parse(dateString);
                    }
                }
                
                // Create release object
                var release = new Release
                {
                    Version = latestVersion,
                    DownloadUrl = downloadUrl,
                    ReleaseDate = releaseDate,
                    ReleaseNotes = releaseNotes,
                    AssetSize = assetSize,
                    AssetName = assetName
                };
                
                // Check if this is a newer version
                bool isNewer = !IsSameOrNewerVersion(currentVersion, latestVersion);
                // isNewer negates the current-versus-latest test, so only a strictly higher latest
                // counts: current "v1.4.2" against latest "v1.5.0" differs at part 1 (4 < 5), the
                // helper returns false and isNewer is true, while equal versions give false.
                Console.WriteLine($"LauncherUpdateService: Update available: {isNewer} (current: {currentVersion}, latest: {latestVersion})");
                
                if (isNewer)
                {
                    Console.WriteLine($"LauncherUpdateService: New version {latestVersion} is available");
                }
                
                // The release is returned even when isNewer is false, so callers can still show
                // its details without offering an install.
                return (isNewer, release);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateService: Error checking for updates: {ex.Message}");
                Console.WriteLine($"LauncherUpdateService: Stack trace: {ex.StackTrace}");
                return (false, null);
            }
        }

        // Download the update
        public async Task<(bool success, string error, string downloadPath)> DownloadUpdateAsync(Release version, IProgress<(long bytesReceived, long totalBytes)> progress, CancellationToken? cancellationToken = null)
        {
            try
            {
                // Linking to the caller's token lets either the caller or CancelDownload stop the
                // transfer; any previous source is simply replaced.
                _downloadCancellationTokenSource = cancellationToken.HasValue
                    ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken.Value)
                    : new CancellationTokenSource();
                var token = _downloadCancellationTokenSource.Token;
                
                // The file name comes straight from AssetName, and FileMode.Create below
                // overwrites any earlier download of the same name in AppStorage.
                string downloadPath = Path.Combine(_appDataDir, version.AssetName);
                Console.WriteLine($"LauncherUpdateService: Downloading to {downloadPath}");
                
                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // chunk by chunk instead of being buffered in memory first.
                using (var response = await _httpClient.GetAsync(version.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    // A non-success status throws HttpRequestException, which the generic catch
                    // turns into an error message.
                    response.EnsureSuccessStatusCode();
                    
                    // -1 tells the progress handler that the total is unknown when the server
                    // sends no Content-Length.
                    long totalBytes = response.Content.Headers.ContentLength ?? -1;
                    
                    using (var fileStream = new FileStream(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        // 81,920 bytes stays below the 85,000-byte large-object threshold; each
                        // read returns at most that much, so a 1,000,000-byte file takes at least
                        // 13 reads (12 × 81,920 = 983,040, then 16,960) and as many progress
                        // reports.
                        byte[] buffer = new byte[81920];
                        long bytesReceived = 0;
                        int bytesRead;
                        
                        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, token);
                            bytesReceived += bytesRead;
                            
                            // progress is called without a null check, so callers must supply one;
                            // it receives the running total after every chunk written.
                            progress.Report((bytesReceived, totalBytes));
                        }
                    }
                }
                
                // Success carries a null error, while the failures below carry a null path.
                return (true, null, downloadPath);
            }
            catch (OperationCanceledException)
            {
                // HttpClient timeouts raise TaskCanceledException, an OperationCanceledException,
                // so a timed-out download is also reported as cancelled; the partly written file
                // is left on disk in either case.
                return (false, "Download was cancelled", null);
            }
            catch (Exception ex)
            {
                return (false, $"Error downloading update: {ex.Message}", null);
            }
        }

        // Cancel download
        public void CancelDownload()
        {
            // Does nothing before the first download; after a download has finished it cancels a
            // source no one is listening to.
            _downloadCancellationTokenSource?.Cancel();
        }

        // Install the update - platform-specific
        public async Task<(bool success, string error)> InstallUpdateAsync(string dmgFilePath, string versionFromGit = "", string environment = "")
        {
            // If no environment was specified, use the one from config
            if (string.IsNullOrEmpty(environment))
            {
                // _config is read directly rather than through LoadConfigAsync, so when no
                // environment is passed a config must already have been loaded, for example by
                // CheckForUpdatesAsync.
                environment = _config.Environment;
            }
            
            // On any other platform the method returns an error without touching the image file.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return await InstallUpdateForMacOSAsync(dmgFilePath, versionFromGit, environment);
            }
            
            return (false, "Unsupported platform");
        }

        // Install the update - macOS specific
        public async Task<(bool success, string error)> InstallUpdateForMacOSAsync(string dmgFilePath, string versionFromGit = "", string environment = "")
        {
            // The flow is: write a bash script into AppStorage, mark it executable, run it as root
            // through osascript, delete it, then record the new version only if the script exited
            // with 0.
            try
            {
                // Path to app in Applications
                string appDestination = "/Applications/OA-Launcher.app";
                // The mount point is fixed; after attaching there, the script detaches it on every
                // exit path, including each failure.
                string mountPoint = "/Volumes/OA-Launcher";
                
                Console.WriteLine($"LauncherUpdateService: Installing update from {dmgFilePath} to {appDestination}");
                Console.WriteLine($"LauncherUpdateService: Version from Git release: {versionFromGit}");
                
                // Create a temporary script file to handle the update with sudo
                string tempScriptPath = Path.Combine(_appDataDir, "install_launcher.sh");
                
                // Escape the image path for use inside double quotes in the script
                string dmgPathForScript = EscapeForShell(dmgFilePath);
                
                // In this verbatim interpolated string "" yields one quote and {{ }} yield the
                // literal braces awk needs; the C# values (this process id, the two fixed paths,
                // the escaped image path and USER) are baked in now, while $ names are left for
                // bash. The image path is the only caller-supplied value and sits inside double
                // quotes, which is why it is escaped. USER is read in this process before
                // elevation, so chown hands the app back to the user running the launcher rather
                // than to root.
                string scriptContent = $@"#!/bin/bash
# Set up error handling and debugging
set -x

# Current process ID
CURRENT_PID={Process.GetCurrentProcess().Id}
echo ""Current process ID: $CURRENT_PID""

# Kill any running OA-Launcher processes except our own
echo ""Checking for running OA-Launcher processes...""
RUNNING_PIDS=$(pgrep -f 'OA-Launcher' || echo '')
if [ ! -z ""$RUNNING_PIDS"" ]; then
  for PID in $RUNNING_PIDS; do
    if [ $PID -ne $CURRENT_PID ]; then
      echo ""Killing process $PID""
      kill $PID 2>/dev/null || true
    fi
  done
  sleep 3
  
  # Force kill any remaining processes
  STILL_RUNNING=$(pgrep -f 'OA-Launcher' || echo '')
  if [ ! -z ""$STILL_RUNNING"" ]; then
    for PID in $STILL_RUNNING; do
      if [ $PID -ne $CURRENT_PID ]; then
        echo ""Force killing process $PID""
        kill -9 $PID 2>/dev/null || true
      fi
    done
    sleep 2
  fi
fi

# Check and clear file locks
if [ -d ""{appDestination}"" ]; then
  echo ""Checking for file locks on {appDestination}""
  LOCKED_FILES=$(lsof +D ""{appDestination}"" 2>/dev/null | grep -v $CURRENT_PID || echo '')
  if [ ! -z ""$LOCKED_FILES"" ]; then
    echo ""Some files are still locked in {appDestination}""
    LOCK_PIDS=$(echo ""$LOCKED_FILES"" | awk '{{print $2}}' | sort -u)
    for PID in $LOCK_PIDS; do
      if [ $PID -ne $CURRENT_PID ]; then
        echo ""Force killing process with file locks: $PID""
        kill -9 $PID 2>/dev/null || true
      fi
    done
    sleep 2
  fi
  
  # Kill Finder to release locks
  killall Finder 2>/dev/null || true
  sleep 1
fi

# Mount DMG
echo ""Mounting DMG file: {dmgPathForScript}""
if ! hdiutil attach ""{dmgPathForScript}"" -mountpoint ""{mountPoint}""; then
  echo ""Failed to mount DMG: its checksum did not verify""
  exit 1
fi

# Find app in DMG
echo ""Finding OA-Launcher app in the DMG""
APP_PATH=$(find ""{mountPoint}"" -name ""OA-Launcher.app"" -type d | head -n 1)
if [ -z ""$APP_PATH"" ]; then
  echo ""Could not find OA-Launcher.app in the DMG""
  hdiutil detach ""{mountPoint}"" -force || true
  exit 1
fi
echo ""Found app at $APP_PATH""

# Install only an app whose code signature verifies
if ! codesign --verify --deep --strict ""$APP_PATH""; then
  echo ""The app in the DMG failed code signature verification""
  hdiutil detach ""{mountPoint}"" -force || true
  exit 1
fi

# Remove existing app if present
echo ""Removing existing app if present""
if [ -d ""{appDestination}"" ]; then
  chflags -R nouchg ""{appDestination}"" 2>/dev/null || true
  rm -rf ""{appDestination}"" 2>/dev/null || true
  
  # Check if removal was successful
  if [ -d ""{appDestination}"" ]; then
    echo ""Failed to remove directory. Trying alternative method.""
    mv ""{appDestination}"" ""{appDestination}.old"" 2>/dev/null || true
    if [ -d ""{appDestination}.old"" ]; then
      rm -rf ""{appDestination}.old"" 2>/dev/null || true
    fi
  fi
fi

# Copy app to Applications
echo ""Copying OA-Launcher.app to {appDestination}""
rsync -a ""$APP_PATH/"" ""{appDestination}"" --exclude=*.tmp --exclude=.DS_Store
if [ $? -ne 0 ]; then
  echo ""Failed with rsync, trying cp command""
  cp -R ""$APP_PATH"" ""{appDestination}""
  if [ $? -ne 0 ]; then
    echo ""Failed to copy app to Applications folder""
    hdiutil detach ""{mountPoint}"" -force || true
    exit 1
  fi
fi

# Set permissions
echo ""Setting permissions""
chown -R {Environment.GetEnvironmentVariable("USER")}:staff ""{appDestination}""
chmod -R 755 ""{appDestination}""

# Unmount DMG
echo ""Unmounting DMG""
if ! hdiutil detach ""{mountPoint}""; then
  echo ""Failed to unmount normally, trying force unmount""
  hdiutil detach ""{mountPoint}"" -force || true
fi

echo ""Installation completed successfully""
exit 0
";

                // Write the script to a temporary file
                await File.WriteAllTextAsync(tempScriptPath, scriptContent);
                // The script first sends TERM to every process whose command line matches the app
                // name except this one, waits 3 seconds and KILLs any left, then kills holders of
                // open files under the installed app and quits Finder. It mounts the image,
                // requires the app inside to pass a deep strict code signature check, removes the
                // old app (renaming it aside if rm fails), copies with rsync or falls back to cp,
                // and sets ownership and 755 permissions.
                Console.WriteLine($"LauncherUpdateService: Created temporary installation script at {tempScriptPath}");
                
                // Make the script executable
                var chmodProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "chmod",
                        Arguments = $"+x \"{tempScriptPath}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };
                
                // Waiting for chmod to exit ensures the script is executable before osascript
                // launches it by path.
                chmodProcess.Start();
                await chmodProcess.WaitForExitAsync();
                
                // Execute the script with admin privileges
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = "osascript",
                    Arguments = $"-e \"do shell script \\\"{tempScriptPath}\\\" with administrator privileges\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                
                // do shell script with administrator privileges shows the system password prompt
                // and runs the script as root; osascript exits non-zero when the script fails or
                // the authorization is refused.
                var process = new Process { StartInfo = processStartInfo };
                process.Start();
                
                // Both streams are captured for the log and for the returned error text; set -x in
                // the script traces every command it runs.
                string output = await process.StandardOutput.ReadToEndAsync();
                string error = await process.StandardError.ReadToEndAsync();
                
                await process.WaitForExitAsync();
                
                // Clean up the temporary script
                try
                {
                    // The script is removed before the exit code is checked, so it is deleted on
                    // success and failure alike; a failed delete is only logged.
                    File.Delete(tempScriptPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"LauncherUpdateService: Failed to delete temporary script: {ex.Message}");
                }
                
                Console.WriteLine($"LauncherUpdateService: Installation output: {output}");
                
                if (process.ExitCode != 0)
                {
                    Console.WriteLine($"LauncherUpdateService: Installation error: {error}");
                    return (false, $"Failed to install update: {error}");
                }
                
                // Update our internal config
                var launcherConfig = await LoadConfigAsync();
                
                // Use version from Git release if available
                if (!string.IsNullOrEmpty(versionFromGit))
                {
                    // Update the launcher config with the version from the Git release
                    launcherConfig.LauncherVersion = versionFromGit;
                    // launcherConfig is normally the cached _config instance, so this save updates
                    // the object the rest of the class uses; the launcher file is written before
                    // the user config so both hold the same version once the second write
                    // succeeds.
                    await SaveConfigAsync(launcherConfig);
                    
                    Console.WriteLine($"LauncherUpdateService: Updated launcher update config with version from Git: {versionFromGit}");
                    
                    // Update main configs with the new version from Git
                    await UpdateVersionInMainConfigsAsync(versionFromGit, environment);
                }
                else
                {
                    // Fallback - Extract version from filename if Git version is not available
                    string extractedVersion = dmgFilePath.Contains("-v") 
                        ? "v" + dmgFilePath.Split("-v")[1].Split(".dmg")[0] 
                        : "v0.0.0";
                    
                    // The fallback takes the text between the first "-v" and ".dmg":
                    // ".../oa-launcher-v1.4.0.dmg" splits to "1.4.0.dmg", then "1.4.0", giving
                    // "v1.4.0"; a path without "-v" yields v0.0.0, and then no version is written
                    // anywhere.
                    if (!string.IsNullOrEmpty(extractedVersion) && extractedVersion != "v0.0.0")
                    {
                        launcherConfig.LauncherVersion = extractedVersion;
                        await SaveConfigAsync(launcherConfig);
                        Console.WriteLine($"LauncherUpdateService: Updated config with extracted version from filename: {extractedVersion}");
                        
                        // Update main configs with the extracted version
                        await UpdateVersionInMainConfigsAsync(extractedVersion, environment);
                    }
                }
                
                // Success returns a null error, the same convention DownloadUpdateAsync uses.
                return (true, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateService: Error installing update: {ex.Message}");
                Console.WriteLine($"LauncherUpdateService: Stack trace: {ex.StackTrace}");
                return (false, $"Error installing update: {ex.Message}");
            }
        }

        // Escape a value for use inside a double-quoted bash string
        private static string EscapeForShell(string value)
        {
            // Null becomes an empty string and an empty string is returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value ?? string.Empty;
            }
            
            // These are the four characters bash still interprets inside double quotes; backslash
            // is doubled first so the backslashes added by later replacements are not doubled
            // again, e.g. a"b$c becomes a\"b\$c, which bash reads back as the original text.
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("$", "\\$")
                .Replace("`", "\\`");
        }

        // Helper method for Copy directory - used if we need to manually copy app files
        private void CopyDirectory(string sourceDir, string destinationDir)
        {
            // Recurses depth-first: each folder's files are copied with overwrite, then every
            // subfolder is handled the same way; CreateDirectory does nothing when the target
            // already exists.
            Directory.CreateDirectory(destinationDir);

            // Copy files
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                string destFile = Path.Combine(destinationDir, fileName);
                File.Copy(file, destFile, true);
            }

            // Copy subdirectories
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                string subDirName = Path.GetFileName(subDir);
                string destSubDir = Path.Combine(destinationDir, subDirName);
                CopyDirectory(subDir, destSubDir);
            }
        }

        // True when the current version is the same as or newer than the latest (e.g., "v1.2.3" vs "v1.2.4")
        private bool IsSameOrNewerVersion(string currentVersion, string latestVersion)
        {
            Console.WriteLine($"LauncherUpdateService: Comparing versions: current={currentVersion}, latest={latestVersion}");
            
            // Parts are compared numerically from left to right, so "1.10.0" beats "1.9.9" at part
            // 1 (10 > 9) even though it sorts lower as text.
            try
            {
                // Strip the 'v' prefix if present
                currentVersion = currentVersion.TrimStart('v');
                // TrimStart strips every leading lowercase 'v', so "vv1.0" parses as "1.0"; a
                // capital V stays and makes int.Parse fail.
                latestVersion = latestVersion.TrimStart('v');
                
                var currentParts = currentVersion.Split('.');
                var latestParts = latestVersion.Split('.');
                
                // The loop runs to the longer length with missing parts counted as 0, so "v1.2"
                // equals "v1.2.0", while "1.2" against "1.2.1" compares 0 with 1 at part 2 and
                // returns false.
                for (int i = 0; i < Math.Max(currentParts.Length, latestParts.Length); i++)
                {
                    // A non-numeric part such as "3-beta" throws here and the catch returns true,
                    // which CheckForUpdatesAsync reads as no update and, at the main-config check,
                    // as adopting the main-config version.
                    int current = i < currentParts.Length ? int.Parse(currentParts[i]) : 0;
                    int latest = i < latestParts.Length ? int.Parse(latestParts[i]) : 0;
                    
                    Console.WriteLine($"LauncherUpdateService: Comparing part {i}: current={current}, latest={latest}");
                    
                    // If current is greater, don't update
                    if (current > latest) 
                    {
                        Console.WriteLine("LauncherUpdateService: Current version is newer");
                        return true;
                    }
                    
                    // If latest is greater, update needed
                    if (current < latest) 
                    {
                        Console.WriteLine("LauncherUpdateService: Latest version is newer");
                        return false;
                    }
                }
                
                // If we got here, versions are equal
                Console.WriteLine("LauncherUpdateService: Versions are equal");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateService: Error comparing versions: {ex.Message}");
                return true; // Default to no update on error
            }
        }

        // Get version from main config files
        private async Task<string> GetVersionFromMainConfigAsync()
        {
            // The user copy in AppStorage is consulted before the bundled one and the first
            // non-empty launcher_version wins, even if it is lower than the other file's; an empty
            // string means neither file had one. A parse error in the user file jumps to the
            // catch, so the bundled file is then not tried.
            try
            {
                // Try user config first
                string userConfigPath = Path.Combine(_appDataDir, "config.json");
                if (File.Exists(userConfigPath))
                {
                    Console.WriteLine($"LauncherUpdateService: Checking user config at {userConfigPath} for version");
                    string userConfigJson = await File.ReadAllTextAsync(userConfigPath);
                    
                    using (JsonDocument doc = JsonDocument.Parse(userConfigJson))
                    {
                        var root = doc.RootElement;
                        // A launcher_version that is not a string makes GetString throw, which
                        // also ends in an empty result.
                        if (root.TryGetProperty("launcher_version", out var versionElement))
                        {
                            string version = versionElement.GetString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(version))
                            {
                                Console.WriteLine($"LauncherUpdateService: Found version {version} in user config");
                                return version;
                            }
                        }
                    }
                }

                // Then try bundled config
                if (File.Exists(_bundledConfigPath))
                {
                    Console.WriteLine($"LauncherUpdateService: Checking bundled config at {_bundledConfigPath} for version");
                    string bundledConfigJson = await File.ReadAllTextAsync(_bundledConfigPath);
                    
                    using (JsonDocument doc = JsonDocument.Parse(bundledConfigJson))
                    {
                        var root = doc.RootElement;
                        if (root.TryGetProperty("launcher_version", out var versionElement))
                        {
                            string version = versionElement.GetString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(version))
                            {
                                Console.WriteLine($"LauncherUpdateService: Found version {version} in bundled config");
                                return version;
                            }
                        }
                    }
                }
                
                return string.Empty;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateService: Error getting version from main config: {ex.Message}");
                return string.Empty;
            }
        }

        // Update version in main config files
        private async Task UpdateVersionInMainConfigsAsync(string newVersion, string environment)
        {
            // Only the user config.json in AppStorage is rewritten, and only when it already
            // exists; a missing file is not created.
            try
            {
                // Update user config first
                string userConfigPath = Path.Combine(_appDataDir, "config.json");
                if (File.Exists(userConfigPath))
                {
                    try 
                    {
                        // Read the original file to preserve all other properties
                        string originalJson = await File.ReadAllTextAsync(userConfigPath);
                        
                        // Parse the JSON while preserving structure
                        using (JsonDocument userConfigDoc = JsonDocument.Parse(originalJson))
                        {
                            // EnumerateObject requires an object root; any other root throws into
                            // the inner catch and the file is left untouched.
                            var root = userConfigDoc.RootElement;
                            
                            // Create a new document with all original properties plus our updated ones
                            using (JsonDocument mutableConfigDoc = JsonDocument.Parse(originalJson))
                            {
                                // Create output file with modified values
                                using (var ms = new MemoryStream())
                                {
                                    var writerOptions = new JsonWriterOptions { Indented = true };
                                    using (Utf8JsonWriter writer = new Utf8JsonWriter(ms, writerOptions))
                                    {
                                        // All other top-level properties are copied unchanged in
                                        // their original order, and the two replaced keys are
                                        // written last, so they move to the end of the object.
                                        writer.WriteStartObject();
                                        
                                        // Copy all properties except the ones we want to update
                                        foreach (var prop in root.EnumerateObject())
                                        {
                                            // Skip properties we'll replace
                                            if (prop.Name != "launcher_version" && prop.Name != "environment")
                                            {
                                                prop.WriteTo(writer);
                                            }
                                        }
                                        
                                        // Write updated values
                                        writer.WriteString("launcher_version", newVersion);
                                        // The environment is written as passed, so an empty string
                                        // replaces whatever value the file held before.
                                        writer.WriteString("environment", environment);
                                        
                                        writer.WriteEndObject();
                                        // Flush pushes the writer's buffered bytes into the
                                        // MemoryStream; ToArray would otherwise return an
                                        // incomplete document.
                                        writer.Flush();
                                        
                                        // Write to file
                                        string newJson = Encoding.UTF8.GetString(ms.ToArray());
                                        // The whole file is replaced in one write with the rebuilt
                                        // text.
                                        await File.WriteAllTextAsync(userConfigPath, newJson);
                                        Console.WriteLine($"LauncherUpdateService: Updated user config with new version: {newVersion}");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"LauncherUpdateService: Error updating user config: {ex.Message}");
                    }
                }
                
                // No need to update bundled config - we keep it as an initial reference
                
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateService: Error updating main configs: {ex.Message}");
            }
        }
    }
}
