/*
 * Prepares and starts the launcher's stack. It loads the user's JSON config, fetches database,
 * container image and app releases through a ReleaseService, and runs Colima, Docker, tar, open
 * and pgrep through CommandService. The loaded _config and the ReleaseService built from it are
 * shared state. Most public methods first call LoadConfigAsync when _config is null and return a
 * failure value when that load fails, and every path property follows the config's Environment.
 * Downloads go through DownloadFileAsync, which reports progress by events. Each log message
 * passes through OnLogMessage to a dated log file and to the LogMessage event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using OA_Launcher.Models;

namespace OA_Launcher.Services
{
    /// <summary>
    /// Core of the launcher: loads and saves the config at ~/appstore/AppStorage/config.json,
    /// checks and downloads the database, the service-appstore image and PELDETEC-App from the
    /// release server, and starts Colima, the service-appstore container and the app.
    /// Layout under ~/appstore/&lt;environment&gt;: appstore.db and PELDETEC-App.app.
    /// </summary>
    public class LaunchService
    {
        /// <summary>
        /// Serves both as the container name and as the image repository, so images are tagged
        /// ContainerName:version.
        /// </summary>
        private const string ContainerName = "service-appstore";
        /// <summary>
        /// Folder name of the app bundle inside the environment folder, and also the pattern pgrep
        /// matches to see the app running.
        /// </summary>
        private const string AppBundleName = "PELDETEC-App.app";

        private readonly CommandService _commandService;
        /// <summary>
        /// Shared by downloads and the health check; a health-check request that never answers
        /// waits up to this timeout, then the catch turns it into null.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        private readonly string _appstoreDir;
        private readonly string _configPath;
        /// <summary>
        /// Shipped next to the launcher's binaries; copied once to seed the user's config when none
        /// exists.
        /// </summary>
        private readonly string _bundledConfigPath;
        /// <summary>
        /// The date is fixed when the service is built, so one instance keeps writing to the same
        /// file after midnight.
        /// </summary>
        private readonly string _logFilePath;
        // Read and written by ComponentMonitor through reflection: keep the name and the type.
        private AppConfig? _config;
        /// <summary>
        /// Replaced on each successful config load; null until the first one, which is why callers
        /// load the config before dereferencing it with !.
        /// </summary>
        private ReleaseService? _releaseService;

        public event EventHandler<string>? LogMessage;
        /// <summary>
        /// Percent, 0 to 100, of the current download.
        /// </summary>
        public event EventHandler<double>? ProgressChanged;
        /// <summary>
        /// Bytes received so far and the total; the total is -1 when the server sends no length.
        /// </summary>
        public event EventHandler<(long downloaded, long total)>? DownloadSizeChanged;
        /// <summary>
        /// Raised with the new environment name, and only when a reload finds an environment other
        /// than the one loaded before.
        /// </summary>
        public event EventHandler<string>? EnvironmentChanged;

        /// <summary>
        /// Only computes paths; no file or folder is touched here.
        /// </summary>
        public LaunchService(CommandService commandService)
        {
            _commandService = commandService;
            _appstoreDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "appstore");
            _configPath = Path.Combine(_appstoreDir, "AppStorage", "config.json");
            _bundledConfigPath = Path.Combine(AppContext.BaseDirectory, "config.json");
            _logFilePath = Path.Combine(_appstoreDir, "logs", $"oa-launcher-{DateTime.Now:yyyy-MM-dd}.log");
        }

        /// <summary>
        /// Follows _config.Environment, so every path below moves when a reload changes the
        /// environment, and it falls back to PROD before any load. Example: Environment "TEST"
        /// gives DatabasePath ~/appstore/TEST/appstore.db.
        /// </summary>
        private string EnvironmentDir => Path.Combine(_appstoreDir, _config?.Environment ?? "PROD");
        private string DatabasePath => Path.Combine(EnvironmentDir, "appstore.db");
        private string AppPath => Path.Combine(EnvironmentDir, AppBundleName);

        public void LogInfo(string message) => OnLogMessage(message, LogLevel.Info);

        public void LogError(string message) => OnLogMessage(message, LogLevel.Error);

        /// <summary>
        /// Writes a timestamped, upper-case level line to the log file, then raises LogMessage with
        /// the bare message; a failed file write goes to the console and does not stop the event.
        /// </summary>
        private void OnLogMessage(string message, LogLevel level)
        {
            var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level.ToString().ToUpper()}] {message}";
            try
            {
                // Created on each write so that logging works before CreateDirectories has run.
                Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
                File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to write to log file: " + ex.Message);
            }
            LogMessage?.Invoke(this, message);
        }

        /// <summary>
        /// Reads the user's config, seeding it from the bundled config.json on first use. Returns
        /// null when it cannot be read. Raises EnvironmentChanged when the environment differs
        /// from the one loaded before.
        /// </summary>
        public async Task<AppConfig?> LoadConfigAsync()
        {
            // Any read, parse or IO error is logged and yields null, so callers only need a null
            // check.
            try
            {
                // First use: the bundled file is copied as it is, and without one a default
                // AppConfig is serialized.
                if (!File.Exists(_configPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);
                    if (File.Exists(_bundledConfigPath))
                        File.Copy(_bundledConfigPath, _configPath);
                    else
                        await File.WriteAllTextAsync(_configPath, JsonSerializer.Serialize(new AppConfig()));
                }

                var config = JsonSerializer.Deserialize<AppConfig>(await File.ReadAllTextAsync(_configPath));
                // A JSON document that is just null deserializes to null; _config then keeps its
                // previous value and nothing is raised.
                if (config == null) return null;

                // Taken before _config is replaced; it is null on the first load, so the first
                // load never raises EnvironmentChanged.
                var previousEnvironment = _config?.Environment;
                _config = config;
                // The old ReleaseService is disposed and replaced so that release queries use the
                // config just loaded.
                _releaseService?.Dispose();
                _releaseService = new ReleaseService(config);
                if (previousEnvironment != null && previousEnvironment != config.Environment)
                {
                    LogInfo($"Environment changed from {previousEnvironment} to {config.Environment}");
                    EnvironmentChanged?.Invoke(this, config.Environment);
                }
                return config;
            }
            catch (Exception ex)
            {
                LogError($"Failed to load configuration: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Writes the config over the file, keeping keys that AppConfig does not know.
        /// </summary>
        private async Task<bool> SaveConfigAsync(AppConfig config)
        {
            try
            {
                // Merges rather than overwrites: valid JSON that is not an object starts from an
                // empty object, and invalid JSON throws, so the save returns false.
                var stored = File.Exists(_configPath)
                    ? JsonNode.Parse(await File.ReadAllTextAsync(_configPath)) as JsonObject ?? new JsonObject()
                    : new JsonObject();
                foreach (var property in JsonSerializer.SerializeToNode(config)!.AsObject())
                {
                    // Each property of the serialized config replaces the key of the same name;
                    // DeepClone is needed because a JsonNode can have only one parent and these
                    // values already belong to the serialized object.
                    stored[property.Key] = property.Value?.DeepClone();
                }
                await File.WriteAllTextAsync(_configPath, stored.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                return true;
            }
            catch (Exception ex)
            {
                LogError($"Failed to save configuration: {ex.Message}");
                return false;
            }
        }

        public async Task ReloadConfigAfterShutdownAsync()
        {
            // A failed load is already logged inside LoadConfigAsync; the line below then shows
            // empty values.
            var config = await LoadConfigAsync();
            LogInfo($"Configuration reloaded: environment {config?.Environment}, service-appstore {config?.AppstoreVersion}");
        }

        public void CreateDirectories()
        {
            // EnvironmentDir uses the loaded config, so calling this before any load creates the
            // PROD folder.
            foreach (var dir in new[] { _appstoreDir, Path.Combine(_appstoreDir, "AppStorage"), Path.Combine(_appstoreDir, "logs"), EnvironmentDir })
            {
                Directory.CreateDirectory(dir);
            }
            LogInfo($"Created directories under {_appstoreDir}");
        }

        /// <summary>
        /// True when the tools answer, the database is in place, the service-appstore container
        /// runs and the app is installed, so that the launch only needs Colima and the app.
        /// </summary>
        public async Task<bool> AreAllComponentsReady()
        {
            // Loads the config when missing and fails at once if it cannot.
            if (_config == null && await LoadConfigAsync() == null) return false;
            foreach (var tool in new[] { "docker", "colima", "sqlite3" })
            {
                // Tools are checked in order, and the first one that does not answer --version
                // with success ends the check.
                if (!(await _commandService.RunCommandAsync(tool, "--version")).Success) return false;
            }
            // The database counts only above 10 KiB (10,240 bytes), so an empty or truncated file
            // reads as missing; && short-circuits, so Docker is asked about the container only
            // after the file checks pass.
            return File.Exists(DatabasePath) && new FileInfo(DatabasePath).Length > 10 * 1024
                && GetInstalledAppVersion() != null
                && await IsContainerRunningAsync();
        }

        public async Task<bool> StartColimaAsync()
        {
            // Colima counts as running only when status succeeds and its output contains
            // "Running"; anything else leads to colima start.
            var status = await _commandService.RunCommandAsync("colima", "status");
            if (status.Success && status.Output.Contains("Running"))
            {
                LogInfo("Colima is already running");
                return true;
            }

            LogInfo("Starting Colima");
            var start = await _commandService.RunCommandAsync("colima", "start");
            if (!start.Success) LogError($"Failed to start Colima: {start.Error} {start.Output}");
            return start.Success;
        }

        /// <summary>
        /// Found by reflection from the Fix Colima command: force-stops Colima and starts it again.
        /// </summary>
        private async Task<bool> RepairColimaAsync()
        {
            LogInfo("Repairing Colima: stopping it");
            // A failed stop is logged but not fatal: the start attempt follows anyway, and its
            // result is the method's result.
            var stop = await _commandService.RunCommandAsync("colima", "stop --force");
            if (!stop.Success) LogError($"Colima stop failed: {stop.Error}");

            var started = await StartColimaAsync();
            if (started) LogInfo("Colima repaired and running");
            return started;
        }

        private async Task<bool> IsContainerRunningAsync()
        {
            // The name filter is anchored with ^/ and $ so that only the exact container name
            // matches; the doubled braces produce {{.Status}}, and only a running container's
            // status starts with "Up".
            var result = await _commandService.RunDockerCommandAsync($"ps --filter \"name=^/{ContainerName}$\" --format \"{{{{.Status}}}}\"");
            return result.Success && result.Output.StartsWith("Up");
        }

        /// <summary>
        /// Runs the service-appstore container from the image of the configured version, loading
        /// that image from its release when Docker lacks it, and waits for its health check.
        /// </summary>
        public async Task<bool> StartAppstoreServiceAsync()
        {
            return await TracingUtility.TraceOperationAsync("LaunchService.StartAppstoreService", async activity =>
            {
                if (_config == null && await LoadConfigAsync() == null) return false;
                // The tag comes from AppstoreVersion; for example, version 1.4.0 gives
                // ContainerName:1.4.0.
                var image = $"{ContainerName}:{_config!.AppstoreVersion}";
                activity?.SetTag("service.image", image);

                // docker image inspect fails when the image is not present locally; only then is a
                // release downloaded and loaded.
                if (!(await _commandService.RunDockerCommandAsync($"image inspect {image}")).Success)
                {
                    LogInfo($"Image {image} not found, downloading it");
                    var release = await _releaseService!.GetAppStoreReleaseAsync();
                    if (release == null || await LoadImageAsync(release) == null)
                    {
                        LogError($"Could not get the service-appstore image {image}");
                        return false;
                    }
                }

                // Removes any container of this name, running or stopped, so that docker run does
                // not clash on the name; the result is ignored because there may be nothing to
                // remove.
                await _commandService.RunDockerCommandAsync($"rm -f {ContainerName}");
                // Publishes port 50051 and mounts the environment folder at /data, so the
                // container works on that environment's appstore.db.
                var run = await _commandService.RunDockerCommandAsync(
                    $"run -d --name {ContainerName} -p 50051:50051 -v \"{EnvironmentDir}:/data\" {image}");
                if (!run.Success)
                {
                    LogError($"Failed to start {ContainerName}: {run.Error}");
                    return false;
                }

                // Polls the health check once a second for up to 30 tries; any version answer
                // counts as healthy, whatever its value.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    if (await GetRunningServiceVersionAsync() != null)
                    {
                        LogInfo($"{ContainerName} {_config.AppstoreVersion} is running");
                        return true;
                    }
                    await Task.Delay(1000);
                }
                LogError($"{ContainerName} did not answer its health check");
                return false;
            });
        }

        /// <summary>
        /// The version the running service reports in its health check, or null when it does not
        /// answer.
        /// </summary>
        private async Task<string?> GetRunningServiceVersionAsync()
        {
            try
            {
                // A JSON-RPC 2.0 request to app_health_check; the answer must hold
                // result.data.version.
                var content = new StringContent("{\"jsonrpc\": \"2.0\", \"method\": \"app_health_check\", \"id\": \"1\"}", Encoding.UTF8, "application/json");
                // Posts to the configured AppstoreApiUrl, or to localhost:50051 when there is no
                // config or no URL, which is the port docker run publishes.
                using var response = await _httpClient.PostAsync(_config?.AppstoreApiUrl ?? "http://localhost:50051", content);
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // A missing property makes GetProperty throw, and connection errors throw too;
                // both end in the catch, so null means the service did not answer in this shape.
                return doc.RootElement.GetProperty("result").GetProperty("data").GetProperty("version").GetString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads an image release's asset and loads it into Docker; returns the loaded image.
        /// </summary>
        private async Task<string?> LoadImageAsync(Release release)
        {
            // The archive is saved in the appstore folder under the asset's name, and after docker
            // load it is deleted whether or not the load worked.
            var archive = Path.Combine(_appstoreDir, release.AssetName);
            if (!await DownloadFileAsync(release.DownloadUrl, archive)) return null;

            var load = await _commandService.RunDockerCommandAsync($"load -i \"{archive}\"");
            File.Delete(archive);
            if (!load.Success)
            {
                LogError($"docker load failed: {load.Error}");
                return null;
            }
            // Reads the name from docker load's "Loaded image: name:tag" line. Example: "Loaded
            // image: repo:2.0" returns "repo:2.0". Without that line, ContainerName with the
            // release version is returned.
            var loaded = Regex.Match(load.Output, @"Loaded image: (\S+)");
            return loaded.Success ? loaded.Groups[1].Value : $"{ContainerName}:{release.Version}";
        }

        /// <summary>
        /// Starts the installed PELDETEC-App of the current environment, installing it first when
        /// it is missing, and waits until its process is seen.
        /// </summary>
        public async Task<bool> LaunchAsync(string appDir)
        {
            return await TracingUtility.TraceOperationAsync("LaunchService.Launch", async activity =>
            {
                activity?.SetTag("launcher.directory", appDir);
                // Installs the app first when no Info.plist is found; a failed install stops the
                // launch.
                if (_config == null && await LoadConfigAsync() == null) return false;
                if (GetInstalledAppVersion() == null && !await DownloadOAAppAsync()) return false;

                LogInfo($"Opening {AppPath}");
                // The process poll below is what confirms that the app actually started.
                var open = await _commandService.RunCommandAsync("open", $"\"{AppPath}\"");
                if (!open.Success)
                {
                    LogError($"Failed to open PELDETEC-App: {open.Error}");
                    return false;
                }

                // pgrep -f matches the bundle name anywhere in a command line; it runs up to 20
                // checks 500 ms apart, about 10 seconds in all.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    var running = await _commandService.RunCommandAsync("pgrep", $"-f {AppBundleName}");
                    if (running.Success && !string.IsNullOrWhiteSpace(running.Output)) return true;
                    await Task.Delay(500);
                }
                LogError("PELDETEC-App did not start");
                return false;
            });
        }

        /// <summary>
        /// The installed app's version from its bundle's Info.plist, or null when not installed.
        /// </summary>
        private string? GetInstalledAppVersion()
        {
            var plist = Path.Combine(AppPath, "Contents", "Info.plist");
            if (!File.Exists(plist)) return null;
            // A plist without the version key still counts as installed and reports "Unknown", so
            // only a missing file means not installed.
            var match = Regex.Match(File.ReadAllText(plist), @"<key>CFBundleShortVersionString</key>\s*<string>([^<]*)</string>");
            return match.Success ? match.Groups[1].Value : "Unknown";
        }

        /// <summary>
        /// Strips leading v or V so that tags compare equal to plain versions: "v1.2.3" and "1.2.3"
        /// both become "1.2.3", and null becomes empty.
        /// </summary>
        private static string Normalize(string? version) => (version ?? "").TrimStart('v', 'V');

        public async Task<(bool updateAvailable, string? latestVersion, string? currentVersion, string? changelog)> CheckOAAppUpdatesAsync()
        {
            if (_config == null && await LoadConfigAsync() == null) return (false, null, null, null);
            var release = await _releaseService!.GetOAAppReleaseAsync();
            var current = GetInstalledAppVersion();
            // Offered when a release exists and either no app is installed or the normalized
            // versions differ, whether the release is newer or older.
            var updateAvailable = release != null && (current == null || Normalize(current) != Normalize(release.Version));
            return (updateAvailable, release?.Version, current, release?.ReleaseNotes);
        }

        public async Task<string> GetOAAppChangelogAsync()
        {
            if (_config == null) await LoadConfigAsync();
            // After a failed first load _releaseService is still null, and the fallback text is
            // returned instead.
            var release = _releaseService == null ? null : await _releaseService.GetOAAppReleaseAsync();
            return string.IsNullOrEmpty(release?.ReleaseNotes) ? "No changelog available." : release.ReleaseNotes;
        }

        /// <summary>
        /// Downloads the configured PELDETEC-App release and unpacks it in place of the installed
        /// app.
        /// </summary>
        public async Task<bool> DownloadOAAppAsync()
        {
            return await TracingUtility.TraceOperationAsync("LaunchService.DownloadOAApp", async activity =>
            {
                if (_config == null && await LoadConfigAsync() == null) return false;
                var release = await _releaseService!.GetOAAppReleaseAsync();
                // A release without a download URL counts as missing.
                if (release == null || string.IsNullOrEmpty(release.DownloadUrl))
                {
                    LogError($"No PELDETEC-App release {_config!.GetAppVersion(_config.Environment)} found");
                    return false;
                }
                activity?.SetTag("app.version", release.Version);

                Directory.CreateDirectory(EnvironmentDir);
                // tar unpacks into the environment folder, so the archive must hold the bundle
                // folder at its top level, or the Info.plist check after extraction fails.
                var archive = Path.Combine(EnvironmentDir, release.AssetName);
                LogInfo($"Downloading PELDETEC-App {release.Version}");
                if (!await DownloadFileAsync(release.DownloadUrl, archive)) return false;

                // The old bundle is removed only after the download succeeded, so a failed
                // download leaves the installed app in place.
                if (Directory.Exists(AppPath)) Directory.Delete(AppPath, true);
                var extract = await _commandService.RunCommandAsync("tar", $"-xzf \"{archive}\" -C \"{EnvironmentDir}\"");
                File.Delete(archive);
                // Success needs both tar's exit status and a readable Info.plist at AppPath.
                if (!extract.Success || GetInstalledAppVersion() == null)
                {
                    LogError($"Failed to unpack PELDETEC-App: {extract.Error}");
                    return false;
                }
                LogInfo($"PELDETEC-App {release.Version} installed");
                return true;
            });
        }

        public async Task<(bool updateAvailable, string? latestVersion, string? currentVersion)> CheckDatabaseUpdatesAsync()
        {
            if (_config == null && await LoadConfigAsync() == null) return (false, null, null);
            // The version comparison is done by ReleaseService against the database file of the
            // current environment.
            return await _releaseService!.CheckDatabaseUpdatesAsync(DatabasePath);
        }

        public Task<bool> DownloadDatabaseUpdateAsync() => UpdateDatabaseAsync();

        /// <summary>
        /// Downloads the latest database release of the environment to appstore.db.
        /// </summary>
        public async Task<bool> UpdateDatabaseAsync()
        {
            return await TracingUtility.TraceOperationAsync("LaunchService.UpdateDatabase", async activity =>
            {
                if (_config == null && await LoadConfigAsync() == null) return false;
                var release = await _releaseService!.GetDatabaseReleaseAsync();
                if (release == null || string.IsNullOrEmpty(release.DownloadUrl))
                {
                    LogError($"No database release found at {_config!.GetParsedDatabaseReleaseUrl()}");
                    return false;
                }
                activity?.SetTag("database.version", release.Version);

                Directory.CreateDirectory(EnvironmentDir);
                // Downloads beside the database and moves the result over appstore.db only when it
                // is complete, so a failed download leaves the old database as it was.
                var download = DatabasePath + ".download";
                LogInfo($"Downloading database {release.Version}");
                if (!await DownloadFileAsync(release.DownloadUrl, download)) return false;
                // Overwrite is set to true so that the finished file replaces the existing
                // database.
                File.Move(download, DatabasePath, true);
                LogInfo($"Database {release.Version} saved to {DatabasePath}");
                return true;
            });
        }

        public async Task<(bool updateAvailable, string? latestVersion, string currentVersion)> CheckAppstoreServiceUpdatesAsync()
        {
            // Without a config the current version cannot be known, hence the fixed text.
            if (_config == null && await LoadConfigAsync() == null) return (false, null, "Not Running - Unknown");
            var latest = await _releaseService!.GetReleaseFromUrlAsync(_config!.GetParsedAppstoreReleaseUrl());
            // Asks the health check only when the container is up; a container that is up but does
            // not answer is also reported as Not Running.
            var running = await IsContainerRunningAsync() ? await GetRunningServiceVersionAsync() : null;
            var current = running ?? _config.AppstoreVersion;
            var updateAvailable = latest != null && Normalize(current) != Normalize(latest.Version);
            // Example: container stopped, config 1.3.0 and latest "v1.4.0" give (true, "v1.4.0",
            // "Not Running - 1.3.0"), because 1.3.0 and 1.4.0 differ after Normalize.
            return (updateAvailable, latest?.Version, running ?? $"Not Running - {current}");
        }

        /// <summary>
        /// Loads the latest service-appstore image, records its version in the config and, when
        /// the container runs, restarts it on the new image.
        /// </summary>
        public async Task<bool> DownloadAppstoreServiceUpdateAsync()
        {
            return await TracingUtility.TraceOperationAsync("LaunchService.DownloadAppstoreServiceUpdate", async activity =>
            {
                if (_config == null && await LoadConfigAsync() == null) return false;
                var release = await _releaseService!.GetReleaseFromUrlAsync(_config!.GetParsedAppstoreReleaseUrl());
                if (release == null || string.IsNullOrEmpty(release.DownloadUrl))
                {
                    LogError("No service-appstore release found");
                    return false;
                }
                activity?.SetTag("service.version", release.Version);

                LogInfo($"Downloading service-appstore {release.Version}");
                // The image is loaded before anything else changes, so a failed download leaves
                // the container and the config as they were.
                if (await LoadImageAsync(release) == null) return false;

                // The old container goes first, so that the monitor cannot read its version back
                // into the config while the new one starts.
                var wasRunning = await IsContainerRunningAsync();
                if (wasRunning) await _commandService.RunDockerCommandAsync($"rm -f {ContainerName}");
                // Set in memory first, where StartAppstoreServiceAsync reads it for the image tag,
                // then saved with unknown keys kept; a failed save stops here without a restart.
                _config.AppstoreVersion = release.Version;
                if (!await SaveConfigAsync(_config)) return false;
                // A container that was not running stays stopped, and the update counts as done
                // once the image and the config are updated.
                return !wasRunning || await StartAppstoreServiceAsync();
            });
        }

        /// <summary>
        /// True when the installed app's major version is newer than the launcher's, which this
        /// launcher cannot run.
        /// </summary>
        public async Task<bool> CheckForIncompatibilitiesAsync()
        {
            if (_config == null && await LoadConfigAsync() == null) return false;
            // Only the number before the first dot is compared, after any leading v is stripped.
            var app = Normalize(GetInstalledAppVersion()).Split('.')[0];
            var launcher = Normalize(_config!.LauncherVersion).Split('.')[0];
            // Example: app "2.1.0" and launcher "v1.9" give 2 > 1, so the result is incompatible.
            // When either part is not an integer, as with no app installed (empty text) or
            // "Unknown", the result is false.
            var incompatible = int.TryParse(app, out var appMajor) && int.TryParse(launcher, out var launcherMajor) && appMajor > launcherMajor;
            if (incompatible) LogError($"PELDETEC-App {GetInstalledAppVersion()} needs a newer launcher than {_config.LauncherVersion}");
            return incompatible;
        }

        /// <summary>
        /// Downloads a file, raising ProgressChanged (0–100) and DownloadSizeChanged as it goes.
        /// </summary>
        private async Task<bool> DownloadFileAsync(string url, string destination)
        {
            try
            {
                // Progress is set to 0 at the start and to 100 at the end, so listeners see both
                // ends even when the length is unknown.
                ProgressChanged?.Invoke(this, 0);
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk in chunks rather than buffered whole.
                using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                // A non-success status throws and lands in the catch, so the method returns false.
                response.EnsureSuccessStatusCode();
                long totalBytes = response.Content.Headers.ContentLength ?? -1;

                // FileMode.Create truncates any file already at the destination, and
                // FileShare.None keeps others from opening it during the write.
                using (var fileStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    byte[] buffer = new byte[81920];
                    long bytesReceived = 0;
                    int bytesRead;
                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        bytesReceived += bytesRead;
                        DownloadSizeChanged?.Invoke(this, (bytesReceived, totalBytes));
                        // Only reported when the length is known. Example: 40,960,000 of
                        // 81,920,000 bytes gives 50.
                        if (totalBytes > 0) ProgressChanged?.Invoke(this, bytesReceived * 100.0 / totalBytes);
                    }
                }
                ProgressChanged?.Invoke(this, 100);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as a timeout, a bad status or a disk error, is logged and
                // returns false; whatever was written stays at the destination.
                LogError($"Download of {url} failed: {ex.Message}");
                return false;
            }
        }
    }
}
