/*
 * Wraps package installation and dependency checks with logging: each public method hands the work
 * to the injected package manager or command service, turns the outcome into a success value, and
 * reports progress through OnLogMessage. Each log call writes one timestamped line to a per-day
 * file under the user's home folder, adds a trace event, and raises LogMessage on the UI thread.
 * Exceptions from the delegated calls are caught and reported instead of reaching the caller.
 */
using Avalonia.Threading;
using CliWrap;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace OA_Launcher.Services
{
    /// <summary>
    /// Service for installing and managing packages like Limactl, Colima, and Docker
    /// </summary>
    public class PackageInstallationService
    {
        private readonly ForgejoPackageManager _packageManager;
        private readonly CommandService _commandService;
        
        // Logging configuration
        private readonly string _logsDir;
        /// <summary>
        /// Built once in the constructor from the date at that moment, so every entry written by
        /// one instance goes to the same file even if it keeps running into the next day.
        /// </summary>
        private readonly string _logFilePath;

        private readonly string _userHomeDir;
        private readonly string _appstoreDir;

        /// <summary>
        /// Raised with the bare message text, without the timestamp or level prefix that goes into
        /// the file; handlers run on the UI thread.
        /// </summary>
        public event EventHandler<string> LogMessage;

        public PackageInstallationService(CommandService commandService, ForgejoPackageManager forgejoPackageManager)
        {
            _commandService = commandService;
            _packageManager = forgejoPackageManager;
            
            // Initialize logging paths
            _userHomeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            _appstoreDir = Path.Combine(_userHomeDir, "appstore");
            _logsDir = Path.Combine(_appstoreDir, "logs");
            var currentDate = DateTime.Now.ToString("yyyy-MM-dd");
            _logFilePath = Path.Combine(_logsDir, $"oa-launcher-{currentDate}.log");
        }

        protected virtual void OnLogMessage(string message)
        {
            // Messages sent through this overload are recorded at Info level, so they never set
            // the error or warning tags in the overload below; every call in this class uses it.
            OnLogMessage(message, LogLevel.Info);
        }

        protected virtual void OnLogMessage(string message, LogLevel level)
        {
            var logLevel = level.ToString().ToUpper();
            var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{logLevel}] {message}";

            TracingUtility.AddEvent("package_installation.log", new Dictionary<string, object>
            {
                ["log.level"] = logLevel,
                ["log.message"] = message,
                ["log.timestamp"] = DateTime.Now
            });

            if (level == LogLevel.Error)
            {
                TracingUtility.SetTag("package.error.occurred", true);
                TracingUtility.SetTag("package.error.message", message);
            }
            else if (level == LogLevel.Warning)
            {
                TracingUtility.SetTag("package.warning.occurred", true);
                TracingUtility.SetTag("package.warning.message", message);
            }

            // Write to log file
            try
            {
                // A failed write, such as an unreachable path or a locked file, is only reported
                // on the console and does not stop LogMessage from being raised below.
                File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to write to log file: " + ex.Message);
            }

            if (LogMessage != null)
            {
                // On the UI thread the handlers run synchronously before this method returns; from
                // any other thread the call is posted and runs later, so the caller does not wait
                // for them.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    LogMessage?.Invoke(this, message);
                    return;
                }

                Dispatcher.UIThread.Post(() => LogMessage?.Invoke(this, message));
            }
        }

        /// <summary>
        /// Check if package manager is available and install missing packages
        /// </summary>
        public async Task<bool> CheckAndInstallDependenciesAsync()
        {
            try
            {
                OnLogMessage("🚀 Starting package installation...");

                // Install all required packages
                if (await _packageManager.InstallAllPackagesAsync())
                {
                    OnLogMessage("✅ All dependencies installed successfully");
                    return true;
                }
                else
                {
                    OnLogMessage("❌ Failed to install dependencies");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the package manager ends as false, the same result as a
                // reported failure.
                OnLogMessage($"❌ Package installation error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Install a specific package
        /// </summary>
        public async Task<CommandResult> InstallSpecificPackageAsync(string packageName)
        {
            try
            {
                OnLogMessage($"Installing {packageName}");
                
                var result = await _packageManager.InstallPackageAsync(packageName);
                
                if (result.Success)
                {
                    OnLogMessage($"✅ {packageName} installed successfully");
                }
                else
                {
                    OnLogMessage($"❌ Failed to install {packageName}: {result.Error}");
                }

                return result;
            }
            catch (Exception ex)
            {
                OnLogMessage($"❌ Error installing {packageName}: {ex.Message}");
                // Callers get null instead of a failed result when an exception is thrown, so they
                // must check for null before reading Success.
                return null;
            }
        }

        /// <summary>
        /// Check if all required dependencies are available
        /// </summary>
        public async Task<bool> AreAllDependenciesInstalledAsync()
        {
            try
            {
                // Checked in this order with which; the loop stops at the first name that fails,
                // so only that one is reported even if later ones are missing too.
                var dependencies = new[] { "limactl", "colima", "docker", "sqlite", "jq" };
                
                foreach (var dep in dependencies)
                {
                    var result = await _commandService.RunCommandAsync("which", dep);
                    // A name counts as missing when the command fails or prints nothing, e.g. a
                    // zero exit code with blank output still returns false.
                    if (!result.Success || string.IsNullOrWhiteSpace(result.Output))
                    {
                        OnLogMessage($"❌ {dep} is not installed or not in PATH");
                        return false;
                    }
                }
                
                OnLogMessage("✅ All dependencies are installed and available");
                return true;
            }
            catch (Exception ex)
            {
                OnLogMessage($"❌ Error checking dependencies: {ex.Message}");
                return false;
            }
        }
    }
}
