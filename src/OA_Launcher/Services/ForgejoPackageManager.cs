/*
 * Downloads a fixed table of command-line packages from a generic package registry, installs them
 * under the user's home directory and checks them by running each package's version command.
 * InstallAllPackagesAsync walks the table in the dictionary's enumeration order. For each package,
 * the private InstallPackageAsync skips it if `which` already finds it; otherwise it downloads the
 * file into the bin directory and dispatches by package type to a binary, tar or zip installer,
 * most of which shell out through CommandService. Verification runs only after every package has
 * installed. All steps report through OnLogMessage, which appends to a dated log file and raises
 * LogMessage on the Avalonia UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading.Tasks;

namespace OA_Launcher.Services
{
    /// <summary>
    /// Every path is computed once in the constructor, and external work goes through
    /// CommandService.RunCommandAsync, whose result carries Success, Output and Error.
    /// </summary>
    public class ForgejoPackageManager
    {
        /// <summary>
        /// BuildDownloadUrl appends the registry path directly to this value, so a value ending in
        /// a slash yields a doubled slash.
        /// </summary>
        private readonly string _forgejoBaseUrl;
        /// <summary>
        /// Holds downloaded files and the temporary zip extraction folder; installed files go to
        /// _setupDir instead.
        /// </summary>
        private readonly string _binDir;
        private readonly string _profilePath;
        /// <summary>
        /// The date is fixed at construction, so an instance left running past midnight keeps
        /// writing to the file for the day it started.
        /// </summary>
        private readonly string _logFilePath;
        /// <summary>
        /// The shell commands and the PATH export spell this same folder as $HOME/Library/PELDETEC,
        /// so changing it here means changing those strings too.
        /// </summary>
        private readonly string _setupDir;
        private readonly CommandService _commandService;
        
        /// <summary>
        /// Handlers receive only the message text, without the timestamp and level written to the
        /// file.
        /// </summary>
        public event EventHandler<string>? LogMessage;

        // Package definitions with their file names and installation methods
        private readonly Dictionary<string, PackageDefinition> _packages = new()
        {
            ["lima"] = new PackageDefinition
            {
                Name = "lima",
                Version = "v1.0.0",
                Type = PackageType.TarArchive,
                FileName = "lima.tar.gz",
                ExecutableNames = ["limactl", "lima"],
                VerificationCommand = "limactl --version"
            },
            ["colima"] = new PackageDefinition
            {
                Name = "colima",
                Version = "v1.0.0",
                Type = PackageType.Binary,
                FileName = "colima",
                ExecutableNames = ["colima"],
                VerificationCommand = "colima version"
            },
            ["docker"] = new PackageDefinition
            {
                Name = "docker",
                Version = "v1.0.0",
                Type = PackageType.TarArchive,
                FileName = "docker.tar.gz",
                ExecutableNames = ["docker", "docker-compose", "dockerd"],
                VerificationCommand = "docker version --format '{{.Client.Version}}'"
            }
        };

        /// <summary>
        /// Fields must be assigned before SetupDirectories runs, because it logs through
        /// _logFilePath and creates _binDir and _setupDir.
        /// </summary>
        public ForgejoPackageManager(CommandService commandService)
        {
            // Only an unset (null) variable falls back to the default; an empty value is used as
            // it is.
            _forgejoBaseUrl = Environment.GetEnvironmentVariable("OA_PACKAGE_HOST_URL") ?? "https://git.forge.example";
            _commandService = commandService;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            _binDir = Path.Combine(home, "appstore", "bin");
            _profilePath = Path.Combine(home, ".zprofile");
            _setupDir = Path.Combine(home, "Library", "PELDETEC");
            // Uses local time, matching the timestamps inside log entries.
            var date = DateTime.Now.ToString("yyyy-MM-dd");
            _logFilePath = Path.Combine(home, "appstore", "logs", $"oa-launcher-{date}.log");
            
            // Starts the .zshrc update in the background, so the constructor returns before that
            // update finishes.
            SetupDirectories();
        }
        
        // Method to invoke the log event in a thread-safe way
        protected virtual void OnLogMessage(string message)
        {
            OnLogMessage(message, LogLevel.Info);
        }

        protected virtual void OnLogMessage(string message, LogLevel level)
        {
            // The enum name is upper-cased, so LogLevel.Info produces an entry of the form
            // "[<timestamp>] [INFO] message".
            var levelStr = level.ToString().ToUpper();
            var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{levelStr}] {message}";

            // File errors are caught and sent to the console, so a logging failure never throws
            // into the install flow and the UI event is still raised.
            try
            {
                // Ensure log file directory exists
                var logDir = Path.GetDirectoryName(_logFilePath);
                if (!string.IsNullOrEmpty(logDir))
                {
                    // CreateDirectory does nothing when the folder already exists, so repeating it
                    // on every call is harmless.
                    Directory.CreateDirectory(logDir);
                }
                File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to write to log file: " + ex.Message);
            }

            if (LogMessage != null)
            {
                // On the UI thread, handlers run synchronously. From any other thread, Post queues
                // them, so they run later while the caller carries on.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                {
                    LogMessage.Invoke(this, message);
                }
                else
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => LogMessage.Invoke(this, message));
                }
            }
        }

        /// <summary>
        /// Downloads and installs all packages in the correct order
        /// </summary>
        public async Task<bool> InstallAllPackagesAsync()
        {
            try
            {
                OnLogMessage("📦 Starting package installation...");
                
                var totalPackages = _packages.Count;
                var currentPackage = 0;

                foreach (var package in _packages.Values)
                {
                    currentPackage++;
                    // The percentage is computed before the package installs. With three packages
                    // it reads 33, 66 and 100, because 1*100.0/3 = 33.3 is truncated to 33.
                    var percentage = (int)((currentPackage * 100.0) / totalPackages);
                    
                    OnLogMessage($"📦 Installing {package.Name}... {percentage}%");
                    
                    // A null result counts as failure as well as Success being false. The first
                    // failure ends the run, so later packages and verification are skipped.
                    if ((await InstallPackageAsync(package))?.Success != true)
                    {
                        OnLogMessage($"❌ Failed to install {package.Name}");
                        return false;
                    }
                    
                    OnLogMessage($"✅ {package.Name} installed successfully");
                }

                // Verify all installations
                OnLogMessage("🔍 Verifying installations...");
                // Verification re-runs every package's command, including packages that were
                // skipped as already installed.
                if (!await VerifyAllPackagesAsync())
                {
                    OnLogMessage("❌ Package verification failed");
                    return false;
                }

                OnLogMessage("🎉 All packages installed and verified successfully!");
                return true;
            }
            catch (Exception ex)
            {
                // Catches anything the per-package steps did not handle themselves, and reports it
                // as a failed run.
                OnLogMessage($"❌ Installation failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Installs a package by its name
        /// </summary>
        public async Task<CommandResult?> InstallPackageAsync(string packageName)
        {
            OnLogMessage($"📦 getting package definition for {packageName}");
            // The lookup uses the default, case-sensitive string comparer, so "Docker" is reported
            // as unknown.
            if (!_packages.TryGetValue(packageName, out var package))
            {
                OnLogMessage($"❌ Unknown package: {packageName}");
                // An unknown name returns null, the same as a failed download, so only the log
                // tells the two cases apart.
                return null;
            }
            
            return await InstallPackageAsync(package);
        }
        
        private async Task<CommandResult?> InstallPackageAsync(PackageDefinition package)
        {
            try
            {
                OnLogMessage($"📦 Installing {package.Name}...");

                // Check if already installed
                if (await IsPackageInstalledAsync(package))
                {
                    OnLogMessage($"ℹ️ {package.Name} is already installed");
                    return new CommandResult { Success = true };
                }

                // Download the package
                var downloadPath = Path.Combine(_binDir, package.FileName);
                
                OnLogMessage($"Downloading {package.Name} to {downloadPath}");
                var url = BuildDownloadUrl(package);
                if (!await DownloadFileWithProgressAsync(url, downloadPath, package.Name))
                {
                    OnLogMessage($"❌ Failed to download {package.Name}");
                    return null;
                }

                // Install based on type
                switch (package.Type)
                {
                    case PackageType.Binary:
                        return await InstallBinaryPackageAsync(package, downloadPath);
                    
                    case PackageType.TarArchive:
                        return await InstallTarArchiveAsync(package, downloadPath);
                    
                    case PackageType.ZipArchive:
                        return await InstallZipArchiveAsync(package, downloadPath);
                    
                    default:
                        OnLogMessage($"❌ Unsupported package type: {package.Type}");
                        return null;
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"❌ Failed to install {package.Name}: {ex.Message}");
            }
            // Reached only when the catch block has run.
            return null;
        }

        private async Task<bool> DownloadFileWithProgressAsync(string url, string destinationPath, string itemName = "file")
        {
            try
            {
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromMinutes(30); // Longer timeout for large files
                
                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // instead of being buffered in memory.
                var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                // A non-success status throws here and ends up in the catch, which returns false.
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header this is -1, and no size or progress lines are
                // logged, only the start and finish messages.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;

                using var contentStream = await response.Content.ReadAsStreamAsync();
                using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
                var buffer = new byte[8192];
                var totalBytesRead = 0L;
                int bytesRead;

                if (totalBytes > 0) {
                        // Dividing by 1,048,576 (2^20) converts bytes to MB, so 52,428,800 bytes
                        // is logged as 50.0 MB.
                        double totalMB = totalBytes / 1_048_576.0;
                        OnLogMessage($"Downloading {itemName} to {destinationPath} ({totalMB:F1} MB)");
                    }

                var lastProgressReported = 0;
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                    totalBytesRead += bytesRead;
                    
                    // Report progress every 1% or so to avoid too many updates
                    if (totalBytes > 0)
                    {
                        // Uses long multiplication and then an integer percent: 5,000,000 read of
                        // 50,000,000 gives 10.
                        var currentProgress = (int)((totalBytesRead * 100) / totalBytes);
                        // A single large read that jumps from 3% to 7% logs once and records 7, so
                        // a line appears only when the percent has risen by at least one since the
                        // last line.
                        if (currentProgress >= lastProgressReported + 1) // Report every at least 1%
                        {
                            double currentMB = totalBytesRead / 1_048_576.0;
                            double totalMB = totalBytes / 1_048_576.0;
                            OnLogMessage($"Downloading {itemName} {currentMB:F1} MB / {totalMB:F1} MB");
                            lastProgressReported = currentProgress;
                        }
                    }
                }
                
                await fileStream.FlushAsync();
                // The stream is flushed and closed before the size check below, so FileInfo sees
                // every byte written. The later dispose from the using declaration is a harmless
                // repeat.
                await fileStream.DisposeAsync();
                
                OnLogMessage($"Finished downloading {itemName}");
                // Verify file was downloaded successfully
                if (File.Exists(destinationPath) && new FileInfo(destinationPath).Length > 0)
                {
                    OnLogMessage($"Successfully downloaded {itemName}");
                    return true;
                }
                else
                {
                    OnLogMessage($"Downloaded {itemName} is empty or doesn't exist");
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"Error downloading {itemName}: {ex.Message}");
                return false;
            }
        }

        private string BuildDownloadUrl(PackageDefinition package)
        {
            // For colima this yields <base>/api/packages/Apps/generic/setup/v1.0.0/colima, built
            // from the table's Version and FileName.
            return $"{_forgejoBaseUrl}/api/packages/Apps/generic/setup/{package.Version}/{package.FileName}";
        }

        private async Task<CommandResult?> InstallBinaryPackageAsync(PackageDefinition package, string downloadPath)
        {
            try
            {
                var executablePath = Path.Combine(_binDir, package.ExecutableNames[0]);
                // Mode 755 makes the file executable for everyone; 644 leaves it readable but not
                // executable.
                var permission = package.RequiresChmod ? "755" : "644";
                
                OnLogMessage($"Installing {package.Name} to {executablePath} with permissions {permission}");
                
                // Move to binary directory
                var packagePath = Path.Combine(_setupDir, package.Name);
                // `install -m` copies and sets the mode in one step. The target is _setupDir plus
                // the package name, for example ~/Library/PELDETEC/colima, and the download stays
                // in _binDir. Both paths are quoted so spaces survive.
                var installResult = await _commandService.RunCommandAsync("install", $"-m {permission} \"{downloadPath}\" \"{packagePath}\"");
                
                if (!installResult.Success)
                {
                    OnLogMessage($"❌ Failed to install {package.Name} to user directory: {installResult.Error}");
                    // Returns the failed result rather than null, so the caller still receives
                    // Success false along with Error.
                    return installResult;
                }

                // Remove quarantine if needed
                await RemoveQuarantineAsync(packagePath);
                return installResult;
            }
            catch (Exception ex)
            {
                OnLogMessage($"❌ Failed to install binary {package.Name}: {ex.Message}");
            }
            return null;
        }

        private async Task<CommandResult?> InstallTarArchiveAsync(PackageDefinition package, string downloadPath)
        {
            try
            {   
                // For any tar package other than lima and docker, cmd stays empty.
                var cmd = "";
                
                if (package.Name == "lima")
                { 
                    // Extracts the archive into the setup folder, moves the contents of bin,
                    // share/man and share/lima up to its top level, marks everything executable,
                    // removes the emptied bin and share folders and strips quarantine recursively.
                    // Because the steps are chained with &&, the first failing step stops the
                    // rest.
                    cmd = $"tar -xzf \"{downloadPath}\" -C \"$HOME/Library/PELDETEC\" && mv \"$HOME/Library/PELDETEC/bin/\"* \"$HOME/Library/PELDETEC/\" && mv \"$HOME/Library/PELDETEC/share/man/\"* \"$HOME/Library/PELDETEC/\" && mv \"$HOME/Library/PELDETEC/share/lima/\"* \"$HOME/Library/PELDETEC/\""  +
                        " && chmod +x \"$HOME/Library/PELDETEC/\"* && rm -rf \"$HOME/Library/PELDETEC/bin\" \"$HOME/Library/PELDETEC/share\""  + 
                        " && xattr -r -d com.apple.quarantine \"$HOME/Library/PELDETEC\"";
                }

                if (package.Name == "docker")
                {
                    // Unlike lima, nothing is moved up a level; after extraction, files are marked
                    // executable, any top-level bin folder is removed, and quarantine is cleared.
                    cmd = $"tar -xzf \"{downloadPath}\" -C \"$HOME/Library/PELDETEC\""  +
                        " && chmod +x \"$HOME/Library/PELDETEC/\"* && rm -rf \"$HOME/Library/PELDETEC/bin\""  + 
                        " && xattr -r -d com.apple.quarantine \"$HOME/Library/PELDETEC\"";

                }

                // Running through sh -c lets the && chains, the globs and $HOME be handled by the
                // shell.
                var result = await _commandService.RunCommandAsync("sh", $"-c \"{cmd}\"");
                
                if (!result.Success)
                {
                    // Logs both Error and Output, since the failing step of the chain may write
                    // its message to either stream.
                    OnLogMessage($"❌ Failed to extract {package.Name}: {result.Error} {result.Output}");
                    return result;
                }
                return result;
            }
            catch (Exception ex)
            {
                OnLogMessage($"❌ Failed to install tar archive {package.Name}: {ex.Message}");
            }
            return null;
        }

        private async Task<CommandResult?> InstallZipArchiveAsync(PackageDefinition package, string downloadPath)
        {
            try
            {
                var extractPath = Path.Combine(_binDir, $"{package.Name}_extract");
                // ExtractToDirectory throws if a file it would write already exists, such as one
                // left in this folder by an earlier run. That exception lands in the catch and
                // yields null.
                Directory.CreateDirectory(extractPath);
                
                // Extract the zip file using .NET's built-in functionality
                System.IO.Compression.ZipFile.ExtractToDirectory(downloadPath, extractPath);
                
                // Clean up extraction
                Directory.Delete(extractPath, true);
                // Both the extraction folder and the downloaded archive are deleted before success
                // is returned.
                File.Delete(downloadPath);
                
                return new CommandResult { Success = true };
            }
            catch (Exception ex)
            {
                OnLogMessage($"❌ Failed to install zip archive {package.Name}: {ex.Message}");
            }
            return null;
        }

        private async Task<bool> IsPackageInstalledAsync(PackageDefinition package)
        {
            try
            {
                OnLogMessage($"Checking if {package.Name} is installed...");
                var result = await _commandService.RunCommandAsync("which", package.ExecutableNames[0]);
                // `which` fails or prints nothing when the name is not found. Success with a
                // non-empty path is required.
                return result.Success && !string.IsNullOrWhiteSpace(result.Output);
            } catch (Exception ex)
            {
                OnLogMessage($"❌ Failed to check if {package.Name} is installed: {ex.Message}");
            }
            // An exception counts as not installed, which leads the caller to download and
            // install.
            return false;            
        }

        private async Task<bool> VerifyAllPackagesAsync()
        {
            // Checks run in table order and stop at the first failure.
            foreach (var package in _packages.Values)
            {
                if (!await VerifyPackageAsync(package))
                {
                    return false;
                }
            }
            return true;
        }

        private async Task<bool> VerifyPackageAsync(PackageDefinition package)
        {
            try
            {
                // Only the first space splits the command: "docker version --format
                // '{{.Client.Version}}'" becomes "docker" plus everything after it. A command with
                // no space gets empty arguments.
                var verificationParts = package.VerificationCommand.Split(' ', 2);
                var command = verificationParts[0];
                var args = verificationParts.Length > 1 ? verificationParts[1] : "";
                
                var result = await _commandService.RunCommandAsync(command, args);
                
                if (result.Success)
                {
                    // The null-conditional keeps a null Output from throwing; a null Output just
                    // prints blank.
                    OnLogMessage($"✅ {package.Name}: {result.Output?.Trim()}");
                    return true;
                }
                else
                {
                    OnLogMessage($"❌ {package.Name} verification failed: {result.Error}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"❌ {package.Name} verification error: {ex.Message}");
                return false;
            }
        }

        private void SetupDirectories()
        {
            Directory.CreateDirectory(_binDir);
            Directory.CreateDirectory(_setupDir);

            // Add to PATH if not already there
            Task.Run(async () => {
                var result = await SetupPackagePathAsync();
                if (!result.Success)
                {
                    OnLogMessage($"❌ Failed to add to PATH: {result.Error}");
                }
            });

            // Logged immediately, usually before the background PATH update has finished.
            OnLogMessage($"📁 Created directories: {_binDir}, {_setupDir}");
        }
        private async Task<CommandResult> SetupPackagePathAsync()
        {
            try
            {
                var zshrcPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".zshrc");
                // The surrounding newlines keep the export on its own line even when .zshrc does
                // not end with a newline.
                var exportLine = $"\nexport PATH=\"$HOME/Library/PELDETEC:$PATH\"\n";

                // A missing .zshrc is read as empty, and AppendAllTextAsync then creates it.
                var currentContent = File.Exists(zshrcPath) ? await File.ReadAllTextAsync(zshrcPath) : "";
                
                // Avoid duplicate PATH entries
                if (!currentContent.Contains("export PATH=\"$HOME/Library/PELDETEC:$PATH\""))
                {
                    await File.AppendAllTextAsync(zshrcPath, exportLine);
                }
                else
                {
                    OnLogMessage("✅ PATH export already exists. Skipping...");
                }

                return new CommandResult { Success = true };
            }
            catch (Exception ex)
            {
                OnLogMessage($"❌ Failed to update paths: {ex.Message}");
                // Errors are turned into a failed CommandResult instead of being thrown, so the
                // background task in SetupDirectories can log them.
                return new CommandResult { Success = false, Error = ex.Message };
            }
        }

        private async Task RemoveQuarantineAsync(string filePath)
        {
            try
            {
                OnLogMessage($"🔓 Removing quarantine attribute from {filePath}");
                
                // `xattr -d` exits with failure when the attribute is absent, which this method
                // treats as normal.
                var result = await _commandService.RunCommandAsync("xattr", $"-d com.apple.quarantine \"{filePath}\"");
                
                if (result.Success)
                {
                    OnLogMessage($"✅ Removed quarantine attribute from {filePath}");
                }
                else
                {
                    OnLogMessage($"ℹ️ No quarantine attribute found on {filePath}");
                }
            }
            catch (Exception ex)
            {
                // Never throws to its caller, so a quarantine problem cannot fail an installation.
                OnLogMessage($"⚠️ Failed to remove quarantine from {filePath}: {ex.Message}");
            }
        }
    }
}
