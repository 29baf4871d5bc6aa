using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using OA_Launcher.Models;

namespace OA_Launcher.Services;

public class WindowsUpdateService : ILauncherUpdateService
{
    private readonly HttpClient _httpClient;
    private readonly string _appDataDir;
    private readonly string _bundledConfigPath;
    private readonly string _launcherConfigPath;
    private LauncherConfig _config = new();
    private CancellationTokenSource? _downloadCancellationTokenSource;

    public WindowsUpdateService()
    {
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromSeconds(600);
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "PELDETEC-Launcher-Update-Windows/1.0");
        _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _appDataDir = Path.Combine(localAppData, "PELDETEC", "appstore", "AppStorage");
        _launcherConfigPath = Path.Combine(_appDataDir, "launcher_update_config.json");
        _bundledConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

        Directory.CreateDirectory(_appDataDir);
    }

    public void CancelDownload()
    {
        _downloadCancellationTokenSource?.Cancel();
    }

    public async Task<(UpdateCheckResult result, Release? latestVersion)> CheckForUpdatesAsync(string? environment = null)
    {
        return await TracingUtility.TraceOperationAsync($"{nameof(WindowsUpdateService)}.CheckForUpdates", async activity =>
        {
        try
        {
            await LoadConfigAsync();

            // Current version: prefer the main config's launcher_version (which
            // the install step bumps after every update) over the local updater
            // config when it is newer. This avoids the scenario where a stale
            // updater config claims an old version as "current" and re-triggers
            // the same update, looping forever.
            var currentVersion = _config.LauncherVersion ?? "v0.0.0";
            activity?.SetTag("update.current_version", currentVersion);

            var configVersion = await GetVersionFromMainConfigAsync();
            if (!string.IsNullOrEmpty(configVersion) && IsSameOrNewerVersion(configVersion, currentVersion))
            {
                currentVersion = configVersion;
                _config.LauncherVersion = configVersion;
                await SaveConfigAsync(_config);
            }

            // Use the environment-specific release URL
            string? url = _config.GetParsedLauncherReleaseUrl(environment ?? _config.Environment);
            if (string.IsNullOrEmpty(url))
            {
                activity?.SetStatus(ActivityStatusCode.Error, "No release URL configured");
                return (UpdateCheckResult.Error, null);
            }

            var response = await _httpClient.GetStringAsync(url);

            using var doc = JsonDocument.Parse(response);
            var root = doc.RootElement;

            var latestTag = root.TryGetProperty("tag_name", out var tag) ? tag.GetString() ?? "v0.0.0" : "v0.0.0";
            var body = root.TryGetProperty("body", out var notes) ? notes.GetString() ?? "" : "";

            if (!root.TryGetProperty("assets", out var assets))
            {
                activity?.SetStatus(ActivityStatusCode.Error, "No assets in release");
                return (UpdateCheckResult.Error, null);
            }

            Release? asset = null;
            foreach (var assetEl in assets.EnumerateArray())
            {
                var name = assetEl.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";

                if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
                    name.Contains("launcher", StringComparison.OrdinalIgnoreCase))
                {
                    asset = new Release
                    {
                        Version = latestTag,
                        DownloadUrl = assetEl.TryGetProperty("browser_download_url", out var link) ? link.GetString() ?? "" : "",
                        AssetSize = assetEl.TryGetProperty("size", out var size) ? size.GetInt64() : 0,
                        AssetName = name,
                        ReleaseNotes = body
                    };
                    break;
                }
            }

            if (asset == null || string.IsNullOrEmpty(asset.DownloadUrl))
            {
                activity?.SetStatus(ActivityStatusCode.Error, "No matching launcher asset found");
                return (UpdateCheckResult.Error, null);
            }

            activity?.SetTag("update.latest_version", asset.Version);
            activity?.SetTag("update.asset_size", asset.AssetSize);

            var updateResult = IsSameOrNewerVersion(currentVersion, asset.Version) ? UpdateCheckResult.UpToDate : UpdateCheckResult.UpdateAvailable;
            activity?.SetTag("update.result", updateResult.ToString());
            return (updateResult, asset);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"WindowsUpdateService: Error checking for updates: {ex.Message}");
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            return (UpdateCheckResult.Error, null);
        }
        });
    }

    public async Task<(bool success, string? error, string? downloadedPath)> DownloadUpdateAsync(Release version, IProgress<(long received, long total)> progress, CancellationToken cancellationToken = default)
    {
        return await TracingUtility.TraceOperationAsync($"{nameof(WindowsUpdateService)}.DownloadUpdate", async activity =>
        {
        activity?.SetTag("update.version", version.Version);
        activity?.SetTag("update.asset_size", version.AssetSize);

        if (string.IsNullOrEmpty(version.DownloadUrl))
        {
            activity?.SetStatus(ActivityStatusCode.Error, "No download URL");
            return (false, "No download URL", (string?)null);
        }

        _downloadCancellationTokenSource?.Dispose();
        _downloadCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        var tempZip = Path.Combine(Path.GetTempPath(), $"PELDETEC-Launcher-{version.Version}.zip");

        try
        {
            using var response = await _httpClient.GetAsync(version.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, _downloadCancellationTokenSource.Token);
            response.EnsureSuccessStatusCode();

            var total = response.Content.Headers.ContentLength ?? 0;

            await using var stream = await response.Content.ReadAsStreamAsync(_downloadCancellationTokenSource.Token);
            await using var fileStream = File.Create(tempZip);

            var buffer = new byte[81920];
            var received = 0L;
            int read;

            while ((read = await stream.ReadAsync(buffer, _downloadCancellationTokenSource.Token)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), _downloadCancellationTokenSource.Token);
                received += read;
                progress?.Report((received, total));
            }

            activity?.SetTag("update.download_size", received);
            return (true, (string?)null, tempZip);
        }
        catch (Exception ex)
        {
            if (File.Exists(tempZip)) File.Delete(tempZip);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            return (false, ex.Message, (string?)null);
        }
        });
    }

    /// <summary>
    /// Installs a downloaded launcher zip by:
    /// 1. Extracting to a process-private staging directory under %TEMP%.
    /// 2. Patching the staged config.json with the new version.
    /// 3. Writing a small cmd swap script that waits for our PID to exit,
    ///    robocopys the staging dir over the running install dir, and
    ///    relaunches the new exe.
    /// 4. Spawning the script fully detached, then exiting the current
    ///    process so the file locks release.
    ///
    /// Why this flow: the running launcher locks its own exe (and every
    /// DLL it has loaded), so overwriting in place hits an IOException.
    /// Spawning a detached helper lets the swap happen after exit.
    /// </summary>
    public async Task<(bool success, string? error)> InstallUpdateAsync(string downloadedPath, string versionFromGit = "", string environment = "")
    {
        return await TracingUtility.TraceOperationAsync($"{nameof(WindowsUpdateService)}.InstallUpdate", async activity =>
        {
        activity?.SetTag("update.version", versionFromGit);
        activity?.SetTag("update.downloaded_path", downloadedPath);

        await LoadConfigAsync();

        if (string.IsNullOrEmpty(environment))
        {
            environment = _config.Environment;
        }

        string? stagingDir = null;

        try
        {
            var runningExe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(runningExe) || !File.Exists(runningExe))
            {
                activity?.SetStatus(ActivityStatusCode.Error, "Could not determine running executable path");
                return (false, "Could not determine running executable path");
            }

            var installDir = Path.GetDirectoryName(runningExe);
            if (string.IsNullOrEmpty(installDir))
            {
                activity?.SetStatus(ActivityStatusCode.Error, "Could not determine install directory");
                return (false, "Could not determine install directory");
            }

            var exeName = Path.GetFileName(runningExe);

            activity?.SetTag("update.install_dir", installDir);
            activity?.SetTag("update.running_exe", runningExe);

            // 1. Extract to a fresh staging dir in %TEMP%, isolated from
            //    other processes and from the install dir.
            stagingDir = Path.Combine(Path.GetTempPath(), $"PELDETEC-Launcher-update-{Guid.NewGuid():N}");
            Directory.CreateDirectory(stagingDir);
            activity?.SetTag("update.staging_dir", stagingDir);

            ZipFile.ExtractToDirectory(downloadedPath, stagingDir, overwriteFiles: true);
            TracingUtility.AddEvent("update.staging.extracted", new Dictionary<string, object>
            {
                ["staging_dir"] = stagingDir
            });

            // 2. Patch the staged config.json so the post-swap app boots knowing
            //    its current version. Best-effort. The user's configs get the new
            //    version only once the helper has started (step 4).
            if (!string.IsNullOrEmpty(versionFromGit))
            {
                await PatchStagedBundledConfigAsync(stagingDir, versionFromGit, environment);
            }

            // 3. Write the swap helper. Lives inside the staging dir so we
            //    don't accumulate leftovers outside the staging tree.
            var helperPath = Path.Combine(stagingDir, "update.cmd");
            var logPath = Path.Combine(stagingDir, "update.log");
            var targetExe = Path.Combine(installDir, exeName);

            var script = BuildUpdateHelperScript(
                parentPid: Environment.ProcessId,
                stagingDir: stagingDir,
                installDir: installDir,
                newExe: targetExe,
                logPath: logPath);

            await File.WriteAllTextAsync(helperPath, script);
            TracingUtility.AddEvent("update.helper.written", new Dictionary<string, object>
            {
                ["helper_path"] = helperPath,
                ["parent_pid"] = Environment.ProcessId,
                ["target_exe"] = targetExe
            });

            // 4. Spawn the helper fully detached. It will poll our pid and wait
            //    for the launcher to exit before doing filesystem swap.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                // Wrap the path in quotes inside a single, outer-quoted argument
                // string so paths with spaces and `&` work the same as in cmd.
                Arguments = $"/c \"\"{helperPath}\"\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = stagingDir
            };

            var helper = Process.Start(psi);
            if (helper == null)
            {
                // Spawn failed -- clean up the staging dir.
                TryDeleteDirectory(stagingDir);
                activity?.SetStatus(ActivityStatusCode.Error, "Failed to spawn update helper");
                return (false, "Failed to spawn update helper");
            }

            TracingUtility.AddEvent("update.install.exiting_for_helper", new Dictionary<string, object>
            {
                ["helper_pid"] = helper.Id
            });

            if (!string.IsNullOrEmpty(versionFromGit))
            {
                _config.LauncherVersion = versionFromGit;
                await SaveConfigAsync(_config);
                await UpdateVersionInMainConfigsAsync(versionFromGit, environment);
            }

            // 5. Exit so the helper can take over the install dir.
            Environment.Exit(0);

            return (true, null);
        }
        catch (Exception ex)
        {
            if (!string.IsNullOrEmpty(stagingDir))
            {
                TryDeleteDirectory(stagingDir);
            }

            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            return (false, ex.Message);
        }
        });
    }

    /// <summary>
    /// Patches the staged config.json (the one shipped inside the new zip)
    /// with the version/environment we want the post-swap launcher to boot
    /// with. Failures are non-fatal because the user's config.json is
    /// updated separately.
    /// </summary>
    private static async Task PatchStagedBundledConfigAsync(string stagingDir, string version, string environment)
    {
        var stagedConfig = Path.Combine(stagingDir, "config.json");
        if (!File.Exists(stagedConfig))
        {
            return;
        }

        try
        {
            var content = await File.ReadAllTextAsync(stagedConfig);
            var node = JsonNode.Parse(content) as JsonObject ?? new JsonObject();
            node["launcher_version"] = version;
            if (!string.IsNullOrEmpty(environment))
            {
                node["environment"] = environment;
            }

            var serializerOptions = new JsonSerializerOptions { WriteIndented = true };
            await File.WriteAllTextAsync(stagedConfig, node.ToJsonString(serializerOptions));
        }
        catch (Exception ex)
        {
            TracingUtility.AddEvent("update.staging.config_patch_failed", new Dictionary<string, object>
            {
                ["error"] = ex.Message
            });
        }
    }

    /// <summary>
    /// Builds a waiter-then-robocopy-then-relaunch helper.
    /// The exit codes returned by robocopy (0..7) all mean "success or partial,"
    /// so the < 8 check is what we want -- robocopy uses 16 for fatal errors.
    /// </summary>
    private static string BuildUpdateHelperScript(
        int parentPid,
        string stagingDir,
        string installDir,
        string newExe,
        string logPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // The script is written as UTF-8; cmd reads the lines after this one in that code page.
        sb.AppendLine("chcp 65001 >nul");
        sb.AppendLine("setlocal");
        sb.AppendLine($"set \"PARENT_PID={parentPid}\"");
        sb.AppendLine($"set \"STAGING={stagingDir}\"");
        sb.AppendLine($"set \"TARGET={installDir}\"");
        sb.AppendLine($"set \"NEW_EXE={newExe}\"");
        sb.AppendLine($"set \"LOG={logPath}\"");
        sb.AppendLine("echo [%date% %time%] update helper start (parent=%PARENT_PID%) >> \"%LOG%\"");
        sb.AppendLine("set COUNT=0");
        sb.AppendLine(":waitloop");
        sb.AppendLine("set /a COUNT+=1");
        sb.AppendLine("if %COUNT% GTR 60 (");
        sb.AppendLine("    echo [%date% %time%] timeout waiting for parent >> \"%LOG%\"");
        sb.AppendLine("    goto done");
        sb.AppendLine(")");
        sb.AppendLine("tasklist /fi \"PID eq %PARENT_PID%\" 2>nul | findstr /i /c:\"%PARENT_PID%\" >nul");
        sb.AppendLine("if not errorlevel 1 (");
        sb.AppendLine("    timeout /t 1 /nobreak >nul");
        sb.AppendLine("    goto waitloop");
        sb.AppendLine(")");
        sb.AppendLine("echo [%date% %time%] parent exited, copying files >> \"%LOG%\"");
        sb.AppendLine("robocopy \"%STAGING%\" \"%TARGET%\" /E /IS /IT /R:5 /W:1 /NFL /NDL /NP /XF update.cmd update.log >> \"%LOG%\" 2>&1");
        sb.AppendLine("set EC=%ERRORLEVEL%");
        sb.AppendLine("echo [%date% %time%] robocopy exit=%EC% >> \"%LOG%\"");
        sb.AppendLine("if %EC% GEQ 8 goto done");
        sb.AppendLine("echo [%date% %time%] launching %NEW_EXE% >> \"%LOG%\"");
        sb.AppendLine("start \"\" \"%NEW_EXE%\"");
        sb.AppendLine(":done");
        sb.AppendLine("endlocal");
        sb.AppendLine("exit /b 0");

        return sb.ToString();
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Best-effort cleanup; never fail an update for this.
        }
    }

    /// <summary>
    /// Removes <c>PELDETEC-Launcher-update-*</c> staging directories left in %TEMP%
    /// by previous installs. Directories modified within the last hour are
    /// skipped so we don't race anyone currently mid-install.
    /// </summary>
    public static void CleanupStaleUpdateStagingDirs()
    {
        try
        {
            var tempRoot = Path.GetTempPath();
            if (!Directory.Exists(tempRoot))
            {
                return;
            }

            var cutoff = DateTime.UtcNow.AddHours(-1);

            foreach (var dir in Directory.EnumerateDirectories(tempRoot, "PELDETEC-Launcher-update-*"))
            {
                try
                {
                    var info = new DirectoryInfo(dir);
                    if (info.LastWriteTimeUtc < cutoff)
                    {
                        Directory.Delete(dir, recursive: true);
                    }
                }
                catch
                {
                    // Skip individual dirs that are locked or otherwise undeletable.
                }
            }
        }
        catch
        {
            // Best-effort sweep; never fail app startup for this.
        }
    }

    private async Task LoadConfigAsync()
    {
        // Try to load from local appstore data first
        if (File.Exists(_launcherConfigPath))
        {
            var json = await File.ReadAllTextAsync(_launcherConfigPath);
            _config = JsonSerializer.Deserialize<LauncherConfig>(json) ?? new LauncherConfig();
        }
        else if (File.Exists(_bundledConfigPath))
        {
            var json = await File.ReadAllTextAsync(_bundledConfigPath);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            _config = new LauncherConfig();

            if (root.TryGetProperty("launcher_release_url", out var url))
                _config.LauncherReleaseUrl = url.GetString() ?? "";
            if (root.TryGetProperty("launcher_version", out var version))
                _config.LauncherVersion = version.GetString() ?? "";
            if (root.TryGetProperty("environment", out var env))
                _config.Environment = env.GetString() ?? "";

            // Save to local appstore for future access
            await SaveConfigAsync(_config);
        }
    }

    private async Task SaveConfigAsync(LauncherConfig config)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(config, options);
        await File.WriteAllTextAsync(_launcherConfigPath, json);
    }

    private static bool IsSameOrNewerVersion(string firstVersion, string secondVersion)
    {
        // Returns true if firstVersion is greater than or equal to secondVersion
        try
        {
            var first = firstVersion.TrimStart('v');
            var second = secondVersion.TrimStart('v');

            var firstParts = first.Split('.');
            var secondParts = second.Split('.');

            for (int i = 0; i < Math.Max(firstParts.Length, secondParts.Length); i++)
            {
                var a = i < firstParts.Length ? int.Parse(firstParts[i]) : 0;
                var b = i < secondParts.Length ? int.Parse(secondParts[i]) : 0;

                if (a > b) return true;
                if (a < b) return false;
            }
            return true; // Equal
        }
        catch (Exception ex)
        {
            // If parsing fails (empty, non-numeric, or otherwise weird), prefer
            // assuming we're up-to-date rather than throwing from the update
            // check. Logging tells us *why* in case the input was actually bad.
            Console.WriteLine($"WindowsUpdateService: Version comparison failed ({firstVersion} vs {secondVersion}): {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// Reads the launcher_version from the main config files (AppStorage or bundled).
    /// This is the authoritative source for the current version since the main
    /// config.json gets updated during the installation process.
    /// </summary>
    private async Task<string> GetVersionFromMainConfigAsync()
    {
        try
        {
            // First try user config in AppStorage
            var userConfigPath = Path.Combine(_appDataDir, "config.json");
            if (File.Exists(userConfigPath))
            {
                var json = await File.ReadAllTextAsync(userConfigPath);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("launcher_version", out var version))
                {
                    var versionStr = version.GetString() ?? "";
                    if (!string.IsNullOrEmpty(versionStr))
                    {
                        return versionStr;
                    }
                }
            }

            // Fall back to bundled config
            if (File.Exists(_bundledConfigPath))
            {
                var json = await File.ReadAllTextAsync(_bundledConfigPath);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("launcher_version", out var version))
                {
                    var versionStr = version.GetString() ?? "";
                    if (!string.IsNullOrEmpty(versionStr))
                    {
                        return versionStr;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"WindowsUpdateService: Error reading version from config: {ex.Message}");
        }

        return "";
    }

    /// <summary>
    /// Updates launcher_version in the user's main config.json (AppStorage) so
    /// the next CheckForUpdatesAsync reads the newly installed version instead
    /// of falling back to the updater config or bundled config (which could
    /// otherwise still claim the old version and trigger the update again).
    /// </summary>
    private async Task UpdateVersionInMainConfigsAsync(string newVersion, string environment)
    {
        var userConfigPath = Path.Combine(_appDataDir, "config.json");

        try
        {
            var json = "{}";
            if (File.Exists(userConfigPath))
            {
                json = await File.ReadAllTextAsync(userConfigPath);
            }
            else if (File.Exists(_bundledConfigPath))
            {
                json = await File.ReadAllTextAsync(_bundledConfigPath);
            }

            var node = JsonNode.Parse(json) as JsonObject ?? new JsonObject();
            node["launcher_version"] = newVersion;
            if (!string.IsNullOrEmpty(environment))
            {
                node["environment"] = environment;
            }

            Directory.CreateDirectory(_appDataDir);
            var serializerOptions = new JsonSerializerOptions { WriteIndented = true };
            await File.WriteAllTextAsync(userConfigPath, node.ToJsonString(serializerOptions));

            TracingUtility.AddEvent("update.main_config.updated", new Dictionary<string, object>
            {
                ["launcher_version"] = newVersion,
                ["path"] = userConfigPath
            });
        }
        catch (Exception ex)
        {
            TracingUtility.AddEvent("update.main_config.failed", new Dictionary<string, object>
            {
                ["error"] = ex.Message,
                ["path"] = userConfigPath
            });
            Console.WriteLine($"WindowsUpdateService: Error updating version in config: {ex.Message}");
        }
    }
}
