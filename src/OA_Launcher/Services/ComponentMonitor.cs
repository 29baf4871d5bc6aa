using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using OA_Launcher.Models;

namespace OA_Launcher.Services;

/// <summary>
/// Service for monitoring component status and version
/// </summary>
public class ComponentMonitor : IDisposable
{
    private readonly CommandService _commandService;
    private readonly LaunchService _launchService;
    /// <summary>
    /// All dictionaries are keyed by component name. Those that timer callbacks on thread-pool
    /// threads read and write are concurrent ones.
    /// </summary>
    private readonly Dictionary<string, Timer> _monitors = new();
    private readonly ConcurrentDictionary<string, Subject<StatusType>> _statusSubjects = new();
    private readonly ConcurrentDictionary<string, Subject<string>> _versionSubjects = new();
    /// <summary>
    /// This holds the app's status from the previous poll. Shutdown handling runs only on a
    /// Running-to-Stopped edge, so it starts as Stopped to keep the first poll from ever firing it.
    /// </summary>
    private StatusType _previousOAAppStatus = StatusType.Stopped;
    private readonly ConcurrentDictionary<string, StatusType> _componentStatuses = new();
    private readonly ConcurrentDictionary<string, string> _componentVersions = new();
    private volatile bool _disposed;

    public ComponentMonitor(CommandService commandService, LaunchService launchService)
    {
        _commandService = commandService;
        _launchService = launchService;
    }
    
    /// <summary>
    /// Gets an observable for status updates of a component
    /// </summary>
    /// <param name="componentName">Name of the component</param>
    /// <returns>Observable that emits status updates</returns>
    public IObservable<StatusType> GetStatusObservable(string componentName)
    {
        // Subjects are created lazily, so a subscriber can attach before monitoring starts. Plain
        // Subjects do not replay, so values emitted before a subscription are lost to it.
        if (!_statusSubjects.ContainsKey(componentName))
        {
            _statusSubjects[componentName] = new Subject<StatusType>();
        }
        
        return _statusSubjects[componentName];
    }
    
    /// <summary>
    /// Gets an observable for version updates of a component
    /// </summary>
    /// <param name="componentName">Name of the component</param>
    /// <returns>Observable that emits version updates</returns>
    public IObservable<string> GetVersionObservable(string componentName)
    {
        if (!_versionSubjects.ContainsKey(componentName))
        {
            _versionSubjects[componentName] = new Subject<string>();
        }
        
        return _versionSubjects[componentName];
    }
    
    /// <summary>
    /// The component's version from its next check, or the last one seen when no check reports
    /// one within 20 seconds.
    /// </summary>
    public async Task<string> GetComponentVersionAsync(string componentName)
    {
        try
        {
            return await GetVersionObservable(componentName).FirstAsync().Timeout(TimeSpan.FromSeconds(20));
        }
        catch (TimeoutException)
        {
            return _componentVersions.TryGetValue(componentName, out var version) ? version : string.Empty;
        }
    }
    
    /// <summary>
    /// Starts monitoring a component's status
    /// </summary>
    /// <param name="componentName">Name of the component</param>
    /// <param name="interval">How often to check status</param>
    public void StartMonitoring(string componentName, TimeSpan interval)
    {
        // A second call for the same component is ignored, even when the interval is different. To
        // change the interval, call StopMonitoring first.
        if (_monitors.ContainsKey(componentName))
        {
            return;
        }
        
        if (!_statusSubjects.ContainsKey(componentName))
        {
            _statusSubjects[componentName] = new Subject<StatusType>();
        }
        
        if (!_versionSubjects.ContainsKey(componentName))
        {
            _versionSubjects[componentName] = new Subject<string>();
        }
        
        if (!_componentStatuses.ContainsKey(componentName))
        {
            _componentStatuses[componentName] = StatusType.Stopped;
        }
        
        // Create timer for periodic monitoring
        var timer = new Timer(async _ => await CheckComponentStatus(componentName), null, TimeSpan.Zero, interval);
        // Due time is zero, so the first check runs immediately. The async lambda is
        // fire-and-forget: if a check takes longer than the interval, checks for the same
        // component can overlap.
        _monitors[componentName] = timer;
    }
    
    /// <summary>
    /// Stops monitoring a component
    /// </summary>
    /// <param name="componentName">Name of the component</param>
    public void StopMonitoring(string componentName)
    {
        if (_monitors.TryGetValue(componentName, out var timer))
        {
            // The timer is stopped before it is disposed. A callback that is already running can
            // still finish and publish afterwards.
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            timer.Dispose();
            _monitors.Remove(componentName);
        }
    }
    
    /// <summary>
    /// Forces an immediate status update for a component
    /// </summary>
    /// <param name="componentName">Name of the component</param>
    /// <param name="status">New status</param>
    public void ForceUpdateStatus(string componentName, StatusType status)
    {
        UpdateStatus(componentName, status);
    }
    
    /// <summary>
    /// Forces an immediate check of the service-appstore status
    /// </summary>
    public async Task ForceCheckServiceAppstoreStatus()
    {
        await MonitorAppstoreService();
    }
    
    /// <summary>
    /// Checks the status of a component
    /// </summary>
    /// <param name="componentName">Name of the component</param>
    private async Task CheckComponentStatus(string componentName)
    {
        try
        {
            // Names that are not listed here are silently ignored, so the subjects for that
            // component never emit anything.
            switch (componentName)
            {
                case "Docker":
                    await CheckDockerStatus();
                    break;
                case "Colima":
                    await CheckColimaStatus();
                    break;
                case "SQLite":
                    await CheckSQLiteStatus();
                    break;
                case "service-appstore":
                    await MonitorAppstoreService();
                    break;
                case "PELDETEC-App":
                    await CheckOAAppStatus();
                    break;
            }
        }
        catch (Exception ex)
        {
            _launchService.LogError($"Error checking {componentName} status: {ex.Message}");
            // Any unexpected exception turns the status into Error. It is cleared on the next
            // successful poll.
            UpdateStatus(componentName, StatusType.Error);
        }
    }
    
    /// <summary>
    /// Checks the status of Docker Desktop
    /// </summary>
    private async Task CheckDockerStatus()
    {
        // We use a simple command that requires Docker to be running
        var result = await _commandService.RunCommandAsync("docker", "info");
        
        // "docker info" succeeds only when the daemon answers. "--version" would succeed with only
        // the CLI installed, so it is used just for the version string.
        if (result.Success)
        {
            UpdateStatus("Docker", StatusType.Running);
            
            // Get Docker version
            var versionResult = await _commandService.RunCommandAsync("docker", "--version");
            if (versionResult.Success)
            {
                string version = ParseDockerVersion(versionResult.Output);
                UpdateVersion("Docker", version);
            }
        }
        else
        {
            UpdateStatus("Docker", StatusType.Stopped);
        }
    }
    
    /// <summary>
    /// Checks the status of Colima
    /// </summary>
    private async Task CheckColimaStatus()
    {
        var result = await _commandService.RunCommandAsync("colima", "status");
        
        // Check if the result is successful and not containing "not running"
        // More specifically, check if it contains "Running" as output includes runtime: docker
        if (result.Success && result.Output.Contains("Running"))
        {
            UpdateStatus("Colima", StatusType.Running);
            
            // Get Colima version
            var versionResult = await _commandService.RunCommandAsync("colima", "version");
            if (versionResult.Success)
            {
                string version = ParseColimaVersion(versionResult.Output);
                UpdateVersion("Colima", version);
            }
        }
        else
        {
            UpdateStatus("Colima", StatusType.Stopped);
        }
    }
    
    /// <summary>
    /// Checks the status of SQLite
    /// </summary>
    private async Task CheckSQLiteStatus()
    {
        var result = await _commandService.RunCommandAsync("sqlite3", "--version");
        
        if (result.Success)
        {
            UpdateStatus("SQLite", StatusType.Running);
            UpdateVersion("SQLite", result.Output.Trim());
        }
        else
        {
            UpdateStatus("SQLite", StatusType.Stopped);
        }
    }
    
    /// <summary>
    /// Checks the status of PELDETEC-App
    /// </summary>
    private async Task CheckOAAppStatus()
    {
        try
        {
            // Check if PELDETEC-App is running using pgrep
            var result = await _commandService.RunCommandAsync("pgrep", "-f PELDETEC-App.app");
            // A zero exit code with empty output is still treated as not running.
            bool isRunning = result.Success && !string.IsNullOrWhiteSpace(result.Output);
            
            var currentStatus = isRunning ? StatusType.Running : StatusType.Stopped;
            
            // Check if the status is transitioning from running to stopped
            if (_previousOAAppStatus == StatusType.Running && currentStatus == StatusType.Stopped)
            {
                _launchService.LogInfo("PELDETEC-App was detected as closed. Checking service-appstore status");
                
                // Check the status of the service-appstore
                await CheckServiceShutdownStatus();
                
                // Reload configuration when PELDETEC-App is closed to update AppstoreVersion
                _launchService.LogInfo("Reloading configuration after PELDETEC-App shutdown");
                await _launchService.ReloadConfigAfterShutdownAsync();
            }
            
            UpdateStatus("PELDETEC-App", currentStatus);
            _previousOAAppStatus = currentStatus;
        }
        catch (Exception ex)
        {
            _launchService.LogError($"Error checking PELDETEC-App status: {ex.Message}");
            UpdateStatus("PELDETEC-App", StatusType.Error);
        }
    }
    
    /// <summary>
    /// Checks if the service-appstore is shutting down when PELDETEC-App is detected as closed
    /// </summary>
    private async Task CheckServiceShutdownStatus()
    {
        try
        {
            // Check if service-appstore container is running
            var containerResult = await _commandService.RunCommandAsync("docker", "ps --filter name=service-appstore --format '{{.Status}}'");
            
            // "Up" in the docker ps Status column means the container is running. Output without
            // it, such as an empty string when no container matches, counts as not running.
            if (containerResult.Success && !string.IsNullOrWhiteSpace(containerResult.Output) && 
                containerResult.Output.Contains("Up"))
            {
                // Container is running, check if it's in shutdown state
                try
                {
                    var healthCheckData = @"{
                            ""jsonrpc"": ""2.0"",
                            ""method"": ""app_health_check"",
                            ""id"": ""1ba8d247-62f3-41ac-b8c9-f745e9955d93""
                        }";
                    
                    using var httpClient = new HttpClient();
                    // A 15-second timeout keeps an unresponsive service from stalling the poll
                    // indefinitely.
                    httpClient.Timeout = TimeSpan.FromSeconds(15);
                    
                    var content = new StringContent(healthCheckData, System.Text.Encoding.UTF8, "application/json");
                    var response = await httpClient.PostAsync("http://localhost:50051", content);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        var jsonString = await response.Content.ReadAsStringAsync();
                        var jsonDoc = System.Text.Json.JsonDocument.Parse(jsonString);
                        
                        // The stop is skipped only when result.data.shutting_down is present and
                        // true. A missing field, or a non-success HTTP response, leads to a docker
                        // stop. A present field that is not a boolean makes GetBoolean throw, and
                        // the catch below then stops the container.
                        if (jsonDoc.RootElement.TryGetProperty("result", out var resultElement) &&
                            resultElement.TryGetProperty("data", out var dataElement) &&
                            dataElement.TryGetProperty("shutting_down", out var shuttingDownElement) &&
                            shuttingDownElement.GetBoolean())
                        {
                            // Service is shutting down, don't force stop it
                            _launchService.LogInfo("Service-appstore is already shutting down.");
                        }
                        else
                        {
                            // Service is not in shutdown state, force stop it
                            _launchService.LogInfo("PELDETEC-App was closed but service-appstore is still running and not in shutdown state. Stopping service");
                            // The result of the stop command is not checked. The status is set to
                            // Stopped whether or not docker managed to stop the container.
                            await _commandService.RunCommandAsync("docker", "stop service-appstore");
                            UpdateStatus("service-appstore", StatusType.Stopped);
                            
                            // Reload config to update AppstoreVersion after service stops
                            await _launchService.ReloadConfigAfterShutdownAsync();
                        }
                    }
                    else
                    {
                        // Can't connect to API, force stop the service
                        _launchService.LogInfo("Cannot connect to service-appstore API. Stopping service");
                        await _commandService.RunCommandAsync("docker", "stop service-appstore");
                        UpdateStatus("service-appstore", StatusType.Stopped);
                        
                        // Reload config to update AppstoreVersion after service stops
                        await _launchService.ReloadConfigAfterShutdownAsync();
                    }
                }
                catch (Exception ex)
                {
                    _launchService.LogError($"Error checking service-appstore shutdown status via API: {ex.Message}");
                    // If there's an error, stop the service to be safe
                    _launchService.LogInfo("Stopping service-appstore due to API error");
                    await _commandService.RunCommandAsync("docker", "stop service-appstore");
                    UpdateStatus("service-appstore", StatusType.Stopped);
                    
                    // Reload config to update AppstoreVersion after service stops
                    await _launchService.ReloadConfigAfterShutdownAsync();
                }
            }
            else
            {
                _launchService.LogInfo("Service-appstore is not running.");
                UpdateStatus("service-appstore", StatusType.Stopped);
                
                // Reload config to update AppstoreVersion
                await _launchService.ReloadConfigAfterShutdownAsync();
            }
        }
        catch (Exception ex)
        {
            _launchService.LogError($"Error checking service shutdown status: {ex.Message}");
            UpdateStatus("service-appstore", StatusType.Stopped);
            
            // Reload config to update AppstoreVersion even if there's an error
            try
            {
                await _launchService.ReloadConfigAfterShutdownAsync();
            }
            catch (Exception configEx)
            {
                _launchService.LogError($"Failed to reload config after service shutdown: {configEx.Message}");
            }
        }
    }
    
    /// <summary>
    /// Parses Docker version from version output
    /// </summary>
    /// <param name="output">Docker version output</param>
    private string ParseDockerVersion(string output)
    {
        // Example output: "Docker version 20.10.21, build baeda1f"
        var parts = output.Split(',')[0].Split(' ');
        // For "Docker version 20.10.21, build baeda1f", the text before the comma splits into
        // ["Docker","version","20.10.21"], and index 2 gives "20.10.21".
        if (parts.Length > 2)
        {
            return parts[2].Trim();
        }
        
        return "Unknown";
    }
    
    /// <summary>
    /// Parses Colima version from version output
    /// </summary>
    /// <param name="output">Colima version output</param>
    private string ParseColimaVersion(string output)
    {
        // Example output: "colima version 0.5.1"
        var parts = output.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // For "colima version v0.5.1", index 2 gives "v0.5.1", and removing the leading 'v' leaves
        // "0.5.1". The split is on any white space, so the lines that follow are tokens of their
        // own.
        if (parts.Length > 2)
        {
            return parts[2].TrimStart('v');
        }
        
        return "Unknown";
    }
    
    /// <summary>
    /// Updates component status and notifies subscribers
    /// </summary>
    /// <param name="componentName">Name of the component</param>
    /// <param name="status">New status</param>
    private void UpdateStatus(string componentName, StatusType status)
    {
        // The status is recorded even when no subject exists, because GetCurrentStatus reads it
        // later to detect transitions.
        _componentStatuses[componentName] = status;
        if (!_disposed && _statusSubjects.TryGetValue(componentName, out var subject))
        {
            subject.OnNext(status);
        }
    }
    
    /// <summary>
    /// Updates component version and notifies subscribers
    /// </summary>
    /// <param name="componentName">Name of the component</param>
    /// <param name="version">New version</param>
    private void UpdateVersion(string componentName, string version)
    {
        _componentVersions[componentName] = version;
        if (!_disposed && _versionSubjects.TryGetValue(componentName, out var subject))
        {
            subject.OnNext(version);
        }
    }
    
    /// <summary>
    /// Gets the current status of a component
    /// </summary>
    /// <param name="componentName">Name of the component</param>
    /// <returns>Current status, or Stopped if not found</returns>
    private StatusType GetCurrentStatus(string componentName)
    {
        return _componentStatuses.TryGetValue(componentName, out var status) ? status : StatusType.Stopped;
    }
    
    /// <summary>
    /// Disposes all resources
    /// </summary>
    public void Dispose()
    {
        // Callbacks that are still running see this and publish no more.
        _disposed = true;
        foreach (var timer in _monitors.Values)
        {
            timer.Dispose();
        }
        
        _monitors.Clear();
        
        foreach (var subject in _statusSubjects.Values)
        {
            // Subscribers get OnCompleted before disposal, so their streams end normally.
            subject.OnCompleted();
            subject.Dispose();
        }
        
        _statusSubjects.Clear();
        
        foreach (var subject in _versionSubjects.Values)
        {
            subject.OnCompleted();
            subject.Dispose();
        }
        
        _versionSubjects.Clear();
    }

    /// <summary>
    /// Monitors the service-appstore status and version
    /// </summary>
    private async Task MonitorAppstoreService()
    {
        try
        {
            // Store current status before updating
            var wasRunning = GetCurrentStatus("service-appstore") == StatusType.Running;
            
            // Check container status
            var result = await _commandService.RunDockerCommandAsync("ps --filter \"name=^/service-appstore$\" --format \"{{.Status}}\"");
            var isNowRunning = !string.IsNullOrEmpty(result.Output) && result.Output.StartsWith("Up");
            
            // Update service status
            UpdateStatus("service-appstore", isNowRunning ? StatusType.Running : StatusType.Stopped);
            
            if (isNowRunning)
            {
                // Get version from running container
                try
                {
                    // Try to get version from the service via API call
                    var healthCheckData = @"{
                            ""jsonrpc"": ""2.0"",
                            ""method"": ""app_health_check"",
                            ""id"": ""1ba8d247-62f3-41ac-b8c9-f745e9955d93""
                        }";

                    using var httpClient = new System.Net.Http.HttpClient();
                    httpClient.Timeout = TimeSpan.FromSeconds(15);
                    
                    var content = new System.Net.Http.StringContent(healthCheckData, System.Text.Encoding.UTF8, "application/json");
                    var response = await httpClient.PostAsync("http://localhost:50051", content);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        var jsonString = await response.Content.ReadAsStringAsync();
                        try
                        {
                            var jsonDoc = System.Text.Json.JsonDocument.Parse(jsonString);
                            if (jsonDoc.RootElement.TryGetProperty("result", out var resultElement) &&
                                resultElement.TryGetProperty("data", out var dataElement) &&
                                dataElement.TryGetProperty("version", out var versionElement))
                            {
                                string version = versionElement.GetString();
                                if (!string.IsNullOrEmpty(version))
                                {
                                    UpdateVersion("service-appstore", version);
                                    
                                    // Log startup message only if transitioning from stopped to running
                                    if (!wasRunning && isNowRunning)
                                    {
                                        _launchService.LogInfo($"Service-appstore {version} has started.");
                                    }
                                    
                                    // Update stored version if it has changed
                                    var storedVersion = await GetStoredAppstoreVersion();
                                    if (storedVersion != version)
                                    {
                                        _launchService.LogInfo($"Updating stored appstore version from {storedVersion} to {version}");
                                        await UpdateStoredAppstoreVersion(version);
                                    }
                                    // A version from the API wins, and the return skips the
                                    // Docker-label fallback below.
                                    return;
                                }
                                else
                                {
                                    _launchService.LogInfo("Version not found in health check response");
                                }
                            }
                        }
                        catch (System.Text.Json.JsonException jsonEx)
                        {
                            _launchService.LogError($"Error parsing health check JSON: {jsonEx.Message}");
                        }
                    }
                    
                    // Fallback to checking Docker labels - try multiple approaches
                    _launchService.LogInfo("Falling back to Docker labels for version");
                    // The command runs without a shell, so the format is one quoted argument.
                    // Failure is detected by empty output or an output of "Unknown".
                    var labelsResult = await _commandService.RunCommandAsync("docker", "inspect service-appstore \"--format={{index .Config.Labels \\\"version\\\"}}\"");
                    var labelVersion = labelsResult.Success ? labelsResult.Output.Trim() : "Unknown";
                    _launchService.LogInfo($"Version from Docker label: {labelVersion}");
                    
                    // If we got a valid version from labels, use it
                    if (!string.IsNullOrEmpty(labelVersion) && labelVersion != "Unknown")
                    {
                        UpdateVersion("service-appstore", labelVersion);
                        
                        // Update stored version if it has changed
                        var storedVersion = await GetStoredAppstoreVersion();
                        if (storedVersion != labelVersion)
                        {
                            _launchService.LogInfo($"Updating stored appstore version from {storedVersion} to {labelVersion}");
                            await UpdateStoredAppstoreVersion(labelVersion);
                        }
                    }
                    else
                    {
                        // If we can't determine version from Docker, use stored version
                        var storedVersion = await GetStoredAppstoreVersion();
                        // When no version can be determined from Docker, the UI shows the stored
                        // version.
                        UpdateVersion("service-appstore", storedVersion);
                    }
                    
                    if (!wasRunning && isNowRunning)
                    {
                        _launchService.LogInfo($"Service-appstore has started. Using stored version from config.");
                    }
                }
                catch (Exception)
                {
                    // Any failure in the API or label path falls back to the stored version, so
                    // the version stream still emits a value on every poll while the service is
                    // running.
                    var storedVersion = await GetStoredAppstoreVersion();
                    UpdateVersion("service-appstore", storedVersion);
                }
            }
            else
            {
                // Service is not running, use stored version
                var storedVersion = await GetStoredAppstoreVersion();
                
                UpdateVersion("service-appstore", storedVersion);
                
                // Log shutdown message only if transitioning from running to stopped
                if (wasRunning && !isNowRunning)
                {
                    _launchService.LogInfo($"Service-appstore has stopped.");
                }
            }
        }
        catch (Exception ex)
        {
            _launchService.LogError($"Error in MonitorAppstoreService: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets the stored appstore version from the launch configuration
    /// </summary>
    private async Task<string> GetStoredAppstoreVersion()
    {
        try
        {
            // This reads the private _config field and its AppstoreVersion property of the launch
            // service by reflection. Renaming either one turns every path here into the "v1.0.0"
            // default without any error.
            var launchServiceType = _launchService.GetType();
            var configField = launchServiceType.GetField("_config", 
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            
            if (configField != null)
            {
                var config = configField.GetValue(_launchService);
                if (config != null)
                {
                    var configType = config.GetType();
                    var appstoreVersionProperty = configType.GetProperty("AppstoreVersion");
                    if (appstoreVersionProperty != null)
                    {
                        var version = appstoreVersionProperty.GetValue(config);
                        return version?.ToString() ?? "v1.0.0";
                    }
                }
            }
            
            // Fallback: Load config directly
            var loadMethod = _launchService.GetType().GetMethod("LoadConfigAsync", 
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            
            if (loadMethod != null)
            {
                // This reloads the config only when the field was absent or null on the first try.
                // Invoke returns null if the method is not async, and awaiting that cast throws,
                // which ends in the catch.
                await (Task)loadMethod.Invoke(_launchService, null);
                
                // Try to get config again after loading
                configField = _launchService.GetType().GetField("_config", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                
                if (configField != null)
                {
                    var config = configField.GetValue(_launchService);
                    if (config != null)
                    {
                        var configType = config.GetType();
                        var appstoreVersionProperty = configType.GetProperty("AppstoreVersion");
                        if (appstoreVersionProperty != null)
                        {
                            var version = appstoreVersionProperty.GetValue(config);
                            return version?.ToString() ?? "v1.0.0";
                        }
                    }
                }
            }
            
            // "v1.0.0" is the default whenever the stored value cannot be reached. The caller
            // compares it against the live version, which can trigger a save of the live value.
            return "v1.0.0";
        }
        catch (Exception ex)
        {
            _launchService.LogError($"Error getting stored appstore version: {ex.Message}");
            return "v1.0.0";
        }
    }

    /// <summary>
    /// Updates the stored appstore version in the launch configuration
    /// </summary>
    /// <param name="version">New version to store</param>
    private async Task UpdateStoredAppstoreVersion(string version)
    {
        try
        {
            var launchServiceType = _launchService.GetType();
            var configField = launchServiceType.GetField("_config", 
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            
            if (configField != null)
            {
                var config = configField.GetValue(_launchService);
                if (config != null)
                {
                    var configType = config.GetType();
                    var appstoreVersionProperty = configType.GetProperty("AppstoreVersion");
                    if (appstoreVersionProperty != null)
                    {
                        // The in-memory config is changed first and saved second. If the save
                        // fails or the method cannot be found, memory and disk disagree until the
                        // next reload.
                        appstoreVersionProperty.SetValue(config, version);
                        
                        // Save the updated config
                        var saveMethod = launchServiceType.GetMethod("SaveConfigAsync", 
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        
                        if (saveMethod != null)
                        {
                            // The cast assumes SaveConfigAsync returns Task<bool>. Its result is
                            // ignored, so a save that reports false goes unnoticed.
                            await (Task<bool>)saveMethod.Invoke(_launchService, new object[] { config });
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _launchService.LogError($"Error updating stored appstore version: {ex.Message}");
        }
    }
}
