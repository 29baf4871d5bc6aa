/*
 * Drives a fixed sequence of named launch steps for the PELDETEC-App stack and reports every
 * status change as a LaunchStepUpdate on the StepUpdates observable. StartLaunchSequence loads the
 * configuration. It then either fast-tracks, when LaunchService reports every component ready, or
 * walks the tool checks, Colima start, directory creation, per-environment database download and
 * service start before launching the app. Successful steps can be recorded with a completion time
 * in a JSON cache under the user profile; on later runs, cached entries younger than 24 hours let
 * those steps show as Completed without running again. The step dictionaries and the cache file
 * are shared by the launch path, ResetStepCache and the constructor's subscription, which clears
 * launch-related entries when the monitored app reports Stopped. OAAppInstallationCompleted fires
 * only after LaunchAsync reports success.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OA_Launcher.Models;
using ReactiveUI;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Diagnostics;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace OA_Launcher.Services
{
    /// <summary>
    /// Shape of the JSON cache file, serialized with default System.Text.Json options, so property
    /// names appear as written here. CompletedSteps and CompletionTimes start as null, which is why
    /// readers of a deserialized instance substitute empty dictionaries; DependencyVersions starts
    /// empty and is only kept non-null by SaveCompletedSteps.
    /// </summary>
    public class StepCacheData
    {
        public Dictionary<string, bool> CompletedSteps { get; set; }
        public Dictionary<string, string> DependencyVersions { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, DateTime> CompletionTimes { get; set; }
        /// <summary>
        /// Written by StoreSelectedEnvironment; SaveCompletedSteps keeps whatever value is already
        /// on disk because it starts from the file's contents.
        /// </summary>
        public string SelectedEnvironment { get; set; }
    }

    /// <summary>
    /// One status change of one step, pushed to StepUpdates by UpdateStep; Timestamp is local time
    /// taken when the update is created.
    /// </summary>
    public class LaunchStepUpdate
    {
        public string StepName { get; set; }
        public StepStatus Status { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Owns the single active launch CancellationTokenSource and the step-update Subject, both of
    /// which Dispose shuts down.
    /// </summary>
    public class LaunchStepMonitor : IDisposable
    {
        private readonly CommandService _commandService;
        private readonly LaunchService _launchService;
        private readonly PackageInstallationService _packageInstallationService;
        /// <summary>
        /// Replaced on every StartLaunchSequence after the previous one is cancelled, so
        /// CancelLaunch and Dispose reach only the most recent sequence's token.
        /// </summary>
        private CancellationTokenSource _launchCancellation;
        /// <summary>
        /// Pushes each update synchronously to current subscribers; a subscriber that attaches
        /// later does not receive earlier updates.
        /// </summary>
        private readonly Subject<LaunchStepUpdate> _stepUpdateSubject = new Subject<LaunchStepUpdate>();
        /// <summary>
        /// In-memory copy of the cache's completed-step flags, keyed by the exact step names passed
        /// to UpdateStep; replaced wholesale by LoadCompletedSteps.
        /// </summary>
        private Dictionary<string, bool> _completedSteps = new Dictionary<string, bool>();
        private readonly string _cacheFilePath;
        /// <summary>
        /// Entries older than this at load time are dropped; expiry is applied only in
        /// LoadCompletedSteps, so an instance that stays alive keeps older entries until the next
        /// construction.
        /// </summary>
        private readonly TimeSpan _stepCacheExpiration = TimeSpan.FromHours(24);
        /// <summary>
        /// Local completion time per step name, used only to expire entries on load.
        /// </summary>
        private Dictionary<string, DateTime> _stepCompletionTimes = new Dictionary<string, DateTime>();

        /// <summary>
        /// Raised inside StartLaunchSequence after LaunchAsync succeeds, on both the fast-track and
        /// the full path.
        /// </summary>
        public event EventHandler OAAppInstallationCompleted;
        public IObservable<LaunchStepUpdate> StepUpdates => _stepUpdateSubject;

        /// <summary>
        /// componentMonitor is used only here in the constructor, to watch the app's status; it is
        /// not stored in a field.
        /// </summary>
        public LaunchStepMonitor(
            CommandService commandService, 
            ComponentMonitor componentMonitor,
            LaunchService launchService,
            PackageInstallationService packageInstallationService)
        {
            _commandService = commandService;
            _launchService = launchService;
            _packageInstallationService = packageInstallationService;

            // CreateDirectory does nothing when the folder already exists, so repeated
            // construction does not fail here.
            var cacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "appstore",
                ".cache"
            );
            Directory.CreateDirectory(cacheDir);
            // LoadCompletedSteps, SaveCompletedSteps, GetCacheData and StoreSelectedEnvironment
            // all read or write this one file.
            _cacheFilePath = Path.Combine(cacheDir, "launch_steps_cache.json");
            // Runs after _cacheFilePath and _launchService are assigned, since it needs both for
            // reading the file and logging.
            LoadCompletedSteps();

            // Whenever the monitored app reports Stopped, these three launch-related entries are
            // removed from memory and the cache file is rewritten.
            componentMonitor.GetStatusObservable("PELDETEC-App")
                .Subscribe(status =>
                {
                    if (status == StatusType.Stopped)
                    {
                        ResetStepCache(
                            "Launch PELDETEC-App",
                            "Start Service",
                            "Prepare Container"
                        );
                    }
                });

            // Monitoring starts only after the subscription is attached, polling at a 10-second
            // interval.
            componentMonitor.StartMonitoring("PELDETEC-App", TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Reads the cache file if present, keeps null collections from replacing the defaults,
        /// then drops every step whose completion time is more than 24 hours old. Any read or parse
        /// error resets both dictionaries to empty, so a corrupt file behaves like an empty cache.
        /// </summary>
        private void LoadCompletedSteps()
        {
            try
            {
                if (File.Exists(_cacheFilePath))
                {
                    string json = File.ReadAllText(_cacheFilePath);
                    // Deserialize returns null when the file holds the JSON literal null, which is
                    // checked next; malformed JSON throws and lands in the catch.
                    var cacheData = JsonSerializer.Deserialize<StepCacheData>(json);
                    if (cacheData != null)
                    {
                        // A file lacking either property deserializes with that property null, so
                        // empty dictionaries stand in.
                        _completedSteps = cacheData.CompletedSteps ?? new Dictionary<string, bool>();
                        _stepCompletionTimes = cacheData.CompletionTimes ?? new Dictionary<string, DateTime>();
                        
                        var now = DateTime.Now;
                        // Example: a step finished 25 hours ago gives a difference of 25 hours,
                        // which exceeds 24, so it is removed from both dictionaries; one finished
                        // 23 hours ago stays. A step with a flag but no completion time is never
                        // expired here.
                        var expiredSteps = _stepCompletionTimes
                            .Where(kvp => now - kvp.Value > _stepCacheExpiration)
                            .Select(kvp => kvp.Key)
                            .ToList();
                            
                        // Removal runs over the list built by ToList, since removing from
                        // _stepCompletionTimes while enumerating it directly would throw.
                        foreach (var step in expiredSteps)
                        {
                            _completedSteps.Remove(step);
                            _stepCompletionTimes.Remove(step);
                        }
                        
                        _launchService.LogInfo($"Loaded {_completedSteps.Count} cached steps, removed {expiredSteps.Count} expired steps");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is not rethrown, so construction
                // continues with an empty cache.
                _launchService.LogError($"Error loading step cache: {ex.Message}");
                _completedSteps = new Dictionary<string, bool>();
                _stepCompletionTimes = new Dictionary<string, DateTime>();
            }
        }

        /// <summary>
        /// Starts from the current file contents so that SelectedEnvironment and DependencyVersions
        /// already on disk survive, then overwrites the two step dictionaries with the in-memory
        /// ones and rewrites the whole file. Errors are logged and swallowed, leaving memory ahead
        /// of disk.
        /// </summary>
        private void SaveCompletedSteps()
        {
            try
            {
                // GetCacheData already returns a new instance for a missing or unreadable file,
                // but returns null when the file contains the JSON literal null; the ?? covers
                // that case.
                var cacheData = GetCacheData() ?? new StepCacheData();
                cacheData.CompletedSteps = _completedSteps;
                cacheData.CompletionTimes = _stepCompletionTimes;
                if (cacheData.DependencyVersions == null)
                {
                    cacheData.DependencyVersions = new Dictionary<string, string>();
                }

                string json = JsonSerializer.Serialize(cacheData);
                File.WriteAllText(_cacheFilePath, json);
            }
            catch (Exception ex)
            {
                _launchService.LogError($"Error saving step cache: {ex.Message}");
            }
        }

        private bool IsStepCompleted(string stepName)
        {
            // False both when the step was never recorded and when it is recorded as false.
            return _completedSteps.TryGetValue(stepName, out bool completed) && completed;
        }

        /// <summary>
        /// Each call rewrites the cache file, so marking two steps in a row writes it twice.
        /// </summary>
        private void MarkStepCompleted(string stepName)
        {
            _completedSteps[stepName] = true;
            _stepCompletionTimes[stepName] = DateTime.Now;
            SaveCompletedSteps();
        }

        /// <summary>
        /// With no arguments the params array is empty and the whole cache is cleared; otherwise
        /// only the named entries go, and names not present are ignored by Remove. The result is
        /// always written back to the file.
        /// </summary>
        public void ResetStepCache(params string[] stepNames)
        {
            if (stepNames == null || stepNames.Length == 0)
            {
                _completedSteps.Clear();
                _stepCompletionTimes.Clear();
            }
            else
            {
                foreach (var stepName in stepNames)
                {
                    _completedSteps.Remove(stepName);
                    _stepCompletionTimes.Remove(stepName);
                }
            }
            SaveCompletedSteps();
        }

        /// <summary>
        /// environmentParam is recorded in tracing only; the environment actually used comes from
        /// the loaded config. Failures inside the try block are logged and turned into step updates
        /// rather than thrown, so callers learn the outcome through StepUpdates, the log and
        /// OAAppInstallationCompleted.
        /// </summary>
        public async Task StartLaunchSequence(string appDir, string environmentParam)
        {
            await TracingUtility.TraceOperationAsync("LaunchStepMonitor.StartLaunchSequence", async activity =>
            {
                // Add context to current activity
                activity?.SetTag("app.directory", appDir);
                activity?.SetTag("environment.parameter", environmentParam);
                
                TracingUtility.AddEvent("launch.sequence.initialized", new Dictionary<string, object>
                {
                    ["app_directory"] = appDir,
                    ["environment"] = environmentParam
                });

                // Cancelling first means a sequence already running stops at its next cancellation
                // check; the new token belongs only to this call.
                _launchCancellation?.Cancel();
                _launchCancellation = new CancellationTokenSource();
                var cancellationToken = _launchCancellation.Token;

                TracingUtility.AddEvent("launch.steps.initialized");

                // Every step is reset to Inactive before any work so subscribers start from a
                // clean state; these names must match exactly those used later and stored in the
                // cache.
                UpdateStep("Check Docker", StepStatus.Inactive);
                UpdateStep("Check Colima", StepStatus.Inactive);
                UpdateStep("Check SQLite", StepStatus.Inactive);
                UpdateStep("Load Configuration", StepStatus.Inactive);
                UpdateStep("Start Colima", StepStatus.Inactive);
                UpdateStep("Create Directories", StepStatus.Inactive);
                UpdateStep("Check Database", StepStatus.Inactive);
                UpdateStep("Download Database", StepStatus.Inactive);
                UpdateStep("Prepare Container", StepStatus.Inactive);
                UpdateStep("Start Service", StepStatus.Inactive);
                UpdateStep("Launch PELDETEC-App", StepStatus.Inactive);

            try
            {
                // Load configuration first to get the correct environment from config.json
                UpdateStep("Load Configuration", StepStatus.InProgress);
                // Configuration is loaded even on the fast track; a null result stops the sequence
                // with only this step marked Failed.
                var config = await _launchService.LoadConfigAsync();
                UpdateStep("Load Configuration", config != null ? StepStatus.Completed : StepStatus.Failed);

                if (config == null)
                {
                    TracingUtility.AddEvent("launch.sequence.config_load_failed");
                    _launchService.LogError("Failed to load configuration - cannot proceed");
                    return;
                }
                
                // ALWAYS use environment from config.json, ignore parameter completely
                var environment = config.Environment;
                // From here on, environment drives database paths and downloads; it is reassigned
                // whenever a later config load reports a different value.
                _launchService.LogInfo($"Using environment from config: {environment}");
                
                _launchService.LogInfo($"Ensuring release_url is updated with environment: {environment}");
                
                // Always reload the config to ensure release_url is updated with the correct environment
                await _launchService.LoadConfigAsync();
                
                // Double-check the environment hasn't changed after config loading
                if (config.Environment != environment)
                {
                    // This branch can only be taken if the reload changes the Environment of the
                    // existing config instance, since the reload's return value is not kept.
                    _launchService.LogInfo($"Environment changed from {environment} to {config.Environment} during config reload");
                    environment = config.Environment;
                }
                
                _launchService.LogInfo($"Will use environment: '{environment}' when parsing URLs with {{env}} placeholders");

                // Recorded in the cache, but Load Configuration is never checked with
                // IsStepCompleted, so it runs on every launch regardless.
                MarkStepCompleted("Load Configuration");

                // Fast track: when LaunchService reports everything ready, only the Colima start
                // and the app launch actually run; the other steps are shown as Completed without
                // being executed or written to the cache.
                if (await _launchService.AreAllComponentsReady())
                {
                    _launchService.LogInfo("All components are already installed and ready. Fast-tracking launch");

                    UpdateStep("Check Docker", StepStatus.Completed);
                    UpdateStep("Check Colima", StepStatus.Completed);
                    UpdateStep("Check SQLite", StepStatus.Completed);

                    UpdateStep("Start Colima", StepStatus.InProgress);
                    var fastColimaStarted = await _launchService.StartColimaAsync();
                    UpdateStep("Start Colima", fastColimaStarted ? StepStatus.Completed : StepStatus.Failed);
                    
                    if (!fastColimaStarted)
                    {
                        _launchService.LogError("Failed to start Colima during fast-track launch");
                        // Returning here leaves every later step at Inactive.
                        return;
                    }
                    
                    UpdateStep("Create Directories", StepStatus.Completed);
                    UpdateStep("Check Database", StepStatus.Completed);
                    UpdateStep("Download Database", StepStatus.Completed);
                    UpdateStep("Prepare Container", StepStatus.Completed);
                    UpdateStep("Start Service", StepStatus.Completed);

                    UpdateStep("Launch PELDETEC-App", StepStatus.InProgress);
                    // appDir is passed as given; the result decides both the step status and
                    // whether the completion event fires.
                    var fastLaunchSuccess = await _launchService.LaunchAsync(appDir);
                    UpdateStep("Launch PELDETEC-App", fastLaunchSuccess
                        ? StepStatus.Completed
                        : StepStatus.Failed);

                    if (fastLaunchSuccess)
                    {
                        _launchService.LogInfo("PELDETEC-App launched successfully - firing installation completion event");
                        // Handlers run synchronously here, before StartLaunchSequence completes.
                        OAAppInstallationCompleted?.Invoke(this, EventArgs.Empty);
                    }

                    // The fast track never falls through to the full sequence, even when the
                    // launch fails.
                    return;
                }

                // The three tool checks share one pattern: a cached success is shown as Completed
                // and skipped; otherwise the check runs, success is cached, and cancellation or
                // failure ends the sequence with later steps still Inactive.
                if (IsStepCompleted("Check Docker"))
                {
                    UpdateStep("Check Docker", StepStatus.Completed);
                    _launchService.LogInfo("Skipping Check Docker - already completed");
                }
                else
                {
                    UpdateStep("Check Docker", StepStatus.InProgress);
                    var dockerInstalled = await CheckDocker(cancellationToken);
                    UpdateStep("Check Docker",  dockerInstalled ? StepStatus.Completed : StepStatus.Failed);
                    if (dockerInstalled) MarkStepCompleted("Check Docker");

                    // Cancellation is checked after the result is cached, so a successful check
                    // survives a cancel and is skipped next time.
                    if (cancellationToken.IsCancellationRequested) return;
                    if (!dockerInstalled) return;
                }

                if (IsStepCompleted("Check Colima"))
                {
                    UpdateStep("Check Colima", StepStatus.Completed);
                    _launchService.LogInfo("Skipping Check Colima - already completed");
                }
                else
                {
                    UpdateStep("Check Colima", StepStatus.InProgress);
                    var colimaInstalled = await CheckColima(cancellationToken);
                    UpdateStep("Check Colima", colimaInstalled ? StepStatus.Completed : StepStatus.Failed);
                    if (colimaInstalled) MarkStepCompleted("Check Colima");

                    if (cancellationToken.IsCancellationRequested) return;
                    if (!colimaInstalled) return;
                }

                if (IsStepCompleted("Check SQLite"))
                {
                    UpdateStep("Check SQLite", StepStatus.Completed);
                    _launchService.LogInfo("Skipping Check SQLite - already completed");
                }
                else
                {
                    UpdateStep("Check SQLite", StepStatus.InProgress);
                    var sqliteInstalled = await CheckSQLite(cancellationToken);
                    UpdateStep("Check SQLite", sqliteInstalled ? StepStatus.Completed : StepStatus.Failed);
                    if (sqliteInstalled) MarkStepCompleted("Check SQLite");

                    if (cancellationToken.IsCancellationRequested) return;
                    // CheckSQLite never installs anything, so the sequence stops here on each run
                    // until the sqlite3 version command succeeds.
                    if (!sqliteInstalled) return;
                }

                // Start Colima is never cached; it runs on every launch that reaches this point.
                UpdateStep("Start Colima", StepStatus.InProgress);
                var colimaStarted = await _launchService.StartColimaAsync();
                UpdateStep("Start Colima", colimaStarted ? StepStatus.Completed : StepStatus.Failed);

                if (cancellationToken.IsCancellationRequested) return;

                if (!colimaStarted)
                {
                    // A failed Colima start removes the Prepare Container and Start Service cache
                    // entries before stopping, with Start Colima left Failed.
                    ResetStepCache(
                        "Prepare Container", 
                        "Start Service"
                    );
                    return;
                }

                if (IsStepCompleted("Create Directories"))
                {
                    UpdateStep("Create Directories", StepStatus.Completed);
                    _launchService.LogInfo("Skipping Create Directories - already completed");
                }
                else
                {
                    UpdateStep("Create Directories", StepStatus.InProgress);
                    // If CreateDirectories throws, the step is never marked Completed or cached.
                    _launchService.CreateDirectories();
                    UpdateStep("Create Directories", StepStatus.Completed);
                    MarkStepCompleted("Create Directories");
                }

                if (cancellationToken.IsCancellationRequested) return;

                // Ensure we're using the environment from config, ignore parameters
                StoreSelectedEnvironment(environment);
                // The environment is written to the cache file before the config is read again; if
                // that read reports a different environment, the new value replaces it both in
                // this method and in the file.
                _launchService.LogInfo($"Updated cached environment to: {environment}");
                
                // Get updated config again to ensure release_url is up-to-date
                var currentConfig = await _launchService.LoadConfigAsync();
                
                // Remember which environment we're using
                if (currentConfig != null && currentConfig.Environment != environment)
                {
                    _launchService.LogInfo($"Environment changed during launch from {environment} to {currentConfig.Environment}");
                    environment = currentConfig.Environment;
                    StoreSelectedEnvironment(environment);
                }
                
                // Each environment has its own database file; for environment dev the file is
                // appstore/dev/appstore.db under the user profile, so switching environments means
                // a separate download.
                var dbPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "appstore",
                    environment,
                    "appstore.db"
                );

                _launchService.LogInfo($"Checking database path: {dbPath} (Environment: {environment})");
                // A file counts as present only if it is larger than 10 KB, that is more than
                // 10240 bytes; a 4000-byte leftover is treated as missing.
                bool dbExists = File.Exists(dbPath) && new FileInfo(dbPath).Length > 10 * 1024;
                _launchService.LogInfo($"Database existence for {environment}: {dbExists}");

                // On this branch the database steps are not written to the cache, and their cached
                // flags are never consulted; the file check decides on every run.
                if (dbExists)
                {
                    UpdateStep("Check Database", StepStatus.Completed);
                    UpdateStep("Download Database", StepStatus.Completed);
                    _launchService.LogInfo($"Database file exists with valid size - skipping download");
                }
                else
                {
                    UpdateStep("Check Database", StepStatus.InProgress);
                    _launchService.LogInfo($"Database file for {environment} missing or too small - downloading from {environment} repository");
                    
                    // Create the environment directory if it doesn't exist
                    var envDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "appstore", environment);
                    if (!Directory.Exists(envDir))
                    {
                        _launchService.LogInfo($"Creating missing environment directory: {envDir}");
                        Directory.CreateDirectory(envDir);
                    }
                    
                    // Make multiple attempts if needed
                    _launchService.LogInfo($"Attempting to download database for environment: {environment}");
                    // First of up to two attempts in this branch; DownloadDatabase already
                    // verifies the file, and the result is checked against the file again here.
                    bool downloadResult = await DownloadDatabase(environment);
                    
                    // Verify immediately after download
                    dbExists = File.Exists(dbPath) && new FileInfo(dbPath).Length > 10 * 1024;
                    
                    if (downloadResult && dbExists)
                    {
                        _launchService.LogInfo($"Database successfully downloaded for {environment} environment");
                        UpdateStep("Check Database", StepStatus.Completed);
                        UpdateStep("Download Database", StepStatus.Completed);
                        
                        MarkStepCompleted("Check Database");
                        MarkStepCompleted("Download Database");
                    }
                    else
                    {
                        // Retry once more
                        _launchService.LogInfo($"Database download for {environment} failed on first attempt, retrying");
                        // The one-second wait follows only the retry, before the file is checked
                        // again.
                        bool retryResult = await DownloadDatabase(environment);
                        
                        // Allow a brief window for file system operations to complete
                        await Task.Delay(1000);
                        
                        // Verify again
                        dbExists = File.Exists(dbPath) && new FileInfo(dbPath).Length > 10 * 1024;
                        
                        if (retryResult && dbExists)
                        {
                            _launchService.LogInfo($"Database successfully downloaded for {environment} on second attempt");
                            UpdateStep("Check Database", StepStatus.Completed);
                            UpdateStep("Download Database", StepStatus.Completed);
                            MarkStepCompleted("Check Database");
                            MarkStepCompleted("Download Database");
                        }
                        else
                        {
                            _launchService.LogError($"Failed to download database for {environment} environment after retry");
                            // Only Download Database is marked Failed, so Check Database stays
                            // InProgress when the sequence stops here.
                            UpdateStep("Download Database", StepStatus.Failed);
                            return;
                        }
                    }
                }

                if (cancellationToken.IsCancellationRequested) return;
                
                // Double-check database exists right before starting container
                // This addresses potential timing or file system issues
                var currentDbPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "appstore",
                    environment,
                    "appstore.db"
                );
                
                // Runs only if the file is missing or under 10240 bytes at this point, for
                // instance after being removed since the earlier check.
                if (!File.Exists(currentDbPath) || new FileInfo(currentDbPath).Length < 10 * 1024)
                {
                    // Create directory if needed
                    var dir = Path.GetDirectoryName(currentDbPath);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    
                    // Last-chance attempt to download
                    _launchService.LogInfo($"Attempting final database download for {environment} environment");
                    // A further download attempt, followed by a one-second wait before the file is
                    // checked.
                    bool finalAttempt = await DownloadDatabase(environment);
                    await Task.Delay(1000); // Wait for file system
                    
                    // If still doesn't exist, report error and abort
                    if (!finalAttempt || !File.Exists(currentDbPath) || new FileInfo(currentDbPath).Length < 10 * 1024)
                    {
                        _launchService.LogError($"Could not download database for {environment} environment after multiple attempts");
                        // A failure here is reported on Prepare Container rather than on the
                        // database steps, which may already show Completed.
                        UpdateStep("Prepare Container", StepStatus.Failed);
                        return;
                    }
                    
                    _launchService.LogInfo("Successfully downloaded database on final attempt");
                }

                // Final check right before starting service - re-load config to ensure environment hasn't changed
                var finalConfig = await _launchService.LoadConfigAsync();
                // If the config now names another environment, that environment's database must
                // also be present before the service starts; a failed download is reported on
                // Download Database.
                if (finalConfig != null && finalConfig.Environment != environment)
                {
                    _launchService.LogInfo($"Environment changed from {environment} to {finalConfig.Environment} before starting service");
                    environment = finalConfig.Environment;
                    
                    // Ensure URL is updated with the new environment
                    _launchService.LogInfo("Reloading config to update environment-dependent URLs");
                    await _launchService.LoadConfigAsync();
                    
                    // Make sure database exists for this environment too
                    var newDbPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "appstore",
                        environment,
                        "appstore.db"
                    );
                    
                    if (!File.Exists(newDbPath) || new FileInfo(newDbPath).Length < 10 * 1024)
                    {
                        _launchService.LogInfo($"Database for new environment {environment} doesn't exist, downloading");
                        var downloadResult = await DownloadDatabase(environment);
                        await Task.Delay(1000); // Wait for file system
                        
                        if (!downloadResult || !File.Exists(newDbPath) || new FileInfo(newDbPath).Length < 10 * 1024)
                        {
                            _launchService.LogError($"Failed to download database for environment {environment} after change");
                            UpdateStep("Download Database", StepStatus.Failed);
                            return;
                        }
                    }
                }

                // One last config load right before the service starts; its return value is
                // discarded, so any change it reports is not reflected in environment.
                await _launchService.LoadConfigAsync();
                
                _launchService.LogInfo($"Starting service for environment: {environment}");
                // StartAppstoreServiceAsync runs inside its own traced operation and is reported
                // under Prepare Container; a false result also marks the activity as an error.
                var serviceOk = await TracingUtility.TraceOperationAsync(
                    "LaunchStepMonitor.PrepareContainer",
                    async activity =>
                    {
                        activity?.SetTag("step.name", "Prepare Container");
                        activity?.SetTag("service.name", "service-appstore");
                        
                        UpdateStep("Prepare Container", StepStatus.InProgress);
                        
                        TracingUtility.AddEvent("prepare_container.started");
                        
                        var result = await _launchService.StartAppstoreServiceAsync();
                        
                        TracingUtility.AddEvent("prepare_container.completed", new Dictionary<string, object>
                        {
                            ["success"] = result
                        });
                        
                        UpdateStep("Prepare Container", result
                            ? StepStatus.Completed
                            : StepStatus.Failed);
                            
                        if (!result)
                        {
                            activity?.SetStatus(ActivityStatusCode.Error, "Failed to start appstore service");
                        }
                        
                        return result;
                    },
                    new Dictionary<string, object>
                    {
                        ["operation.type"] = "container_preparation"
                    }
                );

                // On cancellation or a failed container step, Start Service and the launch step
                // stay Inactive.
                if (cancellationToken.IsCancellationRequested) return;
                if (!serviceOk) return;

                // Start Service has no separate action; it is marked Completed as soon as the
                // container step succeeds.
                UpdateStep("Start Service", StepStatus.Completed);

                // The launch runs in its own traced operation; a null appDir is recorded as
                // unknown in tracing but passed unchanged to LaunchAsync.
                var launchSuccess = await TracingUtility.TraceOperationAsync(
                    "LaunchStepMonitor.LaunchOAApp",
                    async activity =>
                    {
                        activity?.SetTag("step.name", "Launch PELDETEC-App");
                        activity?.SetTag("app.directory", appDir ?? "unknown");
                        
                        UpdateStep("Launch PELDETEC-App", StepStatus.InProgress);
                        
                        TracingUtility.AddEvent("launch_oa_app.started");
                        
                        var result = await _launchService.LaunchAsync(appDir);
                        
                        TracingUtility.AddEvent("launch_oa_app.completed", new Dictionary<string, object>
                        {
                            ["success"] = result
                        });
                        
                        UpdateStep("Launch PELDETEC-App", result
                            ? StepStatus.Completed
                            : StepStatus.Failed);
                            
                        if (!result)
                        {
                            activity?.SetStatus(ActivityStatusCode.Error, "Failed to launch PELDETEC-App");
                        }
                        
                        return result;
                    },
                    new Dictionary<string, object>
                    {
                        ["operation.type"] = "app_launch"
                    }
                );

                if (launchSuccess)
                {
                    _launchService.LogInfo("PELDETEC-App launched successfully - firing installation completion event");
                    // No cancellation check sits between the launch and this point, so a cancel
                    // that arrives during the launch step does not stop the event.
                    OAAppInstallationCompleted?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step inside the try are recorded as a tracing event and
                // logged instead of propagating to the caller.
                TracingUtility.AddEvent("launch.sequence.exception", new Dictionary<string, object>
                {
                    ["exception.type"] = ex.GetType().Name,
                    ["exception.message"] = ex.Message
                });
                
                _launchService.LogError($"Launch sequence error: {ex.Message}");
                
                // GetCurrentStepName always returns the launch step, so an exception in any step
                // marks "Launch PELDETEC-App" as Failed. The step that was actually running stays
                // InProgress.
                var currentStep = GetCurrentStepName();
                if (!string.IsNullOrEmpty(currentStep))
                {
                    UpdateStep(currentStep, StepStatus.Failed);
                }
            }
            }, new Dictionary<string, object>
            {
                ["operation.type"] = "launch_sequence"
            });
        }

        private string GetCurrentStepName()
        {
            return "Launch PELDETEC-App";
        }

        /// <summary>
        /// Only requests cancellation; the running sequence notices at its next
        /// IsCancellationRequested check, not in the middle of an awaited call.
        /// </summary>
        public void CancelLaunch()
        {
            _launchCancellation?.Cancel();
        }

        /// <summary>
        /// Runs docker --version; on failure, installs the docker package, refreshes the
        /// environment through Program.SetupEnvironment and reports the install result. The token
        /// is only checked on entry, and the command itself gets CancellationToken.None.
        /// </summary>
        private async Task<bool> CheckDocker(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return false;

            // A non-successful result from the version command is taken to mean the tool is not
            // installed.
            var dockerResult = await _commandService.RunCommandAsync("docker", "--version", CancellationToken.None);
            
            // If Docker is not installed, install it
            if (!dockerResult.Success)
            {
                var installResult = await _packageInstallationService.InstallSpecificPackageAsync("docker");
                
                if (!installResult.Success)
                {
                    // After logging a failed install, the method still goes on to SetupEnvironment
                    // before returning false.
                    _launchService.LogError("Error: " + installResult.Error + " " + installResult.Output);
                }
                
                // Call SetupEnvironment unconditionally to ensure environment variables are set properly
                Program.SetupEnvironment();
                
                // Return based on whether installation succeeded
                return installResult.Success;
            }
            
            // If Docker is already installed, just return true
            return dockerResult.Success;
        }

        /// <summary>
        /// Same pattern as CheckDocker but installs both colima and lima; both installs are
        /// attempted even if the first fails, and success needs both. Example: colima succeeds and
        /// lima fails gives true &amp;&amp; false, so false.
        /// </summary>
        private async Task<bool> CheckColima(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return false;

            var colimaResult = await _commandService.RunCommandAsync("colima", "--version", CancellationToken.None);
            
            // If Colima is not installed, install it
            if (!colimaResult.Success)
            {
                // The failed version check is logged as an error before any install is attempted.
                _launchService.LogError("Error: " + colimaResult.Error + " " + colimaResult.Output);
                
                var installResult = await _packageInstallationService.InstallSpecificPackageAsync("colima");
                if (!installResult.Success)
                {
                    _launchService.LogError("Error: " + installResult.Error + " " + installResult.Output);
                }
                
                var limaInstallResult = await _packageInstallationService.InstallSpecificPackageAsync("lima");
                if (!limaInstallResult.Success)
                {
                    _launchService.LogError("Error: " + limaInstallResult.Error + " " + limaInstallResult.Output);
                }
                
                // Call SetupEnvironment unconditionally to ensure environment variables are set properly
                Program.SetupEnvironment();
                
                return installResult.Success && limaInstallResult.Success;
            }
            
            // If Colima is already installed, just return true
            return colimaResult.Success;
        }

        /// <summary>
        /// Only probes sqlite3 --version; unlike the other two checks it never installs, so false
        /// means the sequence stops at this step.
        /// </summary>
        private async Task<bool> CheckSQLite(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return false;

            var sqliteResult = await _commandService.RunCommandAsync("sqlite3", "--version", CancellationToken.None);
            if (sqliteResult.Success)
                return true;
            
            _launchService.LogInfo("SQLite not found");
            return false;
        }
        

        /// <summary>
        /// Each status change goes, in this order, to the log, a tracing event, a tag on the
        /// current activity and the StepUpdates subject. Example: Check Docker becomes the tag
        /// step.check_docker.status and the activity name LaunchStep.CheckDocker.
        /// </summary>
        private void UpdateStep(string stepName, StepStatus status)
        {
            _launchService.LogInfo($"MONITOR: Firing step update: {stepName} → {status}");
            
            TracingUtility.AddEvent("launch.step.updated", new Dictionary<string, object>
            {
                ["step_name"] = stepName,
                ["step_status"] = status.ToString(),
                ["timestamp"] = DateTime.Now
            });
            
            TracingUtility.SetTag($"step.{stepName.Replace(" ", "_").ToLower()}.status", status.ToString());
            
            // Inactive updates get no per-step activity; the activity is started and disposed
            // within this block, so it marks the moment of the change, not the step's duration.
            if (status == StepStatus.InProgress || status == StepStatus.Completed || status == StepStatus.Failed)
            {
                using var stepActivity = TracingUtility.StartActivity($"LaunchStep.{stepName.Replace(" ", "")}", ActivityKind.Internal);
                stepActivity?.SetTag("step.name", stepName);
                stepActivity?.SetTag("step.status", status.ToString());
                
                if (status == StepStatus.Failed)
                {
                    stepActivity?.SetStatus(ActivityStatusCode.Error, $"Step {stepName} failed");
                }
                else if (status == StepStatus.Completed)
                {
                    stepActivity?.SetStatus(ActivityStatusCode.Ok);
                }
            }
            
            // Subscribers run synchronously inside OnNext, before UpdateStep returns, so a slow
            // handler delays the launch sequence.
            _stepUpdateSubject.OnNext(new LaunchStepUpdate
            {
                StepName = stepName,
                Status = status,
                Timestamp = DateTime.Now
            });
        }

        /// <summary>
        /// Cancels any running sequence, then completes the subject so subscribers get OnCompleted
        /// before it is disposed; this order is required because a disposed Subject throws on
        /// OnCompleted.
        /// </summary>
        public void Dispose()
        {
            _launchCancellation?.Cancel();
            _stepUpdateSubject.OnCompleted();
            _stepUpdateSubject.Dispose();
        }

        /// <summary>
        /// Returns the file's contents, or a fresh empty instance when the file is missing or
        /// cannot be read or parsed; it returns null only when the file holds the JSON literal
        /// null.
        /// </summary>
        private StepCacheData GetCacheData()
        {
            try
            {
                if (File.Exists(_cacheFilePath))
                {
                    string json = File.ReadAllText(_cacheFilePath);
                    return JsonSerializer.Deserialize<StepCacheData>(json);
                }
            }
            catch (Exception ex)
            {
                _launchService.LogError($"Error reading cache data: {ex.Message}");
            }
            return new StepCacheData();
        }

        /// <summary>
        /// Rewrites the file from its current contents with only SelectedEnvironment changed, so
        /// the step dictionaries on disk stay as the last SaveCompletedSteps left them, not as they
        /// are in memory.
        /// </summary>
        private void StoreSelectedEnvironment(string environment)
        {
            try
            {
                var cacheData = GetCacheData() ?? new StepCacheData();
                cacheData.SelectedEnvironment = environment;
                string json = JsonSerializer.Serialize(cacheData);
                File.WriteAllText(_cacheFilePath, json);
            }
            catch (Exception ex)
            {
                _launchService.LogError($"Error storing selected environment: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces every {env} placeholder in the base value. Example: releases/{env}/db with dev
        /// gives releases/dev/db; a null or empty argument logs an error and returns baseUrl
        /// unchanged.
        /// </summary>
        private string GetReleaseUrlForEnvironment(string baseUrl, string environment)
        {
            if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(environment))
            {
                _launchService.LogError("Invalid parameters for release URL parsing");
                return baseUrl;
            }
            
            // Replace the {env} placeholder with the environment value
            string parsedUrl = baseUrl.Replace("{env}", environment);
            
            // Log the transformation
            _launchService.LogInfo($"Parsed release URL for {environment}: {parsedUrl}");
            
            return parsedUrl;
        }
        
        /// <summary>
        /// Loads the config, logs the release URL resolved for this environment, ensures the target
        /// folder exists and then calls UpdateDatabaseAsync, which takes no environment argument.
        /// Success requires UpdateDatabaseAsync to report true and the file at this environment's
        /// path to exceed 10240 bytes, so a download that lands at another path counts as failed;
        /// exceptions return false.
        /// </summary>
        private async Task<bool> DownloadDatabase(string environment)
        {
            try
            {
                // Load config to get the release URL
                var config = await _launchService.LoadConfigAsync();
                // A null config stops the download before anything on disk is touched.
                if (config == null)
                {
                    _launchService.LogError("Failed to load configuration for database download");
                    return false;
                }
                
                string releaseUrlBase = config.ReleaseUrl;
                // In this method the parsed URL is only logged.
                string releaseUrl = GetReleaseUrlForEnvironment(releaseUrlBase, environment);
                
                _launchService.LogInfo($"Using parsed release URL: {releaseUrl}");
                
                // Get the database path that will be used
                string dbPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "appstore",
                    environment,
                    "appstore.db"
                );
                _launchService.LogInfo($"Database target path: {dbPath}");
                
                // Ensure the directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
                
                // Use the generic database update that handles the release URL internally
                // It will pick up the environment from the config
                bool success = await _launchService.UpdateDatabaseAsync();
                _launchService.LogInfo($"Database download result: {success}");
                
                // Verify database was successfully created
                return success && File.Exists(dbPath) && new FileInfo(dbPath).Length > 10 * 1024;
            }
            catch (Exception ex)
            {
                _launchService.LogError($"Error downloading database: {ex.Message}");
                return false;
            }
        }
    }
}
