using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Threading;
using OA_Launcher.Models;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Diagnostics;
using System.Reflection;
using OA_Launcher.Services;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.ComponentModel;

namespace OA_Launcher.ViewModels
{
    /// <summary>
    /// View model for the launcher's main window: tracks the app, database and service-appstore
    /// versions, drives the launch steps and environment switching, and owns three timers that
    /// Dispose stops. Most state changes are pushed to the UI thread through SetUIProperty or
    /// Dispatcher.UIThread.Post.
    /// </summary>
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        public string AppName { get; }

        [Reactive]
        public partial string CurrentVersion { get; set; }

        [Reactive]
        public partial string LatestVersion { get; set; }

        [Reactive]
        public partial double DownloadProgress { get; set; }
        
        public ObservableCollection<string> Environments { get; }
        
        [Reactive]
        public partial string SelectedEnvironment { get; set; }
        
        [Reactive]
        public partial string StatusMessage { get; set; }
        
        public ObservableCollection<AppVersion> AvailableVersions { get; }
        public ObservableCollection<DependencyStatus> Dependencies { get; }
        
        [Reactive]
        public partial bool IsLaunching { get; set; }
        
        [Reactive]
        public partial bool DownloadFailed { get; set; }

        public ObservableCollection<string> LogMessages { get; }
        
        public ObservableCollection<LaunchStep> LaunchSteps { get; }
        
        [Reactive]
        public partial LaunchStep CurrentStep { get; set; }
        
        [Reactive]
        public partial long TotalDownloadSize { get; set; }
        
        [Reactive]
        public partial long DownloadedBytes { get; set; }
        
        [Reactive]
        public partial string DownloadedSize { get; set; } = string.Empty;
        
        [Reactive]
        public partial string DownloadSizeInfo { get; set; }
        
        [Reactive]
        public partial string DownloadingItemVersion { get; set; }
        
        [Reactive]
        public partial string DownloadingItemName { get; set; }

        [Reactive]
        public partial bool IsDownloading { get; private set; }
        
        [Reactive]
        public partial bool IsLauncherDownloading { get; private set; }
        
        [Reactive]
        public partial bool IsUpdating { get; private set; }

        [Reactive]
        public partial bool IsUpdateAvailable { get; set; }

        public ReactiveCommand<Unit, Unit> LaunchCommand { get; }
        public ReactiveCommand<Unit, Unit> RetryDownloadCommand { get; }
        public ReactiveCommand<Unit, Unit> LauncherVersionClickCommand { get; }
        public ReactiveCommand<Unit, Unit> ToggleEnvironmentsPopupCommand { get; }
        public ReactiveCommand<Unit, Unit> ToggleIncompatibilityPopupCommand { get; }
        public ReactiveCommand<string, Unit> SwitchEnvironmentCommand { get; }
        public ReactiveCommand<Unit, Unit> ConfirmEnvironmentSwitchCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelEnvironmentSwitchCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelEnvironmentSwitchDownloadCommand { get; }

        [Reactive]
        public partial string OAAppCurrentVersion { get; set; }
        
        [Reactive]
        public partial string OALauncherCurrentVersion { get; set; }

        [Reactive]
        public partial string OAAppLatestVersion { get; set; }

        [Reactive]
        public partial string OAEnvironment { get; set; }

        [Reactive]
        public partial string OAAppChangelog { get; set; }

        [Reactive]
        public partial bool ShowChangelog { get; set; }

        [Reactive]
        public partial bool IsOAAppInstalled { get; set; }

        [Reactive]
        public partial bool ShowLogs { get; set; }

        [Reactive]
        public partial bool IsOAAppRunning { get; private set; }
        
        [Reactive]
        public partial bool IsServiceShuttingDown { get; private set; }
        
        [Reactive]
        public partial string ServiceStatusMessage { get; private set; }

        [Reactive]
        public partial bool IsDatabaseUpdateAvailable { get; set; }

        [Reactive]
        public partial bool IsServiceAppstoreUpdateAvailable { get; set; }

        [Reactive]
        public partial string DatabaseCurrentVersion { get; set; }

        [Reactive]
        public partial string DatabaseLatestVersion { get; set; }

        [Reactive]
        public partial string ServiceAppstoreCurrentVersion { get; set; }

        [Reactive]
        public partial string ServiceAppstoreLatestVersion { get; set; }

        [Reactive]
        public partial bool IsLaunchButtonVisible { get; set; }

        [Reactive]
        public partial int LauncherVersionClickCount { get; set; }

        [Reactive]
        public partial bool ShowEnvironmentsPopup { get; set; }

        [Reactive]
        public partial bool ShowEnvironmentConfirmation { get; set; }

        [Reactive]
        public partial string PendingEnvironmentSwitch { get; set; }

        [Reactive]
        public partial bool ShowEnvironmentSwitchDownload { get; set; }

        [Reactive]
        public partial double EnvironmentSwitchProgress { get; set; }

        [Reactive]
        public partial string EnvironmentSwitchSizeInfo { get; set; }

        [Reactive]
        public partial string EnvironmentSwitchVersion { get; set; }

        [Reactive]
        public partial string QAButtonText { get; set; }

        [Reactive]
        public partial string UATButtonText { get; set; }

        [Reactive]
        public partial string PRODButtonText { get; set; }

        [Reactive]
        public partial bool IsQAButtonEnabled { get; set; }

        [Reactive]
        public partial bool IsUATButtonEnabled { get; set; }

        [Reactive]
        public partial bool IsPRODButtonEnabled { get; set; }

        [Reactive]
        public partial bool ShowEnvironmentBadge { get; set; }

        [Reactive]
        public partial bool ShowIncompatibilityPopup { get; set; }

        [Reactive]
        public partial string IncompatibilityMessage { get; set; }

        private readonly CommandService _commandService;
        private readonly LaunchService _launchService;
        private readonly ComponentMonitor _componentMonitor;
        private readonly LaunchStepMonitor _launchStepMonitor;
        private readonly PackageInstallationService _packageInstallationService;
        private readonly ForgejoPackageManager _forgejoPackageManager;
        private Timer? _serviceShutdownCheckTimer;
        private CancellationTokenSource? _environmentSwitchCancellationTokenSource;
        // The environment before a switch; closing the switch popup brings it back, as only a
        // successful install (which exits) makes the switch.
        private string _environmentBeforeSwitch = "";

        // Backing fields of the log and colima commands
        private ReactiveCommand<Unit, Unit> _openLogsCommand;
        private ReactiveCommand<Unit, Unit> _fixColimaCommand;
        
        // Track whether a launch is already in progress to prevent multiple launches
        private bool _launchInProgress = false;

        // Throttle mechanism to prevent excessive UI updates
        private DateTime _lastProgressUpdate = DateTime.MinValue;
        private DateTime _lastMessageUpdate = DateTime.MinValue;
        private readonly int _progressUpdateThreshold = 150; // ms
        private readonly int _messageUpdateThreshold = 100; // ms
        
        // Maximum number of log messages to keep
        private const int MAX_LOG_MESSAGES = 1000;

        private readonly ConcurrentQueue<string> _logMessageQueue = new ConcurrentQueue<string>();
        private Timer? _logProcessingTimer;
        private readonly object _logLock = new object();

        private Timer? _updateCheckTimer;
        private readonly LauncherUpdateService _launcherUpdateService;

        public MainWindowViewModel()
        {
            // Initialize with default values
            AppName = "PELDETEC-App";
            CurrentVersion = "v1.0.0";
            LatestVersion = "v1.0.0";
            SelectedEnvironment = "UAT";
            StatusMessage = "Ready";
            DownloadSizeInfo = "";
            DownloadingItemVersion = "";
            DownloadingItemName = "Downloading";
            
            // Initialize PELDETEC-App properties
            OAAppCurrentVersion = "Unknown";
            OALauncherCurrentVersion = "Unknown";
            OAAppLatestVersion = "Unknown";
            OAEnvironment = "QA";
            OAAppChangelog = "";
            ServiceStatusMessage = "";
            
            // Initialize database and service-appstore properties
            DatabaseCurrentVersion = "Unknown";
            DatabaseLatestVersion = "Unknown";
            ServiceAppstoreCurrentVersion = "Unknown";
            ServiceAppstoreLatestVersion = "Unknown";

            // Initialize environment switching properties
            PendingEnvironmentSwitch = "";
            EnvironmentSwitchSizeInfo = "";
            EnvironmentSwitchVersion = "";

            // Initialize button states
            QAButtonText = "QA";
            UATButtonText = "UAT";
            PRODButtonText = "PROD";
            IsQAButtonEnabled = true;
            IsUATButtonEnabled = true;
            IsPRODButtonEnabled = true;
            ShowEnvironmentBadge = true;

            // Initialize incompatibility properties
            IncompatibilityMessage = string.Empty;

            // Initialize collections (only once)
            Environments = new ObservableCollection<string>
            {
                "QA",
                "UAT",
                "PROD"
            };

            AvailableVersions = new ObservableCollection<AppVersion>();
            Dependencies = new ObservableCollection<DependencyStatus>();
            LogMessages = new ObservableCollection<string>();
            
            // Initialize launch steps
            LaunchSteps = new ObservableCollection<LaunchStep>();

            // Initialize services
            _commandService = new CommandService();
            _launchService = new LaunchService(_commandService);
            _componentMonitor = new ComponentMonitor(_commandService, _launchService);
            _forgejoPackageManager = new ForgejoPackageManager(_commandService);
            _packageInstallationService = new PackageInstallationService(_commandService, _forgejoPackageManager);
            _launchStepMonitor = new LaunchStepMonitor(_commandService, _componentMonitor, _launchService, _packageInstallationService);
            _launcherUpdateService = new LauncherUpdateService();

            // Load config silently
            Task.Run(async () => 
            {
                // This runs on a thread-pool thread and sets reactive properties directly without
                // going through the UI thread. A null Environment in the config is assigned as is.
                var config = await _launchService.LoadConfigAsync();
                OALauncherCurrentVersion = config.LauncherVersion ?? "";
                OAEnvironment = config.Environment;
            });

            _launchStepMonitor.OAAppInstallationCompleted += async (sender, args) => 
            {
                AddLogMessage("PELDETEC-App installation completed event received - hiding update indicator");
                
                // Set IsUpdating to true immediately to prevent flashing
                SetUIProperty(() => IsUpdating = true);
                
                // First check updates - but with our boolean flag, the result won't be reflected
                await CheckForOAAppUpdates();
                
                // Wait for a settled state before resetting the IsUpdating flag
                // This helps prevent the indicator from flashing after installation
                AddLogMessage("Delaying update indicator refresh for 3 seconds to allow versions to settle");
                await Task.Delay(3000);
                
                // After delay, reset the flag and do a final comparison
                SetUIProperty(() =>
                {
                    AddLogMessage("Installation settled - resetting update flag");
                    IsUpdating = false;
                    RefreshUpdateStatus();
                });
            };

            // Drains the log queue every 100 ms starting at once. Dispose stops it.
            _logProcessingTimer = new Timer(ProcessLogQueueCallback, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(100));

            // Ensure Environments collection is clean
            Environments.Clear();
            Environments.Add("QA");
            Environments.Add("UAT");
            Environments.Add("PROD");
            
            // Subscribe to package installation service logs
            _forgejoPackageManager.LogMessage += (sender, message) => 
            {
                AddLogMessage(message);
            };
            
            _packageInstallationService.LogMessage += (sender, message) => 
            {
                AddLogMessage(message);
            };
            
            // Subscribe to launch service events
            _launchService.LogMessage += (sender, message) =>
            {
                AddLogMessage(message);
            };
            
            _launchService.ProgressChanged += (sender, progress) =>
            {
                var now = DateTime.UtcNow;
                // Progress events are dropped if they arrive within 150 ms of the last applied
                // one, except 0 and 100, so the bar always shows the start and the end.
                if ((now - _lastProgressUpdate).TotalMilliseconds >= _progressUpdateThreshold || 
                    progress == 0 || progress == 100)  // Always update for 0% and 100%
                {
                    SetUIProperty(() =>
                    {
                        // When progress is updated, ensure IsDownloading is true if we have a valid progress value
                        if (progress > 0)
                        {
                            if (!IsDownloading)
                            {
                                AddLogMessage($"Download progress event received: {progress}% - showing progress bar");
                            }
                            IsDownloading = true;
                        }
                        DownloadProgress = progress;
                    });
                    
                    // The timestamp is updated off the UI thread while the property change itself
                    // is posted. ResetDownloadInfo sets it back to MinValue so the next event
                    // always passes.
                    _lastProgressUpdate = now;
                }
            };
            
            // Subscribe to download size changes
            _launchService.DownloadSizeChanged += (sender, sizes) =>
            {
                SetUIProperty(() => 
                {
                    // Only update if we have meaningful values
                    if (sizes.downloaded > 0 || sizes.total > 0)
                    {
                        // Log initial size event
                        if (!IsDownloading)
                        {
                            AddLogMessage($"Download started - Size: {FormatFileSize(sizes.total)}");
                        }
                        
                        IsDownloading = true;
                        DownloadedBytes = sizes.downloaded;
                        TotalDownloadSize = sizes.total;
                        
                        string downloadedFormatted = FormatFileSize(sizes.downloaded);
                        string totalFormatted = FormatFileSize(sizes.total);
                        DownloadSizeInfo = $"{downloadedFormatted} / {totalFormatted}";
                    }
                });
            };
            
            // Subscribe to environment changes
            _launchService.EnvironmentChanged += (sender, environment) =>
            {
                SetUIProperty(() => 
                {
                    if (SelectedEnvironment != environment)
                    {
                        AddLogMessage($"Environment changed to: {environment}");
                        SelectedEnvironment = environment;
                        
                        // Check for updates with the new environment
                        Task.Run(async () => 
                        {
                            await CheckForAllUpdates();
                        });
                        
                        // Explicitly refresh update status to ensure we show the right status
                        RefreshUpdateStatus();
                    }
                });
            };
            
            // Subscribe to step updates
            _launchStepMonitor.StepUpdates.Subscribe(update =>
            {
                SetUIProperty(() => 
                {
                    SetStepStatus(update.StepName, update.Status);
                    
                    // Update current step for the progress display
                    if (update.Status == StepStatus.InProgress)
                    {
                        CurrentStep = LaunchSteps.FirstOrDefault(s => s.Name == update.StepName);
                        
                        // Set IsDownloading to true for download-related steps
                        if (update.StepName.Contains("Download"))
                        {
                            IsDownloading = true;
                            AddLogMessage($"Setting IsDownloading=true for download step: {update.StepName}");
                        }
                    }
                    
                    // Update status message based on the step
                    if (update.Status == StepStatus.Failed)
                    {
                        StatusMessage = $"Failed: {update.StepName}";
                        // Hide download info on failure
                        IsDownloading = false;
                    }
                    else if (update.StepName == "Launch PELDETEC-App" && update.Status == StepStatus.Completed)
                    {
                        StatusMessage = "Ready";
                        // When launch completes, ensure we hide download information
                        IsDownloading = false;
                        ResetDownloadInfo();
                    }
                    else
                    {
                        StatusMessage = $"{update.StepName} - {update.Status}";
                    }
                    
                    // Log all status updates
                    AddLogMessage($"STEP UPDATE: {update.StepName} → {update.Status}");
                });
            });
            
            // Subscribe to dependency status updates
            var targetDependencies = new[] { "Homebrew", "Docker", "Colima", "SQLite", "service-appstore" };
            foreach (var dependency in targetDependencies)
            {
                // async void subscriber: the status update is applied first, and a version lookup
                // that throws is logged rather than ending the subscription.
                _componentMonitor.GetStatusObservable(dependency).Subscribe(async status =>
                {
                    // Update the status in UI first
                    SetUIProperty(() => UpdateDependencyStatus(dependency, status));
                    
                    // Now, fetch version information if the dependency is running
                    if (status == StatusType.Running)
                    {
                        try
                        {
                            string version = await _componentMonitor.GetComponentVersionAsync(dependency);
                            
                            if (!string.IsNullOrEmpty(version))
                            {
                                SetUIProperty(() => 
                                {
                                    var dep = Dependencies.FirstOrDefault(d => d.Name == dependency);
                                    if (dep != null)
                                    {
                                        dep.Version = version;
                                    }
                                });
                                
                                // Also update the individual version properties
                                // SQLite reports the sqlite3 tool's version, not the database's,
                                // so only service-appstore's is shown. It is set from the
                                // monitor's thread, not through SetUIProperty.
                                if (dependency == "service-appstore")
                                {
                                    ServiceAppstoreCurrentVersion = version;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AddLogMessage($"Error getting version for {dependency}: {ex.Message}");
                        }
                    }
                });
                
                // Start monitoring this dependency every 10 seconds
                _componentMonitor.StartMonitoring(dependency, TimeSpan.FromSeconds(10));
            }
            
            // Subscribe to PELDETEC-App status updates separately
            _componentMonitor.GetStatusObservable("PELDETEC-App").Subscribe(status =>
            {
                SetUIProperty(() =>
                {
                    // Check if status has changed
                    var wasRunning = IsOAAppRunning;
                    
                    // Update the running state
                    IsOAAppRunning = status == StatusType.Running;
                    
                    // Update status messages based on running state
                    UpdateServiceStatusMessage();
                    
                    // If PELDETEC-App just closed, trigger immediate service-appstore check
                    if (wasRunning && status == StatusType.Stopped)
                    {
                        // Run on background thread to prevent UI lockups
                        Task.Run(async () => 
                        {
                            // First force check service-appstore status to initiate shutdown monitoring
                            await _componentMonitor.ForceCheckServiceAppstoreStatus();
                            
                            // Also check service shutdown status through API
                            await CheckServiceShutdownStatusAsync();
                            
                            // After a timeout, force reset the shutdown flag if we're still monitoring
                            await Task.Delay(60000); // 60 second timeout
                            
                            // Use UI thread for state updates
                            SetUIProperty(() => 
                            {
                                if (IsServiceShuttingDown)
                                {
                                    // Force reset after timeout
                                    _launchService.LogInfo("Force resetting service shutdown flag after 60 second timeout");
                                    SetServiceShuttingDownState(false);
                                    if (IsLaunching)
                                    {
                                        SetLaunchState(false);
                                    }
                                }
                                
                                // Always check the environment after PELDETEC-App closes
                                // This is critical - after PELDETEC-App is closed, the environment may have changed
                                Task.Run(async () => 
                                {
                                    var config = await _launchService.LoadConfigAsync();
                                    if (config != null && !string.IsNullOrEmpty(config.Environment))
                                    {
                                        // Update environment on UI thread
                                        SetUIProperty(() => 
                                        {
                                            if (SelectedEnvironment != config.Environment)
                                            {
                                                AddLogMessage($"Environment changed after shutdown from {SelectedEnvironment} to {config.Environment}");
                                                SelectedEnvironment = config.Environment;
                                                RefreshUpdateStatus();
                                            }
                                        });
                                    }
                                });
                            });
                        });
                    }
                });
            });
            
            // Start monitoring PELDETEC-App immediately
            _componentMonitor.StartMonitoring("PELDETEC-App", TimeSpan.FromSeconds(10));
            
            // Subscribe to service-appstore status changes to detect when it stops
            _componentMonitor.GetStatusObservable("service-appstore").Subscribe(status =>
            {
                SetUIProperty(() => 
                {
                    // If service-appstore is stopped during a shutdown, reset the shutdown flag
                    if (status == StatusType.Stopped && IsServiceShuttingDown)
                    {
                        _launchService.LogInfo("Service is stopped - resetting shutdown flag");
                        IsServiceShuttingDown = false;
                        IsLaunching = false;
                        AddLogMessage("PELDETEC-App is ready to launch");
                        
                        // Reset any steps that might still be in progress with a terminating status
                        foreach (var step in LaunchSteps)
                        {
                            step.Status = StepStatus.Inactive;
                            step.Progress = 0;
                        }
                    }
                });
            });
            
            // Start monitoring service-appstore with a shorter interval to detect changes faster
            _componentMonitor.StartMonitoring("service-appstore", TimeSpan.FromSeconds(5));
            
            // Monitor PELDETEC-App running state to update UI state
            var canLaunchObservable = this.WhenAnyValue(
                    x => x.IsLaunching,
                    x => x.IsOAAppRunning,
                    x => x.IsServiceShuttingDown)
                .Select(values => 
                {
                    var (launching, running,shuttingDown) = values;
                    // Only enable launching when PELDETEC-App is not running, not already launching and service is not shutting down
                    return !launching && !running && !shuttingDown;
                })
                .ObserveOn(RxApp.MainThreadScheduler);

            // Create commands
            LaunchCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // First check for PELDETEC-App updates before launching
                await CheckForOAAppUpdates();
                
                // Check if there are any incompatibilities
                var hasIncompatibilities = await _launchService.CheckForIncompatibilitiesAsync();
                
                // On an incompatibility the popup is shown and no launch state has been set yet,
                // so nothing needs to be rolled back.
                if (hasIncompatibilities)
                {
                    // Show incompatibility message to user
                    IncompatibilityMessage = "This launcher version is incompatible with the installed version of the app. Please update to the latest version to ensure proper functionality.";
                    
                    // Show the incompatibility popup immediately
                    ShowIncompatibilityPopup = true;
                    
                    // Don't proceed with launch - return early and let user handle the popup
                    return;
                }
                
                await LaunchOAAppAsync();
            }, canLaunchObservable, RxApp.MainThreadScheduler);

            // Run the RetryDownloadCommand on the UI thread
            RetryDownloadCommand = ReactiveCommand.CreateFromTask(RetryDownloadAsync,
                this.WhenAnyValue(x => x.DownloadFailed).ObserveOn(RxApp.MainThreadScheduler),
                RxApp.MainThreadScheduler);
            
            // Open logs command
            _openLogsCommand = ReactiveCommand.Create(() => OpenLogs());
            
            // Fix colima command
            _fixColimaCommand = ReactiveCommand.CreateFromTask(() => FixColimaAsync());
            
            // Initialize launch steps
            InitializeLaunchSteps();
            
            // Commands for the bottom panel content
            ViewChangelogCommand = ReactiveCommand.CreateFromTask(async () => 
            {
                ShowChangelog = true;
                
                // Only load the changelog if it hasn't been loaded yet
                if (string.IsNullOrEmpty(OAAppChangelog))
                {
                    string changelog = await _launchService.GetOAAppChangelogAsync();
                    SetUIProperty(() => { OAAppChangelog = changelog; });
                }
            });

            UpdateOAAppCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await TracingUtility.TraceOperationAsync("MainWindowViewModel.UpdateOAApp", async (activity) =>
                {
                    activity?.SetTag("ui.operation", "update_oa_app");
                    activity?.SetTag("selected.environment", SelectedEnvironment);
                    
                    TracingUtility.AddEvent("ui.update.started");
                    
                    // Set up the global download flag and UI state
                    Dispatcher.UIThread.Post(() => 
                    {
                        StatusMessage = "Updating";
                        IsDownloading = true;
                        // This is posted to the UI thread, so the flags are set asynchronously;
                        // the update steps below do not wait for them.
                        IsUpdating = true;  // Set IsUpdating true to prevent flashing update indicators
                        SetLaunchState(true);
                        DownloadProgress = 0;
                    });
                    
                    // Track overall update success
                    bool overallSuccess = true;
                    bool serviceUpdated = false;
                    int updatesPerformed = 0;
                    
                    activity?.SetTag("update.components_available", $"Database:{IsDatabaseUpdateAvailable},Service:{IsServiceAppstoreUpdateAvailable}");
                    
                    // Begin updates process
                    AddLogMessage("Starting updates");
                    
                    // Update database if available - first
                    if (IsDatabaseUpdateAvailable)
                    {
                        updatesPerformed++;
                        Dispatcher.UIThread.Post(() => 
                        {
                            DownloadingItemName = "Downloading Database";
                            DownloadingItemVersion = DatabaseLatestVersion;
                            DownloadProgress = 0;
                            AddLogMessage("Starting database update");
                        });
                        
                        var databaseUpdated = await _launchService.DownloadDatabaseUpdateAsync();
                        if (!databaseUpdated)
                        {
                            overallSuccess = false;
                            AddLogMessage("Failed to update database.");
                        }
                        else
                        {
                            // Ensure database version is updated
                            await CheckForDatabaseUpdates();
                            AddLogMessage("Database update completed successfully.");
                        }
                    }
                    
                    // Update service-appstore if available - second
                    if (IsServiceAppstoreUpdateAvailable)
                    {
                        updatesPerformed++;
                        Dispatcher.UIThread.Post(() => 
                        {
                            DownloadingItemName = "Downloading Service-Appstore";
                            DownloadingItemVersion = ServiceAppstoreLatestVersion;
                            DownloadProgress = 0;
                            AddLogMessage("Starting service-appstore update");
                        });
                        
                        var serviceUpdateSuccess = await _launchService.DownloadAppstoreServiceUpdateAsync();
                        if (!serviceUpdateSuccess)
                        {
                            overallSuccess = false;
                            AddLogMessage("Failed to update service-appstore.");
                        }
                        else
                        {
                            serviceUpdated = true;
                            AddLogMessage("Service-appstore updated successfully. Will check version when service starts.");
                            
                            // Immediately update the UI to show the new version
                            Dispatcher.UIThread.Post(() => 
                            {
                                // Set to the latest version to reflect what was downloaded
                                ServiceAppstoreCurrentVersion = ServiceAppstoreLatestVersion;
                                // Only set the UI display version, not the actual running version
                                // We'll rely on the ComponentMonitor to verify when the service actually starts
                                IsServiceAppstoreUpdateAvailable = false;
                            });
                        }
                    }
                    
                    // Update PELDETEC-App if available - third (last)
                    if (OAAppCurrentVersion != OAAppLatestVersion && OAAppCurrentVersion != "Unknown" && IsOAAppInstalled)
                    {
                        updatesPerformed++;
                        Dispatcher.UIThread.Post(() => 
                        {
                            DownloadingItemName = "Downloading PELDETEC-App";
                            
                            // Format the version correctly - remove any 'v' prefix that might already exist
                            string formattedVersion = OAAppLatestVersion;
                            // Drops a leading 'v' in either case so the label shows a bare version
                            // number, for example "v2.1.0" becomes "2.1.0".
                            if (formattedVersion.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                            {
                                formattedVersion = formattedVersion.Substring(1);
                            }
                            
                            DownloadingItemVersion = formattedVersion;
                            DownloadProgress = 0;
                            AddLogMessage("Starting PELDETEC-App update");
                        });
                        
                        var success = await _launchService.DownloadOAAppAsync();
                        if (!success)
                        {
                            overallSuccess = false;
                            AddLogMessage("Failed to update PELDETEC-App.");
                        }
                        else
                        {
                            await CheckForOAAppUpdates();
                            AddLogMessage("PELDETEC-App update completed successfully.");
                        }
                    }
                    
                    // Check if any updates were performed
                    if (updatesPerformed == 0)
                    {
                        AddLogMessage("No updates were found to apply.");
                        // Running with nothing to update counts as success.
                        overallSuccess = true; // Not an error
                    }
                    
                    // Final UI updates
                    Dispatcher.UIThread.Post(() => 
                    {
                        IsDownloading = false;
                        StatusMessage = "Please wait while we update";
                        AddLogMessage("All downloads completed. Finalizing updates");
                    });
                    
                    // TOGGLE THE UPDATE ICONS: First check service-appstore status to update UI properly
                    await _componentMonitor.ForceCheckServiceAppstoreStatus();
                    
                    // Update UI to reflect completion
                    Dispatcher.UIThread.Post(() => 
                    {
                        // Always reset the launch state
                        SetLaunchState(false);
                        
                        // FIRST check if there were any failures
                        if (!overallSuccess)
                        {
                            // There were updates but some failed - still trigger component checks in background
                            IsUpdating = false;

                            // Update status message without showing "Updates completed successfully"
                            StatusMessage = "Some updates failed. Check logs for details.";
                            
                            // Use the method to force update status evaluation
                            RefreshUpdateStatus();
                        }
                        else
                        {
                            // All updates were successful
                            StatusMessage = "Update completed successfully.";
                            
                            // Use a short delay to allow the user to see the completion status
                            Task.Delay(3000).ContinueWith(_ =>
                            {
                                Dispatcher.UIThread.Post(() =>
                                {
                                    // Reset status message to ready
                                    StatusMessage = "Ready";
                                    
                                    // Reset IsUpdating flag with small delay to allow component monitoring to catch up
                                    Task.Delay(2000).ContinueWith(__ =>
                                    {
                                        Dispatcher.UIThread.Post(() =>
                                        {
                                            IsUpdating = false;
                                            // Use the forced refresh to ensure update icons hide
                                            RefreshUpdateStatus();
                                        });
                                    });
                                });
                            });
                        }
                    });
                    
                    // Run the verification steps if the service was updated
                    if (serviceUpdated) 
                    {
                        // For service updates, add an additional delay then check with external API
                        await Task.Delay(5000); // Give service-appstore time to restart with new version
                        await _componentMonitor.ForceCheckServiceAppstoreStatus();
                        
                        // Re-verify updates after the service has had time to restart
                        await CheckForServiceAppstoreUpdates();
                        
                        // Refresh update status one more time if needed
                        if (!overallSuccess)
                        {
                            RefreshUpdateStatus();
                        }
                    }
                    
                    TracingUtility.AddEvent("ui.update.completed", new Dictionary<string, object?>
                    {
                        ["success"] = overallSuccess,
                        ["updates_performed"] = updatesPerformed,
                        ["service_updated"] = serviceUpdated
                    });
                }, new Dictionary<string, object?>
                {
                    ["operation.type"] = "ui_update_command"
                });
            }, canLaunchObservable, RxApp.MainThreadScheduler);
            
            ToggleLogsCommand = ReactiveCommand.Create(() =>
            {
                ShowLogs = !ShowLogs;
            });
            
            ToggleChangelogCommand = ReactiveCommand.Create(() =>
            {
                ShowChangelog = !ShowChangelog;
            });
            
            // Launcher version click command for environment switching
            LauncherVersionClickCommand = ReactiveCommand.Create(() =>
            {
                LauncherVersionClickCount++;
                // The environment popup opens on the 10th click and the counter goes back to 0.
                // Clicks never reset the count otherwise, so the 10 do not have to be in a row.
                if (LauncherVersionClickCount >= 10)
                {
                    ShowEnvironmentsPopup = true;
                    LauncherVersionClickCount = 0;
                }
            });
            
            // Environment popup commands
            ToggleEnvironmentsPopupCommand = ReactiveCommand.Create(() =>
            {
                ShowEnvironmentsPopup = !ShowEnvironmentsPopup;
            });
            
            ToggleIncompatibilityPopupCommand = ReactiveCommand.Create(() =>
            {
                ShowIncompatibilityPopup = !ShowIncompatibilityPopup;
            });
            
            SwitchEnvironmentCommand = ReactiveCommand.Create<string>((environment) =>
            {
                // Choosing the current environment just closes the popup and skips the
                // confirmation.
                if (environment == OAEnvironment)
                {
                    ShowEnvironmentsPopup = false;
                    return;
                }
                
                PendingEnvironmentSwitch = environment;
                ShowEnvironmentConfirmation = true;
            });
            
            ConfirmEnvironmentSwitchCommand = ReactiveCommand.CreateFromTask(SwitchEnvironmentAsync);
            
            CancelEnvironmentSwitchCommand = ReactiveCommand.Create(() =>
            {
                ShowEnvironmentConfirmation = false;
                PendingEnvironmentSwitch = "";
            });
            
            CancelEnvironmentSwitchDownloadCommand = ReactiveCommand.Create(() =>
            {
                // This cancels the download token and brings the environment back. The popup is
                // closed even if the download task has not stopped yet.
                _environmentSwitchCancellationTokenSource?.Cancel();
                OAEnvironment = _environmentBeforeSwitch;
                ShowEnvironmentSwitchDownload = false;
                EnvironmentSwitchProgress = 0;
                EnvironmentSwitchSizeInfo = "";
                EnvironmentSwitchVersion = "";
            });

            // Initialize environment button states
            UpdateEnvironmentButtonStates();
            
            // Subscribe to PELDETEC environment changes to update button states
            this.WhenAnyValue(x => x.OAEnvironment).Subscribe(_ => UpdateEnvironmentButtonStates());

            // Run initialization asynchronously
            Task.Run(async () => await InitializeAsync());
        }

        // Helper method to format file sizes
        private string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            // Divides by 1024 until the value is below 1024 or TB is reached. For example, 1536
            // bytes gives "1.5 KB" and 500 bytes gives "500 B"; only whole bytes are shown without
            // a decimal.
            return string.Format(order == 0 ? "{0:0}" : "{0:0.0}", len) + " " + sizes[order];
        }

        // Check PELDETEC-App installation status and updates
        private async Task CheckForOAAppUpdates()
        {
            AddLogMessage("Checking PELDETEC-App status and updates");
            
            var (updateAvailable, latestVersion, currentVersion, changelog) = await _launchService.CheckOAAppUpdatesAsync();
            var isInstalled = currentVersion != null && currentVersion != "Unknown";
            
            AddLogMessage($"PELDETEC-App status: Installed={isInstalled}, CurrentVersion={currentVersion}, LatestVersion={latestVersion}");
            
            // First update all properties on UI thread
            SetUIProperty(() => 
            {
                IsOAAppInstalled = isInstalled;
                OAAppCurrentVersion = currentVersion ?? "Unknown";
                OAAppLatestVersion = latestVersion ?? "Unknown";
                
                if (!string.IsNullOrEmpty(changelog))
                {
                    OAAppChangelog = changelog;
                }
                
                // Force update status refresh after version comparison
                RefreshUpdateStatus();
            });

            // Then log status (can be off UI thread)
            if (updateAvailable)
            {
                if (isInstalled)
                {
                    AddLogMessage($"New version available: {latestVersion}");
                }
                else
                {
                    AddLogMessage($"PELDETEC-App is not installed. Latest version available: {latestVersion}");
                }
            }
            else
            {
                AddLogMessage($"PELDETEC-App is up to date (version {currentVersion})");
            }
        }

        // Check ONLY for database updates
        private async Task CheckForDatabaseUpdates()
        {
            var (updateAvailable, latestVersion, currentVersion) = await _launchService.CheckDatabaseUpdatesAsync();
            
            SetUIProperty(() => 
            {
                // Only log when availability changes
                if (updateAvailable != IsDatabaseUpdateAvailable)
                {
                    AddLogMessage($"Database update status changed: {IsDatabaseUpdateAvailable} → {updateAvailable}");
                    IsDatabaseUpdateAvailable = updateAvailable;
                }
                
                DatabaseCurrentVersion = currentVersion ?? "Unknown";
                DatabaseLatestVersion = latestVersion ?? "Unknown";
                
                // Force update status refresh after version comparison
                RefreshUpdateStatus();
            });
            
            // Log the status check result
            if (updateAvailable)
            {
                AddLogMessage($"Database update available. Current: {currentVersion}, Latest: {latestVersion}");
            }
            else
            {
                AddLogMessage($"Database is up to date (version {currentVersion})");
            }
        }

        // Check ONLY for service-appstore updates
        private async Task CheckForServiceAppstoreUpdates()
        {
            var (updateAvailable, latestVersion, currentVersion) = await _launchService.CheckAppstoreServiceUpdatesAsync();
            
            SetUIProperty(() => 
            {
                // Always update the latest version from the server
                ServiceAppstoreLatestVersion = latestVersion ?? "Unknown";
                
                // Only update the current version if it was returned (meaning the service is running)
                if (currentVersion != null && ServiceAppstoreCurrentVersion != currentVersion)
                {
                    ServiceAppstoreCurrentVersion = currentVersion;
                }
                
                // Check if the version status changed (item added or removed from list)
                if (updateAvailable != IsServiceAppstoreUpdateAvailable)
                {
                    AddLogMessage($"Service-appstore update status changed: {IsServiceAppstoreUpdateAvailable} → {updateAvailable}");
                    IsServiceAppstoreUpdateAvailable = updateAvailable;
                }

                // Force update status refresh after version comparison
                RefreshUpdateStatus();
            });
            
            // Log the result based on whether we could detect the current version
            if (currentVersion?.StartsWith("Not Running") == true)
            {
                // Service is not running
                if (updateAvailable)
                {
                    // Strips everything up to and including the first '-' from a "Not Running - x"
                    // style value so only the version is logged.
                    string sanitizedVersion = currentVersion.Contains("-") 
                        ? currentVersion.Substring(currentVersion.IndexOf("-") + 1).Trim() 
                        : currentVersion;
                        
                    AddLogMessage($"Service-appstore update available. Current: {sanitizedVersion}, Latest: {latestVersion}");
                    AddLogMessage($"Service-appstore is not running. Update will be applied when requested.");
                }
                else
                {
                    AddLogMessage($"Service-appstore is not running. Latest version available: {latestVersion}");
                    AddLogMessage($"No update needed, service is at the latest version.");
                }
            }
            else if (updateAvailable)
            {
                AddLogMessage($"Service-appstore update available. Current: {currentVersion}, Latest: {latestVersion}");
            }
            else
            {
                AddLogMessage($"Service-appstore is up to date (version {currentVersion})");
            }
        }

        private async Task InitializeAsync()
        {
            CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "v1.0.0";
            StatusMessage = "Initializing";
            
            // Setting IsUpdating keeps the update indicators suppressed while the first checks
            // run. They are re-enabled 2 s after initialization finishes.
            IsUpdating = true;
            AddLogMessage("Starting initialization with update indicators suppressed");
            
            // CheckForAllUpdates already calls CheckForOAAppUpdates, so the app check runs a
            // second time below, after the shutdown status has been read.
            await CheckForAllUpdates();
            await CheckServiceShutdownStatusAsync();
            UpdateServiceStatusMessage();
            await CheckForOAAppUpdates();
            StartServiceShutdownCheckTimer();
            StartUpdateCheckTimer();
            
            AddLogMessage($"Initialization complete: PELDETEC-App installed={IsOAAppInstalled}, version={OAAppCurrentVersion}");
            
            await Task.Delay(2000);
            
            SetUIProperty(() => 
            {
                IsUpdating = false;
                IsLaunchButtonVisible = true;
                
                AddLogMessage("Initialization complete - Launch button now visible");
                AddLogMessage("Update indicators now enabled");
                
                RefreshUpdateStatus();
            });
        }

        private async Task CheckForAllUpdates()
        {
            SetUIProperty(() => 
            {
                StatusMessage = "Checking for updates";
            });
            
            try
            {
                await CheckForOAAppUpdates();
                await CheckForDatabaseUpdates();
                await CheckForServiceAppstoreUpdates();

                UpdateStatusAfterUpdateCheck();
                
                // Keep the log message to track all update checks
                var oaAppVersionUpdateAvailable = OAAppCurrentVersion != OAAppLatestVersion && 
                                                OAAppCurrentVersion != "Unknown" && 
                                                IsOAAppInstalled;
                
                // Add clear logging for what updates are actually available - but don't directly tie this to IsUpdateAvailable
                var anyUpdateAvailable = IsDatabaseUpdateAvailable || IsServiceAppstoreUpdateAvailable || oaAppVersionUpdateAvailable;
                
                AddLogMessage($"Update check completed. IsUpdateAvailable={IsUpdateAvailable}, Status: DB={IsDatabaseUpdateAvailable}, Service={IsServiceAppstoreUpdateAvailable}, PELDETEC-App={oaAppVersionUpdateAvailable}");
                
                if (anyUpdateAvailable)
                {
                    AddLogMessage($"*** Updates available and showing to user (DB={IsDatabaseUpdateAvailable}, Service={IsServiceAppstoreUpdateAvailable}, PELDETEC-App={oaAppVersionUpdateAvailable})");
                }
            }
            catch (Exception ex)
            {
                AddLogMessage($"Error checking for updates: {ex.Message}");
                SetUIProperty(() => 
                {
                    StatusMessage = "Ready";
                });
            }
        }

        private void UpdateStatusAfterUpdateCheck()
        {
            if (IsUpdateAvailable)
            {
                SetUIProperty(() => 
                {
                    StatusMessage = "Update available";
                });
            }
            else
            {
                SetUIProperty(() => 
                {
                    StatusMessage = "Ready";
                });
            }
        }

        private void StartUpdateCheckTimer()
        {
            // Start automatic update check timer for every 30 minutes
            _updateCheckTimer = new Timer(async _ => await CheckForAllUpdatesAsync(), 
                null, 
                TimeSpan.FromMinutes(30), 
                TimeSpan.FromMinutes(30));
        }

        private async Task CheckForAllUpdatesAsync()
        {
            try
            {
                // Runs the whole check on the UI thread so that reading the flags in
                // CheckForAllUpdates sees values that have already been applied.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await CheckForAllUpdates();
                });
            }
            catch (Exception ex)
            {
                AddLogMessage($"Error checking for updates: {ex.Message}");
            }
        }

        private void StopUpdateCheckTimer()
        {
            _updateCheckTimer?.Dispose();
            _updateCheckTimer = null;
        }

        public void Dispose()
        {
            StopServiceShutdownCheckTimer();
            StopUpdateCheckTimer();
            if (_logProcessingTimer != null)
            {
                _logProcessingTimer.Dispose();
                _logProcessingTimer = null;
            }
        }

        /// <summary>
        /// Also sets IsUpdating back to false and makes the launch button visible. LaunchOAAppAsync
        /// calls this first and then sets IsUpdating to true again.
        /// </summary>
        private void ResetDownloadInfo()
        {
            DownloadProgress = 0;
            TotalDownloadSize = 0;
            DownloadedBytes = 0;
            DownloadSizeInfo = "";
            DownloadingItemVersion = "";
            DownloadingItemName = "Downloading";
            IsDownloading = false;
            IsUpdating = false;
            IsLaunchButtonVisible = true;
            _lastProgressUpdate = DateTime.MinValue;
        }

        private async Task CheckServiceShutdownStatusAsync()
        {
            try
            {
                // First check if any service-appstore containers are running
                var checkResult = await _commandService.RunCommandAsync("docker", "ps -a --filter name=service-appstore --format '{{.Status}}'");
                
                // If not running at all or already exited, use the stop detection
                if (!checkResult.Success || string.IsNullOrWhiteSpace(checkResult.Output) || checkResult.Output.Contains("Exited"))
                {
                    SetUIProperty(() => 
                    {
                        var wasShuttingDown = IsServiceShuttingDown;
                        SetServiceShuttingDownState(false);
                        SetLaunchState(false);
                        
                        if (wasShuttingDown)
                        {
                            AddLogMessage("Service container is stopped. Launch reset.");
                        }
                        else
                        {
                            AddLogMessage("Service container is not running. Launch is available.");
                        }
                        
                        // Reset all steps
                        foreach (var step in LaunchSteps)
                        {
                            step.Status = StepStatus.Inactive;
                            step.Progress = 0;
                        }
                    });
                    return;
                }
                
                // Run the health check API call to see if service is shutting down
                string jsonPayload = @"{
                ""jsonrpc"": ""2.0"",
                ""method"": ""app_health_check"",
                ""id"": ""1ba8d247-62f3-41ac-b8c9-f745e9955d93""
            }";
                
                using (var client = new HttpClient())
                {
                    var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    var timeout = TimeSpan.FromSeconds(15);
                    client.Timeout = timeout;
                    
                    // Plain HTTP JSON-RPC to the local service on port 50051, with a 15 s timeout.
                    // A timeout raises TaskCanceledException, which goes to the general reset
                    // branch rather than the HttpRequestException branch.
                    var response = await client.PostAsync("http://localhost:50051", content);
                    var wasShuttingDown = IsServiceShuttingDown;
                    bool isShuttingDown = false;
                    
                    if (response.IsSuccessStatusCode)
                    {
                        var jsonResponse = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                        if (jsonResponse.RootElement.TryGetProperty("result", out var resultElement))
                        {
                            if (resultElement.TryGetProperty("data", out var dataElement))
                            {
                                if (dataElement.TryGetProperty("shutting_down", out var shuttingDownElement))
                                {
                                    // GetBoolean throws if "shutting_down" is not a JSON boolean.
                                    // That goes to the catch below. Any missing level of
                                    // result.data.shutting_down leaves the value false.
                                    isShuttingDown = shuttingDownElement.GetBoolean();
                                }
                            }
                        }
                    }
                    
                    SetUIProperty(() => 
                    {
                        SetServiceShuttingDownState(isShuttingDown);
                        
                        if (isShuttingDown)
                        {
                            // Service is actively shutting down
                            ServiceStatusMessage = "Service is shutting down, please wait";
                            AddLogMessage("service-appstore is shutting down");
                            
                            // ONLY mark the specific steps as Terminating
                            var targetStepNames = new[] { "Launch PELDETEC-App", "Prepare Container", "Start Service" };
                            var stepsToTerminate = LaunchSteps
                                .Where(s => targetStepNames.Contains(s.Name) && 
                                      (s.Status == StepStatus.InProgress || s.Status == StepStatus.Completed))
                                .ToList();
                            
                            _launchService.LogInfo($"Found {stepsToTerminate.Count} target steps to mark as Terminating on status change");
                            
                            foreach (var step in stepsToTerminate)
                            {
                                var oldStatus = step.Status;
                                step.Status = StepStatus.Terminating;
                                _launchService.LogInfo($"Step status updated for new shutdown: {step.Name} from {oldStatus} to {step.Status}");
                            }
                        }
                        else if (IsOAAppRunning)
                        {
                            // PELDETEC-App is running, let the PELDETEC-App status checker show the status
                            ServiceStatusMessage = "PELDETEC-App is currently running";
                        }
                        else
                        {
                            ServiceStatusMessage = "Ready";
                        }
                        
                        if (wasShuttingDown != isShuttingDown)
                        {
                            _launchService.LogInfo($"Service shutdown status changed: {wasShuttingDown} -> {isShuttingDown}");
                            
                            // If status changed from shutting down to not shutting down
                            if (wasShuttingDown && !isShuttingDown)
                            {
                                // Shutdown is complete - always reset launch state
                                SetLaunchState(false);
                                AddLogMessage("Service shutdown completed. Launch reset.");
                                
                                // Reset all steps
                                foreach (var step in LaunchSteps)
                                {
                                    step.Status = StepStatus.Inactive;
                                    step.Progress = 0;
                                }
                            }
                            // If status changed from not shutting down to shutting down
                            else if (!wasShuttingDown && isShuttingDown)
                            {
                                _launchService.LogInfo("Service just started shutting down, updating step statuses");
                                
                                // ONLY mark the specific steps as Terminating
                                var targetStepNames = new[] { "Launch PELDETEC-App", "Prepare Container", "Start Service" };
                                var stepsToTerminate = LaunchSteps
                                    .Where(s => targetStepNames.Contains(s.Name) && 
                                          (s.Status == StepStatus.InProgress || s.Status == StepStatus.Completed))
                                    .ToList();
                                
                                _launchService.LogInfo($"Found {stepsToTerminate.Count} target steps to mark as Terminating on status change");
                                
                                foreach (var step in stepsToTerminate)
                                {
                                    var oldStatus = step.Status;
                                    step.Status = StepStatus.Terminating;
                                    _launchService.LogInfo($"Step status updated for new shutdown: {step.Name} from {oldStatus} to {step.Status}");
                                }
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _launchService.LogError($"Error checking service shutdown status: {ex.Message}");
                
                // If we're connected to the API but get an error, it's possible the shutdown is in progress
                if (IsOAAppRunning && !IsServiceShuttingDown && ex is HttpRequestException)
                {
                    _launchService.LogInfo("HTTP error during API check - possible service shutdown in progress");
                    // When the request fails mid-shutdown, assume it's shutting down
                    SetUIProperty(() => 
                    {
                        SetServiceShuttingDownState(true);
                        ServiceStatusMessage = "Service may be shutting down";
                        AddLogMessage("Service connection lost - assuming shutdown in progress");
                        
                        // ONLY mark the specific steps as Terminating
                        var targetStepNames = new[] { "Launch PELDETEC-App", "Prepare Container", "Start Service" };
                        var stepsToTerminate = LaunchSteps
                            .Where(s => targetStepNames.Contains(s.Name) && 
                                  (s.Status == StepStatus.InProgress || s.Status == StepStatus.Completed))
                            .ToList();
                        
                        _launchService.LogInfo($"HTTP error: marking {stepsToTerminate.Count} target steps as Terminating");
                        foreach (var step in stepsToTerminate)
                        {
                            var oldStatus = step.Status;
                            step.Status = StepStatus.Terminating;
                            _launchService.LogInfo($"Step status updated during HTTP error: {step.Name} from {oldStatus} to {step.Status}");
                        }
                    });
                }
                else
                {
                    // For all other cases, reset the service shutdown flag - always
                    SetUIProperty(() => 
                    {
                        var wasShuttingDown = IsServiceShuttingDown;
                        SetServiceShuttingDownState(false);
                        SetLaunchState(false);
                        
                        if (wasShuttingDown)
                        {
                            AddLogMessage("Service shutdown flags reset due to error - launch available");
                        }
                        else if (!IsOAAppRunning)
                        {
                            AddLogMessage("PELDETEC-App is not running - launch is available");
                        }
                        
                        // Reset all steps
                        foreach (var step in LaunchSteps)
                        {
                            step.Status = StepStatus.Inactive;
                            step.Progress = 0;
                        }
                    });
                }
            }
        }

        private void StartServiceShutdownCheckTimer()
        {
            if (_serviceShutdownCheckTimer == null)
            {
                // Fires at once and then every 2000 ms. Creation is guarded by the null check, so
                // later calls reuse this timer, also once the watchdog below has paused it.
                // StopServiceShutdownCheckTimer (the app is not running) disposes it and sets the
                // field back to null, so the next start makes a new timer and arms the watchdog
                // again.
                _serviceShutdownCheckTimer = new Timer(async _ => await CheckServiceShutdownStatusAsync(), null, 0, 2000);
                _launchService.LogInfo("Started service shutdown check timer with 2 second interval");
                
                // Add overall timeout for shutdown monitoring - force reset after 2 minutes maximum
                Task.Run(async () =>
                {
                    // This watchdog runs once per timer creation. After 120000 ms it clears a
                    // shutdown flag that is still set, then pauses the timer whatever the state,
                    // so shutdown polling ends 2 minutes after a start.
                    await Task.Delay(120000); // 2 minutes
                    if (IsServiceShuttingDown)
                    {
                        _launchService.LogInfo("Timeout reached for service shutdown - forcing reset");
                        SetUIProperty(() =>
                        {
                            SetServiceShuttingDownState(false);
                            if (IsLaunching)
                            {
                                SetLaunchState(false);
                            }
                            AddLogMessage("Service shutdown monitoring timed out after 2 minutes - reset to allow launch");
                        });
                    }
                    
                    // Pause the timer to prevent further unnecessary API calls
                    _serviceShutdownCheckTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                });
            }
        }

        private void StopServiceShutdownCheckTimer()
        {
            if (_serviceShutdownCheckTimer != null)
            {
                // The timer is released and the field cleared, so StartServiceShutdownCheckTimer
                // makes a new one when the app runs again.
                _serviceShutdownCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _serviceShutdownCheckTimer.Dispose();
                _serviceShutdownCheckTimer = null;
            }
        }

        private void UpdateServiceStatusMessage()
        {
            // Only check/update shutdown status if PELDETEC-App is running
            if (IsOAAppRunning)
            {
                ServiceStatusMessage = "PELDETEC-App is currently running";
                
                StartServiceShutdownCheckTimer();
            }
            else
            {
                ServiceStatusMessage = "PELDETEC-App is not running";
                
                // When PELDETEC-App is not running, we don't need the shutdown timer
                StopServiceShutdownCheckTimer();
            }
        }

        // Centralized update status refresh logic
        private void RefreshUpdateStatus()
        {
            SetUIProperty(() =>
            {
                // Force a standardized version comparison by ensuring consistent format
                if (IsOAAppInstalled && !string.IsNullOrEmpty(OAAppCurrentVersion) && 
                    !string.IsNullOrEmpty(OAAppLatestVersion) && 
                    OAAppCurrentVersion != "Unknown" && OAAppLatestVersion != "Unknown")
                {
                    // Standardize versions by ensuring a 'v' prefix for accurate comparison
                    var standardCurrent = OAAppCurrentVersion.StartsWith("v") ? OAAppCurrentVersion : "v" + OAAppCurrentVersion;
                    var standardLatest = OAAppLatestVersion.StartsWith("v") ? OAAppLatestVersion : "v" + OAAppLatestVersion;
                    
                    // Force version comparison to consider them equal if they represent the same version
                    if (standardCurrent == standardLatest && OAAppCurrentVersion != OAAppLatestVersion)
                    {
                        AddLogMessage($"Standardizing version format: Current={OAAppCurrentVersion}, Latest={OAAppLatestVersion}");
                        // Explicitly update the display versions to match for future comparisons
                        OAAppCurrentVersion = OAAppLatestVersion;
                    }
                }
                
                // Check for PELDETEC-App version updates (only if installed and valid versions exist)
                var oaAppVersionUpdateAvailable = OAAppCurrentVersion != OAAppLatestVersion && 
                                                OAAppCurrentVersion != "Unknown" && 
                                                IsOAAppInstalled;
                
                // Set flag based on actual computed status after refresh
                IsUpdateAvailable = IsDatabaseUpdateAvailable || IsServiceAppstoreUpdateAvailable || oaAppVersionUpdateAvailable;
                
                if (IsUpdateAvailable)
                {
                    StatusMessage = "Update available";
                    AddLogMessage($"Update indicator shown: DB={IsDatabaseUpdateAvailable}, Service={IsServiceAppstoreUpdateAvailable}, PELDETEC-App={oaAppVersionUpdateAvailable}");
                }
                else if (StatusMessage == "Update available")
                {
                    StatusMessage = "Ready";
                }
            });
        }
        
        // Helper method to update launch state and refresh status
        private void SetLaunchState(bool isLaunching)
        {
            // Each of these setters does nothing when the value is unchanged, so repeated calls
            // from polling do not trigger repeated status refreshes.
            if (IsLaunching != isLaunching)
            {
                IsLaunching = isLaunching;
                RefreshUpdateStatus();
            }
        }
        
        // Helper method to update PELDETEC app running state and refresh status
        private void SetOAAppRunningState(bool isRunning)
        {
            if (IsOAAppRunning != isRunning)
            {
                IsOAAppRunning = isRunning;
                UpdateServiceStatusMessage();
                RefreshUpdateStatus();
            }
        }
        
        // Helper method to update service shutdown state and refresh status
        private void SetServiceShuttingDownState(bool isShuttingDown)
        {
            if (IsServiceShuttingDown != isShuttingDown)
            {
                IsServiceShuttingDown = isShuttingDown;
                UpdateServiceStatusMessage();
                RefreshUpdateStatus();
            }
        }
        
        private async Task LaunchOAAppAsync()
        {
            // A second call while a launch is running returns at once without tracing. The
            // command's canExecute also blocks it through IsLaunching, but RetryDownloadAsync
            // calls this method directly.
            if (_launchInProgress)
                return;
            
            await TracingUtility.TraceOperationAsync("MainWindowViewModel.LaunchOAApp", async (activity) =>
            {
                activity?.SetTag("ui.operation", "launch_oa_app");
                activity?.SetTag("selected.environment", SelectedEnvironment);
                
                try
                {
                    _launchInProgress = true;
                    
                    ResetDownloadInfo();
                    TracingUtility.AddEvent("ui.launch.started", new Dictionary<string, object?>
                    {
                        ["environment"] = SelectedEnvironment,
                        ["app_directory"] = AppContext.BaseDirectory
                    });
                    
                    SetLaunchState(true);
                    DownloadFailed = false;
                    
                    // CRITICAL: Always set IsUpdating to true when launch button is clicked
                    // to prevent update indicators from showing during the launch process
                    SetUIProperty(() => 
                    {
                        IsUpdating = true;
                    });
                    
                    AddLogMessage("Launch started - preventing update indicators");
                    
                    InitializeLaunchSteps();
                    TracingUtility.AddEvent("ui.launch_steps.initialized");

                    // Start the launch sequence
                    var appDirectory = AppContext.BaseDirectory;

                    await _launchStepMonitor.StartLaunchSequence(appDirectory, SelectedEnvironment);

                    // Launch steps handle their own completion state updates
                    
                    TracingUtility.AddEvent("ui.launch.completed");
                }
                catch (Exception ex)
                {
                    TracingUtility.AddEvent("ui.launch.failed", new Dictionary<string, object?>
                    {
                        ["error.message"] = ex.Message,
                        ["error.type"] = ex.GetType().Name
                    });
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, $"Launch failed: {ex.Message}");
                    
                    _launchService.LogError($"Launch error: {ex.Message}");
                    StatusMessage = $"Launch error: {ex.Message}";
                    
                    // Reset all launch-related flags when there's an error
                    SetLaunchState(false);
                    
                    // IMPORTANT: Reset IsUpdating when there's an error also
                    // This ensures update indicators are shown if something went wrong
                    SetUIProperty(() => 
                    {
                        IsUpdating = false;
                    });
                    
                    // The exception is rethrown after the UI is reset, so the calling command's
                    // ThrownExceptions and RetryDownloadAsync's catch both see it.
                    throw;
                }
                finally
                {
                    _launchInProgress = false;
                    TracingUtility.AddEvent("ui.launch.cleanup_completed");
                }
            }, new Dictionary<string, object?>
            {
                ["operation.source"] = "ui_interaction",
                ["operation.type"] = "user_initiated_launch"
            });
        }

        private void AddLogMessage(string message)
        {
            // Always queue the message internally
            string timestampedMessage = $"[{DateTime.Now:HH:mm:ss}] {message}";
            // Every message is queued and reaches LogMessages only through ProcessLogQueueCallback
            // every 100 ms. The status line is only overwritten while the app is not running and
            // the service is not shutting down, so those states keep their own status text.
            _logMessageQueue.Enqueue(timestampedMessage);
            
            // For UI updates, always update status message with important state changes
            if (!IsOAAppRunning && !IsServiceShuttingDown)
            {
                var now = DateTime.Now;
                // Messages closer together than 100 ms are not shown in the status line; they
                // still go to the log queue.
                if ((now - _lastMessageUpdate).TotalMilliseconds > _messageUpdateThreshold)
                {
                    Dispatcher.UIThread.Post(() => 
                    {
                        StatusMessage = message;
                    });
                    
                    _lastMessageUpdate = now;
                }
            }
        }

        // Queue log messages and occasionally flush to UI to reduce updates
        private void ProcessLogQueueCallback(object? state)
        {
            // This runs on a timer thread. The queue is drained here, and the collection is
            // changed only inside the posted UI-thread action.
            if (_logMessageQueue.IsEmpty)
                return;
            
            var messagesToProcess = new List<string>();
            while (_logMessageQueue.TryDequeue(out var message))
            {
                messagesToProcess.Add(message);
            }
            
            if (messagesToProcess.Count > 0)
            {
                Dispatcher.UIThread.Post(() => 
                {
                    lock (_logLock)
                    {
                        // Keep log size manageable
                        if (LogMessages.Count + messagesToProcess.Count > MAX_LOG_MESSAGES)
                        {
                            // The oldest entries are trimmed first so the collection never goes
                            // over MAX_LOG_MESSAGES after the add. For example, 990 existing + 30
                            // new = 1020, so 20 are removed from the front. If a batch alone is
                            // over 1000, the list is emptied but still ends above the cap.
                            int removeCount = LogMessages.Count + messagesToProcess.Count - MAX_LOG_MESSAGES;
                            for (int i = 0; i < removeCount; i++)
                            {
                                if (LogMessages.Count > 0)
                                    LogMessages.RemoveAt(0);
                            }
                        }
                        
                        // Add new messages
                        foreach (var message in messagesToProcess)
                        {
                            LogMessages.Add(message);
                        }
                    }
                });
            }
        }

        private void UpdateDependencyStatus(string dependencyName, StatusType status)
        {
            // Find the dependency in the collection
            var dependency = Dependencies.FirstOrDefault(d => d.Name == dependencyName);
            if (dependency != null)
            {
                dependency.Status = status;
                dependency.LastChecked = DateTime.Now;
                
                // Update IsOAAppRunning using helper method
                if (dependencyName == "PELDETEC-App")
                {
                    SetOAAppRunningState(status == StatusType.Running);
                }
            }
        }

        private void SetStepStatus(string stepName, StepStatus status)
        {
            Dispatcher.UIThread.Post(() =>
            {
                var step = LaunchSteps.FirstOrDefault(s => s.Name == stepName);
                if (step != null && step.Status != status)
                {
                    var oldStatus = step.Status;
                    int index = LaunchSteps.IndexOf(step);
                    
                    step.Status = status;
                    _launchService.LogInfo($"Step status changed: {stepName} from {oldStatus} to {status}");
                    
                    // Update timestamps
                    if (status == StepStatus.InProgress && step.StartTime == null)
                    {
                        step.StartTime = DateTime.Now;
                    }
                    else if ((status == StepStatus.Completed || status == StepStatus.Failed) && step.EndTime == null)
                    {
                        step.EndTime = DateTime.Now;
                    }
                    
                    // Force UI refresh by replacing the item in the collection
                    if (index >= 0)
                    {
                        // Assigning the same instance at its index raises a Replace change on the
                        // collection, so bound views re-render the step even if LaunchStep does
                        // not raise its own change notifications.
                        LaunchSteps[index] = step;
                    }
                }
            });
        }

        private async Task RetryDownloadAsync()
        {
            // This should be handled through the launch sequence monitor
            await TracingUtility.TraceOperationAsync("MainWindowViewModel.RetryDownload", async (activity) =>
            {
                activity?.SetTag("ui.operation", "retry_download");
                
                TracingUtility.AddEvent("ui.retry_download.started");
                
                try
                {
                    SetUIProperty(() =>
                    {
                        DownloadFailed = false;
                    });
                    
                    AddLogMessage("Retrying download");
                    
                    // Start a new launch sequence
                    await LaunchOAAppAsync();
                    
                    TracingUtility.AddEvent("ui.retry_download.completed");
                }
                catch (Exception ex)
                {
                    TracingUtility.AddEvent("ui.retry_download.failed", new Dictionary<string, object?>
                    {
                        ["error"] = ex.Message
                    });
                    AddLogMessage($"Error retrying download: {ex.Message}");
                    SetUIProperty(() =>
                    {
                        DownloadFailed = true;
                    });
                    throw;
                }
            }, new Dictionary<string, object?>
            {
                ["operation.type"] = "ui_retry_command"
            });
        }
        
        // Generic method to run UI-related operations on the UI thread
        private void SetUIProperty(Action action)
        {
            if (action == null)
                return;
                
            try
            {
                // Direct method call if already on UI thread
                if (Dispatcher.UIThread.CheckAccess())
                {
                    action();
                }
                else
                {
                    // Otherwise, marshal to UI thread
                    Dispatcher.UIThread.Post(action);
                }
            }
            catch (Exception ex)
            {
                // Log any errors trying to update UI
                AddLogMessage($"Error updating UI property: {ex.Message}");
            }
            
            // Log state after UI update for debugging
            if (action.ToString().Contains("IsDownloading") || 
                action.ToString().Contains("DownloadProgress") || 
                action.ToString().Contains("DownloadSizeInfo"))
            {
                LogDebugDownloadState();
            }
        }
        
        // Debug helper to log the current download state
        private void LogDebugDownloadState()
        {
            AddLogMessage($"DOWNLOAD STATE: IsDownloading={IsDownloading}, DownloadProgress={DownloadProgress}, " + 
                          $"IsLauncherDownloading={IsLauncherDownloading}, IsUpdating={IsUpdating}");
        }

        private async Task FixColimaAsync()
        {
            var launchService = _launchService;
            if (launchService == null)
            {
                AddLogMessage("Unable to access LaunchService to fix Colima.");
                return;
            }
            
            AddLogMessage("Starting Colima repair");
            
            // Use reflection to call the private RepairColimaAsync method
            var repairMethod = launchService.GetType().GetMethod("RepairColimaAsync", 
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            
            if (repairMethod != null)
            {
                try
                {
                    // RepairColimaAsync is non-public on LaunchService and is reached by
                    // reflection. If it is renamed or its signature changes, this either finds
                    // nothing or fails the cast at run time, with no compile-time error.
                    var repairTask = (Task<bool>)repairMethod.Invoke(launchService, null);
                    if (await repairTask)
                    {
                        AddLogMessage("Colima repair completed successfully!");
                    }
                    else
                    {
                        AddLogMessage("Colima repair failed. Please check logs for details.");
                    }
                }
                catch (Exception ex)
                {
                    AddLogMessage($"Error during Colima repair: {ex.Message}");
                }
            }
            else
            {
                AddLogMessage("Repair method not found. Please update the application.");
            }
        }

        private void OpenLogs()
        {
            // Open the logs folder if it exists
            string logsDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), 
                "appstore", "logs");
            
            if (System.IO.Directory.Exists(logsDir))
            {
                try 
                {
                    // "open" is the macOS command for opening a folder in Finder, so on other
                    // platforms this call goes to the catch.
                    Process.Start("open", logsDir);
                }
                catch (Exception ex)
                {
                    AddLogMessage($"Failed to open logs: {ex.Message}");
                }
            }
            else
            {
                AddLogMessage("Logs directory not found.");
            }
        }

        public ReactiveCommand<Unit, Unit> OpenLogsCommand => _openLogsCommand;
        public ReactiveCommand<Unit, Unit> FixColimaCommand => _fixColimaCommand;

        // Commands for the bottom panel
        public ReactiveCommand<Unit, Unit> ViewChangelogCommand { get;  }
        public ReactiveCommand<Unit, Unit> UpdateOAAppCommand { get;  }
        public ReactiveCommand<Unit, Unit> ToggleChangelogCommand { get; }
        public ReactiveCommand<Unit, Unit> ToggleLogsCommand { get; }

        private async Task SwitchEnvironmentAsync()
        {
           await DownloadLauncherAsync();
        }

        private async Task DownloadLauncherAsync()
        {
            // Each switch gets a fresh token source. The previous one is disposed first, so a
            // cancel raised from an earlier popup cannot affect this download.
            _environmentSwitchCancellationTokenSource?.Dispose();
            _environmentSwitchCancellationTokenSource = new CancellationTokenSource();
            
            _environmentBeforeSwitch = OAEnvironment;
            try
            {
                // Set the new environment
                OAEnvironment = PendingEnvironmentSwitch;
                
                // Hide confirmation and environments popup
                ShowEnvironmentConfirmation = false;
                ShowEnvironmentsPopup = false;
                
                // Show download popup
                ShowEnvironmentSwitchDownload = true;
                EnvironmentSwitchProgress = 0;
                EnvironmentSwitchSizeInfo = "Checking for updates...";
                // The pending value is cleared here because OAEnvironment already holds it.
                // Cancelling or closing the popup afterwards restores _environmentBeforeSwitch.
                PendingEnvironmentSwitch = ""; // Clear pending switch after confirmation
                var (launcherUpdateAvailable, latestVersion) =await _launcherUpdateService.CheckForUpdatesAsync(OAEnvironment);
              
                if (latestVersion != null)
                {
                    EnvironmentSwitchVersion = latestVersion.Version;
                    EnvironmentSwitchSizeInfo = "Starting download...";
                    
                    // Download with progress updates
                    var progress = new Progress<(long downloaded, long total)>(OnEnvironmentSwitchProgressChanged);
                    var (success, error, downloadedPath) = await _launcherUpdateService.DownloadUpdateAsync(latestVersion, progress, _environmentSwitchCancellationTokenSource.Token);
                    
                    if (success && !string.IsNullOrEmpty(downloadedPath))
                    {
                        // Download succeeded - installation will handle the transition
                        await Task.Delay(2000); // Brief pause to ensure UI updates
                      
                        // Update UI to show installation phase
                        EnvironmentSwitchSizeInfo = "Installing...";
                        
                        // Install the downloaded update
                        var (installSuccess, installError) = await _launcherUpdateService.InstallUpdateAsync(downloadedPath, latestVersion.Version, OAEnvironment);
                        
                        if (installSuccess)
                        {
                            EnvironmentSwitchSizeInfo = "Installation completed.";
                            await Task.Delay(1000);
                            // A successful install ends the process with code 0 and skips Dispose,
                            // so the timers are not stopped here.
                            Environment.Exit(0);
                        }
                        else
                        {
                            EnvironmentSwitchSizeInfo = $"Installation failed: {installError}";
                        }
                    }
                    else
                    {
                        EnvironmentSwitchSizeInfo = $"An error occured while downloading the launcher.";
                    }
              
                }
                else
                {
                    EnvironmentSwitchSizeInfo = "No updates available";
                }
            }
            catch (OperationCanceledException)
            {
                EnvironmentSwitchSizeInfo = "Download cancelled";
            }
            catch (Exception)
            {
                EnvironmentSwitchSizeInfo = $"An error occured while downloading the launcher.";
            }
        }

        private void OnEnvironmentSwitchProgressChanged((long downloaded, long total) progress)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (progress.total > 0)
                {
                    // Progress is a percentage of the reported total. For example, 25 MB of 100 MB
                    // gives 25. A total of 0 or less is treated as unknown so the division is
                    // skipped.
                    EnvironmentSwitchProgress = (double)progress.downloaded / progress.total * 100;
                }
                else
                {
                    EnvironmentSwitchProgress = 0;
                }
                
                var downloadedFormatted = FormatFileSize(progress.downloaded);
                var totalFormatted = progress.total > 0 ? FormatFileSize(progress.total) : "Unknown";
                EnvironmentSwitchSizeInfo = $"{downloadedFormatted} / {totalFormatted}";
            });
        }

        private void UpdateEnvironmentButtonStates()
        {
            // Update button text to show current environment
            QAButtonText = OAEnvironment == "QA" ? "QA (Current)" : "QA";
            UATButtonText = OAEnvironment == "UAT" ? "UAT (Current)" : "UAT";
            PRODButtonText = OAEnvironment == "PROD" ? "PROD (Current)" : "PROD";
            
            // Enable/disable buttons based on current environment
            IsQAButtonEnabled = OAEnvironment != "QA";
            IsUATButtonEnabled = OAEnvironment != "UAT";
            IsPRODButtonEnabled = OAEnvironment != "PROD";
            
            // Hide the "Under Development" badge for PROD environment
            ShowEnvironmentBadge = OAEnvironment != "PROD";
        }
               
        /// <summary>
        /// Clearing and re-adding the steps gives each launch fresh step objects. StepUpdates looks
        /// steps up by name, so these names must match the ones the monitor reports.
        /// </summary>
        private void InitializeLaunchSteps()
        {
            // Clear existing steps
            LaunchSteps.Clear();
            
            // Create steps in exactly the order they will occur
            LaunchSteps.Add(new LaunchStep { Name = "Check Docker", Description = "Verifying Docker installation", OrderIndex = 1 });
            LaunchSteps.Add(new LaunchStep { Name = "Check Colima", Description = "Verifying Colima installation", OrderIndex = 2 });
            LaunchSteps.Add(new LaunchStep { Name = "Check SQLite", Description = "Verifying SQLite installation", OrderIndex = 3 });
            LaunchSteps.Add(new LaunchStep { Name = "Load Configuration", Description = "Loading environment configuration", OrderIndex = 4 });
            LaunchSteps.Add(new LaunchStep { Name = "Start Colima", Description = "Starting container runtime environment", OrderIndex = 5 });
            LaunchSteps.Add(new LaunchStep { Name = "Create Directories", Description = "Setting up application directories", OrderIndex = 6 });
            LaunchSteps.Add(new LaunchStep { Name = "Check Database", Description = "Verifying database status", OrderIndex = 7 });
            LaunchSteps.Add(new LaunchStep { Name = "Download Database", Description = "Downloading latest database", OrderIndex = 8 });
            LaunchSteps.Add(new LaunchStep { Name = "Prepare Container", Description = "Preparing service-appstore container", OrderIndex = 9 });
            LaunchSteps.Add(new LaunchStep { Name = "Start Service", Description = "Starting service-appstore service", OrderIndex = 10 });
            LaunchSteps.Add(new LaunchStep { Name = "Launch PELDETEC-App", Description = "Launching the application", OrderIndex = 11 });
        }
    }
}
