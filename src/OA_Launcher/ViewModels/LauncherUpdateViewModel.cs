/*
 * Drives the launcher's self-update screen as a bindable view model. The constructor reads the
 * current version from a config.json under the user profile's appstore/AppStorage folder, or else
 * from the application directory, and falls back to the assembly version only if reading throws.
 * An owner calls CheckForUpdatesAsync, which asks LauncherUpdateService for a release and keeps it
 * in _latestRelease. UpdateCommand then downloads and installs that release through the same
 * service, and download progress comes back through OnDownloadProgressChanged. The checking,
 * downloading, updating, error and success flags are shared by every step, and each step calls
 * UpdateVisibility after changing them so the derived button and notes visibility stays
 * consistent.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using OA_Launcher.Services;
using OA_Launcher.Models;
using System.Diagnostics;
using Avalonia.Threading;
using System.Text.Json;
using System.IO;
using System.Reflection;

namespace OA_Launcher.ViewModels
{
    /// <summary>
    /// Its state is exposed as properties raising change notifications, and its actions as four
    /// commands.
    /// </summary>
    public class LauncherUpdateViewModel : ViewModelBase
    {
        /// <summary>
        /// Created in the constructor and used for checking, downloading, installing and
        /// cancelling, so all four share one service instance.
        /// </summary>
        private readonly LauncherUpdateService _updateService;
        private string _currentVersion = string.Empty;
        /// <summary>
        /// Stays null until a check finds an update; its null-ness gates visibility, makes
        /// UpdateAsync return without doing anything, and picks the branch in RetryAsync.
        /// </summary>
        private Release? _latestRelease;
        private string _statusMessage = "Checking for updates...";
        /// <summary>
        /// Starts true, but the constructor sets it to false before the view can bind.
        /// </summary>
        private bool _isCheckingForUpdates = true;
        private bool _isDownloading = false;
        private bool _isUpdating = false;
        private bool _hasError = false;
        private string _errorMessage = string.Empty;
        private double _downloadProgress = 0;
        private string _downloadSize = string.Empty;
        private string _downloadedSize = string.Empty;
        /// <summary>
        /// Set through SetUpdateInstalledHandler and invoked on the UI thread after a successful
        /// install; if it was never set, nothing runs.
        /// </summary>
        private Action? _onUpdateInstalled;
        private bool _isReleaseNotesVisible = false;
        private bool _isUpdateButtonVisible = false;
        private bool _isSkipButtonVisible = true;
        private string _successMessage = string.Empty;
        private bool _isSuccessMessageVisible = false;
        
        public LauncherUpdateViewModel()
        {
            _updateService = new LauncherUpdateService();
            // Kept when neither config file exists or the property is missing; only an exception
            // while reading replaces it with the assembly version.
            _currentVersion = "v0.0.0"; // Default value
            
            // Read the current version directly from config.json
            try
            {
                var appStorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "appstore");
                var appStorageDir = Path.Combine(appStorePath, "AppStorage");
                var configPath = Path.Combine(appStorageDir, "config.json");
                
                // Try also looking for the config in the application directory
                var appDirectoryConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                
                Console.WriteLine($"LauncherUpdateViewModel: Looking for config at {configPath}");
                // The profile config wins, and the application-directory config is read only when
                // the profile one does not exist. A JSON null value maps to "v0.0.0", while a
                // non-string value makes GetString throw and lands in the catch.
                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath);
                    using var doc = JsonDocument.Parse(json);
                    
                    var root = doc.RootElement;
                    if (root.TryGetProperty("launcher_version", out var versionElement))
                    {
                        _currentVersion = versionElement.GetString() ?? "v0.0.0";
                        Console.WriteLine($"LauncherUpdateViewModel: Read version {_currentVersion} from config");
                    }
                    else
                    {
                        Console.WriteLine("LauncherUpdateViewModel: launcher_version property not found in config");
                    }
                }
                else if (File.Exists(appDirectoryConfig))
                {
                    Console.WriteLine($"LauncherUpdateViewModel: Looking for bundled config at {appDirectoryConfig}");
                    var json = File.ReadAllText(appDirectoryConfig);
                    using var doc = JsonDocument.Parse(json);
                    
                    var root = doc.RootElement;
                    if (root.TryGetProperty("launcher_version", out var versionElement))
                    {
                        _currentVersion = versionElement.GetString() ?? "v0.0.0";
                        Console.WriteLine($"LauncherUpdateViewModel: Read version {_currentVersion} from bundled config");
                    }
                }
                else
                {
                    Console.WriteLine("LauncherUpdateViewModel: No config file found");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateViewModel: Error reading config: {ex.Message}");
                // Fallback to assembly version
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                _currentVersion = $"v{version?.Major ?? 0}.{version?.Minor ?? 0}.{version?.Build ?? 0}";
            }
            
            UpdateCommand = ReactiveCommand.CreateFromTask(UpdateAsync);
            CancelCommand = ReactiveCommand.Create(CancelDownload);
            RetryCommand = ReactiveCommand.CreateFromTask(RetryAsync);
            // Changes no state and just emits Unit; any reaction to skipping belongs to whoever
            // subscribes to this command.
            ContinueWithoutUpdateCommand = ReactiveCommand.Create<Unit>(() => Unit.Default);
            
            // Initialize with static message
            StatusMessage = "Update available";
            IsCheckingForUpdates = false;
            
            // Initialize visibility states
            UpdateVisibility();
        }
        
        public string CurrentVersion
        {
            get => _currentVersion;
            set => this.RaiseAndSetIfChanged(ref _currentVersion, value);
        }
        
        /// <summary>
        /// Both are derived from _latestRelease with no setter, so they only refresh when
        /// CheckForUpdatesAsync raises their change notifications.
        /// </summary>
        public string? LatestVersion => _latestRelease?.Version;
        public string? ReleaseNotes => _latestRelease?.ReleaseNotes;
        
        public string StatusMessage
        {
            get => _statusMessage;
            set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
        }
        
        public bool IsCheckingForUpdates
        {
            get => _isCheckingForUpdates;
            set => this.RaiseAndSetIfChanged(ref _isCheckingForUpdates, value);
        }
        
        public bool IsDownloading
        {
            get => _isDownloading;
            set => this.RaiseAndSetIfChanged(ref _isDownloading, value);
        }
        
        public bool IsUpdating
        {
            get => _isUpdating;
            set => this.RaiseAndSetIfChanged(ref _isUpdating, value);
        }
        
        public bool HasError
        {
            get => _hasError;
            set => this.RaiseAndSetIfChanged(ref _hasError, value);
        }
        
        public string ErrorMessage
        {
            get => _errorMessage;
            set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
        }
        
        public double DownloadProgress
        {
            get => _downloadProgress;
            set => this.RaiseAndSetIfChanged(ref _downloadProgress, value);
        }
        
        public string DownloadSize
        {
            get => _downloadSize;
            set => this.RaiseAndSetIfChanged(ref _downloadSize, value);
        }
        
        public string DownloadedSize
        {
            get => _downloadedSize;
            set => this.RaiseAndSetIfChanged(ref _downloadedSize, value);
        }
        
        /// <summary>
        /// The setter is private because UpdateVisibility is its only writer.
        /// </summary>
        public bool IsReleaseNotesVisible
        {
            get => _isReleaseNotesVisible;
            private set => this.RaiseAndSetIfChanged(ref _isReleaseNotesVisible, value);
        }
        
        public bool IsUpdateButtonVisible
        {
            get => _isUpdateButtonVisible;
            private set => this.RaiseAndSetIfChanged(ref _isUpdateButtonVisible, value);
        }
        
        public bool IsSkipButtonVisible
        {
            get => _isSkipButtonVisible;
            set => this.RaiseAndSetIfChanged(ref _isSkipButtonVisible, value);
        }
        
        public string SuccessMessage
        {
            get => _successMessage;
            set => this.RaiseAndSetIfChanged(ref _successMessage, value);
        }
        
        public bool IsSuccessMessageVisible
        {
            get => _isSuccessMessageVisible;
            set => this.RaiseAndSetIfChanged(ref _isSuccessMessageVisible, value);
        }
        
        public ReactiveCommand<Unit, Unit> UpdateCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }
        public ReactiveCommand<Unit, Unit> RetryCommand { get; }
        public ReactiveCommand<Unit, Unit> ContinueWithoutUpdateCommand { get; }
        
        /// <summary>
        /// The flags are not wired to each other reactively, so every state change must be followed
        /// by this call. Example: while downloading, release notes stay visible but both the update
        /// and skip buttons are hidden. Once the success message shows, all three are false.
        /// </summary>
        private void UpdateVisibility()
        {
            IsReleaseNotesVisible = !IsCheckingForUpdates && !HasError && _latestRelease != null && !IsSuccessMessageVisible;
            IsUpdateButtonVisible = !IsCheckingForUpdates && !HasError && _latestRelease != null && !IsDownloading && !IsUpdating && !IsSuccessMessageVisible;
            IsSkipButtonVisible = !IsDownloading && !IsUpdating && !IsSuccessMessageVisible;
        }
        
        /// <summary>
        /// Has to be called before an install completes, because the callback is read at that
        /// moment.
        /// </summary>
        public void SetUpdateInstalledHandler(Action onUpdateInstalled)
        {
            _onUpdateInstalled = onUpdateInstalled;
        }
        
        /// <summary>
        /// Returns true only when the service reports an update and also returns a non-null
        /// release. Every path, including each catch, clears IsCheckingForUpdates and recomputes
        /// visibility, so the screen never stays stuck in the checking state.
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync()
        {
            try
            {
                Console.WriteLine($"LauncherUpdateViewModel: Checking for updates, current version is {_currentVersion}");
                IsCheckingForUpdates = true;
                HasError = false;
                ErrorMessage = string.Empty;
                // Runs before the await so the view hides the update controls for the whole
                // request.
                UpdateVisibility();

                // Check for launcher-specific updates
                var (updateAvailable, latestRelease) = await _updateService.CheckForUpdatesAsync(null);

                if (updateAvailable && latestRelease != null)
                {
                    Console.WriteLine($"LauncherUpdateViewModel: Update available - current: {_currentVersion}, latest: {latestRelease.Version}");
                    _latestRelease = latestRelease;
                    StatusMessage = $"Update available: {latestRelease.Version}";
                    // AssetSize goes through FormatFileSize, so a negative size is shown as
                    // "Unknown size".
                    DownloadSize = FormatFileSize(latestRelease.AssetSize);
                    Console.WriteLine($"LauncherUpdateViewModel: Asset size: {DownloadSize}");

                    // LatestVersion and ReleaseNotes are computed from _latestRelease and have no
                    // setters, so the view is only told about new values here.
                    this.RaisePropertyChanged(nameof(LatestVersion));
                    this.RaisePropertyChanged(nameof(ReleaseNotes));
                    
                    UpdateVisibility();
                    // Logs at most the first 100 characters; when ReleaseNotes is null the
                    // conditional access skips Substring and the log shows nothing before the
                    // dots.
                    Console.WriteLine($"LauncherUpdateViewModel: Release notes: {latestRelease.ReleaseNotes?.Substring(0, Math.Min(100, latestRelease.ReleaseNotes?.Length ?? 0))}...");
                    IsCheckingForUpdates = false;
                    UpdateVisibility();
                    return true;
                }
                else
                {
                    Console.WriteLine($"LauncherUpdateViewModel: No updates available or latest version is null. updateAvailable={updateAvailable}, latestVersion={latestRelease?.Version ?? "null"}");
                    StatusMessage = "No updates available";
                    IsCheckingForUpdates = false;
                    UpdateVisibility();
                    return false;
                }
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine($"LauncherUpdateViewModel: Network error checking for updates: {ex.Message}");
                Console.WriteLine($"LauncherUpdateViewModel: Stack trace: {ex.StackTrace}");
                StatusMessage = "Connection error";
                ErrorMessage = "Could not connect to update server";
                HasError = true;
                IsCheckingForUpdates = false;
                UpdateVisibility();
                return false;
            }
            catch (TaskCanceledException ex)
            {
                Console.WriteLine($"LauncherUpdateViewModel: Request timed out: {ex.Message}");
                StatusMessage = "Connection timed out";
                ErrorMessage = "The update check timed out. Please try again.";
                HasError = true;
                IsCheckingForUpdates = false;
                UpdateVisibility();
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateViewModel: Error checking for updates: {ex.Message}");
                Console.WriteLine($"LauncherUpdateViewModel: Stack trace: {ex.StackTrace}");
                StatusMessage = "Error checking for updates";
                ErrorMessage = ex.Message;
                HasError = true;
                IsCheckingForUpdates = false;
                UpdateVisibility();
                return false;
            }
        }
        
        /// <summary>
        /// Runs inside a tracing operation tagged with the release version and size. The flow goes
        /// from download to install to success, and either failure stops it with HasError set.
        /// </summary>
        private async Task UpdateAsync()
        {
            await TracingUtility.TraceOperationAsync("LauncherUpdateViewModel.Update", async (activity) =>
            {
                if (_latestRelease == null) return;
                
                activity?.SetTag("launcher.update.version", _latestRelease.Version);
                activity?.SetTag("launcher.update.size", _latestRelease.AssetSize);
                
                TracingUtility.AddEvent("launcher.update.started", null);
                
                IsDownloading = true;
                HasError = false;
                StatusMessage = "Downloading update...";
                UpdateVisibility();

                // Each report reaches OnDownloadProgressChanged, which itself posts to the UI
                // thread, so updates land there whatever thread the service reports from.
                var progress = new Progress<(long, long)>(OnDownloadProgressChanged);
                
                TracingUtility.AddEvent("launcher.update.download.started", null);
                
                var (success, error, downloadedFilePath) = await _updateService.DownloadUpdateAsync(_latestRelease, progress);

                // A successful download without a file path is treated the same as a failed
                // download.
                if (success && downloadedFilePath != null)
                {
                    IsDownloading = false;
                    IsUpdating = true;
                    StatusMessage = "Installing update...";
                    UpdateVisibility();

                    // Launcher updates don't require exe files, just files from zip
                    var (installSuccess, installError) = await _updateService.InstallUpdateAsync(downloadedFilePath, _latestRelease.Version, "");

                    if (installSuccess)
                    {
                        StatusMessage = "Update installed successfully!";
                        IsUpdating = false;
                        
                        // Show success on UI thread
                        await Task.Delay(500); // Small delay to ensure UI updates
                        Dispatcher.UIThread.Post(() =>
                        {
                            SuccessMessage = "PELDETEC-Launcher has been updated to the latest version. Please restart the application to apply changes.";
                            IsSuccessMessageVisible = true;
                            UpdateVisibility();
                            _onUpdateInstalled?.Invoke();
                        });
                    }
                    else
                    {
                        StatusMessage = "Failed to install update";
                        ErrorMessage = installError ?? "Unknown error";
                        HasError = true;
                        IsUpdating = false;
                        UpdateVisibility();
                    }
                }
                else
                {
                    StatusMessage = "Failed to download update";
                    ErrorMessage = error ?? "Unknown error";
                    HasError = true;
                    IsDownloading = false;
                    UpdateVisibility();
                    TracingUtility.AddEvent("launcher.update.failed", new Dictionary<string, object?>
                    {
                        ["error"] = error
                    });
                }
                
                // Recorded on every path past the early null check, including both failure
                // branches.
                TracingUtility.AddEvent("launcher.update.completed", null);
            }, new Dictionary<string, object?>
            {
                ["operation.type"] = "launcher_update"
            });
        }
        
        /// <summary>
        /// Only the download flag and status are reset here. The release is kept, so the update
        /// button becomes available again once visibility is recomputed.
        /// </summary>
        private void CancelDownload()
        {
            _updateService.CancelDownload();
            IsDownloading = false;
            StatusMessage = "Download cancelled";
            UpdateVisibility();
        }
        
        /// <summary>
        /// Clears the error first, then repeats whichever step can proceed. Example: after a failed
        /// check _latestRelease is null, so the check runs again. After a failed download following
        /// a successful check, UpdateAsync runs again with the same release.
        /// </summary>
        private async Task RetryAsync()
        {
            await TracingUtility.TraceOperationAsync("LauncherUpdateViewModel.Retry", async (activity) =>
            {
                activity?.SetTag("launcher.retry.checking", IsCheckingForUpdates);
                activity?.SetTag("launcher.retry.has_version", _latestRelease != null);
                
                TracingUtility.AddEvent("launcher.retry.started", null);
                
                HasError = false;
                UpdateVisibility();
                
                if (IsCheckingForUpdates || _latestRelease == null)
                {
                    TracingUtility.AddEvent("launcher.retry.check_updates", null);
                    await CheckForUpdatesAsync();
                }
                else
                {
                    TracingUtility.AddEvent("launcher.retry.update", null);
                    await UpdateAsync();
                }
                
                TracingUtility.AddEvent("launcher.retry.completed", null);
            }, new Dictionary<string, object?>
            {
                ["operation.type"] = "launcher_retry"
            });
        }
        
        /// <summary>
        /// Turns a (downloaded, total) report into a 0..1 fraction and a text. Example: 524,288 of
        /// 2,097,152 bytes gives 0.25 and "512 KB / 2 MB" followed by 25 percent, formatted with
        /// the current culture.
        /// </summary>
        private void OnDownloadProgressChanged((long downloaded, long total) progress)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (progress.total > 0)
                {
                    DownloadProgress = (double)progress.downloaded / progress.total;
                }
                else
                {
                    // Indeterminate progress
                    DownloadProgress = -1; // Negative value for indeterminate progress
                }
                
                var downloadedStr = FormatFileSize(progress.downloaded);
                var totalStr = progress.total > 0 ? FormatFileSize(progress.total) : "Unknown";
                DownloadedSize = progress.total > 0 ? $"{downloadedStr} / {totalStr} ({DownloadProgress:P0})" : $"{downloadedStr} / {totalStr}";
            });
        }
        
        /// <summary>
        /// Divides by 1024 until the number is below 1024 or the unit reaches TB. Bytes and KB are
        /// shown as whole numbers, and MB and above show up to two decimals. Examples: 1,023 gives
        /// "1023 B", 0 gives "0 B", and 1,572,864 gives "1.5 MB".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 0)
                return "Unknown size";
                
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            int counter = 0;
            double number = bytes;
            
            // The counter cap keeps the index inside the suffix array, so very large sizes stay in
            // TB, for example "2048 TB".
            while (number >= 1024 && counter < suffixes.Length - 1)
            {
                number /= 1024;
                counter++;
            }
            
            return string.Format(counter < 2 ? "{0:0} {1}" : "{0:0.##} {1}", number, suffixes[counter]);
        }
    }
}
